// Stand-in for the maker's framework: MECF.Framework.RT.Core.Applications.IRtInstance, describes the RT program being started.
namespace MECF.Framework.RT.Core.Applications
{
    public interface IRtInstance
    {
        string SystemName { get; }
        string DatabaseName { get; }
        bool KeepRunningAfterUnknownException { get; }
        IRtLoader Loader { get; }
    }
}
