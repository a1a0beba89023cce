/*
 * Inserts an air device into the BelviLix project from AutoCAD. InsertAirDevice writes the
 * device's records to a temporary database: new records when none exist, copied ones otherwise. It
 * registers the device through the COM utility, deletes the temporary file, and then queues a
 * class-specific BelviLix command with its answers on the active document's command line. The
 * qpdManager field links the create and delete steps, so CreateTempDatabase must run before
 * DeleteTempDatabase. On any error the user sees a message box and null is returned. On success,
 * the selected variant's product code is returned.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Linq.Expressions;
using BelviLix.Plugins.AutoCAD.BL;
using System.Windows;
using BelviLix.Plugins.Models.Device;
using BelviLix.Plugins.UI;

namespace BelviLix.Plugins.Products.AutoCAD.Ventilation
{
    public class VentilationACADService : VentilationService
    {
        /// <summary>
        /// This is the shared instance, fetched once per service.
        /// </summary>
        private MagiComUtils magiComUtils;

        /// <summary>
        /// A new manager is created on each CreateTempDatabase call. The delete step relies on it
        /// being set.
        /// </summary>
        private QPDManager qpdManager;

        public VentilationACADService()
        {
            this.magiComUtils = MagiComUtils.GetMagiComUtilsInstance();
        }

        public override string InsertAirDevice(AirDevice airDevice)
        {
            try
            {
                // airDevice is passed by ref, so anything the database steps assign to it is what
                // the later steps read.
                this.CreateTempDatabase(ref airDevice);
                string selectedVariantUserCode = airDevice.GetSelectedVariantUserCode();
                // The variant id stays null when the database already exists, so registration then
                // runs without it.
                string selectedVariantId = null;

                // A null DatabaseExistent takes the same path as false, which creates new records.
                if (airDevice.DatabaseExistent == null || airDevice.DatabaseExistent == false)
                {
                    selectedVariantId = airDevice.GetSelectedVariantId();
                }

                try
                {
                    // Any nonzero result counts as failure. The exception has an empty message, so
                    // the user sees only the fixed text.
                    if (this.magiComUtils.AddDeviceToBelviLixProject(airDevice.QpdTempFileName, airDevice.Class, selectedVariantUserCode, airDevice.ID, selectedVariantId) != 0)
                    {
                        throw new Exception(string.Empty);
                    }

                    if (airDevice.DatabaseExistent == null || airDevice.DatabaseExistent == false)
                    {
                        // The size index is looked up only for newly created records. For an
                        // existing database, the value already on airDevice is what gets sent on
                        // the command line.
                        airDevice.VariantSizeIndex = this.magiComUtils.FindVariantSizeIndexFromFamily(airDevice.Class, airDevice.ID, airDevice.GetSelectedVariantId());
                    }
                }
                finally
                {
                    // The temporary file is deleted whether or not registration succeeded.
                    this.DeleteTempDatabase(airDevice);
                }

                // Commands are queued only after registration succeeded and the temporary file was
                // removed.
                this.BelviLixCommandLine(airDevice, selectedVariantUserCode);

                return airDevice.GetSelectedVariantProductCodeAll();
            }
            catch (Exception ex)
            {
                // This catches failures from the database steps, from registration and from
                // building the command answers.
                MessageBox.Show("Cannot insert device to BelviLix project." + Environment.NewLine + ex.Message, "Air device insert operation", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return null;
        }

        /// <summary>
        /// Opens the temporary database and fills it, then closes it before registration uses the
        /// file. If filling fails, it closes and deletes the database itself and rethrows, because
        /// that step sits outside the finally in InsertAirDevice.
        /// </summary>
        private void CreateTempDatabase(ref AirDevice airDevice)
        {
            this.qpdManager = new QPDManager();
            this.qpdManager.OpenTempDb(ref airDevice);
            try
            {
                if (airDevice.DatabaseExistent == null || airDevice.DatabaseExistent == false)
                {
                    this.qpdManager.CreateAirDeviceRecords(airDevice);
                }
                else
                {
                    this.qpdManager.CopyAirDeviceRecords(ref airDevice);
                }
            }
            catch
            {
                this.qpdManager.CloseDB();
                this.DeleteTempDatabase(airDevice);
                throw;
            }

            this.qpdManager.CloseDB();
        }

        private void DeleteTempDatabase(AirDevice airDevice)
        {
            // The file to delete comes from the QpdTempFileName on airDevice.
            this.qpdManager.DeleteDB(airDevice.QpdTempFileName);
        }

        /// <summary>
        /// The command is queued followed by its answers in this fixed order: ID, user code, size
        /// index, installation mode, a literal 0, the selected variant's airflow, and the collar
        /// length. Each string ends in a newline that acts as Enter. The false arguments leave the
        /// document inactive and the input unechoed.
        /// </summary>
        private void BelviLixCommandLineOutdoorTerminalDevice(AirDevice airDevice, string devUserCode)
        {
            int installationMode = this.InstallationDefToInstallationMode(airDevice.InstallationDefinition);
            uint collarLengthValue = airDevice.GetCollarLengthFromQmodelParams();
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIOUTX\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.VariantSizeIndex + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(installationMode + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(0 + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.Variants[airDevice.GetSelectedVariantIndex()].AirFlow + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(collarLengthValue + "\n", false, false, false);
        }

        /// <summary>
        /// The answer sequence is the same as for outdoor devices; only the command name differs.
        /// </summary>
        private void BelviLixCommandLineSupplyTerminalDevice(AirDevice airDevice, string devUserCode)
        {
            int installationMode = this.InstallationDefToInstallationMode(airDevice.InstallationDefinition);
            uint collarLengthValue = airDevice.GetCollarLengthFromQmodelParams();
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIDSUX\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.VariantSizeIndex + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(installationMode + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(0 + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.Variants[airDevice.GetSelectedVariantIndex()].AirFlow + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(collarLengthValue + "\n", false, false, false);
        }

        /// <summary>
        /// The answer sequence is the same as for outdoor devices, under the extract command name.
        /// </summary>
        private void BelviLixCommandLineExtractTerminalDevice(AirDevice airDevice, string devUserCode)
        {
            int installationMode = this.InstallationDefToInstallationMode(airDevice.InstallationDefinition);
            uint collarLengthValue = airDevice.GetCollarLengthFromQmodelParams();
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIDEXX\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.VariantSizeIndex + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(installationMode + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(0 + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.Variants[airDevice.GetSelectedVariantIndex()].AirFlow + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(collarLengthValue + "\n", false, false, false);
        }

        /// <summary>
        /// The answer sequence is the same as for outdoor devices, under the exhaust command name.
        /// </summary>
        private void BelviLixCommandLineExhaustTerminalDevice(AirDevice airDevice, string devUserCode)
        {
            int installationMode = this.InstallationDefToInstallationMode(airDevice.InstallationDefinition);
            uint collarLengthValue = airDevice.GetCollarLengthFromQmodelParams();
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIDETX\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.VariantSizeIndex + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(installationMode + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(0 + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.Variants[airDevice.GetSelectedVariantIndex()].AirFlow + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(collarLengthValue + "\n", false, false, false);
        }

        /// <summary>
        /// Other duct components take only the ID and the user code, with no size, mode, airflow or
        /// collar length.
        /// </summary>
        private void BelviLixCommandLineOtherDuctComponent(AirDevice airDevice, string devUserCode)
        {
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_MAGIOTHX\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(airDevice.ID + "\n", false, false, false);
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(devUserCode + "\n", false, false, false);
        }

        private void BelviLixCommandLine(AirDevice airDevice, string selectedVariantUserCode)
        {
            // A class matching none of these cases queues nothing, yet InsertAirDevice still
            // returns the product code.
            switch (airDevice.Class)
            {
                case "dOutdoorType":
                    this.BelviLixCommandLineOutdoorTerminalDevice(airDevice, selectedVariantUserCode);
                    break;
                case "dSupplyType":
                    this.BelviLixCommandLineSupplyTerminalDevice(airDevice, selectedVariantUserCode);
                    break;
                case "dExtractType":
                    this.BelviLixCommandLineExtractTerminalDevice(airDevice, selectedVariantUserCode);
                    break;
                case "dExhaustType":
                    this.BelviLixCommandLineExhaustTerminalDevice(airDevice, selectedVariantUserCode);
                    break;
                case "dOtherComponentType":
                    this.BelviLixCommandLineOtherDuctComponent(airDevice, selectedVariantUserCode);
                    break;
            }
        }

        /// <summary>
        /// Only the first character counts, and the match is case-sensitive. C gives 0, W gives 10,
        /// F gives 20 and S gives 30; any other letter, lowercase ones included, gives 0. For
        /// example, "Sx" gives 30 and "sx" gives 0.
        /// </summary>
        private int InstallationDefToInstallationMode(string installationDef)
        {
            // An empty string throws an IndexOutOfRangeException here. That exception reaches the
            // message box in InsertAirDevice after the device is already registered.
            switch (installationDef[0])
            {
                case 'C':
                    return 0;
                case 'W':
                    return 10;
                case 'F':
                    return 20;
                case 'S':
                    return 30;
                default:
                    return 0;
            }
        }
    }
}
