// Stand-in for the maker's framework: Torrozo.Core.RT.SCCore.SC, static access to the loaded system settings.
using System;
using MECF.Framework.Common.SCCore;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.SCCore
{
    public static class SC
    {
        private static SystemConfigManager Manager => Singleton<SystemConfigManager>.Instance;

        public static T GetValue<T>(string name) => Manager.GetValue<T>(name);

        public static string GetStringValue(string name) => Manager.GetConfigItem(name).StringValue;

        public static SCConfigItem GetConfigItem(string name) => Manager.GetConfigItem(name);

        public static bool ContainsItem(string name) => Manager.ContainsItem(name);

        public static void SetItemValue(string name, object value) => Manager.SetItemValue(name, value);

        public static void SetItemValueFromString(string name, string value) => Manager.SetItemValueFromString(name, value);
    }
}
