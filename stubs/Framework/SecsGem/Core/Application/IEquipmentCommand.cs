// Stand-in for the maker's framework: SecsGem.Core.Application.IEquipmentCommand, the equipment side that carries out the host's remote commands.
namespace SecsGem.Core.Application
{
    public interface IEquipmentCommand
    {
        /// <summary>Carries out a host remote command; false with a reason when refused.</summary>
        bool ExcuteCommand(string command, object[] paras, out string reason);
    }
}
