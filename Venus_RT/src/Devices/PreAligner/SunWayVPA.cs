/*
 * Drives a pre-aligner over an ASCII serial link that ends each line with \r\n, and keeps a local
 * state from the replies it receives. The constructor opens the port named by the
 * <module>.AlignerPort setting, attaches OnReceiveData and starts a periodic job that runs
 * OnTimer. Received text is split into lines and queued under _locker. OnTimer hands each line in
 * turn to Handlemessage: _RDY sets Init, a DATA line updates the R/T offsets and the over-range
 * flag, and anything else sets Error. SendMessage marks the device Running before every write, and
 * CanSendCommand blocks Align, AlignWithAngle, SCAN and QueryOffset unless the last reply left the
 * device ready.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Venus_Core;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Venus_RT.Devices.PreAligner
{
    public class SunWayVPA : IPreAlign
    {
        AsyncSerialPort _serialport;

        PeriodicJob _thread;
        MECF.Framework.Common.Equipment.ModuleName _module;
        /// <summary>
        /// Starts as Offline. It becomes Running on each SendMessage, Init on a _RDY reply, and
        /// Error on any reply that is neither _RDY nor DATA.
        /// </summary>
        RState _state;
        int _ROffset;
        int _TOffset;
        /// <summary>
        /// Changes only when the sixth field of a DATA reply is Y or N; other values leave it as it
        /// was.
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
        /// The two characters are used both as the outgoing terminator and, taken separately, as
        /// split points for incoming text.
        /// </summary>
        string _newLine = "\r\n";
        /// <summary>
        /// Serialises access to _lstMessage between the port callback and the periodic job.
        /// </summary>
        object _locker = new object();
        bool _IsAsciiMode = true;
        /// <summary>
        /// Takes the text after "_ERR " to the end of the line, e.g. "_ERR 16" gives "16".
        /// </summary>
        Regex _catchErrorCode = new Regex(@"(?<=_ERR )(.*)");
        /// <summary>
        /// True for any line that contains DATA, wherever it appears.
        /// </summary>
        Regex _checkData = new Regex(@"(?<=DATA)(.*)");

        /// <summary>
        /// 用来存储信的消息
        /// </summary>
        LinkedList<string> _lstMessage = new LinkedList<string>();

        /// <summary>
        /// Handlemessage logs any code absent from this table as unknown.
        /// </summary>
        Dictionary<int, string> _ErrorCode2Msg = new Dictionary<int, string>()
        {
            //只找到了一个错误码
            {16,"命令参数数量或格式无效。" }
        };

        /// <summary>
        /// Align, Home, Scan and RsLT carry the ALIGNER prefix, while AlignWithAngle, Reset and
        /// ServeUp are sent without it.
        /// </summary>
        Dictionary<AlignerAction, string> _Command2Msg = new Dictionary<AlignerAction, string>()
        {
            {AlignerAction.Align,"ALIGNER ALGN" },
            {AlignerAction.AlignWithAngle,"MOVT REL" },
            {AlignerAction.Home,"ALIGNER HOME"},
            {AlignerAction.Reset,"RSET"},
            {AlignerAction.Scan,"ALIGNER SCAN"},
            {AlignerAction.RsLT,"ALIGNER RSLT" },
            {AlignerAction.ServeUp,"SET SERVOS ON" },
        };

        public SunWayVPA(ModuleName module)
        {
            _module = module;
            string name = Torrozo.Core.RT.SCCore.SC.GetStringValue(string.Format("{0}.AlignerPort", module));
            // The port receives the same \r\n terminator and ASCII mode that OnReceiveData splits
            // on.
            _serialport = new AsyncSerialPort(name, 9600, 8, Parity.None, StopBits.One, _newLine, _IsAsciiMode);
            _serialport.Open();
            WaferManager.Instance.SubscribeLocation(ModuleName.Aligner, 1);
            _serialport.OnDataChanged += OnReceiveData;

            // While Offline, only Home, ServeUp and (never, since it needs Error) ReSet can send;
            // the gated commands are refused.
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
                if (string.IsNullOrEmpty(_newLine))
                {
                    _lstMessage.AddLast(obj);
                }
                else
                {
                    // ToCharArray splits on \r and \n independently, e.g. "A\r\nB\r\n" gives ["A",
                    // "", "B", "", ""], so only "A\r\n" and "B\r\n" are queued.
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
            // Because the lock covers the whole loop, new data waits until the queue is empty.
            lock (_locker)
            {
                // Entries are handled in arrival order and removed before they are handled.
                if (_IsAsciiMode)
                {
                    while (_lstMessage.Count > 0)
                    {
                        var item = _lstMessage.First.Value;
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
            // Trim removes the re-appended \r\n before the reply is compared or parsed.
            handlemsg = handlemsg.Trim();
            if (receiveFlag)
            {

                // _RDY takes priority over every other check and returns the device to Init.
                if (handlemsg == "_RDY")
                {
                    //命令执行结束状态
                    _state = RState.Init;
                    return;
                }

                // After splitting on single spaces, index 2 is the R offset, index 3 the T offset
                // and index 5 the Y/N flag. For example, [DATA, a, 8, 4, b, N] sets ROffset 8,
                // TOffset 4 and IsOverRange false. Extra spaces add empty fields and move these
                // indices.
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
                    // The captured remainder is converted in full, so "_ERR 16" looks up key 16.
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
                    // Lines with no _ERR code still leave the device in Error.
                    LOG.Write(eEvent.ERR_PRE_ALIGNER, Module, "未收录相关错误");
                }
            }
        }

        

        private bool SendMessage(string msg, params string[] args)
        {
            // The state becomes Running before writing and is not rolled back if Write returns
            // false; only an incoming reply moves it on.
            _state = RState.Running;
            if (args.Length != 0)
            {
                foreach (var item in args)
                {
                    // Each argument is added after a single space, giving e.g. "MOVT REL 12".
                    msg += " " + item;
                }
                LOG.WriteSingeLine(eEvent.WARN_PRE_ALIGNER, _module, "Send Command to SunWay Aligner: " + msg);
                return _serialport.Write(msg + _newLine);
            }
            else
            {
                LOG.WriteSingeLine(eEvent.WARN_PRE_ALIGNER, _module, "Send Command to SunWay Aligner: " + msg);
                return _serialport.Write(msg + _newLine);
            }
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
            // Floor then cast: 30.9 sends 30, and -0.5 sends -1.
            int ianlge = (int)Math.Floor(angle);
            return SendMessage(_Command2Msg[AlignerAction.AlignWithAngle], ianlge.ToString());
        }

        public bool Home()
        {
            // Not gated by CanSendCommand, so Home can be sent from any state, including Offline,
            // Error or Running.
            return SendMessage(_Command2Msg[AlignerAction.Home]);
        }

        public bool QueryOffset()
        {
            if (CanSendCommand() == false)
                return false;
            return SendMessage(_Command2Msg[AlignerAction.RsLT]);
        }

        public bool ReSet()
        {
            // Returns false without writing unless the device is in Error or ErrorPause.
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

        public bool ServeUp()
        {
            // Sends SET SERVOS ON without the CanSendCommand gate; the device then stays Running
            // until a _RDY reply (Init) or another reply (Error) arrives.
            return SendMessage(_Command2Msg[AlignerAction.ServeUp]);
        }

        public bool CanSendCommand()
        {
            // Each blocked state logs its own reason before refusing; any state not listed here,
            // such as Init, lets the command through.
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

        public bool IsConnect => _serialport.IsConnected;

        public RState Status => _state;

        public bool IsError => _state == RState.Error || _state == RState.ErrorPause;

        public ModuleName Module => _module;

        public int ROffset => _ROffset;

        public int TOffset => _TOffset;

        public bool IsOverRange => _IsOverRange;
    }

}
