// Stand-in for the maker's framework: Torrozo.Core.RT.IOCore.IOAccessor<T>, the common part of the I/O point accessors.
namespace Torrozo.Core.RT.IOCore
{
    /// <summary>
    /// One I/O point: a name and its position in a buffer that belongs to an I/O provider.
    /// </summary>
    public abstract class IOAccessor<T>
    {
        protected IOAccessor(string name, int index, T[] buffer)
        {
            Name = name;
            Index = index;
            Buffer = buffer;
        }

        /// <summary>Full name, e.g. "PMA.DO_PV11_Valve".</summary>
        public string Name { get; }

        /// <summary>Position of the point (its first word for analog points) in Buffer.</summary>
        public int Index { get; }

        /// <summary>The provider's buffer that holds the point.</summary>
        public T[] Buffer { get; }

        public int IoTableIndex { get; set; }
        public string Addr { get; set; }
        /// <summary>Source name of the provider that owns the buffer, e.g. "PMA.TwincatIO".</summary>
        public string Provider { get; set; }
        public int BlockOffset { get; set; }
        public string Description { get; set; }
    }
}
