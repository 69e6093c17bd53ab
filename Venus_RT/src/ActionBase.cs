/*
 * Abstract base for module actions. Each instance takes the next ID from one static counter shared
 * by all subclasses, so IDs count up from 100 across every action type. An action starts Pending
 * and moves to SendCmd when Execute runs, and subclasses fill in the empty hooks.
 */
namespace Venus_RT
{
    using MECF.Framework.Common.Equipment;

    internal abstract class ActionBase
    {
        private static ushort _id = 100;
        public ushort ID { get; }
        public ModuleName Module { get; protected set; }
        public virtual ActionStatus Status { get; set; }
        public virtual bool IsReady { get; set; }
        public bool IsBackground { get; set; }

        protected ActionBase(ModuleName mod)
        {
            ID = _id++;
            Module = mod;
            Status = ActionStatus.Pending;
        }

        public virtual void Execute()
        {
            Status = ActionStatus.SendCmd;
        }

        protected virtual void OnPreWork()
        {
        }

        public virtual void OnPostWork(string data = null)
        {
        }

        public virtual void OnError(string data = null)
        {
        }
    }
}
