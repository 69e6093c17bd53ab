// Stand-in for the maker's framework: Torrozo.Core.Util.SubscriptionAttribute, marks a published data item and how it is stored.
using System;

namespace Torrozo.Core.Util
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method, AllowMultiple = false)]
    public class SubscriptionAttribute : Attribute
    {
        /// <summary>How a subscribed data item is archived.</summary>
        [Flags]
        public enum FLAG
        {
            SaveDB = 0,
            IgnoreSaveDB = 1,
            IgnoreArchive = 2,
        }

        public string Key { get; }
        public FLAG Flag { get; }
        public string Description { get; }

        public SubscriptionAttribute() : this(null, FLAG.SaveDB, "")
        {
        }

        public SubscriptionAttribute(string key) : this(key, FLAG.SaveDB, "")
        {
        }

        public SubscriptionAttribute(string key, FLAG flag, string description)
        {
            Key = key;
            Flag = flag;
            Description = description;
        }
    }
}
