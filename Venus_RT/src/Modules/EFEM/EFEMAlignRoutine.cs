/*
 * Runs a wafer alignment on the EFEM pre-aligner as a polled routine. Start checks that the EFEM
 * is homed and that the wafer tracker shows a wafer in Aligner1 slot 0, then starts the runner.
 * Monitor is then called repeatedly to advance the runner. It first waits up to _delay_60s for the
 * EFEM status to read End. It then issues the align command with the current angle and wafer size
 * and polls the EFEM status until it finishes, fails or exceeds _moveTimeout. The angle field
 * keeps its value between runs unless a new one is supplied.
 */
using System;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using System.Diagnostics;
using Venus_Core;
using Venus_RT.Devices.EFEM;

namespace Venus_RT.Modules.EFEM
{
    public class EFEMAlignRoutine : ModuleRoutineBase, IRoutine
    {
        private EfemBase _efem;
        private ModuleName _ll;
        /// <summary>
        /// Limit passed to the Runner for the rotate step; the wait-for-idle step uses the base
        /// class's _delay_60s instead.
        /// </summary>
        private int _moveTimeout = 20000;
        /// <summary>
        /// Defaults to 25 and is replaced only when Start receives a third argument that converts
        /// to double; a failed conversion is logged and the previous value stays in use.
        /// </summary>
        private double angle = 25;
        private Torrozo.Core.Common.WaferSize ws = Torrozo.Core.Common.WaferSize.Wafer12Inch_Notch;
        public EFEMAlignRoutine(EfemBase efem)
            : base(ModuleName.EFEM)
        {
            _efem = efem;
        }
        enum AlignStep
        {
            WaitIdle,
            Rotate,
            End,
        }
        public RState Start(params object[] objs)
        {
            if (!_efem.IsHomed)
            {
                LOG.Write(eEvent.ERR_PM, Module, "EFEM is not homed, please home it first");
                return RState.Failed;
            }
            // The angle is taken from index 2 only, so calls with fewer than three arguments align
            // to whatever angle the last run used.
            if (objs.Length >= 3)
            {
                try
                {
                    angle = Convert.ToDouble(objs[2]);
                }
                catch
                {
                    LOG.Write(eEvent.ERR_PM, Module, "ALIAN PARAMETER IS ILLEGAL ");
                }
            }

            // Checked against the wafer tracker's records, not a sensor; without a recorded wafer
            // the routine fails before the runner starts.
            if (!Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Aligner1, 0))
            {
                LOG.Write(eEvent.ERR_EFEM_COMMON_FAILED, Module, "Efem PreAligner not have wafer, cannot do the align action");
                return RState.Failed;
            }
            Trace.WriteLine("开始Align");
            return Runner.Start(Module, "PreAligner Start align");
        }

        public RState Monitor()
        {
            Runner
                .Wait(AlignStep.WaitIdle, WaitEFEMIdle, _delay_60s)
                .Run(AlignStep.Rotate, fnalign, CheckAlignDone, _moveTimeout)
                .End(AlignStep.End, ActionDone);

            return Runner.Status;
        }
        private bool fnalign()
        {
            LOG.Write(eEvent.DEBUG_PM, ModuleName.Aligner, string.Format("Wafer Align: {0}", angle));
            // The EFEM module name, the angle, a fixed 0 and the notch 12-inch size are handed
            // straight to the EFEM; its return value decides whether the Run step proceeds to
            // polling.
            return _efem.Align(Module, angle, 0, ws);
        }
        /// <summary>
        /// Any status other than Running or End stops the routine as failed.
        /// </summary>
        private bool CheckAlignDone()
        {
            if (_efem.Status == RState.End)
            {
                return true;
            }
            else if (_efem.Status != RState.Running)
            {
                Runner.Stop(string.Format("Efem PreAligner align failed: {0}", _efem.Status));
                return true;
            }
            return false;
        }
        private bool ActionDone()
        {
            return true;
        }

        /// <summary>
        /// An EFEM status of End counts as idle, so this wait also passes right after any earlier
        /// EFEM action has completed.
        /// </summary>
        private bool WaitEFEMIdle()
        {
            return _efem.Status == RState.End;
        }
        public void Abort()
        {
        }
    }
}
