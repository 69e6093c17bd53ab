// Stand-in for the maker's framework: the edge-trigger logic its R_TRIG and F_TRIG share, not a class of its own there.
namespace Torrozo.Core.Util
{
    /// <summary>
    /// Remembers the last input (<see cref="M"/>); <see cref="Q"/> tells whether the last
    /// <see cref="CLK"/> assignment was the edge the trigger looks for.
    /// </summary>
    public abstract class EdgeTrigger
    {
        private bool _clk;

        /// <summary>The last input value.</summary>
        public bool M { get; private set; }

        /// <summary>True after the CLK assignment that made the edge, until the next assignment.</summary>
        public bool Q { get; private set; }

        public bool CLK
        {
            get => _clk;
            set
            {
                Q = IsEdge(M, value);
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

        /// <summary>Whether going from <paramref name="previous"/> to <paramref name="value"/> is the edge.</summary>
        protected abstract bool IsEdge(bool previous, bool value);
    }
}
