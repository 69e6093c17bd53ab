/*
 * Keeps one scheduler object for each transfer station (load ports, load locks, aligners, cooling
 * stations, the EFEM robot, the TM robot and process modules) and hands them out by module name
 * through a shared instance. Callers pass a ModuleName to GetScheduler, which returns null for
 * uninstalled modules and for names it has no case for. Every scheduler except the TM robot's is
 * built when the instance is created, and the TM robot's is built on first request.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using MECF.Framework.Common.Device.Bases;
using Venus_RT.Devices;
using Venus_RT.Modules.Schedulers;
using Venus_RT.Scheduler;
using System.Runtime.CompilerServices;
using Venus_RT;
using MECF.Framework.Common.Equipment;
using Venus_RT.Modules;

namespace Venus_RT.Modules
{
    public class TransferModule
    {     

        /// <summary>
        /// Stays null until GetScheduler is asked for ModuleName.CTC, which is the only path that
        /// assigns it.
        /// </summary>
        protected Modules.Schedulers.SchedulerTMRobot _tmRobot;
        protected SchedulerEfemRobot _efemRobot = new SchedulerEfemRobot();

        protected SchedulerLoadPort _lp1 = new SchedulerLoadPort(ModuleName.LoadPort1);
        protected SchedulerLoadPort _lp2 = new SchedulerLoadPort(ModuleName.LoadPort2);
        protected SchedulerLoadPort _lp3 = new SchedulerLoadPort(ModuleName.LoadPort3);

        protected SchedulerLoadLock _lla = new SchedulerLoadLock(ModuleName.LLA);
        protected SchedulerLoadLock _llb = new SchedulerLoadLock(ModuleName.LLB);

        protected SchedulerAligner _aligner1 = new SchedulerAligner(ModuleName.Aligner1);
        protected SchedulerAligner _aligner2 = new SchedulerAligner(ModuleName.Aligner2);
        /// <summary>
        /// The cooling stations reuse the aligner scheduler type, each bound to its own module
        /// name.
        /// </summary>
        protected SchedulerAligner _cooling1 = new SchedulerAligner(ModuleName.OptCooling1);
        protected SchedulerAligner _cooling2 = new SchedulerAligner(ModuleName.OptCooling2);

        protected SchedulerPM _pma = new SchedulerPM(ModuleName.PMA);
        protected SchedulerPM _pmb = new SchedulerPM(ModuleName.PMB);
        protected SchedulerPM _pmc = new SchedulerPM(ModuleName.PMC);
        protected SchedulerPM _pmd = new SchedulerPM(ModuleName.PMD);

        public TransferModule()
        {
        }

        /// <summary>
        /// Shared instance from Singleton; the public constructor still allows other instances,
        /// each with its own separate schedulers.
        /// </summary>
        public static TransferModule Instance => Singleton<TransferModule>.Instance;

        public Venus_RT.Scheduler.SchedulerModule GetScheduler(ModuleName module)
        {
            // The installation check comes first, so a module that has a field here still returns
            // null when it is not installed.
            if (!ModuleHelper.IsInstalled(module)) return null;
            switch (module)
            {
                case ModuleName.LoadPort1:
                    return _lp1;
                case ModuleName.LoadPort2:
                    return _lp2;
                case ModuleName.LoadPort3:
                    return _lp3;
                case ModuleName.Aligner1:
                    return _aligner1;
                case ModuleName.Aligner2:
                    return _aligner2;
                case ModuleName.OptCooling1:
                    return _cooling1;
                case ModuleName.OptCooling2:
                    return _cooling2;
                case ModuleName.AFEM:
                    return _efemRobot;
                case ModuleName.LLA:
                    return _lla;
                case ModuleName.LLB:
                    return _llb;
                case ModuleName.CTC:
                    // The first CTC request creates the TM robot scheduler, and later requests
                    // return that same object.
                    if (_tmRobot == null) _tmRobot = new Schedulers.SchedulerTMRobot();
                    return _tmRobot;
                case ModuleName.PMA:
                    return _pma;
                case ModuleName.PMB:
                    return _pmb;
                case ModuleName.PMC:
                    return _pmc;
                case ModuleName.PMD:
                    return _pmd;
            }
            // Installed modules without a case above end here and get null.
            return null;
        }
    }
}
