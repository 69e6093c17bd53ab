/*
 * Drives a turbo pump over a 9600-baud, 8-data-bit, no-parity, one-stop-bit serial line by writing
 * binary frames straight to the port instead of queuing them. Every frame is the same six-byte
 * prefix, one action byte and a trailing check byte from ReturnLRCByte. Initialize must run first:
 * it opens the port, hooks the receive and error handlers, then sends the reset frame and restarts
 * the stopwatch.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Devices
{
    class EdwardsTurboPump : PumpBase
    {
        private readonly AsyncSerialPort _serial;
        private Stopwatch _stopWatch;

        public override bool IsRunning { get; set; } = false;

        public override bool AtSpeed { get; set; } = false;

        public EdwardsTurboPump(ModuleName mod)
        {
            _stopWatch = new Stopwatch();
            Name = VenusDevice.TURBOPUMP.ToString();
            Module = mod.ToString();

            string port = SC.GetStringValue($"{mod}.TurboPump.Port");
            _serial = new AsyncSerialPort(port, 9600, 8, Parity.None, StopBits.One, "\r");
        }

        public override bool Initialize()
        {
            // If the port does not open, the method returns false before any handler is attached
            // or any reset frame is sent.
            if (!_serial.Open())
            {
                string msg = "Edwards Turbo Pump 串口无法打开";
                LOG.Write(eEvent.ERR_PUMP, Module, msg);
                return false;
            }

            _serial.OnBinaryDataChanged += SerialPortDataReceived;
            _serial.OnErrorHappened += OnErrorOccurred;
            Reset();
            _stopWatch.Restart();
            return true;
        }

        /// <summary>
        /// 接收到串口消息后的处理
        /// </summary>
        private void SerialPortDataReceived(byte[] receiveMessage)
        {
            
        }
        
        private void OnErrorOccurred(string obj)
        {
            
        }

        public override void Monitor()
        {
        }

        public override void SetPumpOnOff(bool on)
        {
            List<byte> baseBytes = new List<byte>() { 0x02, 0x30, 0x30, 0x31, 0x3F, 0x5B };
            if (on)
            {
                baseBytes.Add(0x01);
            }
            else
            {
                baseBytes.Add(0x02);
            }
            // The check byte covers all seven bytes already in the list, so it has to be appended
            // last; the finished frame is eight bytes.
            baseBytes.Add(ReturnLRCByte(baseBytes));
            _serial.Write(baseBytes.ToArray());
        }

        public override void Reset()
        {
            List<byte> baseBytes = new List<byte>() { 0x02, 0x30, 0x30, 0x31, 0x3F, 0x5B };
            // Action byte 0x03 is the only difference from the on and off frames in SetPumpOnOff,
            // which use 0x01 and 0x02.
            baseBytes.Add(0x03);
            baseBytes.Add(ReturnLRCByte(baseBytes));
            _serial.Write(baseBytes.ToArray());
        }

        private byte[] receiveSearchMotorTemperature()
        {
            List<byte> baseBytes = new List<byte>();
            return baseBytes.ToArray();
        }

        /// <summary>
        /// Folds every byte into an XOR that starts at 0xFF rather than zero. For example, bytes
        /// 0x01 and 0x02 give 0xFF^0x01 = 0xFE, then 0xFE^0x02 = 0xFC. An empty list returns 0xFF.
        /// </summary>
        private byte ReturnLRCByte(List<byte> baseBytes)
        {
            byte xorValue = 0xff;
            foreach (var item in baseBytes)
            {
                xorValue = (byte)(xorValue ^ item);
            }
            return xorValue;
        }

    }
}
