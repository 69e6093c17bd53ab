/*
 * Hardware message contract that adds an EfemOperation to RawString.
 */
using Venus_Core;

namespace Venus_RT.Devices
{
    public interface IEfemMessage : IHardwareMessage
    {
        EfemOperation Operation { get; set; }
    }
}
