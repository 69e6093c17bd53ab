// Stand-in for the maker's framework: MECF.Framework.Common.Communications.ErrorEventArgsDevice, the error a socket link reports to its driver.
using System;

namespace MECF.Framework.Common.Communications
{
    /// <summary>An error of a socket link: a short code (the same code for the same kind of fault) and its text.</summary>
    public class ErrorEventArgsDevice : EventArgs
    {
        public ErrorEventArgsDevice(string code, string reason)
        {
            Code = code;
            Reason = reason;
        }

        public string Code { get; }

        public string Reason { get; }
    }
}
