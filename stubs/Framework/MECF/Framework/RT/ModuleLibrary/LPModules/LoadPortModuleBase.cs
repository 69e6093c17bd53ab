// Stand-in for the maker's framework: MECF.Framework.RT.ModuleLibrary.LPModules.LoadPortModuleBase, base of a load port module run by a state machine and its routines.
using System;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Sorter.Common;
using Venus_Core;

namespace MECF.Framework.RT.ModuleLibrary.LPModules
{
    /// <summary>
    /// A load port module: the subclass creates its machine with EnableFsm, registers its
    /// transitions, and runs one routine at a time through StartRoutine / MonitorRoutine /
    /// AbortRoutine. Initialize (from Entity) starts the machine's thread.
    /// </summary>
    public abstract class LoadPortModuleBase : Entity
    {
        private readonly object _routineLock = new object();
        private IRoutine _routine;

        /// <summary>Slots of the carrier on this port.</summary>
        public int SlotNumber { get; }

        public string Name { get; set; } = "";

        /// <summary>The module name as text (e.g. "LP1").</summary>
        public string Module { get; set; } = "";

        public abstract bool IsReady { get; }
        public abstract bool IsError { get; }
        public abstract bool IsInit { get; }

        public int FsmPreviousState => fsm?.PrevState ?? -1;

        public int FsmLastMessage => fsm?.LastMsg ?? (int)FSM_MSG.NONE;

        protected LoadPortModuleBase(int slotNumber)
        {
            SlotNumber = slotNumber;
        }

        /// <summary>Creates the state machine in initState, ticking every intervalMs, and lets it run.</summary>
        protected void EnableFsm<TState>(int intervalMs, TState initState)
        {
            fsm = new StateMachine<LoadPortModuleBase>(string.IsNullOrEmpty(Module) ? GetType().Name : Module, Convert.ToInt32(initState), intervalMs);
            Running = true;
        }

        /// <summary>True when no posted message waits or is being handled.</summary>
        public bool CheckAllMessageProcessed() => fsm != null && fsm.CheckAllMessageProcessed();

        /// <summary>Posts the message when the current state takes it; otherwise logs and refuses it.</summary>
        public bool CheckToPostMessage(int msg, params object[] args)
        {
            if (fsm == null || !fsm.FindTransition(fsm.State, msg))
            {
                LOG.Write(eEvent.WARN_EFEM, Module, $"{Name} is in state {fsm?.State}, can not do message {msg}");
                return false;
            }
            fsm.PostMsg(msg, args);
            return true;
        }

        /// <summary>Starts the routine and makes it the one MonitorRoutine / AbortRoutine work on.</summary>
        protected RState StartRoutine(IRoutine routine, params object[] args)
        {
            lock (_routineLock)
            {
                _routine = routine;
                if (routine == null)
                    return RState.Failed;
                return routine.Start(args);
            }
        }

        /// <summary>Monitors the current routine (Failed when none was started).</summary>
        protected RState MonitorRoutine()
        {
            lock (_routineLock)
                return _routine == null ? RState.Failed : _routine.Monitor();
        }

        /// <summary>Aborts the current routine, if any, and forgets it.</summary>
        protected void AbortRoutine()
        {
            lock (_routineLock)
            {
                _routine?.Abort();
                _routine = null;
            }
        }

        public abstract bool Home(out string reason);
        public abstract void NoteJobStart();
        public abstract void NoteJobComplete();
        public abstract bool PrepareTransfer(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType, out string reason);
        public abstract bool TransferHandoff(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType, out string reason);
        public abstract bool PostTransfer(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType, out string reason);
        public abstract bool CheckReadyForTransfer(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType, out string reason);
        public abstract void NoteTransferStart(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType);
        public abstract void NoteTransferStop(ModuleName robot, Hand blade, int targetSlot, EnumTransferType transferType);
        public abstract bool CheckReadyForMap(ModuleName robot, Hand blade, out string reason);
    }
}
