// Stand-in for the maker's framework: MECF.Framework.Common.Jobs.SequenceStepInfo, one step of a sequence.
using System.Collections.Generic;
using MECF.Framework.Common.Equipment;

namespace MECF.Framework.Common.Jobs
{
    /// <summary>
    /// The modules a wafer may visit at this step (any one of them) and the step's parameters by
    /// name, e.g. "PMARecipe" for the recipe PMA runs.
    /// </summary>
    public class SequenceStepInfo
    {
        public List<ModuleName> StepModules { get; } = new List<ModuleName>();
        public Dictionary<string, object> StepParameter { get; } = new Dictionary<string, object>();
    }
}
