// Stand-in for the maker's framework: Torrozo.Core.Util.R_TRIG, rising-edge trigger.
namespace Torrozo.Core.Util
{
    /// <summary>Q is true after the CLK assignment that turned false into true, until the next assignment.</summary>
    public class R_TRIG : EdgeTrigger
    {
        protected override bool IsEdge(bool previous, bool value) => value && !previous;
    }
}
