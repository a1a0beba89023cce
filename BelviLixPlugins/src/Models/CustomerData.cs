using System;
using System.IO;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// The customer's settings, read from CustomerData.xml beside the plug-in, and the session that
    /// the product selection software works in.
    /// </summary>
    public class CustomerData
    {
        private static readonly string PluginFolder = Path.GetDirectoryName(typeof(CustomerData).Assembly.Location);

        internal static readonly string SettingsFile = Path.Combine(PluginFolder, "CustomerData.xml");

        public string Customer { get; set; }

        public string ApplicationName { get; set; }

        public string Application_CUIX_Filename { get; set; }

        public Guid SessionGuid { get; set; }

        private string TempFolder
        {
            get { return Path.Combine(Path.GetTempPath(), ApplicationName); }
        }

        public string GetCUIXFilePath()
        {
            return Path.Combine(PluginFolder, Application_CUIX_Filename);
        }

        /// <summary>
        /// A file in the application's temporary folder, which is created when missing.
        /// </summary>
        public string GetApplicationTempFilePath(string fileName)
        {
            Directory.CreateDirectory(TempFolder);
            return Path.Combine(TempFolder, fileName);
        }

        public void ApplicationTempFilesClear()
        {
            if (Directory.Exists(TempFolder))
            {
                foreach (string file in Directory.GetFiles(TempFolder))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
