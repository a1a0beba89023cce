using System;
using System.IO;
using System.Windows;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using log4net;
using log4net.Config;
using Microsoft.Win32;

namespace BelviLix.Plugins
{
    /// <summary>
    /// What every plug-in application has: its name, the customer's settings and a log configured
    /// from the logging configuration file.
    /// </summary>
    public abstract class PluginApplication
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(PluginApplication));

        protected PluginApplication(string pluginName, string loggingConfigurationFile)
        {
            PluginName = pluginName;
            XmlConfigurator.Configure(new FileInfo(loggingConfigurationFile));
            CustomerData = XmlSerializeUtils.DeserializeObject<CustomerData>(File.ReadAllText(CustomerData.SettingsFile));
        }

        public string PluginName { get; private set; }

        public CustomerData CustomerData { get; private set; }

        /// <summary>
        /// Logs the exception, then shows its message to the user.
        /// </summary>
        public void ShowException(Exception ex, string caption)
        {
            Log.Error(caption, ex);
            MessageBox.Show(ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Lets the user choose a file that the product selection software wrote; null when the user
        /// cancels.
        /// </summary>
        protected string OpenFile(string title)
        {
            OpenFileDialog dialog = new OpenFileDialog { Title = title, Filter = "XML files (*.xml)|*.xml" };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
