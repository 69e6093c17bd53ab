// Stand-in for the maker's framework: MECF.Framework.Common.Jobs.ProcessJobInfo, a process job: wafers of a control job that run one sequence.
using System;
using System.Collections.Generic;
using MECF.Framework.Common.Equipment;

namespace MECF.Framework.Common.Jobs
{
    /// <summary>
    /// The wafers (by their load port slot) of one control job that run one sequence, and the
    /// job's state (set by SetState).
    /// </summary>
    public class ProcessJobInfo
    {
        /// <summary>Unique per job, made when the job is made; a further cycle gives it a new one.</summary>
        public Guid InnerId { get; set; } = Guid.NewGuid();

        public string Name { get; set; } = string.Empty;
        public string ControlJobName { get; set; } = string.Empty;
        public string LotName { get; set; } = string.Empty;
        public SequenceInfo Sequence { get; set; }

        /// <summary>Each wafer as (module, slot) where it sits in its carrier.</summary>
        public List<Tuple<ModuleName, int>> SlotWafers { get; set; } = new List<Tuple<ModuleName, int>>();

        public EnumProcessJobState State { get; private set; } = EnumProcessJobState.CREATED;

        public void SetState(EnumProcessJobState state)
        {
            State = state;
        }
    }
}
