// Stand-in for the maker's framework: Torrozo.Core.RT.DataCenter.DATA, static access to the DataManager.
using System;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.DataCenter
{
    public static class DATA
    {
        private static DataManager Manager => Singleton<DataManager>.Instance;

        public static void Subscribe(string name, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.SaveDB)
        {
            Manager.Subscribe(name, getter, flag);
        }

        /// <summary>Publishes the getter as "module.name".</summary>
        public static void Subscribe(string module, string name, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.SaveDB)
        {
            Manager.Subscribe($"{module}.{name}", getter, flag);
        }

        public static object Poll(string name) => Manager.Poll(name);

        public static object Poll(string module, string name) => Manager.Poll($"{module}.{name}");
    }
}
