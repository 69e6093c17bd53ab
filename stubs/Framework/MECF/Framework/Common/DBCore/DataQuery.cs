// Stand-in for the maker's framework: MECF.Framework.Common.DBCore.DataQuery, runs a query on the RT's database.
using System.Data;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DBCore
{
    public static class DataQuery
    {
        /// <summary>The rows the SQL selects; null when the query fails or there is no database.</summary>
        public static DataTable Query(string sql) => Singleton<DatabaseManager>.Instance.Query(sql);
    }
}
