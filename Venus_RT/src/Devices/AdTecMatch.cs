/*
 * Drives an RF match over a serial line. Requests for mode, capacitor positions and preset are
 * turned into command strings and added to SetPointCommandQueue, while queries go straight to the
 * port through SendCmd. Replies come back asynchronously to SerialPortDataReceived, which decodes
 * the tune positions, work mode, VPP and DC bias. The R46 and R47 replies set the multiplier and
 * divisor that scale later DC bias readings, so Initialize sends those queries and Monitor repeats
 * them every 500 ms, or sooner when the queue is empty and the timer idle.
 */
using System.Linq;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using Torrozo.Core.RT.DataCenter;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using Venus_Core;
using Torrozo.Core.Common.DeviceData;

namespace Venus_RT.Devices
{
    class AdTecMatch : RfMatchBase
    {
        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly AsyncSerialPort _serial;
        private const ushort S3_HEAD_LENGTH = 2;
        private int QUERY_INTERVAL = 500;
        /// <summary>
        /// DC bias scale; the defaults give 1/10240 per count until R46 and R47 replies replace
        /// them.
        /// </summary>
        float VDC_MUL = 1.0f;
        float VDC_DIV = 10240f;
        /// <summary>
        /// Port from "&lt;module&gt;.&lt;device&gt;.Port"; 9600 baud, 8 data bits, no parity, one
        /// stop bit, replies split at carriage return.
        /// </summary>
        public AdTecMatch(ModuleName mod, VenusDevice device) : base(mod.ToString(), device.ToString())
        {
            string _PortNum = SC.GetStringValue(string.Format("{0}.{1}.Port", mod, device));
            _serial = new AsyncSerialPort(_PortNum, 9600, 8, Parity.None, StopBits.One, "\r");

            // Query list handed to the base class, along with intervalTime, the event handler and
            // the timers started below.
            SerachCommandList = new List<string>
            {
                "$APRR",
                "S3"
            };

            intervalTime = 100;
            // Any string the base raises through sendDataChangedEvent is written to the port by
            // SendCmd.
            sendDataChangedEvent += AdTecMatch_sendDataChangedEvent;
            baseStopwatch.Start();
            baseTimer.Enabled = true;
        }

        private void AdTecMatch_sendDataChangedEvent(string obj)
        {
            SendCmd(obj);
        }

        ~AdTecMatch()
        {
            _serial?.Close();
        }

        [Subscription("MatchWorkMode")]
        public EnumRfMatchTuneMode WorkMode { get; set; }

        public float C1 { get; set; }
        public float C2 { get; set; }
        public ushort VPP { get; set; }
        public float VDC { get; set; }
        /// <summary>
        /// C1 and C2 come from TunePosition1 and TunePosition2, which $APRR replies set, and not
        /// from the C1 and C2 properties; VPP is sent empty and DCBias as text.
        /// </summary>
        public AITMatchData DeviceData => new AITMatchData()
        {
            Module = Module,
            DeviceName = Name,
            WorkMode = WorkMode.ToString(),
            C1 = TunePosition1,
            C2 = TunePosition2,
            VPP = "",
            DCBias = VDC.ToString()
        };

