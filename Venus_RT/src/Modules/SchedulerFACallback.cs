/*
 * Turns scheduler job and wafer callbacks into named host events. The constructor registers each
 * event name with EV. Each callback then converts the control job's module with
 * ModuleHelper.Converter and maps it through PortId to a port string. It builds a
 * SerializableDictionary of string fields and hands it to EV.Notify under the matching name. Apart
 * from the fixed PortId map, the class keeps no state, so the callbacks can be called in any
 * order.
 */
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using System.Collections.Generic;
using System;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common;

namespace Venus_RT.Modules
{
    public class SchedulerFACallback : ISchedulerFACallback
    {
        /// <summary>
        /// Each constant's string value, not its identifier, is the event name that is registered
        /// and notified, so renaming a value changes what the host receives.
        /// </summary>
        private const string PortJobStarted = "PortJobStarted";
        private const string PortJobStopped = "PortJobStopped";
        private const string PortJobPaused = "PortJobPaused";
        private const string PortJobResumed = "PortJobResumed";
        private const string PortJobAborted = "PortJobAborted";
        private const string PortJobFinished = "PortJobFinished";
        private const string PortJobFailed = "PortJobFailed";
        /// <summary>
        /// The identifier says Sequence but the event goes out under the value "PortPPSelected",
        /// and PortSequenceSelectFailed likewise goes out as "PortPPSelectFailed".
        /// </summary>
        private const string PortSequenceSelected = "PortPPSelected";
        private const string PortSequenceSelectFailed = "PortPPSelectFailed";
        private const string PortJobWaferStart = "PortJobWaferStart";
        private const string PortJobWaferEnd = "PortJobWaferEnd";
        /// <summary>
        /// Maps a scheduler module to the port number reported to the host. Robot modules share "1"
        /// with LP1 and Loadlock2 shares "2" with LP2, so the host cannot tell them apart by
        /// PortID. A module missing from this map makes every report below throw
        /// KeyNotFoundException instead of sending.
        /// </summary>
        Dictionary<ModuleName, string> PortId = new Dictionary<ModuleName, string>()
        {
            {ModuleName.LP1, "1" },
            {ModuleName.LP2, "2" },
            {ModuleName.LP3, "3" },
            {ModuleName.TMRobot, "1" },
            {ModuleName.VACRobot, "1" },
            {ModuleName.Loadlock2, "2" },
        };

