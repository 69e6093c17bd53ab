/*
 * Only QUERY_STATE_INFORMATION and PRE_SET end with a newline; the position and mode strings are
 * left open for a value and terminator.
 */
namespace Venus_RT.Devices
{
    internal static class RevtechMatchMessage
    {
        public const string QUERY_STATE_INFORMATION = "MATCH:FETCH?\n";
        public const string SET_C1_POS = "MATCH:POS:C1";
        public const string SET_C2_POS = "MATCH:POS:C2";
        public const string SET_WORK_MODE = "MATCH:MODE";
        //预设c1c2为0
        public const string PRE_SET = "MATCH:PSET:SET 00\n";
    }
}
