// Stand-in for the maker's framework: Torrozo.Core.Util.R_TRIG, rising-edge trigger.
namespace Torrozo.Core.Util
{
    public class R_TRIG
    {
        private bool _clk;

        /// <summary>The last input value.</summary>
        public bool M { get; private set; }

        /// <summary>True after the CLK assignment that turned false into true, until the next assignment.</summary>
        public bool Q { get; private set; }

        public bool CLK
        {
            get => _clk;
            set
            {
                Q = value && !M;
                M = value;
                _clk = value;
            }
        }

        /// <summary>Setting it clears the output and the memory.</summary>
        public bool RST
        {
            set
            {
                if (value)
                {
                    Q = false;
                    M = false;
                    _clk = false;
                }
            }
        }
    }
}
