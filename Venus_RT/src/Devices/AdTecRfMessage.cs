/*
 * Fixed text pieces for building and recognising messages in an RF generator's serial protocol: a
 * carriage-return terminator, a space separator, short command letters, and the marker for an
 * error reply.
 */
namespace Venus_RT.Devices
{
    static class AdTecRfMessage
    {
        public const string EOF = "\r";
        public const char DELIMITER = ' ';

        public const string MANUAL = "MANUAL";

        // RS = RS 232 sending rate (full / 3 / off)
        public const string RS232 = "***";

        public const string SET_POWER = " W";
        
        public const string RF_ON = "G";
        public const string RF_OFF = "S";

        public const string ERR_RES = "N";

        // status query
        public const string QUERY = "Q";

        // reset command
        public const string RESET = "RESET";

        // rf ok?
        public const string CHK_COMM = "HS";

        // timeout
        public const string TIMEOUT = "00010RST";

        /// <summary>
        /// Unlike the other members, ANALOG is a mutable static field rather than a const, so any
        /// code can reassign it at run time.
        /// </summary>
        public static string ANALOG = "";
    }
}
