// Stand-in for the maker's framework: Torrozo.Core.Util.RD_TRIG, trigger on both edges (R rising, T falling).
namespace Torrozo.Core.Util
{
    public class RD_TRIG
    {
        private bool _clk;

        /// <summary>The last input value.</summary>
        public bool M { get; private set; }

        /// <summary>Rising edge seen at the last CLK assignment.</summary>
        public bool R { get; private set; }

        /// <summary>Falling edge seen at the last CLK assignment.</summary>
        public bool T { get; private set; }

        public bool CLK
        {
            get => _clk;
            set
            {
                R = value && !M;
                T = !value && M;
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
                    R = false;
                    T = false;
                    M = false;
                    _clk = false;
                }
            }
        }
    }
}
