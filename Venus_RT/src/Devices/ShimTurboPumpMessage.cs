/*
 * Six complete pump command literals, each starting with "MJ01"; nothing here builds or checks
 * them, so changing any character changes the command.
 */
namespace Venus_RT.Devices
{
    internal static class ShimTurboPumpMessage
    {
        public const string QUERY_PUMP_SPEED = "MJ01PR03FD";
        public const string QUERY_PUMP_STATE = "MJ01CS8E";
        public const string SET_ON = "MJ01RT9E";
        public const string SET_OFF = "MJ01RP9A";
        public const string SET_RESET = "MJ01RR9C";
        public const string SWITCH_232 = "MJ01LN92";
    }
}
