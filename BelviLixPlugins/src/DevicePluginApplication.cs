using BelviLix.Plugins.Models;

namespace BelviLix.Plugins
{
    /// <summary>
    /// A plug-in that inserts devices for the product selection software on a CAD platform.
    /// </summary>
    public abstract class DevicePluginApplication : PluginApplication
    {
        protected DevicePluginApplication(string pluginName, string loggingConfigurationFile)
            : base(pluginName, loggingConfigurationFile)
        {
        }

        public virtual void Initialize()
        {
            Log.Info(PluginName + " loaded.");
        }

        /// <summary>
        /// Returns the device project that the product selection software sizes.
        /// </summary>
        public abstract DeviceProject CommandInsertDevice(ref bool validateSystems, CustomerData customerData);
    }
}
