// Stand-in for the maker's framework: Torrozo.Core.Common.LoadportCassetteState, whether a carrier sits on a port
// (the namespace that Loadport, AutoCycle and the Kepler2200 dispatcher all import).
namespace Torrozo.Core.Common
{
    public enum LoadportCassetteState
    {
        Absent = 0,
        Normal,
        /// <summary>The Kepler2200 dispatcher's word for Normal (a carrier is on the port).</summary>
        Enabled = Normal,
    }
}
