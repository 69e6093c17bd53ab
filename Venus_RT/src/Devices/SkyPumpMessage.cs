/*
 * Pump strings that share the "@00" prefix; none contains EOF, which is defined separately. In
 * SkyPumpState, ON is 0 and is therefore the default.
 */
namespace Venus_RT.Devices
{
    internal static class SkyPumpMessage
    {
        public const string EOF = "\r\n";
        public const string SET_ON = "@00CON_FDP_ON";
        public const string SET_OFF = "@00CON_FDP_OFF";
        public const string GET_ON = "@00FDP_ONOK";
        public const string GET_OFF = "@00FDP_OFFOK";

        public const string READ_DATA = "@00READ_RUN_PARA";
        public const string GET_DATA = "@00RUN_PARA";
    }

    public enum SkyPumpState { ON, OFF, Connected, Disconnected, Unknown, ERROR }
}
