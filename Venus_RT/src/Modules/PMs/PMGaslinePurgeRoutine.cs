/*
 * Purges selected gas lines by alternately pumping and flowing them for a configured number of
 * cycles. Start checks the lid, slit door and dry pump, reads the Purge timing and cycle settings,
 * closes a set of valves, and splits the first argument into line numbers. VenusTX and VenusTY
 * chambers run a per-line sequence; other chambers run a sequence that acts on all listed lines
 * together. In the per-line sequence, _currentIndex counts finished cycles and, divided by the
 * cycle count, picks the line each cycle acts on; that sequence ends with a pump-down.
 * PurgeCounter rises at every loop end.
 */
using System;
using System.Data;
using System.Linq;

using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;

using MECF.Framework.Common.DBCore;

using Venus_Core;
using Venus_RT.Devices;
using Venus_RT.Devices.IODevices;

namespace Venus_RT.Modules.PMs
{
    internal class PMGaslinePurgeRoutine : PMRoutineBase, IRoutine
    {
        #region private member
        /// <summary>
        /// Split on commas from Start's first argument, so "1,3" gives two entries. The per-line
        /// steps use each entry directly as the chamber gas index, while StartPump and StartPurge
        /// subtract 1 first.
        /// </summary>
        private string[] _gasLineNums;

        /// <summary>
        /// Set by Start from the chamber type; Monitor uses it to pick which sequence to build.
        /// </summary>
        private bool IsVenus;

        /// <summary>
        /// Finished cycles of the per-line sequence. It is advanced in StopPurgeWithIndex, and
        /// _currentIndex / _gasPurgeCycleCount is the position in _gasLineNums.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Loop count for the per-line sequence: cycles times lines, for example 30 × 2 = 60
        /// passes.
        /// </summary>
        private int _gasPurgeAllCycleCount;

        private PumpDownRoutine _pumpDownRoutine;

        /// <summary>
        /// record the purge time
        /// </summary>
        public int PurgeCounter { get; private set; }

        /// <summary>
        /// Monitor takes only kEnd from this enum, as the final step id of both sequences.
        /// </summary>
        enum GaslinePurgeStep
        {
            kPreTurnValves,                 //1. pre-turn-on the valves PV11 PV12 PV21 PV41 PV42
            kOpenPVN21_PV12_1,              //2. Open PVN21 nad PV12_1  
            kFlowMFC1_2,                    //3. flow MFC1 nad PV12_2  
            kClosePV12_3,                   //4. Close PV12
            kOpenPV22_4,                    //5. Open PV22  
            kFlowMFC2_5,                    //6. flow MFC2 and PV22
            kClosePV22_6,                   //7. Close PV22
            kOpenPV32_7,                    //8. Open PV32
            kFlowMFC3_8,                    //9. flow MFC3 and PV32
            kClosePV32_9,                   //10. Close PV32 
            kOpenPV42_10,                   //11. Open PV42 
            kFlowMFC4_11,                   //12. flow MFC4 and PV42
            kClosePV42_12,                  //13. Close PV42 
            kClosePVN21_13,                 //14. Close PVN21
            kOpenMFC1_14,                   //15. Open MFC1 PV
            kCloseMFC1_15,                  //16. Close MFC1 PV
            kOpenMFC2_16,                   //17. Open MFC2 PV
            kCloseMFC2_17,                  //18. Close MFC2 PV
            kOpenMFC3_18,                   //19. Open MFC3 PV
            kCloseMFC3_19,                  //20. Close MFC3 PV
            kOpenMFC4_20,                   //21. Open MFC4 PV
            kCloseMFC4_21,                  //22. Close MFC4 PV
            kEnd
        }

