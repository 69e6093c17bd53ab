/*
 * Controls a double-acting cylinder with ON and OFF digital outputs and reads its position from ON
 * and OFF digital inputs. SetCylinder drives the outputs to opposite values, records the command
 * in _operation and starts a timer. Monitor is polled: when the timer expires it compares the
 * input-derived State with the command and logs a mismatch, and while the timer is idle it watches
 * for the outputs drifting away from the recorded command. In both cases it then resyncs
 * _operation from the outputs. Reading State also clocks edge triggers that log each change of
 * input state, and Reset clears every trigger.
 */
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Venus_RT.Devices
{
    public class IoCylinder : BaseDevice, IDevice
    {
        /// <summary>
        /// Started by SetCylinder. While it is running, Monitor defers every
        /// command-versus-feedback comparison.
        /// </summary>
        private readonly DeviceTimer _timer = new DeviceTimer();
        /// <summary>
        /// Clocked while the timer is idle with whether the outputs differ from _operation. Its Q
        /// starts the drift warning, and Reset sets RST on it.
        /// </summary>
        private readonly R_TRIG _trigReset = new R_TRIG();
        /// <summary>
        /// Clocked on each Monitor pass with whether State is Error, and RST is set by Reset.
        /// </summary>
        private readonly R_TRIG _trigError = new R_TRIG();
        /// <summary>
        /// There is one trigger per input state. State clocks only the trigger for the state it
        /// returns and sets RST on the other three.
        /// </summary>
        private readonly R_TRIG _trigCylinderStateError = new R_TRIG();   // 状态错误
        private readonly R_TRIG _trigCylinderStateOpen = new R_TRIG();   // Open
        private readonly R_TRIG _trigCylinderStateClose = new R_TRIG();   // Close
        private readonly R_TRIG _trigCylinderStateUnknown = new R_TRIG();   // Unknown

        private readonly DIAccessor _diON;
        private readonly DIAccessor _diOFF;
        private readonly DOAccessor _doON;
        private readonly DOAccessor _doOFF;

        public bool EnableOpen { get; set; }
        public bool EnableClose { get; set; }

        /// <summary>
        /// This is the last commanded or resynced state. It starts as Close and is compared with
        /// input feedback on timeout and with output setpoints while idle.
        /// </summary>
        private CylinderState _operation;

        private int m_SetPoint = 0;
        /// <summary>
        /// Decodes the two outputs rather than the inputs. ON and OFF both on gives Error, only ON
        /// gives Open, only OFF gives Close, and neither gives Unknown.
        /// </summary>
        public int SetPoint
        {
            get
            {
                if (_doON == null || _doOFF == null)
                {
                    return 3;
                }

                if (_doON.Value && _doOFF.Value)
                {
                    return (int)CylinderState.Error;
                }

                if (_doON.Value && !_doOFF.Value)
                {
                    return (int)CylinderState.Open;
                }

                if (!_doON.Value && _doOFF.Value)
                {
                    return (int)CylinderState.Close;
                }

                return (int)CylinderState.Unknown;
            }
        }

        private string _error;

        /// <summary>
        /// A null argument removes nothing, so RST is set on all four triggers. This is how Reset
        /// uses it.
        /// </summary>
        private void SetOtherCylinderStateRst(R_TRIG curTrig)
        {
            List<R_TRIG> lsts = new List<R_TRIG>()
            {
                _trigCylinderStateError,
                _trigCylinderStateOpen,
                _trigCylinderStateClose,
                _trigCylinderStateUnknown
            };

            if (curTrig != null)
            {
                lsts.Remove(curTrig);
            }

            lsts.ForEach(p =>
            {
                p.RST = true;
            });
        }


        /// <summary>
        /// Reading this has side effects: it clocks the matching trigger and logs on its Q, using
        /// the cylinder-error event for all four states. For example, ON input true and OFF input
        /// false gives Open and logs "state open" on entry. Monitor and the LoadLockArm check in
        /// SetCylinder both read it.
        /// </summary>
        public CylinderState State
        {
            get
            {
                if (_diON != null && _diOFF != null)
                {
                    if (ONFeedback && _diOFF.Value)
                    {
                        _trigCylinderStateError.CLK = (ONFeedback && _diOFF.Value);

                        if (_trigCylinderStateError.Q)
                        {
                            LOG.Write(eEvent.RX_CYLINDER_ERROR, Module, $"{Module} {Name} cylinder state error");
                        }

                        SetOtherCylinderStateRst(_trigCylinderStateError);
                        return CylinderState.Error;
                    }
                    else if (ONFeedback && !_diOFF.Value)
                    {
                        _trigCylinderStateOpen.CLK = (ONFeedback && !_diOFF.Value);

                        if (_trigCylinderStateOpen.Q)
                        {
                            LOG.Write(eEvent.RX_CYLINDER_ERROR, Module, $"{Module} {Name} cylinder state open");
                        }

                        SetOtherCylinderStateRst(_trigCylinderStateOpen);
                        return CylinderState.Open;
                    }
                    else if (!ONFeedback && _diOFF.Value)
                    {
                        _trigCylinderStateClose.CLK = (!ONFeedback && _diOFF.Value);

                        if (_trigCylinderStateClose.Q)
                        {
                            LOG.Write(eEvent.RX_CYLINDER_ERROR, Module, $"{Module} {Name} cylinder state close");
                        }

                        SetOtherCylinderStateRst(_trigCylinderStateClose);
                        return CylinderState.Close;
                    }
                    else if (!ONFeedback && !_diOFF.Value)
                    {
                        _trigCylinderStateUnknown.CLK = (!ONFeedback && !_diOFF.Value);

                        if (_trigCylinderStateUnknown.Q)
                        {
                            LOG.Write(eEvent.RX_CYLINDER_ERROR, Module, $"{Module} {Name} cylinder state unknown");
                        }

                        SetOtherCylinderStateRst(_trigCylinderStateUnknown);
                        return CylinderState.Unknown;
                    }
                }

                // Reached only when either input is missing, because the four branches above cover
                // every input combination. No trigger is clocked on this path.
                return CylinderState.Unknown;
            }
        }

        public bool ONFeedback => _diON != null && _diON.Value;
        public bool OFFFeedback => _diOFF != null && _diOFF.Value;


        public bool ONSetPoint
        {
            get => _doON != null && _doON.Value;
            // The output is written only when Check accepts the value, and Check also fills
            // _error. When the output is null, Check is not called and _error keeps its previous
            // text.
            private set
            {
                if (_doON != null && _doON.Check(value, out _error))
                {
                    _doON.Value = value;
                }
            }
        }

        public bool OFFSetPoint
        {
            get => _doOFF != null && _doOFF.Value;
            private set
            {
                if (_doOFF != null && _doOFF.Check(value, out _error))
                {
                    _doOFF.Value = value;
                }
            }
        }

        /// <summary>
        /// A fresh snapshot is built on every read of the DeviceData subscription. Unlike State, it
        /// reports raw inputs and outputs without touching the triggers.
        /// </summary>
        private AITCylinderData DeviceData =>
            new AITCylinderData
            {
                Module = Module,
                DeviceName = Name,
                DeviceSchematicId = DeviceID,
                DisplayName = Display,
                OpenFeedback = ONFeedback,
                CloseFeedback = OFFFeedback,
                OpenSetPoint = ONSetPoint,
                CloseSetPoint = OFFSetPoint,
            };

        public IoCylinder(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _operation = CylinderState.Close;
            _diON = ParseDiNode("diON", node, ioModule);
            _diOFF = ParseDiNode("diOFF", node, ioModule);
            _doON = ParseDoNode("doON", node, ioModule);
            _doOFF = ParseDoNode("doOFF", node, ioModule);
        }

        public bool Initialize()
        {
            // IsClosed publishes the OFF input, not the OFF output, and it is the only value
            // flagged for saving.
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.IsClosed", () => OFFFeedback, SubscriptionAttribute.FLAG.SaveDB);
            OP.Subscribe($"{Module}.{Name}.Open", (string s, object[] objects) =>
            {
                return SetCylinder(true, out _);
            });
            OP.Subscribe($"{Module}.{Name}.Close", (string s, object[] objects) =>
            {
                return SetCylinder(false, out _);
            });
            // Open and Close drop the refusal reason, while SetState, Open and Close handlers
            // registered with DEVICE return it.
            OP.Subscribe($"{Module}.{Name}.SetState", SetState);
            DEVICE.Register($"{Module}.{Name}.Open", Open);
            DEVICE.Register($"{Module}.{Name}.Close", Close);
            return true;
        }

        /// <summary>
        /// Both outputs are switched off, but each write still depends on Check accepting false.
        /// </summary>
        public void Terminate()
        {
            OFFSetPoint = false;
            ONSetPoint = false;
        }

        public bool SetCylinder(bool isOpen, out string reason)
        {
            // 延长时间
            if (Name == "LoadLockArm")
            {
                // LoadLockArm gets a 10000 timeout and every other name gets 5000. The timer
                // restarts even when the LoadLockArm check below returns early.
                _timer.Start(10000);
            }
            else if (Name == "SlitDoor")
            {
                _timer.Start(5000);
            }
            else
            {
                _timer.Start(5000);
            }

            reason = "";

            // Only LoadLockArm skips the output writes when its inputs already show the requested
            // state. It returns true without changing _operation.
            if (Name == "LoadLockArm")
            {
                if (isOpen == true && State == CylinderState.Open)
                {
                    LOG.Write(eEvent.INFO_DEVICE, Module, $"检查到气缸 {Name} 已经开");
                    return true;
                }
                else if (isOpen == false && State == CylinderState.Close)
                {
                    LOG.Write(eEvent.INFO_DEVICE, Module, $"检查到气缸 {Name} 已经关");
                    return true;
                }
            }

            // The reason collects the ON Check text, a space, and then the OFF Check text. For
            // example, when both checks pass it is just the two Check texts joined by a space.
            ONSetPoint = isOpen;
            reason += _error;
            reason += " ";
            OFFSetPoint = !isOpen;
            reason += _error;

            // A missing output counts as applied. For an open command with both outputs present,
            // this is true only if ON is now true and OFF is now false.
            bool applied = (_doON == null || _doON.Value == isOpen) && (_doOFF == null || _doOFF.Value == !isOpen);

            // The command is recorded even when an output was refused, so a refusal also shows up
            // as a mismatch after the timeout.
            _operation = isOpen ? CylinderState.Open : CylinderState.Close;

            LOG.Write(eEvent.INFO_DEVICE, Module, $"{(isOpen ? "打开" : "关闭")} 气缸 {Name}");
            // Returns false when an interlock blocked an output; the refusal text is in reason.
            return applied;
        }

        public void Monitor()
        {
            try
            {
                // Without both outputs, the check stops here. This also keeps SetPoint's fallback
                // value out of _operation.
                if (_doON == null || _doOFF == null)
                {
                    return;
                }

                // While the timer is running, neither comparison below runs. Only _trigError is
                // clocked.
                if (_timer.IsTimeout())
                {
                    _timer.Stop();

                    // After the timeout, feedback comes from the inputs. If they disagree with the
                    // command, the log says whether the ON output's Check refuses the commanded
                    // value (an interlock) or the signal simply did not move.
                    if (State != _operation)
                    {
                        if (_operation == CylinderState.Open)
                        {
                            if (!_doON.Check(true, out string reason))
                            {
                                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"{Name}气缸信号无法打开, interlock, {reason}");
                            }
                            else
                            {
                                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"{Name}气缸信号仍然关闭");
                            }
                        }
                        else
                        {
                            if (!_doON.Check(false, out string reason))
                            {
                                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"{Name}气缸信号无法关闭, interlock, {reason}");
                            }
                            else
                            {
                                LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"{Name}气缸信号仍然打开");
                            }
                        }
                    }

                    // Resyncs the command from the outputs so the idle branch does not report this
                    // same difference again.
                    _operation = (CylinderState)SetPoint;
                }
                else if (_timer.IsIdle())
                {
                    // Detects a change to the outputs made outside SetCylinder. For example, the
                    // command is Open but ON is now off and OFF is on, so SetPoint gives Close and
                    // the edge fires once.
                    _trigReset.CLK = SetPoint != (int)_operation;

                    m_SetPoint = SetPoint;

                    if (_trigReset.Q)
                    {
                        if (_operation == CylinderState.Open)
                        {
                            // A refusal from the ON output's Check for the commanded value is
                            // reported as the reason. Otherwise the change is attributed to the
                            // PLC.
                            LOG.Write(eEvent.WARN_DEVICE_INFO, Module,
                                !_doON.Check(true, out string reason)
                                    ? "气缸信号 " + Display + " was Close，Reason：" + reason
                                    : "气缸信号 " + Display + " was Close，Reason PLC kept");
                        }
                        else
                        {
                            LOG.Write(eEvent.WARN_DEVICE_INFO, Module,
                                !_doON.Check(false, out string reason)
                                    ? "气缸信号 " + Display + " was Open，Reason：" + reason
                                    : "气缸信号 " + Display + " was Open，Reason PLC Kept");
                        }

                        // Adopts the outputs' current state as the new command, which drops the
                        // trigger's input back to false.
                        _operation = (CylinderState)SetPoint;
                    }
                }

                _trigError.CLK = State == CylinderState.Error;
            }
            catch (Exception e)
            {
                LOG.WriteExeption(e);
            }
        }

        public void Reset()
        {
            // Sets RST on both Monitor triggers and on all four state triggers through the null
            // argument below.
            _trigReset.RST = true;
            _trigError.RST = true;

            SetOtherCylinderStateRst(null);
        }

        bool SetState(out string reason, int time, object[] param)
        {
            // param[0] must be a string or null: "Up" opens, and any other value closes. An empty
            // array or a non-string value throws.
            bool upDown = ((string)param[0] == "Up");
            return SetCylinder(upDown, out reason);
        }

        /// <summary>
        /// Registered with DEVICE. The time and param arguments are not used.
        /// </summary>
        bool? Open(out string reason, int time, object[] param)
        {
            return SetCylinder(true, out reason);
        }

        /// <summary>
        /// This mirrors Open, passing false to SetCylinder.
        /// </summary>
        bool? Close(out string reason, int time, object[] param)
        {
            return SetCylinder(false, out reason);
        }

    }
}