        /// <summary>
        /// Registers all eleven event names before any callback can notify them. A name passed to
        /// EV.Notify without a matching subscription here would not be among the registered events.
        /// </summary>
        public SchedulerFACallback()
        {
            // nameof(EventService.Event) evaluates to the string "Event". The same constant is
            // passed as both the second and third EventItem argument.
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortJobStarted, PortJobStarted));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortJobStopped, PortJobStopped));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortJobPaused, PortJobPaused));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortJobResumed, PortJobResumed));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortJobAborted, PortJobAborted));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortJobFinished, PortJobFinished));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortJobFailed, PortJobFailed));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortSequenceSelected, PortSequenceSelected));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortSequenceSelectFailed, PortSequenceSelectFailed));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortJobWaferStart, PortJobWaferStart));
            EV.Subscribe(new EventItem(nameof(EventService.Event), PortJobWaferEnd, PortJobWaferEnd));
        }

        /// <summary>
        /// Job creation is reported as a sequence selection. JobID is taken from the process job's
        /// ControlJobName rather than from the process job's own name, so it matches the JobID sent
        /// by the other job callbacks.
        /// </summary>
        public void JobCreated(ControlJobInfo cj, ProcessJobInfo pj)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var eventName = PortSequenceSelected;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", pj.LotName },
                { "JobID", pj.ControlJobName },
                { "PortID", PortId[module] },
                { "SequenceID", pj.Sequence.Name  },
            };
            EV.Notify(eventName, arg);
        }

        /// <summary>
        /// Takes plain strings because no job objects exist when creation fails. The module string
        /// goes through the same converter and PortId lookup as the other callbacks.
        /// </summary>
        public void JobCreateFailed(string module, string lotID, string jobID, string sequenceID)
        {
            var m = ModuleHelper.Converter(module);
            var eventName = PortSequenceSelectFailed;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", lotID },
                { "JobID", jobID },
                { "PortID", PortId[m] },
                { "SequenceID", sequenceID }
            };
            EV.Notify(eventName, arg);
        }

        /// <summary>
        /// JobStarted, JobStopped, JobPaused, JobResumed and JobFailed all send the same four
        /// fields from pj, with PortID taken from cj's module. They differ only in the event name.
        /// </summary>
        public void JobStarted(ControlJobInfo cj, ProcessJobInfo pj)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var eventName = PortJobStarted;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", pj.LotName },
                { "JobID", pj.ControlJobName },
                { "PortID", PortId[module] },
                { "SequenceID", pj.Sequence.Name  },
            };
            EV.Notify(eventName, arg);
        }

        /// <summary>
        /// Reported under PortJobStopped, with the same payload shape as JobStarted.
        /// </summary>
        public void JobStopped(ControlJobInfo cj, ProcessJobInfo pj)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var eventName = PortJobStopped;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", pj.LotName },
                { "JobID", pj.ControlJobName },
                { "PortID", PortId[module] },
                { "SequenceID", pj.Sequence.Name  },
            };
            EV.Notify(eventName, arg);
        }

        /// <summary>
        /// Reported under PortJobPaused. The later resume is sent by JobResumed with the same
        /// fields.
        /// </summary>
        public void JobPaused(ControlJobInfo cj, ProcessJobInfo pj)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var eventName = PortJobPaused;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", pj.LotName },
                { "JobID", pj.ControlJobName },
                { "PortID", PortId[module] },
                { "SequenceID", pj.Sequence.Name  },
            };
            EV.Notify(eventName, arg);
        }

        public void JobResumed(ControlJobInfo cj, ProcessJobInfo pj)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var eventName = PortJobResumed;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", pj.LotName },
                { "JobID", pj.ControlJobName },
                { "PortID", PortId[module] },
                { "SequenceID",pj.Sequence.Name  },
            };
            EV.Notify(eventName, arg);
        }

        /// <summary>
        /// Unlike the other job callbacks, this one reads LotID and JobID from the control job and
        /// never reads pj, and SequenceID is sent as an empty string.
        /// </summary>
        public void JobAborted(ControlJobInfo cj, ProcessJobInfo pj)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var eventName = PortJobAborted;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", cj.LotName },
                { "JobID", cj.Name },
                { "PortID", PortId[module] },
                { "SequenceID", ""  },
            };
            EV.Notify(eventName, arg);
        }

        /// <summary>
        /// The fields match JobStarted plus one extra field, ProcessedWaferCount.
        /// </summary>
        public void JobFinished(ControlJobInfo cj, ProcessJobInfo pj)
        {
            var module = ModuleHelper.Converter(cj.Module);
            // Counts every entry in pj.SlotWafers, whatever each wafer's process state. A job
            // holding 25 slot wafers reports "25" even if some were not processed.
            var count = pj.SlotWafers.Count;
            var eventName = PortJobFinished;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", pj.LotName },
                { "JobID", pj.ControlJobName },
                { "PortID", PortId[module] },
                { "SequenceID",pj.Sequence.Name  },
                { "ProcessedWaferCount",count.ToString()  },
            };
            EV.Notify(eventName, arg);
        }

        /// <summary>
        /// Reported under PortJobFailed, with the same payload shape as JobStarted.
        /// </summary>
        public void JobFailed(ControlJobInfo cj, ProcessJobInfo pj)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var eventName = PortJobFailed;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", pj.LotName },
                { "JobID", pj.ControlJobName },
                { "PortID", PortId[module] },
                { "SequenceID",pj.Sequence.Name  },
            };
            EV.Notify(eventName, arg);
        }

        /// <summary>
        /// Looks up the wafer at the zero-based slotID in the converted module. If no wafer is
        /// there, the method returns without sending any event.
        /// </summary>
        public void JobWaferStart(ControlJobInfo cj, int slotID)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var wafer = Singleton<WaferManager>.Instance.GetWafer(module, slotID);
            if (wafer == null)
                return;
            var eventName = PortJobWaferStart;
            // LotID and JobID come from the control job. SequenceID comes from the wafer itself,
            // so it reflects that wafer's own sequence.
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", cj.LotName },
                { "JobID", cj.Name },
                { "PortID", PortId[module] },
                { "SlotID",(slotID+1).ToString()  },
                { "CarrierID",wafer.OriginCarrierID == null ? "" : wafer.OriginCarrierID  },
                { "SequenceID",wafer.SequenceName  },
            };
            EV.Notify(eventName, arg);
        }

        /// <summary>
        /// Uses the same lookup and early return as JobWaferStart, and adds a process result.
        /// </summary>
        public void JobWaferEnd(ControlJobInfo cj, int slotID)
        {
            var module = ModuleHelper.Converter(cj.Module);
            var wafer = Singleton<WaferManager>.Instance.GetWafer(module, slotID);
            if (wafer == null)
                return;
            var eventName = PortJobWaferEnd;
            var arg = new SerializableDictionary<string, string>
            {
                { "LotID", cj.LotName },
                { "JobID", cj.Name },
                { "PortID", PortId[module] },
                { "SlotID",(slotID+1).ToString()  },
                { "CarrierID",wafer.OriginCarrierID == null ? "" : wafer.OriginCarrierID  },
                { "WaferProcessResult",(wafer.ProcessState == EnumWaferProcessStatus.Processed ? 0 : 1).ToString()  },
                { "SequenceID",wafer.SequenceName  }
            };
            EV.Notify(eventName, arg);
        }
    }
}
