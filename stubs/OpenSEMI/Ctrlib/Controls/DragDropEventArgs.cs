// Stand-in for the maker's WPF drag-and-drop event data (OpenSEMI.Ctrlib.Controls.DragDropEventArgs).
// Venus_Core only passes it through VenusGlobalEvents.
namespace OpenSEMI.Ctrlib.Controls
{
    public class DragDropEventArgs : System.EventArgs
    {
    }
}
