// Stand-in for the maker's framework: MECF.Framework.Common.Schedulers.RobotArmSignal, the lower and upper finger of the TM robot.
namespace MECF.Framework.Common.Schedulers
{
    /// <summary>The value is the robot slot the finger holds its wafer in (lower: 0, upper: 1).</summary>
    public enum RobotArmSignal
    {
        FingerLower = 0,
        FingerUpper = 1,
    }
}
