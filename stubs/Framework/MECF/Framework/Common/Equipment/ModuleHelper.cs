// Stand-in for the maker's framework: MECF.Framework.Common.Equipment.ModuleHelper, module kinds and which modules are installed.
using System;
using System.Collections.Generic;
using System.Linq;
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
