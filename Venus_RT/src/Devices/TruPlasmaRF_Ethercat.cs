/*
 * Controls an RF generator over EtherCAT by reading and writing PDO and SDO entries on board
 * v_board_id through the APS168 calls. Initialize publishes DeviceData and subscribes the on/off
 * and power operations, whose handlers forward to SetPowerOnOff and SetPower. Monitor, called
 * repeatedly from outside, refreshes on state, forward power and reflected power at most once per
 * 50 ms. It switches the output off when the chamber's RF interlock for this device fails. Power
 * values cross the bus as raw 32-bit float bit patterns via BitConverter, and the setters log
 * success or failure instead of reporting it to the caller.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using System.Diagnostics;
using Venus_Core;

namespace Venus_RT.Devices
{
    public class TruPlasmaRF_Ethercat : RfPowerBase
    {
        private readonly VenusDevice _device;
        private JetPMBase _chamber;
        /// <summary>
        /// BUS_No and Mod_ID are never assigned in this class, so both stay 0 in every call that
        /// uses them.
        /// </summary>
        private int BUS_No;  //Normally This is 0
        private int Mod_ID;
        public AITRfData DeviceData => new AITRfData()
        {
            Module = Module,
            DeviceName = Name,
            ScalePower = ScalePower,
            ForwardPower = ForwardPower,
            ReflectPower = ReflectPower,
            IsRfOn = IsPowerOn,
            PowerSetPoint = PowerSetPoint,
        };

        /// <summary>
        /// -1 until the constructor stores the board number passed in.
        /// </summary>
        private int v_board_id = -1;

        public TruPlasmaRF_Ethercat(ModuleName mod, VenusDevice device, int board_id) : base(mod.ToString(), device.ToString())
        {
            _device = device;
            v_board_id = board_id;

            // Started at construction so the first Monitor pass after 50 ms performs a read.
            _stopWatch.Start();

            // Looked up once; if no JetPMBase is registered for this module yet, _chamber stays
            // null and Monitor skips the interlock check.
            _chamber = DEVICE.GetDevice<JetPMBase>(Module);
        }

        public override bool Initialize()
        {
            base.Initialize();
            // The lambda builds a new AITRfData on every read rather than caching one.
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);

            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetPowerOnOff}", RFSetPowerOnOff);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetPower}", RFSetPower);
            return true;
        }
        private Stopwatch _stopWatch = new Stopwatch();
        public override void Monitor()
        {
            // Passes within 50 ms return without touching the bus; the restart comes after the
            // three reads, so their duration is not counted in the next interval.
            if (_stopWatch.ElapsedMilliseconds > 50)
            {
                IsPowerOn = GetPowerOnOff();
                ForwardPower = GetPower();
                ReflectPower = GetReflectPower();

                _stopWatch.Restart();

                if (IsPowerOn && _chamber != null )
                {
                    // Checked only while the readback says on; the reason from the switch-off is
                    // discarded.
                    if(!_chamber.RFInterlock(_device))
                    {
                        SetPowerOnOff(false, out var reason);
                    }
                }

            }
        }

        #region Override commands
        /// <summary>
        /// 开启/关闭射频
        /// </summary>
        /// <param name="on"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        public override bool SetPowerOnOff(bool on, out string str)
        {
            str = "";
            //Set Parameter
            int ret;
            // On and off both write PDO index 0x0, subindex 0x1; only Value differs, 0x1 for on
            // and the initial 0x0 for off.
            ushort Index = 0x0;
            ushort SubIndex = 0x1;
            uint Value = 0x0;
            string Onflag;
            if (on)
            {
                Onflag = "ON";
                Value = 0x1;
                ret = AdLinkEthercat.APS168.APS_set_field_bus_pdo(v_board_id, BUS_No, Index, SubIndex, Value);
            }
            else
            {
                Onflag = "OFF"; 
                ret = AdLinkEthercat.APS168.APS_set_field_bus_pdo(v_board_id, BUS_No, Index, SubIndex, Value);
            }
            if (ret != 0)
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{_device} Set Power {Onflag} Fail!");
            }
            else 
            {
                LOG.Write(eEvent.INFO_RF, Module, $"{_device} Set Power {Onflag} Success!");
            }
            // Returns true whether or not the write succeeded, with str empty, so the outcome is
            // visible only in the log.
            return true;
        }


        /// <summary>
        /// 获取射频开启/关闭状态
        /// </summary>
        /// <returns></returns>
        public bool GetPowerOnOff()
        {
            ushort Index = 0x0;
            ushort SubIndex = 0x1;
            uint value = 0x0;
            int ret = AdLinkEthercat.APS168.APS_get_field_bus_pdo(v_board_id, BUS_No, Index, SubIndex, ref value);
            if(ret != 0)
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{_device} Get Power ON/OFF Fail!");
            }
            else
            {
                // Only a readback of exactly 0x3 counts as on; any other value, or a failed read,
                // reports off.
                if (value == 0x3)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 设置功率
        /// </summary>
        /// <param name="val"></param>
        public override void SetPower(float val)
        {
            ushort Index = 0x2;
            ushort SubIndex = 0x4;
            uint value = 0x0;
            // Reinterprets the float bits rather than converting the number, so 100.0f is written
            // as 0x42C80000.
            value = System.BitConverter.ToUInt32(System.BitConverter.GetBytes(val), 0);
            int ret = AdLinkEthercat.APS168.APS_set_field_bus_pdo(v_board_id, BUS_No, Index, SubIndex, value);
            if(ret != 0)
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{_device} Set Power Setpoint {val} Fail!");
                return;
            }

            // PowerSetPoint changes only after a successful write.
            PowerSetPoint = val;
            LOG.Write(eEvent.INFO_RF, Module, $"{_device} Set Power Setpoint {val} Success!");
        }

        /// <summary>
        /// 获取输出功率
        /// </summary>
        /// <returns></returns>
        public float GetPower()
        {
            // The local Mod_ID (0) hides the field and fills the argument slot where other calls
            // pass BUS_No.
            int Mod_ID = 0x0;
            ushort Index = 0x6;
            ushort SubIndex = 0x4;
            uint value = 0x0;
            int ret = AdLinkEthercat.APS168.APS_get_field_bus_pdo(v_board_id, Mod_ID, Index, SubIndex, ref value);
            if(ret != 0)
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{_device} Get Power Setpoint  Fail!");
            }
            // Converts whatever value holds even after a failed read, so a failure is not
            // signalled to the caller.
            return System.BitConverter.ToSingle(System.BitConverter.GetBytes(value), 0);
        }

        /// <summary>
        /// 获取反射功率
        /// </summary>
        /// <returns></returns>
        public float GetReflectPower()
        {
            int Mod_ID = 0x0;
            ushort Index = 0xA;
            ushort SubIndex = 0x4;
            uint value = 0x0;
            int ret = AdLinkEthercat.APS168.APS_get_field_bus_pdo(v_board_id, Mod_ID, Index, SubIndex, ref value);
            if(ret == 0)
            {
                return System.BitConverter.ToSingle(System.BitConverter.GetBytes(value), 0);
            }
            // Unlike GetPower, a failed read returns -1 and writes no log entry.
            return -1;// Read Fail
        }

        /// <summary>
        /// 设置脉冲模式打开/关闭sdo
        /// </summary>
        /// <param name="on"></param>
        public override void SetPulseMode(bool on)
        {
            byte[] Value_send = new byte[32];
            ushort Index = 0x7001;
            ushort SubIndex = 0x1;
            uint ValLength = 0x1;
            uint Timeout = 10000;   //10 sec
            int Val1;
            uint ErrCode = 0;
            string Onflag;
            if (on)
            {
                Onflag = "Enable";
                Val1 = 0x1;
            }
            else
            {
                Onflag = "Disable";
                Val1 = 0x0;
            }

            // Spreads Val1 over the buffer low byte first; with ValLength 1, only Value_send[0] (1
            // to enable, 0 to disable) is part of the transfer.
            for (int i = 0; i < 8; i++)
            {
                Value_send[i] = (byte)(Val1 >> (i * 8) & 0xff);
            }

            int ret = AdLinkEthercat.APS168.APS_set_field_bus_sdo(v_board_id, BUS_No, Mod_ID, Index, SubIndex, Value_send, ValLength, Timeout, ErrCode);
            if(ret != 0)
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{_device} {Onflag} Pulsing Mode Fail!");
                return;
            }

            LOG.Write(eEvent.INFO_RF, Module, $"{_device} {Onflag} Pulsing Mode Success!");
        }

        /// <summary>
        /// 设置频率sdo
        /// </summary>
        /// <param name="nFreq">1：1kHz,3：20kHz,10：100kHz; range:1~10kHz</param>
        public override void SetPulseRateFreq(int nFreq)
        {
            // Only negatives are rejected, and silently; 0 and values outside the documented range
            // are still sent.
            if (nFreq < 0)
                return;

            float Val1 = System.Convert.ToSingle(nFreq);
            byte[] Value_send = new byte[32];
            ushort Index = 0x7008;
            ushort SubIndex = 0x1;
            uint ValLength = sizeof(float);
            uint Timeout = 10000;   //10 sec
            uint ErrCode = 0;
            // GetBytes returns a new 4-byte array that replaces the 32-byte buffer. ValLength
            // matches its size.
            Value_send = System.BitConverter.GetBytes(Val1);
            int ret = AdLinkEthercat.APS168.APS_set_field_bus_sdo(v_board_id, BUS_No, Mod_ID, Index, SubIndex, Value_send, ValLength, Timeout, ErrCode);
            if(ret != 0)
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{_device} Set Pulse Rate Freq{nFreq} Fail!");
                return;
            }

            LOG.Write(eEvent.INFO_RF, Module, $"{_device} Set Pulse Rate Freq{nFreq} Success!");
        }

        /// <summary>
        /// 设置占空比sdo
        /// </summary>
        /// <param name="percentage">Range: 10~90 %</param>
        public override void SetPulseDutyCycle(int percentage)
        {
            // Rejects values outside 10 to 90 inclusive without logging; 10 and 90 themselves are
            // sent.
            if (percentage < 10 || percentage > 90)
                return;

            float Val1 = System.Convert.ToSingle(percentage);
            byte[] buffer = new byte[32];
            ushort Index = 0x7008;
            ushort SubIndex = 0x2;
            uint ValLength = sizeof(float);
            uint Timeout = 10000;   //10 sec
            uint ErrCode = 0;
            // The 32-byte buffer is replaced by the 4-byte float encoding, so 50 is sent as the
            // bits of 50.0f.
            buffer = System.BitConverter.GetBytes(Val1);
            int ret = AdLinkEthercat.APS168.APS_set_field_bus_sdo(v_board_id, BUS_No, Mod_ID, Index, SubIndex, buffer, ValLength, Timeout, ErrCode);
            if(ret != 0)
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{_device} Set Pulse Duty Cycle {percentage} Fail!");
                return;
            }

            LOG.Write(eEvent.INFO_RF, Module, $"{_device} Set Pulse Duty Cycle {percentage} Success!");
        }
        #endregion

        /// <summary>
        /// 开启/关闭射频
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="time"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        private bool RFSetPowerOnOff(out string reason, int time, object[] param)
        {
            // Convert.ToBoolean accepts a bool or a "true"/"false" string; the handler returns
            // true even if the write fails, and reason comes back empty.
            SetPowerOnOff(System.Convert.ToBoolean(param[0]), out reason);
            return true;
        }

        /// <summary>
        /// 设置射频功率
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="time"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        private bool RFSetPower(out string reason, int time, object[] param)
        {
            reason = "";
            // Convert.ToUInt16 rounds a numeric argument, so 150.6 becomes 151, and throws
            // OverflowException for negatives or values above 65535; the whole number then reaches
            // SetPower as a float.
            int v = System.Convert.ToUInt16(param[0]);
            SetPower(v);
            return true;
        }
    }
}
