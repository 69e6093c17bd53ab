/*
 * Drives a wafer transfer robot over a CRLF-framed text socket and tracks each request through one
 * shared status. A command method checks the status through CheckRobotStatus, records its step in
 * _currentOP, sets Running, may queue an animation entry and writes one command line. Replies
 * reach OnReceiveMessage, which fails the step on any numbered _ERR and otherwise reads the text
 * according to _currentOP, setting End or Failed. The status must read End before the next guarded
 * command, while Home and Halt are sent without that check. Check-load and AWC replies also update
 * the wafer tracker and the offset fields.
 */
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Venus_Core;
using Venus_RT.Modules;
using CommonData = MECF.Framework.Common.CommonData;

namespace Venus_RT.Devices
{
    /// <summary>
    /// Manufacturer SIASUN 
    /// </summary>
    class SIASUNRobot : ITransferRobot
    {
        #region Field member

        
        /// <summary>
        /// Operation in flight. OnReceiveMessage uses it to decide how to read each reply from the
        /// controller. The default value, Idle, falls to the default branch of that switch.
        /// </summary>
        private enum OPStep
        {
            /// <summary>
            /// Reached after any step completes. Replies that come in while the step is Idle are
            /// only checked for _EVENT text, and anything else is logged as an unexpected message.
            /// </summary>
            Idle,
            /// <summary>
            /// Set only by Home. While this step is current, CheckLoad skips its status guard, and
            /// the reply that closes it must be exactly _RDY after trimming.
            /// </summary>
            Home,
            /// <summary>
            /// Goto and the other motion steps listed from here to PlaceRetract share one reply
            /// branch in OnReceiveMessage, which closes on the first reply that contains _RDY and
            /// no _ERR.
            /// </summary>
            Goto,
            MoveTo,
            /// <summary>
            /// First half of the check-load pair. A matching LOAD reply records arm A and then
            /// sends the arm-B query at once, so Status stays Running across both arms and callers
            /// see a single completion.
            /// </summary>
            CheckLoad_ArmA,
            /// <summary>
            /// Second half of the pair. Its LOAD reply records arm B, closes the pair with End and
            /// sets the homed flag.
            /// </summary>
            CheckLoad_ArmB,
            Pick,
            Place,
            /// <summary>
            /// A reply other than _RDY during this step leaves the Extending animation in place.
            /// The closing _RDY first sets the step to Idle, so the Idle animation entry is still
            /// queued then.
            /// </summary>
            PickExtend,
            PickRetract,
            PlaceExtent,
            PlaceRetract,
            /// <summary>
            /// Every reply during this step goes to QueryAwcData. It can close the step on a bare
            /// _RDY, close it on a combined data and _RDY message, or fail it.
            /// </summary>
            QueryAwc
        }

        /// <summary>
        /// Starts at Init. CheckRobotStatus refuses every command except Home while the status is
        /// Init, Running, Failed or Timeout, so only End lets a new motion start.
        /// </summary>
        private RState _status;

        /// <summary>
        /// Becomes true after a Home reply of exactly _RDY or after a finished check-load pair, and
        /// false after any numbered _ERR reply. It is only reported through IsHomed, and
        /// CheckRobotStatus relies on _status instead.
        /// </summary>
        private bool _IsHomed;
        /// <summary>
        /// Set by GetAwcMsg once a WAF_CEN line has been seen during the current AWC query. It
        /// separates a bare _RDY that carried no data from one that closes a reply that did.
        /// </summary>
        private bool _HasReceiveMsg;

        /// <summary>
        /// Cartesian X part of the last AWC offset. QueryAwc zeroes it before sending, and
        /// GetAwcMsg fills it together with offset_y from the radius and angle fields of a WAF_CEN
        /// reply.
        /// </summary>
        private double offset_x;
        private double offset_y;

        /// <summary>
        /// Serves as the socket's line terminator and is also appended by _SendCommand, so replies
        /// are split at CR LF and every outgoing command ends with CR LF.
        /// </summary>
        private const string EOF = "\r\n";

        /// <summary>
        /// Socket通信协议
        /// </summary>
        private readonly AsyncSocket _socket;
        /// <summary>
        /// Maps each module to the station number that the controller expects. Only LLA, LLB and
        /// PMA to PMF are filled in, so any other module passed to a motion method throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<ModuleName, int> _StationNumbers = new Dictionary<ModuleName, int>();
        /// <summary>
        /// Station used for every CHECK LOAD command, whatever arm is asked about.
        /// </summary>
        private readonly int _checkLoadStation = 1;

        /// <summary>
        /// Selects the reply branch in OnReceiveMessage. Command methods assign it before writing,
        /// so the first reply to a new command is already read against the new step. The reply
        /// handlers set it back to Idle when a step closes, and an _ERR reply leaves it unchanged.
        /// </summary>
        private OPStep _currentOP;

        /// <summary>
        /// Exposed as TMRobotMoveInfo. Only the background task started in the constructor writes
        /// its fields, and GetEventMsg reads its Action to decide whether an event line matters.
        /// </summary>
        private CommonData.RobotMoveInfo _robotMoveInfo = new CommonData.RobotMoveInfo();

        /// <summary>
        /// 匹配先check load指令返回值的正则表达式
        /// </summary>
        private readonly Regex _rex_check_load = new Regex(@"LOAD\s+(A|B)\s+(\w+)\s*");
        /// <summary>
        /// Group 1 holds the numeric error code. OnReceiveMessage tests this before looking at the
        /// current step, so an _ERR reply fails any operation.
        /// </summary>
        private readonly Regex _rex_error_code = new Regex(@"_ERR\s+(\d+)\s*");
        /// <summary>
        /// GetEventMsg tests this pattern only while the animation shows a pick, place, extend or
        /// retract. The sample after the pattern shows the line shape it is built for.
        /// </summary>
        private readonly Regex _rex_event_offset = new Regex(@"_EVENT\sROBOT\s[0-9|\s]*.*");//_Event Robot 123 22 12 4234 3123 A 0
        /// <summary>
        /// The lookbehind and the lazy match with a lookahead keep only the text between "_EVENT
        /// ROBOT " and the first following " B", without either marker.
        /// </summary>
        private readonly Regex _rex_event_getoffset = new Regex(@"(?<=_EVENT\sROBOT\s)(.+?)(?=\sB)");//获取偏差值
        /// <summary>
        /// The pattern is not anchored, so it matches anywhere in the text, and a combined reply
        /// that contains a WAF_CEN line also matches. Inside square brackets the pipe is an
        /// ordinary character, so each field accepts digits, minus signs, spaces and pipes.
        /// </summary>
        private readonly Regex _rex_query_awc = new Regex(@"WAF_CEN\sRT[-|0-9|\s]*LFT[-|0-9|\s]*OFFSET[-|0-9|\s]*");
        /// <summary>
        /// The lookbehind keeps only the text after "OFFSET ". GetAwcMsg splits that text on single
        /// spaces and reads the first two fields.
        /// </summary>
        private readonly Regex _rex_query_getoffset = new Regex(@"(?<=WAF_CEN\sRT[-|0-9|\s]*LFT[-|0-9|\s]*OFFSET\s)(.*)");

        //用于发送机器人推送器状态
        System.Collections.Concurrent.BlockingCollection<CommonData.RobotAnimationData> blockingCollection = new BlockingCollection<CommonData.RobotAnimationData>();
        #endregion Field member

        #region Constructor

