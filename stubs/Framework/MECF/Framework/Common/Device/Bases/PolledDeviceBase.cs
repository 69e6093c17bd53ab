// Stand-in for the maker's framework: the common part of its serial/socket device bases (PumpBase, ChillerBase, RfPowerBase, RfMatchBase): the timed command cycle the drivers fill and the publishing of [Subscription] properties.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>
    /// A device on a serial or socket link. Once a driver starts <see cref="baseStopwatch"/> and
    /// enables <see cref="baseTimer"/>, every <see cref="intervalTime"/> ms one command is handed
    /// to <see cref="sendDataChangedEvent"/> (the driver writes it to its link): the oldest queued
    /// set-point command if any, else the next poll command of <see cref="SerachCommandList"/> in
    /// turn.
    /// </summary>
    public abstract class PolledDeviceBase : BaseDevice
    {
        private const int TimerTickMs = 20;

        private int _searchIndex;
        private int _busy;

        protected PolledDeviceBase()
        {
            baseTimer = new System.Timers.Timer(TimerTickMs) { AutoReset = true };
            baseTimer.Elapsed += OnBaseTimerElapsed;
        }

        protected PolledDeviceBase(string module, string name, string display, string deviceId)
            : base(module, name, display, deviceId)
        {
            baseTimer = new System.Timers.Timer(TimerTickMs) { AutoReset = true };
            baseTimer.Elapsed += OnBaseTimerElapsed;
        }

        /// <summary>Poll commands, sent in turn when no set-point command is queued.</summary>
        protected List<string> SerachCommandList { get; set; } = new List<string>();

        /// <summary>Set-point commands, sent before any poll, oldest first.</summary>
        protected BlockingCollection<string> SetPointCommandQueue { get; } = new BlockingCollection<string>();

        /// <summary>Milliseconds between two commands.</summary>
        protected int intervalTime = 500;

        /// <summary>Raised with each command to send.</summary>
        protected event Action<string> sendDataChangedEvent;

        protected readonly Stopwatch baseStopwatch = new Stopwatch();

        protected readonly System.Timers.Timer baseTimer;

        /// <summary>Stops the command cycle.</summary>
        protected void StopCommandCycle()
        {
            baseTimer.Enabled = false;
            baseStopwatch.Stop();
        }

        /// <summary>Stops the command cycle.</summary>
        public virtual void Terminate()
        {
            StopCommandCycle();
        }

        /// <summary>A driver that can reopen its link overrides this; the base refuses.</summary>
        public virtual bool ReConnect()
        {
            LOG.Write(eEvent.WARN_DEVICE_INFO, Module, $"{Module}.{Name} can not reconnect its link");
            return false;
        }

        /// <summary>
        /// Publishes every public property marked [Subscription] as DATA
        /// "&lt;Module&gt;.&lt;Name&gt;.&lt;key&gt;" (the key defaults to the property name).
        /// </summary>
        protected void SubscribeDataItems()
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0)
                    continue;
                var attribute = (SubscriptionAttribute)Attribute.GetCustomAttribute(property, typeof(SubscriptionAttribute), true);
                if (attribute == null)
                    continue;
                var p = property;
                string key = string.IsNullOrEmpty(attribute.Key) ? p.Name : attribute.Key;
                DATA.Subscribe($"{Module}.{Name}.{key}", () => p.GetValue(this), attribute.Flag);
            }
        }

        private void OnBaseTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1)
                return;
            try
            {
                if (!baseStopwatch.IsRunning || baseStopwatch.ElapsedMilliseconds < intervalTime)
                    return;
                string command = null;
                if (SetPointCommandQueue.TryTake(out var setPoint))
                {
                    command = setPoint;
                }
                else
                {
                    var list = SerachCommandList;
                    if (list != null && list.Count > 0)
                    {
                        int index = _searchIndex % list.Count;
                        command = list[index];
                        _searchIndex = index + 1;
                    }
                }
                if (command != null)
                    sendDataChangedEvent?.Invoke(command);
                baseStopwatch.Restart();
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"{Module}.{Name} command cycle failed: ", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }
    }
}
