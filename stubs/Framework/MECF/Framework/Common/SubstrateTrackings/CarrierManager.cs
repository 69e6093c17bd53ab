// Stand-in for the maker's framework: MECF.Framework.Common.SubstrateTrackings.CarrierManager, tracks the carriers per location.
using System;
using System.Collections.Generic;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.SubstrateTrackings
{
    /// <summary>
    /// A location (a module's name) holds up to its capacity of carriers; the calls without a slot
    /// address slot 0. CarrierManager.Instance and Singleton&lt;CarrierManager&gt;.Instance are the
    /// same object.
    /// </summary>
    public class CarrierManager
    {
        public static CarrierManager Instance => Singleton<CarrierManager>.Instance;

        private readonly object _locker = new object();
        private readonly Dictionary<string, CarrierInfo[]> _locations = new Dictionary<string, CarrierInfo[]>();

        public void SubscribeLocation(string module, int capacity)
        {
            lock (_locker)
            {
                if (_locations.ContainsKey(module))
                    return;
                var slots = new CarrierInfo[capacity < 1 ? 1 : capacity];
                for (int i = 0; i < slots.Length; i++)
                    slots[i] = new CarrierInfo();
                _locations[module] = slots;
            }
        }

        /// <summary>The carrier at the location; an empty CarrierInfo if the location holds none or is unknown.</summary>
        public CarrierInfo GetCarrier(string module)
        {
            lock (_locker)
            {
                return _locations.TryGetValue(module, out CarrierInfo[] slots) ? slots[0] : new CarrierInfo();
            }
        }

        /// <summary>A new carrier (new InnerId, no ID yet) arrives at the location, subscribing it if needed.</summary>
        public void CreateCarrier(string module)
        {
            lock (_locker)
            {
                if (!_locations.ContainsKey(module))
                    _locations[module] = new[] { new CarrierInfo() };
                _locations[module][0] = new CarrierInfo { IsEmpty = false, InnerId = Guid.NewGuid() };
            }
        }

        public void DeleteCarrier(string module)
        {
            lock (_locker)
            {
                if (_locations.ContainsKey(module))
                    _locations[module][0] = new CarrierInfo();
            }
        }

        /// <summary>Sets the ID of the carrier at the location; a location without a carrier is left as it is.</summary>
        public void UpdateCarrierId(string module, string carrierId)
        {
            lock (_locker)
            {
                if (_locations.TryGetValue(module, out CarrierInfo[] slots) && !slots[0].IsEmpty)
                    slots[0].CarrierId = carrierId ?? string.Empty;
            }
        }
    }
}
