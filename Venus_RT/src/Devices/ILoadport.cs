/*
 * Loadport contract made of settable state flags and identifiers, action methods such as Home and
 * Map, and On-prefixed notification methods. Home pairs with OnHomed. Load, unload, clamp,
 * unclamp, carrier ID read and write, and tag data read and write each have a success member and a
 * failure member, and every failure member takes a string.
 */
namespace Venus_RT.Devices
{
    using System.Diagnostics;

    using Torrozo.Core.Common;
    using Torrozo.Sorter.Common;

    using MECF.Framework.Common.Equipment;

    public interface ILoadport
    {
        ModuleName Module { get; set; }          // loadport module name

        DeviceState Status { get; set; }

        bool HasCassette { get; set; }

        /// <summary>
        /// 最后一次对wafer拓扑的判定结果
        /// </summary>
        bool IsThicknessValid { get; }

        bool IsMapped { get; set; }

        bool IsLoaded { get; set; }

        bool IsClamped { get; set; }

        string CarrierId { get; set; }

        string SmartTag { get; set; }

        /// <summary>
        /// The array is replaced through the setter, so code holding the earlier reference keeps
        /// seeing the earlier array.
        /// </summary>
        WaferStatus[] WaferInfo { get; set; }

        bool JobDone { get; set; }

        /// <summary>
        /// Stopwatch is a reference type, so setter and getter share one timer instance rather than
        /// copies.
        /// </summary>
        Stopwatch TimerNotifyJobDone { get; set; }

        #region home

        void Home();

        void OnHomed();

        #endregion

        #region load/unload/clamp/unclamp

        void OnCarrierIDRead(string data);

        void OnCarrierIDReadFailed(string data);

        void OnLoadFailed(string data);


        void OnLoaded();

        void OnUnloaded();

        void OnUnloadFailed(string data);

        void OnClamped(bool isUnloadClamp);

        void OnClampFailed(string data);

        void OnUnclamped();

        void OnUnclampFailed(string data);

        #endregion

        #region job

        void NoteJobStart();

        void NoteJobComplete();

        #endregion

        #region map

        void Map();


        #endregion


        void SetOnline(bool on);

        #region tag data


        // map tag data & read carrier ID
        void OnCarrierIDWrite(string data);

        void OnCarrierIDWriteFailed(string data);

        void OnTagDataRead(string data);

        void OnTagDataReadFailed(string data);

        void OnTagDataWrite(string data);

        void OnTagDataWriteFailed(string data);

        #endregion
    }
}
