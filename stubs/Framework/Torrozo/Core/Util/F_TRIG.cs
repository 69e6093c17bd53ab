// Stand-in for the maker's framework: Torrozo.Core.Util.F_TRIG, falling-edge trigger.
namespace Torrozo.Core.Util
{
    public class F_TRIG
    {
        private bool _clk;

        /// <summary>The last input value.</summary>
        public bool M { get; private set; }

        /// <summary>True after the CLK assignment that turned true into false, until the next assignment.</summary>
        public bool Q { get; private set; }

        public bool CLK
        {
            get => _clk;
            set
            {
                Q = !value && M;
                M = value;
                _clk = value;
            }
        }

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
