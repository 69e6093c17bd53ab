// Stand-in for the maker's framework: MECF.Framework.Common.Equipment.ModuleHelper, module kinds and which modules are installed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Torrozo.Core.RT.SCCore;

namespace MECF.Framework.Common.Equipment
{
    public static class ModuleHelper
    {
        private static readonly HashSet<ModuleName> Pms = new HashSet<ModuleName>
        {
            ModuleName.PMA, ModuleName.PMB, ModuleName.PMC, ModuleName.PMD, ModuleName.PME, ModuleName.PMF,
            ModuleName.PM1, ModuleName.PM2, ModuleName.PM3, ModuleName.PM4, ModuleName.PM5, ModuleName.PM6,
            ModuleName.PM7, ModuleName.PM8, ModuleName.PM9,
        };

        private static readonly HashSet<ModuleName> LoadLocks = new HashSet<ModuleName>
        {
            ModuleName.LLA, ModuleName.LLB, ModuleName.LLC, ModuleName.LL1, ModuleName.LL2,
            ModuleName.LoadLock1, ModuleName.LoadLock2, ModuleName.Loadlock2, ModuleName.LoadLockA, ModuleName.LoadLockB,
            ModuleName.LoadLockLA, ModuleName.LoadLockLB,
        };

        private static readonly HashSet<ModuleName> LoadPorts = new HashSet<ModuleName>
        {
            ModuleName.LP1, ModuleName.LP2, ModuleName.LP3, ModuleName.LPA, ModuleName.LPB,
            ModuleName.PortA, ModuleName.PortB, ModuleName.PortC, ModuleName.P1, ModuleName.P2, ModuleName.P3,
        };

        private static readonly HashSet<ModuleName> TmRobots = new HashSet<ModuleName>
        {
            ModuleName.TMRobot, ModuleName.TMRobot01, ModuleName.VACRobot,
        };

        private static readonly HashSet<ModuleName> EfemRobots = new HashSet<ModuleName>
        {
            ModuleName.EfemRobot, ModuleName.EFEMRobot, ModuleName.Robot, ModuleName.FrontRobot,
        };

        private static readonly HashSet<ModuleName> Aligners = new HashSet<ModuleName>
        {
            ModuleName.Aligner, ModuleName.Aligner1, ModuleName.Aligner2, ModuleName.Aligner3, ModuleName.Aligner5,
        };

        private static readonly HashSet<ModuleName> Coolings = new HashSet<ModuleName>
        {
            ModuleName.Cooling1, ModuleName.Cooling2, ModuleName.OptCooling1, ModuleName.OptCooling2,
        };

        public static bool IsPm(this ModuleName module) => Pms.Contains(module);
        public static bool IsLoadLock(this ModuleName module) => LoadLocks.Contains(module);
        public static bool IsLoadPort(this ModuleName module) => LoadPorts.Contains(module);
        public static bool IsTMRobot(this ModuleName module) => TmRobots.Contains(module);
        public static bool IsEFEMRobot(this ModuleName module) => EfemRobots.Contains(module);
        public static bool IsAligner(this ModuleName module) => Aligners.Contains(module);
        public static bool IsCooling(this ModuleName module) => Coolings.Contains(module);
        public static bool IsTM(this ModuleName module) => module == ModuleName.TM;
        public static bool IsEFEM(this ModuleName module) => module == ModuleName.EFEM;

        // The same checks by module name text; a text that names no module is of no kind.
        public static bool IsPm(this string module) => TryConvert(module, out var m) && m.IsPm();
        public static bool IsLoadLock(this string module) => TryConvert(module, out var m) && m.IsLoadLock();
        public static bool IsLoadPort(this string module) => TryConvert(module, out var m) && m.IsLoadPort();
        public static bool IsTMRobot(this string module) => TryConvert(module, out var m) && m.IsTMRobot();
        public static bool IsEFEMRobot(this string module) => TryConvert(module, out var m) && m.IsEFEMRobot();
        public static bool IsAligner(this string module) => TryConvert(module, out var m) && m.IsAligner();
        public static bool IsCooling(this string module) => TryConvert(module, out var m) && m.IsCooling();
        public static bool IsTM(this string module) => TryConvert(module, out var m) && m.IsTM();
        public static bool IsEFEM(this string module) => TryConvert(module, out var m) && m.IsEFEM();
        public static bool IsInstalled(this string module) => TryConvert(module, out var m) && m.IsInstalled();

