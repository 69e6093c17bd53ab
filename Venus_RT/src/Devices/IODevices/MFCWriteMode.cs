/*
 * Defines three write modes, Flow, Percent and VOLTAGE, numbered 0, 1 and 2; only Flow's value is
 * explicit.
 */
using Torrozo.Core.WCF;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.Core;
using Newtonsoft.Json;
using System.ServiceModel;

namespace Venus_RT.Devices.IODevices
{
    public enum MFCWriteMode
    {
        Flow = 0,
        Percent,
        VOLTAGE
    }
}
