/*
 * Holds one EFEM message in either direction. Outgoing messages are built from Head, Operation and
 * Parameters and rendered by ToString. Incoming ones are produced by Extension.ToMessage, which
 * fills RawString, Port, Data and Factor. Clone gives a copy whose lists can be changed without
 * touching the source.
 */
using System;
using System.Collections.Generic;
using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Devices.YASKAWA
{
    [Serializable]
    public sealed class EfemMessage : IEfemMessage, IHardwareMessage, ICloneable
    {
        #region Fields
        /// <summary>
        /// The End Of File
        /// </summary>
        public const char EOF = ';';
        #endregion

        #region Properties
        public EfemOperation Operation { get; set; }

        public MsgHead Head { get; set; }

        /// <summary>
        /// Defaults to To for messages built in code; ToMessage sets From on every parsed reply.
        /// </summary>
        public MsgDirection Direct { get; set; } = MsgDirection.To;

        public ModuleName Port { get; set; }

        public IList<string> Data { get; set; }

        public IList<string> Parameters { get; set; }

        public string RawString { get; set; }

        public string Factor { get; set; }
        #endregion

        public override string ToString()
        {
            string param = ToParamString();
            string str = EfemConstant.OperationString[Operation];

            // The wire form is the head, a colon, the operation's text from
            // EfemConstant.OperationString, the parameters, the ';' terminator and a carriage
            // return; with Parameters ["P1","3"] the tail is "/P1/3;\r".
            return string.Format("{0}:{1}{2}{3}\r", Head, str, param, EOF);
        }

        public string ToParamString()
        {
            string para = string.Empty;
            // Null or empty Parameters give an empty string; otherwise each entry gets a leading
            // '/'.
            if (Parameters != null && Parameters.Count > 0)
            {
                foreach (string str in Parameters)
                {
                    para = para + "/" + str;
                }
            }

            return para;
        }

        #region ICloneable
        /// <summary>
        /// clone object
        /// </summary>
        /// <returns>clone object</returns>
        public object Clone()
        {
            // The lists are copied into new List instances so the clone's Data and Parameters can
            // be edited independently; null lists stay null.
            return new EfemMessage
            {
                Operation = Operation,
                Head = Head,
                Direct = Direct,
                Port = Port,
                Data = Data != null ? new List<string>(Data) : null,
                Parameters = Parameters != null ? new List<string>(Parameters) : null,
                RawString = RawString,
                Factor = Factor
            };
        }
        #endregion

        
        public enum MsgHead
        {
            MOV,
            GET,
            ACK,
            INF,
            SET,
            CAN,
            ABS,
            EVT,
            NAK
        }
    }
}
