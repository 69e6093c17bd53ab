/*
 * Turns a process error code into its text, using a fixed table that holds codes 0, 1 and 2.
 */
using Torrozo.Core.Util;

using System.Collections.Generic;

namespace Venus_RT.Devices
{
    public class TwincatFeedBackManager : Singleton<TwincatFeedBackManager>
    {
        public static readonly Dictionary<int, string> ProcessErrorCode = new Dictionary<int, string>()
        {
            { 0, "正常"},
            { 1, "异常1"},
            { 2, "异常2"},
        };

        public string GetErrorCodeString(int errorCode)
        {
            // The indexer throws KeyNotFoundException for any code outside the table.
            return ProcessErrorCode[errorCode];
        }
    }
}