        public override bool Initialize()
        {
            base.Initialize();

            // Handlers are attached only if the port opens; otherwise it logs and returns false
            // before any subscriptions are made.
            if (_serial.Open())
            {
                _serial.OnDataChanged += SerialPortDataReceived;
                _serial.OnErrorHappened += SerialPortErrorOccurred;
            }
            else
            {
                LOG.Write(eEvent.ERR_RF_GENERATOR, Module, "Match 串口无法打开");
                return false;
            }

            DATA.Subscribe($"{Module}.{Name}.C1", () => TunePosition1);
            DATA.Subscribe($"{Module}.{Name}.C2", () => TunePosition2);
            DATA.Subscribe($"{Module}.{Name}.VDC", () => VDC);
            DATA.Subscribe($"{Module}.{Name}.WorkMode", () => WorkMode.ToString());


            // SetC1 and SetC2 return true without acting.
            OP.Subscribe($"{Module}.{Name}.SetC1", (string func, object[] args) => true);
            OP.Subscribe($"{Module}.{Name}.SetC2", (string func, object[] args) => true);

            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SET_MATCH_POSITION_C1}", delegate (out string reason, int time,
                object[] param) { SetMatchPositionC1((float)Convert.ToDouble(param[0]), out reason); return true; });
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SET_MATCH_POSITION_C2}", delegate (out string reason, int time,
                object[] param) { SetMatchPositionC2((float)Convert.ToDouble(param[0]), out reason); return true; });
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SET_MATCH_POSITION_C1C2}", delegate (out string reason, int time,
                object[] param)
             { SetMatchPosition((float)Convert.ToDouble(param[0]), (float)Convert.ToDouble(param[1]), out reason); return true; });
            // Only the exact string "Auto" selects AUTO; any other string selects MANUAL.
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SET_MATCH_MODE}", delegate (out string reason, int time,
                object[] param)
            { SetMatchMode((string)param[0] == "Auto" ? EnumRfMatchTuneMode.AUTO : EnumRfMatchTuneMode.MANUAL, out reason); return true; });

            _timerQueryStatus.Start(QUERY_INTERVAL);

            // R46 and R47 load the DC bias scaling; S3 is queried once here.
            SendCmd("R46");
            SendCmd("R47");
            SendCmd("S3");
            return true;
        }

        public override void Monitor()
        {
            try
            {
                // && binds tighter than ||, so this reads (queue empty and timer idle) or timer
                // expired.
                if (SetPointCommandQueue.Count == 0 && _timerQueryStatus.IsIdle() || _timerQueryStatus.IsTimeout())
                {
                    SendCmd("R46");
                    SendCmd("R47");
                    _timerQueryStatus.Start(QUERY_INTERVAL);
                }

            }
            catch (Exception ex)
            {
                LOG.WriteExeption(ex);
            }
        }

        public override void Terminate()
        {
            // Sends "SP"; the port itself is closed by the finalizer.
            SendCmd("SP");
        }
        public override void Reset()
        {
        }
        /// <summary>
        /// Queues three commands in order: manual mode, the position, then preset slot 0.
        /// </summary>
        private void executeMatchPostion(float c1, float c2)
        {
            SetWorkMode(EnumRfMatchTuneMode.MANUAL);
            SetPosition(c1, c2);
            SetPresetMemory(0);
        }
        public override void SetMatchPosition(float c1, float c2, out string reason)
        {
            // Whatever reason the base call sets is then replaced with an empty string.
            base.SetMatchPosition(c1, c2, out reason);
            executeMatchPostion(c1, c2);
            reason = string.Empty;
        }
        public void SetPresetMode(RfMatchPresetMode mode)
        {
        }

        private void SerialPortDataReceived(string strOrg)
        {
            if (string.IsNullOrWhiteSpace(strOrg))
            {
                LOG.Write(eEvent.ERR_RF_MATCHER, Module, "收到 Match 数据为空");
                return;
            }
            // One read can hold several replies, so it is split on carriage returns and leading
            // line feeds are stripped; empty pieces match no branch.
            var msgs = strOrg.Split('\r');
            foreach (var original in msgs)
            {
                var msg = original.TrimStart('\n');
                if (msg.Contains("S3") && msg.Length >= 47)
                {
                    // Characters 4–5 are parsed as hex. BitConverter's little-endian bytes place
                    // bit 0x80 of the value at index 7, so clear means AUTO and set means MANUAL,
                    // and both tune modes follow.
                    var sb = new BitArray(BitConverter.GetBytes(Convert.ToUInt16(msg.Substring(4, 2), 16)));
                    WorkMode = sb[7] == false ? EnumRfMatchTuneMode.AUTO : EnumRfMatchTuneMode.MANUAL;
                    TuneMode1 = WorkMode;
                    TuneMode2 = WorkMode;
                    // VPP and VDC are read at fixed offsets; a line shorter than 47 characters is
                    // not parsed as S3.
                    string strVpp = msg.Substring(44, 3);
                    // VPP is read from the three hex digits at 44–46.
                    VPP = Convert.ToUInt16(strVpp, 16);
                    string strVdc = msg.Substring(41, 3);
                    float mulitiply = VDC_MUL / VDC_DIV;
                    // Three hex DC bias digits; counts above 800 are taken as negative by
                    // subtracting 4096. "FCE" is 4046, giving -50, and with the default scale
                    // -50/10240 ≈ -0.0049.
                    VDC = Convert.ToUInt16(strVdc, 16) > 800 ? (Convert.ToUInt16(strVdc, 16) - 4096) * mulitiply : Convert.ToUInt16(strVdc, 16) * mulitiply;
                }
                else if (msg.Contains("$APRR") && msg.Length >= 11)
                {
                    // Expects "$APRR" at the start; the next six characters are two 3-digit hex
                    // positions in tenths, so "$APRR1F4064" gives 50.0 and 10.0.
                    var sub = msg.Substring(5);
                    string str1 = sub.Substring(0, 3);
                    string str2 = sub.Substring(3, 3);
                    TunePosition1 = Convert.ToUInt64(str1, 16) * 0.1f;
                    TunePosition2 = Convert.ToUInt64(str2, 16) * 0.1f;
                }
                else if (msg.Contains("R46"))
                {

                    // Everything after the first three characters is read as hex and scaled by
                    // 0.1: "R460064" gives 10.0. The S3 and $APRR tests come first, so those
                    // replies never reach this branch.
                    VDC_MUL = Convert.ToUInt16(msg.Substring(3), 16) * 0.1f;
                }
                else if (msg.Contains("R47"))
                {
                    // Same decoding for the divisor; a reply of zero makes the next S3 DC bias
                    // infinite or NaN.
                    VDC_DIV = Convert.ToUInt16(msg.Substring(3), 16) * 0.1f;

                }
            }



        }

        private void SerialPortErrorOccurred(string str)
        {
            LOG.Write(eEvent.ERR_RF_MATCHER, Module, $"AdTec Match error [{str}]");

        }

        private void SendCmd(string str)
        {
            // Every command is terminated with a carriage return.
            _serial?.Write(str + "\r");
        }

        /// <summary>
        /// 发送动电容/感应器设定值命令
        /// </summary>
        /// <param name="c1val">电容值设定值(c1val/10 = PF)</param>
        /// <param name="c2val">感应器设定值(c2val/10 = UH)</param>
        private void SetPosition(float c1val, float c2val)
        {
            // The casts truncate to tenths, so 12.34 becomes 123. X3 sets only a minimum width, so
            // 409.6 or more gives four digits. 50.0 and 10.0 produce "$APGR1F4064".
            var d1 = (ushort)(c1val * 10);
            var d2 = (ushort)(c2val * 10);

            var cmd = $"$APGR{d1:X3}{d2:X3}";
            SetPointCommandQueue.Add(cmd);
        }

        public override bool SetMatchMode(EnumRfMatchTuneMode enumRfMatchTuneMode, out string reason)
        {
            reason = string.Empty;
            SetWorkMode(enumRfMatchTuneMode);
            return true;
        }

        private void SetWorkMode(EnumRfMatchTuneMode mode)
        {
            // Modes other than MANUAL and AUTO queue an empty string.
            string cmd1 = mode == EnumRfMatchTuneMode.MANUAL ? "M" : mode == EnumRfMatchTuneMode.AUTO ? "L" : "";
            SetPointCommandQueue.Add(cmd1);

        }
        private void SetPresetMemory(byte gear)
        {
            // The slot number is written in decimal, so 0 gives "P0".
            SetPointCommandQueue.Add($"P{gear}");
        }
    }
}
