// Stand-in for the maker's framework: MECF.Framework.RT.Core.Applications.IRtLoader, brings the RT services up and down.
namespace MECF.Framework.RT.Core.Applications
{
    public interface IRtLoader
    {
        void Initialize();
        void Terminate();
    }
}
