/*
 * Collects numeric data items for one module, which can be used for fault detection. Reset or
 * AppendKeyValues builds the item list, keeping only names whose registered data type is numeric.
 * Start clears earlier samples and starts a delay timer. OnMonitor skips sampling until the delay
 * has passed and then, on each call, polls every item and feeds its value to the item as a float.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.CommonData;
using System.Collections.Generic;
using System.Diagnostics;
using System;

namespace Venus_RT.Modules.PMs
{
    public class Fdc
    {
        public List<FdcDataItem> DataList => _lstItems;
        private List<FdcDataItem> _lstItems = new List<FdcDataItem>();
        private Stopwatch _delaytimer = new Stopwatch();
        private string _module;
        /// <summary>
        /// This value is in milliseconds and is compared with the stopwatch's ElapsedMilliseconds
        /// in OnMonitor. A value of 0 means sampling starts on the first call.
        /// </summary>
        private int _delayTime;

        public Fdc(string module)
        {
            _module = module;
        }
        public void Reset(Dictionary<string, float> nameValues)
        {
            _lstItems.Clear();
            var sampleinterval = SC.GetValue<int>($"System.FDC.SampleInterval");
            _delayTime = SC.GetValue<int>($"System.FDC.DelayTime");
            // A negative setting is replaced with 10 ms; for example, -5 becomes 10.
            if (_delayTime < 0)
                _delayTime = 10;
            foreach (var nameValue in nameValues)
            {
                var name = nameValue.Key;
                if (string.IsNullOrEmpty(name)) continue;
                var type = Singleton<DataManager>.Instance.GetDataType($"{_module}.{name}");
                // Names whose registered type is double, float, int, UInt16 or Int16 are kept;
                // names of any other type, or with no registered type, are dropped without notice.
                if (type == typeof(double) || type == typeof(float) || type == typeof(int) || type == typeof(UInt16) ||
                    type == typeof(Int16))
                    _lstItems.Add(new FdcDataItem() { KeyValue = nameValue });
            }
        }

        /// <summary>
        /// This works like Reset but keeps the existing items, so a name that is already present is
        /// added a second time.
        /// </summary>
        public void AppendKeyValues(Dictionary<string, float> nameValues)
        {
            foreach (var nameValue in nameValues)
            {
                var name = nameValue.Key;
                if (string.IsNullOrEmpty(name)) continue;
                var type = Singleton<DataManager>.Instance.GetDataType($"{_module}.{name}");
                if (type == typeof(double) || type == typeof(float) || type == typeof(int) || type == typeof(UInt16) ||
                    type == typeof(Int16))
                    _lstItems.Add(new FdcDataItem() { KeyValue = nameValue });
            }
        }
        public void Start()
        {
            ClearPreviousData();

            // Restarting the stopwatch starts the start-up delay again for each run.
            _delaytimer.Restart();
        }

        public void Stop()
        {
            ClearPreviousData();
        }

        public void ClearPreviousData()
        {
            foreach(var item in _lstItems)
            {
                item.Clear();
            }
        }
        public bool OnMonitor()
        {
            // Any exception during polling is swallowed, and the method returns true in every
            // case.
            try
            {
                // Once the delay has passed, the stopwatch is stopped, so every later call samples
                // until Start restarts it.
                if (_delaytimer.IsRunning)
                {
                    if (_delaytimer.ElapsedMilliseconds < _delayTime)
                        return true;
                    else
                        _delaytimer.Stop();
                }

                foreach (var item in _lstItems)
                {
                    var value = DATA.Poll(item.Name);
                    float fValue = 0;
                    if (value != null)
                        float.TryParse(value.ToString(), out fValue);
                    item.Update(fValue);
                }
            }
            catch
            {
                //ignored
            }

            return true;
        }
    }
}
