/*
 * Carries the state of one recipe run as a serializable data contract: its name and type, the
 * current step, that step's timing, and two counters.
 */
using System;
using System.Runtime.Serialization;

namespace Venus_Core
{
    /// <summary>
    /// Recipe 运行结果
    /// </summary>
    [Serializable]
    [DataContract]
    public class RecipeResult
    {
        [DataMember] public string RecipeName { get; set; }
        /// <summary>
        /// Step count, step number and set time are nullable, so an unset value stays null. During
        /// time and the counters are plain ints and default to 0.
        /// </summary>
        [DataMember] public int? RecipeStepCount { get; set; }
        [DataMember] public int? RecipeStepNumber { get; set; }
        [DataMember] public string RecipeStepType { get; set; }
        [DataMember] public string RecipeStepDescription { get; set; }
        [DataMember] public int? RecipeStepSetTime { get; set; }
        [DataMember] public int RecipeStepDuringTime { get; set; }
        [DataMember] public int RecipeCurrentCounter { get; set; }
        [DataMember] public int RecipeAllCounters { get; set; }
        [DataMember] public string RecipeType { get; set; }
    }
}
