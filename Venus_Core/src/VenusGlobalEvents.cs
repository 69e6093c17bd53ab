/*
 * Process-wide relay for slot events: any code can raise a right-click change or a wafer drag-drop
 * transfer, and each subscribed handler runs synchronously. With no subscribers, raising an event
 * does nothing.
 */
using OpenSEMI.Ctrlib.Controls;

namespace Venus_Core
{
    public static class VenusGlobalEvents
    {
        public static event System.Action<Slot> SlotRightClickChangedEvent;
        public static event System.Action<DragDropEventArgs> SlotWaferTransferEvent;
        public static void OnSlotRightClickChanged(Slot slot)
        {
            SlotRightClickChangedEvent?.Invoke(slot);
        }

        public static void OnSlotWaferTransfer(DragDropEventArgs e)
        {
            SlotWaferTransferEvent?.Invoke(e);
        }
    }
}
