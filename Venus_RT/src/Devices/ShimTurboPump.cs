/*
 * Drives a turbo pump over a 9600-baud serial line with text commands ended by a carriage return.
 * The base class polling list holds two fixed queries, and SendCmd adds one-off commands to
 * SetPointCommandQueue. TurboPump_SendDataChangedEvent writes whatever string it is handed.
 * Replies update Speed and IsRunning in OnPortDataChanged, and Monitor derives AtSpeed from how
 * recently an NN reply arrived.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Devices
{
    class ShimTurboPump : PumpBase
    {
        readonly AsyncSerialPort _serial;
        Stopwatch _stopWatch;

        public override bool IsRunning { get; set; } = false;

        public override bool AtSpeed { get; set; } = false;

        public ShimTurboPump(ModuleName mod)
        {
            _stopWatch = new Stopwatch();
            Name = VenusDevice.TURBOPUMP.ToString();
            Module = mod.ToString();
            var port = SC.GetStringValue($"{mod}.TurboPump.Port");
            _serial = new AsyncSerialPort(port, 9600, 8, Parity.None, StopBits.One, "\r", true);

            SerachCommandList = new List<string>() { "MJ01PR03FD", "MJ01CS8E" };

            sendDataChangedEvent += TurboPump_SendDataChangedEvent;
            baseStopwatch.Start();
            baseTimer.Enabled = true;
            
        }

        private void TurboPump_SendDataChangedEvent(string obj)
        {
            try
            {
                // A carriage return is appended to every string; strings queued by SendCmd already
                // end in one, so they go out with two.
                string sendCmd = obj + "\r";
                _serial?.Write(sendCmd);

            }
            catch
            {
                LOG.Write(eEvent.INFO_DEVICE, ModuleName.System, Name + " send " + obj + ",socket error");
            }

           
        }
        public override bool Initialize()
        {
            // Handlers are attached only after the port opens, and restarting the stopwatch gives
            // Monitor a fresh 2000 ms window.
            if (!_serial.Open())
            {
                string msg = "Shim Turbo Pump 串口无法打开";
                LOG.Write(eEvent.ERR_PUMP, Module, msg);
                return false;
            }

            _stopWatch.Restart();
            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;

            SendCmd("MJ01LN92");
            return true;
        }

        private void OnPortDataChanged(string obj)
        {
            // Characters 4 and 5 select the case below, so replies shorter than six characters are
            // skipped.
            if (obj.Length < 6)
            {
                return;
            }

            string commandPos = obj.Substring(4, 2);
            switch (commandPos)
            {
                case ("PA"):
                    {
                        // PA updates Speed only when characters 6-7 are 03 and characters 8-11
                        // parse as an integer, which is scaled by 10: characters 4-11 reading
                        // PA030123 give Speed 1230.
                        if (obj.Length >= 12 && obj.Substring(6, 2) == "03" && int.TryParse(obj.Substring(8, 4), out int currentTurbopumpSpeed))
                        {
                            Speed = (float)(currentTurbopumpSpeed * 10);
                        }
                        break;
                    }
                case ("NN"):
                    {
                        // Only NN restarts the stopwatch, so NN is the reply that keeps AtSpeed
                        // true; NA marks the pump running without restarting it.
                        IsRunning = true;
                        _stopWatch.Restart();
                        break;
                    }
                case ("NA"):
                    {

                        IsRunning = true;
                        break;
                    }
                case ("NB"):
                case ("NS"):
                    {
                        IsRunning = false;
                        break;
                    }

                default:
                    break;
            }

        }

        private void OnErrorOccurred(string obj)
        {
            
        }

        public override void Monitor()
        {
            // AtSpeed stays true for 2000 ms after Initialize or the last NN reply and turns false
            // after that, whatever Speed says. Before Initialize the stopwatch has not started, so
            // it reads 0 and AtSpeed is true.
            if (_stopWatch.ElapsedMilliseconds > 2000)
            {
                AtSpeed = false;
            }
            else
            {
                AtSpeed = true;
            }

        }

        private bool SendCmd(string str)
        {
  
            str += "\r";
            SetPointCommandQueue.Add(str);
            return true;
        }

        public override void SetPumpOnOff(bool on)
        {
            // Queues one of two fixed commands through SendCmd rather than writing to the port
            // directly.
            SendCmd(on ? "MJ01RT9E" : "MJ01RP9A");
        }

    }
}
