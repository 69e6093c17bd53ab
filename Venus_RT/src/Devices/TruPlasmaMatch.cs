namespace Venus_RT.Devices
{
    using MECF.Framework.Common.Device.Bases;
    using System.Collections.Generic;
    using System;
    using Torrozo.Core.Common.DeviceData;
    using System.Linq;

    /// <summary>
    /// TruPlasma Match 設備控制類別 (TC.RF.CESC | TP29.RF.MWT)
    /// 實作與 RF Match 網路通訊、控制及狀態監控
    /// </summary>
    internal class TruPlasmaMatch : RfMatchBase
    {
        /// <summary>
        /// The same port object is written by the read, position and preset commands and is closed
        /// by the finalizer.
        /// </summary>
        private readonly MECF.Framework.Common.Communications.AsyncSerialPort _serial;

        /// <summary>
        /// S3檔案頭長度常數 (2 bytes)
        /// </summary>
        private const ushort S3_HEAD_LENGTH = 2;

        /// <summary>
        /// 工作模式 (手動/自動/未知)
        /// 訂閱 MatchWorkMode 變更事件
        /// </summary>
        [Torrozo.Core.Util.Subscription("MatchWorkMode")]
        public EnumRfMatchTuneMode WorkMode { get; set; }

        /// <summary>
        /// C1 電容器當前位置（百分比）
        /// </summary>
        public float C1 { get; set; }

        /// <summary>
        /// C2 電容器當前位置（百分比）
        /// </summary>
        public float C2 { get; set; }

        /// <summary>
        /// C1 目標設定位置（百分比）
        /// </summary>
        public float _C1setpoint { get; set; }

        /// <summary>
        /// C2 目標設定位置（百分比）
        /// </summary>
        public float _C2setpoint { get; set; }

        /// <summary>
        /// 峰值電壓（Volts）
        /// 根據文檔，此功能於 TruPlasma Match 上無資料
        /// </summary>
        public ushort VPP { get; set; }

        /// <summary>
        /// 直流偏置電壓（Volts）
        /// </summary>
        public float VDC { get; set; }

        /// <summary>
        /// 取得 AIT Match 設備資料物件
        /// 包含模組、設備名稱、工作模式、C1/C2 位置、VPP、VDC Bias 等資訊
        /// </summary>
        public AITMatchData DeviceData
        {
            get
            {
                // A new snapshot is built on every read, so subscribers never share a mutable
                // object; C1 and C2 come from the tune positions parsed off the wire, not from the
                // C1 and C2 properties.
                return new AITMatchData()
                {
                    Module = Module,
                    DeviceName = Name,
                    WorkMode = WorkMode.ToString(),
                    C1 = this.TunePosition1,
                    C2 = this.TunePosition2,
                    VPP = "",
                    DCBias = this.VDC.ToString(),
                    C1SetPoint = _C1setpoint,
                    C2SetPoint = _C2setpoint,
                };
            }
        }

        /// <summary>
        /// 查詢狀態的定時器
        /// </summary>
        private readonly Torrozo.Core.Util.DeviceTimer _timerQueryStatus = new Torrozo.Core.Util.DeviceTimer();

        /// <summary>
        /// 二進制資料緩衝區（用於累積接收到的 RS-232 串口資料）
        /// </summary>
        private List<byte> buffer = new List<byte>(4096);

        /// <summary>
        /// TruPlasmaMatch 建構子
        /// 初始化設備名稱、通訊格式（9600 baud rate）及定時器配置
        /// 從配置文件讀取串口號碼並初始化 RS-232 通訊
        /// </summary>
        /// <param name="mod">設備所屬模組名稱（如 RF_Generator）</param>
        /// <param name="device">設備類型（如 TC.RF.CESC）</param>
        public TruPlasmaMatch(MECF.Framework.Common.Equipment.ModuleName mod, Venus_Core.VenusDevice device)
            : base(mod.ToString(), device.ToString())
        {
            // The port name comes from system config under the key "<module>.<device>.Port", for
            // example a module and device name joined by dots with ".Port" appended.
            string Port = Torrozo.Core.RT.SCCore.SC.GetStringValue(string.Format("{0}.{1}.Port", mod, device));

            // Binary mode is off here, but received data is handled through OnBinaryDataChanged
            // below.
            _serial = new MECF.Framework.Common.Communications.AsyncSerialPort(
                            Port,
                            9600,   // Baud rate: 9600 bps
                            8,      // Data bits: 8
                            System.IO.Ports.Parity.None,
                            System.IO.Ports.StopBits.One,
                            "/r",  // BytesArears
                            false); // BinaryMode
            // This sets the base class polling interval.
            intervalTime = 100;
        }

        /// <summary>
        /// TruPlasmaMatch 解構子
        /// </summary>
        ~TruPlasmaMatch()
        {
            // The finalizer runs on the GC thread, so the port may be closed at any time after the
            // last reference is dropped.
            _serial?.Close();
        }

        /// <summary>
        /// 初始化設備
        /// 1. 呼叫基類初始化
        /// 2. 訂閱設備資料和狀態
        /// 3. 打開串口連線並註冊資料接收事件
        /// </summary>
        /// <returns>初始化成功返回 true</returns>
        public override bool Initialize()
        {
            // The return value of the base initialization is ignored, so this method's result
            // reflects only the port opening.
            base.Initialize();

            // 訂閱設備資料更新
            Torrozo.Core.RT.DataCenter.DATA.Subscribe(Module + "." + Name + ".DeviceData", () => { return DeviceData; });

            // 打開串口連線並註冊資料接收事件
            if (_serial.Open())
            {
                // Handlers are attached only after a successful Open; if the port fails to open,
                // no responses are ever parsed.
                _serial.OnBinaryDataChanged += SerialBinaryPortDataReceived;
                _serial.OnErrorHappened += SerialPortErrorOccurred;
                // The 50/50 preset is written once the port is open.
                preset(50, 50);
            }
            else
            {
                Torrozo.Core.RT.Log.LOG.Write(Torrozo.Core.RT.Log.eEvent.ERR_DEVICE, Module, "Match 串口无法打开");
                // On failure, the data points and operations below are never registered.
                return false;
            }

            // 訂閱 C1、C2、VDC 及工作模式資料更新
            Torrozo.Core.RT.DataCenter.DATA.Subscribe(Module + "." + Name + ".C1", () => { return this.TunePosition1; });
            // Callers read the positions parsed from device responses, not the last setpoints.
            Torrozo.Core.RT.DataCenter.DATA.Subscribe(Module + "." + Name + ".C2", () => { return this.TunePosition2; });
            // VDC is updated only by a parameter-read response carrying ID 0x79 0x1E.
            Torrozo.Core.RT.DataCenter.DATA.Subscribe(Module + "." + Name + ".VDC", () => { return this.VDC; });
            Torrozo.Core.RT.DataCenter.DATA.Subscribe(Module + "." + Name + ".WorkMode", () => { return this.WorkMode.ToString(); });

            // 訂閱 RF Match 操作命令（SetC1、SetC2、SetPostion、SetManual）
            Torrozo.Core.RT.OperationCenter.OP.Subscribe(Module + "." + Name + ".SetC1", (string func, object[] args) => { return true; });
            // These two placeholder handlers accept any call and return true without touching the
            // device.
            Torrozo.Core.RT.OperationCenter.OP.Subscribe(Module + "." + Name + ".SetC2", (string func, object[] args) => { return true; });
            // Name-based subscriptions use the AITRfOperation names; if a name equals "SetC1" or
            // "SetC2", it collides with the placeholder keys above.
            Torrozo.Core.RT.OperationCenter.OP.Subscribe(string.Format("{0}.{1}.{2}", Module, Name, AITRfOperation.SetC1), SetC1Operation);
            Torrozo.Core.RT.OperationCenter.OP.Subscribe(string.Format("{0}.{1}.{2}", Module, Name, AITRfOperation.SetC2), SetC2Operation);
            Torrozo.Core.RT.OperationCenter.OP.Subscribe(string.Format("{0}.{1}.{2}", Module, Name, AITRfOperation.SetPostion), SetPositionOperation);
            Torrozo.Core.RT.OperationCenter.OP.Subscribe(string.Format("{0}.{1}.{2}", Module, Name, AITRfOperation.SetManual), SetWorkModeOperation);

            return true;
        }

        /// <summary>
        /// 讀取 C1 電容器值（功能碼 243）
        /// 根據 RS-232 / TCP 文檔 3.1 章節
        /// 請求 TruPlasma Match 電容器 C1 的當前值
        /// </summary>
        public void readc1()
        {
            // This is a fixed 12-byte request; only the parameter ID (byte 9) and the last byte
            // differ from readc2 and readVDC, so edit those bytes together.
            byte[] bytes = new byte[] { 0x0C, 0xF3, 0x00, 0x02, 0x00, 0x01, 0x61, 0x42, 0x79, 0x18, 0x01, 0x37 };
            // ToArray makes a copy; the literal array could be written directly.
            _serial.Write(bytes.ToArray());
        }

        /// <summary>
        /// 讀取 C2 電容器值（功能碼 243）
        /// 根據 RS-232 / TCP 文檔 3.1 章節
        /// 請求 TruPlasma Match 電容器 C2 的當前值
        /// </summary>
        public void readc2()
        {
            // This is identical to readc1 except for the parameter ID 0x19 and the trailing byte.
            byte[] bytes = new byte[] { 0x0C, 0xF3, 0x00, 0x02, 0x00, 0x01, 0x61, 0x42, 0x79, 0x19, 0x01, 0x38 };
            _serial.Write(bytes.ToArray());
        }

        /// <summary>
        /// 讀取直流偏置電壓（DC Bias，功能碼 243，ID 30）
        /// 根據文檔 4 章表 9 及 3.1 章節
        /// 請求 TruPlasma Match 設備的 DC Bias 電壓值
        /// </summary>
        public void readVDC()
        {
            // This differs from the C1/C2 reads in byte 5 and the parameter ID 0x1E, with its own
            // trailing byte.
            byte[] bytes = new byte[] { 0x0C, 0xF3, 0x00, 0x02, 0x00, 0x00, 0x61, 0x42, 0x79, 0x1E, 0x01, 0x3C };
            _serial.Write(bytes.ToArray());
        }

        /// <summary>
        /// 設備監控函數（定期調用）
        /// 發送所有監控查詢命令：
        /// - 讀取 C1 電容值
        /// - 讀取 C2 電容值
        /// - 讀取 DC Bias 電壓（雖然會連續讀取兩次）
        /// </summary>
        public override void Monitor()
        {
            // The four requests are written back to back with no wait for replies; their responses
            // may arrive merged in one chunk, which the receive loop splits by frame header.
            readc1();
            readc2();
            readVDC();
            readVDC();
        }

        /// <summary>
        /// 終止設備
        /// </summary>
        public override void Terminate()
        {
        }

        /// <summary>
        /// 重設 RF 匹配電路（將 C1 和 C2 重設為初始位置 50%）
        /// </summary>
        public override void Reset()
        {
            // Reset drives the capacitors to 50% using the same frame as the initial preset, not
            // the manual-position frame.
            preset(50, 50);
        }

        /// <summary>
        /// 設置 C1 和 C2 電容器的目標位置
        /// </summary>
        /// <param name="c1">C1 目標位置百分比（0.0-100.0）</param>
        /// <param name="c2">C2 目標位置百分比（0.0-100.0）</param>
        private void executeMatchPostion(float c1, float c2)
        {
            // This is a single call; the setpoint fields are updated inside SetPositionManualAuto
            // before the write.
            SetPositionManualAuto(c1, c2);
        }

        /// <summary>
        /// 設置 Match 位置（實現 RfMatchBase 虛擬方法）
        /// 用於直接控制 C1 和 C2 電容器的位置
        /// </summary>
        /// <param name="c1">C1 位置百分比（0.0-100.0）</param>
        /// <param name="c2">C2 位置百分比（0.0-100.0）</param>
        /// <param name="reason">輸出參數：操作結果的說明信息</param>
        public override void SetMatchPosition(float c1, float c2, out string reason)
        {
            executeMatchPostion(c1, c2);
            // The reason is always empty, because the write result is not checked.
            reason = "";
        }

        /// <summary>
        /// 設置 Match 預設模式
        /// </summary>
        /// <param name="mode">預設模式（自動、手動或未知）</param>
        public void SetPresetMode(RfMatchPresetMode mode)
        {
        }

        /// <summary>
        /// RS-232 / TCP 串口資料接收事件處理函數
        /// 根據文檔第 3.2 章（回應訊息）處理來自 TruPlasma Match 的回應
        ///
        /// 支援的回應類型：
        /// 1. 狀態回應 (功能碼 226): C1、C2、Match 模式
        /// 2. 參數讀取回應 (18 Bytes, 功能碼 237): 單個參數（DC Bias, C1, C2）
        /// </summary>
        /// <param name="message">從串口接收到的二進制資料陣列</param>
        private void SerialBinaryPortDataReceived(byte[] message)
        {
            // Empty chunks are ignored; shorter pieces are buffered and reassembled into frames.
            if (message.Count() == 0)
            {
                return;
            }
            try
            {
                // Bytes accumulate here, and one chunk may hold several frames.
                buffer.AddRange(message);

                // The minimum frame length is 18 bytes, the parameter-read reply.
                while (buffer.Count >= 18)
                {
                    // This is a status reply, 29 bytes long, matched on its first two bytes.
                    if (buffer[0] == 0x1D && buffer[1] == 0xE2)     // 功能碼 226，狀態回應訊息，表 1
                    {
                        if (buffer.Count < 29)
                        {
                            break;
                        }
                        byte[] status = new byte[29];
                        // The whole 29-byte status frame is present here.
                        buffer.CopyTo(0, status, 0, 29);            // 複製 29 bytes 從 buffer 到 status

                        // The device sends a fraction in machine-order float; multiplying by 100
                        // gives a percent, for example 0.5f gives 50.
                        TunePosition1 = BitConverter.ToSingle(new byte[] { status[10], status[11], status[12], status[13] }, 0) * 100;
                        TunePosition2 = BitConverter.ToSingle(new byte[] { status[14], status[15], status[16], status[17] }, 0) * 100;
                        // The frame is removed before the mode is decoded; status still holds the
                        // copy.
                        buffer.RemoveRange(0, 29);

                        // Other mode bytes leave WorkMode unchanged.
                        switch (status[19])
                        {
                            case 0x01: WorkMode = EnumRfMatchTuneMode.MANUAL; break;
                            case 0x02: WorkMode = EnumRfMatchTuneMode.AUTO; break;
                            case 0x20: WorkMode = EnumRfMatchTuneMode.UNKNOWN; break;//未知
                        }

                    }
                    else if (buffer[0] == 0x12 && buffer[1] == 0xED) // 功能碼 0xED為237，參數讀取回應訊息，其訊息為 18 個 bytes，表 2
                    {
                        // This is a parameter-read reply of 18 bytes; bytes 10 and 11 carry the
                        // parameter ID echoed from the request.
                        byte[] readMessage = new byte[18];
                        buffer.CopyTo(0, readMessage, 0, 18);

                        // The ID bytes match those sent by readc1, readc2 and readVDC.
                        if (readMessage[10] == 0x79 && readMessage[11] == 0x18)
                        {
                            TunePosition1 = BitConverter.ToSingle(new byte[] { readMessage[12], readMessage[13], readMessage[14], readMessage[15] }, 0) * 100;

                        }
                        else if (readMessage[10] == 0x79 && readMessage[11] == 0x19)
                        {
                            TunePosition2 = BitConverter.ToSingle(new byte[] { readMessage[12], readMessage[13], readMessage[14], readMessage[15] }, 0) * 100;
                        }
                        else if (readMessage[10] == 0x79 && readMessage[11] == 0x1E)
                        {
                            // DC bias is stored unscaled, unlike C1 and C2.
                            VDC = BitConverter.ToSingle(new byte[] { readMessage[12], readMessage[13], readMessage[14], readMessage[15] }, 0);
                        }
                        // Replies with an unknown ID are still consumed, so the loop advances.
                        buffer.RemoveRange(0, 18);
                    }
                    else
                    {
                        // 表 3，其他訊息，如果接收的回應訊息不是則清空 buffer，等待下一個回應訊息
                        buffer.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                // The buffer is cleared on any parse exception, so partial data never shifts later
                // frames.
                buffer.Clear();
                Torrozo.Core.RT.Log.LOG.WriteExeption(ex);
            }
        }

        /// <summary>
        /// RS-232 串口錯誤事件處理函數
        /// 負責記錄串口通訊發生的錯誤信息
        /// </summary>
        /// <param name="str">錯誤描述字符串</param>
        private void SerialPortErrorOccurred(string str)
        {
            // Errors are only logged; no reconnect is attempted here.
            Torrozo.Core.RT.Log.LOG.Write(Torrozo.Core.RT.Log.eEvent.ERR_DEVICE, Module, "TruPlasma Match error [" + str + "]");
        }

        /// <summary>
        /// This builds the 22-byte parameter-write frame: 2 header bytes, 18 payload bytes and a
        /// 2-byte checksum. Setpoints are recorded before the write, even if the write fails.
        /// </summary>
        private void SetPositionManualAuto(float c1val, float c2val)
        {
            // Setpoints are stored in percent, while the wire carries a fraction; for example, 75
            // is sent as 0.75f.
            _C1setpoint = c1val;
            _C2setpoint = c2val;

            var message1 = new List<byte> { 0x16, 0xE9 };//Message ID
            //@param3, 4 | 0   0   | status=0x0000
            //@param5, 6 | 2   0   | devicesType=0x0002
            //@param7, 8 | 1   0   | deviceNumber=0x0001
            var message2 = new List<byte> { 0x00, 0x02, 0x00, 0x01 };
            //@param9, 10 | 60  40   | functionCode=0x4060 type_22b : param_access_write
            var message3 = new List<byte>() { 0x60, 0x40 };
            //@param13, 14, 15, 16 | Tune1 C ant 1 or Series Load capacitor
            //0   0   0   0   | 4106.6 looks like > data type=22 float point
            var c1 = BitConverter.GetBytes(c1val / 100);
            //@param17, 18, 19, 20 | Tune2 C ant 2 or Shunt Load capacitor
            //0   0   0   0   | 4106.6 looks like > data type=22 float point
            var c2 = BitConverter.GetBytes(c2val / 100);
            var message4 = new List<byte> { 0x00 };//@param21 | Unused   0
            // The control-flag bytes are the only part that differs from the preset frame.
            var message5 = new List<byte> { 0x08,0x00,0x00};//@param22, 23, 24 | Control flags=0x080000
            var message = new List<byte>();
            message.AddRange(message1);
            message.AddRange(message2);
            message.AddRange(message3);
            message.AddRange(c1);
            message.AddRange(c2);
            message.AddRange(message4);
            message.AddRange(message5);

            // The checksum sums every byte after the 2-byte header and excludes itself.
            int checksum = 0;
            for (int i = 2; i < message.Count; i++)
            {
                checksum += message[i];
            }
            // Only the low 16 bits are kept, high byte first; for example, a sum of 0x01A3 is
            // appended as 0x01, 0xA3.
            byte[] checking = new byte[2]; ;
            var checkResult = BitConverter.GetBytes(checksum);
            checking[0] = checkResult[1];
            checking[1] = checkResult[0];

            message.AddRange(checking);

            _serial.Write(message.ToArray());
        }

        /// <summary>
        /// This frame is the same as SetPositionManualAuto except for the control-flag bytes.
        /// </summary>
        private void preset(float c1val, float c2val)//preset
        {
            _C1setpoint = c1val;
            _C2setpoint = c2val;

            var message1 = new List<byte> { 0x16, 0xE9 };//Message ID
            //@param3, 4 | 0   0   | status=0x0000
            //@param5, 6 | 2   0   | devicesType=0x0002
            //@param7, 8 | 1   0   | deviceNumber=0x0001
            var message2 = new List<byte> { 0x00, 0x02, 0x00, 0x01 };
            //@param9, 10 | 60  40   | functionCode=0x4060 type_22b : param_access_write
            var message3 = new List<byte>() { 0x60, 0x40 };
            //@param13, 14, 15, 16 | Tune1 C ant 1 or Series Load capacitor
            //0   0   0   0   | 4106.6 looks like > data type=22 float point
            var c1 = BitConverter.GetBytes(c1val / 100);
            //@param17, 18, 19, 20 | Tune2 C ant 2 or Shunt Load capacitor
            //0   0   0   0   | 4106.6 looks like > data type=22 float point
            var c2 = BitConverter.GetBytes(c2val / 100);
            var message4 = new List<byte> { 0x00 };//@param21 | Unused   0
            // These control flags are what distinguish a preset from a manual position write.
            var message5 = new List<byte> { 0x04, 0x10, 0x80 };//@param 22,23,24 | = 0x041080
            var message = new List<byte>();
            message.AddRange(message1);
            message.AddRange(message2);
            message.AddRange(message3);
            message.AddRange(c1);
            message.AddRange(c2);
            message.AddRange(message4);
            message.AddRange(message5);

            // The checksum is computed the same way as in SetPositionManualAuto: the byte sum from
            // index 2, keeping the low 16 bits big-endian.
            int checksum = 0;
            for (int i = 2; i < message.Count; i++)
            {
                checksum += message[i];
            }
            byte[] checking = new byte[2]; ;
            var checkResult = BitConverter.GetBytes(checksum);
            checking[0] = checkResult[1];
            checking[1] = checkResult[0];

            message.AddRange(checking);

            _serial.Write(message.ToArray());
        }

        /// <summary>
        /// 設置 Match 工作模式（實現 RfMatchBase 虛擬方法）
        /// 用於切換 TruPlasma Match 設備的工作模式（自動或手動）
        /// </summary>
        /// <param name="enumRfMatchTuneMode">目標工作模式（自動或手動）</param>
        /// <param name="reason">輸出參數：操作失敗時返回失敗原因</param>
        /// <returns>操作成功返回 true，失敗返回 false</returns>
        public override bool SetMatchMode(EnumRfMatchTuneMode enumRfMatchTuneMode, out string reason)
        {
            // No command is sent, so WorkMode changes only when a status reply reports it.
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// 重新連線到 Match 設備
        /// 用於設備通訊斷線後重新建立串口連接
        /// </summary>
        /// <returns>重新連線成功返回 true</returns>
        public override bool ReConnect()
        {
            // The reconnect result is passed through from the serial port.
            return _serial.ReConnect();
        }

        /// <summary>
        /// 設置工作模式（手動或自動）
        /// </summary>
        /// <param name="mode">目標工作模式（手動或自動）</param>
        private void SetWorkMode(EnumRfMatchTuneMode mode)
        {
        }

        /// <summary>
        /// 設置預設記憶體位置
        /// </summary>
        /// <param name="gear">預設位置（1 或 2）</param>
        private void SetPresetMemory(byte gear)
        {
        }

        /// <summary>
        /// 操作函數：設置 C1 電容位置
        /// 由操作系統調用，用於調整 Match C1 位置
        /// </summary>
        /// <param name="reason">輸出參數：失敗原因說明</param>
        /// <param name="time">操作超時時間（毫秒）</param>
        /// <param name="param">參數陣列，param[0] 為目標位置百分比</param>
        /// <returns>設置成功返回 true</returns>
        private bool SetC1Operation(out string reason, int time, object[] param)
        {
            // This throws if param is empty or param[0] is not convertible; the OperationCenter
            // caller receives the exception.
            SetMatchPositionC1((float)System.Convert.ToDouble(param[0]), out reason);
            return true;
        }

        /// <summary>
        /// 操作函數：設置 C2 電容位置
        /// 由操作系統調用，用於調整 Match C2 位置
        /// </summary>
        /// <param name="reason">輸出參數：失敗原因說明</param>
        /// <param name="time">操作超時時間（毫秒）</param>
        /// <param name="param">參數陣列，param[0] 為目標位置百分比</param>
        /// <returns>設置成功返回 true</returns>
        private bool SetC2Operation(out string reason, int time, object[] param)
        {
            // Same conversion rules as SetC1Operation.
            SetMatchPositionC2((float)System.Convert.ToDouble(param[0]), out reason);
            return true;
        }

        /// <summary>
        /// 操作函數：設置 C1 和 C2 電容位置
        /// 由操作系統調用，用於同時調整 Match C1 和 C2 位置
        /// </summary>
        /// <param name="reason">輸出參數：失敗原因說明</param>
        /// <param name="time">操作超時時間（毫秒）</param>
        /// <param name="param">參數陣列，param[0] 為 C1 目標位置，param[1] 為 C2 目標位置</param>
        /// <returns>設置成功返回 true</returns>
        private bool SetPositionOperation(out string reason, int time, object[] param)
        {
            // This requires two arguments; a missing param[1] throws.
            SetMatchPosition((float)System.Convert.ToDouble(param[0]), (float)System.Convert.ToDouble(param[1]), out reason);
            return true;
        }

        /// <summary>
        /// 操作函數：切換 Match 工作模式
        /// 由操作系統調用，用於切換自動或手動模式
        /// </summary>
        /// <param name="reason">輸出參數：失敗原因說明</param>
        /// <param name="time">操作超時時間（毫秒）</param>
        /// <param name="param">參數陣列，param[0] 為模式字符串（"Auto" 或其他值表示 Manual）</param>
        /// <returns>設置成功返回 true</returns>
        private bool SetWorkModeOperation(out string reason, int time, object[] param)
        {
            // Only the exact, case-sensitive string "Auto" selects AUTO; any other string,
            // including "auto", maps to MANUAL, and a non-string argument throws.
            SetMatchMode((string)param[0] == "Auto" ? EnumRfMatchTuneMode.AUTO : EnumRfMatchTuneMode.MANUAL, out reason);
            return true;
        }
    }
}
