// Stand-in for the maker's framework: Torrozo.Core.Common.WaferStatus.
namespace Torrozo.Core.Common
{
    /// <summary>
    /// The values are the digits of a load port's slot map (0 empty, 1 one wafer, 2 double,
    /// 7 and above unknown), which the load port casts straight to this type.
    /// </summary>
    public enum WaferStatus
    {
        Empty = 0,
        Normal = 1,
        Double = 2,
        Process = 3,
        Unknown = 7,
    }
}
