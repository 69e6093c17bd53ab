/*
 * Two enums; PumpState defaults to Idle, but VentStatus's default value is TMVenting, not Idle.
 */
namespace Venus_RT.Devices.TM
{
    public enum PumpState
    {
        Idle,
        TMUsing,
        VCEUsing,
        VCEAUsing,
        VCEBUsing
    }

    public enum VentStatus
    {
        TMVenting,
        VCEAVenting,
        VCEBVenting,
        VCE1Venting,
        Idle,
    }
}
