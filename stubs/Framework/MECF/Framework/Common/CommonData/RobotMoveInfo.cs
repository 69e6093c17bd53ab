// Stand-in for the maker's framework: MECF.Framework.Common.CommonData.RobotMoveInfo, the robot motion a driver publishes for the UI.
using System;

namespace MECF.Framework.Common.CommonData
{
    [Serializable]
    public class RobotMoveInfo
    {
        public RobotAction Action { get; set; }

        public RobotArm ArmTarget { get; set; }

        /// <summary>"&lt;arm&gt;.&lt;module&gt;", e.g. "Arm1.LoadPort1".</summary>
        public string BladeTarget { get; set; }
    }
}
