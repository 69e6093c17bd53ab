/*
 * Controls a SMIF unit through a SECS serial application object. The constructor builds that
 * object from the <module>.SMIF.Port setting, fixed line settings and device id 0, and routes its
 * alarms to the error log. Initialize initializes the link and requests remote control without
 * checking that request's result. Home, Load, Unload, Lock, Unlock and Reset each send one remote
 * command and log either success or the library's failure message. None of them returns a result,
 * so callers see failures only in the log.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Device;
using SecsGemSerial.Application;
using SecsGemSerial.Core;
using SecsGemSerial.Core.EnumData;
using Venus_Core;
using System.IO.Ports;
using System.Threading;
using SecsGemSerial.Core.Model;
using Torrozo.Core.RT.SCCore;

namespace Venus_RT.Devices.SMIF
{
    public class FortrendPLUS500 : ISMIF
    {
        /// <summary>
        /// Member values are set explicitly, so adding or reordering members does not change their
        /// numbers.
        /// </summary>
        public enum StreamType
        {
            SMIFState = 1,
            SMIFControl = 2,
            LP = 3,
            TAG = 4,
            ALARM = 5,
            DVDATA = 6,
            COMMANDERROR = 9,
            RFIDCOMMAND = 18,
            SMARTTAG8400COMMAND = 100
        }

        string _portname;
        public bool IsConnected;
        public bool IsOnline;
        public bool IsLoaded;
        public bool IsLocked;
        public bool IsError;
        SecsGemSerialApplication _serial;
        MECF.Framework.Common.Equipment.ModuleName _smifbelong;
        public FortrendPLUS500(MECF.Framework.Common.Equipment.ModuleName VCEName)
        {
            _smifbelong = VCEName;

            // If the setting yields null, the port falls back to COM81; an empty string is passed
            // through unchanged.
            _portname = SC.GetStringValue(string.Format("{0}.SMIF.Port", VCEName));
            SerialOptions serialOptions = new SerialOptions
            {
                Port = _portname ?? "COM81",
                BaudRate = 9600,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One
            };

            SecsGemSerialOptions secsGemSerialOptions = new SecsGemSerialOptions
            {
                DeviceId = 0
            };

            // The module name is used as the application's name, and the alarm handler is attached
            // once here for the object's lifetime.
            _serial = new SecsGemSerialApplication(VCEName.ToString(), serialOptions, secsGemSerialOptions);
            _serial.OnAlarm += _serial_OnAlarm;
        }

        private void _serial_OnAlarm(string alarm)
        {
            // Alarms are logged as errors and tagged with the owning module; nothing else reacts
            // to them here.
            LOG.Write(eEvent.ERR_SMIF, _smifbelong, string.Format("SMIF({0}) received Alarm:{1}", _smifbelong, alarm)); 
        }

        public void Initialize()
        {
            // Initialize is called first, then RemoteControl; the return value and message of
            // RemoteControl are not checked.
            _serial.Initialize();
            _serial.RemoteControl(out string outMsg);
        }

        void OnSMIFDataChanged(string oneLineMessage)
        {

        }

        public void Query()
        {
            SmifData smifData = _serial.QueryAllSvids(out string outMsg);
            int[] waferMap = smifData?.WaferMap;
            int? waferCount = smifData?.WaferCount;
            int[] e84Signals = smifData?.E84Signals;
        }

        public void Home()
        {
            // On failure, the library's message is put into the error log and the success entry is
            // skipped.
            if (!_serial.RemoteCommand(EnumRemoteCmd.INITIALIZE, out string outMsg))
            {
                LOG.Write(eEvent.ERR_SMIF, _smifbelong, 
                    $"Send Home Command Failed for {outMsg}!Please Check SMIF({_smifbelong})");
                return;
            }

            LOG.Write(eEvent.INFO_SMIF, _smifbelong, $"Send Home Command to SMIF({_smifbelong})"); 
        }

        public void Load()
        {
            // Load follows the same pattern: a single LOADINGCARRIER remote command whose failure
            // is only logged.
            if (!_serial.RemoteCommand(EnumRemoteCmd.LOADINGCARRIER, out string outMsg))
            {
                LOG.Write(eEvent.ERR_SMIF, _smifbelong, 
                    $"Send Load Command Failed for {outMsg}!Please Check SMIF({_smifbelong})");
                return;
            }

            LOG.Write(eEvent.INFO_SMIF, _smifbelong, $"Send Load Command to SMIF({_smifbelong})");
        }

        public void Unload()
        {
            if (!_serial.RemoteCommand(EnumRemoteCmd.UNLOADINGCARRIER, out string outMsg))
            {
                LOG.Write(eEvent.ERR_SMIF, _smifbelong, 
                    $"Send Unload Command Failed for {outMsg}!Please Check SMIF({_smifbelong})");
                return;
            }
            LOG.Write(eEvent.INFO_SMIF, _smifbelong, $"Send UnLoad Command to SMIF({_smifbelong})"); 
        }

        public void Lock()
        {
            // Lock uses the Lock member of the remote command enumeration; failure is logged with
            // the returned message.
            if (!_serial.RemoteCommand(EnumRemoteCmd.Lock, out string outMsg))
            {
                LOG.Write(eEvent.ERR_SMIF, _smifbelong,
                    $"Send Lock Command Failed for {outMsg}!Please Check SMIF({_smifbelong})");
                return;
            }
            LOG.Write(eEvent.INFO_SMIF, _smifbelong, $"Send Lock Command to SMIF({_smifbelong})");
        }

        public void Unlock()
        {
            if (!_serial.RemoteCommand(EnumRemoteCmd.UNLOCK, out string outMsg))
            {
                LOG.Write(eEvent.ERR_SMIF, _smifbelong,
                    $"Send Unlock Command Failed for {outMsg}!Please Check SMIF({_smifbelong})");
                return;
            }
            LOG.Write(eEvent.INFO_SMIF, _smifbelong, $"Send UnLock Command to SMIF({_smifbelong})"); 
        }


        public void Reset()
        {
            // Reset sends the same INITIALIZE remote command as Home.
            if (!_serial.RemoteCommand(EnumRemoteCmd.INITIALIZE, out string outMsg))
            {
                LOG.Write(eEvent.ERR_SMIF, _smifbelong,
                    $"Send Unlock Command Failed for {outMsg}!Please Check SMIF({_smifbelong})");
                return;
            }
            LOG.Write(eEvent.INFO_SMIF, _smifbelong, $"Send UnLock Command to SMIF({_smifbelong})"); 
        }

        public void Abort()
        {
        }
    }
}
