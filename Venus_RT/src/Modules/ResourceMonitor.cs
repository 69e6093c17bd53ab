/*
 * Writes one info log entry, on a timer, describing the resource use of three processes and of the
 * whole machine. Initialize creates the timer and the total-CPU counter only when the configured
 * interval is positive, so cpu_use depends on Initialize having run first. On each tick
 * GetProcessInfo builds a text block per process with process_use, appends drive, CPU and memory
 * figures, and logs them together; any exception inside the tick is logged as an error instead.
 * process_use also raises a separate warning when a process's paged memory reaches the threshold.
 * The pro field is overwritten by each process_use call.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.Equipment;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Timers;

namespace Venus_RT.Modules
{
    public class ResourceMonitor
    {
        /// <summary>
        /// Holds whichever process process_use inspected last; it is reassigned on each call and
        /// not read elsewhere.
        /// </summary>
        private Process pro = null;
        private System.Timers.Timer _timer;
        /// <summary>
        /// Created in Initialize for the "_Total" instance of the Processor category, so it samples
        /// CPU load across all processors rather than this process alone.
        /// </summary>
        private PerformanceCounter CpuOccupied = null;

        const int KbDiv = 1024;//1Kb为1024Byte
        /// <summary>
        /// Byte divisors for MB and GB: 1048576 is 1024 squared and 1073741824 is 1024 cubed.
        /// </summary>
        const int MbDiv = 1048576;
        const int GbDiv = 1073741824;

        /// <summary>
        /// Name of the running process itself, resolved once when the instance is created; the
        /// other two names are looked up by exact process name on every tick.
        /// </summary>
        string processRTname = Process.GetCurrentProcess().ProcessName;
        string processUIname = "Venus_UI";
        string processSimuname = "Venus_Simulator";

        /// <summary>
        /// Compared in MB against each process's paged memory size after integer division, so
        /// 838860800 bytes gives 800 and triggers the warning while 838860799 gives 799 and does
        /// not.
        /// </summary>
        int threshold = 800;              //阈值设定    800MB

        #region 设置 显示 "Process XXX variable information"
        /// <summary>
        /// Label prefixes for the fields of a process line; the constructor assigns the text, and
        /// process_use joins each label to its value with a colon.
        /// </summary>
        String Response = String.Empty;
        String MainWindowHandle = String.Empty;
        String AssociatedProcessHandle = String.Empty;
        String Numberofhandlesopened = String.Empty;
        String Numberofmodules = String.Empty;
        String Basicpriority = String.Empty;
        String Increasepriority = String.Empty;
        String processor = String.Empty;
        String Minimumworkingset = String.Empty;
        String MaximumWorkingSet = String.Empty;
        String Workset = String.Empty;
        String Peakworkingset = String.Empty;
        String Dedicatedmemorysize = String.Empty;
        String UnpagedMemorySize = String.Empty;
        String PagingMemorySize = String.Empty;
        String Peakpagingmemorysize = String.Empty;
        String VirtualMemorySize = String.Empty;
        String PeakVirtualMemorySize = String.Empty;
        String Occupytime = String.Empty;
        String PrivilegeOccupancytime = String.Empty;
        String Useroccupiedtime = String.Empty;
        #endregion

        public ResourceMonitor()
        {
            Response 						= "Response or not";//是否响应
            MainWindowHandle 				= "Main Window Handle";//主窗口句柄
            AssociatedProcessHandle 		 = "Associated Process Handle ";//流程句柄
            Numberofhandlesopened 			 = "Number of handles opened ";//句柄数量
            Numberofmodules 				= "Number of modules ";//模块数量
            Basicpriority 					 = "Basic priority ";//基础优先级
            Increasepriority 				 = "Increase priority ";//优先级增强
            processor 						 = "processor ";//处理器
            Minimumworkingset 				 = "Minimum working set ";//最小工作集
            MaximumWorkingSet 				 = "Maximum working Set ";//最大工作集
            Workset 						 = "Work set ";//工作集
            Peakworkingset 					 = "Peak working set ";//峰值工作集
            Dedicatedmemorysize 			 = "Dedicated memory size ";//专用内存大小
            UnpagedMemorySize 				 = "Unpaged Memory Size ";//非分页内存大小
            PagingMemorySize 				 = "Paging Memory Size ";//分页内存大小
            Peakpagingmemorysize 			 = "Peak paging memory size ";//峰值分页内存大小
            VirtualMemorySize 				 = "Virtual Memory Size "; //虚拟内存大小
            PeakVirtualMemorySize 			 = "Peak Virtual Memory Size ";//峰值虚拟内存大小
            Occupytime 						 = "Occupy time ";//占用时间
            PrivilegeOccupancytime 			 = "Privilege Occupancy time ";//特权占用时间
            Useroccupiedtime 				 = "User occupied time ";//用户占用时间
        }
        ~ResourceMonitor()
        {
            // The timer is only created when Initialize saw a positive interval, hence the null
            // check.
            _timer?.Dispose();
        }

        public bool Initialize()
        {
            // A zero or negative interval leaves monitoring off entirely: no timer, no counter,
            // and Initialize still reports success.
            if (SC.GetValue<int>( "System.CheckResourceInterval") > 0)
            {
                _timer = new System.Timers.Timer();
                CpuOccupied = new PerformanceCounter("Processor", "% Processor Time", "_Total");

                _timer.Enabled = true;
                // The setting is in minutes and is converted to milliseconds; for example 5 gives
                // 5 * 60 * 1000 = 300000 ms between entries.
                _timer.Interval = SC.GetValue<int>("System.CheckResourceInterval") * 60 * 1000; //校验频率，单位为分钟
                _timer.Elapsed += new System.Timers.ElapsedEventHandler(GetProcessInfo);
                _timer.Start();
            }
            return true;
        }


        /// <summary>
        /// Runs on each timer tick; the three process blocks and the machine block are separated by
        /// runs of 56 spaces built with PadLeft so they stay apart within a single log line.
        /// </summary>
        private void GetProcessInfo(object sender, ElapsedEventArgs e)
        {
            try
            {
                var proRT = process_use(processRTname);
                var proUI = process_use(processUIname);
                var proSimu = process_use(processSimuname);
                // The first NextValue on a newly created rate counter reads 0, so the CPU figure
                // from the first tick carries no real load information.
                var pc = "PC => "+drive_use() + cpu_use() + memory_use();

                LOG.Write(eEvent.INFO_RT, ModuleName.System, new string[] { proRT + " ".PadLeft(56, ' ') + proUI + " ".PadLeft(56, ' ') + proSimu + " ".PadLeft(56, ' ') + pc});
            }
            catch (Exception ex)
            {
                // Catching here keeps a failure in any one reading from escaping the timer
                // callback, but it drops the whole info entry for that tick.
                LOG.Write(eEvent.ERR_RT, ModuleName.System, new string[] { $"Monitor Error happened: {ex}" });
            }
        }

        private string process_use(string processname)
        {
            string sum = "";
            // Returns an empty string when no process has that name; when several do, only the
            // first returned by the lookup is reported.
            if (Process.GetProcessesByName(processname).Length > 0)
            {
                pro = Process.GetProcessesByName(processname)[0];

                // Working-set figures are raw bytes, while the memory sizes below are whole MB
                // truncated by integer division; for example 1572863 bytes shows as 1MB.
                sum = processname + " => "
                    + Response + ":" + pro.Responding.ToString() + "\t"
                    + MainWindowHandle + ":" + pro.MainWindowHandle.ToString() + "\t"
                    + AssociatedProcessHandle + ":" + pro.Handle.ToString() + "\t"
                    + Numberofhandlesopened + ":" + pro.HandleCount.ToString() + "\t"
                    + Numberofmodules + ":" + pro.Modules.Count.ToString() + "\t"
                    + Basicpriority + ":" + pro.BasePriority.ToString() + " \t"
                    + Increasepriority + ":" + pro.PriorityBoostEnabled.ToString() + "\t"
                    + processor + ":" + pro.ProcessorAffinity.ToInt32().ToString() + "\t"
                    + MaximumWorkingSet + ":" + pro.MaxWorkingSet.ToInt32().ToString() + "\t"
                    + Workset + ":" + pro.WorkingSet64.ToString() + "\t"
                    + Peakworkingset + ":" + pro.PeakWorkingSet64.ToString() + "\t"

                    + Dedicatedmemorysize + ":" + (pro.PrivateMemorySize64 / MbDiv).ToString() + "MB\t"
                    + UnpagedMemorySize + ":" + (pro.NonpagedSystemMemorySize64 / MbDiv).ToString() + "MB\t"
                    + PagingMemorySize + ":" + (pro.PagedMemorySize64 / MbDiv).ToString() + "MB\t"
                    + Peakpagingmemorysize + ":" + (pro.PeakPagedMemorySize64 / MbDiv).ToString() + "MB\t"
                    + VirtualMemorySize + ":" + (pro.VirtualMemorySize64 / MbDiv).ToString() + "MB\t"
                    + PeakVirtualMemorySize + ":" + (pro.PeakVirtualMemorySize64 / MbDiv).ToString() + "MB\t"

                    + Occupytime + ":" + pro.TotalProcessorTime.ToString() + "\t"
                    + PrivilegeOccupancytime + ":" + pro.PrivilegedProcessorTime.ToString() + "\t"
                    + Useroccupiedtime + ":" + pro.UserProcessorTime.ToString() + "\r\n";





                //如果对应次数应用内存大于阈值，记录日志
                if (pro.PagedMemorySize64 / MbDiv >= threshold)
                {
                    // This warning is logged separately from, and before, the info entry for the
                    // same tick, once per process per tick while the condition holds.
                    LOG.Write(eEvent.WARN_RT, ModuleName.System, new string[] { $"警告！进程 {processname} 内存异常增长，超过{threshold}MB阈值！" });
                }
            }
            return sum;
        }

        //计算CPU占用率
        private string cpu_use()
        {
            // Reports the percentage of time across all processors since the previous sample,
            // formatted to two decimals.
            float cpuUsage = CpuOccupied.NextValue();
            return string.Format("CPU usage rate:{0:F2}%\t", cpuUsage);
        }

        //计算硬盘大小
        private string drive_use()
        {
            string str = "";
            foreach (DriveInfo drive_info in DriveInfo.GetDrives())
            {
                // Drives that are not ready, such as an empty removable drive, are skipped because
                // reading their size properties would throw.
                if (drive_info.IsReady == true)
                {
                    str += drive_info.Name;
                    str += string.Format(" Total:{0}MB", drive_info.TotalSize / KbDiv / KbDiv);
                    // Used space is total minus the free space available to the current user, so
                    // space withheld by quotas counts as used.
                    str += string.Format(" Used:{0}MB", (drive_info.TotalSize - drive_info.AvailableFreeSpace) / KbDiv / KbDiv);
                    str += string.Format(" Free:{0}MB\t", drive_info.AvailableFreeSpace / KbDiv / KbDiv);
                }
            }
            return str;
        }

        //计算内存大小
        private string memory_use()
        {
            string str = "";
            // Each of the three helpers queries WMI separately, so available memory is read three
            // times and may differ slightly between the figures.
            str = "Memory status:"
                + string.Format("Memory Available:{0:F2}GB\t", GetMemoryAvailable())
                + string.Format("Memory Used:{0:F2}GB\t", GetMemoryUsed())
                + string.Format("Memory Used Rate:{0:F2}%\t", GetMemoryUsedRate());
            return str;
        }

        #region 内存相关数值
        /// <summary>
        /// 获取系统当前可用内存
        /// </summary>
        /// <returns></returns>
        private double? GetMemoryAvailable()
        {
            // Stays 0 when no instance has FreePhysicalMemory, which then reports 0 GB available.
            double availabeByte = 0;
            ManagementClass mos = new ManagementClass("Win32_OperatingSystem");

            foreach (ManagementObject mo in mos.GetInstances())
            {
                if (mo["FreePhysicalMemory"] != null)
                {
                    // WMI gives FreePhysicalMemory in kilobytes; multiplying by 1024 gives bytes,
                    // so 4194304 KB becomes 4294967296 bytes, which divides by GbDiv to 4.00 GB.
                    availabeByte = 1024 * double.Parse(mo["FreePhysicalMemory"].ToString());
                }
            }
            return availabeByte / GbDiv; // byte / 1024 / 1024 / 1024 -> GB
        }

        /// <summary>
        /// 获取系统已用内存
        /// </summary>
        /// <returns></returns>
        private double? GetMemoryUsed()
        {
            // A null total from GetPhysicalMemory stays null through the lifted division and
            // subtraction.
            double? physicalMemory = GetPhysicalMemory() / (double)GbDiv;
            double? memoryAvailable = GetMemoryAvailable();
            double? Used = physicalMemory - memoryAvailable;
            return (double)Used; // GB
        }

        /// <summary>
        /// 获取系统物理内存
        /// </summary>
        /// <returns></returns>
        private long? GetPhysicalMemory()
        {
            ManagementClass mos = new ManagementClass("Win32_ComputerSystem");
            // Returns the value from the first instance that carries it; null when none does.
            foreach (ManagementObject mo in mos.GetInstances())
            {
                if (mo["TotalPhysicalMemory"] != null)
                {
                    // TotalPhysicalMemory is in bytes and is returned as bytes; callers convert
                    // it to GB.
                    return long.Parse(mo["TotalPhysicalMemory"].ToString());//byte
                }
            }

            return null;
        }

        /// <summary>
        /// 计算内存利用率
        /// </summary>
        /// <returns></returns>
        private double? GetMemoryUsedRate()
        {
            double? physicalMemory = GetPhysicalMemory() / (double)GbDiv;
            double? memoryAvailable = GetMemoryAvailable();
            double? Used = physicalMemory - memoryAvailable;
            // For example, 16 GB total and 4 GB available gives 12 GB used, a rate of 0.75 and a
            // result of 75.
            double? rate = Used / physicalMemory;
            return Convert.ToDouble(rate * 100);
        }
        #endregion
    }
}
