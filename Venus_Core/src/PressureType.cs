namespace Venus_Core
{
    public enum PressureType
    {
        /// <summary>
        /// mTorr is 0 and is the default.
        /// </summary>
        mTorr,
        Pa,
        Baratron,
        MKS,
        Torr,
        // Appended: the leak check's spelling of Torr.
        torr,
    }
}
