/*
 * String constants for named data items, each a group prefix and item name joined by a dot; the
 * constant name repeats that text with an underscore in place of the dot.
 */
namespace Venus_Core
{
    public class DataName
    {
        #region System
        public const string System_IsAutoMode = "System.IsAutoMode";

        public const string System_RtStatus = "System.RtStatus";

        public const string Efem_IsOnline = "Efem.IsOnline";

        public const string Fa_CommunicationStatus = "Fa.CommunicationStatus";

        public const string Fa_ControlStatus = "Fa.ControlStatus";

        public const string Fa_ControlSubStatus = "Fa.ControlSubStatus";

        /// <summary>
        /// The spooling keys share the Fa.Spooling prefix except Fa.IsSpoolingEnable, which puts Is
        /// before Spooling.
        /// </summary>
        public const string Fa_SpoolingState = "Fa.SpoolingState";
        public const string Fa_SpoolingActual = "Fa.SpoolingActual";
        public const string Fa_SpoolingTotal = "Fa.SpoolingTotal";
        public const string Fa_SpoolingFullTime = "Fa.SpoolingFullTime";
        public const string Fa_SpoolingStartTime = "Fa.SpoolingStartTime";
        public const string Fa_IsSpoolingEnable = "Fa.IsSpoolingEnable";
        #endregion
    }
}
