/*
 * Enumerations for endpoint transport, factory-automation control state and substate,
 * communication handshake states, and spooling state; every one but spooling uses default
 * zero-based values.
 */
namespace Venus_Core
{
    public enum EPDType
    {
        Socket,
        WCF,
        None,
    }

    public enum FAControlState
    {
        Unknown,
        EquipmentOffline,
        AttemptOnline,
        HostOffline,
        OnlineLocal,
        OnlineRemote,
    }

    public enum FAControlSubState
    {
        Local,
        Remote,
    }

    public enum FACommunicationState
    {
        Disabled,
        Enabled,
        EnabledNotCommunicating,
        EnabledCommunicating,
        WaitCRA,
        WaitDelay,
        WaitCRFromHost,
    }

    public enum FASpoolingState
    {
        /// <summary>
        /// Spooling starts at 1, so an unset field, which is 0, matches neither member.
        /// </summary>
        Active = 1,
        Inactive = 2,
    }
}
