// Stand-in for the maker's framework: MECF.Framework.Common.SubstrateTrackings.EnumWaferChuckStatus, whether a wafer is held on a chamber's chuck.
namespace MECF.Framework.Common.SubstrateTrackings
{
    /// <summary>Init (0) until a chamber reports it; Chucked is another name of InChuck.</summary>
    public enum EnumWaferChuckStatus
    {
        Init = 0,
        InChuck = 1,
        OutOfChuck = 2,
        Chucked = InChuck,
    }
}
