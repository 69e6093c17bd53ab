// Stand-in for the maker's framework: MECF.Framework.Common.Schedulers.EnumTransferType, what a robot does at a module.
namespace MECF.Framework.Common.Schedulers
{
    /// <summary>Pick takes a wafer out of the module, Place puts one in; ForceFinger is a pick made with a chosen finger.</summary>
    public enum EnumTransferType
    {
        Pick,
        Place,
        ForceFinger,
    }
}
