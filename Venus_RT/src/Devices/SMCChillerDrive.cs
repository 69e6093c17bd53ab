/*
 * Shares one serial port among several SMC chillers told apart by their Modbus address. AddAddress
 * registers each address and creates its latest-data slot and its queue of outstanding queries.
 * SendCmd frames commands and hands them to a background writer that sends one frame every 500 ms.
 * Replies are checked, matched to a registered address, decoded into a new ChillerData and stored;
 * QueryData returns that latest snapshot for an address.
 */
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading.Tasks;
using Venus_Core;

namespace Venus_RT.Devices
{
    public class SMCChillerDrive
    {
        public SMCChillerState StatusSMC { get; set; }

        /// <summary>
        /// Maps each address to the type text given to AddAddress.
        /// </summary>
        private Dictionary<string, string> _address2Module;
        /// <summary>
        /// Latest decoded data per address. Each reply replaces the object, so a caller holding an
        /// earlier one keeps its old values.
        /// </summary>
        private Dictionary<string, ChillerData> _addressQuery;
        /// <summary>
        /// Per-address queue of outstanding queries; a reply dequeues one entry.
        /// </summary>
        private Dictionary<string, Queue<string>> _addressCmdQueue;

        private readonly AsyncSerialPort _serial;
        private readonly string _PortNum = "COM92";
        private BlockingCollection<string> blockingCollection = new BlockingCollection<string>();

        private ModuleName Module;

        public string PortName
        {
            get { return _PortNum; }
        }

        /// <summary>
        /// Opens the port and starts the writer task immediately. Replies are accepted only for
        /// addresses added through AddAddress afterwards.
        /// </summary>
        public SMCChillerDrive(string Port)
        {
            _PortNum = Port;
            StatusSMC = SMCChillerState.Unknown;
            // If the open fails the state stays Disconnected and the events are still hooked.
            _serial = new AsyncSerialPort(_PortNum, 9600, 7, Parity.Even, StopBits.One, "\r\n", true);

            if (!_serial.Open())
            {
                StatusSMC = SMCChillerState.Disconnected;
                LOG.Write(eEvent.ERR_BASECHAMBER, ModuleName.System, "SMC Chiller串口:" + _PortNum + "无法打开");
            }
            else
            {
                StatusSMC = SMCChillerState.Connected;
            }
            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;
            _address2Module = new Dictionary<string, string>();
            _addressQuery = new Dictionary<string, ChillerData>();
            _addressCmdQueue = new Dictionary<string, Queue<string>>();
            Task.Run(() =>
            {
                foreach (var item in blockingCollection.GetConsumingEnumerable())
                {
                    _serial?.Write(item);
                    // Frames are written at least 500 ms apart, which also paces the queries for
                    // all addresses on this port.
                    System.Threading.Thread.Sleep(500);
                }
            });

        }

        /// <summary>
        /// Uses the same frame layout and register decoding as the single-chiller class, but stores
        /// the results per address in a fresh ChillerData. Simulator mode ignores all input, so
        /// every slot keeps its defaults.
        /// </summary>
        private void OnPortDataChanged(string obj)
        {
            try
            {
                if (SC.GetValue<bool>("System.IsSimulatorMode"))
                {
                    return;
                }
                if (string.IsNullOrEmpty(obj))
                {
                    LOG.Write(eEvent.ERR_BASECHAMBER, ModuleName.System, $"[{_PortNum}] smc chiller message IsNullOrEmpty");
                    return;
                }
                string[] strData = obj.Split(new char[] { '\r', '\n' });
                string strInstruction = strData[0];
                //check LRC
                byte lrc = ModbusUtility.CalculateLrc(ModbusUtility.HexToBytes(strInstruction.Substring(1, strInstruction.Length - 3)));
                if (lrc.ToString("X2") != strInstruction.Substring(strInstruction.Length - 2))
                {
                    LOG.Write(eEvent.ERR_BASECHAMBER, Module, $"[{_PortNum}] smc chiller message LRC check error");
                    return;
                }
                // Characters 1-2 hold the address. Replies from an address not registered through
                // AddAddress are logged and dropped.
                string address = strInstruction.Substring(1, 2);

                if (_address2Module.ContainsKey(address) && _addressQuery.ContainsKey(address))
                {
                    ModuleName module = ModuleHelper.Converter(_address2Module[address].Split('.')[0]);
                }
                else
                {
                    LOG.Write(eEvent.ERR_BASECHAMBER, ModuleName.System, $"[{_PortNum}]:address => {address} not in Dictionary");
                    return;
                }

                // A reply with any function code other than 03, such as the answer to a Set frame,
                // returns here without touching the address queue.
                string strRSB = strInstruction.Substring(3, 2);
                if (strRSB != "03" || strInstruction.Substring(5, 2) != "16")
                {
                    return;
                }
                // Because decoding goes into a new object, a reply that throws partway through
                // leaves the stored data for the address unchanged.
                ChillerData tempData = new ChillerData();
                //有效指令 共11个数据 每个数据4字节
                for (int i = 0; i < 11; i++)
                {
                    string strData1 = strInstruction.Substring(4 * i + 7, 4);
                    int iData1 = 0;
                    for (int j = 3; j > -1; j--)
                    {
                        iData1 += Convert.ToInt32(strData1.Substring(j, 1), 16) * (int)Math.Pow(16, 3 - j);
                    }
                    switch (i)
                    {
                        case 0:
                            if (iData1 > 32767)
                            {
                                iData1 = iData1 - 65536;
                            }
                            tempData.ControlTcFeedback = iData1 / 10.0f;
                            break;
                        case 4:
                            for (int k = 0; k < 16; k++)
                            {
                                tempData.Statusflag[k] = Convert.ToBoolean((int)Math.Pow(2, k) & iData1);
                            }
                            break;
                        case 5:
                            for (int k = 0; k < 16; k++)
                            {
                                tempData.Alarmflag[k] = Convert.ToBoolean((int)Math.Pow(2, k) & iData1);
                            }
                            break;
                        case 6:
                            for (int k = 16; k < 32; k++)
                            {
                                tempData.Alarmflag[k] = Convert.ToBoolean((int)Math.Pow(2, k - 16) & iData1);
                            }
                            break;
                        case 7:
                            for (int k = 32; k < 48; k++)
                            {
                                tempData.Alarmflag[k] = Convert.ToBoolean((int)Math.Pow(2, k - 32) & iData1);
                            }
                            break;
                        case 9:
                            for (int k = 16; k < 32; k++)
                            {
                                tempData.Statusflag[k] = Convert.ToBoolean((int)Math.Pow(2, k - 16) & iData1);
                            }
                            break;
                        default:
                            break;
                    }
                }
                // The dequeue comes before the store, so a valid reply arriving when no query is
                // outstanding throws, is logged, and its data is discarded.
                _addressCmdQueue[address].Dequeue();
                _addressQuery[address] = tempData;
            }
            catch (Exception e)
            {
                LOG.Write(eEvent.ERR_BASECHAMBER, ModuleName.System, $"[{_PortNum}] smc chiller error: [" + e.Message + "]");
            }
        }