        /// <summary>The settings key that says whether a module is installed.</summary>
        public static string InstalledKey(ModuleName module) => $"System.SetUp.{module}.IsInstalled";

        /// <summary>
        /// A module is installed when the Bool setting System.SetUp.&lt;module&gt;.IsInstalled is
        /// true (absent: not installed). A module with several names (the robots) is installed when
        /// the setting of any of its names is true.
        /// </summary>
        public static bool IsInstalled(this ModuleName module)
        {
            foreach (string name in Names(module))
            {
                string key = $"System.SetUp.{name}.IsInstalled";
                if (SC.ContainsItem(key) && SC.GetValue<bool>(key))
                    return true;
            }
            return false;
        }

        /// <summary>Every name the module's value has in ModuleName.</summary>
        private static IEnumerable<string> Names(ModuleName module) =>
            NamesByValue.TryGetValue(module, out var names) ? names : Enumerable.Empty<string>();

        private static readonly Dictionary<ModuleName, List<string>> NamesByValue =
            Enum.GetNames(typeof(ModuleName)).GroupBy(n => (ModuleName)Enum.Parse(typeof(ModuleName), n))
                .ToDictionary(g => g.Key, g => g.ToList());

        /// <summary>
        /// The name of the module: the first of its names in ModuleName (declaration order). A value
        /// with several names prints under Enum.ToString as any one of them, differently by runtime,
        /// so log sources and keys go by this name.
        /// </summary>
        public static string Name(ModuleName module) =>
            FirstNames.TryGetValue(module, out var name) ? name : module.ToString();

        private static readonly Dictionary<ModuleName, string> FirstNames =
            typeof(ModuleName).GetFields(BindingFlags.Public | BindingFlags.Static).OrderBy(f => f.MetadataToken)
                .GroupBy(f => (ModuleName)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);

        private static readonly Dictionary<string, string> OtherNames =
            Enum.GetNames(typeof(ModuleName)).Select(n => new { n, first = Name((ModuleName)Enum.Parse(typeof(ModuleName), n)) })
                .Where(p => p.n != p.first).ToDictionary(p => p.n, p => p.first);

        /// <summary>
        /// The key with each dot-separated part that is another name of a module (TMRobot01, CTC,
        /// LoadPort1, Robot...) replaced by the module's Name: "TMRobot01.HomeTimeout" is
        /// "TMRobot.HomeTimeout".
        /// </summary>
        public static string KeyOf(string key)
        {
            if (key == null)
                return null;
            string[] parts = key.Split('.');
            for (int i = 0; i < parts.Length; i++)
                if (OtherNames.TryGetValue(parts[i], out var first))
                    parts[i] = first;
            return string.Join(".", parts);
        }

        /// <summary>Compares settings, data and operation names by KeyOf, so a key meets its module under any of its names.</summary>
        public static readonly IEqualityComparer<string> KeyComparer = new ModuleKeyComparer();

        private class ModuleKeyComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y) => string.Equals(KeyOf(x), KeyOf(y), StringComparison.Ordinal);
            public int GetHashCode(string key) => KeyOf(key)?.GetHashCode() ?? 0;
        }

        /// <summary>The installed modules, in the order of ModuleName.</summary>
        public static List<ModuleName> InstalledModules =>
            Enum.GetValues(typeof(ModuleName)).Cast<ModuleName>().Distinct().Where(IsInstalled).ToList();

        /// <summary>The module of the name (exact enum name); an unknown name throws, naming it.</summary>
        public static ModuleName Converter(this string module)
        {
            if (TryConvert(module, out var result))
                return result;
            throw new ArgumentException($"'{module}' is not a module name");
        }

        private static bool TryConvert(string module, out ModuleName result)
        {
            result = ModuleName.NA;
            return module != null && !int.TryParse(module, out _) && Enum.TryParse(module.Trim(), out result) && Enum.IsDefined(typeof(ModuleName), result);
        }
    }
}
