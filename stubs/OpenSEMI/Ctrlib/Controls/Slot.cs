// Stand-in for the maker's WPF slot control (OpenSEMI.Ctrlib.Controls.Slot). Venus_Core only
// passes it through VenusGlobalEvents; the control itself is not rebuilt and draws nothing.
namespace OpenSEMI.Ctrlib.Controls
{
    public class Slot
    {
    }
}
