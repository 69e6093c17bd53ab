// Stand-in for the maker's framework: Torrozo.Core.RT.IOCore.IIoBuffer, the I/O buffers that providers fill and accessors read.
using System.Collections.Generic;

namespace Torrozo.Core.RT.IOCore
{
    public interface IIoBuffer
    {
        /// <summary>Creates the buffers of a provider (block offset 0) for the given point counts.</summary>
        void SetBufferBlock(string provider, int doCount, int diCount, int aiCount, int aoCount);

        Dictionary<int, bool[]> GetDiBuffer(string provider);
        Dictionary<int, bool[]> GetDoBuffer(string provider);
        Dictionary<int, short[]> GetAiBuffer(string provider);
        Dictionary<int, short[]> GetAoBuffer(string provider);

        void SetIoMap(string provider, int blockOffset, List<DIAccessor> accessors);
        void SetIoMap(string provider, int blockOffset, List<DOAccessor> accessors);
        void SetIoMap(string provider, int blockOffset, List<AIAccessor> accessors);
        void SetIoMap(string provider, int blockOffset, List<AOAccessor> accessors);

        /// <summary>
        /// Stores a value that the device reports for one of the provider's points. The point is
        /// found by the last dot-separated part of name, e.g. "PcComm.DI_X" or "PMA.DI_X" find
        /// DI_X. Digital points take a bool, analog points a number (kept as a float in two words).
        /// </summary>
        void SetBufferValue(string provider, string name, object value);

        /// <summary>
        /// Outputs of the provider whose buffer value changed since the last call (or since the
        /// device last reported them): (full name, value) with a bool for DO and a float for AO.
        /// </summary>
        List<KeyValuePair<string, object>> GetChangedOutputs(string provider);
    }
}
