/*
 * Connects the device plugin to AutoCAD's load and unload lifecycle. Initialize runs the base
 * setup and then loads the customer's CUIX partial menu, but only when a menu file name is
 * configured. Any exception from either step is shown to the user instead of reaching AutoCAD.
 * Terminate clears the customer temp files. CommandInsertDevice builds a project holding one
 * device for the given customer data. When BelviLix is loaded, it asks the user to pick a duct or
 * bend to fill in that device, then marks the systems for validation.
 */
using BelviLix.Plugins.AutoCAD.BL;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models.Ventilation;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Windows.Controls;
using Autodesk.AutoCAD.Windows;
using BelviLix.Plugins.UI;
using System;
using Autodesk.AutoCAD.EditorInput;
using System.IO;
using BelviLix.Plugins.Models.Device;
using BelviLix.Plugins.Models;
using System.Xml.Serialization;


namespace BelviLix.Plugins.AutoCAD
{
    public class AutoCADDevicePluginApplication : DevicePluginApplication, IExtensionApplication
    {
        public AutoCADDevicePluginApplication(string pluginName, string loggingConfigurationFile) : base(pluginName, loggingConfigurationFile)
        {
        }

        public override void Initialize()
        {
            try
            {
                base.Initialize();

                // With no CUIX name configured, no menu is loaded. A configured but missing file
                // raises an ApplicationException, and the catch below turns it into a message.
                if (!string.IsNullOrEmpty(CustomerData.Application_CUIX_Filename))
                {
                    string cuixFile = CustomerData.GetCUIXFilePath();
                    if (!File.Exists(cuixFile))
                    {
                        throw new ApplicationException("Could not find the missing file: " + cuixFile);
                    }
                    this.LoadCuix(cuixFile);
                }
            }
            catch (System.Exception ex)
            {
                base.ShowException(ex, base.PluginName);
            }
        }

        public virtual void Terminate()
        {
            CustomerData.ApplicationTempFilesClear();
        }

        /// <summary>
        /// Always returns one device; validateSystems becomes true only when BelviLix is loaded and
        /// duct data was picked or skipped without an ApplicationException.
        /// </summary>
        public override DeviceProject CommandInsertDevice(ref bool validateSystems, CustomerData customerData)
        {
            // Each insert call gets a new session GUID on the shared customer data object.
            customerData.SessionGuid = Guid.NewGuid();
            // The flag is cleared first, so it stays false both when BelviLix is not loaded and
            // when the duct pick throws.
            validateSystems = false;
            DeviceProject deviceProject = new DeviceProject();
            PluginDevice device = new PluginDevice();
            device.CustomerData = customerData;

            deviceProject.Devices.Add(device);

            MagiComUtils comInterfaceUtils = MagiComUtils.GetMagiComUtilsInstance();
            if (comInterfaceUtils.IsBelviLixLoaded(20130400))
            {
                try
                {
                    // Index 0 is the device added just above. Pressing Esc continues with no duct
                    // data, and the flag is still set to true afterwards.
                    BelviLixMgr.GetDataFromDuctOrBend("Select duct or bend where device will be connected or continue without data by pressing Esc button", deviceProject.Devices[0], customerData, false);
                }
                catch (ApplicationException ex)
                {
                    // An ApplicationException from the pick reaches the caller, which skips the
                    // flag assignment below. Other exception types are not caught here either.
                    throw ex;
                }
                validateSystems = true;
            }
            return deviceProject;
        }

        /// <summary>
        /// The partial menu is unloaded first, so a menu that is already loaded is replaced rather
        /// than loaded twice. If the pair fails, it is tried once more, and a second failure is
        /// ignored, so Initialize never sees a menu load error.
        /// </summary>
        private void LoadCuix(string cuixFile)
        {
            try
            {
                Application.UnloadPartialMenu(cuixFile);
                Application.LoadPartialMenu(cuixFile);
            }
            catch (System.Exception)
            {
                try
                {
                    Application.UnloadPartialMenu(cuixFile);
                    Application.LoadPartialMenu(cuixFile);
                }
                catch (System.Exception)
                {
                }
            }
        }
    }
}
