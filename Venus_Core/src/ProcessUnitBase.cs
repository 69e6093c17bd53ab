/*
 * Base for recipe process units: three optional delegates, assigned from outside, supply a unit's
 * behaviour for a RecipeStep, and Start, Run and End forward to them, passing the unit itself
 * first.
 */
using Newtonsoft.Json;

using System;
using Venus_Core.Attributes;

namespace Venus_Core
{
    public abstract class ProcessUnitBase
    {
        /// <summary>
        /// Excluded from JSON, so a serialized unit keeps its settings, not its hooks.
        /// </summary>
        [JsonIgnore]
        public Func<ProcessUnitBase, RecipeStep, RState> checker;
        [JsonIgnore]
        public Func<ProcessUnitBase, RecipeStep, RState> starter;
        [JsonIgnore]
        public Action<ProcessUnitBase, RecipeStep> end;

        public RState Start(RecipeStep step)
        {
            if (starter != null)
            {
                return starter(this, step);
            }
            // With no hook set, the unit reports Running.
            return RState.Running;
        }
        public RState Run(RecipeStep step)
        {
            if (checker != null)
            {
                return checker(this, step);
            }
            return RState.Running;
        }
        public void End(RecipeStep step)
        {
            if (end != null)
            {
                end(this, step);
            }
        }
    }
}
