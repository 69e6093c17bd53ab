/*
 * Drives two IO devices from configuration and operator commands. IoHongHuControl switches a
 * controller between flow and pressure mode with a pair of digital outputs. On each Monitor call
 * it also copies the matching SC target as a 32-bit float split across two 16-bit analog output
 * words, and Reset and Terminate put it back in flow mode with a zero flow set point. IoLid drives
 * a cylinder through separate on and off outputs, reads one input as its position, and offers Open
 * and Close through the operation and device registries. SetCylinder starts a three-minute timer
 * that Monitor later checks to log whether the cylinder reached the stored state.
 */
using System;
using System.Xml;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

namespace Venus_RT.Devices.IODevices
{
    /// <summary>
    /// The SC item ControlWriteMode picks the mode: true selects flow control fed from TargetMFC,
    /// false selects pressure control fed from TargetPressure.
    /// </summary>
    public class IoHongHuControl : BaseDevice, IDevice
    {
        private bool _lastValue = false;

        #region SC Items

        /// <summary>
        /// These three items are read again on every Monitor call, so an SC change takes effect on
        /// the next call.
        /// </summary>
        private SCConfigItem _scWriteMode;
        private SCConfigItem _scTargetMFC;
        private SCConfigItem _scTargetPressure;
        #endregion

        #region DO

        /// <summary>
        /// Writing true here selects flow mode; Monitor, Reset and Terminate always drive it
        /// opposite to _PressureMode.
        /// </summary>
        private readonly DOAccessor _FlowMode;

        /// <summary>
        /// D-04 Pressure/Flow Mode Selection 0=Flow : 1=Pressure
        /// </summary>
        private readonly DOAccessor _PressureMode;

        #endregion

        #region AO

        /// <summary>
        /// A-00 Flow Setpoint (Analog)
        /// </summary>
        private readonly AOAccessor _MFCSetPoint;

        /// <summary>
        /// A-02 Pressure Setpoint (Analog)
        /// </summary>
        private readonly AOAccessor _PressureSetPoint;

        #endregion

        /// <summary>
        /// True only when the flow output is off and the pressure output is on; every other
        /// combination, including both on, gives false. Unlike the other members it reads both
        /// accessors without a null check.
        /// </summary>
        private bool _IsProcessControl
        {
            get
            {
                if (!_FlowMode.Value && _PressureMode.Value)
                    return true;
                else if (_FlowMode.Value || (!_FlowMode.Value && !_PressureMode.Value))
                    return false;
                else
                    return false;
            }
        }

        /// <summary>
        /// Published by Initialize as the IsControlPressure data item.
        /// </summary>
        public bool IsProcessControl => _IsProcessControl;

        /// <summary>
        /// Initialize the device instance
        /// </summary>
        ///<param name="module">Belong to which module</param>
        /// <param name="node">xml configuration node</param>
        /// <param name="ioModule">IO module configuration name in hardware.xml</param>
        public IoHongHuControl(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            // Keys are built from module and device id; for module X and id Y the first is
            // X.Y.ControlWriteMode.
            _scWriteMode = SC.GetConfigItem(Module + "." + Name + ".ControlWriteMode");
            _scTargetMFC = SC.GetConfigItem(Module + "." + Name + ".TargetMFC");
            _scTargetPressure = SC.GetConfigItem(Module + "." + Name + ".TargetPressure");

            // Monitor, Reset and Terminate null-check each of these accessors, so any one left
            // unconfigured is skipped there.
            _FlowMode = ParseDoNode("doMFCFlow", node, ioModule);
            _PressureMode = ParseDoNode("doPressureMode", node, ioModule);
            _MFCSetPoint = ParseAoNode("aoMFCFlow", node, ioModule);
            _PressureSetPoint = ParseAoNode("aoPressure", node, ioModule);
        }

