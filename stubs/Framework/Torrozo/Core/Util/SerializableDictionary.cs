// Stand-in for the maker's framework: Torrozo.Core.Util.SerializableDictionary, a dictionary that can be serialized.
using System;
using System.Collections.Generic;

namespace Torrozo.Core.Util
{
    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public SerializableDictionary()
        {
        }

        protected SerializableDictionary(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
