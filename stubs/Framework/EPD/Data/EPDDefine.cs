// Stand-in for the EPD unit's client library (EPD.Data): the texts for the codes the unit reports. Mode and run
// status texts are the names of the modes this library sends; the unit's own state and error codes have no text
// here (the caller shows an error code as its number and keeps no state text), and a test may add some.
using System;
using System.Collections.Generic;

namespace EPD.Data
{
    public static class EPDDefine
    {
        public static readonly Dictionary<int, string> ErrorMap = new Dictionary<int, string>();
        public static readonly Dictionary<ushort, string> StateMap = new Dictionary<ushort, string>();
        public static readonly Dictionary<ushort, string> RunStatusMap = NamesOf(typeof(EPDRunMode));
        public static readonly Dictionary<ushort, string> ModeMap = NamesOf(typeof(OperateMode));

        private static Dictionary<ushort, string> NamesOf(Type enumType)
        {
            var map = new Dictionary<ushort, string>();
            foreach (var value in Enum.GetValues(enumType))
                map[Convert.ToUInt16(value)] = value.ToString();
            return map;
        }
    }
}
