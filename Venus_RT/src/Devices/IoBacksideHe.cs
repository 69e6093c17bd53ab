/*
 * Drives a backside helium supply built from four valves, an optional flow controller and two
 * analog outputs, all parsed from one XML node. SetBacksideHelium selects pressure control: it
 * writes the pressure setpoint, switches the down, up and up2 valves together and sets the
 * control-mode output to 1. Flow selects flow control: it switches only the down valve, writes the
 * controller setpoint and sets the mode output to 0. Monitor is polled to compare controller
 * feedback against the thresholds from SetFlowThreshold, setting OutOfRange and logging through a
 * filter that drops repeated identical messages.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Venus_RT.Devices.IODevices;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.IOCore;
using System.Xml;

namespace Venus_RT.Devices
{
    public class IoBacksideHe : BaseDevice, IDevice
    {
        /// <summary>
        /// Optional: when null, Monitor skips both the threshold check and the controller's own
        /// Monitor.
        /// </summary>
        private readonly MfcBase1 _mfc;
        /// <summary>
        /// Unlike the other valves, this one is used without a null check in Monitor,
        /// SetBacksideHelium and Flow, so the node must define it.
        /// </summary>
        private readonly IoValve _DownValve;
        private readonly IoValve _UpValve;
        private readonly IoValve _Up2Valve;
        private readonly IoValve _PumpValve;
        private AOAccessor _aoPressure;
        private AOAccessor _aoCtrlMode;

        /// <summary>
        /// A threshold of zero or below disables that side of the check, so the defaults of 0 turn
        /// monitoring off until SetFlowThreshold is called.
        /// </summary>
        public float MinFlowThreshold { get; set; }
        public float MaxFlowThreshold { get; set; }
        public bool OutOfRange { get; private set; }

        public IoBacksideHe(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _DownValve = ParseDeviceNode<IoValve>(Module, "downvalve", node);
            _UpValve = ParseDeviceNode<IoValve>(Module, "upvalve", node);
            _Up2Valve = ParseDeviceNode<IoValve>(Module, "up2valve", node);
            _PumpValve = ParseDeviceNode<IoValve>(module, "pumpvalve", node);
            _mfc = ParseDeviceNode<MfcBase1>(module, "mfc", node);

            _aoPressure = ParseAoNode("aoPressureSP", node, ioModule);
            _aoCtrlMode = ParseAoNode("aoControlMode", node, ioModule);
        }

        public bool Initialize()
        {
            OutOfRange = false;
            return true;
        }

        public void Monitor()
        {
            if (_mfc != null)
            {
                // The min test runs first and both tests are inclusive. For example, with min 5
                // and max 50, a feedback of 5 or 50 is out of range, and a feedback of 20 clears
                // OutOfRange.
                if (MinFlowThreshold > 0 && _mfc.FeedBack <= MinFlowThreshold)
                {
                    OutOfRange = true;
                    _noRepeatLog(eEvent.ION_UNUSED_1017, $"Backside Helium Flow: {_mfc.FeedBack} exceed min threshold value: {MinFlowThreshold}");
                }
                else if (MaxFlowThreshold > 0 && _mfc.FeedBack >= MaxFlowThreshold)
                {
                    OutOfRange = true;
                    _noRepeatLog(eEvent.ION_UNUSED_1017, $"Backside Helium Flow: {_mfc.FeedBack} exceed max threshold value: {MaxFlowThreshold}");
                }
                else
                {
                    OutOfRange = false;
                }
            }

            _DownValve.Monitor();
            _mfc?.Monitor();
        }

        public void Terminate()
        {
        }

        public void Reset()
        {
        }

        /// <summary>
        /// The up and pump valves are switched together, and any that are not configured are
        /// skipped. The true result and the discarded reasons mean the caller cannot tell whether a
        /// valve refused.
        /// </summary>
        public bool HeliumPumpOn(bool On)
        {
            string reason;
            if (On)
            {
                _UpValve?.TurnValve(true, out reason);
                _PumpValve?.TurnValve(true, out reason);
            }
            else
            {
                _UpValve?.TurnValve(false, out reason);
                _PumpValve?.TurnValve(false, out reason);
            }
            return true;
        }

        public bool SetBacksideHelium(float mTorr)
        {
            // The pressure setpoint is written before the valves change, and it is written even
            // when the valves are being closed.
            _SetRealFloat(_aoPressure, mTorr);
            string reason;
            // Any setpoint of 0.01 or more opens the three valves, and anything below closes them.
            // For example, 0 closes them and 0.01 opens them.
            if (mTorr >= 0.01)
            {
                _DownValve.TurnValve(true, out reason);
                _UpValve?.TurnValve(true, out reason);
                _Up2Valve?.TurnValve(true, out reason);
            }
            else
            {
                _DownValve.TurnValve(false, out reason);
                _UpValve?.TurnValve(false, out reason);
                _Up2Valve?.TurnValve(false, out reason);
            }
            // Mode 1 is the value this class writes for pressure control. Flow writes 0.
            SetESCHeControlMode(true);
            return true;
        }

        /// <summary>
        /// The values are stored as given, with no check that min is below max. The next Monitor
        /// pass applies them.
        /// </summary>
        public bool SetFlowThreshold(float nMin, float nMax)
        {
            MinFlowThreshold = nMin;
            MaxFlowThreshold = nMax;
            return true;
        }

        public void Flow(double setpoint)
        {
            string reason;
            // The 0.01 cutoff matches SetBacksideHelium, but only the down valve follows it here.
            if (setpoint >= 0.01)
            {
                _DownValve.TurnValve(true, out reason);
            }
            else
            {
                _DownValve.TurnValve(false, out reason);
            }
            _mfc.SetPoint = setpoint;
            SetESCHeControlMode(false);
        }

        /// <summary>
        /// The mode is sent as 1 or 0 on an analog output, and nothing is written when no
        /// control-mode output was parsed.
        /// </summary>
        public void SetESCHeControlMode(bool bPressureMode)
        {
            if (_aoCtrlMode != null)
                _SetRealFloat(_aoCtrlMode, bPressureMode ? 1 : 0);
        }


        /// <summary>
        /// An entry is written only when the event or the text differs from the last one written.
        /// Because the text embeds the live feedback, each new out-of-range reading is logged
        /// again, while a steady reading is logged once.
        /// </summary>
        private void _noRepeatLog(eEvent evt, string logInfo)
        {
            if (evt != _lastEvent || logInfo != _lastLogInfo)
            {
                LOG.Write(evt, Module, logInfo);
                _lastEvent = evt;
                _lastLogInfo = logInfo;
            }
        }

        private eEvent _lastEvent;
        private string _lastLogInfo;
    }
}
