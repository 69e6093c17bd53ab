// Stand-in for the maker's framework: MECF.Framework.Common.Schedulers.EnumMoveType, whether a robot move takes a wafer or puts one.
namespace MECF.Framework.Common.Schedulers
{
    /// <summary>Pick: from a module onto the robot. Place: from the robot into a module.</summary>
    public enum EnumMoveType
    {
        Pick,
        Place,
    }
}
