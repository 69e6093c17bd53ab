/*
 * Plain value type of four uint fields; a default instance holds all zeros.
 */
namespace Venus_RT.Devices.AdLinkEthercat
{
    public struct AD_MEAS_DESC
    {
        public uint curr;
        public uint min;
        public uint max;
        public uint avg;
    }
}
