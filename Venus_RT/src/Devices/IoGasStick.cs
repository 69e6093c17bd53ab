/*
 * Runs one gas line. Flow and Stop open or close the valves and write the MFC setpoint. Pump
 * writes full scale with the up valve open. An operation registered in Initialize lets a caller
 * set the flow from a string argument. Monitor runs the down valve's monitor, then turns each
 * falling edge of the MFC pressure alarm into one logged event, whose id depends on the MFC
 * display name, the current setpoint and the bypass output. The MFC is used without null checks in
 * Initialize, Flow, Pump, Stop and Monitor, so the config must define it.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using System;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Venus_RT.Devices.IODevices;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.Util;
using System.Xml;


namespace Venus_RT.Devices
{
    /// <summary>
    /// One process gas line: down valve always required, optional up valve, MFC, and an optional
    /// output that bypasses the pressure alarm.
    /// </summary>
    class IoGasStick : BaseDevice, IDevice
    {
        /// <summary>
        /// Flow, Stop and Monitor call this valve directly, so the config must define it as well.
        /// </summary>
        private readonly IoValve _DownValve;
        private readonly IoValve _UpValve;
        /// <summary>
        /// Null when not configured; Monitor then treats the bypass as off, because a null ?.Value
        /// does not equal true.
        /// </summary>
        private DOAccessor _doByPassPressureAlarm;
        
        public readonly MfcBase1 _mfc;

        public double FlowSP
        {
            get => _mfc.SetPoint;
        }

        public bool IsOutOfRange => _mfc.IsOutOfTolerance;

        /// <summary>
        /// Keeps the previous PressureAlarm value between scans, so Q is true for just one Monitor
        /// call after the signal goes from true to false.
        /// </summary>
        private F_TRIG _trigPressureAlarm = new F_TRIG();

        public IoGasStick(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _DownValve = ParseDeviceNode<IoValve>(Module, "downvalve", node);
            _UpValve = ParseDeviceNode<IoValve>(Module, "upvalve", node);
            _mfc = ParseDeviceNode<MfcBase1>(module, "mfc", node);
            _doByPassPressureAlarm = ParseDoNode("doByPassPressureAlarm", node, ioModule);
        }

        public bool Initialize()
        {
            // The operation name comes from the MFC name, so two sticks sharing an MFC name would
            // clash.
            OP.Subscribe(Module + "." + _mfc.Name, Setpoint);
            return true;
        }

        public void Flow(double setpoint)
        {
            // Valve refusals go into reason and are dropped, and Flow reports no result.
            string reason;
            // A setpoint of 0.005 closes both valves but is still written to the MFC as 0.005,
            // since the setpoint write below is not gated by this threshold.
            if (setpoint >= 0.01)
            {
                _DownValve.TurnValve(true, out reason);
                _UpValve?.TurnValve(true, out reason);
            }
            else
            {
                _DownValve.TurnValve(false, out reason);
                _UpValve?.TurnValve(false, out reason);
            }
            _mfc.SetPoint = setpoint;
        }

        public void Pump()
        {
            string reason;
            _UpValve?.TurnValve(true, out reason);
            // Pumping sets the MFC to full scale with only the up valve opened here.
            _mfc.SetPoint = _mfc.Scale;
        }

        public void Monitor()
        {
            _DownValve.Monitor();
            // The N2 stick skips alarm checks while its down valve is closed, and its trigger then
            // keeps its last input.
            if (_mfc.Name == "MfcN2")
            {
                // For any other stick the alarm check runs whatever the valve state.
                if(_DownValve?.Status == false)
                {
                    return;
                }
            }
            // Falling-edge trigger: the alarm is handled once when the MFC pressure signal drops,
            // not on every scan.
            _trigPressureAlarm.CLK = _mfc.PressureAlarm;
            if (_trigPressureAlarm.Q)
            {
                eEvent id;
                // This reads the MFC's current setpoint. After Stop or an earlier trip has written
                // 0, a later alarm edge only reports out of tolerance and shuts nothing.
                if (_mfc.SetPoint > 0)
                {
                    // While flowing with bypass off, the alarm is a fault: the line is shut and
                    // the MFC zeroed. With bypass on, or no flow, it is only reported as out of
                    // tolerance.
                    if (_doByPassPressureAlarm?.Value != true)
                    {
                        // Gas1 to Gas8 and N2 each map to their own event. Any other display name
                        // logs ION_MFC_INDEX_ERROR, but the valves are still closed and the
                        // setpoint zeroed below.
                        switch (_mfc.Display)
                        {
                            case "Gas1": id = eEvent.ION_MFC_N2; break;
                            case "Gas2": id = eEvent.ION_MFC_AR; break;
                            case "Gas3": id = eEvent.ION_MFC_AR2; break;
                            case "Gas4": id = eEvent.ION_MFC_O2; break;
                            case "Gas5": id = eEvent.ION_MFC_He; break;
                            case "Gas6": id = eEvent.ION_MFC_CF4; break;
                            case "Gas7": id = eEvent.ION_MFC_SF6; break;
                            case "Gas8": id = eEvent.ION_MFC_H2; break;
                            case "N2": id = eEvent.ION_MFC_COLLECT_N2; break;
                            default:
                                id = eEvent.ION_MFC_INDEX_ERROR;
                                break;
                        }
                        _DownValve.TurnValve(false, out string reason);
                        _UpValve?.TurnValve(false, out reason);
                        _mfc.SetPoint = 0;
                    }
                    else
                    {
                        switch (_mfc.Display)
                        {
                            case "Gas1": id = eEvent.ION_GAS1_OUTTOLERANCE; break;
                            case "Gas2": id = eEvent.ION_GAS2_OUTTOLERANCE; break;
                            case "Gas3": id = eEvent.ION_GAS3_OUTTOLERANCE; break;
                            case "Gas4": id = eEvent.ION_GAS4_OUTTOLERANCE; break;
                            case "Gas5": id = eEvent.ION_GAS5_OUTTOLERANCE; break;
                            case "Gas6": id = eEvent.ION_GAS6_OUTTOLERANCE; break;
                            case "Gas7": id = eEvent.ION_GAS7_OUTTOLERANCE; break;
                            case "Gas8": id = eEvent.ION_GAS8_OUTTOLERANCE; break;
                            case "N2": id = eEvent.ION_COLLECT_N2_OUTTOLERANCE; break;
                            default:
                                id = eEvent.ION_MFC_INDEX_ERROR;
                                break;
                        }
                    }
                }
                else
                {
                    switch (_mfc.Display)
                    {
                        case "Gas1": id = eEvent.ION_GAS1_OUTTOLERANCE; break;
                        case "Gas2": id = eEvent.ION_GAS2_OUTTOLERANCE; break;
                        case "Gas3": id = eEvent.ION_GAS3_OUTTOLERANCE; break;
                        case "Gas4": id = eEvent.ION_GAS4_OUTTOLERANCE; break;
                        case "Gas5": id = eEvent.ION_GAS5_OUTTOLERANCE; break;
                        case "Gas6": id = eEvent.ION_GAS6_OUTTOLERANCE; break;
                        case "Gas7": id = eEvent.ION_GAS7_OUTTOLERANCE; break;
                        case "Gas8": id = eEvent.ION_GAS8_OUTTOLERANCE; break;
                        case "N2": id = eEvent.ION_COLLECT_N2_OUTTOLERANCE; break;
                        default:
                            id = eEvent.ION_MFC_INDEX_ERROR;
                            break;
                    }
                }
                // One line is logged per edge, under whichever id the branches above chose, naming
                // both the stick and the MFC display name.
                LOG.Write(id, Module, $"{Name}, {_mfc.Display} Pressure Alarm");
            }

        }

        public void Terminate()
        {

        }

        public void Reset()
        {

        }

        /// <summary>
        /// Does the same shutdown as the fault branch in Monitor, but logs nothing.
        /// </summary>
        public void Stop()
        {
            string reason;
            _DownValve.TurnValve(false, out reason);
            _UpValve?.TurnValve(false, out reason);
            _mfc.SetPoint = 0;
        }

        bool Setpoint(out string reason, int time, object[] para)
        {
            reason = "";
            double sp = Convert.ToDouble((string)para[0]);
            Flow(sp);
            return true;
        }

    }
}
