// Stand-in for the maker's framework: Torrozo.Core.RT.Fsm.IEntity, an entity that is initialized and terminated.
namespace Torrozo.Core.RT.Fsm
{
    public interface IEntity
    {
        bool Initialize();
        void Terminate();
    }
}
