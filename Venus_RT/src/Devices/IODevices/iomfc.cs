/*
 * Drives one mass flow controller through the I/O image. Setpoint and feedback are 32-bit floats
 * split across two 16-bit analog words. In VOLTAGE write mode they pass through as raw values; in
 * any other mode they are converted between flow units and percent of full scale. The constructor
 * binds the I/O points from the XML node and picks the config key prefix for gas name, scale,
 * alarm and default settings. Initialize registers the tolerance alarm, the published data record
 * and the Ramp and SetPoint commands. Ramps only record a target and start a timer; Monitor writes
 * the interpolated setpoint each cycle, then, while enabled, checks tolerance, writes the range
 * output and latches an offline alarm.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Util;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.Equipment;

namespace Venus_RT.Devices.IODevices
{
    public class IoMfc : MfcBase1
    {
        /// <summary>
        /// Scratch buffers shared by the SetPoint and FeedBack getters to join two 16-bit words
        /// into one float; each read overwrites them.
        /// </summary>
        private byte[] _buffer_1 = new byte[4];
        private byte[] _buffer_2 = new byte[4];
        /// <summary>
        /// Read once from config in the constructor. VOLTAGE makes SetPoint and FeedBack raw
        /// values; any other mode means percent of Scale.
        /// </summary>
        private MFCWriteMode _writeMode;

        // 单位
        public string Unit { get; set; }
        /// <summary>
        /// Ramp state used by Monitor while rampTimer runs: start value, target, and duration in
        /// ms.
        /// </summary>
        private double rampTarget;
        private double rampInitValue;
        private int rampTime;
        private DeviceTimer rampTimer = new DeviceTimer();
        private ToleranceChecker _toleranceChecker = new ToleranceChecker();
        private bool _bMfcAlarm;

        private AIAccessor _aiFlow;
        private AOAccessor _aoFlow;
        private AOAccessor _aoRange;
        private DIAccessor _diOffline;
        private DIAccessor _diPressureAlarm;

        /// <summary>
        /// 气体名称
        /// </summary>
        private SCConfigItem _scGasName;

        /// <summary>
        /// 是否启用
        /// </summary>
        private SCConfigItem _scEnable;

        /// <summary>
        /// N2标称最大流量
        /// </summary>
        private SCConfigItem _scN2Scale;

        /// <summary>
        /// MFC-S4B生产商给定的换算值（因为电压值对应的是0-5范围，如果最大值对应的不是1000，需要换算）
        /// </summary>
        private SCConfigItem _scScaleFactor;
        /// <summary>
        /// Mfc最大允许流量偏差
        /// </summary>
        private SCConfigItem _scAlarmRange;
        /// <summary>
        /// Mfc最大允许流量偏差 启用报警
        /// </summary>
        private SCConfigItem _scEnableAlarm;
        /// <summary>
        /// Mfc允许流量持续偏差时间 超时报警
        /// </summary>
        private SCConfigItem _scAlarmTime;
        /// <summary>
        /// 默认流量值
        /// </summary>
        private SCConfigItem _scDefaultSetPoint;
        private SCConfigItem _scRegulationFactor;
        public override double Scale
        { 
            get
            {
                // Full scale is the N2 nominal maximum times the manufacturer factor; for example,
                // 500 × 0.72 = 360. Scale is 0 when either config item is missing.
                if (_scN2Scale == null || _scScaleFactor == null)
                {
                    return 0;
                }
                return _scN2Scale.IntValue * _scScaleFactor.DoubleValue;
            }
        }

        private R_TRIG _trigOffline = new R_TRIG();

        private F_TRIG _trigPressureAlarm = new F_TRIG();

        public override double SetPoint
        {
            get
            {
                if (_aoFlow != null)
                {
                    // The low two bytes of the word at Index become bytes 0–1 and those of the
                    // word at Index+1 become bytes 2–3; the four bytes are then read back as a
                    // float.
                    BitConverter.GetBytes(_aoFlow.Buffer[_aoFlow.Index]).CopyTo(_buffer_1, 0);
                    _buffer_2 = BitConverter.GetBytes(_aoFlow.Buffer[_aoFlow.Index + 1]);
                    _buffer_1[2] = _buffer_2[0];
                    _buffer_1[3] = _buffer_2[1];
                    float value = BitConverter.ToSingle(_buffer_1, 0);
                    if (this._writeMode == MFCWriteMode.VOLTAGE)
                    {
                        return (double)value;
                    }
                    // The stored value is percent of Scale, rounded to two decimals; with Scale
                    // 500, a stored 40.0 reads as 200.
                    return Math.Round(value * Scale / 100.0, 2);
                }
                return 0;
            }
            set
            {
                if (_aoFlow != null)
                {
                    byte[] buffer;
                    if (this._writeMode == MFCWriteMode.VOLTAGE)
                    {
                        buffer = BitConverter.GetBytes((float)value);
                    }
                    else
                    {
                        // Inverse conversion: 200 with Scale 500 stores 40.0.
                        buffer = BitConverter.GetBytes((float)Math.Round(value / Scale * 100.0, 2));
                    }
                    // The float's bytes are split into two 16-bit words in the same order the
                    // getters join them.
                    _aoFlow.Buffer[_aoFlow.Index] = BitConverter.ToInt16(buffer, 0);
                    _aoFlow.Buffer[_aoFlow.Index + 1] = BitConverter.ToInt16(buffer, 2);
                }
            }
        }

        public double DefaultSetPoint
        {
            get
            {
                // Read from config as an integer, or 0 without the config item; Terminate and
                // Ramp(int) ramp to this value.
                return (_scDefaultSetPoint != null) ? _scDefaultSetPoint.IntValue : 0;
            }
        }

        // 实时流量
        public override double FeedBack
        {
            get
            {
                if (_aiFlow != null)
                {
                    BitConverter.GetBytes(_aiFlow.Buffer[_aiFlow.Index]).CopyTo(_buffer_1, 0);
                    _buffer_2 = BitConverter.GetBytes(_aiFlow.Buffer[_aiFlow.Index + 1]);
                    _buffer_1[2] = _buffer_2[0];
                    _buffer_1[3] = _buffer_2[1];
                    float value = BitConverter.ToSingle(_buffer_1, 0);
                    if (this._writeMode == MFCWriteMode.VOLTAGE)
                    {
                        return value;
                    }
                    // Same percent-of-Scale conversion as SetPoint, but without rounding.
                    return value * Scale / 100.0;
                }
                return 0;
            }
        }        

        public override bool IsOutOfTolerance
        {
            get
            {
                return this._toleranceChecker.Result;
            }
        }

        public bool EnableAlarm
        {
            get
            {
                return _scEnableAlarm != null && _scEnableAlarm.BoolValue;
            }
        }

        public double AlarmRange
        {
            get
            {
                return (_scAlarmRange != null) ? _scAlarmRange.IntValue : 0;
            }
        }

        public double AlarmTime
        {
            get
            {
                return ((_scAlarmTime != null) ? _scAlarmTime.IntValue : 0);
            }
        }

        public override bool PressureAlarm
        {
            // Unlike the other inputs, a missing pressure-alarm input reads as alarm (true); this
            // value is published as IsWarning.
            get { return _diPressureAlarm != null ? _diPressureAlarm.Value : true; }
        }

        private string GasFlowOutOfTolerance = "GasFlowOutOfTolerance";

        public bool MfcAlarm
        {
            // Latched true by the offline edge in Monitor; only Reset clears it.
            get { return _bMfcAlarm; }
        }

        public bool Enable
        {
            get { return _scEnable != null && _scEnable.BoolValue; }
        }

        public bool IsOffline
        {
            get { return _diOffline != null && _diOffline.Value; }
        }

        private string _uniqueName;

        public override string DisplayName
        {
            get
            {
                // A configured gas name takes precedence over the XML display attribute.
                if (_scGasName != null)
                {
                    return _scGasName.StringValue;
                }
                return base.Display;
            }
        }

        public IoMfc(string module, XmlElement node, string ioModule = "")
        {
            Unit = node.GetAttribute("unit");
            Module = module;
            base.Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            // The properties that use these accessors check each of them for null before reading.
            _aoRange = ParseAoNode("aoRange", node, ioModule);
            _diOffline = ParseDiNode("diOffline", node, ioModule);
            _aiFlow = ParseAiNode("aiFlow", node, ioModule);
            _aoFlow = ParseAoNode("aoFlow", node, ioModule);
            _diPressureAlarm = ParseDiNode("diPressureAlarm", node, ioModule);
            _uniqueName = Module + "." + Name;

            // PM9 devices whose names contain LLA read their settings under the "LLA." prefix
            // instead of the module name. This branch returns early, so the chain below is
            // skipped; a name containing both LLA and LLB takes this branch.
            if (this.Module == ModuleName.PM9.ToString() && this.Name.Contains("LLA"))
            {
                _scGasName = SC.GetConfigItem("LLA." + this.Name + ".GasName");
                _scEnable = SC.GetConfigItem("LLA." + this.Name + ".Enable");
                _scN2Scale = SC.GetConfigItem("LLA." + this.Name + ".MfcN2Scale");
                _scScaleFactor = SC.GetConfigItem("LLA." + this.Name + ".MfcScaleFactor");
                _scAlarmRange = SC.GetConfigItem("LLA." + this.Name + ".MfcAlarmRange");
                _scEnableAlarm = SC.GetConfigItem("LLA." + this.Name + ".MfcEnableAlarm");
                _scAlarmTime = SC.GetConfigItem("LLA." + this.Name + ".MfcAlarmTime");
                _scDefaultSetPoint = SC.GetConfigItem("LLA." + this.Name + ".DefaultSetPoint");
                _scRegulationFactor = SC.GetConfigItem("LLA." + this.Name + ".FlowRegulationFactor");

                _writeMode = (MFCWriteMode)SC.GetValue<int>("LLA." + this.Name + ".MFCWriteMode");
                return;
            }

            // The same applies to LLB names on PM9; every other device uses keys of the form
            // module.name.
            if (this.Module == ModuleName.PM9.ToString() && this.Name.Contains("LLB"))
            {
                _scGasName = SC.GetConfigItem("LLB." + this.Name + ".GasName");
                _scEnable = SC.GetConfigItem("LLB." + this.Name + ".Enable");
                _scN2Scale = SC.GetConfigItem("LLB." + this.Name + ".MfcN2Scale");
                _scScaleFactor = SC.GetConfigItem("LLB." + this.Name + ".MfcScaleFactor");
                _scAlarmRange = SC.GetConfigItem("LLB." + this.Name + ".MfcAlarmRange");
                _scEnableAlarm = SC.GetConfigItem("LLB." + this.Name + ".MfcEnableAlarm");
                _scAlarmTime = SC.GetConfigItem("LLB." + this.Name + ".MfcAlarmTime");
                _scDefaultSetPoint = SC.GetConfigItem("LLB." + this.Name + ".DefaultSetPoint");
                _scRegulationFactor = SC.GetConfigItem("LLB." + this.Name + ".FlowRegulationFactor");

                _writeMode = (MFCWriteMode)SC.GetValue<int>("LLB." + this.Name + ".MFCWriteMode");
            }
            else
            {
                _scGasName = SC.GetConfigItem(Module + "." + Name + ".GasName");
                _scEnable = SC.GetConfigItem(Module + "." + Name + ".Enable");
                _scN2Scale = SC.GetConfigItem(Module + "." + Name + ".MfcN2Scale");
                _scScaleFactor = SC.GetConfigItem(Module + "." + Name + ".MfcScaleFactor");
                _scAlarmRange = SC.GetConfigItem(Module + "." + Name + ".MfcAlarmRange");
                _scEnableAlarm = SC.GetConfigItem(Module + "." + Name + ".MfcEnableAlarm");
                _scAlarmTime = SC.GetConfigItem(Module + "." + Name + ".MfcAlarmTime");
                _scDefaultSetPoint = SC.GetConfigItem(Module + "." + Name + ".DefaultSetPoint");
                _scRegulationFactor = SC.GetConfigItem(module + "." + Name + ".FlowRegulationFactor");

                _writeMode = (MFCWriteMode)SC.GetValue<int>(module + "." + Name + ".MFCWriteMode");
            }
        }

        public override bool Initialize()
        {
            // Registers the alarm event that CheckTolerance raises by name.
            EV.Subscribe(new EventItem("Event", GasFlowOutOfTolerance, "Gas Flow Out Of Tolerance", EventLevel.Alarm, EventType.EventUI_Notify));
            DATA.Subscribe(Module + "." + Name, () => new AITMfcData
            {
                Type = "MFC",
                UniqueName = _uniqueName,
                DeviceName = Name,
                DeviceSchematicId = DeviceID,
                DisplayName = DisplayName,
                FeedBack = FeedBack,
                SetPoint = SetPoint,
                Scale = Scale,
                IsOffline = IsOffline,
                IsWarning = PressureAlarm,
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            OP.Subscribe(Module + "." + Name + ".Ramp", (string cmd, object[] args) =>
            {
                // The operator command expects args[0] to be a boxed double. The target is clamped
                // to [0, Scale] and applied as a 0 ms ramp.
                double target = (double)args[0];
                target = Math.Min(target, Scale);
                target = Math.Max(target, 0);
                Ramp(target, 0);
                LOG.Write(eEvent.INFO_PM, Module, $"Ramp to {target}{Unit}");

                return true;
            });

            DEVICE.Register(this.Module + "." + this.Name + ".Ramp", new DEVICE.DeviceFunc(RampToTarget));

            OP.Subscribe(Module + "." + Name + ".SetPoint", (string cmd, object[] args) =>
            {
                // Writes the setpoint directly, without clamping. A ramp still running overwrites
                // this value on the next Monitor call.
                SetPoint = Convert.ToDouble(args[0]);

                return true;
            });

            // The device function under the bare module.name key also ramps, using the caller's
            // time.
            DEVICE.Register(this.Module + "." + this.Name, new DEVICE.DeviceFunc(SetPointToTarget));


            return base.Initialize();
        }

        public override void Monitor()
        {
            // Applies a ramp started by Ramp: linear from rampInitValue to rampTarget over rampTime ms.
            if (!rampTimer.IsIdle())
            {
                bool done = rampTimer.IsTimeout();
                // Example: ramping from 100 to 300 over 10000 ms, at 2500 ms the setpoint is 100 +
                // 200 × 2500 / 10000 = 150. On timeout the exact target is written and the timer
                // is stopped, so SetPoint is no longer driven.
                SetPoint = done ? rampTarget : rampInitValue + (rampTarget - rampInitValue) * rampTimer.GetElapseTime() / rampTime;
                if (done) rampTimer.Stop();
            }

            // A disabled MFC still completes the ramp above but skips the tolerance, range and
            // offline handling below.
            if (!Enable)
            {
                return;
            }

            CheckTolerance();

            // update the range
            if (_aoRange != null)
            {
                // Scale is recomputed from config and written to the range output on every enabled
                // cycle.
                this._SetRealFloat(this._aoRange, (float)this.Scale);
            }

            // maybe offline
            _trigOffline.CLK = IsOffline;
            // Fires only on the rising edge: one log line per offline transition, and the alarm
            // stays latched until Reset.
            if (_trigOffline.Q)
            {
                LOG.Write(eEvent.ERR_PM, Module, $"{this.DisplayName} is offline");
                _bMfcAlarm = true;
            }
        }

        public override void Reset()
        {
            _bMfcAlarm = false;
            // Restarts tolerance timing with the current AlarmTime and re-arms both edge triggers.
            _toleranceChecker.Reset(AlarmTime);
            _trigPressureAlarm.RST = true;
            _trigOffline.RST = true;
        }

        public override void Terminate()
        {
            // Only starts a 0 ms ramp to the default; a later Monitor call writes the value.
            Ramp(DefaultSetPoint, 0);
        }

        public override void Ramp(int time)
        {
            Ramp(DefaultSetPoint, time);
        }

        public override void Ramp(double target, int time)
        {
            // The target is clamped to [0, Scale]. The current SetPoint becomes the start value,
            // so a new ramp continues from wherever a previous ramp was interrupted.
            target = Math.Max(0, target);
            target = Math.Min(this.Scale, target);

            rampInitValue = SetPoint;
            rampTime = time;
            rampTarget = target;
            rampTimer.Start(rampTime);
        }

        public override void StopRamp()
        {
            // Replaces any running ramp with a 0 ms ramp to the current setpoint, holding the
            // output where it is.
            Ramp(SetPoint, 0);
        }

  

        private void CheckTolerance()
        {
            if (!EnableAlarm) return;

            // The band is SetPoint ± |AlarmRange|, so SetPoint 200 with range 10 gives [190, 210].
            // AlarmTime is passed as the allowed duration. When the checker's Trig is set, the
            // deviation is logged with the bounds truncated to int and the alarm event is raised.
            _toleranceChecker.Monitor(FeedBack, SetPoint - Math.Abs(AlarmRange), SetPoint + Math.Abs(AlarmRange), AlarmTime);
            if (_toleranceChecker.Trig)
            {
                LOG.Write(eEvent.ERR_PM, Module, $"{this.Display}" +
                    string.Format("FeedBack {0} out of Range[{1},{2}] in {3:0} seconds", FeedBack, (int)(SetPoint - Math.Abs(AlarmRange)), (int)(SetPoint + Math.Abs(AlarmRange)), AlarmTime));
                EV.Notify(GasFlowOutOfTolerance);
            }
        }

        private bool? RampToTarget(out string reason, int time, object[] param)
        {
            // param[0] must be a string holding the number. The target is clamped to [0, Scale]
            // and then ramped over the given time.
            double target = Convert.ToDouble((string)param[0]);
            target = Math.Min(target, Scale);
            target = Math.Max(target, 0);

            Ramp(target, time);
            reason = $"{Display} ramp to {target}{Unit}";
            return true;
        }

        private bool? SetPointToTarget(out string reason, int time, object[] param)
        {
            // Same behaviour as RampToTarget; this function is registered under the plain device
            // key.
            double target = Convert.ToDouble((string)param[0]);
            target = Math.Min(target, Scale);
            target = Math.Max(target, 0);

            Ramp(target, time);
            reason = $"{Display} ramp to {target}{Unit}";
            return true;
        }
    }
}
