// Stand-in for the maker's framework: MECF.Framework.Common.Jobs.ControlJobInfo, a control job: the lot of one load port and its process jobs.
using System;
using System.Collections.Generic;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common;

namespace MECF.Framework.Common.Jobs
{
    /// <summary>
    /// A control job as the scheduler keeps it: its name, the load port (Module) it runs from,
    /// the lot and its wafers, the names of its process jobs, its state (set by SetState) and
    /// the scheduler's progress (JetState).
    /// </summary>
    public class ControlJobInfo
    {
        /// <summary>Unique per job, made when the job is made.</summary>
        public Guid InnerId { get; set; } = Guid.NewGuid();

        public string Name { get; set; } = string.Empty;

        /// <summary>The load port's module name, e.g. "LP1".</summary>
        public string Module { get; set; } = string.Empty;

        public string LotName { get; set; } = string.Empty;
        public Guid LotInnerId { get; set; }
        public List<WaferInfo> LotWafers { get; set; } = new List<WaferInfo>();
        public string CarrierID { get; set; } = string.Empty;
        public WaferSize JobWaferSize { get; set; }

        /// <summary>The sequence name of each slot (blank: the slot is not in the job).</summary>
        public string[] SequenceNameList { get; set; } = new string[0];
        public List<string> ProcessJobNameList { get; set; } = new List<string>();

        public string PreJobClean { get; set; } = string.Empty;
        public string PostJobClean { get; set; } = string.Empty;
        public int CycleNumber { get; set; } = 1;

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        /// <summary>Set once the job's end has been reported.</summary>
        public bool BeenPosted { get; set; }

        public EnumControlJobState State { get; private set; } = EnumControlJobState.CREATED;
        public EnumJetCtrlJobState JetState { get; set; } = EnumJetCtrlJobState.IDLE;

        public void SetState(EnumControlJobState state)
        {
            State = state;
        }
    }
}
