/*
 * Match contract: a position set from two bytes, each 0–255, plus a tune mode.
 */
namespace Venus_RT.Devices
{
    using Torrozo.Core.Common.DeviceData;

    internal interface IMatch
    {
        void SetPosition(byte c1, byte c2);
        
        EnumRfMatchTuneMode WorkMode { get; set; }
    }
}
