// Stand-in for the maker's framework: MECF.Framework.Common.Account.AccountExManager, the operator accounts of the UI. The UI is not rebuilt: it keeps whether accounts are checked and logs.
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.Account
{
    public class AccountExManager
    {
        public bool AccountCheckEnabled { get; private set; }

        public void Initialize(bool enableAccountCheck)
        {
            AccountCheckEnabled = enableAccountCheck;
            Singleton<LogManager>.Instance.Write("INFO", "System", "ACCOUNT", $"Account check {(enableAccountCheck ? "enabled" : "disabled")}");
        }
    }
}
