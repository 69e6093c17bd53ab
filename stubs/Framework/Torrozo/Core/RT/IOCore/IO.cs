// Stand-in for the maker's framework: Torrozo.Core.RT.IOCore.IO, the I/O points of all providers by name.
using MECF.Framework.Common.IOCore;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.IOCore
{
    public static class IO
    {
        public static IoAccessorTable<DIAccessor> DI { get; } = new IoAccessorTable<DIAccessor>(() => Singleton<IoManager>.Instance.DiTable);
        public static IoAccessorTable<DOAccessor> DO { get; } = new IoAccessorTable<DOAccessor>(() => Singleton<IoManager>.Instance.DoTable);
        public static IoAccessorTable<AIAccessor> AI { get; } = new IoAccessorTable<AIAccessor>(() => Singleton<IoManager>.Instance.AiTable);
        public static IoAccessorTable<AOAccessor> AO { get; } = new IoAccessorTable<AOAccessor>(() => Singleton<IoManager>.Instance.AoTable);
    }
}