        /// <summary>
        /// Reads the station map and the check-load station once, here. Changes to those settings
        /// take effect only when a new instance is built.
        /// </summary>
        public SIASUNRobot()//Instrument for Fixed Robot
        {
            // Replies are framed by CRLF, and _SendCommand adds the same terminator to each
            // outgoing command.
            _socket = new AsyncSocket("", EOF);
            // The controller address is read from the TM.IPAddress setting each time an instance
            // is built. No reconnect logic exists in this class.
            _socket.Connect(SC.GetStringValue("TM.IPAddress"));
            // Every received reply goes to OnReceiveMessage. That method, with the helpers it
            // calls, is where every change of a Running step to End or Failed is made.
            _socket.OnDataChanged += OnReceiveMessage;
            // Socket-level failures are routed to OnErrorHappen instead of the reply parser, so
            // they never match any reply pattern.
            _socket.OnErrorHappened += OnErrorHappen;
            // Init makes CheckRobotStatus refuse every guarded command. A Home reply of exactly
            // _RDY is what first sets End.
            _status = RState.Init;
            _IsHomed = false;//机械手初始非Home状态
            //初始化Chamber对应编号
            _StationNumbers[ModuleName.LLA] = SC.GetValue<int>("TM.LLAStationNumber");
            _StationNumbers[ModuleName.LLB] = SC.GetValue<int>("TM.LLBStationNumber");
            _StationNumbers[ModuleName.PMA] = SC.GetValue<int>("TM.PMAStationNumber");
            _StationNumbers[ModuleName.PMB] = SC.GetValue<int>("TM.PMBStationNumber");
            _StationNumbers[ModuleName.PMC] = SC.GetValue<int>("TM.PMCStationNumber");
            _StationNumbers[ModuleName.PMD] = SC.GetValue<int>("TM.PMDStationNumber");
            _StationNumbers[ModuleName.PME] = SC.GetValue<int>("TM.PMEStationNumber");
            _StationNumbers[ModuleName.PMF] = SC.GetValue<int>("TM.PMFStationNumber");
            // Replaces the initial value of 1 with the TM.CheckLoadStation setting. Assigning a
            // readonly field is allowed here because this is the constructor.
            _checkLoadStation = SC.GetValue<int>("TM.CheckLoadStation");
            // Long-lived consumer that applies animation updates one at a time, with a 600 ms
            // pause after each. The queue is unbounded, so rapid SetRobotMovingInfo calls are
            // shown in order but can lag behind the real motion.
            Task.Run(() =>
            {
                // GetConsumingEnumerable waits while the queue is empty and stops only after
                // CompleteAdding. This class never calls CompleteAdding, so the task runs for the
                // life of the process.
                foreach (CommonData.RobotAnimationData q in blockingCollection.GetConsumingEnumerable())
                {
                    // Action is taken as queued. GetEventMsg later compares it against the
                    // transfer actions to decide whether event lines are examined.
                    _robotMoveInfo.Action = q.Action;
                    // Blade1 maps to Arm_A, Both maps to Arm_AB, and anything else maps to Arm_B.
                    _robotMoveInfo.ArmTarget = (q.Hand == Hand.Blade1 ? CommonData.RobotArm.Arm_A : q.Hand == Hand.Both ? CommonData.RobotArm.Arm_AB : CommonData.RobotArm.Arm_B);
                    // For example, Blade2 at PMB gives Arm_B.PMB, Both at TM gives Arm_AB.TM, and
                    // Blade1 at LLA gives Arm_A.LLA.
                    _robotMoveInfo.BladeTarget = $"{_robotMoveInfo.ArmTarget}.{q.Target}";
                    // The pause runs after the fields are set, so each state stays visible for at
                    // least 600 ms before the next queued entry replaces it. Five queued entries
                    // therefore take at least three seconds to show.
                    Thread.Sleep(600);
                }
            }
           );
        }
        #endregion Constructor

        #region Property
        /// <summary>
        /// Running while a command is in flight, End after its closing reply, and Failed after a
        /// numbered _ERR or a failed AWC query. It stays Init until the first Home completes.
        /// </summary>
        public RState Status => _status;
        /// <summary>
        /// Reflects queued animation entries only after the background task has applied them, so it
        /// can trail the commands by several 600 ms steps.
        /// </summary>
        public CommonData.RobotMoveInfo TMRobotMoveInfo => _robotMoveInfo;
        /// <summary>
        /// Stays false from construction until a Home or a check-load pair completes, and any
        /// numbered _ERR reply resets it.
        /// </summary>
        public bool IsHomed => _IsHomed;
        /// <summary>
        /// Zero from the start of each QueryAwc until a WAF_CEN line with two integer fields has
        /// been parsed. It keeps its value after the query ends.
        /// </summary>
        public double Offset_X => offset_x;
        public double Offset_Y => offset_y;
        /// <summary>
        /// Radial offset rounded to 2 decimals. For example, x = 3 and y = 4 give 5.
        /// </summary>
        public double Offset_D => Math.Round(Math.Sqrt(Math.Pow(offset_x, 2) + Math.Pow(offset_y, 2)), 2);
        /// <summary>
        /// No speed is read from the controller, so both speed properties always return an empty
        /// string.
        /// </summary>
        public string WithWaferSpeed => "";
        public string NoWaferSpeed => "";
        /// <summary>
        /// The controller arm letter is "B" for Blade2 and "A" for any other hand value. This
        /// includes Both.
        /// </summary>
        private string Hand2Arm(Hand hand)
        {
            // Goto with Blade2 therefore ends its command in "ARM B", and Goto with Blade1 or Both
            // ends it in "ARM A".
            return hand == Hand.Blade2 ? "B" : "A";
        }
        #endregion Property

        #region Public function for machine control
        //Home：机械手复位
        public bool Home()
        {
            // Home calls no CheckRobotStatus guard, so it can be sent from Init, Failed or
            // Timeout, which is how the robot leaves those states. It is also sent while another
            // command is still Running.
            _status = RState.Running;
            // While this step is current, a CheckLoad call bypasses its status guard.
            _currentOP = OPStep.Home;
            // The return value is only the socket write result. Homing completes when a reply of
            // exactly _RDY arrives.
            return _SendCommand("HOME ALL");
        }

        //停止机器人运动
        public bool Halt() => _SendCommand("HALT");


        // arm 检查是A还是B还是都有晶圆
        public bool ReQueryLoadA() => true;
        /// <summary>
        /// Both re-query methods report success without contacting the controller. CheckLoad is the
        /// path that actually reads arm loads.
        /// </summary>
        public bool ReQueryLoadB() => true;


        //检查是A还是B还是都有晶圆
        public bool CheckLoad(Hand hand = Hand.Blade1)
        {
            // The status check is skipped when the step is Home or CheckLoad_ArmA. This lets the
            // chained arm-B query go out from the reply handler while the status is still Running.
            if (this._currentOP != OPStep.Home && this._currentOP != OPStep.CheckLoad_ArmA && !CheckRobotStatus())
            {
                // A refused check sends nothing and leaves _currentOP and _status as they were.
                return false;
            }

            // Blade2 starts directly with the arm-B query. Blade1 and Both start with arm A, which
            // then chains to arm B when its reply arrives.
            _currentOP = hand == Hand.Blade2 ? OPStep.CheckLoad_ArmB : OPStep.CheckLoad_ArmA;
            // Status stays Running across both arm queries, and only the arm-B reply sets End.
            _status = RState.Running;

            // Uses 0-based slot callers' convention nowhere here. The station is always the
            // configured check-load station.
            return _SendCommand($"CHECK LOAD {_checkLoadStation} ARM {Hand2Arm(hand)}");
        }


        //QueryAwc: 读取Awc偏差值
        public bool QueryAwc()
        {
            // Unlike the guard in CheckLoad, this one has no bypass, so the query needs the status
            // to be End.
            if (!CheckRobotStatus())
            {
                return false;
            }

            // Zeroing first means that a query that fails or returns fields that cannot be parsed
            // leaves Offset_X, Offset_Y and Offset_D at 0, not at the previous wafer's values.
            offset_x = 0;
            offset_y = 0;

            // From now on every reply goes to QueryAwcData until that method closes the step.
            _currentOP = OPStep.QueryAwc;
            _status = RState.Running;
            // Must be reset before sending, because a stale true would let a bare _RDY count as
            // success.
            _HasReceiveMsg = false;
            // The data line and the _RDY can arrive as separate replies or joined in one message.
            // QueryAwcData handles both cases.
            return _SendCommand($"RQ WAF_CEN DATA");
        }

        /// <summary> 移动机械手到指定工位
        /// 如果指定的手是AB手，就选用执行该指令时机械手上报告的ArmHasWafer属性来选择HandA/handB。
        /// </summary>
        /// <param name="name">目标工位</param>
        /// <param name="hand"></param> 
        /// <param name="slot">worker槽位 从0开始</param>
        /// <returns></returns>
        public bool Goto(ModuleName station, int slot, Hand hand)
        {
            // Guarded commands need Status to be End. A false return here means nothing was sent
            // and no state changed.
            if (!CheckRobotStatus())
            {
                return false;
            }

            // The shared motion branch of OnReceiveMessage closes this step on _RDY and passes
            // _EVENT lines to GetEventMsg meanwhile.
            _currentOP = OPStep.Goto;
            // From here until the closing reply, CheckRobotStatus refuses any other guarded
            // command, so a second request is rejected, not queued.
            _status = RState.Running;
            //下发目标工位给机器人
            SetRobotMovingInfo(CommonData.RobotAction.Moving, hand, station);

            // Callers pass 0-based slots, and the controller counts slots from 1. For example,
            // slot 0 is sent as SLOT 1.
            return _SendCommand($"GOTO N {_StationNumbers[station]} R RE Z DOWN SLOT {slot + 1} ARM {Hand2Arm(hand)}");
        }

        /// <summary>
        /// 移动机械手
        /// </summary>
        /// <param name="modStnFrom">起始工位</param>
        /// <param name="modStnTo">目标工位</param>
        /// <param name="hand"></param>
        /// <returns></returns>
        public bool MoveTo(ModuleName stnFrom, ModuleName stnTo, Hand hand)
        {
            // This method uses the same guard as the other motion commands, and nothing is sent
            // when the guard fails.
            if (!CheckRobotStatus())
            {
                return false;
            }

            // Shares the Goto reply branch, so it also ends on the first reply that contains _RDY
            // and no _ERR.
            _currentOP = OPStep.MoveTo;
            _status = RState.Running;
            // Moves between two stations. No slot is given, and no animation update is queued.
            return _SendCommand($"XFER ARM {Hand2Arm(hand)} {_StationNumbers[stnFrom]} {_StationNumbers[stnTo]}");
        }

