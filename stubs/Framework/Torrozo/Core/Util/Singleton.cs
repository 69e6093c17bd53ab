// Stand-in for the maker's framework: Torrozo.Core.Util.Singleton<T>, one lazily created instance per T.
using System;

namespace Torrozo.Core.Util
{
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T(), true);

        public static T Instance => _instance.Value;
    }
}
