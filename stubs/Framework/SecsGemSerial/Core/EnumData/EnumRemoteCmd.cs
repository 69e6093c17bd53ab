// Stand-in for the maker's serial SECS library: SecsGemSerial.Core.EnumData.EnumRemoteCmd, the remote commands a pod loader takes.
namespace SecsGemSerial.Core.EnumData
{
    public enum EnumRemoteCmd
    {
        INITIALIZE,
        LOADINGCARRIER,
        UNLOADINGCARRIER,
        Lock,
        UNLOCK,
    }
}
