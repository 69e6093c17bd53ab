// Stand-in for the maker's framework: Torrozo.Core.RT.OperationCenter.OperationManager, holds operation handlers by name and runs them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.OperationCenter
{
    public class OperationManager
    {
        private readonly ConcurrentDictionary<string, Func<string, object[], bool>> _operations =
            new ConcurrentDictionary<string, Func<string, object[], bool>>(ModuleHelper.KeyComparer);

        public bool IsInitialized { get; private set; }

        public void Initialize()
        {
            IsInitialized = true;
        }

        /// <summary>Registers (or replaces) the handler of the operation; it is called with the operation name and the arguments.</summary>
        public void Subscribe(string name, Func<string, object[], bool> handler)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("operation name is empty");
            _operations[name] = handler ?? throw new ArgumentNullException(nameof(handler), $"operation {name} has no handler");
        }

        /// <summary>Registers a handler that reports a reason; a refusal is logged with that reason.</summary>
        public void Subscribe(string name, OperationFunction handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler), $"operation {name} has no handler");
            Subscribe(name, (op, args) =>
            {
                bool ok = handler(out string reason, 0, args);
                if (!ok || !string.IsNullOrEmpty(reason))
                    LOG.Write(ok ? eEvent.EV_DEVICE_INFO : eEvent.WARN_DEVICE_INFO, "System", $"Operation {op}: {reason}");
                return ok;
            });
        }

        public bool ContainsOperation(string name) => name != null && _operations.ContainsKey(name);

        /// <summary>
        /// Runs the handler of the operation with the arguments and returns its result. An unknown
        /// operation or a handler that throws is logged and refused (false).
        /// </summary>
        public bool DoOperation(string name, params object[] args)
        {
            if (name == null || !_operations.TryGetValue(name, out var handler))
            {
                LOG.Write(eEvent.WARN_DEVICE_INFO, "System", $"Operation {name} is not defined, refused");
                return false;
            }
            try
            {
                bool result = handler(name, args ?? new object[0]);
                LOG.Write(eEvent.EV_DEVICE_INFO, "System", $"Operation {name}({string.Join(", ", (args ?? new object[0]).Select(a => a?.ToString()))}) returned {result}");
                return result;
            }
            catch (Exception ex)
            {
                LOG.Write(eEvent.ERR_EXCEPTION, "System", $"Operation {name} failed: {ex}");
                return false;
            }
        }

        public IEnumerable<string> Names => _operations.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }
}
