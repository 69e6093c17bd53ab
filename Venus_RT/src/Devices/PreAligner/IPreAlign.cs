using MECF.Framework.Common.Equipment;
using Venus_Core;

namespace Venus_RT.Devices.PreAligner
{
    /// <summary>
    /// Commands return only a bool, and results such as offsets are read back through properties
    /// rather than returned by the call.
    /// </summary>
    public interface IPreAlign
    {
        ModuleName Module { get; }

        int ROffset { get; }

        int TOffset { get; }

        bool IsOverRange { get; }

        bool IsConnect { get; }

        bool IsError { get; }

        RState Status { get; }

        /// <summary>
        /// Forse Home
        /// </summary>
        /// <returns></returns>
        bool Home();

        /// <summary>
        /// 开始Align到0度
        /// </summary>
        /// <returns></returns>
        bool Align();

        /// <summary>
        /// 开始Align到指定角度
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        bool AlignWithAngle(float angle);

        /// <summary>
        /// Reset预对准机，预对准机会重新初始化
        /// </summary>
        /// <returns></returns>
        bool ReSet();

        /// <summary>
        /// Scan Wafer,并且获得Wafer的半径值和缺口所在的角度
        /// </summary>
        /// <returns></returns>
        bool SCAN();

        /// <summary>
        ///   查询偏移值，数值通过ROffset和TOffset获取
        /// </summary>
        /// <returns></returns>
        bool QueryOffset();

        /// <summary>
        /// Home point并且Vacuum Off。
        /// </summary>
        /// <returns></returns>
        bool ServeUp();

        bool CanSendCommand();
    }
}
