/*
 * Drives an RF match over an EtherCAT field bus through the APS168 calls. Mode and the manual
 * C1/C2 positions are written as SDOs. Positions are read back as PDOs, and the mode is read back
 * as an SDO. Initialize publishes C1, C2 and WorkMode as data items and routes the MatchPosition
 * and MatchMode operations to the Cmd handlers. Monitor refreshes those three values at most once
 * per 500 ms. A position command first forces Manual mode, then writes C1 and then C2. Bus
 * failures are logged, not thrown.
 */
using System;
using System.Diagnostics;
using System.Text;
 
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;

using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Utilities;

using Venus_Core;

using static Venus_RT.Devices.AdLinkEthercat.APS168;

namespace Venus_RT.Devices
{
    public class LzMatch_Ethercat : RfMatchBase
    {
        private int BUS_No;
        private readonly VenusDevice _device;
        /// <summary>
        /// Board number passed to every SDO and PDO call; it is -1 until the constructor stores
        /// board_id.
        /// </summary>
        int v_board_id = -1;
        /// <summary>
        /// Module ID for the SDO calls; the PDO reads pass slave address 0 instead.
        /// </summary>
        int Mod_ID = 1;
        /// <summary>
        /// Started in the constructor, so the first Monitor refresh comes once 500 ms have passed
        /// after construction; Restart then spaces out later refreshes.
        /// </summary>
        private Stopwatch _stopWatch = new Stopwatch();

        private string WorkMode { get; set; } = "";

        public LzMatch_Ethercat(ModuleName mod, VenusDevice venusDevice, int board_id) : base(mod.ToString(), venusDevice.ToString())
        {
            _device = venusDevice;
            v_board_id = board_id;
            _stopWatch.Start();
        }

        public override bool Initialize()
        {
            base.Initialize();

            // The lambdas return the fields' current values, so readers see whatever Monitor last
            // stored. That includes -1 after a failed position read and an empty string for an
            // unknown mode.
            DATA.Subscribe($"{this.Module}.{this.Name}.C1", () => TunePosition1);
            DATA.Subscribe($"{this.Module}.{this.Name}.C2", () => TunePosition2);
            DATA.Subscribe($"{this.Module}.{this.Name}.WorkMode", () => this.WorkMode);

            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.MatchPosition}", this.SetMatchPositionCmd);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.MatchMode}", this.SetMatchModeCmd);