        public bool Initialize()
        {
            // IgnoreSaveDB keeps this value out of the saved history. The Reset that follows
            // forces flow mode with a zero flow set point until the first Monitor call applies the
            // SC mode.
            DATA.Subscribe(Module + "." + Name + ".IsControlPressure", () => IsProcessControl, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            Reset();

            return true;
        }

        /// <summary>
        /// Re-asserts both mode outputs and rewrites the active set point on every call, so no
        /// event is needed when an SC item changes.
        /// </summary>
        public void Monitor()
        {
            if (_scWriteMode.BoolValue) //Mfc Set Point
            {
                // An output is written only when its current value differs, and the reason from
                // SetValue is discarded.
                if (_FlowMode != null)
                    if (!_FlowMode.Value)
                        _FlowMode.SetValue(true, out var reason);
                if (_PressureMode != null)
                    if (_PressureMode.Value)
                        _PressureMode.SetValue(false, out var reason);
                if (_MFCSetPoint != null)
                {
                    // float.Parse works on the SC value's text under the current culture and
                    // throws on text that is not a number; nothing here catches it, so the
                    // exception reaches Monitor's caller.
                    Byte[] fltValue = BitConverter.GetBytes(float.Parse(_scTargetMFC.Value.ToString()));

                    // The float's four bytes fill two buffer words, first half at Index. For 1.0f
                    // on a little-endian machine the bytes are 00 00 80 3F, so Index gets 0 and
                    // Index+1 gets 16256.
                    _MFCSetPoint.Buffer[_MFCSetPoint.Index] = BitConverter.ToInt16(fltValue, 0);
                    _MFCSetPoint.Buffer[_MFCSetPoint.Index + 1] = BitConverter.ToInt16(fltValue, 2);
                }
            }
            else
            {
                if (_FlowMode != null)
                    if (_FlowMode.Value)
                        _FlowMode.SetValue(false, out var reason);
                if (_PressureMode != null)
                    if (!_PressureMode.Value)
                        _PressureMode.SetValue(true, out var reason);

                // Only the pressure word pair is written in this branch; the flow words keep
                // whatever was last written.
                if (_PressureSetPoint != null)
                {
                    Byte[] fltValue = BitConverter.GetBytes(float.Parse(_scTargetPressure.Value.ToString()));

                    _PressureSetPoint.Buffer[_PressureSetPoint.Index] = BitConverter.ToInt16(fltValue, 0);
                    _PressureSetPoint.Buffer[_PressureSetPoint.Index + 1] = BitConverter.ToInt16(fltValue, 2);
                }
            }

            _lastValue = _scWriteMode.BoolValue;

        }
        #region SC&FUNC

        /// <summary>
        /// bCtrl true requests pressure control by clearing the write mode, false requests flow
        /// control by setting it, and nothing is written when the mode already matches. The key
        /// uses the fixed segment PressureControl, so it is the item Monitor reads only when this
        /// device's id is PressureControl.
        /// </summary>
        public void SetMode(bool bCtrl)
        {
            if (bCtrl)
            {
                if (_scWriteMode.BoolValue)
                {
                    SC.SetItemValue(Module + ".PressureControl.ControlWriteMode", false);
                }
            }
            else
            {
                if (!_scWriteMode.BoolValue)
                {
                    SC.SetItemValue(Module + ".PressureControl.ControlWriteMode", true);
                }
            }
        }
        #endregion

        /// <summary>
        /// Same as Monitor's flow branch, but with a zero set point: 0f has four zero bytes, so
        /// both words become 0. The pressure set point words are not touched.
        /// </summary>
        public void Reset()
        {
            if (_FlowMode != null)
                if (!_FlowMode.Value)
                    _FlowMode.SetValue(true, out var reason);
            if (_PressureMode != null)
                if (_PressureMode.Value)
                    _PressureMode.SetValue(false, out var reason);
            if (_MFCSetPoint != null)
            {
                Byte[] fltValue = BitConverter.GetBytes(float.Parse("0"));


                _MFCSetPoint.Buffer[_MFCSetPoint.Index] = BitConverter.ToInt16(fltValue, 0);
                _MFCSetPoint.Buffer[_MFCSetPoint.Index + 1] = BitConverter.ToInt16(fltValue, 2);
            }
        }

        /// <summary>
        /// Leaves the device in the same state as Reset.
        /// </summary>
        public void Terminate()
        {
            if (_FlowMode != null)
                if (!_FlowMode.Value)
                    _FlowMode.SetValue(true, out var reason);
            if (_PressureMode != null)
                if (_PressureMode.Value)
                    _PressureMode.SetValue(false, out var reason);
            if (_MFCSetPoint != null)
            {
                Byte[] fltValue = BitConverter.GetBytes(float.Parse("0"));


                _MFCSetPoint.Buffer[_MFCSetPoint.Index] = BitConverter.ToInt16(fltValue, 0);
                _MFCSetPoint.Buffer[_MFCSetPoint.Index + 1] = BitConverter.ToInt16(fltValue, 2);
            }
        }

    }


