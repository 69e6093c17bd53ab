// Stand-in for the maker's framework: Torrozo.Core.RT.Fsm.IModuleEntity, a module entity as the scheduler sees it.
namespace Torrozo.Core.RT.Fsm
{
    public interface IModuleEntity
    {
        bool IsInit { get; }
        bool IsBusy { get; }
        bool IsIdle { get; }
        bool IsError { get; }

        /// <summary>Requests the named function; returns the message id posted, or FSM_MSG.NONE if refused.</summary>
        int Invoke(string function, params object[] args);

        /// <summary>Whether the message posted by Invoke has been handled.</summary>
        bool CheckAcked(int msg);
    }
}