            return true;
        }


        public override void Monitor()
        {
            // Each refresh makes three bus transactions; this throttle keeps them to one batch per
            // 500 ms however often Monitor is called.
            if (_stopWatch.ElapsedMilliseconds > 500)
            {
                TunePosition1 = this.GetPositionC1();
                TunePosition2 = this.GetPositionC2();
                WorkMode = this.GetWorkMode();

                _stopWatch.Restart();
            }
        }

        public override void SetMatchPosition(float c1, float c2, out string reason)
        {
            // Whatever the base call puts in reason is overwritten with an empty string after the
            // device writes, so bus failures show only in the log.
            base.SetMatchPosition(c1, c2, out reason);
            executeMatchPostion( c1,  c2);
            reason = "";
        }

        void executeMatchPostion(float c1, float c2)
        {            
            // Mode goes to Manual before the positions, since subindexes 0x03 and 0x02 are the
            // manual set values. If the mode write fails, it is logged and the positions are still
            // written.
            SetWorkMode(EnumRfMatchTuneMode.Manual);
            SetPosition(c1, c2);
        }

        private void SetPosition(float c1val, float c2val)
        {
            SetPositionC1( c1val);

            SetPositionC2(c2val);            
        }
                

        private void SetPositionC1(float c1val)
        {
            // This array is replaced by the 4-byte array from BitConverter.
            Byte[] SDO_data = new Byte[32];
            UInt16 SDO_Index = 0x8000;   //Recipe Index
            UInt16 SDO_subIndex = 0x03;  //Manual Set C1
            UInt32 Length = 4;   //4bytes
            UInt32 Timeout = 10000;
            UInt32 Option = 0;

            // GetBytes gives the 4 bytes of the float in machine byte order, matching Length 4;
            // e.g. 5.0f goes out as the bits 0x40A00000.
            SDO_data = BitConverter.GetBytes(c1val);
            // A nonzero return from the SDO write means failure; the call is given the timeout
            // value 10000.
            if (APS_set_field_bus_sdo(v_board_id, BUS_No, Mod_ID, SDO_Index, SDO_subIndex, SDO_data, Length, Timeout, Option) != 0)
            {
                LOG.Write(eEvent.ERR_DI, Module, string.Format("{0} Set C1 {1} Fail!", _device, c1val));
            }
            else
            {
                LOG.Write(eEvent.ERR_ACTION_FAIL, Module, string.Format("{0} Set C1 {1} Success!", _device, c1val));
            }
        }

        /// <summary>
        /// Same SDO write as SetPositionC1, but with subindex 0x02 instead of 0x03.
        /// </summary>
        private void SetPositionC2(float c1va2)
        {
            Byte[] SDO_data = new Byte[32];
            UInt16 SDO_Index = 0x8000;   //Recipe Index
            UInt16 SDO_subIndex = 0x02;  //Manual Set C2
            UInt32 Length = 4;   //4bytes
            UInt32 Timeout = 10000;
            UInt32 Option = 0;

            SDO_data = BitConverter.GetBytes(c1va2);
            if (APS_set_field_bus_sdo(v_board_id, BUS_No, Mod_ID, SDO_Index, SDO_subIndex, SDO_data, Length, Timeout, Option) != 0)
            {
                LOG.Write(eEvent.ERR_DI, Module, string.Format("{0} Set C2 {1} Fail!", _device, c1va2));
            }
            else
            {
                LOG.Write(eEvent.ERR_ACTION_FAIL, Module, string.Format("{0} Set C2 {1} Success!", _device, c1va2));
            }
        }


        private float GetPositionC1()
        {
            int Slave_addr = 0x00;
            UInt16 PDO_Index = 22;    //State4 : C1Position[mm]
            UInt16 Length = 4;
            UInt32 Pdo_Data = 0;

            // Reads a raw 32-bit word from slave 0 at PDO index 22. On failure it returns -1,
            // which becomes the published C1 value until the next refresh.
            if (APS_get_field_bus_pdo(v_board_id, Slave_addr, PDO_Index, Length, ref Pdo_Data) != 0)
            {
                LOG.Write(eEvent.ERR_LOG_MESSAGE_BOX_TRIGGER_THEN_CONTINUE, Module, string.Format("{0} Get C1 Value Fail", _device));

                return -1;
            }
            else
            {
                // Reinterprets the word's bits as a float rather than converting its value.
                // GetBytes and ToSingle use the same byte order, so 0x40A00000 yields 5.0f.
                return BitConverter.ToSingle(BitConverter.GetBytes(Pdo_Data), 0);
            }
        }

        /// <summary>
        /// Same read as GetPositionC1, from PDO index 18.
        /// </summary>
        private float GetPositionC2()
        {
            int Slave_addr = 0x00;
            UInt16 PDO_Index = 18;    //State6 : C2Position[mm]
            UInt16 Length = 4;
            UInt32 Pdo_Data = 0;

            if (APS_get_field_bus_pdo(v_board_id, Slave_addr, PDO_Index, Length, ref Pdo_Data) != 0)
            {
                LOG.Write(eEvent.ERR_LOG_MESSAGE_BOX_TRIGGER_THEN_CONTINUE, Module, string.Format("{0} Get C2 Value Fail", _device));

                return -1;
            }
            else
            {
                 return BitConverter.ToSingle(BitConverter.GetBytes(Pdo_Data), 0);
            }
        }

        /// <summary>
        /// Auto/Manual mode
        /// </summary>
        /// <param name="enumRfMatchTuneMode"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        public override bool SetMatchMode(EnumRfMatchTuneMode enumRfMatchTuneMode, out string reason)
        {
            // Always returns true; a failed mode write only shows in the log.
            reason = string.Empty;
            SetWorkMode(enumRfMatchTuneMode);
            return true;
        }

        private void SetWorkMode(EnumRfMatchTuneMode mode)
        {
            Byte[] SDO_data = new Byte[32];
            UInt16 SDO_Index = 0x8000;   //Recipe Index
            UInt16 SDO_subIndex = 0x01;  //Mode Manual=1, Auto=0
            UInt32 Length = 1;   //1byte
            UInt32 Timeout = 10000;
            UInt32 Option = 0;

            int ivalue;
            // Any mode other than Auto, not only Manual, is written as 1.
            if (mode == EnumRfMatchTuneMode.Auto)
            {
                ivalue = 0;
            }
            else
            {
                ivalue = 1;
            }

            // Spreads ivalue into the buffer low byte first. Since Length is 1, only SDO_data[0]
            // is sent, and it holds 0 for Auto or 1 for Manual.
            for (int i = 0; i < 8; i++)
            {
                SDO_data[i] = (byte)((ivalue >> (8 * i)) & 0xFF);
            }

            if (APS_set_field_bus_sdo(v_board_id, BUS_No, Mod_ID, SDO_Index, SDO_subIndex, SDO_data, Length, Timeout, Option) != 0)
            {
                LOG.Write(eEvent.ERR_LOG_MESSAGE_BOX_TRIGGER_THEN_CONTINUE, Module, string.Format("{0} set work mode {1} Fail!", _device, mode));
            }
        }

        private string GetWorkMode()
        {
            Byte[] SDO_data = new Byte[32];
            UInt16 SDO_Index = 0x8000;   //Recipe Index
            UInt16 SDO_subIndex = 0x01;  //Mode Manual=1, Auto=0
            UInt32 Length = 1;   //1byte
            UInt32 Length_Get = 0;
            UInt32 Timeout = 10000;
            UInt32 Option = 0;


            // Reads one byte of subindex 0x01; Length_Get receives the returned count and is not
            // checked.
            if (APS_get_field_bus_sdo(v_board_id, BUS_No, Mod_ID, SDO_Index, SDO_subIndex, SDO_data, Length, ref Length_Get, Timeout, Option) != 0)
            {
                LOG.Write(eEvent.ERR_LOG_MESSAGE_BOX_TRIGGER_THEN_CONTINUE, Module, string.Format("{0} Get Work Mode Fail", _device));
            }
            else
            {
                if (SDO_data[0] == 0)
                {
                    return "Auto";
                }
                else if (SDO_data[0] == 1)
                {
                    return "Manual";
                }
            }
            // Reached on a failed read or on any byte other than 0 or 1, so WorkMode then
            // publishes an empty string.
            return "";
        }

        private bool SetMatchPositionCmd(out string reason, int time, object[] param)
        {
            // Converts param[0] and param[1] through double to float. A missing element or a
            // non-numeric string throws instead of returning false.
            SetMatchPosition((float)Convert.ToDouble(param[0]), (float)Convert.ToDouble(param[1]), out reason);
            return true;
        }

        private bool SetMatchModeCmd(out string reason, int time, object[] param)
        {
            // Only the exact, case-sensitive string "Auto" selects Auto; anything else selects
            // Manual. A non-string param[0] throws InvalidCastException.
            SetMatchMode((string)param[0] == "Auto" ? EnumRfMatchTuneMode.Auto : EnumRfMatchTuneMode.Manual, out reason);
            return true;
        }
    }
}
