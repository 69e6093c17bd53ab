// Stand-in for the maker's framework: MECF.Framework.Common.Equipment.ModuleNameString, turns a module name text into its ModuleName.
namespace MECF.Framework.Common.Equipment
{
    public static class ModuleNameString
    {
        /// <summary>The module named by the text (exact enum name, surrounding blanks ignored); an unknown name throws, naming it.</summary>
        public static ModuleName ToEnum(string module) => ModuleHelper.Converter(module);
    }
}
