// Stand-in for the maker's framework: Torrozo.Core.RT.IOCore.DIAccessor.
namespace Torrozo.Core.RT.IOCore
{
    /// <summary>
    /// Digital input. Reads from the provider's DI buffer; a set writes the write buffer (for a
    /// provider that passes the same buffer twice, the input itself).
    /// </summary>
    public class DIAccessor : IOAccessor<bool>
    {
        private readonly bool[] _writeBuffer;

        public DIAccessor(string name, int index, bool[] readBuffer, bool[] writeBuffer)
            : base(name, index, readBuffer)
        {
            _writeBuffer = writeBuffer;
        }

        public bool Value
        {
            get => Buffer[Index];
            set => _writeBuffer[Index] = value;
        }
    }
}
