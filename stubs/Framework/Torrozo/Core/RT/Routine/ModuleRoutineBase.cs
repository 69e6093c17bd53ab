// Stand-in for the maker's framework: Torrozo.Core.RT.Routine.ModuleRoutineBase, base of the module routines (a runner, a name, the usual delays).
using System;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Routine
{
    /// <summary>
    /// A routine of one module: Start resets and starts Runner, Monitor builds the step chain on
    /// Runner and returns Runner.Status. Times are in milliseconds.
    /// </summary>
    public class ModuleRoutineBase
    {
        protected readonly int _delay_5ms = 5;
        protected readonly int _delay_50ms = 50;
        protected readonly int _delay_200ms = 200;
        protected readonly int _delay_500ms = 500;
        protected readonly int _delay_1s = 1000;
        protected readonly int _delay_2s = 2000;
        protected readonly int _delay_3s = 3000;
        protected readonly int _delay_5s = 5000;
        protected readonly int _delay_10s = 10000;
        protected readonly int _delay_30s = 30000;
        protected readonly int _delay_60s = 60000;
        protected readonly int _delay_3m = 3 * 60 * 1000;
        protected readonly int _delay_10m = 10 * 60 * 1000;
        protected readonly int _delay_10d = 10 * 24 * 3600 * 1000;
        protected readonly int _timeout_20s = 20000;

        /// <summary>The timeout of a step that names none of its own (10 minutes).</summary>
        protected readonly int _defaultDuration = 10 * 60 * 1000;

        public ModuleName Module { get; protected set; }
        public string Name { get; protected set; } = "";

        protected RoutineRunner Runner { get; } = new RoutineRunner();

        public ModuleRoutineBase(ModuleName module)
        {
            Module = module;
        }

        /// <summary>Clears the runner before a new start.</summary>
        protected void Reset()
        {
            Runner.Reset();
        }

        /// <summary>Logs a progress message of the routine.</summary>
        protected void Notify(string message)
        {
            LOG.Write(eEvent.EV_ROUTINE_NOTIFY, Module, $"{Name}: {message}");
        }

        /// <summary>Fails the running routine with the reason; before a start, only logs it.</summary>
        protected void Stop(string reason)
        {
            if (Runner.Status == Venus_Core.RState.Running)
                Runner.Stop(reason);
            else
                LOG.Write(eEvent.ERR_ROUTINE_FAILED, Module, $"{Name}: {reason}");
        }

        /// <summary>A step action or check that does nothing and succeeds.</summary>
        protected bool NullFun() => true;

        /// <summary>A step action that calls the method with these arguments and succeeds.</summary>
        protected Func<bool> WrapAction<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2) => () => { action(arg1, arg2); return true; };

        protected Func<bool> WrapAction<T1, T2>(Func<T1, T2, bool> action, T1 arg1, T2 arg2) => () => action(arg1, arg2);

        protected Func<bool> Apply<T>(Action<T> action, T arg) => () => { action(arg); return true; };

        protected Func<bool> Apply<T>(Func<T, bool> action, T arg) => () => action(arg);
    }
}
