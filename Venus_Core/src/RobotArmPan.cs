/*
 * Arm choice for a robot move; Left is 0, the default.
 */
namespace Venus_Core
{
    public enum RobotArmPan
    {
        Left,
        Right,
        Both,
        None
    }
}
