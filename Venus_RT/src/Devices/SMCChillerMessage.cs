/*
 * Pieces of a chiller message that starts with a colon and ends with CRLF: slave address, function
 * codes and register addresses as hex text. SET_ON, SET_OFF, SET_TEMP and GET_ALL are prebuilt
 * bodies made from those pieces, and none includes Start or End.
 */
namespace Venus_RT.Devices
{
    /// <summary>
    /// Query is an alias of Get with the same value, 0, so the two cannot be told apart at run
    /// time.
    /// </summary>
    public enum ChillerMsgType { Get, Set, Query = Get }

    internal static class SMCChillerMessage
    {
        public const string Start = ":";
        public const string End = "\r\n";
        public const string SlaveAddress = "01";

        public const string Function_R_M = "03";
        public const string Function_W_S = "06";
        public const string Function_W_M = "10";
        public const string Function_RW_M = "17";

        public const string Data_Address_GetTemp = "0000";
        public const string Data_Address_GetPress = "0002";
        public const string Data_Address_GetElec = "0003";
        public const string Data_Address_Status1 = "0004";
        public const string Data_Address_Alarm1 = "0005";
        public const string Data_Address_Alarm2 = "0006";
        public const string Data_Address_Alarm3 = "0007";
        public const string Data_Address_Status2 = "0009";
        public const string Data_Address_SetTemp = "000B";
        public const string Data_Address_SetRun = "000C";

        /// <summary>
        /// SET_ON is SlaveAddress + Function_W_S + Data_Address_SetRun + "0001"; SET_OFF differs
        /// only in its final "0000".
        /// </summary>
        public const string SET_ON = "0106000C0001";
        public const string SET_OFF = "0106000C0000";

        /// <summary>
        /// SET_TEMP stops after Data_Address_SetTemp, leaving the value to be appended.
        /// </summary>
        public const string SET_TEMP = "0106000B";

        /// <summary>
        /// GET_ALL is SlaveAddress + Function_R_M + Data_Address_GetTemp followed by "000B".
        /// </summary>
        public const string GET_ALL = "01030000000B";

    }

    public enum SMCChillerState { ON, OFF, Connected, Disconnected, Unknown, ERROR }
}
