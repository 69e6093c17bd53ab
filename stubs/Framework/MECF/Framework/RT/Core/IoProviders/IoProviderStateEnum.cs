// Stand-in for the maker's framework: MECF.Framework.RT.Core.IoProviders.IoProviderStateEnum.
namespace MECF.Framework.RT.Core.IoProviders
{
    public enum IoProviderStateEnum
    {
        /// <summary>Created, not yet initialized.</summary>
        Uninitialized,
        /// <summary>Initialized and exchanging I/O.</summary>
        IDLE,
        /// <summary>Initialization failed.</summary>
        Error,
        /// <summary>Stopped by Terminate.</summary>
        Stopped,
    }
}
