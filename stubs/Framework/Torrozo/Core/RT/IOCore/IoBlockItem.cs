// Stand-in for the maker's framework: Torrozo.Core.RT.IOCore.IoBlockItem, one buffer block of an I/O provider.
namespace Torrozo.Core.RT.IOCore
{
    /// <summary>
    /// A block of a provider's buffers as its configuration lists it (&lt;Block type="DI" offset="0" size="16"/&gt;).
    /// </summary>
    public class IoBlockItem
    {
        /// <summary>DI, DO, AI or AO.</summary>
        public string Type { get; set; }
        public int Offset { get; set; }
        public int Size { get; set; }
    }
}