        /// <summary>
        /// Step ids for both sequences. The non-Venus sequence starts at kPreTurnValves and has no
        /// pendulum wait, pumping-valve close or final pump-down.
        /// </summary>
        enum NewGaslinePurgeStep
        {
            kWaitPendulumValveClose = 0,            //钟摆阀关闭
            kClosePumpingValve,                     //关闭抽气阀
            kPreTurnValves,                         //1. pre-turn-on the valves PV11 PV12 PV21 PV41 PV42

            kStartPurge,                            //Start Purge循环开始
            kPumpGasLines,                          //Pump gas line PV31 PV32
            kStopPumpGasLines,                      //Stop Pump
            kPurgeGasLines,                         //Purge gas line pvsn, pvn, pv12, pvmfc1, mfc1
            kStopPurgeGasLines,                     //Stop purge gas line
            kCloseAllValves,                        //Close all valves循环结束

            kPumpDown,                              //按照之前记录的Base Pressure进行抽气确认

            kEnd
        }

        private bool Flow_MFC1()
        {
            return _chamber.FlowGas(1, _GasFlow);
        }

        private bool Flow_MFC2()
        {
            return _chamber.FlowGas(2, _GasFlow);
        }

        private bool Flow_MFC3()
        {
            return _chamber.FlowGas(3, _GasFlow);
        }

        private bool Flow_MFC4()
        {
            return _chamber.FlowGas(4, _GasFlow);
        }


        #region parameter

        /// <summary>
        /// These defaults are overwritten by the Purge settings in Start before Monitor runs; both
        /// times are in seconds.
        /// </summary>
        private int _gasPurgeFlowTime = 5;        //s

        private int _gasPurgePumpTime = 10;       //s
        private int _gasPurgeCycleCount = 30;

        private readonly double _GasFlow = 1; //sccm
        #endregion


        #endregion

        #region ctor

        /// <summary>
        /// Keeps the pump-down routine that the Venus sequence runs after its last purge cycle.
        /// </summary>
        public PMGaslinePurgeRoutine(JetPMBase chamber, PumpDownRoutine pdRoutine) : base(chamber)
        {
            Name = "GasLine Purge";
            _pumpDownRoutine = pdRoutine;
        }

        #endregion

