// Stand-in for the maker's framework: Torrozo.Core.Util.DeviceTimer, a millisecond timer with a timeout.
using System.Diagnostics;

namespace Torrozo.Core.Util
{
    public class DeviceTimer
    {
        private readonly Stopwatch _watch = new Stopwatch();
        private double _timeoutMs;

        /// <summary>Starts (again) from zero; the timer times out once timeoutMs milliseconds have passed.</summary>
        public void Start(double timeoutMs = 0)
        {
            _timeoutMs = timeoutMs;
            _watch.Restart();
        }

        public void Restart(double timeoutMs = 0) => Start(timeoutMs);

        public void Stop()
        {
            _watch.Reset();
        }

        /// <summary>True when not running: never started or stopped.</summary>
        public bool IsIdle() => !_watch.IsRunning;

        /// <summary>True when running and the timeout has passed.</summary>
        public bool IsTimeout() => _watch.IsRunning && _watch.Elapsed.TotalMilliseconds >= _timeoutMs;

        /// <summary>Milliseconds since Start (0 when idle).</summary>
        public double GetElapseTime() => _watch.Elapsed.TotalMilliseconds;
    }
}
