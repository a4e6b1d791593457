/*
 * Downcast helpers for InterfaceConfigBase that return null, rather than throwing, when the config
 * is null or of another type.
 */
namespace TorvoTo.InterfaceDrivers.Common
{
    public static class Extensions
    {
        public static CanFDInterfaceConfig AsCanFDConfig(this InterfaceConfigBase config)
        {
            return config as CanFDInterfaceConfig;
        }

        /// <summary>
        /// Because CanFDInterfaceConfig derives from CanInterfaceConfig, this also succeeds on an
        /// FD config.
        /// </summary>
        public static CanInterfaceConfig AsCanConfig(this InterfaceConfigBase config)
        {
            return config as CanInterfaceConfig;
        }
    }
}
