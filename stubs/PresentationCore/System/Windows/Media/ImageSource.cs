// Stand-in for WPF's System.Windows.Media.ImageSource (PresentationCore): the type RtInstance keeps
// its tray icon as. Nothing is drawn under Mono.
namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}
