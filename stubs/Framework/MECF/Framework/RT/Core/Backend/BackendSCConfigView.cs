// Stand-in for the maker's framework: MECF.Framework.RT.Core.Backend.BackendSCConfigView, the backend window's view of the settings (SC). The window is not rebuilt: the view is only named to RtSystemManager.
namespace MECF.Framework.RT.Core.Backend
{
    public class BackendSCConfigView
    {
    }
}
