namespace Venus_Core
{
    public enum PressureType
    {
        /// <summary>
        /// mTorr is 0 and is the default.
        /// </summary>
        mTorr,
        Pa
    }
}
