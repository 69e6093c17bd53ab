// Stand-in for the maker's framework: Torrozo.Core.RT.Device.VerificationResult, the result code kept with an MFC verification point.
namespace Torrozo.Core.RT.Device
{
    public enum VerificationResult
    {
        /// <summary>A one-point verification is done.</summary>
        Success,

        /// <summary>A point of a ten-point verification is done.</summary>
        Complete,
    }
}
