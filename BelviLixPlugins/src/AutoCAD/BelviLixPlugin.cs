/*
 * Registers the plug-in with AutoCAD and defines its five commands, which the ribbon panel built
 * in Initialize invokes by name. Four of the commands run through Run, so an exception ends the
 * command with a message instead of escaping to AutoCAD. The device and shunt commands exchange
 * files with the product selection software. They write a project or a shunt into the
 * application's temporary folder, read back a file the user opens, and hand the result to the
 * static services that Initialize created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Autodesk.AutoCAD.Runtime;
using BelviLix.Plugins.AutoCAD;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Device;
using BelviLix.Plugins.Models.Shunt;
using BelviLix.Plugins.Products.AutoCAD.Shunt;
using BelviLix.Plugins.Products.AutoCAD.Ventilation;
using BelviLix.Plugins.UI;

[assembly: ExtensionApplication(typeof(BelviLixPlugin))]
[assembly: CommandClass(typeof(BelviLixPlugin))]

namespace BelviLix.Plugins.AutoCAD
{
    /// <summary>
    /// The class AutoCAD loads: it creates the applications and services, and runs a command per
    /// user job. AutoCAD creates other instances for the commands, so what Initialize creates is
    /// static.
    /// </summary>
    public class BelviLixPlugin : AutoCADDevicePluginApplication
    {
        private const string PluginTitle = "BelviLix plug-ins";

        /// <summary>
        /// Looked up next to the plug-in assembly, so the config file must be deployed with it.
        /// </summary>
        private static readonly string LoggingFile = Path.Combine(Path.GetDirectoryName(typeof(BelviLixPlugin).Assembly.Location), "log4net.config");

        /// <summary>
        /// These are static because commands run on instances other than the one Initialize ran on;
        /// a command used before Initialize would find them null.
        /// </summary>
        private static VentilationACADApplication ventilationApplication;
        private static ShuntACADService shuntService;

        public BelviLixPlugin()
            : base(PluginTitle, LoggingFile)
        {
        }

        public override void Initialize()
        {
            // Base initialization comes first, and the services are then created with PluginName.
            base.Initialize();
            shuntService = new ShuntACADService(PluginName);
            ventilationApplication = new VentilationACADApplication(PluginName, LoggingFile);
            // Each command string matches a CommandMethod name below, so renaming one means
            // changing both.
            ventilationApplication.CreateRibbonPanel(new List<RibbonCommandData>
            {
                new RibbonCommandData("Insert device", "BLINSERTDEVICE"),
                new RibbonCommandData("Install device", "BLINSTALLDEVICE"),
                new RibbonCommandData("Insert air device", "BLINSERTAIRDEVICE"),
                new RibbonCommandData("Insert shunt", "BLINSERTSHUNT"),
                new RibbonCommandData("Update shunt", "BLUPDATESHUNT")
            });
        }

        /// <summary>
        /// Writes the device project for the product selection software to the temporary folder,
        /// named by the session id.
        /// </summary>
        [CommandMethod("BLINSERTDEVICE")]
        public void InsertDevice()
        {
            Run(() =>
            {
                bool validateSystems = false;
                // CommandInsertDevice fills validateSystems, but it is not read here.
                DeviceProject deviceProject = CommandInsertDevice(ref validateSystems, CustomerData);
                // The file is named after the session GUID, so a GUID g gives g.xml in the temp
                // folder.
                using (XmlWriter writer = XmlWriter.Create(CustomerData.GetApplicationTempFilePath(CustomerData.SessionGuid + ".xml")))
                {
                    // The known types let subclasses of PluginDevice in the list be serialized.
                    new DataContractSerializer(typeof(DeviceProject), PluginDevice.GetKnownTypes()).WriteObject(writer, deviceProject);
                }
            });
        }

        /// <summary>
        /// Installs each device of the device project that the product selection software wrote.
        /// </summary>
        [CommandMethod("BLINSTALLDEVICE")]
        public void InstallDevice()
        {
            Run(() =>
            {
                // A null file name ends the command without an error.
                string file = OpenFile("Open device project");
                if (file == null)
                {
                    return;
                }

                DeviceProject deviceProject;
                using (XmlReader reader = XmlReader.Create(file))
                {
                    deviceProject = (DeviceProject)new DataContractSerializer(typeof(DeviceProject), BelviLixDevice.GetKnownTypes()).ReadObject(reader);
                }
                foreach (PluginDevice device in deviceProject.Devices)
                {
                    // Each device gets the current CustomerData before Install, replacing whatever
                    // the file carried.
                    device.CustomerData = CustomerData;
                    device.Install();
                }
            });
        }

        [CommandMethod("BLINSERTAIRDEVICE")]
        public void InsertAirDevice()
        {
            // Runs outside Run and passes the plug-in assembly's version; exceptions from it are
            // not turned into a message here.
            ventilationApplication.CommandInsert(typeof(BelviLixPlugin).Assembly.GetName().Version);
        }

        /// <summary>
        /// Inserts the shunt unit that the product selection software sized, with the drawing's
        /// primary and secondary circuit values.
        /// </summary>
        [CommandMethod("BLINSERTSHUNT")]
        public void InsertShunt()
        {
            Run(() =>
            {
                // Read first, so each circuit lookup below works from the same system list.
                List<BelviLixProjectSystem> systems = MagiComUtils.GetMagiComUtilsInstance().GetSystems("Heating");
                Shunt shunt = OpenShunt("Open sized shunt unit");
                if (shunt == null)
                {
                    return;
                }

                // Each read runs only when the previous one gave a value, and a null anywhere
                // leaves pressureReq null and stops the command; past the check, primCircuit and
                // secCircuit are both set.
                PrimaryCircuit primCircuit = shuntService.ReadPrimaryCircuitDataFromSystem(systems, shunt.PrimCircuit.SystemID);
                SecondaryCircuit secCircuit = primCircuit == null ? null : shuntService.ReadSecCircuitPipeData(systems, primCircuit);
                double? pressureReq = secCircuit == null ? null : shuntService.ReadPrimCircuitPressureRequirement(systems);
                if (pressureReq == null)
                {
                    return;
                }

                // The supply and return temperatures and the pressure requirement come from the
                // drawing, overriding those in the opened file.
                shunt.PrimCircuit.TempSupply = primCircuit.TempSupply;
                shunt.PrimCircuit.TempReturn = primCircuit.TempReturn;
                shunt.PrimCircuit.PressureReq_Pa = pressureReq.Value;
                shunt.SecCircuit = secCircuit;
                shuntService.InsertShunt(shunt);
            });
        }

        /// <summary>
        /// Writes the selected shunt unit, refreshed from the drawing, for the product selection
        /// software, then updates the unit from the re-sized one, or replaces it by another product.
        /// </summary>
        [CommandMethod("BLUPDATESHUNT")]
        public void UpdateShunt()
        {
            Run(() =>
            {
                // A null shunt ends the command.
                Shunt shunt = shuntService.ShuntSelection(PluginName + " - Select the shunt unit to update");
                if (shunt == null)
                {
                    return;
                }

                List<BelviLixProjectSystem> systems = MagiComUtils.GetMagiComUtilsInstance().GetSystems("Heating");
                // The shunt is passed by ref, so it may be replaced by the refreshed object before
                // it is written.
                shuntService.UpdateShuntData(ref shunt, shuntService.ReadPrimCircuitPressureRequirement(systems), systems);
                // The fixed name Shunt.xml in the temp folder means each run overwrites the
                // previous file.
                File.WriteAllText(CustomerData.GetApplicationTempFilePath("Shunt.xml"), XmlSerializeUtils.SerializeObject(shunt));
                Shunt updatedShunt = OpenShunt("Open re-sized shunt unit");
                if (updatedShunt == null)
                {
                    return;
                }

                // A matching product id keeps the unit and updates its data; a different id means
                // another product was chosen, so the unit is replaced.
                if (updatedShunt.ProductID == shunt.ProductID)
                {
                    shuntService.UpdateShuntUnit(shunt, updatedShunt);
                }
                else
                {
                    shuntService.ReplaceShuntUnit(shunt, updatedShunt);
                }
            });
        }

        private Shunt OpenShunt(string title)
        {
            string file = OpenFile(title);
            // Returns null on a null file name; a file that isn't a serialized Shunt throws, and
            // Run reports it.
            return file == null ? null : XmlSerializeUtils.DeserializeObject<Shunt>(File.ReadAllText(file));
        }

        /// <summary>
        /// Catches every exception from command and shows it with PluginName, so a failed command
        /// doesn't escape to AutoCAD.
        /// </summary>
        private void Run(Action command)
        {
            try
            {
                command();
            }
            catch (System.Exception ex)
            {
                ShowException(ex, PluginName);
            }
        }
    }
}
