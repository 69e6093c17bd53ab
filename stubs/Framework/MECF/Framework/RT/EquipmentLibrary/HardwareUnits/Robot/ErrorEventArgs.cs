// Stand-in for the maker's framework: MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot.ErrorEventArgs, the error a robot's socket link reports.
using System;

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot
{
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }
}
