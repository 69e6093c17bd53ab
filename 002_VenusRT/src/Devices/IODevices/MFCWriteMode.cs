using Torrozo.Core.WCF;
using MECF.Framework.Common.BaseClass;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Communications.MFCCommunication;
using MECF.Framework.Common.Communications.Vat645Communication;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Device;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.RT.Core;
using MECF.Framework.RT.EquipmentLibrary.CommonClass;
using Newtonsoft.Json;
using System.ServiceModel;

namespace Venus_RT.Devices.IODevices
{
    /// <summary>
    /// Percent takes the implicit value 1; Flow is 0 and so is the value of an unset field.
    /// </summary>
    public enum MFCWriteMode
    {
        Flow = 0,
        Percent
    }
}
