// Stand-in for the maker's framework: MECF.Framework.Common.Jobs.SequenceInfo, a sequence: the steps a wafer goes through and the recipes it gets.
using System.Collections.Generic;
using System.Linq;
using MECF.Framework.Common.Equipment;

namespace MECF.Framework.Common.Jobs
{
    /// <summary>
    /// A sequence as read by SequenceInfoHelper: its steps in order, the load lock path and the
    /// time (seconds) a returning wafer waits in a load lock. A chamber's recipes are the step
    /// parameters "{PM}Recipe", "{PM}WTWCleanRecipe", "{PM}PreCleanRecipe" and
    /// "{PM}PostCleanRecipe" of the step that names it.
    /// </summary>
    public class SequenceInfo
    {
        public string Name { get; set; } = string.Empty;
        public List<SequenceStepInfo> Steps { get; } = new List<SequenceStepInfo>();
        public SequenceLLInOutPath LLInOutPath { get; set; } = SequenceLLInOutPath.DInDOut;
        public int LLDelayTime { get; set; }

        /// <summary>The clean recipe a chamber runs after each wafer of the sequence ("": none).</summary>
        public string WTWCleanRecipe { get; set; } = string.Empty;

        /// <summary>The chambers the steps name, each once, in step order.</summary>
        public List<ModuleName> PMs => Steps.SelectMany(s => s.StepModules).Where(ModuleHelper.IsPm).Distinct().ToList();

        /// <summary>The process recipe of the chamber; "" when the sequence gives none.</summary>
        public string GetRecipe(ModuleName pm) => GetPmParameter(pm, "Recipe");

        public string GetWTWCleanRecipe(ModuleName pm) => GetPmParameter(pm, "WTWCleanRecipe");

        public string GetPreCleanRecipe(ModuleName pm) => GetPmParameter(pm, "PreCleanRecipe");

        public string GetPostCleanRecipe(ModuleName pm) => GetPmParameter(pm, "PostCleanRecipe");

        private string GetPmParameter(ModuleName pm, string name)
        {
            string key = $"{pm}{name}";
            foreach (var step in Steps)
            {
                if (step.StepModules.Contains(pm) && step.StepParameter.TryGetValue(key, out object value) && value != null)
                    return value.ToString();
            }
            return string.Empty;
        }
    }
}
