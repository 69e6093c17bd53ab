/*
 * Abstract base for SMIF module entities that builds on Entity and IModuleEntity. Subclasses must
 * supply the Init, Busy, Idle and Error flags and implement command checking, acknowledgement
 * checking and Invoke dispatch.
 */
using Torrozo.Core.RT.Fsm;
using MECF.Framework.Common.Equipment;

namespace Venus_RT.Devices.SMIF
{
    public abstract class SMIFEntity : Entity, IModuleEntity
    {
        public abstract bool IsInit { get; }

        public abstract bool IsBusy { get; }

        public abstract bool IsIdle { get; }

        public abstract bool IsError { get; }

        public SMIFEntity() : base()
        {

        }

        public abstract bool Check(int msg, out string reason, params object[] args);

        public abstract bool CheckAcked(int msg);

        public abstract int Invoke(string function, params object[] args);
    }
}
