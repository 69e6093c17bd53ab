/*
 * Declares the abstract EFEM controller that the rest of the runtime programs against: robot
 * motions (pick and place, both as a whole and split into extend and retract halves, plus goto,
 * grip, map and align), load port operations (load, unload, dock, clamp, carrier ID and tag data)
 * and online, pin and lamp control. Most commands return a bool, and subclasses supply all of the
 * behaviour. Subclasses report their state through the virtual properties, with Status as the main
 * one. CheckEfemStatus gives them a shared gate that rejects a command by state before any work is
 * done.
 */
using System;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Devices.EFEM
{
    public abstract class EfemBase : BaseDevice, IDevice
    {
        public abstract void Monitor();
        public abstract void Terminate();
        public abstract void Reset();

        public abstract void SetOnline(bool online);
        public abstract void SetOnline(ModuleName mod, bool online);
        public abstract void SetBusy(ModuleName mod, bool online);
        public abstract bool HomeAll();
        public abstract bool Home(ModuleName mod);
        public abstract bool OriginalSearch(ModuleName mod);
        public abstract bool CheckWaferPresence();
        public abstract string GetWaferPresence();
        public abstract bool Halt();
        public abstract bool ClearError();
        /// <summary>
        /// The extend and retract halves exist next to Pick and Place, so a transfer can be driven
        /// either in one call or in two separate steps.
        /// </summary>
        public abstract bool PickExtend(ModuleName chamber, int slot, Hand hand);
        public abstract bool PickRetract(ModuleName chamber, int slot, Hand hand);
        public abstract bool PlaceExtend(ModuleName chamber, int slot, Hand hand);
        public abstract bool PlaceRetract(ModuleName chamber, int slot, Hand hand);
        public abstract bool Pick(ModuleName station, int slot, Hand hand);
        public abstract bool Place(ModuleName station, int slot, Hand hand);
        public abstract bool Goto(ModuleName station, Hand hand);
        public abstract bool Grip(Hand blade, bool isGrip);
        public abstract bool Map(ModuleName mod);
        public abstract bool SetPinUp(ModuleName mod);
        public abstract bool SetPinDown(ModuleName mod);
        public abstract bool Align(ModuleName mod, double angle, float delayTime, WaferSize size);
        public abstract bool SetLamp(LightType light, LightStatus status);
        public abstract bool Load(ModuleName mod);
        public abstract bool Unload(ModuleName mod);
        public abstract bool ReadCarrierId(ModuleName mod);
        public abstract bool WriteCarrierId(ModuleName mod, string id);
        public abstract bool ReadTagData(ModuleName mod);
        public abstract bool WriteTagData(ModuleName mod, string tagData);
        public abstract bool Dock(ModuleName mod);
        public abstract bool Undock(ModuleName mod);
        public abstract bool Clamp(ModuleName mod, bool isUnloadClamp);
        public abstract bool Unclamp(ModuleName mod);
        public abstract bool SetThickness(ModuleName mod, string thickness);
        public abstract void SetRobotMovingInfo(RobotAction action, Hand hand, ModuleName target);

        /// <summary>
        /// The base indexer throws ApplicationException for every module, so load port lookup only
        /// works on a subclass that overrides it.
        /// </summary>
        public virtual ILoadport this[ModuleName mod] => throw new ApplicationException();

        /// <summary>
        /// Subclasses can lock on this shared object; the base class itself never locks it.
        /// </summary>
        protected object _lockerAction = new object();

        protected EfemBase()
        {
        }

        /// <summary>
        /// Tests Status in a fixed order, logs one reason under ERR_LOAD_ROBOT and returns false
        /// for INIT, RUN, ERROR or RUNOUT. Any other state, for example IDLE, returns true.
        /// </summary>
        protected bool CheckEfemStatus()
        {
            // INIT is checked first, so an un-homed EFEM always gets the home-first message.
            if (this.Status == RState.INIT)
            {
                LOG.Write(eEvent.ERR_LOAD_ROBOT, ModuleName.System, "EFEM is not homed, please home first.");
                return false;
            }

            if (this.Status == RState.RUN)
            {
                LOG.Write(eEvent.ERR_LOAD_ROBOT, ModuleName.System, "EFEM is busy, please wait a minute");
                return false;
            }

            // RUNOUT is rejected together with ERROR and gets the same hardware-fault message.
            if (this.Status == RState.ERROR || this.Status == RState.RUNOUT)
            {
                LOG.Write(eEvent.ERR_LOAD_ROBOT, ModuleName.System,
                    "EFEM has a error, please check and fix the hardware issue and home it");
                return false;
            }

            // Only reached when none of the rejected states matched.
            return true;
        }

        /// <summary>
        /// The default does no setup and reports success, so a subclass that needs real
        /// initialization must override it.
        /// </summary>
        public virtual bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// Robot Module Name Member
        /// </summary>
        public ModuleName Module { get; set; }

        public OnlineFlag OnlineFlag { get; set; }

        /// <summary>
        /// communication connection status
        /// </summary>
        public bool CommunicationConnected { get; protected set; }

        /// <summary>
        /// status of robot.
        /// </summary>
        public virtual RState Status { get; }

        /// <summary>
        /// move info of robot.
        /// </summary>
        public virtual RobotMoveInfo TMRobotMoveInfo { get; }

        /// <summary>
        /// is Homed
        /// </summary>
        public virtual bool IsHomed { get; }

        public virtual bool LiftIsUp { get; }

        public virtual bool LiftIsDown { get; }

        /// <summary>
        /// Plain settable strings with no validation, holding whatever grip state text is assigned
        /// for each blade.
        /// </summary>
        public string GripStateBlade1 { get; set; }

        public string GripStateBlade2 { get; set; }
    }
}