        /// <summary>
        /// First half of a split pick. Status must reach End between the two halves, because
        /// PickRetract is guarded like every motion command.
        /// </summary>
        public bool PickExtend(ModuleName chamber, int slot, Hand hand)
        {
            if (!CheckRobotStatus())
            {
                return false;
            }

            // A reply other than _RDY while this step is current keeps the Extending animation,
            // and the closing _RDY queues Idle.
            _currentOP = OPStep.PickExtend;
            _status = RState.Running;
            //设置机器人对目标工位进行动作
            SetRobotMovingInfo(CommonData.RobotAction.Extending, hand, chamber);
            // ENRT tells the controller to stop at the extended position. STRT in the matching
            // retract command finishes from there. Both carry the same station, slot and arm.
            return _SendCommand($"PICK {_StationNumbers[chamber]} SLOT {slot + 1} ARM {Hand2Arm(hand)} ENRT NR");
        }

        /// <summary>
        /// Second half of the split pick. It is refused unless the extend half has already ended
        /// with End.
        /// </summary>
        public bool PickRetract(ModuleName chamber, int slot, Hand hand)
        {
            if (!CheckRobotStatus())
            {
                return false;
            }

            // Reply handling is the common motion branch, where _RDY sets Idle and End and queues
            // an Idle animation entry.
            _currentOP = OPStep.PickRetract;
            _status = RState.Running;
            //设置机器人对目标工位进行动作
            SetRobotMovingInfo(CommonData.RobotAction.Retracting, hand, chamber);
            // For example, slot 2 with Blade1 becomes "PICK" with the chamber's station number,
            // then "SLOT 3 ARM A STRT NR".
            return _SendCommand($"PICK {_StationNumbers[chamber]} SLOT {slot + 1} ARM {Hand2Arm(hand)} STRT NR");
        }

        /// <summary>
        /// First half of a split place. The station, slot and arm fields are built the same way as
        /// in PickExtend.
        /// </summary>
        public bool PlaceExtend(ModuleName chamber, int slot, Hand hand)
        {
            if (!CheckRobotStatus())
            {
                return false;
            }

            // A reply other than _RDY while this step is current keeps the Extending animation in
            // place.
            _currentOP = OPStep.PlaceExtent;
            _status = RState.Running;
            //设置机器人对目标工位进行动作
            SetRobotMovingInfo(CommonData.RobotAction.Extending, hand, chamber);
            // The place variant of the ENRT/STRT split. Here, too, the slot is converted from
            // 0-based to 1-based.
            return _SendCommand($"PLACE {_StationNumbers[chamber]} SLOT {slot + 1} ARM {Hand2Arm(hand)} ENRT NR");
        }

        /// <summary>
        /// Second half of the split place. It is guarded like the others, so the extend half must
        /// have ended with End first.
        /// </summary>
        public bool PlaceRetract(ModuleName chamber, int slot, Hand hand)
        {
            if (!CheckRobotStatus())
            {
                return false;
            }

            _currentOP = OPStep.PlaceExtent;
            _status = RState.Running;
            //设置机器人对目标工位进行动作
            SetRobotMovingInfo(CommonData.RobotAction.Retracting, hand, chamber);
            // Sends the same fields as the extend command, with STRT in place of ENRT.
            return _SendCommand($"PLACE {_StationNumbers[chamber]} SLOT {slot + 1} ARM {Hand2Arm(hand)} STRT NR");
        }

        /// <summary>
        /// Robot取程序处于工位
        /// </summary>
        /// <param name="station">工位</param>
        /// <param name="slot">worker槽位 从0开始</param>
        /// <param name="hand">机械手</param>
        /// <returns></returns>
        public bool Pick(ModuleName station, int slot, Hand hand)
        {
            if (!CheckRobotStatus())
            {
                return false;
            }

            // Single-command pick that uses the reply branch shared with Goto and the split steps.
            _currentOP = OPStep.Pick;
            _status = RState.Running;

            //设置机器人对目标工位进行动作
            SetRobotMovingInfo(CommonData.RobotAction.Pickiing, hand, station);

            // Full pick in one command. The step finishes on the next "_RDY" that carries no
            // "_ERR".
            return _SendCommand($"PICK {_StationNumbers[station]} SLOT {slot + 1} ARM {Hand2Arm(hand)}");
        }


        /// <summary>
        /// Full place in one command and the counterpart of Pick. As with Pick, slot 0 is sent as
        /// SLOT 1.
        /// </summary>
        public bool Place(ModuleName station, int slot, Hand hand)
        {
            if (!CheckRobotStatus())
            {
                return false;
            }

            // The Placeing animation entry queued below is replaced by Idle once the closing _RDY
            // arrives.
            _currentOP = OPStep.Place;
            _status = RState.Running;

            //设置机器人对目标工位进行动作
            SetRobotMovingInfo(CommonData.RobotAction.Placeing, hand, station);
            return _SendCommand($"PLACE {_StationNumbers[station]} SLOT {slot + 1} ARM {Hand2Arm(hand)}");
        }

        /// <summary>
        /// Returns the socket write result only. Completion is reported later through
        /// OnReceiveMessage, which sets Status to End or Failed.
        /// </summary>
        private bool _SendCommand(string cmd)
        {
            // Logging comes before the write, so the log holds every attempted command even when
            // the write fails.
            LOG.WriteSingeLine(eEvent.INFO_TM_ROBOT, ModuleName.TM, $"Send Command to SIASUN TM Robot: {cmd}");
            // Callers pass bare command text. For example, "HALT" goes out as HALT followed by CR
            // and LF.
            return _socket.Write(cmd + EOF);
        }

        /// <summary>
        /// 检查机械手状态
        /// </summary>
        /// <returns>true: 机械手正常 false：机械手异常</returns>
        private bool CheckRobotStatus()
        {
            // Each refusal writes one log entry that names the reason and leaves all state
            // untouched.
            if (Status == RState.Init)
            {
                LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, $"TM Robot is not homed, please home first.");
                return false;
            }

            // Running covers every in-flight command, so guarded commands never overlap.
            if (Status == RState.Running)
            {
                LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, $"TM Robot is busy, please wait a minute");
                return false;
            }

