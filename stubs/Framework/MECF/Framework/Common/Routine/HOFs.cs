// Stand-in for the maker's framework: MECF.Framework.Common.Routine.HOFs, turns a method and its arguments into a routine step action.
using System;

namespace MECF.Framework.Common.Routine
{
    public static class HOFs
    {
        public static Func<bool> WrapAction(Action action) => () => { action(); return true; };

        public static Func<bool> WrapAction<T1>(Action<T1> action, T1 arg1) => () => { action(arg1); return true; };

        public static Func<bool> WrapAction<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2) => () => { action(arg1, arg2); return true; };

        public static Func<bool> WrapAction(Func<bool> action) => action;

        public static Func<bool> WrapAction<T1>(Func<T1, bool> action, T1 arg1) => () => action(arg1);

        public static Func<bool> WrapAction<T1, T2>(Func<T1, T2, bool> action, T1 arg1, T2 arg2) => () => action(arg1, arg2);
    }
}
