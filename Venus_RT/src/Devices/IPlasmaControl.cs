/*
 * Contract that repeats generator and match members but inherits neither IGenerator nor IMatch.
 */
namespace Venus_RT.Devices
{
    using Torrozo.Core.Common.DeviceData;

    internal interface IPlasmaControl
    {
        float ReflectPower { get; }

        void SetPower(ushort val);

        bool SetPowerOnOff(bool on, out string str);

        void SetMatchWorkMode(EnumRfMatchTuneMode mode);

        void SetPosition(byte c1, byte c2);
    }
}
