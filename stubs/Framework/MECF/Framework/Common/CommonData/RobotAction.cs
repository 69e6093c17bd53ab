// Stand-in for the maker's framework: MECF.Framework.Common.CommonData.RobotAction, what a robot's animation shows.
namespace MECF.Framework.Common.CommonData
{
    public enum RobotAction
    {
        Idle = 0,
        Home,
        Moving,
        Pick,
        Place,
        Pickiing,
        Placeing,
        Extending,
        Retracting,
        R_Extend,
        R_Retract,
        Done,

        // The TM routines' records of an offset (AWC) query.
        QueryAwc,
        fromPMToTM,
    }
}
