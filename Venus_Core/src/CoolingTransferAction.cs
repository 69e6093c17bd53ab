/*
 * Pairs a CoolingRobotAction with a destination slot number; the constructor stores both as given,
 * with no check on the slot.
 */
namespace Venus_Core
{
    public class CoolingTransferAction
    {
        public CoolingRobotAction CoolingRobotAction { get; set; }

        public int DestinationSlot { get; set; }

        public CoolingTransferAction(CoolingRobotAction coolingRobotAction, int destinationSlot)
        {
            this.CoolingRobotAction = coolingRobotAction;
            this.DestinationSlot = destinationSlot;
        }
    }
}
