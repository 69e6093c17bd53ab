/*
 * Converts between EFEM wire text and the program's types. ToMessage parses a received line into
 * an EfemMessage, choosing per head which fields go into Port, Data and Factor, and resolves abort
 * error codes through Constant's exact table and, via MatchError, its regex table. ToHWString and
 * ToModule translate modules and slots to and from their hardware names. HardwareCmd and
 * Interpretation read the text attached to enum members by the two attributes.
 */
namespace Venus_RT.Devices.YASKAWA
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using Torrozo.Core.RT.Event;
    using Torrozo.Core.RT.Log;
    using MECF.Framework.Common.Equipment;
    using Venus_Core;

    public static class Extension
    {
        #region Constants

        private const string ERROR_MSG = "hardware message invalid";

        #endregion

        #region Public Methods

        /// <summary>
        /// context 转换为 EfemMessage 对象
        /// </summary>
        /// <param name="context">需要转换的字符串</param>
        /// <returns>消息对象</returns>
        public static EfemMessage ToMessage(this string context)
        {
            // Input that is null, empty or shorter than three characters is rejected before
            // parsing; any later failure is caught below instead of thrown.
            if (string.IsNullOrEmpty(context) || context.Length < 3)
            {
                throw new ArgumentNullException(ERROR_MSG);
            }

            EfemMessage message = new EfemMessage
            {
                RawString = context,
                Direct = MsgDirection.From,
                Data = new List<string>()
            };
         
            // 截取至第一个结束符
            string data = context.Substring(0, context.IndexOf(EfemMessage.EOF)+1);
            // data holds context up to and including the first ';'. If there is none, IndexOf
            // gives -1, so data is empty, the field reads below fail and the catch logs it.
            try
            {
                // Fields are read by position as head, operation token and port token; a reply
                // with fewer than three fields throws IndexOutOfRangeException, which is caught
                // below.
                string[] splits = data.Split(Constant.delimiters);
                string head = splits[0];
                string opt = splits[1];
                string port = splits[2];

                EfemMessage.MsgHead mh;
                // An unrecognized head leaves Head at its default, MOV, so such replies are
                // handled by the MOV branch.
                if (Enum.TryParse(head, true, out mh))
                {
                    message.Head = mh;
                }

                switch (message.Head)
                {
                    case EfemMessage.MsgHead.MOV:
                    case EfemMessage.MsgHead.ACK:
                    case EfemMessage.MsgHead.INF:
                    case EfemMessage.MsgHead.EVT:
                        message.Operation = EfemConstant.ToOperation(opt);
                        // 兼容所有带有Port选项语句
                        if (Regex.IsMatch(port, @"P[123]$")) //判断是不是port1/2/3
                        {
                            // P[123]$ accepts any token ending in P1 to P3, and ALIGN\d? accepts
                            // any token containing ALIGN in any case. ToModule throws if
                            // Constant.StringModule has no entry, which lands in the catch. Any
                            // other token maps to System.
                            message.Port = port.ToModule();
                        }
                        else if (Regex.IsMatch(port, @"ALIGN\d?",
                            RegexOptions.IgnoreCase)) //判断是不是ALIGN1/2
                        {
                            message.Port = port.ToModule();
                        }
                        else
                        {
                            message.Port = ModuleName.System;
                        }

                        // Which split fields become Data depends on the operation; ClampVac,
                        // UnclampVac and Map carry nothing beyond head, operation and port.
                        switch (message.Operation)
                        {
                            case EfemOperation.ClampVac:
                            case EfemOperation.UnclampVac:
                            case EfemOperation.Map:
                                
                                break;

                            case EfemOperation.ReadCstID:
                                // The ID is read from RawString just past a fixed prefix length
                                // and cut at ';', e.g. "INF:CSTID/P1/ABC;" gives "ABC".
                                var GetReadId = message.RawString.Substring("INF:CSTID/P1/".Length).Split(';');
                                if (GetReadId.Length > 0)
                                    message.Data.Add(GetReadId[0]);
                                else
                                    message.Data.Add("");
                                break;

                            case EfemOperation.Rotate:
                            case EfemOperation.SYSSTATUS:
                                // Three fields are stored, starting at the port position; a reply
                                // with fewer fields throws and is caught.
                                message.Data.Add(splits[2]);
                                message.Data.Add(splits[3]);
                                message.Data.Add(splits[4]);
                                break;

                            case EfemOperation.Pause:
                                message.Data.Add(splits[2]);
                                break;

                            case EfemOperation.AlignM:
                            case EfemOperation.Switch:
                            case EfemOperation.WFCHK:
                            case EfemOperation.CIDR:
                            case EfemOperation.MOTNTYP:
                                 message.Data.Add(splits[3]);

                                break;

                            default:
                                break;
                        }

                        break;

                    case EfemMessage.MsgHead.NAK:
                        message.Operation = EfemConstant.ToOperation(opt);
                        // 兼容所有带有Port选项语句
                        if (Regex.IsMatch(port, @"P[123]$")) //判断是不是port1/2/3
                        {
                            message.Port = port.ToModule();
                        }
                        else if (Regex.IsMatch(port, @"ALIGN\d?",
                            RegexOptions.IgnoreCase)) //判断是不是ALIGN1/2
                        {
                            message.Port = port.ToModule();
                        }
                        else
                        {
                            message.Port = ModuleName.System;
                        }

                        // For NAK, the operation token itself is stored as Factor and the
                        // port-position token as Data.
                        message.Factor = splits[1];
                        message.Data.Add(splits[2]);
                        message.Operation = EfemConstant.ToOperation(opt);
                        break;

                    case EfemMessage.MsgHead.CAN:
                        message.Operation = EfemConstant.ToOperation(opt);
                        // 兼容所有带有Port选项语句
                        if (Regex.IsMatch(port, @"P[123]$")) //判断是不是port1/2/3
                        {
                            message.Port = port.ToModule();
                        }
                        else if (Regex.IsMatch(port, @"ALIGN\d?",
                            RegexOptions.IgnoreCase)) //判断是不是ALIGN1/2
                        {
                            message.Port = port.ToModule();
                        }
                        else
                        {
                            message.Port = ModuleName.System;
                        }

                        // When '|' is present, Data gets the text between ':' and '|', and Factor
                        // the text between '|' and ';'. For example, "CAN:X/P1|F1;" gives idot 3,
                        // iSep 8 and iComma 11, so Data is "X/P1" and Factor is "F1". Without '|',
                        // Factor is the port-position token.
                        int idot = data.IndexOf(':');
                        int iComma = data.IndexOf(';');
                        int iSep = data.IndexOf('|');
                        if (iSep > 0)
                        {
                            message.Data.Add(data.Substring(idot + 1, iSep - idot - 1));
                            message.Factor = data.Substring(iSep + 1, iComma - iSep - 1);
                        }
                        else
                        {
                            message.Factor = splits[2];
                        }
                        break;

                    case EfemMessage.MsgHead.ABS:
                        message.Operation = EfemConstant.ToOperation(opt);

                        // 兼容所有带有Port选项语句
                        if (Regex.IsMatch(port, @"P[123]$")) //判断是不是port1/2/3
                        {
                            message.Port = port.ToModule();
                        }
                        else if (Regex.IsMatch(port, @"ALIGN\d?",
                            RegexOptions.IgnoreCase)) //判断是不是ALIGN1/2
                        {
                            message.Port = port.ToModule();
                        }
                        else
                        {
                            message.Port = ModuleName.System;
                        }

                        // fac is the text between '|' and ';'; without '|', iSep_ABS is -1 and fac
                        // becomes everything before ';'.
                        int iSep_ABS = data.IndexOf('|');
                        int iComma_ABS = data.IndexOf(';');

                        string fac = data.Substring(iSep_ABS + 1, iComma_ABS - iSep_ABS - 1);
                        string[] abslist = fac.Split(new[] { '/', '|' });
                        // Fewer than three pieces after splitting on '/' and '|' is treated as
                        // malformed: the whole of fac becomes Factor, Data gets a format-error
                        // marker and fac, a warning is logged and parsing stops.
                        if (abslist.Length < 3)
                        {
                            message.Factor = fac;
                            message.Data.Add("ABS 格式错误");
                            message.Data.Add(fac ?? "");
                            LOG.Write(eEvent.WARN_DRIVER, ModuleName.System, "ABS 格式错误 " + fac);
                            break;
                        }

                        message.Factor = abslist[0];
                        message.Data.Add(abslist[1]);
                        

                        // The first character of the third piece is dropped to form the lookup
                        // key, e.g. fac "A/B/E12" gives Factor "A", Data "B" and key "12"; an
                        // empty third piece makes Substring throw.
                        string errorcode = abslist[2].Substring(1);
                      
                        // An exact match in _EFEMHWErrorCode2Msg wins, then the first regex match
                        // from MatchError; otherwise the raw piece, including its first character,
                        // is stored.
                        if (Constant._EFEMHWErrorCode2Msg.ContainsKey(errorcode))
                        {
                            message.Data.Add(Constant._EFEMHWErrorCode2Msg[errorcode]);
                        }
                        else if (!string.IsNullOrEmpty(MatchError(errorcode)))
                        {
                            message.Data.Add(MatchError(errorcode));
                        }
                        else { message.Data.Add(abslist[2]); }                       

                        break;                      

                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // The partly filled message is still returned after the alarm, so callers get
                // whatever fields were set before the failure.
                EV.PostAlarmLog(ModuleName.System.ToString(), "收到[" + context + "],解析出错[" + e.Message + "]" );
            }

            return message;
        }

        /// <summary>
        /// Returns the value of the first pattern in _EFEMHWRegexError2Msg that matches, in the
        /// table's enumeration order, or an empty string when none does.
        /// </summary>
        private static string MatchError(string errorcode)
        {           
            foreach (var kv in Constant._EFEMHWRegexError2Msg)
            {
                if (kv.Key.IsMatch(errorcode))
                    return kv.Value;
            }
            return string.Empty;
        }

        public static string ToHWString(this Position pos)
        {
            string porstStr = string.Empty;
            // Aligners and cooling stations are addressed by module name alone; other modules get
            // a two-digit, one-based slot, so slot 0 becomes "01" and slot 9 becomes "10".
            if (pos.Module.IsAligner() || pos.Module.IsCooling())
            {
                porstStr = Constant.ModuleString[pos.Module];
            }
            else
            {
                porstStr = Constant.ModuleString[pos.Module] + (pos.Slot + 1).ToString("D2");
            }

            return porstStr;
        }

        public static string ToHWString(this ModuleName mod)
        {
            return Constant.ModuleString[mod];
        }

        public static ModuleName ToModule(this string str)
        {
            // Unknown names throw ApplicationException rather than returning a default module.
            if (Constant.StringModule.ContainsKey(str))
            {
                return Constant.StringModule[str];
            }
            else
            {
                throw new ApplicationException("Cannot translate " + str);   
            }
        } 

        #endregion

        public static string HardwareCmd(this Enum val)
        {
            // The member is found by the name ToString returns, so only declared enum members
            // work. An undefined value or a flags combination has no such field, so GetField
            // returns null and the call throws.
            HardwareCmdAttribute[] attributes = (HardwareCmdAttribute[])val.GetType().GetField(val.ToString()).GetCustomAttributes(typeof(HardwareCmdAttribute), false);

            // Members without the attribute fall back to their own name.
            if ((attributes == null) || (attributes.Length == 0))
            { return val.ToString(); }
            else { return attributes[0].Member; }
        }

        public static string Interpretation(this Enum val)
        {
            // Uses the same lookup as HardwareCmd, returning the Comment of
            // InterpretationAttribute or the member name.
            InterpretationAttribute[] attributes = (InterpretationAttribute[])val.GetType().GetField(val.ToString()).GetCustomAttributes(typeof(InterpretationAttribute), false);

            if ((attributes == null) || (attributes.Length == 0))
            { return val.ToString(); }
            else { return attributes[0].Comment; }
        }

    }
}
