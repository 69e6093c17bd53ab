// Stand-in for the maker's framework: MECF.Framework.Common.DataCenter.QueryDataService, the operator UI's data query service (hosted by the WCF service manager).
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.DataCenter;

namespace MECF.Framework.Common.DataCenter
{
    public class QueryDataService
    {
        /// <summary>The current value of one subscribed data item (null if unknown).</summary>
        public object GetData(string key) => DATA.Poll(key);

        /// <summary>The current values of the named data items.</summary>
        public Dictionary<string, object> PollData(IEnumerable<string> keys) =>
            keys.Distinct().ToDictionary(k => k, k => DATA.Poll(k));
    }
}
