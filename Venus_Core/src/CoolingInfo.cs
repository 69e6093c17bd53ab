/*
 * Tracks one cooling run as a status plus a stopwatch that counts only time spent in Cooling.
 * Start takes effect only from WaitCooling or Paused. Pause stops the clock without clearing it,
 * End stops it from any status, and Reset returns to Init and zeroes the elapsed time.
 */
using System.Diagnostics;

namespace Venus_Core
{
    public class CoolingInfo
    {
        public CoolingStatu CurrentCoolingStatu { get; set; }

        public Stopwatch CoolingStopwatch { get; set; } = new Stopwatch();

        public void WaitCooling()
        {
            CurrentCoolingStatu = CoolingStatu.WaitCooling;
        }

        public void StartCooling()
        {
            if (CurrentCoolingStatu == CoolingStatu.WaitCooling
                || CurrentCoolingStatu == CoolingStatu.Paused)
            {
                CurrentCoolingStatu = CoolingStatu.Cooling;
                // Start resumes accumulation rather than restarting: cooling 10 s, pausing, then
                // cooling 5 s more gives an Elapsed of 15 s.
                CoolingStopwatch.Start();
            }
        }

        public void PauseCooling()
        {
            if (CurrentCoolingStatu == CoolingStatu.Cooling)
            {
                CurrentCoolingStatu = CoolingStatu.Paused;
                CoolingStopwatch.Stop();
            }
        }

        public void EndCooling()
        {
            CurrentCoolingStatu = CoolingStatu.End;
            CoolingStopwatch.Stop();
        }

        public void ResetCooling()
        {
            CurrentCoolingStatu = CoolingStatu.Init;
            CoolingStopwatch.Reset();
        }
    }
}
