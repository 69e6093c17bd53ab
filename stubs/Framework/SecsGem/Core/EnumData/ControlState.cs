// Stand-in for the maker's framework: SecsGem.Core.EnumData.ControlState, the GEM control state of the link to the factory host.
namespace SecsGem.Core.EnumData
{
    public enum ControlState
    {
        /// <summary>No host link (the stand-in's state until the host goes online).</summary>
        EquipmentOffline,
        HostOffline,
        OnlineLocal,
        OnlineRemote,
    }
}
