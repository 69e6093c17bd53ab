// Stand-in for the maker's framework: Torrozo.Core.Util.F_TRIG, falling-edge trigger.
namespace Torrozo.Core.Util
{
    /// <summary>Q is true after the CLK assignment that turned true into false, until the next assignment.</summary>
    public class F_TRIG : EdgeTrigger
    {
        protected override bool IsEdge(bool previous, bool value) => !value && previous;
    }
}
