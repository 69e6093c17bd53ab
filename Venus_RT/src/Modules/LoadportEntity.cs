/*
 * Drives one load port as a small state machine on top of the shared EFEM device. The constructor
 * sets the module name, builds the machine, and subscribes the operations "<Module>.Home",
 * "<Module>.Abort" and "<Module>.Online", which only post messages. It also publishes the current
 * state, the previous state and the last message as data values that are not saved to the
 * database. Home from any state sends a home request to the EFEM and enters Initializing, and
 * ActionDone in Initializing returns to Idle. Recover and Abort move from any state to Idle, and
 * the timer handler posts Recover when Initializing or Mapping lasts too long.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using System.Threading;
using Venus_RT.Devices.EFEM;

namespace Venus_RT.Modules
{
    class LoadportEntity : Entity, IEntity
    {
        enum STATE
        {
            Unknown = 0,
            Idle = 1,
            Initializing = 2,
            Initialized = 3,
            Mapping = 4,
            Mapped = 5,
        }
        public enum MSG
        {
            Home = 0,
            Map,
            ActionDone,
            RecHwMsg,
            Recover,
            Abort,
            Online,
            Error
        }

        /// <summary>
        /// Shared EFEM device; fnHome sends this port's home request through it.
        /// </summary>
        readonly EfemBase _efem;

        ModuleName Module { get; }

        /// <summary>
        /// InitFsmMap must run before the data subscriptions, because their getters read fsm.
        /// </summary>
        public LoadportEntity(ModuleName mod, EfemBase efem)
        {
            Module = mod;
            _efem = efem;
            InitFsmMap();

            //  subscribe command
            OP.Subscribe(string.Format("{0}.Home", Module), (cmd, args) =>
            {
                PostMsg(MSG.Home);
                return true;
            });
            OP.Subscribe(string.Format("{0}.Abort", Module), (cmd, args) =>
            {
                PostMsg(MSG.Abort);
                return true;
            });
            OP.Subscribe(string.Format("{0}.Online", Module), (cmd, args) =>
            {
                PostMsg(MSG.Online);
                return true;
            });

            //  subscribe data
            DATA.Subscribe(
                string.Format("{0}.Status", Module),
                () => ((STATE)fsm.State).ToString(),
                SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // Publishes the same text as Status under a second name.
            DATA.Subscribe(
                string.Format("{0}.FsmState", Module),
                () => ((STATE)fsm.State).ToString(),
                SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(
                string.Format("{0}.FsmPrevState", Module),
                () => ((STATE)fsm.PrevState).ToString(),
                SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(
                string.Format("{0}.FsmLastMessage", Module),
                () => GetFsmLastMessage(),
                SubscriptionAttribute.FLAG.IgnoreSaveDB);
        }

        /// <summary>
        /// Turns fsm.LastMsg into readable text. A value inside the MSG range gives its name, for
        /// example 2 gives "ActionDone". The timer message gives "Timer", and any other value gives
        /// its number.
        /// </summary>
        string GetFsmLastMessage()
        {
            int msg = fsm.LastMsg;
            if (msg < (int)MSG.Home || msg > (int)MSG.Error)
            {
                if (msg == (int)FSM_MSG.TIMER)
                {
                    return "Timer";
                }
                return msg.ToString();
            }
            return ((MSG)msg).ToString();
        }

        void InitFsmMap()
        {
            //  create state machine
            fsm = new StateMachine<LoadportEntity>(
                string.Format("LPM_{0}", Module), (int)STATE.Idle, 500);

            AnyStateTransition(FSM_MSG.TIMER, fnMonitor, FSM_STATE.IGNORED);
            AnyStateTransition(MSG.Online, fnOnline, FSM_STATE.IGNORED);
            // Recover and Abort both use fnRecover, which only returns true, so their effect is
            // the move to Idle.
            AnyStateTransition(MSG.Recover, fnRecover, STATE.Idle);
            AnyStateTransition(MSG.Abort, fnRecover, STATE.Idle);

            // The enter and exit handlers for Initializing both just return true.
            EnterExitTransition(STATE.Initializing, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);

            //  state idle
            AnyStateTransition(MSG.Home, fnHome, STATE.Initializing);
            // ActionDone is accepted only in Initializing.
            Transition(STATE.Initializing, MSG.ActionDone, fnActionDone, STATE.Idle);
        }

        private bool fnOnline(object[] param)
        {
            bool isOnline = param != null && param.Length > 0 && (bool)param[0];
            return true;
        }

        private bool fnRecover(object[] param)
        {
            return true;
        }

        private bool fnMonitor(object[] param)
        {
            STATE state = (STATE)fsm.State;
            if (state == STATE.Initializing || state == STATE.Mapping)
            {
                // 10000 * 2 = 20000 units of fsm.ElapsedTime. Past that, posting Recover sends the
                // machine back to Idle.
                if (fsm.ElapsedTime > 10000 * 2)
                {
                    PostMsg(MSG.Recover);
                }
            }
            return true;
        }

        private bool fnEnterExecute(object[] param)
        {            
            return true;
        }

        private bool fnExitExecute(object[] param)
        {
            return true;
        }
        
        bool fnActionDone(object[] param)
        {
            return true;
        }

        bool fnHome(object[] param)
        {
            // The state stays Initializing until ActionDone arrives or the timer posts Recover.
            _efem.Home(Module);
            return true;
        }

        /// <summary>
        /// Always returns false and sets reason to an empty string.
        /// </summary>
        public bool Check(int msg, out string reason, params object[] args)
        {
            reason = string.Empty;
            return false;
        }
    }
}
