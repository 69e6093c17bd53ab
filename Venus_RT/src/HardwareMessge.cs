/*
 * Shared enums plus the IHardwareMessage contract used across the device code.
 */
namespace Venus_RT
{
    /// <summary>
    /// Members are numbered 0 to 10 in order: Unknown is the default and Cancel is 10.
    /// </summary>
    public enum ActionStatus { Unknown, Pending, SendCmd, RecACK, RecINF, Completed, PartialDone, AllCompleted, Timeout, Error, Cancel }

    public enum AutoFlag { Manual, Auto }
    /// <summary>
    /// The maker enums start at 1, so 0, the value of an unset field, matches no named member; here
    /// AIRSYS is 2.
    /// </summary>
    public enum ChillerMFG { SMC = 1, AIRSYS }
    public enum CommunicationType
    {
        /// <summary>
        /// AIO
        /// </summary>
        Analogue,

        /// <summary>
        /// RS232
        /// </summary>
        RS232,

        /// <summary>
        /// Ethernet网卡
        /// </summary>
        Ethernet,

        /// <summary>
        /// RS485 for 继电器
        /// </summary>
        RS485,
    }

    public enum DryPumpMFG { SKY = 1, Edwards, Kashiyama }

    public enum ExtendPos { G1, GB, G4, P1, PB, P4 }

    /// <summary>
    /// With AdTec at 1 and the rest following in order, Mega is 5.
    /// </summary>
    public enum GeneratorMFG { AdTec = 1, Comet, Truplasma, Truplasma_Ethercat, Mega }

    /// <summary>
    /// RawString has both get and set, so the text can be assigned after construction.
    /// </summary>
    public interface IHardwareMessage
    {
        string RawString { get; set; }
    }


    public enum LightStatus { OFF, ON, BLINK }

    public enum LightType { RED, BLUE, GREEN, YELLOW, WHITE, BUZZER1 }
    public enum MatchMFG { AdTec = 1, Comet, Revtech, Tru, Lz_Ethercat }
    internal enum MovePath { LPToPM, PMToLP }

    public enum MsgDirection { Unknown, To, From }

    /// <summary>
    /// Offline is 0, so an unset flag reads as offline.
    /// </summary>
    public enum OnlineFlag
    {
        /// <summary>
        /// 设备离线
        /// </summary>
        Offline,

        /// <summary>
        /// 设备在线
        /// </summary>
        Online,
    }

    public enum TurboPumpMFG { AdTec = 1, Shim, Edwards }
}
