/*
 * Runs a queue of routines one after another. Start replaces the queue with a single routine and
 * starts it. TaskStart starts the queued routines in order and drops each one that finishes at
 * once. TaskMonitor polls the head routine, and when it ends, dequeues it and starts the next.
 * Abort stops the head routine and empties the queue.
 */
using Torrozo.Core.RT.Routine;
using System.Collections.Generic;
using System.Linq;
using Venus_Core;

namespace Venus_RT.Modules
{
    public class EntityTaskBase
    {
        //  task routine
        protected Queue<IRoutine> QueueRoutine
        {
            get { return _routine; }
        }
        //  start routine
        public RState Start(IRoutine routine)
        {
            QueueRoutine.Clear();
            QueueRoutine.Enqueue(routine);
            // Returns the routine's own Start result.
            return QueueRoutine.Peek().Start();
        }
        //  TASK INTERFACE
        public RState TaskStart()
        {
            if (_routine.Count == 0)
            {
                return RState.End;
            }
            List<IRoutine> taskrout = _routine.ToList();
            for (int i = 0; i < taskrout.Count; ++i)
            {
                // The first routine that does not end immediately stays at the head for
                // TaskMonitor to poll.
                if (taskrout[i].Start() != RState.End)
                {
                    break;
                }
                _routine.Dequeue();
            }
            // Returns Running even if every routine ended at start. The next TaskMonitor call then
            // returns End.
            return RState.Running;
        }
        public RState TaskMonitor()
        {
            if (_routine.Count == 0)
            {
                return RState.End;
            }
            // Example: with queue [A, B], A's Monitor returns End, so A is removed and B is
            // started. If B's Start returns Running, then Running is returned and B stays at the
            // head.
            RState rs = _routine.Peek().Monitor();
            if (rs == RState.End)
            {
                _routine.Dequeue();
                List<IRoutine> taskrout = _routine.ToList();
                for (int i = 0; i < taskrout.Count; ++i)
                {
                    rs = taskrout[i].Start();
                    if (rs != RState.End)
                    {
                        break;
                    }
                    _routine.Dequeue();
                }
            }
            // When the loop empties the queue, rs is still End, so the caller sees completion.
            return rs;
        }
        public void Abort()
        {
            if (_routine != null)
            {
                if (_routine.Count > 0)
                    _routine.Peek().Abort();
                _routine.Clear();
            }
        }
        private Queue<IRoutine> _routine = new Queue<IRoutine>();
    }
}
