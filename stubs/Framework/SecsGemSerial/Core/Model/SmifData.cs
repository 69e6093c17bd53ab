// Stand-in for the maker's serial SECS library: SecsGemSerial.Core.Model.SmifData, the status values a pod loader reports.
namespace SecsGemSerial.Core.Model
{
    public class SmifData
    {
        /// <summary>One entry per slot (0 empty, 1 wafer).</summary>
        public int[] WaferMap { get; set; }

        public int WaferCount { get; set; }

        /// <summary>The E84 hand-off signals, one entry each (0 off, 1 on).</summary>
        public int[] E84Signals { get; set; }
    }
}
