// Stand-in for the maker's framework: Torrozo.Core.RT.IOCore.AIAccessor.
namespace Torrozo.Core.RT.IOCore
{
    /// <summary>
    /// Analog input: 16-bit words in the provider's AI buffer. A float value spans the words at
    /// Index and Index + 1, low word first.
    /// </summary>
    public class AIAccessor : IOAccessor<short>
    {
        public AIAccessor(string name, int index, short[] buffer)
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
