using System;
using System.Collections.Generic;
using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Devices
{
    /// <summary>
    /// Efem event arguments
    /// </summary>
    public class EfemActionArgs : EventArgs
    {
        /// <summary>
        /// Command unique SID
        /// </summary>
        public ushort ID { get; set; }

        /// <summary>
        /// Target module
        /// </summary>
        public ModuleName Module { get; set; }

        /// <summary>
        /// carry command
        /// </summary>
        public EfemOperation CommandType { get; set; }

        /// <summary>
        /// Action status
        /// </summary>
        public ActionStatus Status { get; set; }

        /// <summary>
        /// Return Value
        /// </summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// Event arguments for unsolicited EVT messages; DataList holds the message data fields in the
    /// order received.
    /// </summary>
    public class EfemEventArgs : EventArgs
    {
        public string EvtStr { get; set; }

        public ModuleName Module { get; set; }

        public EfemOperation CommandType { get; set; }

        public IList<string> DataList { get; set; }
    }

    /// <summary>
    /// Error event
    /// </summary>
    public class EfemErrorArgs : EventArgs
    {
        /// <summary>
        /// Alarm code
        /// </summary>
        public string Factor { get; set; }

        /// <summary>
        /// Error description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Target module
        /// </summary>
        public ModuleName Module { get; set; }

        /// <summary>
        /// Return info
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Command name
        /// </summary>
        public EfemOperation CommandType { get; set; }

        /// <summary>
        /// Alarm status
        /// </summary>
        public ActionStatus Status { get; set; }

        /// <summary>
        /// Alarm value carried
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Unique SID related to command
        /// </summary>
        public ushort ID { get; set; }
    }
}
