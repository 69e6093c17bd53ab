/*
 * Declares eight SMIF commands, each taking no arguments and returning void, so no call reports
 * its outcome directly.
 */
using Torrozo.Core.WCF;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;

namespace Venus_RT.Devices.SMIF
{
    public interface ISMIF
    {
        void Home();

        void Load();

        void Unload();

        void Lock();

        void Unlock();

        void Reset();

        void Query();

        void Abort();

    }
}
