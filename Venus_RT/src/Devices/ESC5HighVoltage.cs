/*
 * Drives a high-voltage source over a serial port at 9600 baud, 8N1, where each reply ends with
 * ">". Public setters format set-point and enable/disable commands into a queue, and Monitor
 * writes at most one command per 500 ms interval, emptying that queue before it resumes polling.
 * Polling rotates read queries, and OnPortDataChanged parses the replies asynchronously into the
 * properties that Initialize publishes through DATA subscriptions. Initialize must succeed before
 * Monitor runs, since it opens the port and attaches the receive and error handlers. Error
 * messages pass through a filter that drops an immediate repeat of the same text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.CommonData.DeviceData;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using Venus_Core;
using JetPMBase = Venus_RT.Devices.JetPMBase;

namespace Venus_RT.Devices
{
    internal class ESC5HighVoltage : IDevice
    {
        /// <summary>
        /// Polling slot counter that cycles 0, 1, 2; it picks which secondary read (status,
        /// positive current or negative current) alternates with the voltage read.
        /// </summary>
        int index = 0;
        public string Module { get; set; }

        public string Name { get; set; }

        public int OutputVoltage { get; private set; } = 0;

        public double CenterTapVoltage { get; private set; } = 0;

        public double PositiveOutputCurrent { get; private set; } = 0;

        public int NegativeOutputCurrent { get; private set; } = 0;

        public bool IsOn { get; private set; } = false;

        /// <summary>
        /// Builds a fresh snapshot on every read, with Leak as the difference of the two currents;
        /// for example, positive 120 and negative 100 give Leak 20.
        /// </summary>
        public AITHVData DeviceData
        {
            get
            {
                return new AITHVData()
                {
                    DeviceName = Name,
                    IsOn = IsOn,
                    Module = Module,
                    OutputVoltage = OutputVoltage,
                    PositiveOutputCurrent = PositiveOutputCurrent,
                    NegativeOutputCurrent = NegativeOutputCurrent,
                    Leak = PositiveOutputCurrent - NegativeOutputCurrent,
                };
            }
        }

        private readonly AsyncSerialPort _serial;
        /// <summary>
        /// Incremented on every polling tick; even values send ReadOutputVoltage, so every second
        /// query reads voltage regardless of the slot.
        /// </summary>
        private int _opFlag = 0;
        private const string EOF = ">";
        private Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Minimum gap in milliseconds between Monitor writes, measured by stopwatch, which Monitor
        /// restarts after each send.
        /// </summary>
        private int intervalTime = 500;

        /// <summary>
        /// Holds fully formatted command strings; Monitor drains it before any polling, so set
        /// points are never delayed by queries.
        /// </summary>
        private BlockingCollection<string> SetPointCommandQueue = new BlockingCollection<string>();
        public enum Operation
        {
            Attention,
            Help,
            SetOutputVoltage,
            SetCurrentLimit,
            EnableOutputVoltage,
            DisableOutputVoltage,
            SetUpRampTime,
            SetDownRampTime,
            ReadOutputVoltage,
            ReadCenterTapVoltage,
            ReadPositiveOutputCurrent,
            ReadNegativeOutputCurrent,
            EnableEcho,
            DisableEcho,
            EnableAutoDischarge,
            DisableAutoDischarge,
            EnableAutoVoltageReversal,
            DisalbeAutoVoltageReversal,
            ReadStatus,
            Exit,
            Invalid
        }

        /// <summary>
        /// Written verbatim; Attention is a bare "!" with no carriage return.
        /// </summary>
        private readonly Dictionary<Operation, string> _noneParaCommandOp = new Dictionary<Operation, string>
        {
            { Operation.Attention, "!" },
            { Operation.Help, "HM\r" },
            { Operation.EnableOutputVoltage, "EV\r" },
            { Operation.DisableOutputVoltage, "DV\r" },
            { Operation.EnableEcho, "EE\r" },
            { Operation.DisableEcho, "DE\r" },
            { Operation.EnableAutoDischarge, "D+\r" },
            { Operation.DisableAutoDischarge, "D-\r" },
            { Operation.EnableAutoVoltageReversal, "V+\r" },
            { Operation.DisalbeAutoVoltageReversal, "V-\r" },
            { Operation.Exit, "EX\r" },
        };

        private readonly Dictionary<Operation, string> _readDataCommandOp = new Dictionary<Operation, string>
        {
            { Operation.ReadStatus, "SB\r" },
            { Operation.ReadOutputVoltage, "RV\r" },
            { Operation.ReadCenterTapVoltage, "RB\r" },
            { Operation.ReadPositiveOutputCurrent, "R+\r" },
            { Operation.ReadNegativeOutputCurrent, "R-\r" }
        };

        /// <summary>
        /// D4 pads to four digits, so SetOutputVoltage(500) queues "SV0500\r", while ramp times are
        /// unpadded, so 30 gives "P+30\r".
        /// </summary>
        private readonly Dictionary<Operation, string> _setDataCommandOp = new Dictionary<Operation, string>
        {
            { Operation.SetOutputVoltage, "SV{0:D4}\r" },
            { Operation.SetCurrentLimit, "SI{0:D4}\r" },
            { Operation.SetDownRampTime, "P-{0:D}\r" },
            { Operation.SetUpRampTime, "P+{0:D}\r" }
        };

        private Stopwatch _queryWatch = new Stopwatch();
        /// <summary>
        /// Set when a read query is written and cleared on a malformed reply; the reply parser
        /// matches on the echoed tag instead of this value.
        /// </summary>
        private Operation _lastReadCommand = Operation.Invalid;
        private string _lastAlarmString = string.Empty;
        private Regex _rex = new Regex("[0-9]{1,4}");

        /// <summary>
        /// Only builds the port object from the "&lt;module&gt;.ElectrostaticVoltageSource.Port"
        /// setting; opening is left to Initialize. Starting the stopwatch lets the first Monitor
        /// send go out once 500 ms have passed.
        /// </summary>
        public ESC5HighVoltage(ModuleName mod)
        {
            Name = VenusDevice.ESC5_HV.ToString();
            Module = mod.ToString();

            var port = SC.GetStringValue(mod + ".ElectrostaticVoltageSource.Port");
            _serial = new AsyncSerialPort(port, 9600, 8, Parity.None, StopBits.One, EOF, true);
            this.stopwatch.Start();
        }

        public bool Initialize()
        {
            // Subscriptions are registered before the port is opened, so they exist even when
            // Initialize returns false.
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.{Name}.OutputVoltage", () => OutputVoltage);
            DATA.Subscribe($"{Module}.{Name}.PositiveOutputCurrent", () => PositiveOutputCurrent);
            DATA.Subscribe($"{Module}.{Name}.NegativeOutputCurrent", () => NegativeOutputCurrent);

            if (!_serial.Open())
            {
                _noRepeatAlarm("ESC-5 Electrostatic Voltage Source 串口无法打开");
                return false;
            }

            // Handlers are attached only after a successful open, so a failed open leaves no reply
            // parsing active.
            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;

            _queryWatch.Restart();

            // 置换为Remote模式
            SendCommand(Operation.Attention);

            return true;
        }

        public void Monitor()
        {
            if(this.stopwatch.ElapsedMilliseconds>this.intervalTime)
            {
                if (SetPointCommandQueue.Count > 0)//需要设置参数操作
                {
                    if (SetPointCommandQueue.TryTake(out string cmd))
                    {
                        _sendCmd(cmd);
                    }
                }
                else //查询参数操作
                {
                    // Trace of (index, _opFlag) over six ticks: (0,0) RV, (1,1) R+, (2,2) RV,
                    // (0,3) SB, (1,4) RV, (2,5) R-, and then the pattern repeats. Status and each
                    // current are therefore read once per six polling ticks.
                    switch (index)
                    {
                        case 0:
                            SendCommand((_opFlag++ % 2 == 0) ? Operation.ReadOutputVoltage : Operation.ReadStatus);
                            break;
                        case 1:
                            SendCommand((_opFlag++ % 2 == 0) ? Operation.ReadOutputVoltage : Operation.ReadPositiveOutputCurrent);
                            break;
                        case 2:
                            SendCommand((_opFlag++ % 2 == 0) ? Operation.ReadOutputVoltage : Operation.ReadNegativeOutputCurrent);
                            break;
                    }

                    index = (index + 1) % 3;
                }
                // Restarted after either branch, so queued commands and queries share the same
                // pacing.
                this.stopwatch.Restart();
            }   
        }

        public void Reset()
        {

        }

        public void Terminate()
        {
            _serial?.Close();
        }

        private void OnErrorOccurred(string obj)
        {
            _noRepeatAlarm($"[{Module}] ESC-5 Electrostatic Voltage Source error: [{obj}]");
        }

        private void OnPortDataChanged(string obj)
        {
            if (string.IsNullOrEmpty(obj))
            {
                _noRepeatAlarm("ESC-5 Electrostatic Voltage Source receive empty message");
                return;
            }

            // Any text that does not end with ">" counts as malformed, including a reply that
            // arrives split across two events.
            if (obj.EndsWith(EOF))
            {
                // A reply must end with ">" and starts with the echoed three-character command.
                // The value is cut from fixed offsets after that, so any other layout is either
                // dropped by TryParse or skipped when the reply is too short.
                var tag = obj.Length >= 3 ? obj.Substring(0, 3) : string.Empty;
                switch (tag)
                {
                    case "SB\r":
                        // The four characters after the tag form a status number whose bit with
                        // value 4 means output on; for example "0005" gives 5 & 4 = 4, so IsOn is
                        // true, and "0003" gives false.
                        if (obj.Length >= 7 && int.TryParse(obj.Substring(3, 4), out int st))
                        {
                            IsOn = (st & 4) != 0;
                        }
                        break;
                    case "RV\r":
                        // Two characters after the tag are skipped and offsets 5 to 8 are parsed,
                        // so at least nine characters are required; a non-numeric field leaves the
                        // previous value unchanged.
                        if (obj.Length >= 9 && int.TryParse(obj.Substring(5, 4), out int ov))
                        {
                            OutputVoltage = ov;
                        }
                        break;
                    case "R+\r":
                        if (obj.Length >= 9 && int.TryParse(obj.Substring(5, 4), out int pc))
                        {
                            PositiveOutputCurrent = pc;
                        }
                        break;
                    case "R-\r":
                        if (obj.Length >= 9 && int.TryParse(obj.Substring(5, 4), out int nc))
                        {
                            NegativeOutputCurrent = nc;
                        }
                        break;
                }
            }
            else
            {
                _noRepeatAlarm("ESC-5 Electrostatic Voltage Source receive wrong format message: " + obj);
                _lastReadCommand = Operation.Invalid;
            }
        }



        /// <summary>
        /// Parameterless and read commands are written immediately, bypassing the queue and the
        /// interval. Only a successful read write records _lastReadCommand, and any other outcome
        /// falls through to the alarm.
        /// </summary>
        private bool SendCommand(Operation op)
        {
            // 当前命令不需要参数
            if (_noneParaCommandOp.ContainsKey(op))
            {
                return _serial.Write(_noneParaCommandOp[op]);
            }

            if (_readDataCommandOp.ContainsKey(op) && _serial.Write(_readDataCommandOp[op]))
            {
                _lastReadCommand = op;
                return true;
            }

            _noRepeatAlarm("This ESC-5 Electrostatic Voltage Source command need parameters");
            return false;
        }

        /// <summary>
        /// A true result means the command was queued, not sent; Monitor writes it on a later tick.
        /// </summary>
        private bool SendCommand(Operation op, int data)
        {
            // 是否需要设置参数
            if (_setDataCommandOp.ContainsKey(op))
            {
                var realCommand = string.Format(_setDataCommandOp[op], data);
                SetPointCommandQueue.Add(realCommand);

                return true;
            }

            _noRepeatAlarm($"This ESC-5 Electrostatic Voltage Source command does not need 1 parameter");
            return false;
        }

        private bool _sendCmd(string cmd)
        {
            return _serial.Write(cmd);
        }
        /// <summary>
        /// Remembers only the last message, so a repeat is suppressed only when it follows
        /// directly; an alternating sequence A, B, A logs all three.
        /// </summary>
        private void _noRepeatAlarm(string alarm)
        {
            if (_lastAlarmString != alarm)
            {
                _lastAlarmString = alarm;
                LOG.Write(eEvent.ERR_POWER, ModuleHelper.Converter(Module), alarm);
            }
        }

        /// <summary>
        /// A positive voltage first queues the enable command (if the interlock allows), so the
        /// queue holds "EV\r" before the set point. The result of SetPowerOnOff is not checked, so
        /// the set point is queued even when the interlock refuses. Zero or a negative value skips
        /// the power-on step.
        /// </summary>
        public bool SetOutputVoltage(int voltage)
        {
            if (voltage > 0)
            {
                SetPowerOnOff(true);
            }

            return SendCommand(Operation.SetOutputVoltage, voltage);
        }

        public bool SwitchRemoteMode()
        {
            return SendCommand(Operation.Attention);
        }

        public bool SetUpRampTime(int time)
        {
            return SendCommand(Operation.SetUpRampTime, time);
        }

        public bool SetDownRampTime(int time)
        {
            return SendCommand(Operation.SetDownRampTime, time);
        }

        public bool SetCurrentLimit(int limit)
        {
            return SendCommand(Operation.SetCurrentLimit, limit);
        }

        public bool ReConnect()
        {
            return _serial.ReConnect();
        }
        /// <summary>
        /// The interlock is consulted only when switching on, and a refusal returns false with
        /// nothing queued.
        /// </summary>
        public bool SetPowerOnOff(bool on)
        {
            var jetPM = DEVICE.GetDevice<JetPMBase>(this.Module);

            if (on && !jetPM.CheckGeneratorAndHVInterlock(VenusDevice.ESC5_HV))
            {
                return false;
            }

            if (on)
            {
                SetPointCommandQueue.Add(_noneParaCommandOp[Operation.EnableOutputVoltage]);
            }
            else
            {
                // Queues "SV0000\r" ahead of "DV\r", so the device receives a zero set point
                // before the output is disabled.
                SetOutputVoltage(0);
                SetPointCommandQueue.Add(_noneParaCommandOp[Operation.DisableOutputVoltage]);
            }

            return true;
        }
    }
}
