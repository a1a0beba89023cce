/*
 * Builds product records for air devices and shunts in a temporary Qbase product database, and
 * copies an existing air device family from a source database into it. OpenTempDb must run first:
 * it creates qbaseTempFile, and every CreateRecord, Insert and SaveRecord helper writes to the
 * record currently open there. The copy path opens a source database with OpenDb and read-locks
 * it. It finds the family by product code, then the selected variant, then copies the family,
 * every variant in the family's size list and the geometry model record with its attachment. The
 * dictionaries built by the parameterless constructor turn market area codes, language codes and
 * class names into field and class ids. Helpers turn a false library return into an exception, and
 * most public methods replace it with a fixed message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BelviLix.Plugins.Models.Ventilation;
using Magiqpd;
using Qbase;
using MagiQpdSrv;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Shunt;

namespace BelviLix.Plugins.QPD
{
    /// <summary>
    /// Holds one temporary and one source database handle per instance, so each method works on
    /// whichever database the last OpenTempDb, OpenDb or OpenDatabase call left in the field.
    /// </summary>
    public class QPDManager
    {
        /// <summary>
        /// CreateOpenDatabase passes true as the third openDatabase argument for NewDB and false
        /// for OpenDB; OpenTempDb uses NewDB and OpenDb uses OpenDB.
        /// </summary>
        public enum Mode
        {
            NewDB,
            OpenDB
        }

        /// <summary>
        /// Selects the dimension rule in InsertAirDeviceDimData: Family writes the family data with
        /// D1 and D2 set to 0, Variant writes the variant's own data or falls back to the family's.
        /// </summary>
        public enum RecordType
        {
            Family,
            Variant
        }

        //Device Types
        private const string Wall = "W";
        /// <summary>
        /// A device-type letter followed by a direction letter forms an installation definition, as
        /// in Ceiling + DuctHoriz giving "CH", the default used when a source family has none.
        /// </summary>
        private const string Ceiling = "C";
        private const string Floor = "F";
        private const string Sill = "S";

        //Direction Types
        private const string DuctBack = "B";
        private const string DuctHoriz = "H";
        private const string DuctDown = "D";
        private const string DuctUp = "U";
        private const string DuctLeft = "L";
        private const string DuctRight = "R";

        //Field values without a named library value
        private const short ProductUrlAID = 1587;
        /// <summary>
        /// ProductUrlAID is the field id for the shunt's product URL, AirDeviceCalculationMode is
        /// written as the calculation mode of every new air device family, and the two piping items
        /// become the subItemId of the primary and secondary pipe connections.
        /// </summary>
        private const short AirDeviceCalculationMode = 2;
        private const int PrimaryPipingItem = 101;
        private const int SecondaryPipingItem = 201;

        //Dictionaries used for setting the database fields
        private Dictionary<string, short> dictLanguageDescriptionAID;
        /// <summary>
        /// Keys are market area codes ("ALL", "FIN", ...), language codes or class names, and
        /// values are the field or class ids passed to the library; lookups miss on any other key
        /// and the callers then skip the entry or throw.
        /// </summary>
        private Dictionary<string, uint> dictProductClassCID;
        private Dictionary<string, short> dictProductCodeAID;
		private Dictionary<string, short> dictWeblinkAID;
        private Dictionary<string, string> dictPartClass;

        /// <summary>
        /// qbaseTempFile is assigned by OpenTempDb and closed by CloseDB; qbaseSourceFile is
        /// replaced by every OpenDb or OpenDatabase call, and the pass-through methods act on
        /// whichever was opened last.
        /// </summary>
        private CQbaseFile qbaseTempFile;
        private CQbaseFile qbaseSourceFile;

        /// <summary>
        /// Static, so CopyAirDeviceRecords runs one copy at a time across all instances; no other
        /// method takes this lock.
        /// </summary>
        private static readonly object ThreadLock = new object();

        /// <summary>
        /// Function ids given to the four shunt pipe connections: 10 and 11 for primary supply and
        /// return, 20 and 21 for secondary supply and return.
        /// </summary>
        public enum PipeConnFunctID
        {
            primSupply = 10,
            primReturn = 11,
            secSupply = 20,
            secReturn = 21
        }

        //Create air device records into the temporary database
        public void CreateAirDeviceRecords(AirDevice airDevice)
        {
            // Writes the family, then one record per variant, then the geometry model record, each
            // saved as it is finished. A failure part way leaves the earlier records saved in the
            // temporary database. Every error, including the null check below, comes out as
            // "Database handling error.".
            try
            {
                if (airDevice == null)
                {
                    throw new Exception(string.Empty);
                }

                CreateAirDeviceFamilyRecord(airDevice);
                CreateAirDeviceVariantRecords(airDevice);
                CreateQModelRecord(airDevice.GeometryModelID);
            }
            catch
            {
                throw new Exception("Database handling error.");
            }            
        }

        /// <summary>
        /// Copies the family, its variants and its geometry model record of an existing product from
        /// the source database under airDevice.DatabasePath into the temporary database, and fills
        /// the air device from them. Errors reach the caller with the message of the failed step.
        /// </summary>
        public void CopyAirDeviceRecords(ref AirDevice airDevice)
        {
            // OpenDb runs inside the lock but outside the try, so a failed open skips the finally
            // and never calls closeDatabase on the half-made handle.
            lock (ThreadLock)
            {
                OpenDb(airDevice.DatabasePath);
                try
                {
                    // The read lock is released only on the success path; when a step throws, the
                    // finally still closes the source database.
                    LockDatabaseForRead(ref qbaseSourceFile);
                    // The indexer throws KeyNotFoundException for a class name missing from the
                    // dictionary, for example any name other than the seven listed in
                    // InitProductClassCidDictionary.
                    uint qpdClass = dictProductClassCID[airDevice.Class];
                    string qmodelId = string.Empty;
                    string qmodelId13 = string.Empty;
                    string[] sizeList = null;

                    // Fills airDevice.ID, InstallationDefinition and SizingMode, both model ids
                    // and the size list, and leaves the family as the source's current record.
                    // That is why CopyRecord must follow immediately: it copies whatever record is
                    // current.
                    GetFamilyRecordInfoWithProductCode(ref qbaseSourceFile, qpdClass, ref airDevice, ref qmodelId, ref qmodelId13, ref sizeList);
                    CopyRecord(ref qbaseSourceFile, ref qbaseTempFile);
                    // Runs before the variants are copied because it needs the family's sizeList
                    // to compute VariantSizeIndex and fills the selected variant's model
                    // parameters and device type.
                    GetVariantRecordInfoWithProductCode(ref qbaseSourceFile, ref airDevice, qpdClass, sizeList);
                    // Copies every variant named in the size list, the selected one included, not
                    // just the variant the caller chose.
                    CopyVariantRecords(ref qbaseSourceFile, ref qbaseTempFile, qpdClass, sizeList);

                    // Prefers the GeomModel13 id and falls back to GeomModel only when it is
                    // empty: with qmodelId13 "" and qmodelId "M1", the record "M1" is fetched.
                    FetchQmodelRecord(ref qbaseSourceFile, string.IsNullOrEmpty(qmodelId13) ? qmodelId : qmodelId13);
                    CopyRecord(ref qbaseSourceFile, ref qbaseTempFile);
                    // CopyRecord has already saved the model record. CopyAttachment then moves the
                    // source record's attachment stream, when non-empty, onto the target and saves
                    // again.
                    CopyAttachment(ref qbaseSourceFile, ref qbaseTempFile);
                    UnlockDatabase(ref qbaseSourceFile);
                }
                finally
                {
                    qbaseSourceFile.closeDatabase();
                }
            }
        }

        /// <summary>
        /// Opens a new record of the device's class under the family ID, fills it and saves it.
        /// Each Insert throws on its own rule: product codes and web links need an "ALL" entry, the
        /// variant list must be non-empty, and dimension data must exist.
        /// </summary>
        private void CreateAirDeviceFamilyRecord(AirDevice airDevice_)
        {            
            CreateRecord(airDevice_.Class, airDevice_.ID);

            InsertAirDeviceModelID(airDevice_.GeometryModelID);
            InsertAirDeviceProductCodes(airDevice_.ProductCodes);
            InsertAirDeviceDimData(RecordType.Family, airDevice_.AirDeviceDimData);
            InsertAirDeviceWeblinks(airDevice_.WebLinks);
            InsertAirDeviceDescriptions(airDevice_.Descriptions);
            // The family's size list is the ordered list of its variant record IDs, the same array
            // the copy path reads back as sizeList.
            InsertVariantIDsToSizeList(airDevice_.Variants);
            InsertAirDeviceFamilySingleFields(airDevice_);

            SaveRecord(ref qbaseTempFile); 
        }
		
		/// <summary>
		/// Each variant becomes its own record in the family's class, linked back through the
		/// FamilyId string set to the family ID. A null DpCurve throws, while missing sound points
		/// and missing variant dimensions are tolerated.
		/// </summary>
		private void CreateAirDeviceVariantRecords(AirDevice airDevice_)
        {
            foreach (var airDeviceVariant in airDevice_.Variants)
            {
                CreateRecord(airDevice_.Class, airDeviceVariant.ID);

                InsertAirDeviceQPDFamilyID(airDevice_.ID);
                InsertAirDeviceModelID(airDevice_.GeometryModelID);
                InsertAirDeviceProductCodes(airDeviceVariant.ProductCodes);
                InsertAirDeviceDimData(RecordType.Variant, airDevice_.AirDeviceDimData, airDeviceVariant.AirDeviceDimData);
                InsertAirDeviceDpCurve(airDeviceVariant.DpCurve);
                InsertAirDeviceQvDpLwPoints(airDeviceVariant.SoundGeneration);
                InsertAirDeviceVariantSingleFields(airDeviceVariant);
                SaveRecord(ref qbaseTempFile);
            }
        }

        /// <summary>
        /// Variant IDs are stored in list order: variants "A" and "B" give the size list ["A",
        /// "B"]. A null or empty list throws before anything is written.
        /// </summary>
        private void InsertVariantIDsToSizeList(List<AirDeviceVariant> airDeviceVariantsList_)
        {
           if(airDeviceVariantsList_ == null || airDeviceVariantsList_.Count == 0)
            {
                throw new Exception(string.Empty);
            }

            string[] sizeList = new string[airDeviceVariantsList_.Count];
            int index = 0;
            foreach (var variant in airDeviceVariantsList_)
            {
                sizeList[index] = variant.ID;
                index++;
            }

            if ( !qbaseTempFile.setStrArray((short)MagiQpdSrv.CQbString.Size, sizeList))
            {
                throw new Exception(string.Empty);
            }
        }

        /// <summary>
        /// The pressure curve is stored as a single point made from the reference flow and
        /// reference pressure drop.
        /// </summary>
        private void InsertAirDeviceDpCurve(DpCurve pressureCurve_)
        {
            if(pressureCurve_ == null)
            {
                throw new Exception(string.Empty);
            }

            CDpCurve[] curve = new CDpCurve[1];
            curve[0] = new CDpCurve()
            {
                Qv = pressureCurve_.FlowRef,
                Dp = pressureCurve_.DpRef
            };
            
            if(!qbaseTempFile.setStructArray((short)MagiQpdSrv.CAirDeviceVariantData.DpCurve, curve))
            {
                throw new Exception(string.Empty);
            }

        }

        /// <summary>
        /// A null or empty list returns without writing, so the variant record simply lacks the
        /// QvDpLwPoints field.
        /// </summary>
        private void InsertAirDeviceQvDpLwPoints(List<QvDpLwPoint> soundGenPointsList_)
        {
            if(soundGenPointsList_ == null || soundGenPointsList_.Count == 0)
            {
                return;
            }
            
            // One struct per input point, keeping the input order and copying the flow, pressure
            // drop and eight octave-band values.
            CQvDpLwPoints[] points = new CQvDpLwPoints[soundGenPointsList_.Count];
            int index = 0;
            foreach (var point in soundGenPointsList_)
            {
                points[index] = new CQvDpLwPoints()
                {
                    Qv = point.Flow,
                    Dp = point.Dp,
                    Lw63 = point.Lw63,
                    Lw125 = point.Lw125,
                    Lw250 = point.Lw250,
                    Lw500 = point.Lw500,
                    Lw1000 = point.Lw1000,
                    Lw2000 = point.Lw2000,
                    Lw4000 = point.Lw4000,
                    Lw8000 = point.Lw8000
                };
                index++;
            }

             if(!qbaseTempFile.setStructArray((short)MagiQpdSrv.CAirDeviceVariantData.QvDpLwPoints, points))
            {
                throw new Exception(string.Empty);
            }
        }

        private void InsertAirDeviceFamilySingleFields(AirDevice airDevice)
        {
            // The || chain stops at the first setter that fails, so later fields stay unwritten
            // before the throw. The calculation mode comes from the class constant, not from the
            // device.
            if (       !qbaseTempFile.setStr((short)CQbaseFile.IDSingle.InstallationDefinition, airDevice.InstallationDefinition)

                    || !qbaseTempFile.setStr((short)CQbaseFile.IDSingle.Manufacturer, airDevice.Manufacturer)

                    || !qbaseTempFile.setStr((short)CQbaseFile.IDSingle.MarketArea, airDevice.MarketAreas)
                    
                    || !qbaseTempFile.setShort((short)CQbaseFile.IDSingle.CalculationMode, AirDeviceCalculationMode)

                )
            {
                throw new Exception(string.Empty);
            }
        }

        private void InsertAirDeviceVariantSingleFields(AirDeviceVariant airDeviceVariant)
        {
            // ModelParams is the only per-variant single field written here; a failed write aborts
            // the whole CreateAirDeviceRecords call.
            if(!qbaseTempFile.setStr((short)CQbaseFile.IDSingle.ModelParams, airDeviceVariant.GeometryModelParams))
            {
                throw new Exception(string.Empty);
            }
        }

        private void InsertAirDeviceDimData(RecordType recordType_, AirDeviceDimData familyDimData_, AirDeviceDimData variantDimData_ = null)
        {
            // Throws only when both inputs are null. A Family call always passes no variant data,
            // so it throws exactly when the family data is null.
            if(familyDimData_ == null && variantDimData_ == null)
            {
                throw new Exception(string.Empty);
            }

            AirDeviceDimData dimData = null;
            if (recordType_ == RecordType.Family)
            {
                // With family D1 = 100 and D2 = 50, the family record stores D1 = 0 and D2 = 0,
                // and the other fields unchanged.
                dimData = new AirDeviceDimData(familyDimData_);
                dimData.D1 = 0;
                dimData.D2 = 0;
            }
            else if(recordType_ == RecordType.Variant)
            {
                // A variant without its own dimension data inherits the family's values unchanged,
                // D1 and D2 included, because the zeroing above applies only to Family.
                if (variantDimData_ == null)
                {
                    dimData = new AirDeviceDimData(familyDimData_);
                }
                else
                {
                    dimData = new AirDeviceDimData(variantDimData_);
                }
            }

            // The dimensions field takes an array, here always with a single element.
            CAirDeviceDimData[] dim = new CAirDeviceDimData[1];
            dim[0] = new CAirDeviceDimData()
            {
                Fnc = dimData.Function,
                d1 = dimData.D1,
                d2 = dimData.D2,
                qvmin = dimData.FlowMin,
                qvmax = dimData.FlowMax,
                dpmin = dimData.DpMin,
                dpmax = dimData.DpMax
            };
            
            if(!qbaseTempFile.setStructArray((short)MagiQpdSrv.CtmDeviceData.DimensionsData, dim))
            {
                throw new Exception();
            }
        }

        private void InsertAirDeviceWeblinks(List<MarketAreaWebLink> webLinkList_)
        {
            if(webLinkList_ == null)
            {
                throw new Exception(string.Empty);
            }

            // Tracks whether any entry had area "ALL", checked only after the loop. Links for
            // other areas may already be written when the missing "ALL" causes the throw.
            bool foundDefaultArea = false;

            foreach (var webLink in webLinkList_)
            {
                short aid = 0;
                if (webLink.MarketArea == "ALL")
                {
                    foundDefaultArea = true;
                }

                // Areas missing from dictWeblinkAID are skipped silently. A failed write is fatal
                // only for "ALL", so a failed "FIN" link is ignored.
                if (dictWeblinkAID.TryGetValue(webLink.MarketArea, out aid))
                {
                    bool ret = qbaseTempFile.setStr(aid, webLink.WebLink);
                    if (webLink.MarketArea == "ALL" && !ret)
                    {
                        throw new Exception(string.Empty);
                    }
                }
            }
            // Example: links for "FIN" and an unknown "USA" write the FIN link, skip USA and then
            // throw because no "ALL" entry was seen.
            if (!foundDefaultArea)
            {
                throw new Exception(string.Empty);
            }
        }

        private void InsertAirDeviceModelID(string geomModelID_)
        {           
            if (!qbaseTempFile.setStr((short)MagiQpdSrv.CQbString.QModel, geomModelID_))
            {
                throw new Exception(string.Empty);
            }
        }

        private void InsertAirDeviceQPDFamilyID(string qpdID_)
        {
            if (!qbaseTempFile.setStr((short)MagiQpdSrv.CQbString.FamilyId, qpdID_))
            {
                throw new Exception(string.Empty);
            }
        }
        
        private void InsertAirDeviceProductCodes(List<ProductCode> productCodeList_)
        {
            // The "ALL" check runs before any write, so a list without it throws with nothing
            // written.
            if(productCodeList_ == null 
                || productCodeList_.Count == 0
                || !productCodeList_.Exists((pCode) => { return pCode.Area == "ALL"; }))
            {
                throw new Exception(string.Empty);
            }

            foreach (var pCode in productCodeList_)
            {
                short aid = 0;
                if (dictProductCodeAID.TryGetValue(pCode.Area, out aid))
                {
                    // The "ALL" code is written twice: to the general ProductCode string field
                    // and, by the line below, to the ProductCodeAll field. Codes for other known
                    // areas go only to their own field.
                    if(pCode.Area == "ALL")
                    {
                        if (!qbaseTempFile.setStr((short)MagiQpdSrv.CQbString.ProductCode, pCode.Value))
                        {
                            throw new Exception();
                        }
                    }

                    // Unlike web links, a failed write for any known area throws, not just for
                    // "ALL"; unknown areas are skipped.
                    if (!qbaseTempFile.setStr(aid, pCode.Value))
                    {
                        throw new Exception();
                    }
                }
            }            
        }

        private void InsertAirDeviceDescriptions(List<ProductDescription> descriptionList_)
        {
            // Descriptions are optional: null or empty returns with nothing written.
            if(descriptionList_ == null || descriptionList_.Count == 0)
            {
                return;
            }

            foreach (var description in descriptionList_)
            {
                short aid = 0;
                // The language dictionary has no "ALL" key, so an "ALL" description is skipped
                // like any unknown language.
                if (dictLanguageDescriptionAID.TryGetValue(description.Language, out aid))
                {
                    // The setStr result is ignored, so a failed description write never aborts
                    // record creation.
                    qbaseTempFile.setStr(aid, description.Description);
                }
            }
        }

        private void GetFamilyRecordInfoWithProductCode(ref CQbaseFile source, uint qpdClass, ref AirDevice airDevice, ref string qmodelId, ref string qmodelId13, ref string[] familySizeList)
        {
            // The second list entry is passed as the operator of the CalculationMode filter with
            // an empty value: empty for the family search here, "!" for the variant search.
            FetchDatabaseRecord(ref source, new List<string> { airDevice.GetAirDeviceProductCodeAll(), string.Empty }, qpdClass);

            string recordId = string.Empty;
            // getObjId reads the ID of the record that FetchDatabaseRecord left current, and it
            // replaces whatever ID the caller had put in airDevice.ID.
            if (!source.getObjId(ref recordId))
            {
                throw new Exception("Product not found.");
            }
            airDevice.ID = recordId;       

            //Get familySizeList variables
            if (!source.getStrArray((short)CQbaseFile.IDArray.sizeList, ref familySizeList))
            {
                // The size list is required because it drives both the selected variant's index
                // and the variant copy loop.
                throw new Exception("Family variant list not found.");
            }

            string installationDefinition = string.Empty;
            // When installation definition is missing the family defaults to "CH", a ceiling device
            // with a horizontal duct.
            if (!source.getStr((short)CQbaseFile.IDSingle.InstallationDefinition, ref installationDefinition))
            {
                airDevice.InstallationDefinition = Ceiling + DuctHoriz;
            }
            else
            {
                airDevice.InstallationDefinition = installationDefinition;
            }

            
            // Both model ids are read without checking the results; the check below needs only one
            // of them to be non-empty.
            source.getStr((short)CQbaseFile.IDSingle.GeomModel13, ref qmodelId13);
            source.getStr((short)CQbaseFile.IDSingle.GeomModel, ref qmodelId);
            if (string.IsNullOrEmpty(qmodelId13) && string.IsNullOrEmpty(qmodelId))
            {
                throw new Exception("Model not found.");
            }

            short calculationMode = 0;
            // Sizing mode is required; its value replaces airDevice.SizingMode.
            if (!source.getShort((short)CQbaseFile.IDSingle.CalculationMode, ref calculationMode))
            {
                throw new Exception("Sizing mode not found.");
            }

            airDevice.SizingMode = calculationMode;
        }

        private void CopyVariantRecords(ref CQbaseFile source, ref CQbaseFile target, uint qpdClass, string[] sizeList)
        {
            // Each size-list entry is fetched by exact record ID; the first missing variant
            // throws, leaving earlier copies saved in the target.
            foreach (var id in sizeList)
            {
                FetchDatabaseRecordWithID(ref source, id, qpdClass);
                CopyRecord(ref source, ref target);
            }
        }

        private void GetVariantRecordInfoWithProductCode( ref CQbaseFile source, ref AirDevice airDevice, uint qpdClass, string[] sizeList)
        {
            // Searches with the selected variant's "ALL" product code and the "!" operator,
            // through the same three fallback steps as the family search.
            FetchDatabaseRecord(ref source, new List<string> { airDevice.GetSelectedVariantProductCodeAll(), "!" }, qpdClass);

            string recordId = string.Empty;
            if (!source.getObjId(ref recordId))
            {
                throw new Exception("Product not found.");
            }
            // The found record's ID becomes the selected variant's ID before its model parameters
            // are stored.
            airDevice.SetSelectedVariantId(recordId);

            //Get Model Params for geometry model data creation
            string modelDataParams = string.Empty;
            if(!source.getStr((short)CQbaseFile.IDSingle.ModelParams, ref modelDataParams))
            {
                throw new Exception("Model parameters not found.");
            }
            // GetSelectedVariantIndex must point at an existing entry in Variants, or the indexer
            // throws.
            airDevice.Variants[airDevice.GetSelectedVariantIndex()].GeometryModelParams = modelDataParams;
            string devType = null;
            // DeviceType is optional: when the field is absent the device keeps its previous
            // value.
            if (source.getStr((short)CQbaseFile.IDSingle.DeviceType, ref devType))
            {
                airDevice.DeviceType = devType;
            }


            bool foundIndex = false;
            uint indexCounter = 0;
            // Finds the variant's position in the family's size list: sizeList ["A", "B", "C"]
            // with recordId "B" gives VariantSizeIndex 1.
            foreach (var id in sizeList)
            {
                if (recordId == id)
                {
                    foundIndex = true;               
                    airDevice.VariantSizeIndex = indexCounter;
                    break;
                }
                indexCounter++;

            }
            // A variant that was found by product code but is not in the family's size list is
            // treated as not found.
            if (!foundIndex)
            {
                throw new Exception("Product not found.");
            }
        }

        private void FetchDatabaseRecord(ref CQbaseFile source, List<string> searchCriterias, uint magiqpdClass)
        {
            string errorMsg = "Product not found.";
            // Clears filters left from an earlier search on the same handle before the
            // ProductCodeAll and CalculationMode filters are set.
            source.resetFilters();
           
            //Try to find the Group record first
            if (!source.setFilter((short)CQbaseFile.IDSingle.ProductCodeAll, "=", searchCriterias[0]))
            {
                throw new Exception(errorMsg);
            }
            // Both filters apply together in the first fetch: ProductCodeAll must equal the code
            // and CalculationMode is matched with the given operator.
            if (!source.setFilter((short)CQbaseFile.IDSingle.CalculationMode, searchCriterias[1], string.Empty))
            {
                throw new Exception(errorMsg);
            }

            // On success the first matching member of the class becomes the current record and the
            // fallbacks are skipped.
            if (!source.fetchFirstMember(magiqpdClass))
            {
                //If fail, try with the second search criteria 
                source.resetFilters();
                // Second attempt: the CalculationMode filter is dropped and the code is matched
                // against the general ProductCode field instead.
                if(!source.setFilter((short)MagiQpdSrv.CQbString.ProductCode, "=", searchCriterias[0]))
                {
                    throw new Exception(errorMsg);
                }

                //If failed, try to find individual size record without '!' in the end of product code
                if (!source.fetchFirstMember(magiqpdClass))
                {
                    // Last attempt: the product code itself is used as a record ID. All three
                    // failing gives "Product not found.".
                    if (!source.fetchEqualRec(magiqpdClass, searchCriterias[0]))
                    {
                        throw new Exception(errorMsg);
                    }
                }
            }
        }

        private void FetchDatabaseRecordWithID(ref CQbaseFile source, string searchCriteria, uint magiqpdClass)
        {
            string errorMsg = "Product not found.";           
                   
            // Exact-ID fetch with no filters; the current record changes only when it succeeds.
            if(!source.fetchEqualRec(magiqpdClass, searchCriteria))
            {
                throw new Exception(errorMsg);
            }
        }
       
        /// <summary>
        /// DdqFileName is the first argument of every openDatabase call; TempQpdFileName is set by
        /// OpenTempDb, SourceQpdFileName by OpenDb, QpdFileName is used by OpenDatabase, and
        /// QmdPath is the folder CreateQModelRecord reads model files from.
        /// </summary>
        public string DdqFileName { get; private set; }
        public string TempQpdFileName { get; set; }
        public string SourceQpdFileName { get; set; }
        public string QpdFileName { get; set; }
        public string QmdPath { get; set; }

        /// <summary>
        /// Resolves everything next to the executing assembly: the ddq file and the Models folder
        /// are built from its directory, and the library is initialised from it.
        /// </summary>
        public QPDManager()
        {
            //Used at air devices
            string localDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            //Add backslash if not exist
            if (!localDir.EndsWith("\\"))
            {
                // The trailing backslash is needed because the file and folder names below are
                // appended by plain string concatenation.
                localDir += "\\";
            }

            DdqFileName = localDir + "MagiQPD.ddq";
            QmdPath = localDir + "Models\\";

            // The dictionaries must be built here: CreateRecord, the Insert helpers and the copy
            // path read them, and the two-argument constructor builds none.
            InitLanguageDescriptionAidDictionary();
            InitProductClassCidDictionary();
            InitPartClassDictionary();
            InitProductCodeAIDDictionary();
            InitWeblinkAIDDictionary();
            // Library initialisation runs last and takes the assembly folder and two empty
            // strings.
            MagiQpdSrv.QpdSrv.init(localDir, string.Empty, string.Empty);
        }

        /// <summary>
        /// Sets only the two file names: no dictionaries, no QmdPath and no library init, so this
        /// instance is meant for the OpenDatabase, FetchEqualRec, GetClassId and CloseDatabase
        /// pass-throughs.
        /// </summary>
        public QPDManager(string ddqFileName, string qpdFileName)
        {
            this.DdqFileName = ddqFileName;
            this.QpdFileName = qpdFileName;            
        }

        public void OpenTempDb(ref AirDevice airDevice)
        {
            string tempPath = null;
            try
            {
                // GetTempFileName creates an empty file to reserve a unique name; the database
                // uses the same name with a .qpd extension and the placeholder is then deleted,
                // whether or not the database could be opened.
                tempPath = Path.GetTempFileName();
                // TempQpdFileName is set before the open, so it still holds the name when creating
                // the database fails.
                TempQpdFileName = Path.ChangeExtension(tempPath, ".qpd");

                CreateOpenDatabase(Mode.NewDB, ref qbaseTempFile, TempQpdFileName);

                // The caller receives the file name so it can later read the database with
                // GetDatabaseStream or remove it with DeleteDB.
                airDevice.QpdTempFileName = TempQpdFileName;
            }
            catch
            {
                throw new Exception("Database handling error.");
            }
            finally
            {
                // tempPath is null only when GetTempFileName itself failed, in which case there is
                // no placeholder to remove.
                if (tempPath != null)
                {
                    File.Delete(tempPath);
                }
            }
        }
        /// <summary>
        /// Same reservation, open and cleanup as the air device overload; only the property that
        /// receives the name and the error message differ.
        /// </summary>
        public void OpenTempDb(ref Shunt shunt)
        {
            string tempPath = null;
            try
            {
                tempPath = Path.GetTempFileName();
                TempQpdFileName = Path.ChangeExtension(tempPath, ".qpd");

                CreateOpenDatabase(Mode.NewDB, ref qbaseTempFile, TempQpdFileName);

                shunt.QpdFileName = TempQpdFileName;
            }
            catch
            {
                throw new Exception("Cannot create temporary database.");
            }
            finally
            {
                if (tempPath != null)
                {
                    File.Delete(tempPath);
                }
            }
        }

        public MemoryStream GetDatabaseStream(string fileName)
        {
            MemoryStream myStream = new MemoryStream();
            CQbaseFile tempFile = new CQbaseFile();
            // Uses & rather than &&, so closeDatabase is attempted even when opening or writing
            // failed; any false result throws. A separate handle is used, leaving both fields
            // untouched.
            if (!(tempFile.openDatabase(DdqFileName, fileName, false)
                    & tempFile.writeStreamBuffer(ref myStream) 
                    & tempFile.closeDatabase()))
            {
                throw new Exception();
            }
            return myStream;
        }

        public void OpenDb(string databasePath)
        {
            try
            {
                // Only the top folder is searched, and the first .qpd entry returned is used when
                // several exist.
                string[] fileEntries = Directory.GetFiles(databasePath, "*.qpd", SearchOption.TopDirectoryOnly);
                
                // An empty folder makes fileEntries[0] throw IndexOutOfRangeException, which the
                // catch turns into "Error in source database handling.".
                if(!String.IsNullOrEmpty(fileEntries[0]))
                {
                    SourceQpdFileName = fileEntries[0];
                    CreateOpenDatabase(Mode.OpenDB, ref qbaseSourceFile, SourceQpdFileName);
                }
                else
                {
                    throw new Exception();
                }          
            }
            catch
            {
                throw new Exception("Error in source database handling.");
            }
        }

        public void CloseDB()
        {
            try
            {
                // Closes only the temporary database; a NullReferenceException from a never-opened
                // handle is reported with the same message.
                if (!qbaseTempFile.closeDatabase())
                {
                    throw new Exception(string.Empty);
                }
            }
            catch (Exception)
            {
                throw new Exception("Database handling error.");
            }
        }

        public void DeleteDB(string qpdFileName_)
        {
            try
            {
                // File.Delete does not throw when the file is absent, so deleting a missing path
                // succeeds silently.
                File.Delete(qpdFileName_);
            }
            catch
            {
                throw new Exception("Database handling error.");
            }
        }

        public bool OpenDatabase()
        {
            // Replaces qbaseSourceFile with a fresh handle and reports failure as false instead of
            // throwing, unlike OpenDb.
            qbaseSourceFile = new CQbaseFile();
            return qbaseSourceFile.openDatabase(DdqFileName, QpdFileName, false);
        }

        /// <summary>
        /// Pass-throughs act on the current record of the source handle and return the library's
        /// result unchanged.
        /// </summary>
        public bool FetchEqualRec(uint partClassId, string id)
        {
            return qbaseSourceFile.fetchEqualRec(partClassId, id);
        }

        public bool GetClassId(ref uint classId)
        {
            return qbaseSourceFile.getClassId(ref classId);
        }

        public bool CloseDatabase()
        {
            return qbaseSourceFile.closeDatabase();
        }

        public int GetPartClassId(string partClassId)
        {
            // Enum.Parse is case-sensitive here and throws ArgumentException for a name that is
            // not a member of partClassId.
            return (int)Enum.Parse(typeof(MagiQpdSrv.partClassId), partClassId);
        }

        private void CreateOpenDatabase(Mode mode, ref CQbaseFile qbaseFile, string qbaseFileName)
        {
            try
            {
                // The ref field is assigned before opening, so after a failed open it holds a
                // handle that was never opened.
                qbaseFile = new CQbaseFile();
                if(mode == Mode.NewDB)
                {
                    if(!qbaseFile.openDatabase(DdqFileName, qbaseFileName, true))
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    if (!qbaseFile.openDatabase(DdqFileName, qbaseFileName, false))
                    {
                        throw new Exception();
                    }
                }
            }
            catch
            {
                throw new Exception("Database handling error.");
            }
        }

        private void CreateQModelRecord(string qmodelId)
        {
            // The model file is QmdPath + id + ".qmd", for example "M1" reads "<QmdPath>M1.qmd". A
            // missing file throws before any record is created.
            using (FileStream myFile = new FileStream(this.QmdPath + qmodelId + ".qmd", FileMode.Open, FileAccess.Read))
            {
                byte[] modelInByteArray = new byte[myFile.Length];
                myFile.Read(modelInByteArray, 0, (Int32)myFile.Length);
                using (MemoryStream tempMs = new MemoryStream(modelInByteArray))
                {
                    // The model record belongs to the "xQModel" class and uses the model id as its
                    // record ID; the file bytes become its attachment.
                    CreateRecord("xQModel", qmodelId);
                    SetAttachment(tempMs);
                    SaveRecord(ref qbaseTempFile);
                }
            }
        }

        private void InitWeblinkAIDDictionary()
        {
            // Web link fields exist for "ALL" and five areas; links for any other area are skipped
            // by InsertAirDeviceWeblinks.
            dictWeblinkAID = new Dictionary<string, short>
            {
                { "ALL", ((short)CQbaseFile.IDSingle.WebLinkAll) },
                { "FIN", ((short)CQbaseFile.IDSingle.WebLinkFIN) },
                { "SWE", ((short)CQbaseFile.IDSingle.WebLinkSWE) },
                { "NOR", ((short)CQbaseFile.IDSingle.WebLinkNOR) },
                { "DNK", ((short)CQbaseFile.IDSingle.WebLinkDNK) },
                { "GBR", ((short)CQbaseFile.IDSingle.WebLinkGBR) }
            };
        }

        private void InitProductCodeAIDDictionary()
        {
            // The same six area codes as the web links; the "ALL" entry is also the field
            // FetchDatabaseRecord filters on first.
            dictProductCodeAID = new Dictionary<string, short>
            {
                { "ALL", ((short)CQbaseFile.IDSingle.ProductCodeAll) },
                { "FIN", ((short)CQbaseFile.IDSingle.ProductCodeFIN) },
                { "SWE", ((short)CQbaseFile.IDSingle.ProductCodeSWE) },
                { "NOR", ((short)CQbaseFile.IDSingle.ProductCodeNOR) },
                { "DNK", ((short)CQbaseFile.IDSingle.ProductCodeDNK) },
                { "GBR", ((short)CQbaseFile.IDSingle.ProductCodeGBR) }
            };
        }

        private void InitProductClassCidDictionary()
        {
            // Class names a caller may pass to CreateRecord; "xQModel" is also looked up by
            // FetchQmodelRecord when fetching model records.
            dictProductClassCID = new Dictionary<string, uint>
            {
                { "dOutdoorType", ((uint)CQbaseFile.IDClass.dOutdoorType) },
                { "dExhaustType", ((uint)CQbaseFile.IDClass.dExhaustType) },
                { "dExtractType", ((uint)CQbaseFile.IDClass.dExtractType) },
                { "dOtherComponentType", ((uint)CQbaseFile.IDClass.dOtherComponentType) },
                { "dSupplyType", ((uint)CQbaseFile.IDClass.dSupplyType) },
                { "hShuntStationType", ((uint)CQbaseFile.IDClass.hShuntStationType) },
                { "xQModel", ((uint)CQbaseFile.IDClass.xqmodel) }
            };
        }

        private void InitPartClassDictionary()
        {
            // Maps four air device class names to the names of partClassId members, for example
            // "dSupplyType" to "pdSupplyType".
            dictPartClass = new Dictionary<string, string>
            {
                { "dOutdoorType", Enum.GetName(typeof(partClassId),        partClassId.pdOutdoorType) },
                { "dExhaustType", Enum.GetName(typeof(partClassId),         partClassId.pdExhaustType) },
                { "dExtractType", Enum.GetName(typeof(partClassId),         partClassId.pdExtractType) },
                { "dSupplyType",  Enum.GetName(typeof(partClassId),          partClassId.pdSupplyType) }
            };
                
        }

        private void InitLanguageDescriptionAidDictionary()
        {
            // Only five languages; there is no "ALL" description field.
            dictLanguageDescriptionAID = new Dictionary<string, short> 
            {
                { "FIN", ((short)CQbaseFile.IDSingle.DescriptionFIN) },
                { "SWE", ((short)CQbaseFile.IDSingle.DescriptionSWE) },
                { "NOR", ((short)CQbaseFile.IDSingle.DescriptionNOR) },
                { "DNK", ((short)CQbaseFile.IDSingle.DescriptionDNK) },
                { "GBR", ((short)CQbaseFile.IDSingle.DescriptionGBR) }
            };
        }

        private void CreateRecord(string classId, string recId)
        {
            uint cId = 0;
            // An unknown class name throws before createRec is called, so no record is started.
            if (dictProductClassCID.TryGetValue(classId, out cId))
            {
                // createRec starts the temporary database's current record; the following setters
                // fill it and SaveRecord stores it.
                if(!qbaseTempFile.createRec(cId, recId))
                {
                    throw new Exception(string.Empty);
                }
            }
            else
            {
                throw new Exception(string.Empty);
            }
        }

        private void SetAttachment(MemoryStream ms)
        {
            if (!qbaseTempFile.setAttachment(ms))
            {
                throw new Exception();
            }
        }

        private void SaveRecord(ref CQbaseFile qbaseFile)
        {
            if (!qbaseFile.saveRec())
            {
                throw new Exception(string.Empty);
            }
        }

        private void LockDatabaseForRead(ref CQbaseFile qbaseFile)
        {
            if (!qbaseFile.lockForRead())
            {
                throw new Exception();
            }
        }

        private void UnlockDatabase(ref CQbaseFile qbaseFile)
        {
            if (!qbaseFile.endLock())
            {
                throw new Exception(string.Empty);
            }
        }

        private void CopyRecord(ref CQbaseFile source, ref CQbaseFile target)
        {
            CQbRecord tempRec = null;
            // copyRecTo hands out the source's current record, so the source must be positioned by
            // a fetch first.
            if (!source.copyRecTo(ref tempRec))
            {
                throw new Exception(string.Empty);
            }

            if (!target.copyRecFrom(tempRec))
            {
                throw new Exception(string.Empty);
            }
            // The intermediate record is reset only after a successful copyRecFrom; an earlier
            // failure throws before this line.
            tempRec.reset();
               

            // The copied record is saved in the target at once, so each CopyRecord call adds one
            // stored record.
            SaveRecord(ref target);
        }

        private void FetchQmodelRecord(ref CQbaseFile source, string qmodelId)
        {
            uint cId = 0;
            // The "xQModel" key is always in the dictionary after the parameterless constructor,
            // so this throw concerns only an instance built without it.
            if (!dictProductClassCID.TryGetValue("xQModel", out cId))
            {
                throw new Exception("Model not found.");
            }

            if (!source.fetchEqualRec(cId, qmodelId))
            {
                throw new Exception("Model not found.");
            }
        }

        private void CopyAttachment(ref CQbaseFile source, ref CQbaseFile target)
        {
            MemoryStream ms = null;

            // A missing or empty attachment is not an error; the target is saved either way.
            if (source.getAttachment(ref ms))
            {
                if(ms.Length > 0)
                {             
                    if(!target.setAttachment(ms))
                    {
                        throw new Exception(string.Empty);
                    }
                }
            }
            
            SaveRecord(ref target);
        }             

        /// <summary>
        /// Shunt code
        /// </summary>
        public void CreateShuntRecords(Shunt shunt_)
        {
            bool ret = true;
            try
            {
               // Starts a shunt-station record; 30 is passed to both LengthLimitedProductID here
               // and LengthLimitedProductCode below.
               CreateRecord("hShuntStationType", shunt_.LengthLimitedProductID(30));
                // The non-short-circuit & runs every setter even after one fails, and a single
                // failure is then reported through ret.
                ret &= qbaseTempFile.setStr((short)CQbaseFile.IDSingle.DescriptionGBR, shunt_.DescriptionGBR) 
                    & qbaseTempFile.setStr((short)CQbaseFile.IDSingle.DescriptionSWE, shunt_.DescriptionSWE)
                    & qbaseTempFile.setStr((short)CQbaseFile.IDSingle.Manufacturer, shunt_.Manufacturer)
                    & qbaseTempFile.setStr((short)CQbaseFile.IDSingle.ProductCodeAll, shunt_.LengthLimitedProductCode(30))
                    & qbaseTempFile.setStr((short)CQbaseFile.IDSingle.GeomModel13, shunt_.QModelID)
                    & qbaseTempFile.setStr((short)CQbaseFile.IDSingle.ModelParams, shunt_.QModelParams)
                    & qbaseTempFile.setStr((short)CQbaseFile.IDSingle.MarketArea, shunt_.MarketArea)
                    & qbaseTempFile.setStr(ProductUrlAID, shunt_.ProductURL)
                    & qbaseTempFile.setShort((short)CQbaseFile.IDSingle.CalculationMode, shunt_.SizingMode)
                    & qbaseTempFile.setShort((short)CQbaseFile.IDSingle.CValvePosition, shunt_.CValve.Position);
                if (!ret)
                {
                    throw new Exception();
                }

                //Set pipe connections into database
                Dictionary<string, string> qmodelParamDict = shunt_.CreateQModelParamsDictionary();

                string d = string.Empty;
                string d1 = string.Empty;
                string d2 = string.Empty;
                string d3 = string.Empty;
                string d4 = string.Empty;
                // Four connectors, filled by both branches below; all four are always set before
                // the array is written.
                CqpdPipeConnectionInfo[] PipeConnInfos = new CqpdPipeConnectionInfo[4];
                // A single "D" parameter takes precedence: D1 to D4 are read only when "D" is
                // absent. Example: "D" = "25" gives connectors 301 to 304 all with dn 25.
                if (qmodelParamDict.TryGetValue("D", out d))
                {
                    //O - 8
                    float diameter = 0;
                    // The model parameters use a point as the decimal separator in every culture.
                    if (float.TryParse(d, NumberStyles.Float, CultureInfo.InvariantCulture, out diameter))
                    {
                        PipeConnInfos[0] = new CqpdPipeConnectionInfo
                        {
                            connId = 301,        //Connector one  
                            dn = diameter,
                            functionId = (int)PipeConnFunctID.primSupply, 
                            subItemId = PrimaryPipingItem
                        };
                        PipeConnInfos[1] = new CqpdPipeConnectionInfo
                        {
                            connId = 302,        //Connector two / return to source
                            dn = diameter,
                            functionId = (int)PipeConnFunctID.primReturn,
                            subItemId = PrimaryPipingItem
                        };
                        PipeConnInfos[2] = new CqpdPipeConnectionInfo
                        {
                            connId = 303,        //Connector three                            
                            dn = diameter,
                            functionId = (int)PipeConnFunctID.secSupply,
                            subItemId = SecondaryPipingItem
                        };
                        PipeConnInfos[3] = new CqpdPipeConnectionInfo
                        {
                            connId = 304,        //Connector four                            
                            dn = diameter,
                            functionId = (int)PipeConnFunctID.secReturn,
                            subItemId = SecondaryPipingItem
                        };
                    }
                    else
                    {
                        throw new Exception();
                    }
                   
                }
                else if (qmodelParamDict.TryGetValue("D1", out d1) && qmodelParamDict.TryGetValue("D2", out d2) && 
                            qmodelParamDict.TryGetValue("D3", out d3) && qmodelParamDict.TryGetValue("D4", out d4))
                {
                    //IDA-15, IDA-20, IDA-25
                    float d1f = 0, d2f = 0, d3f = 0, d4f = 0;
                    // All four diameters must exist and parse; one bad value throws. Connector 301
                    // gets D1, 302 gets D2, 303 gets D3 and 304 gets D4.
                    if (float.TryParse(d1, NumberStyles.Float, CultureInfo.InvariantCulture, out d1f) && float.TryParse(d2, NumberStyles.Float, CultureInfo.InvariantCulture, out d2f)
                        && float.TryParse(d3, NumberStyles.Float, CultureInfo.InvariantCulture, out d3f) && float.TryParse(d4, NumberStyles.Float, CultureInfo.InvariantCulture, out d4f))
                    {
                        PipeConnInfos[0] = new CqpdPipeConnectionInfo
                        {
                            connId = 301,        //Connector one                          
                            dn = d1f,
                            functionId = (int)PipeConnFunctID.primSupply,
                            subItemId = PrimaryPipingItem
                        };
                        PipeConnInfos[1] = new CqpdPipeConnectionInfo
                        {
                            connId = 302,        //Connector two
                            dn = d2f,
                            functionId = (int)PipeConnFunctID.primReturn,
                            subItemId = PrimaryPipingItem
                        };
                        PipeConnInfos[2] = new CqpdPipeConnectionInfo
                        {
                            connId = 303,        //Connector three
                            dn = d3f,
                            functionId = (int)PipeConnFunctID.secSupply,
                            subItemId = SecondaryPipingItem
                        };
                        PipeConnInfos[3] = new CqpdPipeConnectionInfo
                        {
                            connId = 304,        //Connector four
                            dn = d4f,
                            functionId = (int)PipeConnFunctID.secReturn,
                            subItemId = SecondaryPipingItem
                        };
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    // Parameters with neither "D" nor the full D1 to D4 set leave no pipe data, so
                    // the shunt is rejected.
                    throw new Exception();
                }

                // The pipe connections are stored as one struct-array field on the shunt record.
                if (!qbaseTempFile.setStructArray((short)CQbaseFile.IDArray.PipeConnArr, PipeConnInfos))
                {
                    throw new Exception();
                }               

                // The shunt record is saved before its geometry model record is created, because
                // CreateQModelRecord opens a new current record.
                SaveRecord(ref qbaseTempFile);
                CreateQModelRecord(shunt_.QModelID);
            }
            catch
            {
                // Every failure, including a missing model file, is reported with this single
                // message.
                throw new Exception("QPD database handling error.");
            }
        }
    }
}
