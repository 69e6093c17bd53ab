/*
 * Starts a heat routine that only sets the chamber's high-temperature heater setpoint to 100 and
 * then starts the Runner with no steps. Monitor just reports the runner status, so the routine
 * does not wait for the temperature to be reached, and Abort does nothing.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Venus_Core;
using Venus_RT.Devices;
using MECF.Framework.Common.SubstrateTrackings;

namespace Venus_RT.Modules.PMs
{
    class PMHeatRoutine : PMRoutineBase, IRoutine
    {
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="chamber">the parent chamber</param>
        public PMHeatRoutine(JetPMBase chamber)
            : base(chamber)
        {
            Name = "PM Heat";
        }

        /// <summary>
        /// just start it,  
        /// </summary>
        /// <returns></returns>
        public RState Start(params object[] objs)
        {
            base.Reset();
            // The setpoint is sent once when the routine starts, and no later step checks it.
            _chamber.SetHighTemperatureHeaterTemperature(100);
            return Runner.Start(Module, Name);
        }

        public RState Monitor()
        {
            return Runner.Status;
        }

        public void Abort()
        {
        }
    }

}
