/*
 * String constants naming FA commands, each value identical to its constant name, grouped as
 * enable, online, control-mode and spooling on/off pairs.
 */
namespace Venus_Core
{
    public class FACommandName
    {
        public const string FAEnable = "FAEnable";
        public const string FADisable = "FADisable";
        public const string FAOnline = "FAOnline";
        public const string FAOffline = "FAOffline";
        public const string FALocal = "FALocal";
        public const string FARemote = "FARemote";
        public const string FAEnableSpooling = "FAEnableSpooling";
        public const string FADisableSpooling = "FADisableSpooling";
    }
}