    /// <summary>
    /// Cylinder with on and off outputs and one input that alone decides the reported state.
    /// </summary>
    public class IoLid : BaseDevice, IDevice
    {
        /// <summary>
        /// 开到位强制信号
        /// </summary>
        private DIAccessor _diOFF;
        /// <summary>
        /// 开气缸信号
        /// </summary>
        private DOAccessor _doON;
        /// <summary>
        /// 关气缸信号
        /// </summary>
        private DOAccessor _doOFF;

        /// <summary>
        /// Fixed at 2; Monitor casts it to CylinderState and compares it with the integer value of
        /// State.
        /// </summary>
        public int SetPoint => 2;

        /// <summary>
        /// Set by SetCylinder and compared with State once the timer runs out, then replaced by the
        /// SetPoint cast.
        /// </summary>
        private CylinderState _operation;

        /// <summary>
        /// Depends only on the off input: false gives Close, true gives Open, and no other state is
        /// ever returned.
        /// </summary>
        public CylinderState State
        {
            get
            {
               if (_diOFF.Value == false)
                    return CylinderState.Close;
                else
                    return CylinderState.Open;
            }
        }

        /// <summary>
        /// Raw off input, published as IsClosed and sent as CloseFeedback.
        /// </summary>
        public bool OFFFeedback
        {
            get { return _diOFF.Value; }
        }

        /// <summary>
        /// With no output configured this reads false and ignores writes. A write goes through only
        /// if Check accepts it; otherwise the old value stays and the reason is dropped.
        /// </summary>
        public bool ONSetPoint
        {
            get
            {
                if (_doON == null)
                {
                    return false;
                }

                return _doON.Value;
            }

            set
            {
                if (_doON == null)
                {
                    return;
                }

                string reason;
                if (_doON.Check(value, out reason))
                    _doON.Value = value;
            }
        }

        /// <summary>
        /// Same as ONSetPoint, except that a missing output reads true.
        /// </summary>
        public bool OFFSetPoint
        {
            get
            {
                if (_doOFF == null)
                {
                    return true;
                }

                return _doOFF.Value;
            }

            set
            {
                if (_doOFF == null)
                {
                    return;
                }

                string reason;
                if (_doOFF.Check(value, out reason))
                    _doOFF.Value = value;
            }
        }

        /// <summary>
        /// Builds a new snapshot on every read, carrying identity and the off feedback only.
        /// </summary>
        private AITCylinderData DeviceData
        {
            get
            {
                return new AITCylinderData
                {
                    Module = Module,
                    DeviceName = Name,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,
                    CloseFeedback = this.OFFFeedback
                };
            }
        }

        /// <summary>
        /// Timer to check cylinder operation doesn't change
        /// </summary>
        private DeviceTimer _timer = new DeviceTimer();
        /// <summary>
        /// Edge detectors; Reset clears both.
        /// </summary>
        private R_TRIG _trigReset = new R_TRIG();
        private R_TRIG _trigError = new R_TRIG();




        /// <summary>
        /// Initialize the device instance
        /// </summary>
        ///<param name="module">Belong to which module</param>
        /// <param name="node">xml configuration node</param>
        /// <param name="ioModule">IO module configuration name in hardware.xml</param>
        public IoLid(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _diOFF = ParseDiNode("diOFF", node, ioModule);

            _doON = ParseDoNode("doON", node, ioModule);
            _doOFF = ParseDoNode("doOFF", node, ioModule);
        }

        public bool Initialize()
        {
            // IsClosed publishes the raw off input, not State.
            DATA.Subscribe(Module + "." + Name + ".IsClosed", () => OFFFeedback);

            // Operator commands and device calls both end in SetCylinder. The operation path posts
            // a warning on failure, while the device path returns the reason.
            OP.Subscribe(Module + "." + Name + ".Open", InvokeOpenCylinder);
            OP.Subscribe(Module + "." + Name + ".Close", InvokeCloseCylinder);

            DEVICE.Register(Module + "." + Name + ".Open", OpenCylinderDevice);
            DEVICE.Register(Module + "." + Name + ".Close", CloseCylinderDevice);

            return true;
        }

