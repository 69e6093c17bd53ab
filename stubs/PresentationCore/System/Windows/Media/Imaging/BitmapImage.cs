// Stand-in for WPF's System.Windows.Media.Imaging.BitmapImage (PresentationCore): keeps the URI
// RtInstance gives for its tray icon; nothing is loaded or drawn under Mono.
namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; }
    }
}
