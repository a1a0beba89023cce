using System;
using System.IO;
using BelviLix.Plugins.AutoCAD.BL.Utils;

namespace BelviLix.Plugins.Models.Ventilation
{
    /// <summary>
    /// Inserts the air devices that the product selection software selects.
    /// </summary>
    public class VentilationApplication : PluginApplication
    {
        public VentilationApplication(string pluginName, string loggingConfigurationFile)
            : base(pluginName, loggingConfigurationFile)
        {
        }

        public static VentilationService VentilationService { get; set; }

        /// <summary>
        /// The user opens the air device file that the product selection software wrote; the device
        /// is handed to the ventilation service.
        /// </summary>
        public virtual void CommandInsert(Version pluginVersion)
        {
            try
            {
                string airDeviceFile = OpenFile("Open air device");
                if (airDeviceFile != null)
                {
                    Log.Info(string.Format("{0} {1} inserts {2} on {3} {4}.", PluginName, pluginVersion, airDeviceFile, GetPlatformName(), GetPlatformVersion()));
                    VentilationService.InsertAirDevice(XmlSerializeUtils.DeserializeObject<AirDevice>(File.ReadAllText(airDeviceFile)));
                }
            }
            catch (Exception ex)
            {
                ShowException(ex, PluginName);
            }
        }

        public virtual string GetPlatformName()
        {
            return string.Empty;
        }

        public virtual string GetPlatformVersion()
        {
            return string.Empty;
        }
    }
}
