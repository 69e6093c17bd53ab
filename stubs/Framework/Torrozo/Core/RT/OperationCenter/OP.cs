// Stand-in for the maker's framework: Torrozo.Core.RT.OperationCenter.OP, static access to the OperationManager.
using System;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.OperationCenter
{
    public static class OP
    {
        private static OperationManager Manager => Singleton<OperationManager>.Instance;

        public static void Subscribe(string name, Func<string, object[], bool> handler) => Manager.Subscribe(name, handler);

        public static void Subscribe(string name, OperationFunction handler) => Manager.Subscribe(name, handler);

        /// <summary>Runs the operation as the operator UI does; returns the handler's result (false if unknown or failed).</summary>
        public static bool DoOperation(string name, params object[] args) => Manager.DoOperation(name, args);
    }
}
