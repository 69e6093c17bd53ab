/*
 * Drives an RF matching unit over an EtherCAT field bus through the APS168 library. Capacitor
 * positions and tune mode are written as SDO entries under index 0x8000, positions are read from
 * process data, and mode is read back by SDO. Initialize publishes C1, C2 and WorkMode to the data
 * center and registers the MatchTune and SetMode operations, whose handlers convert their object
 * parameters and forward to SetMatchPosition and SetMatchMode. Monitor refreshes the three cached
 * values, and setting a position first forces Manual mode, then writes C1 and then C2.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using System.Text;
using Venus_Core;
using System;
using System.Threading;

namespace Venus_RT.Devices
{
    public class Lz400KMatch_Ethercat:RfMatchBase
    {
        readonly VenusDevice _device;
        /// <summary>
        /// Board handle passed to every APS168 call; it is -1 until the constructor stores the
        /// given id.
        /// </summary>
        int v_board_id = -1;
        int Mod_ID = 1;
        /// <summary>
        /// BUS_No is never assigned in this class, so every SDO call uses bus 0 together with
        /// module 1.
        /// </summary>
        int BUS_No;


        /// <summary>
        /// Holds "Auto" or "Manual", or "" when the last read failed or returned any other byte.
        /// </summary>
        private string WorkMode { get; set; } = "";
        /// <summary>
        /// Started in the constructor, so the first Monitor call made after 500 ms does a full
        /// poll.
        /// </summary>
        private System.Diagnostics.Stopwatch _stopWatch = new System.Diagnostics.Stopwatch();

        public Lz400KMatch_Ethercat(ModuleName mod, VenusDevice venusDevice, int board_id) : base(mod.ToString(), venusDevice.ToString())
        {
            _device = venusDevice;
            v_board_id = board_id;
            _stopWatch.Start();
        }

        public override bool Initialize()
        {
            base.Initialize();
            // These getters return the cached values, so subscribers see data up to one Monitor
            // period old.
            DATA.Subscribe($"{Module}.{Name}.C1", () => { return TunePosition1; });
            DATA.Subscribe($"{Module}.{Name}.C2", () => { return TunePosition2; });
            DATA.Subscribe($"{Module}.{Name}.WorkMode", () => { return WorkMode; });

            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.MatchTune}", SetMatchPosition);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMode}", SetMode);
            return true;
        }

        public override void Monitor()
        {
            // Throttles bus traffic: every call within 500 ms of the last poll does nothing.
            if (_stopWatch.ElapsedMilliseconds > 500)
            {
                TunePosition1 = GetPositionC1();
                TunePosition2 = GetPositionC2();
                WorkMode = GetWorkMode();

                _stopWatch.Restart();
            }
        }

        public override void SetMatchPosition(float c1, float c2, out string reason)
        {
            // The reason from the base call is overwritten with "" afterwards, and write failures
            // are only logged, so callers always see an empty reason.
            base.SetMatchPosition(c1, c2, out reason);
            executeMatchPostion(c1, c2);
            reason = "";
        }

        private void executeMatchPostion(float c1, float c2)
        {
            // Manual mode is written before the positions, but a failed mode write does not stop
            // the position writes.
            SetWorkMode(Torrozo.Core.Common.DeviceData.EnumRfMatchTuneMode.Manual);
            SetPosition(c1, c2);
        }

        void SetPosition(float c1val, float c2val)
        {
            // C1 goes to subindex 3 and C2 to subindex 2 of index 0x8000.
            SetPositionC1(c1val);
            SetPositionC2(c2val);
        }

        private void SetPositionC1(float c1val)
        {
            byte[] buff = new byte[32];
            UInt16 index = 0x8000;
            UInt16 subIndex = 3;
            UInt32 buffSize = sizeof(float);
            UInt32 timeout = 10000;
            UInt32 option = 0;
            // The 32-byte array is replaced by the 4 raw bytes of the float, in host byte order,
            // which matches buffSize; for example, 1.0f becomes 00 00 80 3F on a little-endian
            // host.
            buff = BitConverter.GetBytes(c1val);
            // A nonzero return means the write failed; the value is not retried.
            if (AdLinkEthercat.APS168.APS_set_field_bus_sdo(v_board_id, BUS_No, Mod_ID, index, subIndex, buff, buffSize, timeout, option) != 0)
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{_device} Set C1 {c1val} Fail!");
            }
            else
            {
                LOG.Write(eEvent.INFO_RF, Module, $"{_device} Set C1 {c1val} Success!");
            }
        }

        private void SetPositionC2(float c1va2)
        {
            byte[] buff = new byte[32];
            UInt16 index = 0x8000;
            UInt16 subIndex = 2;
            UInt32 buffSize = sizeof(float);
            UInt32 timeout = 10000;
            UInt32 option = 0;
            buff = BitConverter.GetBytes(c1va2);
            if (AdLinkEthercat.APS168.APS_set_field_bus_sdo(v_board_id, BUS_No, Mod_ID, index, subIndex, buff, buffSize, timeout, option) != 0)
            {
                LOG.Write(eEvent.ERR_RF, Module, $"{_device} Set C2 {c1va2} Fail!");
            }
            else
            {
                LOG.Write(eEvent.INFO_RF, Module, $"{_device} Set C2 {c1va2} Success!");
            }
        }
        private float GetPositionC1()
        {
            int slave_id = 0;
            // Reads 4 units from slave 0 at offset 22. The raw integer's bits are reinterpreted as
            // a float, not converted numerically, so 0x3F800000 yields 1.0f.
            UInt16 start_bit = 22;
            UInt16 bits_length = 4;
            UInt32 data_value = 0;
            float c1Value;

            if (AdLinkEthercat.APS168.APS_get_field_bus_pdo(v_board_id, slave_id, start_bit, bits_length,
                    ref data_value) != 0)
            {
                // On failure, -1 is returned and Monitor publishes it as the C1 position.
                c1Value = -1;

                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, $"{_device} Get C1 Value Fail");
            }
            else
            {
                c1Value = BitConverter.ToSingle(BitConverter.GetBytes(data_value), 0);
            }

            return c1Value;
        }

        private float GetPositionC2()
        {
            int slave_id = 0;
            // C2 is read the same way as C1, but at offset 18.
            UInt16 start_bit = 18;
            UInt16 bits_length = 4;
            UInt32 data_value = 0;
            float c2Value;

            if (AdLinkEthercat.APS168.APS_get_field_bus_pdo(v_board_id, slave_id, start_bit, bits_length,
                    ref data_value) != 0)
            {
                c2Value = -1;

                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, $"{_device} Get C2 Value Fail");
            }
            else
            {
                c2Value = BitConverter.ToSingle(BitConverter.GetBytes(data_value), 0);
            }

            return c2Value;
        }

        public override bool SetMatchMode(Torrozo.Core.Common.DeviceData.EnumRfMatchTuneMode enumRfMatchTuneMode, out string reason)
        {
            reason = string.Empty;
            SetWorkMode(enumRfMatchTuneMode);
            return true;
        }

        void SetWorkMode(Torrozo.Core.Common.DeviceData.EnumRfMatchTuneMode mode)
        {
            byte[] buff = new byte[32];
            UInt16 index = 0x8000;
            UInt16 subIndex = 1;
            UInt32 buffSize = 1;
            UInt32 timeout = 10000;
           
            UInt32 option = 0;
            int val;
            // Auto is encoded as 0, and every other mode as 1.
            if (mode == Torrozo.Core.Common.DeviceData.EnumRfMatchTuneMode.Auto)
            {
                val = 0;
            }
            else
            {
                val = 1;
            }
            // buffSize is 1, so only buff[0] is sent, and it carries 0 or 1.
            for (int i = 0; i < 8; i++)
            {
                buff[i] = (byte)((val >> (i * 8)) & 0xff);
            }

            if (AdLinkEthercat.APS168.APS_set_field_bus_sdo(v_board_id, BUS_No, Mod_ID, index, subIndex, buff, buffSize, timeout, option) != 0)
            {
                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, $"{_device} set work mode {mode} Fail!");
            }

        }

        string GetWorkMode()
        {
            byte[] buff = new byte[32];

            UInt16 index = 0x8000;
            UInt16 subIndex = 1;
            UInt32 buffSize = 1;
            UInt32 timeout = 10000;
            uint ACTUALBSIZE = 0;
            UInt32 option = 0;

            if (AdLinkEthercat.APS168.APS_get_field_bus_sdo(v_board_id, BUS_No, Mod_ID, index, subIndex, buff, buffSize,
                    ref ACTUALBSIZE, timeout, option) != 0)
            {
                LOG.Write(eEvent.ERR_DEVICE_INFO, Module, $"{_device} Get Work Mode Fail");
            }
            else
            {
                // The reply byte is decoded with the same mapping used for writing: 0 is Auto and
                // 1 is Manual.
                if (buff[0] == 0)
                {
                    return "Auto";
                }
                if (buff[0] == 1)
                {
                    return "Manual";
                }
            }
            return "";
        }

        bool SetMatchPosition(out string reason, int time, object[] param)
        {
            SetMatchPosition((float)Convert.ToDouble(param[0]), (float)Convert.ToDouble(param[1]), out reason);
            return true;
        }

        bool SetMode(out string reason, int time, object[] param)
        {
            // Only the exact string "Auto" selects Auto; any other value, including null, selects
            // Manual.
            SetMatchMode((string)param[0] == "Auto" ? Torrozo.Core.Common.DeviceData.EnumRfMatchTuneMode.Auto : Torrozo.Core.Common.DeviceData.EnumRfMatchTuneMode.Manual, out reason);
            return true;
        }
    }
}
