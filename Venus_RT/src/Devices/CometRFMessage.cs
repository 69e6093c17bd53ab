/*
 * Integer parameter numbers, grouped by name into bands: 11–16 for identity fields, 1001–1703 for
 * commands, settings and limits, 8000–8214 for status and readings, and 9201–9251 for matching
 * values.
 */
namespace Venus_RT.Devices
{
    /// <summary>
    /// WR has no initializer, so it takes CIO plus one, which is 49; D then jumps to 130.
    /// </summary>
    public enum BlockType { CIO = 48, WR, D = 130 }

    /// <summary>
    /// These values are const, so they are copied into calling code at compile time, and any
    /// assembly that uses them must be rebuilt after a change.
    /// </summary>
    internal static class CometRFCommand
    {
        public const int Model = 11;
        public const int Type = 12;
        public const int SerialNumber = 13;
        public const int NominalPower = 15;
        public const int NominalFrequency = 16;

        public const int Command = 1001;

        public const int FrequencyMode = 1101;

        public const int ControlMode = 1201;

        public const int PowerSetPoint = 1206;

        public const int TurnPulseMode = 1301;

        public const int PulsePeriod = 1302;

        public const int PulseDutyCycle = 1303;

        public const int RFOnTime = 1701;

        public const int ForwardPowerLimit = 1702;

        public const int ReflectedPowerLimit = 1703;

        public const int MatchingMode = 1703;

        public const int State = 8000;

        public const int NumberOfErrors = 8100;

        public const int NumberOfWarnings = 8150;

        public const int ForwardPower = 8021;

        public const int ReflectedPower = 8022;

        public const int MatchinMode = 8201;

        public const int MatchingAutoMode = 8202;

        public const int ActCLoadPosition = 8213;

        public const int ActCTunePosition = 8214;

        public const int CLoadRefPosition = 8203;

        public const int CTuneRefPosition = 8204;

        public const int MatchingState = 9201;

        public const int MatchingActive = 9202;

        public const int CLoadPosition = 9203;

        public const int CTunePosition = 9204;

        public const int CLoad = 9205;

        public const int CTune = 9206;

        public const int CLoadRefPos = 9210;

        public const int CTuneRefPos = 9212;

        public const int ProcessControlMatching = 9251;
    }
}
