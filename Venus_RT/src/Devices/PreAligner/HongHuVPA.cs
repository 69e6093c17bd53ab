/*
 * Drives a pre-aligner over an ASCII serial link that ends each line with \r, and tracks the
 * device state from its replies. The constructor opens the port named by the <module>.AlignerPort
 * setting, attaches OnReceiveData and starts a periodic job that runs OnTimer. OnReceiveData
 * splits incoming text into lines and queues them under _locker. OnTimer drains that queue in
 * arrival order into Handlemessage, which sets _state to Init on _RDY, stores offsets from a DATA
 * reply and sets Error on anything else. Every command goes through SendMessage, which marks the
 * device Running; Align, AlignWithAngle, SCAN and QueryOffset are also refused by CanSendCommand
 * while the device is Offline, Running or in error.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.RegularExpressions;
using Venus_Core;

namespace Venus_RT.Devices.PreAligner
{
    public class HongHuVPA : IPreAlign
    {
        AsyncSerialPort _serialport;
      
        PeriodicJob _thread;
        MECF.Framework.Common.Equipment.ModuleName _module;
        /// <summary>
        /// Starts as Offline. SendMessage sets Running, a _RDY reply or ServeUp sets Init, and any
        /// reply that is neither _RDY nor DATA sets Error.
        /// </summary>
        RState _state;
        int _ROffset;//R偏移的距离
        int _TOffset;//T偏移的距离
        /// <summary>
        /// Updated only when the sixth field of a DATA reply is exactly Y or N; any other value
        /// keeps the previous result.
        /// </summary>
        bool _IsOverRange;

        private enum AlignerAction
        {
            Home,
            Align,
            AlignWithAngle,
            Reset,
            Scan,
            RsLT,
            ServeUp,
        }

        /// <summary>
        /// Appended to every outgoing command, handed to the port, and used by OnReceiveData to
        /// split incoming text into lines.
        /// </summary>
        string _newLine = "\r";
        /// <summary>
        /// Guards _lstMessage, which the port's data callback fills while the periodic job drains
        /// it.
        /// </summary>
        object _locker = new object();
        bool _IsAsciiMode = true;
        /// <summary>
        /// Captures everything after "_ERR " up to the end of the line, e.g. "_ERR 16" yields "16".
        /// </summary>
        Regex _catchErrorCode = new Regex(@"(?<=_ERR )(.*)");
        /// <summary>
        /// Matches any reply that contains DATA anywhere, not only at its start.
        /// </summary>
        Regex _checkData = new Regex(@"(?<=DATA)(.*)");

        /// <summary>
        /// 用来存储信的消息
        /// </summary>
        LinkedList<string> _lstMessage = new LinkedList<string>();

        /// <summary>
        /// Codes missing from this table are logged by Handlemessage as unknown codes.
        /// </summary>
        Dictionary<int, string> _ErrorCode2Msg = new Dictionary<int, string>()
        {
            //只找到了一个错误码
            {16,"命令参数数量或格式无效。" }
        };

        /// <summary>
        /// ServeUp has no entry because ServeUp sends nothing to this device.
        /// </summary>
        Dictionary<AlignerAction, string> _Command2Msg = new Dictionary<AlignerAction, string>()
        {
            {AlignerAction.Align,"ALGN" },
            {AlignerAction.AlignWithAngle,"MOVT REL" },
            {AlignerAction.Home,"HOME"},
            {AlignerAction.Reset,"RSET"},
            {AlignerAction.Scan,"SCAN"},
            {AlignerAction.RsLT,"RSLT" },
        };

        public HongHuVPA(ModuleName module)
        {
            _module = module;
            string name = Torrozo.Core.RT.SCCore.SC.GetStringValue(string.Format("{0}.AlignerPort", module));
            // The same terminator and ASCII mode are given to the port, so its framing agrees with
            // the splitting in OnReceiveData.
            _serialport = new AsyncSerialPort(name, 9600, 8, Parity.None, StopBits.One, _newLine, _IsAsciiMode);
            WaferManager.Instance.SubscribeLocation(ModuleName.Aligner, 1);
            _serialport.Open();
            _serialport.OnDataChanged += OnReceiveData;

            // Offline keeps CanSendCommand refusing gated commands until Home or ServeUp changes
            // the state.
            _state = RState.Offline;
            _thread = new PeriodicJob(50, OnTimer, "OnTimer->Aligner1", false, true);
            _thread.Start();
        }

        /// <summary>
        /// 数据缓存，当发送为Ascii编码时使用，对收到的数据进行处理
        /// </summary>
        private void OnReceiveData(string obj)
        {
            lock (_locker)
            {
                // With no terminator the chunk is queued whole. Otherwise it is split on each
                // terminator character, empty pieces are dropped and the terminator is
                // re-appended, e.g. "_RDY\r" splits into ["_RDY", ""] and queues one entry,
                // "_RDY\r".
                if (string.IsNullOrEmpty(_newLine))
                {
                    _lstMessage.AddLast(obj);
                }
                else
                {
                    string[] strs = obj.Split(_newLine.ToCharArray());
                    foreach (var item in strs)
                    {
                        if (string.IsNullOrEmpty(item) == false)
                            _lstMessage.AddLast(item + _newLine);
                    }
                }
            }
        }

        /// <summary>
        /// 处理数据的线程
        /// </summary>
        private bool OnTimer()
        {
            // Holding _locker for the whole drain makes OnReceiveData wait until every queued
            // entry has been handled.
            lock (_locker)
            {
                if (_IsAsciiMode)
                {
                    while (_lstMessage.Count > 0)
                    {
                        var item = _lstMessage.First.Value;
                        // Removed before handling, so a reply that cannot be parsed is handled only once.
                        _lstMessage.RemoveFirst();
                        this.Handlemessage(item);
                    }

                }
            }
            return true;
        }

        private void Handlemessage(string handlemsg)
        {
            bool receiveFlag = true;
            // Trim strips the terminator that OnReceiveData re-appended, so the comparisons below
            // see the bare reply.
            handlemsg = handlemsg.Trim();
            if (receiveFlag)
            {

                // _RDY is checked first and ends the current command; Init is a state that
                // CanSendCommand accepts.
                if (handlemsg == "_RDY")
                {
                    //命令执行结束状态
                    _state = RState.Init;
                    return;
                }

                // Fields are taken by position after splitting on single spaces: the third is the
                // R offset, the fourth the T offset and the sixth the Y/N over-range flag. For
                // example, fields [DATA, a, 120, -35, b, Y] give ROffset 120, TOffset -35 and
                // IsOverRange true. Consecutive spaces create empty fields and shift these
                // positions.
                if (_checkData.IsMatch(handlemsg))
                {
                    //返回对准数据
                    string[] data = handlemsg.Split(' ');
                    _ROffset = Convert.ToInt32(data[2]);
                    _TOffset = Convert.ToInt32(data[3]);
                    if (data[5] == "Y")
                    {
                        _IsOverRange = true;
                        LOG.Write(eEvent.WARN_OVER_MAXERROR, Module, "Wafer offset is over range");
                    }
                    if (data[5] == "N")
                    {
                        _IsOverRange = false;
                        LOG.Write(eEvent.WARN_PRE_ALIGNER, Module, "Wafer offset is in range");
                    }


                    LOG.Write(eEvent.WARN_PRE_ALIGNER, Module, $"Ro{_ROffset} To{_TOffset}");
                    return;
                }
                //报警
                _state = RState.Error;
                //获取报警码
                if (_catchErrorCode.IsMatch(handlemsg))
                {
                    // The whole captured text is converted, so "_ERR 16" looks up entry 16.
                    int errorCode = Convert.ToInt32(_catchErrorCode.Match(handlemsg).Value);
                    if (_ErrorCode2Msg.ContainsKey(errorCode))
                    {
                        LOG.Write(eEvent.ERR_PRE_ALIGNER, Module, _ErrorCode2Msg[errorCode]);
                    }
                    else
                    {
                        LOG.Write(eEvent.ERR_PRE_ALIGNER, Module, $"未知错误码{errorCode}");
                    }
                }
                else
                {
                    // A reply without an _ERR code still leaves the state in Error.
                    LOG.Write(eEvent.ERR_PRE_ALIGNER, Module, "未收录相关错误");
                }
            }
        }

        private bool SendMessage(string msg, params string[] args)
        {
            // Running is set before the write and stays whatever Write returns. Only a later reply
            // or ServeUp changes it, so CanSendCommand refuses gated commands in the meantime.
            _state = RState.Running;
            if (args.Length != 0)
            {
                foreach (var item in args)
                {
                    // Arguments are joined with single spaces, e.g. "MOVT REL" with "12" becomes
                    // "MOVT REL 12".
                    msg += " " + item;
                }
                LOG.WriteSingeLine(eEvent.WARN_PRE_ALIGNER, _module, "Send Command to HongHu Aligner: " + msg);
                return _serialport.Write(msg + _newLine);
            }
            else
            {
                LOG.WriteSingeLine(eEvent.WARN_PRE_ALIGNER, _module, "Send Command to HongHu Aligner: " + msg);
                return _serialport.Write(msg + _newLine);
            }
        }

        

        /// <summary>
        /// Home skips CanSendCommand, so it can be sent from Offline, from Error, or while another
        /// command is still Running.
        /// </summary>
        public bool Home()
        {
            return SendMessage(_Command2Msg[AlignerAction.Home]);
        }

        public bool Align()
        {
            if (CanSendCommand() == false)
                return false;
            return SendMessage(_Command2Msg[AlignerAction.Align]);
        }

        public bool AlignWithAngle(float angle)
        {
            if (CanSendCommand() == false)
                return false;
            // Math.Floor rounds toward negative infinity before the cast: 12.7 becomes 12 and
            // -12.3 becomes -13, so the device receives "MOVT REL -13".
            int ianlge = (int)Math.Floor(angle);
            return SendMessage(_Command2Msg[AlignerAction.AlignWithAngle], ianlge.ToString());
        }

        public bool ReSet()
        {
            // Reset is sent only from Error or ErrorPause; in any other state it returns false
            // without writing.
            if (IsError == false)
                return false;
            return SendMessage(_Command2Msg[AlignerAction.Reset]);
        }

        public bool SCAN()
        {
            if (CanSendCommand() == false)
                return false;
            return SendMessage(_Command2Msg[AlignerAction.Scan]);
        }

        public bool QueryOffset()
        {
            if (CanSendCommand() == false)
                return false;
            return SendMessage(_Command2Msg[AlignerAction.RsLT]);
        }

        public bool ServeUp()
        {
            // Marks the device ready without sending anything, so the gated commands pass even if
            // the device was still Offline.
            _state = RState.Init;
            return true;
        }

        public bool CanSendCommand()
        {
            // Offline, Running, Error and ErrorPause each log a reason and refuse; every other
            // state, such as Init, allows the command.
            if (Status == RState.Offline)
            {
                LOG.Write(eEvent.ERR_PRE_ALIGNER, _module, "Aligner is not homed, please home first.");
                return false;
            }
            if (Status == RState.Running)
            {
                LOG.Write(eEvent.ERR_PRE_ALIGNER, _module, "Aligner is busy, please wait a minute");
                return false;
            }
            if (Status == RState.Error || Status == RState.ErrorPause)
            {
                LOG.Write(eEvent.ERR_PRE_ALIGNER, _module, "Aligner has a error, please check and fix the hardware issue and home it");
                return false;
            }
            return true;
        }

        public bool IsConnect => _serialport.IsOpen();

        public RState Status => _state;

        public bool IsError => _state == RState.Error || _state == RState.ErrorPause;

        public ModuleName Module => _module;

        public int ROffset => _ROffset;

        public int TOffset => _TOffset;

        public bool IsOverRange => _IsOverRange;
    }
}
