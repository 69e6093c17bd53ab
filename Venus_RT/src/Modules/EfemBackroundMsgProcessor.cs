/*
 * Queues EFEM background requests and dispatches them from a periodic Monitor call.
 * SendBackroundCommand routes each args array by its first element: Light requests go to the
 * signal tower queue and everything else goes to the pending queue. Monitor does nothing while the
 * route manager's EFEM robot status is Running. When the status is End, it takes one pending
 * command, and if the command's numeric value is 101 to 114 it hands it to
 * processBackroundCommand, which casts the remaining elements and calls the matching EFEM method.
 * Otherwise one lamp change is applied, so each call performs at most one EFEM action or lamp
 * change.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using System.Collections.Concurrent;
using Venus_Core;
using Venus_RT.Devices.EFEM;

namespace Venus_RT.Modules
{
    public class EfemBackroundMsgProcessor
    {
        // efem设备
        EfemBase _efem;

        // 其他待处理命令
        ConcurrentQueue<object[]> _pendingCmds = new ConcurrentQueue<object[]>();
        // 信号塔待处理命令
        ConcurrentQueue<object[]> _signalTowerCmds = new ConcurrentQueue<object[]>();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="efem"></param>
        public EfemBackroundMsgProcessor(EfemBase efem)
        {
            _efem = efem;
        }



        /// <summary>
        ///  处理信号塔命令和等待执行的命令（带操作反馈）
        /// </summary>
        public void Monitor()
        {
            if (Singleton<RouteManager>.Instance.EFEM.RobotStatus != RState.Running) // 空闲时执行
            {
                object[] takeCmd;
                // Pending actions start only when the previous action has reached End. In other
                // non-Running states, only lamp commands drain.
                if ((Singleton<RouteManager>.Instance.EFEM.RobotStatus == RState.End)
                    && (_pendingCmds.Count > 0) && _pendingCmds.TryDequeue(out takeCmd))
                {
                    EfemEntity.MSG cmd = (EfemEntity.MSG)takeCmd[0];
                    // Only values 101 to 114 are dispatched. A command outside that range is
                    // logged and dropped, not put back in the queue.
                    if ((int)cmd > 100 && (int)cmd < 115)
                    {
                        processBackroundCommand(cmd, takeCmd); // 执行操作使用此函数
                        // Returning here makes any waiting lamp command wait for the next Monitor
                        // call.
                        return;
                    }
                    else // 无效的后台命令
                    {
                        LOG.Write(eEvent.ERR_BACKROUND, ModuleName.System, string.Format("Invalid EFEM backround command {0}", cmd));
                    }
                }

                // 信号塔命令，直接处理
                if (_signalTowerCmds.Count > 0)
                {
                    object[] lampCmd;
                    if (_signalTowerCmds.TryDequeue(out lampCmd))
                    {
                        // Reads the light type from element 1 and the status from element 2.
                        _efem.SetLamp((LightType)lampCmd[1], (LightStatus)lampCmd[2]);
                    }
                    // Returns even if TryDequeue failed, so at most one lamp change happens per
                    // call.
                    return;
                }
            }
        }

        /// <summary>
        /// 后台命令入队（信号塔命令单独排队）
        /// </summary>
        /// <param name="args"></param>
        public void SendBackroundCommand(object[] args)
        {
            // args[0] must hold an EfemEntity.MSG. A null array or a null first element throws
            // here.
            if ((EfemEntity.MSG)args[0] == EfemEntity.MSG.Light)
            {
                _signalTowerCmds.Enqueue(args);
            }
            else
            {
                _pendingCmds.Enqueue(args);
            }
        }

        /// <summary>
        /// 下发命令（带操作反馈）
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="args"></param>
        void processBackroundCommand(EfemEntity.MSG cmd, object[] args)
        {
            // Each case casts args[1] to ModuleName, and some cases also cast args[2]. An element
            // of the wrong type throws inside Monitor after the command has already been dequeued.
            switch (cmd)  // 处理后台命令
            {
                case EfemEntity.MSG.SetThickness:
                    {
                        _efem.SetThickness((ModuleName)args[1], (string)args[2]);
                        break;
                    }
                case EfemEntity.MSG.HomeLP:
                    {
                        _efem.Home((ModuleName)args[1]);
                        break;
                    }
                case EfemEntity.MSG.Load:
                    {
                        _efem.Load((ModuleName)args[1]);
                        break;
                    }
                case EfemEntity.MSG.Unload:
                    {
                        _efem.Unload((ModuleName)args[1]);
                        break;
                    }
                case EfemEntity.MSG.Dock:
                    {
                        _efem.Dock((ModuleName)args[1]);
                        break;
                    }
                case EfemEntity.MSG.Undock:
                    {
                        _efem.Undock((ModuleName)args[1]);
                        break;
                    }
                case EfemEntity.MSG.Clamp:
                    {
                        // Clamp is the only case whose second parameter is a bool.
                        _efem.Clamp((ModuleName)args[1], (bool)args[2]);
                        break;
                    }
                case EfemEntity.MSG.Unclamp:
                    {
                        _efem.Unclamp((ModuleName)args[1]);
                        break;
                    }
                case EfemEntity.MSG.Map:
                    {
                        _efem.Map((ModuleName)args[1]);
                        break;
                    }
                case EfemEntity.MSG.ReadCarrierId:
                    {
                        _efem.ReadCarrierId((ModuleName)args[1]);
                        break;
                    }
                case EfemEntity.MSG.WriteCarrierID:
                    {
                        _efem.WriteCarrierId((ModuleName)args[1], (string)args[2]);
                        break;
                    }
                case EfemEntity.MSG.ReadTagData:
                    {
                        _efem.ReadCarrierId((ModuleName)args[1]);
                        break;
                    }
                case EfemEntity.MSG.WriteTagData:
                    {
                        _efem.WriteCarrierId((ModuleName)args[1], (string)args[2]);
                        break;
                    }
                default:
                    // Reached by in-range values that have no case here. They are logged and not
                    // executed.
                    LOG.Write(eEvent.ERR_BACKROUND, ModuleName.System, string.Format("unprocessed Efem command {0}", cmd));
                    break;
            }
        }
    }
}
