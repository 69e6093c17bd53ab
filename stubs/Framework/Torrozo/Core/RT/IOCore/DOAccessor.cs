// Stand-in for the maker's framework: Torrozo.Core.RT.IOCore.DOAccessor.
using MECF.Framework.RT.Core.IoProviders;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.IOCore
{
    /// <summary>
    /// Digital output. The value lives in the provider's DO buffer; the provider sends changes
    /// to the device.
    /// </summary>
    public class DOAccessor : IOAccessor<bool>
    {
        public DOAccessor(string name, int index, bool[] buffer)
            : base(name, index, buffer)
        {
        }

        public bool Value
        {
            get => Buffer[Index];
            set => Buffer[Index] = value;
        }

        /// <summary>
        /// Whether the output may be set to value now: it may not while its provider is stopped
        /// or failed, because the change could not reach the device.
        /// </summary>
        public bool Check(bool value, out string reason)
        {
            var provider = string.IsNullOrEmpty(Provider) ? null : Singleton<IoProviderManager>.Instance.GetProvider(Provider);
            if (provider != null && provider.State != IoProviderStateEnum.IDLE)
            {
                reason = $"{Name} can not be set to {value}: I/O provider {Provider} is {provider.State}";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        /// <summary>Sets the output if Check allows it.</summary>
        public bool SetValue(bool value, out string reason)
        {
            if (!Check(value, out reason))
                return false;
            Value = value;
            return true;
        }
    }
}
