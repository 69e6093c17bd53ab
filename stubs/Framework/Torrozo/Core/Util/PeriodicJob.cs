// Stand-in for the maker's framework: Torrozo.Core.Util.PeriodicJob, calls a function every interval on its own thread.
using System;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.Util
{
    public class PeriodicJob
    {
        private readonly int _intervalMs;
        private readonly Func<bool> _onTimer;
        private readonly Thread _thread;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private int _started;

        public string Name { get; }

        /// <summary>
        /// The function runs every intervalMs milliseconds until it returns false or Stop is called.
        /// </summary>
        public PeriodicJob(int intervalMs, Func<bool> onTimer, string name, bool isStartNow = false, bool isBackground = true)
        {
            _intervalMs = intervalMs;
            _onTimer = onTimer;
            Name = name;
            _thread = new Thread(Run) { Name = name, IsBackground = isBackground };
            if (isStartNow)
                Start();
        }

        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 0)
                _thread.Start();
        }

        public void Stop()
        {
            _stop.Set();
        }

        private void Run()
        {
            while (!_stop.WaitOne(_intervalMs))
            {
                try
                {
                    if (!_onTimer())
                        break;
                }
                catch (Exception ex)
                {
                    LOG.WriteExeption($"PeriodicJob {Name}: ", ex);
                }
            }
        }
    }
}
