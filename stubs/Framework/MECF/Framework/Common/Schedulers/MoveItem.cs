// Stand-in for the maker's framework: MECF.Framework.Common.Schedulers.MoveItem, one wafer move of a robot from a slot to a slot.
using MECF.Framework.Common.Equipment;
using Torrozo.Sorter.Common;

namespace MECF.Framework.Common.Schedulers
{
    /// <summary>
    /// One wafer move: from SourceModule/SourceSlot to DestinationModule/DestinationSlot with the
    /// robot blade RobotHand. One end is normally a robot (its slot is the blade); Module is the
    /// other end, the station the robot serves, and TransferType says whether the robot takes
    /// the wafer there (Pick) or puts it there (Place).
    /// </summary>
    public class MoveItem
    {
        public ModuleName SourceModule { get; set; }
        public int SourceSlot { get; set; }
        public ModuleName DestinationModule { get; set; }
        public int DestinationSlot { get; set; }
        public Hand RobotHand { get; set; }

        /// <summary>Where the robot is to go after the move (System: stay).</summary>
        public ModuleName PostModule { get; set; }

        private ModuleName? _preRotationModule;

        /// <summary>The module the TM robot turns its arm to after a pick; unless set, the station of the move (no turn).</summary>
        public ModuleName PreRotationModule
        {
            get => _preRotationModule ?? Module;
            set => _preRotationModule = value;
        }

        /// <summary>A move that leaves the blade to the robot's scheduler (RobotHand None).</summary>
        public MoveItem(ModuleName sourceModule, int sourceSlot, ModuleName destinationModule, int destinationSlot)
            : this(sourceModule, sourceSlot, destinationModule, destinationSlot, Hand.None)
        {
        }

        public MoveItem(ModuleName sourceModule, int sourceSlot, ModuleName destinationModule, int destinationSlot, Hand hand)
            : this(sourceModule, sourceSlot, destinationModule, destinationSlot, hand, ModuleName.System)
        {
        }

        public MoveItem(ModuleName sourceModule, int sourceSlot, ModuleName destinationModule, int destinationSlot, Hand hand, ModuleName postModule)
        {
            SourceModule = sourceModule;
            SourceSlot = sourceSlot;
            DestinationModule = destinationModule;
            DestinationSlot = destinationSlot;
            RobotHand = hand;
            PostModule = postModule;
        }

        /// <summary>Place when the wafer comes from a robot, otherwise Pick.</summary>
        public EnumMoveType TransferType => IsRobot(SourceModule) ? EnumMoveType.Place : EnumMoveType.Pick;

        /// <summary>The station of the move: the destination for a place, the source for a pick.</summary>
        public ModuleName Module => IsRobot(SourceModule) ? DestinationModule : SourceModule;

        private static bool IsRobot(ModuleName module)
        {
            return ModuleHelper.IsTMRobot(module) || ModuleHelper.IsEFEMRobot(module) || module == ModuleName.TM || module == ModuleName.EFEM;
        }
    }
}
