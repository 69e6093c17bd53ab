/*
 * Generator contract with on/off, mode and setpoint commands plus read-only power readings.
 */
namespace Venus_RT.Devices
{
    using Torrozo.Core.Common.DeviceData;

    internal interface IGenerator
    {
        bool IsRfOn { get; }

        float PowerSetPoint { get; }

        float RFForwardPower { get; }

        float RFReflectPower { get; }

        bool SetPowerOnOff(bool on, out string str);

        void SetRfMode(RfMode mode);

        /// <summary>
        /// A ushort limits the requested power to whole values from 0 to 65535, while PowerSetPoint
        /// reads back as a float.
        /// </summary>
        void SetPower(ushort val);
    }
}
