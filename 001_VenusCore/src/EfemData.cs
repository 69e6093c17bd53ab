namespace Venus_Core
{
    /// <summary>
    /// The explicit values are meant to stay fixed, since states may be stored or exchanged as
    /// numbers. Add new states at the end rather than renumbering.
    /// </summary>
    public enum EFEMSTATE
    {
        Unknown = 0,
        Initializing = 1,
        Idle = 2,
        Error = 3,
        Picking = 4,
        Placing = 5,
        Aligning = 6,
        Mapping = 7,
        Init = 8,
        Orgshing = 9,
        Lifting = 10,
        InitingAL = 11,
        InitingRB = 12,
        Extending = 13,
        Retracting = 14,
        Swapping = 15,
        Gotoing = 16,
        Gripping = 17,
        Ungripping = 18,
        Fliping = 19,
    }

    /// <summary>
    /// Members have implicit values, so inserting one in the middle shifts every value after it.
    /// UnKnow is last, not zero.
    /// </summary>
    public enum EfemOperation
    {
        Home,
        Pick,
        Place,
        Goto,
        Extend,
        Retract,
        Align,
        Map,
        Light,
        TurnOffBuzzer,
        GetWaferInfo,
        Orgsh,
        Lift,
        SigStatus,
        Ready,
        Abort,
        ClearError,
        PmPinUp,
        PmPinDown,
        Load,
        Unload,
        CarrierId,
        Dock,
        Undock,
        Clamp,
        Unclamp,
        SetThickness,
        StateTrack,
        Grip,
        EmsStop,
        Swap,
        UnKnow,
    }

}
