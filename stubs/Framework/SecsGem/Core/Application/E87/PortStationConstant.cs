// Stand-in for the maker's SECS/GEM library: SecsGem.Core.Application.E87.PortStationConstant, what a load port reports it holds.
namespace SecsGem.Core.Application.E87
{
    public enum PortStationConstant
    {
        NO_CARRIER = 0,
        CARRIER_PLACED = 1,
        WAFER_PRESENT = 2,
    }
}
