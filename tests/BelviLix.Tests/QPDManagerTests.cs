/*
 * Tests how QPDManager writes QPD product databases for air devices and shunts and reads them
 * back, opening the resulting files directly with CQbaseFile and checking records field by field.
 * The fixtures give each test a unique temporary folder, a three-byte .qmd geometry model file
 * named after the model ID, and an air device with product codes for both the family and its
 * variants. The manager's calls must come in order. OpenTempDb sets the temporary file name on the
 * product passed by ref, the create or copy step writes records into that file, and CloseDB
 * finishes it before the file is opened for checking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Shunt;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;
using Magiqpd;
using Qbase;
using Xunit;

namespace BelviLix.Tests
{
    public class QPDManagerTests
    {
        /// <summary>
        /// Class ID of supply-type records. Both the family and its variants are stored under it
        /// and fetched by ID.
        /// </summary>
        private const uint SupplyClass = (uint)CQbaseFile.IDClass.dSupplyType;

        internal static string NewFolder()
        {
            // A GUID in N format (32 hex digits, no hyphens) keeps the folders of separate tests
            // and loop passes apart.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static QPDManager NewManager(string modelId)
        {
            string models = NewFolder();
            // The bytes 1, 2, 3 come back later as the attachment of the model record, which shows
            // that the .qmd file was embedded.
            File.WriteAllBytes(Path.Combine(models, modelId + ".qmd"), new byte[] { 1, 2, 3 });
            // QmdPath ends with a directory separator, and the model file is found under it by
            // model ID. A model ID with no file here makes record creation fail, as
            // CreateAirDeviceRecordsRejectsIncompleteProducts checks.
            return new QPDManager { QmdPath = models + Path.DirectorySeparatorChar };
        }

        internal static List<ProductCode> Codes(string all)
        {
            // Gives one code for area ALL and one for area FIN with a -F suffix, so the tests can
            // tell which area's code landed in which field.
            return new List<ProductCode> { new ProductCode { Area = "ALL", Value = all }, new ProductCode { Area = "FIN", Value = all + "-F" } };
        }

        internal static AirDevice NewAirDevice()
        {
            // Has two variants, with the second selected (index 1). Only VAR2 has its own
            // dimensions and sound data, and the model parameters differ per variant so the copy
            // test can tell the variants apart.
            return new AirDevice
            {
                ID = "FAM1",
                Class = "dSupplyType",
                Manufacturer = "Maker",
                InstallationDefinition = "WH",
                GeometryModelID = "MODEL1",
                ProductCodes = Codes("FAMCODE"),
                WebLinks = new List<MarketAreaWebLink> { new MarketAreaWebLink { MarketArea = "ALL", WebLink = "link" } },
                AirDeviceDimData = new AirDeviceDimData { Function = 1, D1 = 100, D2 = 125, FlowMax = 50 },
                SelectedVariantIndex = 1,
                Variants = new List<AirDeviceVariant>
                {
                    new AirDeviceVariant { ID = "VAR1", ProductCodes = Codes("V1CODE"), DpCurve = new DpCurve(), GeometryModelParams = "D=100" },
                    new AirDeviceVariant { ID = "VAR2", ProductCodes = Codes("V2CODE"), DpCurve = new DpCurve(), GeometryModelParams = "D=125;CL=40",
                        AirDeviceDimData = new AirDeviceDimData { D1 = 125 }, SoundGeneration = new List<QvDpLwPoint> { new QvDpLwPoint { Flow = 20, Lw63 = 30 } } }
                }
            };
        }

        /// <summary>
        /// Writes the air device into a new temporary database, as VentilationACADService does.
        /// </summary>
        internal static string CreateDatabase(AirDevice airDevice)
        {
            QPDManager manager = NewManager(airDevice.GeometryModelID);
            manager.OpenTempDb(ref airDevice);
            manager.CreateAirDeviceRecords(airDevice);
            manager.CloseDB();
            return airDevice.QpdTempFileName;
        }

        private static CQbaseFile Open(string file)
        {
            CQbaseFile database = new CQbaseFile();
            // The final false opens an existing file, whereas the test that builds a source
            // database from scratch passes true.
            Assert.True(database.openDatabase(new QPDManager().DdqFileName, file, false));
            return database;
        }

        private static string Str(CQbaseFile database, object fieldId)
        {
            string value = null;
            // Convert.ToInt16 lets callers pass field IDs from either CQbaseFile.IDSingle or
            // MagiQpdSrv.CQbString. A failed read fails the test instead of returning null.
            Assert.True(database.getStr(Convert.ToInt16(fieldId), ref value));
            return value;
        }

        private static string[] SizeList(CQbaseFile database)
        {
            string[] sizeList = null;
            // The size list of the current record holds the variant IDs in order.
            Assert.True(database.getStrArray((short)CQbaseFile.IDArray.sizeList, ref sizeList));
            return sizeList;
        }

        private static byte[] Attachment(CQbaseFile database)
        {
            MemoryStream attachment = null;
            Assert.True(database.getAttachment(ref attachment));
            return attachment.ToArray();
        }

        [Fact]
        public void CreateAirDeviceRecordsWritesFamilyVariantsAndModel()
        {
            CQbaseFile database = Open(CreateDatabase(NewAirDevice()));

            // The family record is fetched by the air device ID. Its size list, area product
            // codes, model, installation and calculation mode come from the family-level data.
            Assert.True(database.fetchEqualRec(SupplyClass, "FAM1"));
            Assert.Equal(new[] { "VAR1", "VAR2" }, SizeList(database));
            Assert.Equal("FAMCODE", Str(database, CQbaseFile.IDSingle.ProductCodeAll));
            Assert.Equal("FAMCODE-F", Str(database, CQbaseFile.IDSingle.ProductCodeFIN));
            Assert.Equal("MODEL1", Str(database, CQbaseFile.IDSingle.GeomModel));
            Assert.Equal("WH", Str(database, CQbaseFile.IDSingle.InstallationDefinition));
            short sizingMode = 0;
            Assert.True(database.getShort((short)CQbaseFile.IDSingle.CalculationMode, ref sizingMode));
            Assert.Equal(2, sizingMode);

            // Each variant is a record of its own. It links back to the family through FamilyId
            // and carries its ALL product code and its own model parameters.
            Assert.True(database.fetchEqualRec(SupplyClass, "VAR2"));
            Assert.Equal("FAM1", Str(database, MagiQpdSrv.CQbString.FamilyId));
            Assert.Equal("V2CODE", Str(database, MagiQpdSrv.CQbString.ProductCode));
            Assert.Equal("D=125;CL=40", Str(database, CQbaseFile.IDSingle.ModelParams));

            // The geometry model is stored as a separate xqmodel record, keyed by model ID, that
            // holds the .qmd bytes.
            Assert.True(database.fetchEqualRec((uint)CQbaseFile.IDClass.xqmodel, "MODEL1"));
            Assert.Equal(new byte[] { 1, 2, 3 }, Attachment(database));
            Assert.True(database.closeDatabase());
        }

        [Fact]
        public void CopyAirDeviceRecordsCopiesAnExistingProduct()
        {
            string source = NewFolder();
            // The source database must be named products.qpd inside the folder given as
            // DatabasePath.
            File.Move(CreateDatabase(NewAirDevice()), Path.Combine(source, "products.qpd"));
            AirDevice airDevice = NewAirDevice();
            // The family ID, VAR2's ID and parameters, and the installation are cleared, so the
            // asserted values show they were read back from the source.
            airDevice.ID = null;
            airDevice.Variants[1].ID = null;
            airDevice.Variants[1].GeometryModelParams = null;
            airDevice.InstallationDefinition = null;
            airDevice.DatabaseExistent = true;
            airDevice.DatabasePath = source;

            QPDManager manager = new QPDManager();
            manager.OpenTempDb(ref airDevice);
            // The copy fills in the ref air device from the source as well as writing the
            // temporary database.
            manager.CopyAirDeviceRecords(ref airDevice);
            manager.CloseDB();

            Assert.Equal("FAM1", airDevice.ID);
            Assert.Equal("VAR2", airDevice.GetSelectedVariantId());
            Assert.Equal("D=125;CL=40", airDevice.Variants[1].GeometryModelParams);
            Assert.Equal("WH", airDevice.InstallationDefinition);
            Assert.Equal(2, airDevice.SizingMode);
            // VariantSizeIndex is VAR2's position in the source size list ["VAR1", "VAR2"], which
            // is 1.
            Assert.Equal(1u, airDevice.VariantSizeIndex);
            CQbaseFile copy = Open(airDevice.QpdTempFileName);
            Assert.True(copy.fetchEqualRec(SupplyClass, "FAM1"));
            Assert.Equal(new[] { "VAR1", "VAR2" }, SizeList(copy));
            Assert.True(copy.fetchEqualRec(SupplyClass, "VAR1"));
            Assert.True(copy.fetchEqualRec((uint)CQbaseFile.IDClass.xqmodel, "MODEL1"));
            Assert.Equal(new byte[] { 1, 2, 3 }, Attachment(copy));
        }

        [Fact]
        public void CopyAirDeviceRecordsDefaultsTheInstallationAndReportsMissingRecords()
        {
            string source = NewFolder();
            CQbaseFile database = new CQbaseFile();
            Assert.True(database.openDatabase(new QPDManager().DdqFileName, Path.Combine(source, "products.qpd"), true));
            // The source is built by hand with only the GeomModel13 field, calculation mode 3 and
            // a size list of just VAR2. It has no model record and no installation.
            Assert.True(database.createRec(SupplyClass, "FAM1")
                && database.setStr((short)CQbaseFile.IDSingle.ProductCodeAll, "FAMCODE")
                && database.setStrArray((short)CQbaseFile.IDArray.sizeList, new[] { "VAR2" })
                && database.setStr((short)CQbaseFile.IDSingle.GeomModel13, "MODEL13")
                && database.setShort((short)CQbaseFile.IDSingle.CalculationMode, 3)
                && database.saveRec()
                && database.createRec(SupplyClass, "VAR2")
                && database.setStr((short)MagiQpdSrv.CQbString.ProductCode, "V2CODE")
                && database.setStr((short)CQbaseFile.IDSingle.ModelParams, "D=125")
                && database.saveRec()
                && database.closeDatabase());
            AirDevice airDevice = NewAirDevice();
            airDevice.DatabasePath = source;

            QPDManager manager = new QPDManager();
            manager.OpenTempDb(ref airDevice);
            // The copy throws because the source has no record for its model. The assertions below
            // show that the installation, sizing mode and variant index were already set before
            // the throw.
            Exception modelMissing = Assert.Throws<Exception>(() => manager.CopyAirDeviceRecords(ref airDevice));

            Assert.Equal("Model not found.", modelMissing.Message);
            // With no installation in the source, the installation defaults to CH.
            // VariantSizeIndex is 0 because VAR2 is the only entry in the size list.
            Assert.Equal("CH", airDevice.InstallationDefinition);
            Assert.Equal(3, airDevice.SizingMode);
            Assert.Equal(0u, airDevice.VariantSizeIndex);
            // The same manager is reused. Replacing the product codes with an unknown one makes
            // the copy report a missing product instead.
            airDevice.ProductCodes = Codes("UNKNOWN");
            Exception productMissing = Assert.Throws<Exception>(() => manager.CopyAirDeviceRecords(ref airDevice));
            Assert.Equal("Product not found.", productMissing.Message);
        }

        [Fact]
        public void CreateShuntRecordsNeedsPipeDiameters()
        {
            foreach (string modelParams in new[] { "D=28", "D1=20;D2=20;D3=25;D4=25", "L=300" })
            {
                // The 46-character product ID tests truncation: the record is keyed by its first
                // 30 characters.
                Shunt shunt = new Shunt { ProductID = "SHUNT-" + new string('X', 40), ProductCode = "CODE", QModelID = "SHUNTMODEL", QModelParams = modelParams };
                QPDManager manager = NewManager(shunt.QModelID);
                manager.OpenTempDb(ref shunt);
                // L=300 has no D or D1 to D4 entry and makes CreateShuntRecords throw. The other
                // two parameter strings succeed.
                if (modelParams == "L=300")
                {
                    Assert.Equal("QPD database handling error.", Assert.Throws<Exception>(() => manager.CreateShuntRecords(shunt)).Message);
                    continue;
                }

                manager.CreateShuntRecords(shunt);
                manager.CloseDB();
                // Shunts use QpdFileName, whereas air devices use QpdTempFileName.
                CQbaseFile database = Open(shunt.QpdFileName);
                Assert.True(database.fetchEqualRec((uint)CQbaseFile.IDClass.hShuntStationType, shunt.ProductID.Substring(0, 30)));
                // The shunt's model ID lands in GeomModel13, and the model is embedded as an
                // xqmodel record.
                Assert.Equal("SHUNTMODEL", Str(database, CQbaseFile.IDSingle.GeomModel13));
                Assert.True(database.fetchEqualRec((uint)CQbaseFile.IDClass.xqmodel, "SHUNTMODEL"));
            }
        }

        [Fact]
        public void ReadThroughApiStreamOpenAndDelete()
        {
            string file = CreateDatabase(NewAirDevice());
            // This constructor takes the DDQ file name and the database file, for the lower-level
            // calls used below.
            QPDManager reader = new QPDManager(new QPDManager().DdqFileName, file);
            uint classId = 0;

            Assert.True(reader.OpenDatabase());
            Assert.True(reader.FetchEqualRec(SupplyClass, "VAR1"));
            // GetClassId reports the class of the record just fetched, VAR1, so it equals
            // SupplyClass.
            Assert.True(reader.GetClassId(ref classId));
            Assert.False(reader.FetchEqualRec(SupplyClass, "VAR9"));
            Assert.True(reader.CloseDatabase());
            Assert.Equal(SupplyClass, classId);
            Assert.Equal((int)MagiQpdSrv.partClassId.pdExhaustType, reader.GetPartClassId("pdExhaustType"));
            Assert.True(reader.GetDatabaseStream(file).Length > 0);
            // A new empty folder holds no source database, so OpenDb throws.
            Assert.Equal("Error in source database handling.", Assert.Throws<Exception>(() => reader.OpenDb(NewFolder())).Message);
            reader.DeleteDB(file);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void CreateAirDeviceRecordsRejectsIncompleteProducts()
        {
            // Each fault removes one thing CreateAirDeviceRecords needs: the first (ALL) product
            // code, every variant, the only ALL web link, or the .qmd file, since NewManager wrote
            // only MODEL1.qmd.
            List<Action<AirDevice>> faults = new List<Action<AirDevice>>
            {
                airDevice => airDevice.ProductCodes.RemoveAt(0),
                airDevice => airDevice.Variants.Clear(),
                airDevice => airDevice.WebLinks[0].MarketArea = "FIN",
                airDevice => airDevice.GeometryModelID = "NOMODEL"
            };
            foreach (Action<AirDevice> fault in faults)
            {
                AirDevice airDevice = NewAirDevice();
                QPDManager manager = NewManager(airDevice.GeometryModelID);
                manager.OpenTempDb(ref airDevice);
                // The fault is applied after OpenTempDb, so the temporary database already exists
                // and only record creation can fail. Every case gives the same message.
                fault(airDevice);

                Assert.Equal("Database handling error.", Assert.Throws<Exception>(() => manager.CreateAirDeviceRecords(airDevice)).Message);
            }
        }
    }
}
