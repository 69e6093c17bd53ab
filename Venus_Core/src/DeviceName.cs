/*
 * Holds the device name constant for the Efem robot.
 */
namespace Venus_Core
{
    public class DeviceName
    {
        public const string EfemRobot = "EfemRobot";
    }
}
