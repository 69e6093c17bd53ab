/*
 * Process unit carrying two MovementPosition settings, LiftPinPostion backed by a plain field,
 * plus a unit name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Venus_Core
{
    public class ProcessKitUnit : ProcessUnitBase
    {
        private MovementPosition m_LiftPinPostion;
        /// <summary>
        /// StringEnumConverter writes and reads this value as the enum member's name instead of its
        /// integer.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MovementPosition LiftPinPostion
        {
            get
            {
                return m_LiftPinPostion;
            }
            set
            {
                m_LiftPinPostion = value;
            }
        }
        [JsonConverter(typeof(StringEnumConverter))]
        public MovementPosition WeprBasrPinPosition { get; set; }
        public string UnitName { get; set; } = "ProcessKitUnit";        
    }
}
