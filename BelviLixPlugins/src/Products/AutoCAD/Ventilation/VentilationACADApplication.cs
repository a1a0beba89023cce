/*
 * AutoCAD host for the ventilation application. The constructor installs VentilationACADService as
 * the static service of VentilationApplication, so service calls made through that base class
 * reach AutoCAD. When BelviLix is not loaded at the required version, CommandInsert shows a
 * message instead of inserting. The nested BelviLixVersion holds the required version as an
 * integer and formats it for that message.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;
using BelviLix.Plugins.UI;

namespace BelviLix.Plugins.Products.AutoCAD.Ventilation
{
    /// <summary>
    /// AutoCAD host for the ventilation application; insert commands run only when the required
    /// BelviLix version is loaded.
    /// </summary>
    public class VentilationACADApplication : VentilationApplication
    {
        private RibbonApplication ribbonApplication;

        public VentilationACADApplication(string pluginName, string loggingConfigurationFile)
            : base(pluginName, loggingConfigurationFile)
        {
            // The service is static and is set again by every construction, so the most recently
            // created instance's service is the one in use.
            VentilationApplication.VentilationService = new VentilationACADService();
        }

        public void CreateRibbonPanel(List<RibbonCommandData> commandDataList)
        {
            // The ribbon object is kept in a field for the life of this application.
            this.ribbonApplication = new RibbonApplication(CustomerData.Customer, commandDataList);
        }

        public override void CommandInsert(Version pluginVersion)
        {
            if (BelviLixLoaded())
            {
                base.CommandInsert(pluginVersion);
            }
            else
            {
                BelviLixNotLoaded();
            }
        }

        public override string GetPlatformName()
        {
            return "AutoCAD";
        }

        public override string GetPlatformVersion()
        {
            return string.Format("{0}.{1}", Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major, Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Minor);
        }

        private List<BelviLixProjectSystem> GetBelviLixSystemsWithName(string systemName)
        {
            return MagiComUtils.GetMagiComUtilsInstance().GetSystems(systemName);
        }

        private bool BelviLixLoaded()
        {
            // The integer form of the required version is passed to the loaded-version check.
            return MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(new BelviLixVersion().Version);
        }

        private void BelviLixNotLoaded()
        {
            MessageBox.Show("BelviLix project version " + new BelviLixVersion().ToString() + "\r\nor later is required for this operation.", CustomerData.Customer + " operation", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// The version is stored as a single integer. ToString splits it into a four-digit part and
        /// a two-digit part, so it needs at least six digits.
        /// </summary>
        private class BelviLixVersion
        {
            private const int IntVersion = 20151100;

            public int Version
            {
                get { return IntVersion; }
            }

            public override string ToString()
            {
                var versionString = IntVersion.ToString();

                // For 20151100, this gives "2015" + "." + "11" = "2015.11".
                return versionString.Substring(0, 4) + "." + versionString.Substring(4, 2);
            }
        }
    }
}