        #region IRoutine
        public RState Start(params object[] objs)
        {
            // Fails without touching any valve if the lid, slit door or dry pump check fails.
            if (!CheckLid() ||
                !CheckSlitDoor() ||
                !CheckDryPump())
                return RState.Failed;

            _gasPurgeFlowTime = SC.GetValue<int>(string.Format("{0}.Purge.GasPurgeFlowTime", Module));
            _gasPurgePumpTime = SC.GetValue<int>(string.Format("{0}.Purge.GasPurgePumpTime", Module));
            _gasPurgeCycleCount = SC.GetValue<int>(string.Format("{0}.Purge.GasPurgeCycleCount", Module));

            Reset();

            // Runs at once, before Runner.Start, so the valves are set before the first Monitor
            // call.
            PreTurnValves();

            _gasLineNums = objs[0].ToString().Split(',');

            // Only VenusTX and VenusTY reset _currentIndex and compute the total cycle count;
            // other chambers loop _gasPurgeCycleCount times over all lines.
            switch (_chamber.ChamberType)
            {
                case JetChamber.VenusTX:
                case JetChamber.VenusTY:
                    _gasPurgeAllCycleCount = _gasPurgeCycleCount * _gasLineNums.Count();
                    _currentIndex = 0;
                    IsVenus = true;
                    break;
                default:
                    IsVenus = false;
                    break;
            }

            PurgeCounter = 0;

            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            // Non-Venus: after a 1 s delay, each pass pumps all lines for the pump time, closes
            // PVSN, purges all lines for the flow time, closes PVN21 and stops gases. Venus: first
            // waits up to 600 s for the pendulum valve to close and closes PV26, then runs each
            // pass on one line, and finishes with a pump-down.
            if (!IsVenus)
                Runner
                    .Delay((int)NewGaslinePurgeStep.kPreTurnValves, _delay_1s)
                    .LoopStart((int)NewGaslinePurgeStep.kStartPurge, "Gas Purge Cycle", _gasPurgeCycleCount, PreparePurge, _delay_1s)
                    .LoopRun((int)NewGaslinePurgeStep.kPumpGasLines, StartPump, _gasPurgePumpTime * 1000)
                    .LoopRun((int)NewGaslinePurgeStep.kStopPumpGasLines, StopPump, 200)
                    .LoopRun((int)NewGaslinePurgeStep.kPurgeGasLines, StartPurge, _gasPurgeFlowTime * 1000)
                    .LoopRun((int)NewGaslinePurgeStep.kStopPurgeGasLines, StopPurge, 200)
                    .LoopEnd((int)NewGaslinePurgeStep.kCloseAllValves, StopAllGas, _delay_1s)
                    .End((int)GaslinePurgeStep.kEnd, NullFun, _delay_50ms);

            else
                Runner
                    .Wait((int)NewGaslinePurgeStep.kWaitPendulumValveClose, () => !_chamber.IsPenVOpen, 600000)
                   .Run((int)NewGaslinePurgeStep.kClosePumpingValve, ClosePumping, _delay_1s)
                   .Delay((int)NewGaslinePurgeStep.kPreTurnValves, _delay_1s)
                    .LoopStart((int)NewGaslinePurgeStep.kStartPurge, "Gas Purge Cycle", _gasPurgeAllCycleCount, PreparePurge, _delay_1s)
                    .LoopRun((int)NewGaslinePurgeStep.kPumpGasLines, StartPumpWithIndex, _gasPurgePumpTime * 1000)
                    .LoopRun((int)NewGaslinePurgeStep.kStopPumpGasLines, StopPumpWithIndex, 200)
                    .LoopRun((int)NewGaslinePurgeStep.kPurgeGasLines, StartPurgeWithIndex, _gasPurgeFlowTime * 1000)
                    .LoopRun((int)NewGaslinePurgeStep.kStopPurgeGasLines, StopPurgeWithIndex, 200)
                    .LoopEnd((int)NewGaslinePurgeStep.kCloseAllValves, StopAllGas, _delay_1s)
                    .Run((int)NewGaslinePurgeStep.kPumpDown, StartPumpDown, PumpDownOver, 600000)
                    .End((int)GaslinePurgeStep.kEnd, NullFun, _delay_50ms);

            return Runner.Status;
        }

        private bool ClosePumping()
        {
            // Runs only after the pendulum valve reads closed in the Venus sequence.
            _chamber.OpenValve(ValveType.PV26, false);
            return true;
        }
        private bool StartPumpDown()
        {
            // Starts the pump-down with no argument, unlike the gas verification routine, which
            // passes a base pressure.
            return _pumpDownRoutine.Start() == RState.Running;

        }
        private bool PumpDownOver()
        {
            // Only End completes the step; any other state, including Failed, keeps it polling
            // until the Runner's 600 s limit.
            return _pumpDownRoutine.Monitor() == RState.End;

        }

