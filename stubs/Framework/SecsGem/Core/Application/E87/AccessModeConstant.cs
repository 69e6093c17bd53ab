// Stand-in for the maker's SECS/GEM library: SecsGem.Core.Application.E87.AccessModeConstant, a load port's E87 access mode.
namespace SecsGem.Core.Application.E87
{
    public enum AccessModeConstant
    {
        MANUAL = 0,
        AUTO = 1,
    }
}
