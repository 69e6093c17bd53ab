// Stand-in for the maker's framework: Torrozo.Core.RT.Fsm.EnumLoop<T>, calls an action for every member of an enum.
using System;

namespace Torrozo.Core.RT.Fsm
{
    public static class EnumLoop<T> where T : struct, Enum
    {
        public static void ForEach(Action<T> action)
        {
            foreach (T item in Enum.GetValues(typeof(T)))
                action(item);
        }
    }
}
