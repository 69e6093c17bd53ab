/*
 * Rotates the TM robot toward the destination of the next pending transfer move. Start reads the
 * first MoveItem of the queue passed as its first argument without removing it and starts the
 * runner named after that target. Monitor then commands a Goto with both hands and waits up to 20
 * seconds for the robot status to reach End.
 */
using System.Collections.Generic;
using Venus_RT.Devices;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.Routine;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.Equipment;
using Venus_Core;
using MECF.Framework.Common.Schedulers;
using Torrozo.Sorter.Common;

namespace Venus_RT.Modules.TM
{
    internal class MFRotationRoutine : ModuleRoutineBase, IRoutine
    {
        private readonly JetTM _JetTM;
        private readonly ITransferRobot _robot;
        private ModuleName _targetModule;
        public MFRotationRoutine(JetTM tm, ITransferRobot robot)
            : base(ModuleName.TMRotation)
        {
            _JetTM = tm;
            _robot = robot;
        }
        private enum RotationStep
        {
            Rotation,
            End
        }

        public RState Start(params object[] objs)
        {

            // objs[0] must be a Queue<MoveItem>; Peek leaves the item in the queue and throws on
            // an empty queue.
            var queue = (Queue<MoveItem>)objs[0];
            _targetModule = queue.Peek().DestinationModule;
            return Runner.Start(Module, $"Rotation to {_targetModule}");
        }

        public RState Monitor()
        {
            Runner.Run(RotationStep.Rotation, Rotation, WaitRotationDone, _timeout_20s)
                .End(RotationStep.End, NullFun, _delay_50ms);
            return Runner.Status;
        }

        bool Rotation()
        {
            // Station 0 and both hands are passed, so only the robot's rotation target comes from
            // the queue.
            return _robot.Goto(_targetModule, 0, Hand.Both);
        }


        bool WaitRotationDone()
        {
            // Done is judged only by the robot reporting End; any other status keeps the step
            // waiting until the timeout.
            return _robot.Status == RState.End;
        }


        public void Abort()
        {
        }
    }
}