        private bool StopPurgeWithIndex()
        {
            int iGasIndex = Convert.ToInt32(_gasLineNums[_currentIndex / _gasPurgeCycleCount]);

            _chamber.OpenValve(ValveType.PVN22, false);
            _chamber.OpenValve(ValveType.PVN21, false);

            // Stops the line's gas before closing its valve. Index values outside 0 to 11 match no
            // case, so no line valve is closed for them.
            _chamber.StopGas(iGasIndex);
            switch (iGasIndex)
            {
                case 0:
                    _chamber.OpenValve(ValveType.PV12, false);
                    break;
                case 1:
                    _chamber.OpenValve(ValveType.PV22, false);
                    break;
                case 2:
                    _chamber.OpenValve(ValveType.PV32, false);
                    break;
                case 3:
                    _chamber.OpenValve(ValveType.PV42, false);
                    break;
                case 4:
                    _chamber.OpenValve(ValveType.PV_MFC5, false);
                    break;
                case 5:
                    _chamber.OpenValve(ValveType.PV_MFC6, false);
                    break;
                case 6:
                    _chamber.OpenValve(ValveType.PV_MFC7, false);
                    break;
                case 7:
                    _chamber.OpenValve(ValveType.PV_MFC8, false);
                    break;
                case 8:
                    _chamber.OpenValve(ValveType.PV_MFC9, false);
                    break;
                case 9:
                    _chamber.OpenValve(ValveType.PV_MFC10, false);
                    break;
                case 10:
                    _chamber.OpenValve(ValveType.PV_MFC11, false);
                    break;
                case 11:
                    _chamber.OpenValve(ValveType.PV_MFC12, false);
                    break;
            }

            // This is the last step of a pass that reads the index, so advancing it here moves the
            // next pass to the next cycle count.
            _currentIndex++;

            return true;
        }

        private bool StartPurgeWithIndex()
        {
            // Reads the same line as the other per-line steps; _currentIndex only changes in
            // StopPurgeWithIndex.
            int iGasIndex = Convert.ToInt32(_gasLineNums[_currentIndex / _gasPurgeCycleCount]);

            _chamber.OpenValve(ValveType.PVN22, true);
            _chamber.OpenValve(ValveType.PVN21, true);

            // Drives the line's MFC fully open and opens the same valve that StopPurgeWithIndex
            // closes for that index.
            _chamber.FullMFC(iGasIndex);
            switch (iGasIndex)
            {
                case 0:
                    _chamber.OpenValve(ValveType.PV12, true);
                    break;
                case 1:
                    _chamber.OpenValve(ValveType.PV22, true);
                    break;
                case 2:
                    _chamber.OpenValve(ValveType.PV32, true);
                    break;
                case 3:
                    _chamber.OpenValve(ValveType.PV42, true);
                    break;
                case 4:
                    _chamber.OpenValve(ValveType.PV_MFC5, true);
                    break;
                case 5:
                    _chamber.OpenValve(ValveType.PV_MFC6, true);
                    break;
                case 6:
                    _chamber.OpenValve(ValveType.PV_MFC7, true);
                    break;
                case 7:
                    _chamber.OpenValve(ValveType.PV_MFC8, true);
                    break;
                case 8:
                    _chamber.OpenValve(ValveType.PV_MFC9, true);
                    break;
                case 9:
                    _chamber.OpenValve(ValveType.PV_MFC10, true);
                    break;
                case 10:
                    _chamber.OpenValve(ValveType.PV_MFC11, true);
                    break;
                case 11:
                    _chamber.OpenValve(ValveType.PV_MFC12, true);
                    break;
            }

            return true;
        }

        private bool StartPumpWithIndex()
        {
            int iGasIndex = Convert.ToInt32(_gasLineNums[_currentIndex / _gasPurgeCycleCount]);

            // Pumps the line that this cycle's index selects; the matching close happens in
            // StopPumpWithIndex.
            _chamber.PumpGas(iGasIndex);

            return true;
        }

