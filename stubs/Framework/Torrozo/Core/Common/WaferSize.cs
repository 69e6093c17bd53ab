// Stand-in for the maker's framework: Torrozo.Core.Common.WaferSize.
namespace Torrozo.Core.Common
{
    /// <summary>WAFER_SIZE_NULL (0) is the size of a slot that was never measured.</summary>
    public enum WaferSize
    {
        WAFER_SIZE_NULL = 0,
        WAFER_SIZE_150,
        WAFER_SIZE_200,
        WAFER_SIZE_300,
        SIZE300,
        WS3,
        WS4,
        WS6,
        /// <summary>A 300 mm (12 inch) wafer with a notch, the size the EFEM aligner works on.</summary>
        Wafer12Inch_Notch,
    }
}
