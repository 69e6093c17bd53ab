/*
 * Drives a magnet unit through analog and digital IO points named in an XML node: it reads six
 * coil feedback inputs (two groups of U, V, W) and a power-on input, and writes intensity,
 * waveform, field-ratio, cycle-time, current-limit and four full-scale outputs. The constructor
 * binds every accessor, and then Initialize publishes a data snapshot, registers the
 * "System.SetMagnet" operation and pushes the configured values to the outputs. Monitor then
 * re-applies selected configured outputs on each call. Reset and Terminate drive the intensity
 * output to zero.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.OperationCenter;
using System;
using System.Xml;
using System.Linq;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Util;
using MECF.Framework.Common.CommonData.DeviceData;
using Torrozo.Core.RT.SCCore;

namespace Venus_RT.Devices.IODevices
{
    public class IoMagnet : BaseDevice, IDevice
    {
        #region member
        /// <summary>
        /// Status starts as Unknown in the constructor and is not changed anywhere in this class.
        /// </summary>
        public enum MagnetStatus
        {
            Unknown = 0,
            OFF = 1,
            ON = 2,
            ERROR = 3
        }

        private readonly AIAccessor _aiMagnet1U;
        private readonly AIAccessor _aiMagnet1V;
        private readonly AIAccessor _aiMagnet1W;
        private readonly AIAccessor _aiMagnet2U;
        private readonly AIAccessor _aiMagnet2V;
        private readonly AIAccessor _aiMagnet2W;
        private readonly DIAccessor _diMagnetOn;
        private readonly AOAccessor _aoMagnetintensity;
        private readonly AOAccessor _aoMagnetWaveForm;
        private readonly AOAccessor _aoMagnetFieldRadio;
        private readonly AOAccessor _aoMagnetCycle;
        private readonly AOAccessor _aoMinMagnet;
        private readonly AOAccessor _ao1Aoutput;
        private readonly AOAccessor _ao1Boutput;
        private readonly AOAccessor _ao2Aoutput;
        private readonly AOAccessor _ao2Boutput;
        private DOAccessor _doMagnetOpen;
        private ToleranceChecker _toleranceChecker = new ToleranceChecker();
        public MagnetStatus Status { get; set; } //磁铁状态
        #endregion

        #region Initialize
        /// <summary>
        /// Each accessor is resolved by the base Parse*Node helpers from the attribute of the given
        /// name on node, with ioModule passed along. Name is fixed to "AIoMagnet", which matches
        /// the key used in Initialize's DATA subscription.
        /// </summary>
        public IoMagnet(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            this.Name = "AIoMagnet";
            this.Display = node.GetAttribute("display");
            this.DeviceID = node.GetAttribute("schematicId");
            Status = MagnetStatus.Unknown;

            _doMagnetOpen = ParseDoNode("doMagnetsContactOn", node, ioModule);
            _aiMagnet1U = ParseAiNode("aiMagnet1U", node, ioModule);
            _aiMagnet1V = ParseAiNode("aiMagnet1V", node, ioModule);
            _aiMagnet1W = ParseAiNode("aiMagnet1W", node, ioModule);
            _aiMagnet2V = ParseAiNode("aiMagnet2V", node, ioModule);
            _aiMagnet2U = ParseAiNode("aiMagnet2U", node, ioModule);
            _aiMagnet2W = ParseAiNode("aiMagnet2W", node, ioModule);

            _diMagnetOn = ParseDiNode("diPowerOn", node, ioModule);
            _aoMagnetintensity = ParseAoNode("aoSetPoint", node, ioModule);
            _aoMagnetWaveForm = ParseAoNode("aoWaveSsquare", node, ioModule);
            _aoMagnetFieldRadio = ParseAoNode("aoMagnetFieldRadio", node, ioModule);
            _aoMagnetCycle = ParseAoNode("aoCycletime", node, ioModule);
            _aoMinMagnet = ParseAoNode("aoCurrentLimit", node, ioModule);
            _ao1Aoutput = ParseAoNode("ao1Aoutput", node, ioModule);
            _ao1Boutput = ParseAoNode("ao1Boutput", node, ioModule);
            _ao2Aoutput = ParseAoNode("ao2Aoutput", node, ioModule);
            _ao2Boutput = ParseAoNode("ao2Boutput", node, ioModule);
        }
        /// <summary>
        /// The four setting outputs and four full-scale outputs are written unconditionally here,
        /// unlike in Monitor, which writes only on change. Convert.ToSingle throws if a config
        /// value cannot be converted.
        /// </summary>
        public bool Initialize()
        {
            // The getter is evaluated on each read, so subscribers always see a freshly built
            // snapshot, and IgnoreSaveDB keeps it out of database saving.
            DATA.Subscribe($"{Module}.AIoMagnet.DeviceData", () => DeviceData, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            OP.Subscribe("System.SetMagnet", Setmagnet);

            _SetRealFloat(_aoMagnetWaveForm, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnetwaveform").Value));
            _SetRealFloat(_aoMagnetCycle, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnetcycleperiod").Value));
            _SetRealFloat(_aoMinMagnet, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Min_Magnet_Coil_Current").Value));
            _SetRealFloat(_aoMagnetFieldRadio, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.MagnetFieldRatio").Value));

            _SetRealFloat(_ao1Aoutput, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnet_1A_output_full_scale").Value));
            _SetRealFloat(_ao1Boutput, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnet_1B_output_full_scale").Value));

            _SetRealFloat(_ao2Aoutput, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnet_2A_output_full_scale").Value));
            _SetRealFloat(_ao2Boutput, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnet_2B_output_full_scale").Value));
            return true;
            
        }
        /// <summary>
        /// parameters[0] is the setting name and parameters[1] its value, so at least two elements
        /// are expected. Names are matched by substring in the order waveform, field ratio, cycle
        /// period, so only the first match is applied. An unmatched name changes nothing and still
        /// returns true.
        /// </summary>
        private bool Setmagnet(string cmd, object[] parameters)
        {
            if (parameters[0].ToString().Contains("Magnetwaveform"))
            {
                // Waveform goes through Setpoint and is written only if it differs from the
                // current output, while the other two branches always write.
                Setpoint(_aoMagnetWaveForm, Convert.ToSingle(parameters[1]));
            }
            else if (parameters[0].ToString().Contains("MagnetFieldRatio"))
            {
                _SetRealFloat(_aoMagnetFieldRadio, Convert.ToSingle(parameters[1]));
            }
            else if (parameters[0].ToString().Contains("Magnetcycleperiod"))
            {
                _SetRealFloat(_aoMagnetCycle, Convert.ToSingle(parameters[1]));
            }
            return true;
        }
        #endregion

        #region CommonData
        /// <summary>
        /// Feedback values come rounded to one decimal place, or -1 when the point is unbound, and
        /// MagnetIntensity is the intensity output as last set, not a measured value.
        /// </summary>
        public AITMagnetData DeviceData
        {
            get
            {
                return new AITMagnetData()
                {
                    Magnet1UFeedBack = Magent1U,
                    Magnet1VFeedBack = Magent1V,
                    Magnet1WFeedBack = Magent1W,
                    Magnet2UFeedBack = Magent2U,
                    Magnet2VFeedBack = Magent2V,
                    Magnet2WFeedBack = Magent2W,
                    IsMagnetOn = MagnetOn,
                    MagnetIntensity = MagnetPowerIntensity,
                };
            }
        }
        #endregion
        /// <summary>
        /// The comparison is exact float equality. If the output already reads 5.0 and config is
        /// 5.0, nothing is written, and a value of 5.01 triggers a write.
        /// </summary>
        public void Setpoint(AOAccessor ao, float config)
        {
            if (_GetRealFloat(ao) != config)
            {
                _SetRealFloat(ao, config);
            }
        }
        /// <summary>
        /// Re-reading config on every call means an edited full-scale or cycle-period item reaches
        /// its output on the next call without re-initialising. Waveform, field ratio and current
        /// limit are not refreshed here.
        /// </summary>
        public void Monitor()
        {
            Setpoint(_ao1Aoutput, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnet_1A_output_full_scale").Value));
            Setpoint(_ao1Boutput, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnet_1B_output_full_scale").Value));
            Setpoint(_ao2Aoutput, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnet_2A_output_full_scale").Value));
            Setpoint(_ao2Boutput, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnet_2B_output_full_scale").Value));
            // Here the cycle output is compared through its Value property rather than
            // _GetRealFloat as in Setpoint.
            if (_aoMagnetCycle.Value != Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnetcycleperiod").Value))
            {
                _SetRealFloat(_aoMagnetCycle, Convert.ToSingle(SC.GetConfigItem($"{Module}.Magnet.Magnetcycleperiod").Value));
            }
        }
        public float Magent1V
        {
            // -1 marks an unbound input. Otherwise the reading is rounded to one decimal, for
            // example 12.34 becomes 12.3.
            get { return _aiMagnet1V == null ? -1 : (float)Math.Round(_GetRealFloat(_aiMagnet1V),1); }
        }

        public float Magent1U
        {
            get { return _aiMagnet1U == null ? -1 : (float)Math.Round(_GetRealFloat(_aiMagnet1U),1); }
        }

        public bool MagnetOn
        {
            // An unbound power-on input reads as false rather than throwing.
            get { return _diMagnetOn != null && _diMagnetOn.Value; }
        }

        public float Magent1W
        {
            get { return _aiMagnet1W == null ? -1 : (float)Math.Round(_GetRealFloat(_aiMagnet1W),1); }
        }

        public float Magent2U
        {
            get { return _aiMagnet2U == null ? -1 : (float)Math.Round(_GetRealFloat(_aiMagnet2U), 1); }
        }

        public float Magent2V
        {
            get { return _aiMagnet2V == null ? -1 : (float)Math.Round(_GetRealFloat(_aiMagnet2V), 1); }
        }

        /// <summary>
        /// The value is written as given, with no range check, and the method always returns true.
        /// </summary>
        public bool SetMagnetPower(float val)
        {
            _SetRealFloat(_aoMagnetintensity, val);
            return true;
        }

        public bool SetFieldRatio(float val)
        {
            _SetRealFloat(_aoMagnetFieldRadio, val);
            return true;
        }

        /// <summary>
        /// The integer waveform code is written to the analog output as a float, for example 2
        /// becomes 2.0.
        /// </summary>
        public bool SetWaveform(int val)
        {
            _SetRealFloat(_aoMagnetWaveForm, val);
            return true;
        }

        public float Magent2W
        {
            get { return _aiMagnet2W == null ? -1 : (float)Math.Round(_GetRealFloat(_aiMagnet2W), 1); }
        }

        /// <summary>
        /// Unlike the feedback properties, this value is not rounded.
        /// </summary>
        public float MagnetPowerIntensity
        {
            get
            {
                if (_aoMagnetintensity == null)
                {
                    return -1f;
                }

                return _GetRealFloat(_aoMagnetintensity);
            }
        }

        /// <summary>
        /// The contact output is set true first, and then intensity is zeroed. The error text from
        /// SetValue is not inspected.
        /// </summary>
        public void Reset()
        {
            string error;
            _doMagnetOpen.SetValue(true, out error);
            _SetRealFloat(_aoMagnetintensity, 0);
        }

        /// <summary>
        /// Only the intensity output is zeroed, and the contact output is left as it is.
        /// </summary>
        public void Terminate()
        {
            _SetRealFloat(_aoMagnetintensity, 0);
        }
    }
}
