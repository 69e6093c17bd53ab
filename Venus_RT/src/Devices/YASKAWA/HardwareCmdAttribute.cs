/*
 * Marks an enum or enum member with command text that Extension.HardwareCmd returns in place of
 * the member name.
 */
namespace Venus_RT.Devices.YASKAWA
{
    using System;

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field)]
    public class HardwareCmdAttribute : Attribute
    {
        public string Member { get; set; }

        public HardwareCmdAttribute(string  str)
        {
            this.Member = str;
        }
    }
}
