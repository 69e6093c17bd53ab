/*
 * Holds one robot move batch: the message to send, the module of the last item, the queued moves,
 * and the batch's progress state.
 */
using Venus_Core;
using static Venus_RT.Modules.EfemEntity;

namespace Venus_RT.Scheduler
{
    using MECF.Framework.Common.Equipment;
    using System.Collections.Generic;
    using MECF.Framework.Common.Schedulers;

    internal class SchedulerItem
    {
        public MSG MoveType { get; set; }
        public ModuleName target { get; set; }
        public Queue<MoveItem> moveList { get; set; }
        public RState Status { get; set; }
    }
}
