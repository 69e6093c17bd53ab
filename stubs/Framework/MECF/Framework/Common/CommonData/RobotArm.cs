// Stand-in for the maker's framework: MECF.Framework.Common.CommonData.RobotArm, the arm a robot's animation shows moving.
namespace MECF.Framework.Common.CommonData
{
    public enum RobotArm
    {
        Arm1 = 0,
        Arm2,
        Arm3,
        Arm_A,
        Arm_B,
        Arm_AB,
    }
}
