/*
 * Keeps configuration values in typed properties of a nested SystemConfigValue and exposes chosen
 * ones through flat string keys. SetKeys must run first. It walks SCValue's properties by
 * reflection and forms each key as group name, underscore and property name. For each requested
 * key it records the owning object and the PropertyInfo. The two Update overloads write through
 * that map, GetValue reads it back and GetKeys lists it; before SetKeys they meet an empty map and
 * do nothing or return empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Torrozo.Core.RT.SCCore
{
    public class SCValue
    {
        /// <summary>
        /// Maps a key such as "System_RobotSpeed" to the object holding the property and to its
        /// PropertyInfo. The object reference is captured when SetKeys runs, so if System is
        /// replaced later, the map keeps pointing at the earlier instance until SetKeys runs again.
        /// </summary>
        private Dictionary<string, Tuple<object, PropertyInfo>> _fieldMap = new Dictionary<string, Tuple<object, PropertyInfo>>();

        public SCValue.SystemConfigValue System { get; set; }

        public class SystemConfigValue
        {
            public int Language { get; set; }
            public bool IsSimulatorMode { get; set; }
            public int TotalWaferCount { get; set; }
            public bool Blade1Enable { get; set; }
            public bool Blade2Enable { get; set; }
            public int RobotSpeed { get; set; }
            public int TimeLimitRobotCommand { get; set; }
            public int TimeLimitForPickWafer { get; set; }
            public int TimeLimitForPlaceWafer { get; set; }
            public int TimeLimitForExchangeWafer { get; set; }
            public int TimeLimitForAlignWafer { get; set; }
            public int TimeLimitForWID { get; set; }
            public int TimeLimitRobotHome { get; set; }
            public int TimeLimitAlignerHome { get; set; }
            public int TimeLimitLoadportHome { get; set; }
            public int TimeLimitLoadportLoad { get; set; }
            public int TimeLimitLoadportUnload { get; set; }
            public int TimeLimitLoadportClamp { get; set; }
            public int TimeLimitReadRFID { get; set; }
            public int TimeLimitWriteRFID { get; set; }
            public int RobotCommunicationToken { get; set; }
            public bool DualBlade1TransferEnable { get; set; }
            public int AlignerCommunicationToken { get; set; }
            public bool EnableReadLaserMarker1 { get; set; }
            public bool EnableReadLaserMarker2 { get; set; }
            public double AlignerReadAngle { get; set; }
            public double AlignerDefaultAngle { get; set; }
            public string ReaderJob1Main { get; set; }
            public string ReaderJob1Slave { get; set; }
            public string ReaderJob2Main { get; set; }
            public string ReaderJob2Slave { get; set; }
            public bool EnableAutoLockWhenCassetteArrived { get; set; }
            public bool EnableAutoCarrierIdReadAfterLatch { get; set; }
            public bool EnableAutoDockAfterIdRead { get; set; }
            public bool EnableAutoMappingAfterDock { get; set; }
            public bool EnableAutoUndockAfterProcessComplete { get; set; }
            public bool EnableAutoUndockAfterUndocking { get; set; }
            public bool EnablePauseWhenVerifyIDFailed { get; set; }
            public bool ConfigDO32AsBuzzer { get; set; }
            public bool ShowWaferID { get; set; }
            public bool CycleEnable { get; set; }
            public int CycleCount { get; set; }
            public bool CycleEnableAutoUnload { get; set; }
            public bool CycleEnableAlign { get; set; }
            public bool CycleEnableLaserMarker1 { get; set; }
            public bool CycleEnableLaserMarker2 { get; set; }
            public bool TransferStopImmediately { get; set; }
            public bool OptionLoadportMonitor { get; set; }
            public bool OptionMainternaceMonitor { get; set; }
            public bool OptionSignalTowerMonitor { get; set; }
            public bool FaEnableSpooling { get; set; }
            public string FaConnectionMode { get; set; }
            public string FaLocalIpAddress { get; set; }
            public int FaLocalPortNumber { get; set; }
            public string FaRemoteIpAddress { get; set; }
            public int FaRemotePortNumber { get; set; }
            public double FaT3Timeout { get; set; }
            public double FaT5Timeout { get; set; }
            public double FaT6Timeout { get; set; }
            public double FaT7Timeout { get; set; }
            public double FaT8Timeout { get; set; }
            public double FaLinkTestInterval { get; set; }
            public string FaDefaultCommunicationState { get; set; }
            public string FaDefaultControlState { get; set; }
            public string FaDefaultControlSubState { get; set; }
            public int FaDeviceId { get; set; }
            public string WaferDisplayMode { get; set; }
            public bool EnableAligner { get; set; }
            public bool EnableOcrReader { get; set; }
        }

        /// <summary>
        /// System is created here because SetKeys calls GetType on each group object and would
        /// throw on a null one.
        /// </summary>
        public SCValue()
        {
            System = new SystemConfigValue();
        }

        /// <summary>
        /// Returns a new list holding only the keys SetKeys matched, so a requested key with no
        /// matching property is absent.
        /// </summary>
        public List<string> GetKeys()
        {
            return _fieldMap.Keys.ToList();
        }

        /// <summary>
        /// Each call clears the previous map; keys that name no property are ignored and duplicates
        /// collapse. Example: SetKeys(["System_CycleCount", "Other"]) leaves one entry.
        /// </summary>
        public void SetKeys(List<string> keys)
        {
            _fieldMap.Clear();

            // Only public instance properties are visited, which here means the System group; that
            // group's own public properties become the candidate keys.
            foreach (PropertyInfo p in typeof(SCValue).GetProperties())
            {
                var s = p.GetValue(this);
                foreach (PropertyInfo pp in s.GetType().GetProperties())
                {
                    string memberName = string.Format("{0}_{1}", p.Name, pp.Name);
                    if (keys.Contains(memberName))
                    {
                        _fieldMap[memberName] = Tuple.Create<object, PropertyInfo>(s, pp);
                    }
                }
            }
        }

        /// <summary>
        /// Each value must already be assignable to its property's type, because
        /// PropertyInfo.SetValue throws ArgumentException otherwise, for example when a string is
        /// given for an int property. Unmapped keys are skipped.
        /// </summary>
        public void Update(Dictionary<string, object> result)
        {
            if (result == null)
            {
                return;
            }

            foreach (var r in result)
            {
                if (_fieldMap.ContainsKey(r.Key))
                {
                    _fieldMap[r.Key].Item2.SetValue(_fieldMap[r.Key].Item1, r.Value);
                }
            }
        }

        /// <summary>
        /// Parses the text according to the property's type. Unknown keys are ignored, and so would
        /// be any type other than double, int, string or bool, though every SystemConfigValue
        /// property is one of those four.
        /// </summary>
        public void Update(string key, string value)
        {
            if (!_fieldMap.ContainsKey(key))
            {
                return;
            }

            if (_fieldMap[key].Item2.PropertyType == typeof(double))
            {
                _fieldMap[key].Item2.SetValue(_fieldMap[key].Item1, Convert.ToDouble(value));
            }
            else if (_fieldMap[key].Item2.PropertyType == typeof(int))
            {
                // The text must be a whole number: "50" sets 50, while "50.0" throws
                // FormatException.
                _fieldMap[key].Item2.SetValue(_fieldMap[key].Item1, Convert.ToInt32(value));
            }
            else if (_fieldMap[key].Item2.PropertyType == typeof(string))
            {
                _fieldMap[key].Item2.SetValue(_fieldMap[key].Item1, value);
            }
            else if (_fieldMap[key].Item2.PropertyType == typeof(bool))
            {
                // Accepts only "True" or "False" in any letter case; "1" throws FormatException
                // and null gives false.
                _fieldMap[key].Item2.SetValue(_fieldMap[key].Item1, Convert.ToBoolean(value));
            }
        }

        /// <summary>
        /// Builds a new dictionary of boxed current values under the same keys, so later changes to
        /// the properties do not alter a result already returned.
        /// </summary>
        public Dictionary<string, object> GetValue()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            foreach (var v in _fieldMap)
            {
                result[v.Key] = v.Value.Item2.GetValue(v.Value.Item1);
            }

            return result;
        }
    }
}
