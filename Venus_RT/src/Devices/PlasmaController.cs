using Torrozo.Core.RT.Device;
using Torrozo.Core.Common.DeviceData;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Device.Bases;
using Venus_RT.Modules;
using Venus_Core;

namespace Venus_RT.Devices
{
    /// <summary>
    /// 这个只是一个兼容层,为在显示界面display plasma的abort信息方便而将plasma generator和plasma match封装
    /// </summary>
    class PlasmaController : BaseDevice, IDevice ,IPlasmaControl
    {

        /// <summary>
        /// Forwards the reading from the generator built in the constructor.
        /// </summary>
        public float ReflectPower => _Generator.ReflectPower;


        private readonly RfPowerBase _Generator;

        private readonly RfMatchBase _Match;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="mod"></param>
        public PlasmaController(ModuleName mod)
        {
            _Generator = new AdTecGenerator(mod, VenusDevice.PLASMA);
            _Match = new AdTecMatch(mod, VenusDevice.MATCH);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// 监视
        /// </summary>
        public void Monitor()
        {
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
        }

        /// <summary>
        /// Both match tune channels are set to the same mode.
        /// </summary>
        public void SetMatchWorkMode(EnumRfMatchTuneMode mode) //这边的SetWorkMode实际上是雪藏
        {
            _Match.TuneMode1 = mode;
            _Match.TuneMode2 = mode;
        }

        /// <summary>
        /// 设置位置
        /// </summary>
        /// <param name="c1"></param>
        /// <param name="c2"></param>
        public void SetPosition(byte c1, byte c2)
        {
            _Match.TunePosition1 = c1;
            _Match.TunePosition2 = c2;
        }

        /// <summary>
        /// 设置功率
        /// </summary>
        /// <param name="val"></param>
        public void SetPower(ushort val)
        {
            _Generator.SetPower(val);
        }

        /// <summary>
        /// 设置功率开关
        /// </summary>
        /// <param name="on"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        public bool SetPowerOnOff(bool on, out string str)
        {
            // The generator's message is passed back through str, and the method returns
            // what the generator reports.
            str = "";
            return _Generator.SetPowerOnOff(on, out str);
        }

        /// <summary>
        /// 终止
        /// </summary>
        public void Terminate()
        {
        }
    }
}