        private bool StopPumpWithIndex()
        {
            int iGasIndex = Convert.ToInt32(_gasLineNums[_currentIndex / _gasPurgeCycleCount]);

            // Closes the line's "_1" valve and its debubble valve, then stops the gas and closes
            // PVSN_1.
            switch (iGasIndex)
            {
                case 0:
                    _chamber.OpenValve(ValveType.PV11, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV1, false);
                    break;
                case 1:
                    _chamber.OpenValve(ValveType.PV21, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV2, false);
                    break;
                case 2:
                    _chamber.OpenValve(ValveType.PV31, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV3, false);
                    break;
                case 3:
                    _chamber.OpenValve(ValveType.PV41, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV4, false);
                    break;
                case 4:
                    _chamber.OpenValve(ValveType.PV_MFC5_1, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV5, false);
                    break;
                case 5:
                    _chamber.OpenValve(ValveType.PV_MFC6_1, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV6, false);
                    break;
                case 6:
                    _chamber.OpenValve(ValveType.PV_MFC7_1, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV7, false);
                    break;
                case 7:
                    _chamber.OpenValve(ValveType.PV_MFC8_1, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV8, false);
                    break;
                case 8:
                    _chamber.OpenValve(ValveType.PV_MFC9_1, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV9, false);
                    break;
                case 9:
                    _chamber.OpenValve(ValveType.PV_MFC10_1, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV10, false);
                    break;
                case 10:
                    _chamber.OpenValve(ValveType.PV_MFC11_1, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV11, false);
                    break;
                case 11:
                    _chamber.OpenValve(ValveType.PV_MFC12_1, false);
                    _chamber.OpenValve(ValveType.PV_MFC_DebubblePV12, false);
                    break;
            }

            _chamber.StopGas(iGasIndex);
            _chamber.OpenValve(ValveType.PVSN_1, false);

            return true;
        }


        public void Abort()
        {
            // Closes all valves on abort; it does not stop the pump-down routine.
            CloseAllValves();
        }

        /// <summary>
        /// Action for LoopStart; it always succeeds, so each pass begins after the 1 s step.
        /// </summary>
        public bool PreparePurge()
        {
            return true;
        }

        /// <summary>
        /// Step 1
        /// </summary>
        private void PreTurnValves()
        {
            _chamber.OpenValve(ValveType.PV_MFC1_1, false);
            _chamber.OpenValve(ValveType.PV_MFC2_1, false);
            _chamber.OpenValve(ValveType.PV_MFC3_1, false);
            _chamber.TurnPendulumValve(false);
            _chamber.OpenValve(ValveType.PV_MFC_Bypass, false);
            _chamber.OpenValve(ValveType.PV_MFC_PV1, false);
            _chamber.OpenValve(ValveType.PVN22, false);
            _chamber.OpenValve(ValveType.PT1, false);
        }

        /// <summary>
        /// step 2
        /// </summary>
        /// <returns></returns>
        private bool OpenPVN21_PV12()
        {
            _chamber.OpenValve(ValveType.PVN21, true);
            _chamber.OpenValve(ValveType.PV12, true);
            return true;
        }

        #region private function
        /// <summary>
        /// Stops gas indices 0 to 3 and counts the pass, so after a completed run PurgeCounter
        /// equals the loop count.
        /// </summary>
        private bool StopAllGas()
        {
            _chamber.StopGas(0);
            _chamber.StopGas(1);
            _chamber.StopGas(2);
            _chamber.StopGas(3);

            PurgeCounter++;

            return true;
        }

        private bool StartPump()
        {
            // Entries are treated as one-based here, so "1,3" pumps chamber indices 0 and 2.
            _gasLineNums.ToList().ForEach(x => _chamber.PumpGas(Convert.ToInt32(x) - 1));
            return true;
        }
        private bool StopPump()
        {
            // Shared-sequence counterpart to StopPumpWithIndex; it only closes PVSN.
            _chamber.OpenValve(ValveType.PVSN, false);
            return true;
        }

        private bool StartPurge()
        {
            // Uses the same one-based conversion as StartPump.
            _gasLineNums.ToList().ForEach(x => _chamber.PurgeGas(Convert.ToInt32(x) - 1));
            return true;
        }
        private bool StopPurge()
        {
            // Ends the shared purge phase by closing PVN21 only.
            _chamber.OpenValve(ValveType.PVN21, false);
            return true;
        }
        #endregion

        private bool IsPendulumValveClosed()
        {
            // True when the pendulum valve reads closed; this is the same test as the Venus
            // sequence's wait condition.
            return !_chamber.IsPenVOpen;
        }

        #endregion
    }
}
