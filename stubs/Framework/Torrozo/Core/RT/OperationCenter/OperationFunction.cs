// Stand-in for the maker's framework: Torrozo.Core.RT.OperationCenter.OperationFunction, an operation handler that reports a reason.
namespace Torrozo.Core.RT.OperationCenter
{
    public delegate bool OperationFunction(out string reason, int time, object[] param);
}
