// Stand-in for the maker's framework: the feedback watch its digital-output devices (IoSwitch, IoValve) share, not a class of its own there.
using System.Diagnostics;
using System.Xml;

namespace Torrozo.Core.RT.Device.Unit
{
    /// <summary>
    /// Watches a digital output against its feedback input: once the two have disagreed for longer
    /// than the element's feedbackTimeout (ms, default 5000) the alarm is raised, and it stays up
    /// until they agree again or <see cref="Reset"/>.
    /// </summary>
    internal sealed class OutputFeedbackWatch
    {
        private readonly Stopwatch _mismatch = new Stopwatch();

        public OutputFeedbackWatch(XmlElement node)
        {
            if (int.TryParse(node.GetAttribute("feedbackTimeout"), out int timeout))
                Timeout = timeout;
        }

        /// <summary>Milliseconds the feedback may disagree with the output.</summary>
        public int Timeout { get; } = 5000;

        public bool Alarm { get; private set; }

        /// <summary>The output was just set: the feedback gets the whole timeout to follow.</summary>
        public void OutputSet()
        {
            _mismatch.Reset();
        }

        /// <summary>Compares output and feedback; true only on the check that raises the alarm.</summary>
        public bool Check(bool output, bool feedback)
        {
            if (feedback == output)
            {
                Reset();
                return false;
            }
            if (!_mismatch.IsRunning)
                _mismatch.Start();
            if (Alarm || _mismatch.ElapsedMilliseconds <= Timeout)
                return false;
            Alarm = true;
            return true;
        }

        public void Reset()
        {
            Alarm = false;
            _mismatch.Reset();
        }
    }
}
