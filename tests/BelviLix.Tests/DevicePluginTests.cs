/*
 * Tests the BelviLix AutoCAD device plug-in with xUnit: the insert-device command and the device
 * project it returns or writes, Initialize and Terminate, the system list, product database
 * registration, handle lists and the data contract round trip. Tests that run a command call
 * TestProject.Load first, because the command reads the loaded project. Device properties are read
 * through Property, which compares boxed values, so a value's type matters as much as its number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using BelviLix.Plugins.AutoCAD;
using BelviLix.Plugins.AutoCAD.BL;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using Xunit;

namespace BelviLix.Tests
{
    public class DevicePluginTests
    {
        private static AutoCADDevicePluginApplication NewApplication()
        {
            return new AutoCADDevicePluginApplication("Test plug-in", Path.Combine(TestProject.Folder, "log4net.config"));
        }

        /// <summary>
        /// Single throws when the name is missing or appears twice, so each read also checks that
        /// the property occurs exactly once; Assert.Equal then compares the boxed value with object
        /// equality, where a boxed int 400 does not equal 400.0.
        /// </summary>
        private static object Property(PluginDevice device, string name)
        {
            return device.Properties.Single(property => property.Name == name).Value;
        }

        [Fact]
        public void InsertDeviceCommandWritesTheDeviceProject()
        {
            TestProject.Load("1B");
            BelviLixPlugin plugin = new BelviLixPlugin();
            plugin.Initialize();

            plugin.InsertDevice();

            // The output is found by name, the session GUID plus ".xml" in the temporary folder,
            // so the test relies on InsertDevice having set the GUID it compares below.
            string file = plugin.CustomerData.GetApplicationTempFilePath(plugin.CustomerData.SessionGuid + ".xml");
            using (FileStream stream = File.OpenRead(file))
            {
                // GetKnownTypes gives the serializer the extra types it may meet beyond those
                // DeviceProject declares, the same list the round-trip test uses.
                DeviceProject project = (DeviceProject)new DataContractSerializer(typeof(DeviceProject), PluginDevice.GetKnownTypes()).ReadObject(stream);
                Assert.Equal(250.0, Property(project.Devices.Single(), "Diameter_mm"));
                Assert.Equal(80.0, Property(project.Devices[0], "AirFlow_ls"));
                Assert.Equal(plugin.CustomerData.SessionGuid, project.Devices[0].CustomerData.SessionGuid);
            }
        }

        [Fact]
        public void InitializeLoadsTheConfiguredMenu()
        {
            AutoCADDevicePluginApplication application = NewApplication();
            // PartialMenus is static and shared by every test in the process, so the test compares
            // against the count it finds rather than against zero.
            int menus = Application.PartialMenus.Count;
            application.Initialize();
            Assert.Equal(menus, Application.PartialMenus.Count);

            string menu = Path.Combine(QPDManagerTests.NewFolder(), "plugin.cuix");
            File.WriteAllText(menu, "menu");
            application.CustomerData.Application_CUIX_Filename = menu;
            // Initialize runs twice on purpose: the count must grow by one, not two, and the new
            // file must be the last entry.
            application.Initialize();
            application.Initialize();

            Assert.Equal(menu, Application.PartialMenus.Last());
            Assert.Equal(menus + 1, Application.PartialMenus.Count);
        }

        [Fact]
        public void TerminateEmptiesTheTemporaryFolder()
        {
            AutoCADDevicePluginApplication application = NewApplication();
            string file = application.CustomerData.GetApplicationTempFilePath("session.xml");
            File.WriteAllText(file, "data");

            application.Terminate();

            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file)));
        }

        [Fact]
        public void CommandInsertDeviceReadsThePickedDuct()
        {
            TestProject.Load("1A");
            AutoCADDevicePluginApplication application = NewApplication();
            // Starts false so that the assert below proves the command set it; the shape test
            // starts its flag true for the opposite case.
            bool validateSystems = false;

            DeviceProject project = application.CommandInsertDevice(ref validateSystems, application.CustomerData);

            PluginDevice device = project.Devices.Single();
            Assert.True(validateSystems);
            Assert.NotEqual(Guid.Empty, application.CustomerData.SessionGuid);
            Assert.Equal((int)DeviceShape.Rectangular, Property(device, "Shape_ID"));
            Assert.Equal(400.0, Property(device, "Width_mm"));
            Assert.Equal(200.0, Property(device, "Height_mm"));
            Assert.Equal(0.0, Property(device, "Diameter_mm"));
            Assert.Equal(120.5, Property(device, "AirFlow_ls"));
            // Sounds_dB is expected as the string "32", while sizes and airflow are doubles and
            // Shape_ID an int.
            Assert.Equal("32", Property(device, "Sounds_dB"));
        }

        [Fact]
        public void CommandInsertDeviceShapesCancelAndOldHost()
        {
            // Each answer is split on spaces for TestProject.Load: "FF 1B" gives two answers and
            // expects the same device as "1B", and "" gives one empty answer, for which sizes and
            // airflow are expected to be zero while the shape stays circular.
            var cases = new[]
            {
                new { Answer = "1B", Shape = DeviceShape.Circular, Width = 0.0, Diameter = 250.0, Flow = 80.0 },
                new { Answer = "1C", Shape = DeviceShape.RectangularBend, Width = 300.0, Diameter = 0.0, Flow = 60.0 },
                new { Answer = "FF 1B", Shape = DeviceShape.Circular, Width = 0.0, Diameter = 250.0, Flow = 80.0 },
                new { Answer = "", Shape = DeviceShape.Circular, Width = 0.0, Diameter = 0.0, Flow = 0.0 }
            };
            AutoCADDevicePluginApplication application = NewApplication();
            foreach (var expected in cases)
            {
                TestProject.Load(expected.Answer.Split(' '));
                bool validateSystems = false;
                PluginDevice device = application.CommandInsertDevice(ref validateSystems, application.CustomerData).Devices[0];

                Assert.Equal((int)expected.Shape, Property(device, "Shape_ID"));
                Assert.Equal(expected.Width, Property(device, "Width_mm"));
                Assert.Equal(expected.Diameter, Property(device, "Diameter_mm"));
                Assert.Equal(expected.Flow, Property(device, "AirFlow_ls"));
            }

            // With the project version set to 20130300 the command is expected to clear the flag
            // and return one device with no properties.
            TestProject.Load("1A").SetAttribute(null, "/project/version", "20130300");
            bool oldHostValidates = true;
            PluginDevice notPicked = application.CommandInsertDevice(ref oldHostValidates, application.CustomerData).Devices[0];
            Assert.False(oldHostValidates);
            Assert.Empty(notPicked.Properties);
        }

        [Fact]
        public void GetBelviLixSystemsListsDuctworkThenHeating()
        {
            TestProject.Load();
            Assert.Equal(new[] { "1", "2", "7", "8" }, BelviLixMgr.GetBelviLixSystems().Select(system => system.ID));
            Assert.Equal("Floor heating", BelviLixMgr.GetBelviLixSystems()[3].Name);

            TestProject.Load().SetAttribute(null, "/project/version", "20130300");
            Assert.Empty(BelviLixMgr.GetBelviLixSystems());
        }

        [Fact]
        public void ProductDatabaseRegistration()
        {
            TestProject.Load();
            MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();
            string file = QPDManagerTests.CreateDatabase(QPDManagerTests.NewAirDevice());

            Assert.Equal(0, magiComUtils.AddDeviceToBelviLixProject(file, "dSupplyType", "UC", "FAM1", "VAR2"));
            Assert.Equal(1u, magiComUtils.FindVariantSizeIndexFromFamily("dSupplyType", "FAM1", "VAR2"));
            Assert.NotEqual(0, magiComUtils.AddDeviceToBelviLixProject(file, "dSupplyType", "UC", "FAM9", "VAR2"));
            Assert.NotEqual(0, magiComUtils.AddDeviceToBelviLixProject(file + ".missing", "dSupplyType", "UC", "FAM1", "VAR2"));
            // Assert.Throws demands exactly Exception, so a derived type would fail the test; FAM9
            // is unknown because its registration above failed.
            Assert.Throws<Exception>(() => magiComUtils.FindVariantSizeIndexFromFamily("dSupplyType", "FAM9", "VAR2"));
        }

        [Fact]
        public void AcadHandlesListRules()
        {
            // From "1A  0 1B 1A", the double space, the "0" and the second "1A" are expected to be
            // dropped, leaving "1A 1B" in first-seen order.
            AcadHandlesList handles = new AcadHandlesList("1A  0 1B 1A");
            Assert.Equal("1A 1B", handles.GetAcadHandlesString());
            Assert.False(handles.Add(" "));

            AcadHandlesList copy = new AcadHandlesList("1A");
            // Adding a list is expected to return true when it brings a new handle ("1B" here),
            // and false for the same list again or an empty one.
            Assert.True(copy.Add(handles));
            Assert.Equal(new[] { "1A", "1B" }, copy.ToArray());
            Assert.Equal("1A 1B", copy.GetAcadHandlesString());
            Assert.False(copy.Add(handles));
            Assert.False(copy.Add(new AcadHandlesList()));
        }

        [Fact]
        public void DeviceProjectSurvivesTheDataContract()
        {
            DeviceProject project = new DeviceProject();
            project.Devices.Add(new PluginDevice { ID = "VAR1", CustomerData = new CustomerData { SessionGuid = Guid.NewGuid() } });
            // The second call must replace the value, since Property's Single would throw on two
            // Width_mm entries; the round trip must then keep 500.
            project.Devices[0].Properties.SetPropertyValue("Width_mm", 400.0);
            project.Devices[0].Properties.SetPropertyValue("Width_mm", 500.0);
            DataContractSerializer serializer = new DataContractSerializer(typeof(DeviceProject), PluginDevice.GetKnownTypes());
            MemoryStream stream = new MemoryStream();

            serializer.WriteObject(stream, project);
            // WriteObject leaves the position at the end, where ReadObject would find no data.
            stream.Position = 0;
            PluginDevice device = ((DeviceProject)serializer.ReadObject(stream)).Devices.Single();

            Assert.Equal("VAR1", device.ID);
            Assert.Equal(project.Devices[0].CustomerData.SessionGuid, device.CustomerData.SessionGuid);
            Assert.Equal(500.0, Property(device, "Width_mm"));
        }
    }
}
