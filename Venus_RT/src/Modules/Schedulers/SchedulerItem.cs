/*
 * Holds one scheduled transfer step: the transfer-module message to send, the target module, and
 * the queue of wafer moves to carry out.
 */
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using System.Collections.Generic;
using Venus_RT.Scheduler;

namespace Venus_RT.Modules.Schedulers
{
    class SchedulerItem
    {
        public TMEntity.MSG MoveType { get; set; }
        public ModuleName target { get; set; }
        public Queue<MoveItem> moveList { get; set; }
    }
}