        /// <summary>
        /// Both arguments are ignored.
        /// </summary>
        private bool InvokeOpenCylinder(string arg1, object[] arg2)
        {
            if (!SetCylinder(true, out string reason))
            {
                EV.PostWarningLog(Module, "Can not open cylinder " + this.Module + "." + this.Name + ", " + reason);
                return false;
            }
            LOG.Write(eEvent.DEVICE_INFORMATION, Module, $"Open cylinder {Module}.{Name}");
            return true;
        }

        private bool InvokeCloseCylinder(string arg1, object[] arg2)
        {
            if (!SetCylinder(false, out string reason))
            {
                EV.PostWarningLog(Module, "Can not close cylinder " + this.Module + "." + this.Name + ", " + reason);
                return false;
            }
            LOG.Write(eEvent.DEVICE_INFORMATION, Module, $"Close cylinder {Module}.{Name}");
            return true;
        }

        public void Terminate()
        {
            // Clears OFF first, then ON, leaving both outputs low.
            OFFSetPoint = false;
            ONSetPoint = false;
        }

        /// <summary>
        /// Set target operation of the cylinder
        /// </summary>
        /// <param name="isOpen">target operation, true is open, false is close</param>
        /// <param name="reason">result of setting cylinder</param>
        public bool SetCylinder(bool isOpen, out string reason)
        {
            // Reason is always empty here; the device handlers replace it only on success.
            reason = "";
            ONSetPoint = isOpen;
            OFFSetPoint = !isOpen;
            // Stores Close when opening is requested and Open when closing; Monitor compares this
            // with State after the timeout.
            _operation = isOpen ? CylinderState.Close : CylinderState.Open;
            // 3 * 60 * 1000 = 180000 ms, i.e. three minutes, and each call restarts it.
            _timer.Start(3 * 60 * 1000);
            // True when every configured output reads the requested level. An output that is not
            // configured counts as matched, and a write refused by Check leaves the old level,
            // which makes the result false.
            return (_doON == null || _doON.Value == isOpen) && (_doOFF == null || _doOFF.Value == !isOpen);
        }

        public void Monitor()
        {
            try
            {
                if (_timer.IsTimeout())
                {
                    _timer.Stop();
                    // Check only asks whether the interlock would allow the output; nothing is
                    // written here, only logged.
                    if (State != _operation)
                    {
                        if (CylinderState.Close == _operation)
                        {
                            if (!_doON.Check(true, out string reason))
                                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"Open Cylinder Failed for interlock, {reason}");
                            else
                                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, "Cylinder hold close status");
                        }
                        else
                        {
                            if (!_doON.Check(false, out string reason))
                                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"Close Cylinder Failed for interlock, {reason}");
                            else
                                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, "Cylinder hold open status");
                        }
                    }
                    // Replacing _operation with the constant means the comparison runs once per
                    // SetCylinder call.
                    _operation = (CylinderState)SetPoint;
                }
                else if (_timer.IsIdle())
                {
                    return;
                }

                // The trigger fires on the rising edge, so the warning is logged once each time
                // Error is entered.
                _trigError.CLK = (State == CylinderState.Error);
                if (_trigError.Q)
                {
                    LOG.Write(eEvent.WARN_DEVICE_INFO, Module, "Cylinder in error status");
                }

                if (SetPoint == (int)State)
                {
                    if (SetPoint == 1 || SetPoint == 0)
                    {
                        OFFSetPoint = false;
                        ONSetPoint = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the checks or logging is logged and swallowed, so Monitor
                // does not throw to its caller.
                LOG.WriteExeption(ex);
            }
        }


        public void Reset()
        {
            // Clearing the triggers lets a later entry into Error log again.
            _trigReset.RST = true;
            _trigError.RST = true;
        }

        /// <summary>
        /// time and param are ignored. On failure reason stays the empty string from SetCylinder;
        /// on success it becomes a message naming the cylinder.
        /// </summary>
        private bool? OpenCylinderDevice(out string reason, int time, object[] param)
        {
            if (!SetCylinder(true, out reason))
            {
                return false;
            }
            reason = string.Format("Open Cylinder {0}", this.Name);
            return true;
        }

        private bool? CloseCylinderDevice(out string reason, int time, object[] param)
        {
            if (!SetCylinder(false, out reason))
            {
                return false;
            }
            reason = string.Format("Close Cylinder {0}", this.Name);
            return true;
        }
    }
}
