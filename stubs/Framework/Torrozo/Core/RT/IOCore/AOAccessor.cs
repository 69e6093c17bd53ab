// Stand-in for the maker's framework: Torrozo.Core.RT.IOCore.AOAccessor.
namespace Torrozo.Core.RT.IOCore
{
    /// <summary>
    /// Analog output: 16-bit words in the provider's AO buffer. A float value spans the words at
    /// Index and Index + 1, low word first.
    /// </summary>
    public class AOAccessor : IOAccessor<short>
    {
        public AOAccessor(string name, int index, short[] buffer)
            : base(name, index, buffer)
        {
        }

        public short Value
        {
            get => Buffer[Index];
            set => Buffer[Index] = value;
        }
    }
}
