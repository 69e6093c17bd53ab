// Stand-in for the EPD unit's client library (EPD.Data): the unit's operate mode, sent with SetMode.
namespace EPD.Data
{
    public enum OperateMode : ushort
    {
        Bottom = 1,
    }
}
