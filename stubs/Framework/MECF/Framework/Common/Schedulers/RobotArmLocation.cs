// Stand-in for the maker's framework: MECF.Framework.Common.Schedulers.RobotArmLocation, a robot finger as a wafer slot of the robot.
namespace MECF.Framework.Common.Schedulers
{
    /// <summary>The value is the robot slot the finger holds its wafer in.</summary>
    public enum RobotArmLocation
    {
        FingerA = 0,
        FingerB = 1,
    }
}
