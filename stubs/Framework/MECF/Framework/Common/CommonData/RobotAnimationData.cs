// Stand-in for the maker's framework: MECF.Framework.Common.CommonData.RobotAnimationData, one queued robot motion for the UI.
using MECF.Framework.Common.Equipment;
using Torrozo.Sorter.Common;

namespace MECF.Framework.Common.CommonData
{
    public class RobotAnimationData
    {
        public RobotAnimationData(RobotAction action, Hand hand, ModuleName target)
        {
            Action = action;
            Hand = hand;
            Target = target;
        }

        public RobotAction Action { get; }

        public Hand Hand { get; }

        public ModuleName Target { get; }
    }
}