        /// <summary>
        /// The state covers the whole port, not a single address.
        /// </summary>
        private void OnErrorOccurred(string obj)
        {
            StatusSMC = SMCChillerState.ERROR;
            LOG.Write(eEvent.ERR_BASECHAMBER, ModuleName.System, $"[{_PortNum}] smc chiller error: [" + obj + "]");
        }

        /// <summary>
        /// Set frames go out at once. A Query is written when nothing else is outstanding for its
        /// address; one still pending at the next Query is taken as lost, dropped, and the new one
        /// is written. The first two characters of str must be a registered address, otherwise the
        /// lookup throws.
        /// </summary>
        public void SendCmd(ChillerMsgType type, string str)
        {
            if (type == ChillerMsgType.Set)
            {
                // Set frames are not tracked in the address queue, and their address is not
                // checked.
                blockingCollection.Add(":" + str + ModbusUtility.CalculateLrc(ModbusUtility.HexToBytes(str)).ToString("X2") + "\r\n");
            }
            else if (type == ChillerMsgType.Query)
            {
                // After this block the queue holds at most one query, so Peek returns the query
                // just added. For example, if '01030000000B' is sent twice without an answer, the
                // first entry is dropped and the second is written.
                _addressCmdQueue[str.Substring(0, 2)].Enqueue(str);

                if (_addressCmdQueue[str.Substring(0, 2)].Count > 1)
                {
                    _addressCmdQueue[str.Substring(0, 2)].Dequeue();
                }
                blockingCollection.Add(":" + _addressCmdQueue[str.Substring(0, 2)].Peek() + ModbusUtility.CalculateLrc(ModbusUtility.HexToBytes(str)).ToString("X2") + "\r\n");
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate address, and the adds run in order, so a duplicate
        /// is rejected by the first dictionary before the other two change.
        /// </summary>
        public void AddAddress(string address, string chillertype)
        {
            _address2Module.Add(address, chillertype);
            _addressQuery.Add(address, new ChillerData());
            _addressCmdQueue.Add(address, new Queue<string>());
        }

        /// <summary>
        /// Logs and returns null for an unregistered address. Otherwise returns the latest
        /// snapshot, which holds default values until the first valid reply.
        /// </summary>
        public ChillerData QueryData(string address)
        {
            if (_addressQuery.ContainsKey(address))
            {
                return _addressQuery[address];
            }
            else
            {
                LOG.Write(eEvent.ERR_BASECHAMBER, ModuleName.System, $"[{_PortNum}] => address:" + address + " not exist");
                return null;
            }
        }

        public void Terminate()
        {
            _serial?.Close();
        }
    }

    /// <summary>
    /// Decoded data from one chiller reply: the feedback in degrees, 32 status bits and 48 alarm
    /// bits, all false and zero until filled.
    /// </summary>
    public class ChillerData
    {
        public bool[] Statusflag { get; set; }
        public bool[] Alarmflag { get; set; }
        public float ControlTcFeedback { get; set; }

        public ChillerData()
        {
            Statusflag = new bool[32];
            Alarmflag = new bool[48];
            ControlTcFeedback = 0.0f;
        }
    }
}