            // Home does not call this method, so it can still be sent to recover from these
            // states.
            if (Status == RState.Failed || Status == RState.Timeout)
            {
                LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, $"TM Robot has a error, please check and fix the hardware issue and home it");
                return false;
            }

            // Reached for End and for any other RState value not tested above.
            return true;
        }

        /// <summary>
        /// 接收Socket返回的消息
        /// </summary>
        /// <param name="RevMsg"></param>
        private void OnReceiveMessage(string RevMsg)
        {
            // Every reply is logged with the step it is read against, which lets log readers pair
            // replies with commands.
            LOG.WriteSingeLine(eEvent.INFO_TM_ROBOT, ModuleName.TM, $"Receive message from SIASUN TM Robot: {RevMsg}, while {_currentOP}");
            // The pattern needs _ERR followed by whitespace and digits, so text such as a bare
            // "_ERR" does not take this path.
            if (_rex_error_code.IsMatch(RevMsg))
            {
                _IsHomed = false; //如果报错了， 就认为机器人还没有home
                // Failed blocks every guarded command until Home is sent again and completes.
                _status = RState.Failed;
                Match mat = _rex_error_code.Match(RevMsg);
                // For "_ERR 7307" the group holds "7307", which ErrorMessageHandler looks up in
                // its code table.
                ErrorMessageHandler(mat.Groups[1].Value);
                // The step variable keeps its value, and the next command that assigns _currentOP
                // replaces it.
                return;
            }

            // Dispatch depends on the step set by the last command, not on the shape of the reply.
            switch (_currentOP)
            {

                case OPStep.Goto:   //获取指令执行的结果
                case OPStep.MoveTo:
                case OPStep.Pick:
                case OPStep.Place:
                case OPStep.PickExtend:
                case OPStep.PickRetract:
                case OPStep.PlaceExtent:
                case OPStep.PlaceRetract:
                    // The second test accepts replies in which "_RDY" arrives joined to other
                    // text, such as a preceding event line.
                    if (RevMsg.Trim() == "_RDY" || (RevMsg.Contains("_RDY") && !RevMsg.Contains("_ERR")))
                    {
                        // Resetting to Idle sends later unsolicited lines to the default branch
                        // instead of this one.
                        _currentOP = OPStep.Idle;
                        _status = RState.End;
                    }
                    //位置返回
                    else if (RevMsg.Trim().Contains("_EVENT"))
                    {
                        // Event lines during a motion are passed on without any change to the
                        // status, so the step stays Running.
                        GetEventMsg(RevMsg);
                    }
                    else
                    {
                        // An unexpected reply is only logged, and the status stays Running until a
                        // reply with _RDY or a numbered _ERR arrives.
                        ReportWrongMsg(RevMsg);
                    }
                    // Once _RDY has set the step to Idle, this returns the animation to Idle.
                    // While an extend step is still running, the animation keeps the extended
                    // pose.
                    if (_currentOP != OPStep.PickExtend && _currentOP != OPStep.PlaceExtent) { SetRobotMovingInfo(CommonData.RobotAction.Idle, Hand.Both, ModuleName.TM); }
                    break;

                case OPStep.Home:
                    // Only an exact "_RDY" completes Home. Any other text is logged, and the
                    // status stays Running.
                    if (RevMsg.Trim() == "_RDY")
                    {
                        // Closing Home sets Idle, End and the homed flag together, and that
                        // unlocks all guarded commands.
                        _currentOP = OPStep.Idle;
                        _status = RState.End;
                        _IsHomed = true;
                        // The Done action with the System target marks the end of homing in the
                        // animation queue.
                        SetRobotMovingInfo(CommonData.RobotAction.Done, Hand.Both, ModuleName.System);
                    }
                    else
                    {
                        ReportWrongMsg(RevMsg);
                    }

                    break;

                case OPStep.CheckLoad_ArmA:
                    // Replies that do not match are logged, and the step keeps waiting for a LOAD
                    // line.
                    if (_rex_check_load.IsMatch(RevMsg))
                    {
                        // Arm A is recorded before the arm-B query is sent, so any wafer found on
                        // arm A is created even if the second query later fails.
                        GetCheckLoadResult(RevMsg);
                        // Chains the arm-B query. Its guard lets it through because the step is
                        // still CheckLoad_ArmA.
                        CheckLoad(Hand.Blade2);
                    }
                    else
                    {
                        ReportWrongMsg(RevMsg);
                    }
                    break;

                case OPStep.CheckLoad_ArmB:
                    // Replies that do not match are ignored here without a log entry. The status
                    // stays Running until a LOAD reply arrives.
                    if (_rex_check_load.IsMatch(RevMsg))
                    {
                        // For "LOAD B ON" a wafer is created in TM slot 1 before the pair is
                        // closed.
                        GetCheckLoadResult(RevMsg);
                        _currentOP = OPStep.Idle;
                        _status = RState.End;
                        // A finished check-load sequence also marks the robot as homed.
                        _IsHomed = true;
                    }
                    break;

                case OPStep.QueryAwc:
                    // All AWC reply handling, including closing or failing the step, happens in
                    // QueryAwcData.
                    QueryAwcData(RevMsg);
                    break;

                // Reached when the step is Idle, for example for unsolicited lines after a command
                // has closed.
                default:
                    if (RevMsg.Contains("_EVENT"))
                    {
                        // Event lines are still examined here, although GetEventMsg acts only
                        // while the animation shows a transfer action.
                        GetEventMsg(RevMsg);
                    }
                    else { ReportWrongMsg(RevMsg); }
                    break;
            }
        }

        /// <summary>
        /// 解析CheckLoad的返回结果 并修改WM中相应手臂状态
        /// </summary>
        /// <param name="strRev"></param>
        private void GetCheckLoadResult(string strRev)
        {
            // Arm A maps to TM slot 0 and arm B maps to slot 1. Only "ON" creates a wafer. Any
            // other state leaves existing wafer records untouched.
            Match mat = _rex_check_load.Match(strRev);
            // Group 1 is the arm letter, A or B, and group 2 is the word that follows it.
            string handstr = mat.Groups[1].Value; //A or B
            // The comparison is exact and case-sensitive, so a lower-case "on" creates nothing. A
            // wafer created for arm A goes to TM slot 0 with status Process.
            if (mat.Groups[2].Value == "ON")
            {
                //手上检测到晶圆时，在对应机械手的手上创建晶圆
                WaferManager.Instance.CreateWafer(ModuleName.TM, handstr == "A" ? 0 : 1, WaferStatus.Process);
            }
        }

        /// <summary>
        /// 接收Socket发生异常
        /// </summary>
        /// <param name="args"></param>
        private void OnErrorHappen(ErrorEventArgs args)
        {
            // The TM module is told first and the log is written after. A socket error does not
            // set Failed, so a Running command stays Running.
            RouteManager.Instance.TM.PostMsg(TMEntity.MSG.Error);
            // The log names the step that was in flight when the error happened.
            LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, $"SIASUN TM Robot Error: {args.Reason} while {_currentOP}");
        }

        /// <summary>
        /// 接到不明指令时上报
        /// </summary>
        /// <param name="revMsg"></param>
        private void ReportWrongMsg(string revMsg)
        {
            // Logs at error level but changes no state, so the step and the status remain as they
            // were.
            LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, $"Receive wrong message:{revMsg} while {_currentOP}");
        }

        /// <summary>
        /// Translates a numeric controller code into log text. Every known code is logged at error
        /// level, including the ones that describe success or information. Unknown numbers fall to
        /// the default text, and text that is not a number is logged as a parse failure.
        /// </summary>
        private void ErrorMessageHandler(string errCode)
        {
            // Any text that int.TryParse accepts reaches the table, including a leading sign or
            // surrounding spaces, although the reply pattern only ever supplies digits.
            if (int.TryParse(errCode, out int code))
            {
                // Each case fills this with "_Err", the code and a fixed text, for example "_Err
                // 607: " followed by the case text, and writes it to the log once.
                string strerror;
                // The cases are not in numeric order, but a switch matches by value, so their
                // order has no effect.
                switch (code)
                {
                    // Codes 607 and 608 are the upper and lower hard limits of the robot body.
                    case 607:
                        strerror = "_Err " + errCode + ": 本体上硬限位";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 608:
                        strerror = "_Err " + errCode + ": 本体下硬限位";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 814:
                        strerror = "_Err " + errCode + ": 当前姿态下直线速度不可达:轴";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 840:
                        strerror = "_Err " + errCode + ": 已发生系统错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 901 and 902 report emergency stops, from the main cabinet and from the
                    // teach pendant.
                    case 901:
                        strerror = "_Err " + errCode + ": 主电柜急停启动";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 902:
                        strerror = "_Err " + errCode + ": 示教盒急停启动";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 904:
                        strerror = "_Err " + errCode + ": 用户报警信息应用类型不合法";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 905:
                        strerror = "_Err " + errCode + ": 用户报警信息";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 999:
                        strerror = "_Err " + errCode + ": 报警码";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 862:
                        strerror = "_Err " + errCode + ": 驱动器 RDY 信号断开";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 1862 to 1865 report lost nodes, covering drives ID1 to ID3 and the IO
                    // board CAN node.
                    case 1862:
                        strerror = "_Err " + errCode + ": 驱动器ID1节点断开";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1863:
                        strerror = "_Err " + errCode + ": 驱动器ID2节点断开";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1864:
                        strerror = "_Err " + errCode + ": 驱动器ID3节点断开";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1865:
                        strerror = "_Err " + errCode + ": IO板CAN节点断开";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Code 3001 reports a collision and tells the operator to cancel to recover.
                    case 3001:
                        strerror = "_Err " + errCode + ": 系统发生碰撞，按取消恢复";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7300 and 7301 refuse the rotation and the extend-retract signals.
                    case 7300:
                        strerror = "_Err " + errCode + ": 旋转信号不允许";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7301:
                        strerror = "_Err " + errCode + ": 伸缩信号不允许";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1005:
                        strerror = "_Err " + errCode + ": 信号量";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 1050 to 1063 concern job loading and storage. Several of them, such as
                    // 1055 and 1062, report completion rather than a fault, but they still fail
                    // the step, because the caller has already set Failed.
                    case 1050:
                        strerror = "_Err " + errCode + ": 作业输入过快，请稍候";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1051:
                        strerror = "_Err " + errCode + ": 读取CF 卡作业失败，请确认";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1052:
                        strerror = "_Err " + errCode + ": 作业写入CF 卡异常，请确认";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1053:
                        strerror = "_Err " + errCode + ": 作业格式错误，请确认";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1055:
                        strerror = "_Err " + errCode + ": 作业传输完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1056:
                        strerror = "_Err " + errCode + ": CF 卡无匹配作业库，打开失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1057:
                        strerror = "_Err " + errCode + ": 数据传输中，请等待";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1058:
                        strerror = "_Err " + errCode + ": 机器人作业认证文件不存在";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1059:
                        strerror = "_Err " + errCode + ": 是否全部覆盖机器人作业";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1060:
                        strerror = "_Err " + errCode + ": 无法获得机器人执行状态";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1061:
                        strerror = "_Err " + errCode + ": 作业初始化中，请等完成提示";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1062:
                        strerror = "_Err " + errCode + ": 作业初始化完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1063:
                        strerror = "_Err " + errCode + ": 数据库DBLIST 异常，请确认";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 1800:
                        strerror = "_Err " + errCode + ": ethercat提示";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 2001 to 2250 concern job execution, the job stack and arm position
                    // limits.
                    case 2001:
                        strerror = "_Err " + errCode + ": 作业为空";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2002:
                        strerror = "_Err " + errCode + ": 作业不存在";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2010:
                        strerror = "_Err " + errCode + ": 执行错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2011:
                        strerror = "_Err " + errCode + ": 设备异常停止";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2014:
                        strerror = "_Err " + errCode + ": 后台作业非法执行";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2016:
                        strerror = "_Err " + errCode + ": 后台程序正在执行，禁止编辑";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2020:
                        strerror = "_Err " + errCode + ": 手臂位置越界";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2040:
                        strerror = "_Err " + errCode + ": 手臂异常停止";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2200:
                        strerror = "_Err " + errCode + ": 输出端口 NO.不存在";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2203:
                        strerror = "_Err " + errCode + ": 无效输入 NO.不存在";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2204:
                        strerror = "_Err " + errCode + ": 输入端口 NO.不存在";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2212:
                        strerror = "_Err " + errCode + ": 组IO通讯异常";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2214:
                        strerror = "_Err " + errCode + ": 组IO扫描代码内部错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2223:
                        strerror = "_Err " + errCode + ": 主作业登记成功";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2224:
                        strerror = "_Err " + errCode + ": 此次主作业登记未成功";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2225:
                        strerror = "_Err " + errCode + ": 未找到主作业";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2236:
                        strerror = "_Err " + errCode + ": 指令指针错,行号:";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2238:
                        strerror = "_Err " + errCode + ": 指令不存在,行号:";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2240:
                        strerror = "_Err " + errCode + ": 作业调用本身:";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2241:
                        strerror = "_Err " + errCode + ": 手臂作业不存在:";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2243:
                        strerror = "_Err " + errCode + ": 子程序没有RET指令:";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2246:
                        strerror = "_Err " + errCode + ": 请手动移动机器人到启动位置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2247:
                        strerror = "_Err " + errCode + ": 作业堆栈已清空，可以正常启动";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2248:
                        strerror = "_Err " + errCode + ": 外部暂停中，不能运动机器人";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2249:
                        strerror = "_Err " + errCode + ": 需要先清空作业堆栈";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2250:
                        strerror = "_Err " + errCode + ": 运行堆栈超界:";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 2500 to 2502 carry their own English text after the Chinese.
                    case 2500:
                        strerror = "_Err " + errCode + ": MCURV COMMAND,ERRORCODE(MCURV命令,错误代码)";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2501:
                        strerror = "_Err " + errCode + ": MCURV ARGUMENT ERROR(MCURV 参数错误)";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2502:
                        strerror = "_Err " + errCode + ": MCURV WAIT ABORTED(MCURV 等待终止)";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2850:
                        strerror = "_Err " + errCode + ": 离线模式中，禁止此按键操作";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2857:
                        strerror = "_Err " + errCode + ": 请切换为离线示教模式";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2858:
                        strerror = "_Err " + errCode + ": 离线模式异常，请确认";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 2901:
                        strerror = "_Err " + errCode + ": 请选择循环类型";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes from 3000 upward mix job, joint and configuration messages, and 3100
                    // and 3120 are joint position and speed limits.
                    case 3000:
                        strerror = "_Err " + errCode + ": 当前作业不存在:";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 3053:
                        strerror = "_Err " + errCode + ": 指令没找到";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 3100:
                        strerror = "_Err " + errCode + ": 关节 N 位置超界";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 3120:
                        strerror = "_Err " + errCode + ": 关节 N 速度超界";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 3200:
                        strerror = "_Err " + errCode + ": 指令修改错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 4011:
                        strerror = "_Err " + errCode + ": 配置界面出现错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 4021:
                        strerror = "_Err " + errCode + ": 输入参数错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 4022:
                        strerror = "_Err " + errCode + ": 输入配置参数超界";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 4028:
                        strerror = "_Err " + errCode + ": 应用修改,重启后自动清用户参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 4029:
                        strerror = "_Err " + errCode + ": 配置已更改，重启后生效";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 4030:
                        strerror = "_Err " + errCode + ": 配置没有被修改";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 4032:
                        strerror = "_Err " + errCode + ": 型号修改,重启后自动清系统参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 4035:
                        strerror = "_Err " + errCode + ": 配置已修改,请等待保存完毕提示";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 5001:
                        strerror = "_Err " + errCode + ": 示教上锁";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 5300 and 5400 log the same text apart from the number.
                    case 5300:
                        strerror = "_Err " + errCode + ": 系统异常停止";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 5400:
                        strerror = "_Err " + errCode + ": 系统异常停止";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 6660:
                        strerror = "_Err " + errCode + ": 请先下电再操作";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 6661:
                        strerror = "_Err " + errCode + ": 数据下载中";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 6662:
                        strerror = "_Err " + errCode + ": 数据下载完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 6673:
                        strerror = "_Err " + errCode + ": 请等待日志数据同步";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 6674:
                        strerror = "_Err " + errCode + ": 日志同步完成,可以写入文件";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 6675:
                        strerror = "_Err " + errCode + ": 已恢复日志记录";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 6676:
                        strerror = "_Err " + errCode + ": 日志写入完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // The codes below 1000, from 100 to 887, are placed after the four-digit ones,
                    // which has no effect on matching.
                    case 100:
                        strerror = "_Err " + errCode + ": 手臂电源上电失败（手臂电源未打开）";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 201:
                        strerror = "_Err " + errCode + ": 内存数据缓冲区超界";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 220:
                        strerror = "_Err " + errCode + ": 程序缓冲区错";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 314:
                        strerror = "_Err " + errCode + ": 输出数据超界";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 320:
                        strerror = "_Err " + errCode + ": 数据帧错 (串口)";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 322:
                        strerror = "_Err " + errCode + ": 接收缓冲区满串口";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 340:
                        strerror = "_Err " + errCode + ": 自动清内存:版本号不匹配";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 341:
                        strerror = "_Err " + errCode + ": 自动清内存:系统参数不匹配";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 710:
                        strerror = "_Err " + errCode + ": 无效的数值字符串";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 857:
                        strerror = "_Err " + errCode + ": 报警中,请先取消报警";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 872:
                        strerror = "_Err " + errCode + ": 减速比被更改";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 882:
                        strerror = "_Err " + errCode + ": 总线参数设置异常:";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 886:
                        strerror = "_Err " + errCode + ": 总线优化参数保存完毕，重启生效";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 887:
                        strerror = "_Err " + errCode + ": 码盘值清除完毕，重启生效";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7159 and 7163 carry success texts but arrive through the _ERR path, so
                    // the step has already been marked Failed.
                    case 7159:
                        strerror = "_Err " + errCode + ": MOTION 执行结束";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7163:
                        strerror = "_Err " + errCode + ": 数据设置成功";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7164:
                        strerror = "_Err " + errCode + ": 数据设置不成功，请先下使能";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7306 to 7319 cover out-of-range slot and station numbers and
                    // unrecognised query parameters. Codes 7307, 7312, 7313 and 7314 name the
                    // GOTO, PICK, PLACE and XFER commands built above, so a wrong _StationNumbers
                    // entry shows up here.
                    case 7306:
                        strerror = "_Err " + errCode + ": SLOT槽位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7307:
                        strerror = "_Err " + errCode + ": GOTO 工位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7308:
                        strerror = "_Err " + errCode + ": 不支持的传感器类型";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7312:
                        strerror = "_Err " + errCode + ": PICK工位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7313:
                        strerror = "_Err " + errCode + ": PLACE工位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7314:
                        strerror = "_Err " + errCode + ": XFER工位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7315:
                        strerror = "_Err " + errCode + ": REMOVE不支持的IO类型";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7316:
                        strerror = "_Err " + errCode + ": RQ INTLCK不识别的参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7317:
                        strerror = "_Err " + errCode + ": RQ IO不识别的参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7319:
                        strerror = "_Err " + errCode + ": RQ STN工位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7320 to 7323, and later 7363 to 7368, report sensor or signal
                    // parameters that have not been set on the controller.
                    case 7320:
                        strerror = "_Err " + errCode + ": wafre(WAF_SEN)参数未设置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7321:
                        strerror = "_Err " + errCode + ": wafex(RETRACT_PIN)参数未设置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7322:
                        strerror = "_Err " + errCode + ": svlv(SBIT_SVLV_SEN)参数未设置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7323:
                        strerror = "_Err " + errCode + ": ens(EX_ENABLE)参数未设置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7324:
                        strerror = "_Err " + errCode + ": RQ命令不支持的参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7325:
                        strerror = "_Err " + errCode + ": SET INTLOCK WAF_SEN参数错";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7326:
                        strerror = "_Err " + errCode + ": SET INTLOCK RZ参数错";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7327:
                        strerror = "_Err " + errCode + ": SET INTLOCK参数错";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7328:
                        strerror = "_Err " + errCode + ": SET IO ECHO参数错";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7329:
                        strerror = "_Err " + errCode + ": SET IO STATE不支持";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7330:
                        strerror = "_Err " + errCode + ": SET IO不支持的参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7331:
                        strerror = "_Err " + errCode + ": SET STN工位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7332:
                        strerror = "_Err " + errCode + ": 手臂参数读取错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7333:
                        strerror = "_Err " + errCode + ": WAF_SEN不识别的参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7334:
                        strerror = "_Err " + errCode + ": SET不支持的传感器类型";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7335:
                        strerror = "_Err " + errCode + ": SET 指令输入不完整";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7336:
                        strerror = "_Err " + errCode + ": STORE IO命令不支持该参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7337:
                        strerror = "_Err " + errCode + ": STORE LOAD命令不支持该参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7338:
                        strerror = "_Err " + errCode + ": STORE STN指令工位号大于20";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7339:
                        strerror = "_Err " + errCode + ": STORE STN命令手臂参数错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7340:
                        strerror = "_Err " + errCode + ": STORE不支持的传感器类型";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7341:
                        strerror = "_Err " + errCode + ": STORE指令输入不完整";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7342:
                        strerror = "_Err " + errCode + ": 无法识别的命令";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7343:
                        strerror = "_Err " + errCode + ": HOME参数未指定";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7344:
                        strerror = "_Err " + errCode + ": GOTO指令R轴参数未指定";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7345:
                        strerror = "_Err " + errCode + ": GOTO指令Z轴参数未指定";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7346:
                        strerror = "_Err " + errCode + ": ARM参数错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7347:
                        strerror = "_Err " + errCode + ": GOTO指令未指定参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7349:
                        strerror = "_Err " + errCode + ": MOVE指令未指定模式或轴";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7350:
                        strerror = "_Err " + errCode + ": MOVE 指令中字段名字错";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7351:
                        strerror = "_Err " + errCode + ": PICK未指定参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7352:
                        strerror = "_Err " + errCode + ": PLACE未指定参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7353:
                        strerror = "_Err " + errCode + ": REMOVE未指定参数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7354:
                        strerror = "_Err " + errCode + ": 指令执行未结束";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7355:
                        strerror = "_Err " + errCode + ": GOTO指令未指定工位号";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7356:
                        strerror = "_Err " + errCode + ": PICK指令未指定工位号";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7357:
                        strerror = "_Err " + errCode + ": PLACE指令未指定工位号";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7358:
                        strerror = "_Err " + errCode + ": ABS未指定数值";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7359:
                        strerror = "_Err " + errCode + ": REL未指定数值";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7360:
                        strerror = "_Err " + errCode + ": 没有指定主程序";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7361:
                        strerror = "_Err " + errCode + ": 当前没有打开作业";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7362:
                        strerror = "_Err " + errCode + ": 当前作业不是主作业";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7363:
                        strerror = "_Err " + errCode + ": ex_ena(EX_ENABLE_SEN)参数未设置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7364:
                        strerror = "_Err " + errCode + ": stable(STABLE_ SIGNAL)参数未设置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7365:
                        strerror = "_Err " + errCode + ":  WPS参数未设置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7366:
                        strerror = "_Err " + errCode + ": 系统处于非启动状态";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7367:
                        strerror = "_Err " + errCode + ": extend(EX_SIGNAL)参数未设置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7368:
                        strerror = "_Err " + errCode + ": retract(RE_ SIGNAL)参数未设置";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7371 to 7374 are wafer presence checks before and after place and
                    // pick, and they are how a missing or unexpected wafer shows up in the log.
                    case 7371:
                        strerror = "_Err " + errCode + ": place动作前：未检测到晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7372:
                        strerror = "_Err " + errCode + ": pick动作前：检测到晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7373:
                        strerror = "_Err " + errCode + ": place动作后：检测到晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7374:
                        strerror = "_Err " + errCode + ": pick动作后：未检测到晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7375:
                        strerror = "_Err " + errCode + ": 系统未上电或当前不是执行模式";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7376:
                        strerror = "_Err " + errCode + ": 参数中存在非数字";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7379:
                        strerror = "_Err " + errCode + ": SS_OFFSET开关左右PAN不一致";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7380 and 7381 report a wafer still on the right or left finger after a
                    // pick.
                    case 7380:
                        strerror = "_Err " + errCode + ": PICK动作后右手指有晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7381:
                        strerror = "_Err " + errCode + ": PICK动作后左手指有晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7385 to 7390 are drive alarms for IDs 1 to 4 and an IO board alarm.
                    case 7385:
                        strerror = "_Err " + errCode + ": 驱动器异常停止";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7386:
                        strerror = "_Err " + errCode + ": 驱动器ID1报警";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7387:
                        strerror = "_Err " + errCode + ": 驱动器ID2报警";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7388:
                        strerror = "_Err " + errCode + ": 驱动器ID3报警";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7389:
                        strerror = "_Err " + errCode + ": 驱动器ID4报警";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7390:
                        strerror = "_Err " + errCode + ": IO板报警";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7391 to 7399 relate to AWC, covering station range, excessive
                    // deviation, calibration, trigger radius and latched data count.
                    case 7391:
                        strerror = "_Err " + errCode + ": AWC工位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7392:
                        strerror = "_Err " + errCode + ": 偏差过大AWC报警";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7393:
                        strerror = "_Err " + errCode + ": 标定失败，请重新标定";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7398:
                        strerror = "_Err " + errCode + ": 触发点计算半径有误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7399:
                        strerror = "_Err " + errCode + ": 驱动器锁存AWC数据个数有误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7401:
                        strerror = "_Err " + errCode + ": 手指上可能有晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7402:
                        strerror = "_Err " + errCode + ": 手指上可能无晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7403 and 7404 say the current load state, ON or OFF, is not correct.
                    case 7403:
                        strerror = "_Err " + errCode + ": load当前状态为ON，不正确";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7404:
                        strerror = "_Err " + errCode + ": load当前状态为OFF，不正确";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7405:
                        strerror = "_Err " + errCode + ": 当前slot不存在！";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7406:
                        strerror = "_Err " + errCode + ": 工位号超出预定范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7407:
                        strerror = "_Err " + errCode + ": 中间位高度设置不正确";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7408:
                        strerror = "_Err " + errCode + ": PAN参数设置不正确";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7414:
                        strerror = "_Err " + errCode + ": 当前工位左低右高";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7416:
                        strerror = "_Err " + errCode + ": GOTO未指定,当前手臂工位不确定";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7417:
                        strerror = "_Err " + errCode + ": 指令工位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7418:
                        strerror = "_Err " + errCode + ": z_waf或lower设置为负数";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7482:
                        strerror = "_Err " + errCode + ": PLACE动作前右手指检测到晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7483:
                        strerror = "_Err " + errCode + ": PLACE动作前左手指检测到晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7494:
                        strerror = "_Err " + errCode + ": 等待设备上电超时";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7495:
                        strerror = "_Err " + errCode + ": ID1码盘反馈错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7496:
                        strerror = "_Err " + errCode + ": ID2码盘反馈错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7497:
                        strerror = "_Err " + errCode + ": ID3码盘反馈错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7501:
                        strerror = "_Err " + errCode + ": 右手指有晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7502:
                        strerror = "_Err " + errCode + ": 左手指没有晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7503:
                        strerror = "_Err " + errCode + ": 左手指有晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7504:
                        strerror = "_Err " + errCode + ": 右手指没有晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7505:
                        strerror = "_Err " + errCode + ": 左右手指都没有晶圆";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Code 7507 is the out-of-range code for CHECK LOAD, whose station comes from
                    // the TM.CheckLoadStation setting.
                    case 7507:
                        strerror = "_Err " + errCode + ": CHECK LOAD 工位号超范围";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7556:
                        strerror = "_Err " + errCode + ": RWK 返回值错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7602 to 7605 report a damaged wafer on the left or right hand,
                    // labelled ex or re.
                    case 7602:
                        strerror = "_Err " + errCode + ": ex左手晶圆损坏";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7603:
                        strerror = "_Err " + errCode + ": ex右手晶圆损坏";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7604:
                        strerror = "_Err " + errCode + ": re左手晶圆损坏";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7605:
                        strerror = "_Err " + errCode + ": re右手晶圆损坏";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Code 7606 reports that the AWC correction data is empty.
                    case 7606:
                        strerror = "_Err " + errCode + ": awc纠偏数据为空";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7900:
                        strerror = "_Err " + errCode + ": 在手臂下电状态下,调用规划或运动中机器人进入下电状态";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7901:
                        strerror = "_Err " + errCode + ": 手动速度未处于微动,低速,中速,高速";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7902:
                        strerror = "_Err " + errCode + ": 离线编程，指令数据长度不够";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7903:
                        strerror = "_Err " + errCode + ": 离线编程接口未接受得到数据";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7904:
                        strerror = "_Err " + errCode + ": 离线编程IO参数超过限制(+/-100)";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7905:
                        strerror = "_Err " + errCode + ": 直线运动,目标速度小于1e-5";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7906:
                        strerror = "_Err " + errCode + ": 直线运动,最大加速度小于1e-5";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7906 and 7907 log the same text apart from the number.
                    case 7907:
                        strerror = "_Err " + errCode + ": 直线运动,最大加速度小于1e-5";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7908:
                        strerror = "_Err " + errCode + ": 外部轴,目标速度小于1e-5";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7909:
                        strerror = "_Err " + errCode + ": 直线运动最大速度过小,小于1e-5";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7910:
                        strerror = "_Err " + errCode + ": TCP发送失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7913:
                        strerror = "_Err " + errCode + ": 通信缓存空间不足";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7914:
                        strerror = "_Err " + errCode + ": 各工位AWC Mode不一致";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7915:
                        strerror = "_Err " + errCode + ": 写字符串失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7916:
                        strerror = "_Err " + errCode + ": 手臂T值与工位T相差较大";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7917:
                        strerror = "_Err " + errCode + ": 请检查手臂姿态";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7918:
                        strerror = "_Err " + errCode + ": 请检查当前AB手标志位";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7919:
                        strerror = "_Err " + errCode + ": 目标GOTO角度并非当前工位";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7981:
                        strerror = "_Err " + errCode + ": CAN1连接线断开";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7989:
                        strerror = "_Err " + errCode + ": 驱动器报2183";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 7990 and 7991 report that the left or right pan exceeded its maximum
                    // correction.
                    case 7990:
                        strerror = "_Err " + errCode + ": 左盘超过最大纠偏";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7991:
                        strerror = "_Err " + errCode + ": 右盘超过最大纠偏";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7992:
                        strerror = "_Err " + errCode + ": 上位机指令参数不正确";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7995:
                        strerror = "_Err " + errCode + ": AWC计算流程异常";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7996:
                        strerror = "_Err " + errCode + ": 上电寻零超时";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7997:
                        strerror = "_Err " + errCode + ": AWC数据上传异常";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Code 7998 reports that the uploaded AWC deviation equals zero.
                    case 7998:
                        strerror = "_Err " + errCode + ": AWC上传偏差等于零";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 7999:
                        strerror = "_Err " + errCode + ": TCP重新连接";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 8003 to 8018 are startup and memory initialisation messages from
                    // controller processes, and they are logged at error level like the rest.
                    case 8003:
                        strerror = "_Err " + errCode + ": (进程3)监控任务开始";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 8004:
                        strerror = "_Err " + errCode + ": (进程4)显示缓冲区初始化完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 8005:
                        strerror = "_Err " + errCode + ": (进程5)不掉电内存初始化完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 8010:
                        strerror = "_Err " + errCode + ": (进程10)磁盘任务初始化完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 8011:
                        strerror = "_Err " + errCode + ": (进程11)监控任务初始化完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 8014:
                        strerror = "_Err " + errCode + ": 铁电校验失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 8017:
                        strerror = "_Err " + errCode + ": 铁电同步完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 8018:
                        strerror = "_Err " + errCode + ": 铁电设备初始化失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9001:
                        strerror = "_Err " + errCode + ": 请确认";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9012:
                        strerror = "_Err " + errCode + ": 不掉电内存初始化正确";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9013:
                        strerror = "_Err " + errCode + ": 不掉电内存初始化使能";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9014:
                        strerror = "_Err " + errCode + ": 不掉电内存初始化没有使能";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9015:
                        strerror = "_Err " + errCode + ": 不掉电内存检查正确";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9016:
                        strerror = "_Err " + errCode + ": 不掉电内存检查错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9017:
                        strerror = "_Err " + errCode + ": 可用内存空间";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9022:
                        strerror = "_Err " + errCode + ": 零位初始化完成,重新开机";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9023:
                        strerror = "_Err " + errCode + ": 零位初始化使能";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9024:
                        strerror = "_Err " + errCode + ": 零位置初始化没有使能";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9025:
                        strerror = "_Err " + errCode + ": 数字量输出使能";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9026:
                        strerror = "_Err " + errCode + ": 数字量输出测试";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9028:
                        strerror = "_Err " + errCode + ": 轴运动开关修改，重启生效";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9029:
                        strerror = "_Err " + errCode + ": 硬件仿真开关修改，重启生效";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9031:
                        strerror = "_Err " + errCode + ": 按任意键,退出";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9032:
                        strerror = "_Err " + errCode + ": 将清除作业，请确认/取消！";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9033:
                        strerror = "_Err " + errCode + ": 轴数已变更，请重启";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9034:
                        strerror = "_Err " + errCode + ": 轴数已变更，请重启并校零";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 9105 to 9160 concern backup, restore and mounting of the controller
                    // system and its jobs, plus key-bound programs.
                    case 9105:
                        strerror = "_Err " + errCode + ": 系统备份成功";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9106:
                        strerror = "_Err " + errCode + ": 参数恢复完成,请重启系统";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9108:
                        strerror = "_Err " + errCode + ": 系统卸载成功";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9109:
                        strerror = "_Err " + errCode + ": 系统处于卸载状态,禁止此操作";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9110:
                        strerror = "_Err " + errCode + ": 系统已经是挂载状态";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9111:
                        strerror = "_Err " + errCode + ": 系统挂载成功";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9112:
                        strerror = "_Err " + errCode + ": 系统挂载失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9113:
                        strerror = "_Err " + errCode + ": 系统卸载失败，请稍后再试";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9115:
                        strerror = "_Err " + errCode + ": 系统已备份,重新备份(确认/取消)";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9116:
                        strerror = "_Err " + errCode + ": 系统已恢复,重新恢复(确认/取消)";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9118:
                        strerror = "_Err " + errCode + ": 系统尚未备份,请先备份系统";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9122:
                        strerror = "_Err " + errCode + ": 不能打开备份文件";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9123:
                        strerror = "_Err " + errCode + ": 参数恢复失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9124:
                        strerror = "_Err " + errCode + ": 参数备份失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9130:
                        strerror = "_Err " + errCode + ": 不能打开jobSave.bak文件";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9131:
                        strerror = "_Err " + errCode + ": 作业文件备份完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9132:
                        strerror = "_Err " + errCode + ": 作业文件备份失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9133:
                        strerror = "_Err " + errCode + ": 作业文件恢复失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9134:
                        strerror = "_Err " + errCode + ": 作业文件恢复完成,请卸载后重启";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9135:
                        strerror = "_Err " + errCode + ": 没有参数需要备份/恢复";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9136:
                        strerror = "_Err " + errCode + ": 内存不足，作业文件恢复失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9137:
                        strerror = "_Err " + errCode + ": 系统正在执行断点恢复";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9138:
                        strerror = "_Err " + errCode + ": 断点恢复执行异常";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9140:
                        strerror = "_Err " + errCode + ": 按键对应的程序没有使能";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9141:
                        strerror = "_Err " + errCode + ": 数据库备份完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9142:
                        strerror = "_Err " + errCode + ": 没有配置和按键对应的程序";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9143:
                        strerror = "_Err " + errCode + ": 作业文件恢复完成,请立刻重启";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9144:
                        strerror = "_Err " + errCode + ": 按键对应程序正在执行";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9145:
                        strerror = "_Err " + errCode + ": 作业系统切换完成,请立刻重启";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9146:
                        strerror = "_Err " + errCode + ": 按键对应程序的执行被终止";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9149:
                        strerror = "_Err " + errCode + ": 作业文件备份完成,请立刻重启";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9156:
                        strerror = "_Err " + errCode + ": 按键定义超过9个";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9158:
                        strerror = "_Err " + errCode + ": 按键配置功能没有使能";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9160:
                        strerror = "_Err " + errCode + ": 只能示教模式下执行按键程序";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 9400 to 9578 cover timing parameters, power state, duplicate job names
                    // and mismatched restore data.
                    case 9400:
                        strerror = "_Err " + errCode + ": 时钟周期参数错误";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9401:
                        strerror = "_Err " + errCode + ": 心跳函数注册失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9403:
                        strerror = "_Err " + errCode + ": 执行模式不正确";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9500:
                        strerror = "_Err " + errCode + ": 系统未上电";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9514:
                        strerror = "_Err " + errCode + ": 存在同名字的宏程序";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9515:
                        strerror = "_Err " + errCode + ": 存在同名字的示教作业";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9516:
                        strerror = "_Err " + errCode + ": 存在同名字的离线作业";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9517:
                        strerror = "_Err " + errCode + ": 存在同名字的PLC作业";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9518:
                        strerror = "_Err " + errCode + ": 存在同名字的后台作业";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9542:
                        strerror = "_Err " + errCode + ": 作业删除失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9562:
                        strerror = "_Err " + errCode + ": 系统总轴数不匹配，不能恢复";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9563:
                        strerror = "_Err " + errCode + ": 通讯方式不匹配，不能恢复";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9564:
                        strerror = "_Err " + errCode + ": 应用类型不匹配，不能恢复";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9565:
                        strerror = "_Err " + errCode + ": 机器人型号不匹配，不能恢复";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9566:
                        strerror = "_Err " + errCode + ": 获取参数恢复限制条件失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9571:
                        strerror = "_Err " + errCode + ": 系统轴数不匹配，不能恢复";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9572:
                        strerror = "_Err " + errCode + ": 备份失败，请重新备份";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9575:
                        strerror = "_Err " + errCode + ": 内存不足，新建作业失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9578:
                        strerror = "_Err " + errCode + ": 用户优先级转换到普通模式";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes 9800 to 9814 report edit results, and 9800 and 9802 are completion
                    // texts.
                    case 9800:
                        strerror = "_Err " + errCode + ": 修改完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9801:
                        strerror = "_Err " + errCode + ": 轴运动屏蔽";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9802:
                        strerror = "_Err " + errCode + ": 磨损量修正完成";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9810:
                        strerror = "_Err " + errCode + ": 作业新建失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9811:
                        strerror = "_Err " + errCode + ": 非法作业名";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9812:
                        strerror = "_Err " + errCode + ": 指令插入失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    case 9814:
                        strerror = "_Err " + errCode + ": 指令修改失败";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;

                    // Codes outside the table, such as 1234, still produce exactly one log entry
                    // with the unrecognised-code text.
                    default:
                        strerror = "_Err " + errCode + ": 不能识别的错误码";
                        LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, strerror);
                        break;
                }
            }
            else
            {
                // Reached when the text is not an int, for example a value with more digits than
                // an int can hold, such as 99999999999.
                LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, "Try Parse the receive error code faild:" + errCode);
            }
        }

        /// <summary>
        /// Only queues the update. The background task in the constructor applies it to
        /// TMRobotMoveInfo after earlier entries and their 600 ms pauses.
        /// </summary>
        public void SetRobotMovingInfo(CommonData.RobotAction action, Hand hand, ModuleName target)
        {
            // Add never blocks, because the collection was created without a bound, so the caller
            // returns at once.
            blockingCollection.Add(new CommonData.RobotAnimationData(action, hand, target));
        }

        /// <summary>
        /// 获取事件中机械手的汇报
        /// </summary>
        /// <param name="revMsg"></param>
        private void GetEventMsg(string revMsg)
        {
            // Acts only while the animation shows a pick, place, extend or retract. The pattern
            // test does not change any state.
            switch (_robotMoveInfo.Action)
            {
                // Matching uses the animation action, not _currentOP, so the result depends on how
                // far the background task has worked through its queue.
                case CommonData.RobotAction.Pickiing:
                case CommonData.RobotAction.Placeing:
                case CommonData.RobotAction.Extending:
                case CommonData.RobotAction.Retracting:
                    _rex_event_offset.IsMatch(revMsg);
                    break;
                // Idle, Moving, Done and any other action leave event lines unexamined.
                default:
                    break;
            }
        }

        /// <summary>
        /// 查询后续返回Awc的值
        /// </summary>
        /// <param name="revMsg"></param>
        private void QueryAwcData(string revMsg)
        {
            //未收到offset数据直接ready了
            if (revMsg.Trim() == "_RDY")
            {
                // A bare _RDY closes the query. It ends with End if a WAF_CEN line was seen
                // earlier in this query, and with Failed if none was.
                if (_HasReceiveMsg)
                {
                    _currentOP = OPStep.Idle;
                    _status = RState.End;
                }
                else
                {
                    // The step is not reset here, so any later lines still go to this method.
                    _status = RState.Failed;
                    LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, "Query Awc failed because not find valided data");
                }
            }        
            // Also runs for a bare "_RDY". It is harmless then, because _HasReceiveMsg is already
            // true on success, or the status is already Failed.
            GetAwcMsg(revMsg);

            // Everything below handles text other than a bare _RDY. A lone data line only updates
            // the offsets through the call above and leaves the status Running.
            if (revMsg.Trim() != "_RDY")
            {
                //一起收到两条消息的处理
                if (revMsg.Contains("_RDY"))
                {
                    // OnReceiveMessage has already taken any text with _ERR followed by a number,
                    // so the else branch sees only _ERR without a numeric code.
                    if (!revMsg.Contains("_ERR"))
                    {
                        // Combined message: each line is parsed on its own, so the data line sets
                        // the offsets before the step is closed.
                        foreach (string msg in revMsg.Split('\n'))
                        {
                            // Each line is trimmed inside GetAwcMsg, which removes the carriage
                            // return left by splitting on the line feed.
                            GetAwcMsg(msg);
                        }
                        // The step closes here even if GetAwcMsg logged illegal offset data. The
                        // offsets then keep their earlier values, which are 0 unless a line was
                        // parsed.
                        _currentOP = OPStep.Idle;
                        _status = RState.End;
                       
                    }
                    else
                    {
                       
                        foreach (string msg in revMsg.Split('\n'))
                        {
                            if (msg.Contains("_ERR"))
                            {
                                ErrorMessageHandler(_rex_error_code.Match(revMsg.Trim()).Value);
                            }
                        }
                        // Any "_ERR" in a combined reply fails the query, even if offset data came
                        // with it.
                        _status = RState.Failed;
                    }
                }
            }
        }

        /// <summary>
        /// 获取Awc_X和Awc_Y的值
        /// </summary>
        /// <param name="revMsg"></param>
        private void GetAwcMsg(string revMsg)
        {
            // Trimming removes surrounding spaces and any CR or LF, so the last offset field
            // parses without stray characters.
            revMsg = revMsg.Trim();
            // Because the pattern is not anchored, a combined message counts as data if any part
            // of it is a WAF_CEN line.
            if (_rex_query_awc.IsMatch(revMsg))
            {
                // Marking data as seen here is what lets a later bare _RDY close the query with
                // End, even when the fields below fail to parse.
                _HasReceiveMsg = true;
                // The captured text runs from after "OFFSET " to the end of that line, because "."
                // does not cross a line feed.
                string offsetstr = _rex_query_getoffset.Match(revMsg).Value;
                // Splitting on a single space keeps empty fields, so two spaces in a row produce
                // an empty field that fails TryParse and leads to the log entry below.
                string[] offsets = offsetstr.Split(' ');
                int offsetR;
                int offsetL;
                // At least two integer fields are needed. Otherwise the offsets keep the zeros set
                // by QueryAwc and only a log entry is written.
                if (offsets.Length > 1 && int.TryParse(offsets[0], out offsetR) && int.TryParse(offsets[1], out offsetL))
                {
                    // Worked example: "WAF_CEN RT 5 LFT 6 OFFSET 10 0" gives offsetR 10 and
                    // offsetL 0, so X is 10 and Y is 0. Math.Cos and Math.Sin read offsetL in
                    // radians.
                    offset_x = offsetR * Math.Cos(offsetL);
                    // Both parts share one radius, so Offset_D works out to the absolute value of
                    // the first field, which is 10 in this example.
                    offset_y = offsetR * Math.Sin(offsetL);
                }
                else
                {
                    // On this path _HasReceiveMsg is already true, so a following bare _RDY still
                    // ends the query with End. The offsets stay as they were, 0 unless an earlier
                    // line was parsed.
                    LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, "TM Robot returned illegal offset data! Raw Data:" + revMsg);
                }
            }
            //其他的情况不是awc的值
            else
            {
                // A line without WAF_CEN fails the query only before any data has arrived. Extra
                // lines after the data are ignored.
                if (!_HasReceiveMsg)
                {
                    // Failed is set, but the step stays QueryAwc, so the following lines,
                    // including _RDY, still reach QueryAwcData.
                    _status = RState.Failed;
                    LOG.Write(eEvent.ERR_TM_ROBOT, ModuleName.TM, "The awc parameter format returned by TM Robot is incorrect! Raw Data:" + revMsg);
                }
            }
        }

        #endregion
        /// <summary>
        /// Returns true without sending anything to the controller. The same holds for the speed
        /// and servo members below.
        /// </summary>
        public bool PickWithOffset(ModuleName station, int slot, Hand hand,int Roffset,int Toffset)
        {
            // No command is sent and Status is not touched, so a caller that waits for End sees
            // whatever the previous command left.
            return true;
        }

        public bool SetSpeed(string withwafer, float speed)
        { 
            return true;
        }

        public bool SaveSpeed(string withwafer)
        {
            return true; 
        }

        public bool QuerySpeed(string withwafer)
        { 
            return true;
        }

        public bool ServeOn(bool IsOn)
        {
            return true;
        }
    }
}
