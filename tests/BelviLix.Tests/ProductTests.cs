/*
 * Exercises the shunt and ventilation AutoCAD services against the example project that
 * TestProject.Load reads from project.xml and returns as a MagiApplication host. Each test reloads
 * that project first, so attributes and records written by an earlier test cannot affect it.
 * Shunts come from NewShunt, whose fixed values show which outputs came from the shunt and which
 * were read from the project's systems.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models.Shunt;
using BelviLix.Plugins.Products.AutoCAD.Shunt;
using BelviLix.Plugins.Products.AutoCAD.Ventilation;
using BelviLix.Plugins.UI;
using MagiCom;
using Xunit;

namespace BelviLix.Tests
{
    public class ProductTests
    {
        /// <summary>
        /// Builds a shunt with handle 3A whose user code contains the valve type, so each write can
        /// be traced to the type that produced it. Each valve bound is a distinct number, so a
        /// swapped mapping shows up in the assertions.
        /// </summary>
        private static Shunt NewShunt(int valveType)
        {
            Shunt shunt = new Shunt { Handle = "3A", ProductID = "SHUNT1", UserCode = "SH-" + valveType };
            shunt.PrimCircuit.SystemID = 7;
            shunt.PrimCircuit.DrivingPressure_Pa = 25000;
            shunt.PrimCircuit.Flow_ls = 0.5;
            shunt.SecCircuit.SystemID = 8;
            shunt.SecCircuit.TempSupply = "45.5";
            shunt.SecCircuit.TempReturn = "35";
            shunt.CValve = new ControlValve { Type = valveType, KV = 2.5, KVSMin = 1.6, KVSMax = 4, DPMin_Pa = 10000, DPMax_Pa = 40000 };
            shunt.BValve = new BalancingValve { KVMin = 0.5, KVMax = 3 };
            return shunt;
        }

        [Fact]
        public void ReadPrimaryCircuitDataFromSystem()
        {
            TestProject.Load();
            ShuntACADService service = new ShuntACADService("Test");
            List<BelviLixProjectSystem> systems = MagiComUtils.GetMagiComUtilsInstance().GetSystems("Heating");

            // System 8 is read as a primary circuit, with its ID and supply and return
            // temperatures taken from the project. An ID with no matching system (99) gives null
            // instead of throwing.
            PrimaryCircuit primCircuit = service.ReadPrimaryCircuitDataFromSystem(systems, 8);

            Assert.Equal(8, primCircuit.SystemID);
            Assert.Equal("45", primCircuit.TempSupply);
            Assert.Equal("35", primCircuit.TempReturn);
            Assert.Null(service.ReadPrimaryCircuitDataFromSystem(systems, 99));
        }

        [Fact]
        public void UpdateShuntDataReadsTheProject()
        {
            TestProject.Load();
            ShuntACADService service = new ShuntACADService("Test");
            Shunt shunt = NewShunt(0);

            // The asserted values differ from NewShunt's: driving pressure 25000 becomes 30000,
            // flow 0.5 becomes 0.4, and secondary supply 45.5 becomes 45. This shows that the
            // project data overwrites what the shunt carried.
            service.UpdateShuntData(ref shunt, null, MagiComUtils.GetMagiComUtilsInstance().GetSystems("Heating"));

            Assert.Equal(30000, shunt.PrimCircuit.DrivingPressure_Pa);
            Assert.Equal(0.4, shunt.PrimCircuit.Flow_ls);
            Assert.Equal(0, shunt.PrimCircuit.PressureReq_Pa);
            Assert.Equal("70", shunt.PrimCircuit.TempSupply);
            Assert.Equal("40", shunt.PrimCircuit.TempReturn);
            Assert.Equal(0.6, shunt.SecCircuit.Flow_ls);
            Assert.Equal(9000, shunt.SecCircuit.PressureDrop_pa);
            Assert.Equal("45", shunt.SecCircuit.TempSupply);
            Assert.Equal("35", shunt.SecCircuit.TempReturn);
        }

        [Fact]
        public void UpdateShuntUnitWritesEachValveType()
        {
            // Maps each control valve type to the two attribute paths it should write and their
            // values from NewShunt. Type 1 writes KVSMax 4 under dpmin and KVSMin 1.6 under dpmax,
            // type 2 writes the pressure bounds 10000 and 40000, and type 3 writes the valve KV
            // 2.5 and the balancing valve KVMax 3.
            var expected = new Dictionary<int, string[]>
            {
                { 1, new[] { "/part/shunt/controlvalve/kv/dpmin", "4", "/part/shunt/controlvalve/kv/dpmax", "1.6" } },
                { 2, new[] { "/part/shunt/controlvalve/dpmin/pa", "10000", "/part/shunt/controlvalve/dpmax/pa", "40000" } },
                { 3, new[] { "/part/shunt/controlvalve/kv", "2.5", "/part/shunt/balancingvalve/kv/dpmax", "3" } }
            };
            foreach (KeyValuePair<int, string[]> valve in expected)
            {
                // Reloading on each pass gives each valve type a fresh project, so an attribute
                // left by an earlier type cannot satisfy these assertions.
                MagiApplication host = TestProject.Load();
                ShuntACADService service = new ShuntACADService("Test");

                Assert.True(service.UpdateShuntUnit(NewShunt(valve.Key), NewShunt(valve.Key)));

                Assert.Equal("SH-" + valve.Key, host.GetAttribute("3A", "/part/usercode"));
                Assert.Equal("25000", host.GetAttribute("3A", "/part/shunt/drivingpressure/min/pa"));
                Assert.Equal("0.5", host.GetAttribute("3A", "/part/shunt/qv_sizing/ls"));
                Assert.Equal("SecCircuitDeltaT", host.GetAttribute("3A", "/part/shunt/deltaTmode/id"));
                // Delta T is NewShunt's secondary supply minus its return: 45.5 - 35 = 10.5.
                Assert.Equal("10.5", host.GetAttribute("3A", "/part/shunt/deltat/c"));
                Assert.Equal(valve.Value[1], host.GetAttribute("3A", valve.Value[0]));
                Assert.Equal(valve.Value[3], host.GetAttribute("3A", valve.Value[2]));
                // Besides the attributes, the whole shunt is kept as XML in an Xrecord on the same
                // handle under the application name Test. It must deserialize back with its user
                // code.
                Shunt stored = XmlSerializeUtils.DeserializeObject<Shunt>(XDataUtils.GetXrecord("3A", "Test", "shuntAsXML"));
                Assert.Equal("SH-" + valve.Key, stored.UserCode);
            }

            Shunt unknown = NewShunt(1);
            unknown.Handle = "FF";
            // With the handle changed to FF, the update reports false instead of throwing.
            Assert.False(new ShuntACADService("Test").UpdateShuntUnit(unknown, NewShunt(1)));
        }

        [Fact]
        public void RibbonButtonsSendTheirCommands()
        {
            TestProject.Load();
            VentilationACADApplication application = new VentilationACADApplication("Test", Path.Combine(TestProject.Folder, "log4net.config"));

            application.CreateRibbonPanel(new List<RibbonCommandData> { new RibbonCommandData("Insert", "BLINSERT"), new RibbonCommandData("Update", "BLUPDATE") });

            // The new tab is the last one and is titled with the customer name. It holds a single
            // panel whose buttons follow the order of the command list.
            RibbonTab tab = ComponentManager.Ribbon.Tabs.Last();
            Assert.Equal(application.CustomerData.Customer, tab.Title);
            Assert.Equal(new[] { "Insert", "Update" }, tab.Panels.Single().Source.Items.Select(item => item.Text));
            RibbonButton button = tab.Panels[0].Source.Items[1];
            // Running the second button's handler must send its command, followed by a space, to
            // the active document's command line.
            button.CommandHandler.Execute(button);
            Assert.Equal("BLUPDATE ", Application.DocumentManager.MdiActiveDocument.CommandLine.Last());
        }
    }
}
