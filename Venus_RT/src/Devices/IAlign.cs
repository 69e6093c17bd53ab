/*
 * Aligner contract with a Lift action and an Align action that depends on wafer size.
 */
namespace Venus_RT.Devices
{
    using Torrozo.Core.Common;

    internal interface IAlign
    {
        void Lift();

        void Align(WaferSize size);
    }
}
