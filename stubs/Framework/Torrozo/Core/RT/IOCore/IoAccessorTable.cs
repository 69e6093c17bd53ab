// Stand-in for the maker's framework: Torrozo.Core.RT.IOCore.IoAccessorTable<T>, the by-name view behind IO.DI, IO.DO, IO.AI and IO.AO.
using System;
using System.Collections.Generic;

namespace Torrozo.Core.RT.IOCore
{
    public class IoAccessorTable<T> where T : class
    {
        private readonly Func<Dictionary<string, T>> _source;

        public IoAccessorTable(Func<Dictionary<string, T>> source)
        {
            _source = source;
        }

        /// <summary>The accessor of that full name ("PMA.DI_X"), or null when no provider maps it.</summary>
        public T this[string name]
        {
            get
            {
                var table = _source();
                lock (table)
                {
                    return name != null && table.TryGetValue(name, out var acc) ? acc : null;
                }
            }
        }
    }
}
