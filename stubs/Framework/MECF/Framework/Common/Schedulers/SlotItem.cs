// Stand-in for the maker's framework: MECF.Framework.Common.Schedulers.SlotItem, one slot of one module.
using MECF.Framework.Common.Equipment;

namespace MECF.Framework.Common.Schedulers
{
    /// <summary>A module and a slot of it (slot -1: none). Two items of the same module and slot are equal, so it serves as a key.</summary>
    public class SlotItem
    {
        public ModuleName Module { get; set; }
        public int Slot { get; set; }

        public SlotItem(ModuleName module, int slot)
        {
            Module = module;
            Slot = slot;
        }

        public override bool Equals(object obj)
        {
            return obj is SlotItem other && other.Module == Module && other.Slot == Slot;
        }

        public override int GetHashCode()
        {
            return ((int)Module * 397) ^ Slot;
        }
    }
}
