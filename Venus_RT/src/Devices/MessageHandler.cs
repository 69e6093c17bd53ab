/*
 * Parses text received from an EFEM device into messages, queues them and raises events according
 * to each message's head. Send adds outgoing messages to the same list, so the queue holds sent
 * and received traffic in the order it was added, and IsCompleted reads only its newest entry. ACK
 * and INF raise CommandUpdated, EVT raises EventUpdated, and NAK, CAN and ABS raise ErrorOccurred.
 * Pieces with any other head are parsed and then dropped.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Venus_RT.Devices.YASKAWA;

namespace Venus_RT.Devices
{
    internal sealed class MessageHandler : IMessageHandler
    {
        private readonly EFEM.EfemBase _efem;

        /// <summary>
        /// True only when the last message in the queue is an INF; an empty queue is reported as
        /// not completed.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                if (_msgQueue.Count <= 0)
                    return false;

                return _msgQueue[_msgQueue.Count - 1].Head == EfemMessage.MsgHead.INF;
            }
        }

        public event EventHandler<EfemActionArgs> CommandUpdated;
        public event EventHandler<EfemEventArgs> EventUpdated;
        public event EventHandler<EfemErrorArgs> ErrorOccurred;

        /// <summary>
        /// Only Send and ACK or INF replies add entries here. EVT, NAK, CAN and ABS messages are
        /// never queued, so they leave IsCompleted unchanged.
        /// </summary>
        private readonly IList<EfemMessage> _msgQueue = new List<EfemMessage>();

        public MessageHandler(EFEM.EfemBase device)
        {
            this._efem = device;
        }

        public void Send(IEfemMessage msg)
        {
            // Each message passed to Send becomes the newest entry, so IsCompleted turns false
            // right after a send.
            _msgQueue.Add(msg as EfemMessage);
        }

        public void ReceiveMessage(string sRec)
        {
            // One chunk may hold several messages separated by carriage returns; blank pieces are
            // skipped.
            foreach (string raw in sRec.Split('\r'))
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                EfemMessage msg = raw.ToMessage();
                if (msg.Head == EfemMessage.MsgHead.ACK)
                {
                    // With a queued ACK as the newest entry, IsCompleted stays false until the
                    // matching INF arrives. For example, Send, then ACK, leaves it false; a later
                    // INF makes it true.
                    _msgQueue.Add(msg);
                    OnCommandUpdated(new EfemActionArgs() { Module = msg.Port, CommandType = msg.Operation, Status = ActionStatus.RecACK });
                    continue;
                }

                if (msg.Head == EfemMessage.MsgHead.INF)
                {
                    OnCommandUpdated(new EfemActionArgs() { Module = msg.Port, CommandType = msg.Operation, Status = ActionStatus.RecINF });

                    // acknowledge INF immediately
                    var rsp = msg.RawString.Replace("INF", "ACK").ToMessage();
                    // The generated ACK is marked as going to the device, because it answers the
                    // INF and is not a received message.
                    rsp.Direct = MsgDirection.To;
                    _msgQueue.Add(rsp);
                    // The ACK is queued before the INF so that the INF ends up last and
                    // IsCompleted reports true.
                    _msgQueue.Add(msg);
                    // Only the first data field is passed on; an INF with no data completes with
                    // an empty string.
                    OnCommandUpdated(new EfemActionArgs() { Module = msg.Port, CommandType = msg.Operation, Status = ActionStatus.Completed, Data = msg.Data.Count > 0 ? msg.Data.First() : string.Empty});
                    continue;
                }

                if (msg.Head == EfemMessage.MsgHead.EVT)
                {
                    OnEventUpdated(new EfemEventArgs() { EvtStr = msg.ToParamString(), Module = msg.Port, CommandType = msg.Operation, DataList = msg.Data });
                    continue;
                }

                if (msg.Head == EfemMessage.MsgHead.NAK)
                {
                    // NAK, like CAN, falls back to the raw factor when it is not in the table.
                    OnErrorOccurred(new EfemErrorArgs() { Factor = msg.Factor, Description = Constant.FactorString.ContainsKey(msg.Factor) ? Constant.FactorString[msg.Factor] : msg.Factor, CommandType = msg.Operation, Module = msg.Port });
                    continue;
                }

                if (msg.Head == EfemMessage.MsgHead.CAN)
                {
                    OnErrorOccurred(new EfemErrorArgs()
                    {
                        Factor = msg.Factor,
                        Description = Constant.FactorString.ContainsKey(msg.Factor) ? Constant.FactorString[msg.Factor] : msg.Factor,
                        Message = msg.Data[0],
                        CommandType = msg.Operation,
                        Module = msg.Port
                    });
                    continue;
                }

                if (msg.Head == EfemMessage.MsgHead.ABS)
                {
                    // ABS expects at least two data fields, and CAN at least one.
                    OnErrorOccurred(new EfemErrorArgs() { Factor = msg.Factor, Description = msg.Data[0] + ", " + msg.Data[1], CommandType = msg.Operation, Module = msg.Port });
                    continue;
                }
            }
        }

        private void OnCommandUpdated(EfemActionArgs args)
        {
            // With no subscribers the null-conditional invoke does nothing, so messages are still
            // queued but no one is told.
            CommandUpdated?.Invoke(this, args);
        }

        private void OnEventUpdated(EfemEventArgs args)
        {
            EventUpdated?.Invoke(this, args);
        }

        private void OnErrorOccurred(EfemErrorArgs args)
        {
            ErrorOccurred?.Invoke(this, args);
        }
    }
}
