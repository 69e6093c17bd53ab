// Stand-in for the maker's framework: Torrozo.Core.RT.Device.DEVICE, the registry of devices and device functions.
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Device
{
    public static class DEVICE
    {
        /// <summary>
        /// A device function: param are the caller's arguments, time a duration some functions
        /// use (e.g. a ramp time). Returns true when done, false when refused (reason says why).
        /// </summary>
        public delegate bool? DeviceFunc(out string reason, int time, object[] param);

        private static readonly Dictionary<string, IDevice> _devices = new Dictionary<string, IDevice>();
        private static readonly List<IDevice> _order = new List<IDevice>();
        private static readonly Dictionary<string, DeviceFunc> _functions = new Dictionary<string, DeviceFunc>();

        /// <summary>Adds a device under its full name ("PMA.PV11Valve"); a later device of the same name replaces it.</summary>
        internal static void AddDevice(string name, IDevice device)
        {
            lock (_devices)
            {
                if (_devices.TryGetValue(name, out var old))
                    _order.Remove(old);
                _devices[name] = device;
                _order.Add(device);
            }
        }

        /// <summary>The device registered under name, or null when there is none or it is not a T.</summary>
        public static T GetDevice<T>(string name) where T : class
        {
            lock (_devices)
            {
                return name != null && _devices.TryGetValue(name, out var device) ? device as T : null;
            }
        }

        /// <summary>All registered devices, in the order they were added.</summary>
        public static List<IDevice> GetAllDevice()
        {
            lock (_devices)
            {
                return new List<IDevice>(_order);
            }
        }

        /// <summary>Registers a device function under name ("PMA.MfcGas1", "TM.PMASlitDoor.Open"); a later one replaces it.</summary>
        public static void Register(string name, DeviceFunc function)
        {
            lock (_functions)
            {
                _functions[name] = function;
            }
        }

        /// <summary>
        /// Runs the device function registered under name with args. Returns whether it
        /// succeeded; an unknown name or an exception counts as failure. With logResult the
        /// function's reason is logged.
        /// </summary>
        public static bool Do(string name, int time, bool logResult, params object[] args)
        {
            DeviceFunc function;
            lock (_functions)
            {
                _functions.TryGetValue(name, out function);
            }
            string module = name.Contains(".") ? name.Substring(0, name.IndexOf('.')) : name;
            if (function == null)
            {
                LOG.Write(eEvent.WARN_DEVICE_INFO, module, $"No device function {name}");
                return false;
            }

            bool ok;
            string reason;
            try
            {
                ok = function(out reason, time, args ?? new object[0]) == true;
            }
            catch (Exception ex)
            {
                LOG.Write(eEvent.ERR_DEVICE_INFO, module, $"Device function {name} failed: {ex.Message}");
                return false;
            }

            if (logResult)
                LOG.Write(ok ? eEvent.EV_DEVICE_INFO : eEvent.WARN_DEVICE_INFO, module, ok ? $"{name}: {reason}" : $"{name} refused: {reason}");
            return ok;
        }
    }
}
