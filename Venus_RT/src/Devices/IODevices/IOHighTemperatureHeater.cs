/*
 * Drives a heater with a servo-driven lift. The constructor maps named IO points from an XML node
 * onto digital and analog accessors, and Initialize registers operation handlers and data
 * subscriptions. Most commands only write system-config items (power on, temperature, ratio), and
 * Monitor copies those items to the outputs on every call, so config is the state shared between
 * handlers and the periodic loop. A lift move raises one go-position output and starts that
 * target's timer; Monitor drops the output when the matching feedback arrives, or logs a timeout.
 * Monitor also decodes heater alarm words every 10 s and, when auto ratio is enabled, picks a
 * ratio from a temperature-range table held in config. Expected order is construct, Initialize,
 * then repeated Monitor calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.CommonData.DeviceData;
using Venus_Core;
using System.Threading.Tasks;

namespace Venus_RT.Devices.IODevices
{
    


    /// <summary>
    /// Go-position outputs are kept mutually exclusive: each move clears every other go-position
    /// output before raising its own, so the lift never sees two targets at once.
    /// </summary>
    public class IoHighTemperatureHeater : BaseDevice, IDevice
    {
        #region DO

        /// <summary>
        /// Driven from the IsOn config item on every Monitor call, not directly by the
        /// HighTemperatureHeaterIsOn setter.
        /// </summary>
        private readonly DOAccessor _doPowerOn;
        private readonly DOAccessor _doGoPosition1On;
        private readonly DOAccessor _doGoPosition2On;
        private readonly DOAccessor _doGoPosition3On;
        private readonly DOAccessor _doGoPosition4On;
        private readonly DOAccessor _doGoPosition5On;
        private readonly DOAccessor _doGoOriginOn;
        /// <summary>
        /// Pulsed high for about one second by ResetLift.
        /// </summary>
        private readonly DOAccessor _doResetLift;
        /// <summary>
        /// Also pulsed by ResetLift, before the lift reset pulse, not by ResetHeater.
        /// </summary>
        private readonly DOAccessor _doResetHeater;
        /// <summary>
        /// Raised by ResetHeater and left high until the next ResetHeater call drops it briefly.
        /// </summary>
        private readonly DOAccessor _doMhtrErrorReset;

        #endregion

        #region AO

        /// <summary>
        /// Refreshed from the Temperature config item on every Monitor call.
        /// </summary>
        private readonly AOAccessor _aoTemperatureSetPoint;
        /// <summary>
        /// The five lift target outputs get defaults in Initialize, then are overwritten from
        /// config on every Monitor call; targets 2 to 5 also add the shared position offset.
        /// </summary>
        private readonly AOAccessor _aoLiftServoPosition1;
        private readonly AOAccessor _aoLiftServoPosition2;
        private readonly AOAccessor _aoLiftServoPosition3;
        private readonly AOAccessor _aoLiftServoPosition4;
        private readonly AOAccessor _aoLiftServoPosition5;
        private readonly AOAccessor _aoOriginSearchHighSpeed;
        private readonly AOAccessor _aoOriginSearchLowSpeed;
        private readonly AOAccessor _aoAbsMoveSpeed;
        private readonly AOAccessor _aoMaximusMoveSpeed;
        private readonly AOAccessor _aoSoftDownLimit;
        private readonly AOAccessor _aoSoftUpLimit;
        /// <summary>
        /// The HighTemperatureHeaterRatio getter reads this output back, so the reported ratio is
        /// the commanded value, not a measured one.
        /// </summary>
        private readonly AOAccessor _aoRatio;       

        #endregion

        #region DI

        private readonly DIAccessor _diPowerOnFeedback;           //加热器电源状态
        private readonly DIAccessor _diGoPosition1Feedback;       //提升轴到位状态1
        private readonly DIAccessor _diGoPosition2Feedback;       //提升轴到位状态2
        private readonly DIAccessor _diGoPosition3Feedback;       //提升轴到位状态3
        private readonly DIAccessor _diGoPosition4Feedback;       //提升轴到位状态4
        private readonly DIAccessor _diGoPosition5Feedback;       //提升轴到位状态5
        private readonly DIAccessor _diGoOriginFeedback;          //提升轴到原点状态
        /// <summary>
        /// When any of the three lift alarm inputs is set, CurrentPosition reports UnDefined
        /// whatever the position feedbacks say.
        /// </summary>
        private readonly DIAccessor _diDriverAlarm;
        private readonly DIAccessor _diPosiModuleAlarm;
        private readonly DIAccessor _diORGFailAlarm;              //提升轴ORG故障状态
        private readonly DIAccessor _diMhtrErrorHeatStop;            //加热器故障状态
        /// <summary>
        /// A move to position 1 counts as finished only when this input and the position 1 feedback
        /// are both on.
        /// </summary>
        private readonly DIAccessor _diWaferTransferPosiSW;
        #endregion

        #region AI

        private readonly AIAccessor _aiTemperatureFeedback;       //加热器温度反馈

        private readonly AIAccessor _aiHeaterPurgeN2Flow;         //抽气口 N2流量检测

        /// <summary>
        /// Four alarm words are read as floats, cast to int and decoded bit by bit in Monitor every
        /// 10 s.
        /// </summary>
        private readonly AIAccessor _aiHeaterInnerAlarmWord1;
        private readonly AIAccessor _aiHeaterInnerAlarmWord2;
        private readonly AIAccessor _aiHeaterOuterAlarmWord1;
        private readonly AIAccessor _aiHeaterOuterAlarmWord2;
        #endregion

        #region Variables
        /// <summary>
        /// These set-point fields only record the last accepted request for DeviceData; the
        /// hardware receives the config value that Monitor copies over.
        /// </summary>
        private float HighTemperatureHeaterTemperatureSetPoint = 0f;
        /// <summary>
        /// Stays null until the first GotoPosition that passes the lift checks, then holds the enum
        /// name of the last requested target, even if that move later times out.
        /// </summary>
        private string HighTemperatureHeaterPositipnSetPoint;
        private float HighTemperatureHeaterRatioSetPoint = 0f;

        /// <summary>
        /// Limits are read once in the constructor, so a later change to the config item's Min or
        /// Max takes effect only after the device is rebuilt.
        /// </summary>
        private float _maxTemperatureSetPoint;
        private float _minTemperatureSetPoint;
        private float _maxRatioSetPoint;
        private float _minRatioSetPoint;

        /// <summary>
        /// Counts one-second waits in ResetLift; after more than five, the reset is given up.
        /// </summary>
        private int _clearAlarmCounter = 0;

        /// <summary>
        /// One timer per target; each stays idle until GotoPosition starts it, and Monitor stops it
        /// on arrival or timeout.
        /// </summary>
        private readonly DeviceTimer _originTimer = new DeviceTimer();
        private readonly DeviceTimer _position1Timer = new DeviceTimer();
        private readonly DeviceTimer _position2Timer = new DeviceTimer();
        private readonly DeviceTimer _position3Timer = new DeviceTimer();
        private readonly DeviceTimer _position4Timer = new DeviceTimer();
        private readonly DeviceTimer _position5Timer = new DeviceTimer();
        /// <summary>
        /// Move timeout in milliseconds; the timeout messages divide by 1000, so they report 30 s.
        /// </summary>
        private int _goPositionTime = 30000;
        /// <summary>
        /// Last alarm word values seen. A word is logged only when it is nonzero and differs from
        /// the stored value, so a steady alarm is logged once, not every 10 s.
        /// </summary>
        private int _innerWord1 = 0;
        private int _innerWord2 = 0;
        private int _outerWord1 = 0;
        private int _outerWord2 = 0;
        #endregion

        #region Properties

        /// <summary>
        /// Builds a new snapshot on every read, evaluating each getter again; LiftIsAlarm ORs the
        /// driver, position-module and ORG-fail inputs.
        /// </summary>
        private AITHighTemperatureHeaterData DeviceData
        {
            get
            {
                return new AITHighTemperatureHeaterData
                {
                    Module = Module,
                    DeviceName = Name,
                    DisplayName = Display,
                    HighTemperatureHeaterPositionFeedBack = CurrentPosition.ToString(),
                    HighTemperatureHeaterIsonFeedBack = HighTemperatureHeaterIsOn,
                    HighTemperatureHeaterTemperatureFeedBack = HighTemperatureHighHeaterTemperature,
                    HighTemperatureHeaterRatioFeedBack = HighTemperatureHeaterRatio,
                    HighTemperatureHeaterPositionSetPoint = HighTemperatureHeaterPositipnSetPoint,
                    HighTemperatureHeaterTemperatureSetPoint = HighTemperatureHeaterTemperatureSetPoint,
                    HighTemperatureHeaterRatioSetPoint = HighTemperatureHeaterRatioSetPoint,
                    HighTemperatureHeaterN2Flow = HighTemperatureHeaterN2Flow,
                    LiftIsAlarm = IsDriverAlarm || IsPosiModuleAlarm || IsORGFailAlarm,
                    HeaterIsAlarm = _diMhtrErrorHeatStop.Value,
                    IsAutoRatio = _isAutoRatio,
                };
            }
        }

        public bool IsDriverAlarm
        {
            get
            {
                return _diDriverAlarm.Value;
            }
        }

        public bool IsPosiModuleAlarm
        {
            get
            {
                return _diPosiModuleAlarm.Value;
            }
        }

        public bool IsORGFailAlarm
        {
            get
            {
                return _diORGFailAlarm.Value;
            }
        }

        /// <summary>
        /// Decodes the six feedback inputs as one-hot: exactly one must be on, with no lift alarm.
        /// For example, origin plus position 2 both on, or none on, falls through to UnDefined.
        /// </summary>
        public HighTemperatureHeaterPosition CurrentPosition
        {
            get
            {
                if (!_diDriverAlarm.Value && !_diPosiModuleAlarm.Value && !_diORGFailAlarm.Value)
                {
                    if (_diGoOriginFeedback.Value && !_diGoPosition1Feedback.Value && !_diGoPosition2Feedback.Value && !_diGoPosition3Feedback.Value && !_diGoPosition4Feedback.Value && !_diGoPosition5Feedback.Value)
                    {
                        return HighTemperatureHeaterPosition.Origin;
                    }
                    else if (!_diGoOriginFeedback.Value && _diGoPosition1Feedback.Value && !_diGoPosition2Feedback.Value && !_diGoPosition3Feedback.Value && !_diGoPosition4Feedback.Value && !_diGoPosition5Feedback.Value)
                    {
                        return HighTemperatureHeaterPosition.Position1;
                    }
                    else if (!_diGoOriginFeedback.Value && !_diGoPosition1Feedback.Value && _diGoPosition2Feedback.Value && !_diGoPosition3Feedback.Value && !_diGoPosition4Feedback.Value && !_diGoPosition5Feedback.Value)
                    {
                        return HighTemperatureHeaterPosition.Position2;
                    }
                    else if (!_diGoOriginFeedback.Value && !_diGoPosition1Feedback.Value && !_diGoPosition2Feedback.Value && _diGoPosition3Feedback.Value && !_diGoPosition4Feedback.Value && !_diGoPosition5Feedback.Value)
                    {
                        return HighTemperatureHeaterPosition.Position3;
                    }
                    else if (!_diGoOriginFeedback.Value && !_diGoPosition1Feedback.Value && !_diGoPosition2Feedback.Value && !_diGoPosition3Feedback.Value && _diGoPosition4Feedback.Value && !_diGoPosition5Feedback.Value)
                    {
                        return HighTemperatureHeaterPosition.Position4;
                    }
                    else if (!_diGoOriginFeedback.Value && !_diGoPosition1Feedback.Value && !_diGoPosition2Feedback.Value && !_diGoPosition3Feedback.Value && !_diGoPosition4Feedback.Value && _diGoPosition5Feedback.Value)
                    {
                        return HighTemperatureHeaterPosition.Position5;
                    }
                }
                return HighTemperatureHeaterPosition.UnDefined;
            }
        }

        public bool HighTemperatureHeaterIsOn
        {
            // Reports on only when the power output is commanded on and the power feedback input
            // confirms it; a commanded but unconfirmed heater reads false.
            get
            {
                if(_diPowerOnFeedback.Value && _doPowerOn.Value)
                {
                    return true;
                }
                return false;
            }
            // Only stores the request in config; the power output changes on the next Monitor
            // call, when it copies IsOn to _doPowerOn.
            set
            {
                SC.SetItemValue(Module + ".HighTemperatureHeater.IsOn", value);
            }
        }

        public float HighTemperatureHighHeaterTemperature
        {
            // Returns -1 when the temperature input was not mapped in the XML node; DeviceData and
            // the auto-ratio lookup both see that -1.
            get
            {
                if (_aiTemperatureFeedback == null)
                    return -1;
                return _GetRealFloat(_aiTemperatureFeedback);
            }
            // A value inside [min, max] inclusive is recorded and written to config for Monitor to
            // push to the output; anything outside is only logged and leaves the previous set
            // point. With limits 0 and 700, a request of 750 is logged and ignored.
            set
            {
                if(value<= _maxTemperatureSetPoint && value >= _minTemperatureSetPoint)
                {
                    LOG.Write(eEvent.ERR_HEATER, Module, $" Set Temperature to {value}");
                    HighTemperatureHeaterTemperatureSetPoint = value;

                    SC.SetItemValue(Module + ".HighTemperatureHeater.Temperature", (double)value);
                }
                else
                {
                    LOG.Write(eEvent.ERR_TEMP_EXCEED, Module, value.ToString(), _minTemperatureSetPoint.ToString(), _maxTemperatureSetPoint.ToString());
                }
            }
        }

        public float HighTemperatureHeaterRatio
        {
            get
            {
                if (_aoRatio == null)
                    return -1;
                return _GetRealFloat(_aoRatio);
            }
            // Uses the same inclusive range rule as the temperature setter against the ratio
            // limits from config; the auto-ratio code in Monitor also goes through this setter, so
            // table entries are bounded too.
            set
            {
                if (value <= _maxRatioSetPoint && value >= _minRatioSetPoint)
                {
                    LOG.Write(eEvent.ERR_HEATER, Module, $" Set Ratio to {value}");
                    HighTemperatureHeaterRatioSetPoint = value;

                    SC.SetItemValue(Module + ".HighTemperatureHeater.Ratio", (double)value);
                }
                else
                {
                    LOG.Write(eEvent.ERR_HEATER_RATIO, Module, value.ToString(), _minRatioSetPoint.ToString(), _maxRatioSetPoint.ToString());
                }
            }
        }

        public float HighTemperatureHeaterN2Flow
        {
            get
            {
                // Returns -1 when the N2 flow input is not mapped.
                if (_aiHeaterPurgeN2Flow == null)
                    return -1;
                return _GetRealFloat(_aiHeaterPurgeN2Flow);
            }
        }
        #endregion

        /// <summary>
        /// Index into _ratioValues of the range last applied by auto ratio; -1 means none is
        /// applied, which forces the next matching range to write its ratio.
        /// </summary>
        private int RangeIndex = -1;

        /// <summary>
        /// Any IO name missing from the node is left to the Parse helpers; the getters above return
        /// -1 for unmapped temperature, ratio and N2 inputs.
        /// </summary>
        public IoHighTemperatureHeater(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _diPowerOnFeedback = ParseDiNode("diPowerOnFeedback", node, ioModule);
            _doPowerOn = ParseDoNode("doPowerOn", node, ioModule);
            _aiTemperatureFeedback = ParseAiNode("aiTemperatureFeedback", node, ioModule);
            _aoTemperatureSetPoint = ParseAoNode("aoTemperatureSetPoint", node, ioModule);

            _diGoPosition1Feedback = ParseDiNode("diGoPosition1Feedback", node, ioModule);
            _doGoPosition1On       = ParseDoNode("doGoPosition1On", node, ioModule);

            _diGoPosition2Feedback = ParseDiNode("diGoPosition2Feedback", node, ioModule);
            _doGoPosition2On       = ParseDoNode("doGoPosition2On", node, ioModule);

            _diGoPosition3Feedback = ParseDiNode("diGoPosition3Feedback", node, ioModule);
            _doGoPosition3On       = ParseDoNode("doGoPosition3On", node, ioModule);

            _diGoPosition4Feedback = ParseDiNode("diGoPosition4Feedback", node, ioModule);
            _doGoPosition4On       = ParseDoNode("doGoPosition4On", node, ioModule);

            _diGoPosition5Feedback = ParseDiNode("diGoPosition5Feedback", node, ioModule);
            _doGoPosition5On       = ParseDoNode("doGoPosition5On", node, ioModule);

            _diGoOriginFeedback = ParseDiNode("diGoOriginFeedback", node, ioModule);
            _doGoOriginOn       = ParseDoNode("doGoOriginOn", node, ioModule);

            _aoLiftServoPosition1 = ParseAoNode("aoLiftServoPosition1", node, ioModule);
            _aoLiftServoPosition2 = ParseAoNode("aoLiftServoPosition2", node, ioModule);
            _aoLiftServoPosition3 = ParseAoNode("aoLiftServoPosition3", node, ioModule);
            _aoLiftServoPosition4 = ParseAoNode("aoLiftServoPosition4", node, ioModule);
            _aoLiftServoPosition5 = ParseAoNode("aoLiftServoPosition5", node, ioModule);

            _aoOriginSearchHighSpeed = ParseAoNode("aoOriginSearchHighSpeed", node, ioModule);
            _aoOriginSearchLowSpeed  = ParseAoNode("aoOriginSearchLowSpeed", node, ioModule);
            _aoAbsMoveSpeed          = ParseAoNode("aoAbsMoveSpeed", node, ioModule);
            _aoMaximusMoveSpeed      = ParseAoNode("aoMaximusMoveSpeed", node, ioModule);

            _aoSoftDownLimit = ParseAoNode("aoSoftDownLimit", node, ioModule);
            _aoSoftUpLimit   = ParseAoNode("aoSoftUpLimit", node, ioModule);
            _aoRatio         = ParseAoNode("aoRatio", node, ioModule);

            _aiHeaterInnerAlarmWord1 = ParseAiNode("aiHeaterInnerAlarmWord1", node, ioModule);
            _aiHeaterInnerAlarmWord2 = ParseAiNode("aiHeaterInnerAlarmWord2", node, ioModule);
            _aiHeaterOuterAlarmWord1 = ParseAiNode("aiHeaterOuterAlarmWord1", node, ioModule);
            _aiHeaterOuterAlarmWord2 = ParseAiNode("aiHeaterOuterAlarmWord2", node, ioModule);

            // The config items for temperature and ratio must exist here, since their Min and Max
            // are converted without a null check.
            _maxTemperatureSetPoint = Convert.ToSingle(SC.GetConfigItem(module + ".HighTemperatureHeater.Temperature").Max);
            _minTemperatureSetPoint = Convert.ToSingle(SC.GetConfigItem(module + ".HighTemperatureHeater.Temperature").Min);
            _maxRatioSetPoint = Convert.ToSingle(SC.GetConfigItem(module + ".HighTemperatureHeater.Ratio").Max);
            _minRatioSetPoint = Convert.ToSingle(SC.GetConfigItem(module + ".HighTemperatureHeater.Ratio").Min);

            _diDriverAlarm = ParseDiNode("diDriverAlarm", node, ioModule);
            _diPosiModuleAlarm = ParseDiNode("diPosiModuleAlarm", node, ioModule);
            _diORGFailAlarm = ParseDiNode("diORGFailAlarm", node, ioModule);
            _doResetLift = ParseDoNode("doResetLift", node, ioModule);
            _doResetHeater = ParseDoNode("doResetHeater", node, ioModule);

            _aiHeaterPurgeN2Flow = ParseAiNode("aiHeaterPurgeN2Flow", node, ioModule);
            
            _diMhtrErrorHeatStop = ParseDiNode("diMhtrErrorHeatStop", node, ioModule);
            _doMhtrErrorReset = ParseDoNode("doMhtrErrorReset", node, ioModule);
            _diWaferTransferPosiSW = ParseDiNode("diWaferTransferPosiSW", node, ioModule);

            // Loads the ratio table before the first Monitor, so auto ratio has ranges to match
            // from the start.
            UpdateAutoRatio();

            // Started here and never restarted in this class, so once 2 s have passed the
            // auto-ratio check in Monitor runs on every call.
            _ratioStopwatch.Start();
        }

        /// <summary>
        /// Returns false without touching any output when a lift check fails; true only means the
        /// command was issued, and arrival is confirmed later by Monitor.
        /// </summary>
        public bool GotoPosition(HighTemperatureHeaterPosition highTemperatureHeaterPosition)//前提：加热器提升轴轴状态正常
        {
            if (!LiftHardwareIsOK())
            {
                LOG.Write(eEvent.ERR_HEATER_LIFT, Module, $"{Name} Lift Servo Alarm,can not go to {highTemperatureHeaterPosition}");
                return false;
            }
            // The ORG-fail alarm blocks every target except Origin, so homing is still allowed
            // while it is set.
            if (highTemperatureHeaterPosition != HighTemperatureHeaterPosition.Origin && !LiftSoftwareIsOK())
            {
                LOG.Write(eEvent.ERR_HEATER_LIFT, Module, $"{Name} Lift Servo Alarm,can not go to {highTemperatureHeaterPosition}");
                return false;
            }
               
            LOG.Write(eEvent.ERR_HEATER, Module, Name + " start to " + highTemperatureHeaterPosition.ToString());
            // Recorded before the outputs are set, so DeviceData shows the requested target while
            // the move is running.
            HighTemperatureHeaterPositipnSetPoint = highTemperatureHeaterPosition.ToString();
            switch (highTemperatureHeaterPosition)
            {
                case HighTemperatureHeaterPosition.Origin:
                    // Other targets are cleared before the origin output is raised, so two go
                    // outputs are never on together.
                    _doGoPosition1On.Value = false;
                    _doGoPosition2On.Value = false;
                    _doGoPosition3On.Value = false;
                    _doGoPosition4On.Value = false;
                    _doGoPosition5On.Value = false;
                    _doGoOriginOn.Value = true;
                    // The output stays high until Monitor sees the origin feedback or this timer
                    // expires.
                    _originTimer.Start(_goPositionTime);
                    break;
                case HighTemperatureHeaterPosition.Position1:
                    _doGoPosition2On.Value = false;
                    _doGoPosition3On.Value = false;
                    _doGoPosition4On.Value = false;
                    _doGoPosition5On.Value = false;
                    _doGoOriginOn.Value = false;
                    _doGoPosition1On.Value = true;
                    _position1Timer.Start(_goPositionTime);
                    break;
                case HighTemperatureHeaterPosition.Position2:
                    _doGoPosition1On.Value = false;
                    _doGoPosition3On.Value = false;
                    _doGoPosition4On.Value = false;
                    _doGoPosition5On.Value = false;
                    _doGoOriginOn.Value = false;
                    _doGoPosition2On.Value = true;
                    _position2Timer.Start(_goPositionTime);
                    break;
                case HighTemperatureHeaterPosition.Position3:
                    _doGoPosition1On.Value = false;
                    _doGoPosition2On.Value = false;
                    _doGoPosition4On.Value = false;
                    _doGoPosition5On.Value = false;
                    _doGoOriginOn.Value = false;
                    _doGoPosition3On.Value = true;
                    _position3Timer.Start(_goPositionTime);
                    break;
                case HighTemperatureHeaterPosition.Position4:
                    _doGoPosition1On.Value = false;
                    _doGoPosition2On.Value = false;
                    _doGoPosition3On.Value = false;
                    _doGoPosition5On.Value = false;
                    _doGoOriginOn.Value = false;
                    _doGoPosition4On.Value = true;
                    _position4Timer.Start(_goPositionTime);
                    break;
                case HighTemperatureHeaterPosition.Position5:
                    _doGoPosition1On.Value = false;
                    _doGoPosition2On.Value = false;
                    _doGoPosition3On.Value = false;
                    _doGoPosition4On.Value = false;
                    _doGoOriginOn.Value = false;
                    _doGoPosition5On.Value = true;
                    _position5Timer.Start(_goPositionTime);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Every handler returns true whatever happens inside it, so callers cannot tell a rejected
        /// move or reset from an accepted one.
        /// </summary>
        public bool Initialize() // 初始化: 订阅
        {
            OP.Subscribe(Module + "." + Name + ".GotoPosition", (string cmd, object[] args) =>
            {
                // Expects the enum name as text, such as "Position3"; Enum.Parse throws on any
                // other string.
                HighTemperatureHeaterPosition position = (HighTemperatureHeaterPosition)Enum.Parse(typeof(HighTemperatureHeaterPosition), args[0].ToString());
                GotoPosition(position);
                return true;
            });

            OP.Subscribe(Module + "." + Name + ".SwitchHighTemperatureHeater", (string cmd, object[] args) =>
            {
                // Convert.ToBoolean on the text accepts only "True" or "False", ignoring case;
                // other text throws.
                HighTemperatureHeaterIsOn = Convert.ToBoolean(args[0].ToString());
                return true;
            });

            OP.Subscribe(Module + "." + Name + ".SetHighTemperatureHeaterTemperature", (string cmd, object[] args) =>
            {
                HighTemperatureHighHeaterTemperature = Convert.ToSingle(args[0]);
                return true;
            });

            OP.Subscribe(Module + "." + Name + ".SetHighTemperatureHeaterRatio", (string cmd, object[] args) =>
            {
                HighTemperatureHeaterRatio = Convert.ToSingle(args[0]);
                return true;
            });

            OP.Subscribe(Module + "." + Name + ".ResetHighTemperatureHeaterLift", (string cmd, object[] args) =>
            {
                ResetLift();

                return true;
            });

            OP.Subscribe(Module + "." + Name + ".ResetHighTemperatureHeater", (string cmd, object[] args) =>
            {
                ResetHeater();

                return true;
            });

            OP.Subscribe(Module + "." + Name + ".SetAutoRatio", (string cmd, object[] args) =>
            {
                // Rereads the ratio table from config and clears RangeIndex, so the next Monitor
                // reapplies a ratio even if the temperature range has not changed.
                UpdateAutoRatio();
                return true;
            });

            // Snapshot for display; the flag keeps it out of database saving.
            DATA.Subscribe(Module + "." + Name + ".DeviceData", () => DeviceData, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe($"{Module}.{Name}.Temperature", () => DeviceData.HighTemperatureHeaterTemperatureFeedBack);
            // Publishes the integer value of CurrentPosition minus one.
            DATA.Subscribe($"{Module}.{Name}.Position", () => (int)CurrentPosition - 1);
            DATA.Subscribe($"{Module}.{Name}.IsOn", () => DeviceData.HighTemperatureHeaterIsonFeedBack);
            DATA.Subscribe($"{Module}.{Name}.TemperatureSetPoint", () => DeviceData.HighTemperatureHeaterTemperatureSetPoint);

            // Raw analog values read by fixed IO names through GetAiValue, not through the
            // accessors mapped in the constructor.
            DATA.Subscribe($"{Module}.{Name}.Power_Output", () => GetAiValue(Module + ".AI_CHB_M-HT_Reference_Power_Output"));
            DATA.Subscribe($"{Module}.{Name}.MaxPower", () => GetAiValue(Module + ".AI_CHB_M-HT_Max_Power"));
            DATA.Subscribe($"{Module}.{Name}.MinPower", () => GetAiValue(Module + ".AI_CHB_M-HT_Min_Power"));
            DATA.Subscribe($"{Module}.{Name}.Speed", () => GetAiValue(Module + ".AI_CHB_M-HT_Current_Speed"));
            DATA.Subscribe($"{Module}.{Name}.Posi_Mm", () => GetAiValue(Module + ".AI_Lift_Servo_Current_Posi_Mm"));
            DATA.Subscribe($"{Module}.{Name}.TM_Temp", () => GetAiValue(Module + ".AI_CHB_M-HT_Control_TM_Temp"));
            DATA.Subscribe($"{Module}.{Name}.InnerCurrent", () => GetAiValue(Module + ".AI_CHB_M-HT_Inner_Current_FB"));
            DATA.Subscribe($"{Module}.{Name}.InnerVoltage", () => GetAiValue(Module + ".AI_CHB_M-HT_Inner_Voltage_FB"));
            DATA.Subscribe($"{Module}.{Name}.InnerPower", () => GetAiValue(Module + ".AI_CHB_M-HT_Inner_Power_FB"));
            DATA.Subscribe($"{Module}.{Name}.InnerResistance", () => GetAiValue(Module + ".AI_CHB_M-HT_Inner_Resistance_FB"));
            DATA.Subscribe($"{Module}.{Name}.OuterCurrent", () => GetAiValue(Module + ".AI_CHB_M-HT_Outer_Current_FB"));
            DATA.Subscribe($"{Module}.{Name}.OuterVoltage", () => GetAiValue(Module + ".AI_CHB_M-HT_Outer_Voltage_FB"));
            DATA.Subscribe($"{Module}.{Name}.OuterPower", () => GetAiValue(Module + ".AI_CHB_M-HT_Outer_Power_FB"));
            DATA.Subscribe($"{Module}.{Name}.OuterResistance", () => GetAiValue(Module + ".AI_CHB_M-HT_Outer_Resistance_FB"));
            DATA.Subscribe($"{Module}.{Name}.PurgeN2Flow", () => GetAiValue(Module + ".AI_Heater_Purge_N2_Flow"));
            DATA.Subscribe($"{Module}.{Name}.ShaftTCTemp", () => GetAiValue(Module + ".AI_HTR_Shaft_TC_Temp"));
            DATA.Subscribe($"{Module}.{Name}.SourceTCTemp", () => GetAiValue(Module + ".AI_Source_TC_Temp"));
            DATA.Subscribe($"{Module}.{Name}.HeaterDriverAlarm", () => _diMhtrErrorHeatStop.Value);
            DATA.Subscribe($"{Module}.{Name}.Ratio", () => HighTemperatureHeaterRatio);

            // Placeholder lift targets and speeds; Monitor overwrites all of them from config on
            // its next call.
            _SetRealFloat(_aoLiftServoPosition1, 20);      //默认值五个点的位置
            _SetRealFloat(_aoLiftServoPosition2, -30);
            _SetRealFloat(_aoLiftServoPosition3, -40);
            _SetRealFloat(_aoLiftServoPosition4, 20);
            _SetRealFloat(_aoLiftServoPosition5, 50);

            _SetRealFloat(_aoOriginSearchHighSpeed, 10);   //默认值
            _SetRealFloat(_aoOriginSearchLowSpeed, 5);
            _SetRealFloat(_aoAbsMoveSpeed, 10);
            _SetRealFloat(_aoMaximusMoveSpeed, 20);
            _SetRealFloat(_aoSoftDownLimit, 100);
            _SetRealFloat(_aoSoftUpLimit, 300);

            // Until this starts, elapsed time stays zero, so alarm words are not read before
            // Initialize; the first read comes about 10 s after it.
            _heaterControlStopWatch.Start();

            return true;
        }

        public void Stop()
        {

        }

        public void Terminate()
        {

        }


        private Stopwatch _heaterControlStopWatch = new Stopwatch();
        /// <summary>
        /// Each target is handled the same way: on timeout, stop the timer and log if the feedback
        /// is still missing; while running, finish when the feedback is on.
        /// </summary>
        public void Monitor()
        {
            //超时反馈
            if(_originTimer.IsTimeout())  
            {
                // The go output is not cleared here on timeout, so it stays high after the error
                // is logged.
                _originTimer.Stop();
                if (!_diGoOriginFeedback.Value)
                {
                    LOG.Write(eEvent.ERR_HLIFT_ORG_TIMEOUT, Module, $"{Name} {_goPositionTime/ 1000} s 内未到原点");
                }
            }
            else if (!_originTimer.IsIdle())
            {
                // A running timer with feedback present means arrival: the output is dropped and
                // the timer stopped, so this branch fires once per move.
                if(_diGoOriginFeedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER, Module, $"{Name} to Origin");
                    _doGoOriginOn.Value = false;
                    _originTimer.Stop();
                }
                    
            }
            //超时反馈
            if (_position1Timer.IsTimeout())
            {
                _position1Timer.Stop();
                if (!_diGoPosition1Feedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER_POSITION_1, Module, $"{Name} {_goPositionTime / 1000} s 内未到Position1");
                }
                // Position 1 is also checked against the wafer transfer switch, so a timeout can
                // log two separate errors for one move.
                if (!_diWaferTransferPosiSW.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER_POSITION_1_WAFER, Module, $"{Name} {_goPositionTime / 1000} s 内未到传片位");
                }
            }
            else if (!_position1Timer.IsIdle())
            {
                // Both inputs must be on; position 1 feedback alone keeps the output high until
                // the timer runs out.
                if (_diGoPosition1Feedback.Value && _diWaferTransferPosiSW.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER, Module, $"{Name} to Position1");
                    _doGoPosition1On.Value = false;
                    _position1Timer.Stop();
                }

            }
            //超时反馈
            if (_position2Timer.IsTimeout())
            {
                _position2Timer.Stop();
                if (!_diGoPosition2Feedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER_POSITION_2, Module, $"{Name} {_goPositionTime / 1000} s 内未到Position2");
                }
            }
            else if (!_position2Timer.IsIdle())
            {
                if (_diGoPosition2Feedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER, Module, $"{Name} to Position2");
                    _doGoPosition2On.Value = false;
                    _position2Timer.Stop();
                }

            }
            //超时反馈
            if (_position3Timer.IsTimeout())
            {
                _position3Timer.Stop();
                if (!_diGoPosition3Feedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER_POSITION_3, Module, $"{Name} {_goPositionTime / 1000} s 内未到Position3");
                }
            }
            else if (!_position3Timer.IsIdle())
            {
                if (_diGoPosition3Feedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER, Module, $"{Name} to Position3");
                    _doGoPosition3On.Value = false;
                    _position3Timer.Stop();
                }

            }
            //超时反馈
            if (_position4Timer.IsTimeout())
            {
                _position4Timer.Stop();
                if (!_diGoPosition4Feedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER_POSITION_4, Module, $"{Name} {_goPositionTime / 1000} s 内未到Position4");
                }
            }
            else if (!_position4Timer.IsIdle())
            {
                if (_diGoPosition4Feedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER, Module, $"{Name} to Position4");
                    _doGoPosition4On.Value = false;
                    _position4Timer.Stop();
                }

            }
            //超时反馈
            if (_position5Timer.IsTimeout())
            {
                _position5Timer.Stop();
                if (!_diGoPosition5Feedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER_POSITION_5, Module, $"{Name} {_goPositionTime / 1000} s 内未到Position5");
                }
            }
            else if (!_position5Timer.IsIdle())
            {
                if (_diGoPosition5Feedback.Value)
                {
                    LOG.Write(eEvent.ERR_HEATER, Module, $"{Name} to Position5");
                    _doGoPosition5On.Value = false;
                    _position5Timer.Stop();
                }

            }


            // Only targets 2 to 5 add the shared offset. For example, Position3 set to -40 with
            // offset 2 writes -38, while Position1 is written as configured.
            float fPosition1 = (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.LiftServoPosition1");
            float fPosition2 = (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.LiftServoPosition2") + (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.LiftServoPositionOffset");
            float fPosition3 = (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.LiftServoPosition3") + (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.LiftServoPositionOffset");
            float fPosition4 = (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.LiftServoPosition4") + (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.LiftServoPositionOffset");
            float fPosition5 = (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.LiftServoPosition5") + (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.LiftServoPositionOffset");                 
            _SetRealFloat(_aoLiftServoPosition1, fPosition1);
            _SetRealFloat(_aoLiftServoPosition2, fPosition2);
            _SetRealFloat(_aoLiftServoPosition3, fPosition3);
            _SetRealFloat(_aoLiftServoPosition4, fPosition4);
            _SetRealFloat(_aoLiftServoPosition5, fPosition5);

            // Read on every call, so toggling auto ratio in config takes effect at once, with no
            // need for SetAutoRatio.
            _isAutoRatio = SC.GetValue<bool>(Module + ".HighTemperatureHeater.IsEnableAutoRatio");

            _SetRealFloat(_aoOriginSearchHighSpeed, (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.OriginSearchHighSpeed"));
            _SetRealFloat(_aoOriginSearchLowSpeed, (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.OriginSearchLowSpeed"));
            _SetRealFloat(_aoAbsMoveSpeed, (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.AbsMoveSpeed"));
            _SetRealFloat(_aoMaximusMoveSpeed, (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.MaximusMoveSpeed"));
            _SetRealFloat(_aoSoftDownLimit, (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.SoftDownLimit"));
            _SetRealFloat(_aoSoftUpLimit, (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.SoftUpLimit"));
            // Config, not the setter, drives the temperature and ratio outputs, so a direct config
            // change reaches the hardware without passing the setters' range checks.
            _SetRealFloat(_aoTemperatureSetPoint, (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.Temperature"));
            _SetRealFloat(_aoRatio, (float)SC.GetValue<Double>(Module + ".HighTemperatureHeater.Ratio"));
            // Overwrites the power output every call; this is how the HighTemperatureHeaterIsOn
            // setter takes effect.
            _doPowerOn.Value = SC.GetValue<bool>(Module + ".HighTemperatureHeater.IsOn");

            // Alarm words are sampled only every 10 s, so a word that appears and clears within
            // one interval may never be logged.
            if(_heaterControlStopWatch.ElapsedMilliseconds >10000)
            {
                _heaterControlStopWatch.Restart();
                int innerWord1 = (int)_GetRealFloat(_aiHeaterInnerAlarmWord1);
                // Example: inner word 1 reads 9 after reading 0; 9 has bits 0 and 3 set, so
                // Missing Mains and Network Dips are logged once.
                if (innerWord1 > 0 && innerWord1 != _innerWord1)
                {
                    var word1 = ConvertToBitArray(innerWord1);
                    AlarmWord1(word1, "Inner Word1");
                }
                // Stored even when zero, so an alarm that clears and later returns is logged
                // again.
                _innerWord1 = innerWord1;
                int innerWord2 = (int)_GetRealFloat(_aiHeaterInnerAlarmWord2);
                if (innerWord2 > 0 && innerWord2 != _innerWord2)
                {
                    var word2 = ConvertToBitArray(innerWord2);
                    AlarmWord2(word2, "Inner Word2");
                }
                _innerWord2 = innerWord2;
                int outerWord1 = (int)_GetRealFloat(_aiHeaterOuterAlarmWord1);
                if (outerWord1 > 0 && outerWord1 != _outerWord1)
                {
                    var word1 = ConvertToBitArray(outerWord1);
                    AlarmWord1(word1, "Outer Word1");
                }
                _outerWord1 = outerWord1;
                int outerWord2 = (int)_GetRealFloat(_aiHeaterOuterAlarmWord2);
                if (outerWord2 > 0 && outerWord2 != _outerWord2)
                {
                    var word2 = ConvertToBitArray(outerWord2);
                    AlarmWord2(word2, "Outer Word2");
                }
                _outerWord2 = outerWord2;
            }

            // The elapsed check only delays the first evaluation, because the stopwatch is never
            // restarted.
            if(_ratioStopwatch.ElapsedMilliseconds > 2000)
            {
                // Takes the first range that contains the current temperature, so when ranges
                // overlap the earlier list entry wins.
                foreach (var item in _ratioValues)
                {
                    int index = _ratioValues.IndexOf(item);
                    // With auto ratio off, the applied index is cleared so the ratio is written
                    // again once it is turned back on. This happens only if the table has at least
                    // one entry.
                    if (!_isAutoRatio)
                    {
                        RangeIndex = -1;
                        break;
                    }
                    // Both bounds are inclusive. With ranges 0-300 ratio 1.0 and 300-600 ratio
                    // 1.2, a reading of 300 matches the first range.
                    if (_isAutoRatio && HighTemperatureHighHeaterTemperature >= item.MinValue && HighTemperatureHighHeaterTemperature <= item.MaxValue)
                    {
                        // The ratio is written only when the matched range changes, so a manual
                        // ratio set stays until the temperature moves into another range. An
                        // out-of-range ratio is rejected by the setter but the index still
                        // advances, so it is not retried.
                        if (RangeIndex != index)
                        {
                            HighTemperatureHeaterRatio = item.Ratio;
                            RangeIndex = index;
                        }
                        break;
                    }
                }
            }          
        }
        /// <summary>
        /// Bit i of the result is bit i of the number, least significant first. For example, 5
        /// gives true at indexes 0 and 2 and false elsewhere; a negative number sets index 31.
        /// </summary>
        public bool[] ConvertToBitArray(int number)
        {
            bool[] bits = new bool[32]; // 32 representa todos os bits

            for (int i = 0; i < bits.Length; i++)
            {
                bits[i] = (number & (1 << i)) != 0;
            }

            return bits;
        }
        
        /// <summary>
        /// Only bits 0, 1, 3 to 10, 12, 14 and 15 are reported; any other set bit is ignored. Each
        /// set bit produces its own log entry, prefixed with the word name.
        /// </summary>
        private void AlarmWord1(bool[] word1,string name)
        {
            if (word1[0])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Missing Mains");
            }
            if (word1[1])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Thyristor short circuit");
            }
            if (word1[3])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Network Dips");
            }
            if (word1[4])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Frequency Fault");
            }
            if (word1[5])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " T.L.F");
            }
            if (word1[6])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Chop Off");
            }
            if (word1[7])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " P.L.F");
            }
            if (word1[8])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " P.L.U");
            }
            if (word1[9])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Over Voltage");
            }
            if (word1[10])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Under Voltage");
            }
            if (word1[12])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Over Current");
            }
            if (word1[14])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Analn Over Current");
            }
            if (word1[15])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " External Input");
            }
        }
        
        /// <summary>
        /// Only bits 0 to 2 are reported for the second word.
        /// </summary>
        private void AlarmWord2(bool[] word2,string name)
        {
            if (word2[0])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Closed Loop break");
            }
            if (word2[1])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Transfer Active");
            }
            if (word2[2])
            {
                LOG.Write(eEvent.ERR_HEATER_ALARM_WORD, Module, name + " Limit Active");
            }
        }

        /// <summary>
        /// Checks the three lift alarms in fixed order and logs only the first one found, so a
        /// second active alarm is not reported until the first clears.
        /// </summary>
        public bool LiftIsOK()
        {
            if(IsDriverAlarm)
            {
                LOG.Write(eEvent.ERR_HEATER_LIFT, Module, $"{Name} Lift Servo Driver Alarm");
                return false;
            }
            if (IsPosiModuleAlarm)
            {
                LOG.Write(eEvent.ERR_HEATER_LIFT, Module, $"{Name} Lift Servo Position Module Alarm");
                return false;
            }
            if (IsORGFailAlarm)
            {
                LOG.Write(eEvent.ERR_HEATER_LIFT, Module, $"{Name} Lift Servo ORG Fail Alarm");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The driver and position-module half of LiftIsOK; GotoPosition uses it for every target,
        /// including Origin.
        /// </summary>
        private bool LiftHardwareIsOK()
        {
            if (IsDriverAlarm)
            {
                LOG.Write(eEvent.ERR_HEATER_LIFT, Module, $"{Name} Lift Servo Driver Alarm");
                return false;
            }
            if (IsPosiModuleAlarm)
            {
                LOG.Write(eEvent.ERR_HEATER_LIFT, Module, $"{Name} Lift Servo Position Module Alarm");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The ORG-fail half of LiftIsOK; GotoPosition skips it for Origin.
        /// </summary>
        private bool LiftSoftwareIsOK()
        {            
            if (IsORGFailAlarm)
            {
                LOG.Write(eEvent.ERR_HEATER_LIFT, Module, $"{Name} Lift Servo ORG Fail Alarm");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Declared async void, so callers, including the operation handler, return immediately and
        /// cannot await the sequence or observe its exceptions. Order: heater reset pulse, lift
        /// reset pulse, wait for the alarms to clear, then home.
        /// </summary>
        public async void ResetLift()
        {
                // An output already high is dropped for 200 ms first, so the following true is
                // seen as a fresh rising edge.
                if (_doResetHeater.Value)
                {
                    _doResetHeater.Value = false;
                    await Task.Delay(200);
                }
                _doResetHeater.Value = true;
                await Task.Delay(1000);
                _doResetHeater.Value = false;
                if (_doResetLift.Value)
                {
                    _doResetLift.Value = false;
                    await Task.Delay(200);
                }
                _doResetLift.Value = true;
                await Task.Delay(1000);
                _doResetLift.Value = false;
                _clearAlarmCounter = 0;
                // The ORG-fail alarm is not waited on here, because homing is allowed with it set.
                // The check runs up to six times with five one-second waits between; if the alarm
                // is still on at the sixth check, the failure is logged and homing is skipped.
                while (IsDriverAlarm || IsPosiModuleAlarm)
                {
                    _clearAlarmCounter++;
                    if (_clearAlarmCounter > 5)
                    {
                        LOG.Write(eEvent.ERR_HEATER_LIFT, Module, $"{Name} Clear Alarm Failed");
                        return;
                    }
                    LOG.Write(eEvent.ERROR_HEATER, Module, $"{Name} Clearing Alarm,Please wait");
                    await Task.Delay(1000);
                }

                // Reached only once the driver and position-module alarms are clear; the move is
                // still subject to GotoPosition's own checks.
                GotoPosition(HighTemperatureHeaterPosition.Origin);
        }

        /// <summary>
        /// Does nothing unless the heat-stop input is on. The reset output is left high after the
        /// call; a later call drops it for 200 ms before raising it again.
        /// </summary>
        public async void ResetHeater()
        {
            if (_diMhtrErrorHeatStop.Value)
            {
                if (_doMhtrErrorReset.Value)
                {
                    _doMhtrErrorReset.Value = false;
                    await Task.Delay(200);
                }
                _doMhtrErrorReset.Value = true;
                LOG.Write(eEvent.ERR_HEATER, Module, $"{Name} Reset Heater");
            }
        }

        /// <summary>
        /// Temperature ranges and ratios parsed from the AutoRatioValue config string; empty until
        /// the first successful load.
        /// </summary>
        private List<RatioValue> _ratioValues = new List<RatioValue>();
        private bool _isAutoRatio;

        /// <summary>
        /// Any exception while reading or parsing is swallowed, and the previous table is kept
        /// because the assignment never runs; RangeIndex is still cleared.
        /// </summary>
        private void UpdateAutoRatio()
        {
            try
            {
                RangeIndex = -1;
                string autoRatio = SC.GetStringValue(Module + ".HighTemperatureHeater.AutoRatioValue");
                _ratioValues = SerializeHelper.Instance.JsonStringToObject<List<RatioValue>>(autoRatio);
            }
            catch { }

        }
        /// <summary>
        /// Started in the constructor and measured in Monitor; see the note there on why it is
        /// never restarted.
        /// </summary>
        private Stopwatch _ratioStopwatch = new Stopwatch();
        /// <summary>
        /// Empty, so it clears no outputs, timers or alarm-word history.
        /// </summary>
        public void Reset()
        {
        }
    }
}
