// Stand-in for the maker's framework: MECF.Framework.Common.Device.Bases.CommunicationType, the command source an RF generator is switched to (SetCommunicationMode).
namespace MECF.Framework.Common.Device.Bases
{
    public enum CommunicationType
    {
        Analogue = 0,
        RS232 = 1,
    }
}
