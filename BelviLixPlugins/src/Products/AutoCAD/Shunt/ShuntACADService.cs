/*
 * Inserts, reads, updates and replaces shunt units in a drawing through MagiComUtils part
 * attributes and AutoCAD selection helpers. Insertion and replacement share one path:
 * AddShuntToBelviLixProject registers the device through a temporary QPD database that is created
 * and then deleted, CreateShunt builds the drawing part according to the control valve type, and
 * SetShuntXMLDataToXRec stores the serialized Shunt in an Xrecord under XRecAppName and a fixed
 * key. ShuntSelection reads that Xrecord back and refreshes the system IDs from part attributes.
 * The pipe-reading methods prompt for a supply pipe and then a return pipe, and derive a pressure
 * difference from the two picks. Most errors end in a message box and a null or false result.
 */
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.QPD;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media.Media3D;

namespace BelviLix.Plugins.Products.AutoCAD.Shunt
{
    using BelviLix.Plugins.Models.Shunt;

    #region Shunt Acad service

    /// <summary>
    /// Holds one MagiComUtils instance and the Xrecord application name, both set in the
    /// constructor and used throughout the public overrides.
    /// </summary>
    public class ShuntACADService : ShuntService
    {
        /// <summary>
        /// pluginName_ becomes XRecAppName. It is the Xrecord application name and also the prefix
        /// of every pipe selection prompt.
        /// </summary>
        public ShuntACADService(string pluginName_)
        {
            XRecAppName = pluginName_;
            // Some private methods call GetMagiComUtilsInstance again directly instead of using
            // this field.
            magiComUtils = MagiComUtils.GetMagiComUtilsInstance();
        }

        public string XRecAppName { get; private set; }

        /// <summary>
        /// Returns true only when the device was registered, a part with a real handle was created,
        /// and its XML was stored. Any exception ends in an error message and false, including the
        /// plain one thrown for a handle that is not real.
        /// </summary>
        public override bool InsertShunt(Shunt shunt_)
        {
            try
            {
                // Registration runs first. If it throws, no drawing part is created.
                AddShuntToBelviLixProject(shunt_);

                // Figure out the ucs position, direction and normal and transform them to WCS.
                Point3D position = ACADUtils.TransformByUCS(new Point3D(0, 0, 0));
                // The UCS origin becomes the insertion point, the UCS X axis the direction and the
                // UCS Z axis the normal, so the new unit lines up with the current UCS.
                Vector3D direction = ACADUtils.TransformByUCS(new Vector3D(1, 0, 0));
                Vector3D normal = ACADUtils.TransformByUCS(new Vector3D(0, 0, 1));
                
                //Create A shunt unit to BelviLix
                int belviLixVersion = magiComUtils.GetVersion();
                // CreateShunt throws for valve types 1 and 2 when this version is below its
                // threshold. That exception lands in the catch below.
                string acadHandle = CreateShunt(shunt_, belviLixVersion, position, direction, normal);
                // A handle that is not real means no usable part exists, so neither the XML nor
                // the jig step can be applied to it.
                if (AcadHandlesList.IsRealAcadHandle(acadHandle))
                {
                    SetShuntXMLDataToXRec(acadHandle, shunt_);
                    // The jig result is not checked here. True is returned even if the jig erased
                    // the new parts.
                    MakeShuntObjectMovable(acadHandle);
                    return true;
                }
                else throw new Exception();
            }
            catch (Exception)
            {
                MessageBox.Show("Cannot insert shunt unit to BelviLix project.", "Shunt insert operation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        /// <summary>
        /// Returns null when systemID is not found in heatSystems. Otherwise the supply and return
        /// temperatures are read as strings with an empty handle, from paths indexed by the
        /// system's list position.
        /// </summary>
        public override PrimaryCircuit ReadPrimaryCircuitDataFromSystem(List<BelviLixProjectSystem> heatSystems, int systemID)
        {
            PrimaryCircuit primCircuit = new PrimaryCircuit();
            // For example, a system with ID "7" that is third in heatSystems gives "2", and the
            // path becomes /project/heating/system[2]/temp/supply.
            string systemIndex = FindSystemIndex(ref heatSystems, systemID);
            if (!string.IsNullOrEmpty(systemIndex))
            {
                primCircuit.SystemID = systemID;
                primCircuit.TempSupply = magiComUtils.GetPartAttribute<string>(String.Empty, "/project/heating/system[" + systemIndex + "]/temp/supply");
                primCircuit.TempReturn = magiComUtils.GetPartAttribute<string>(String.Empty, "/project/heating/system[" + systemIndex + "]/temp/return");
            }
            else return null;

            return primCircuit;
        }

        /// <summary>
        /// Fills a SecondaryCircuit from two picks: first the SUPPLY pipe, then the RETURN pipe.
        /// The supply pick stores its pressure and supply temperature. The return pick must share
        /// the supply's system ID, and it provides the flow, the return temperature and the
        /// pressure drop. Returns null on cancel or on any validation error, after showing the
        /// error.
        /// </summary>
        public override SecondaryCircuit ReadSecCircuitPipeData(List<BelviLixProjectSystem> heatSystems_, PrimaryCircuit primCircuit_)
        {
            string exText = String.Empty;
            string caption = "Secondary circuit pipe selection";
            MessageBoxButton buttons = MessageBoxButton.OK;
            MessageBoxImage icon = MessageBoxImage.Error;
            SecondaryCircuit secCircuit = new SecondaryCircuit();
            List<PipeSelectionData> pipeDatas = new List<PipeSelectionData>();
            // The words SUPPLY and RETURN in these prompts are matched later with Contains to
            // choose the validation branch. Changing the prompt text therefore changes which
            // checks run.
            pipeDatas.Add(new PipeSelectionData(XRecAppName + " - Select the SUPPLY pipe in the secondary circuit to be connected to the shunt unit"));
            pipeDatas.Add(new PipeSelectionData(XRecAppName + " - Select the RETURN pipe in the secondary circuit to be connected to the shunt unit"));
            foreach (PipeSelectionData pipe in pipeDatas)
            {
                bool again = true;
                // A selection result other than OK or Cancelled shows an error and asks again for
                // the same pipe. Only an OK result whose handles all pass ends this loop.
                while (again)
                {
                    SelectObjectsRetVal retVal = SelectObjectsRetVal.OK;
                    AcadHandlesList handles = PipeSelection(ref retVal, pipe.Prompt);
                    switch (retVal)
                    {
                        case SelectObjectsRetVal.OK:
                            // Each selected handle is checked in turn. Any invalid handle aborts
                            // the whole read with null. For the supply pipe, the values of the
                            // last handle checked remain.
                            foreach (string handle in handles.GetHandlesList())
                            {
                                try
                                {
                                    string pipeDefineName = magiComUtils.GetPartAttribute<string>(handle, "/part/type/name");
                                    // SystemID is stored before validation, so the later return
                                    // branch can compare it with the supply entry.
                                    pipe.SystemID = magiComUtils.GetPartAttribute<int>(handle, "/part/system/id");
                                    // An empty systemIndex means the pipe's system is not in
                                    // heatSystems. Both branches then reject the pipe.
                                    string systemIndex = FindSystemIndex(ref heatSystems_, pipe.SystemID);
                                    if (pipe.Prompt.Contains("SUPPLY"))
                                    {
                                        // Parts whose type name contains "Open end" are accepted
                                        // here as well as real supply pipes.
                                        if ((pipeDefineName == "Pipe/supply" || pipeDefineName.Contains("Open end")) && !string.IsNullOrEmpty(systemIndex))
                                        {
                                            pipe.Pressure = magiComUtils.GetPartAttribute<double>(handle, "/part/ptot_sizingflow/pa");
                                            pipe.Temperature = magiComUtils.GetPartAttribute<double>(handle, "/project/heating/system[" + systemIndex + "]/temp/supply");
                                            // With flow null, only pressure and temperature must
                                            // be positive. A supply pipe with 0 Pa throws and
                                            // aborts the read.
                                            CheckSecCircuitBalancing(pipe.Pressure, pipe.Temperature, null);
                                        }
                                        else throw new Exception("Selected object is not a supply pipe.");
                                    }
                                    else if (pipe.Prompt.Contains("RETURN"))
                                    {
                                        if ((pipeDefineName == "Pipe/return" || pipeDefineName.Contains("Open end")) && !string.IsNullOrEmpty(systemIndex))
                                        {
                                            // pipeDatas[0] was filled on the first pass of the
                                            // outer loop, so this compares the supply pipe's
                                            // system with the return pipe's system.
                                            if (pipeDatas[0].SystemID == pipeDatas[1].SystemID)
                                            {
                                                pipe.Pressure = magiComUtils.GetPartAttribute<double>(handle, "/part/ptot_sizingflow/pa");
                                                pipe.Temperature = magiComUtils.GetPartAttribute<double>(handle, "/project/heating/system[" + systemIndex + "]/temp/return");
                                                secCircuit.Flow_ls = magiComUtils.GetPartAttribute<double>(handle, "/part/qv_sizingflow/ls");
                                                secCircuit.SystemID = pipeDatas[0].SystemID;
                                                // Invariant culture writes 55.5 as "55.5" whatever
                                                // the user's locale.
                                                secCircuit.TempSupply = pipeDatas[0].Temperature.ToString(CultureInfo.InvariantCulture);
                                                secCircuit.TempReturn = pipeDatas[1].Temperature.ToString(CultureInfo.InvariantCulture);
                                                // The drop is the absolute difference of the two
                                                // total pressures. For example, supply 12000 Pa and
                                                // return 9000 Pa give 3000 Pa, and the reversed pair
                                                // gives the same value.
                                                secCircuit.PressureDrop_pa = Math.Abs(pipeDatas[0].Pressure - pipeDatas[1].Pressure);
                                                // At this point the drop, the return temperature and
                                                // the flow must all be positive, or the read aborts
                                                // with the balancing message.
                                                CheckSecCircuitBalancing(secCircuit.PressureDrop_pa, pipe.Temperature, secCircuit.Flow_ls);
                                                // Leaves the foreach after the first valid return
                                                // pipe, so any further selected handles are not
                                                // checked.
                                                break;
                                            }
                                            else throw new Exception("Selected pipes are not in the same system.");
                                        }
                                        else throw new Exception("Selected object is not a return pipe.");
                                    }
                                    else throw new Exception("Selected object is not a supply or return pipe.");
                                }
                                catch (Exception ex)
                                {
                                    // An exception with an empty message is reported as a missing
                                    // system definition. Any other message is shown as it is.
                                    if (ex.Message == string.Empty)
                                    {
                                        exText = "Object system definition is missing.";
                                    }
                                    else
                                    {
                                        exText = ex.Message;
                                    }

                                    MessageBox.Show(exText, caption, buttons, icon);
                                    // One bad handle ends the whole read with null. The user is
                                    // not asked to pick again.
                                    return null;
                                }
                            }
                            again = false;
                            break;
                        case SelectObjectsRetVal.Cancelled:
                            // Cancelling either prompt discards everything read so far.
                            return null;
                        default:
                            // Each prompt contains one of the two words, so exText always gets a
                            // pipe-specific message here.
                            if (pipe.Prompt.Contains("SUPPLY"))
                            {
                                exText = "Selected object is not a supply pipe.";
                            }
                            else if (pipe.Prompt.Contains("RETURN"))
                            {
                                exText = "Selected object is not a return pipe.";
                            }
                            MessageBox.Show(exText, caption, buttons, icon);
                            break;
                    }
                }
            }

            return secCircuit;
        }

        /// <summary>
        /// Reads the total pressure at two user-picked primary pipes near the main pump. Returns
        /// their absolute difference as the pressure requirement, or null on cancel or when the two
        /// picks belong to different systems.
        /// </summary>
        public override double? ReadPrimCircuitPressureRequirement(List<BelviLixProjectSystem> heatSystems_)
        {
            string caption = "Primary circuit pipe selection";
            MessageBoxButton buttons = MessageBoxButton.OK;
            MessageBoxImage icon = MessageBoxImage.Error;
            List<PipeSelectionData> pipeDatas = new List<PipeSelectionData>();
            pipeDatas.Add(new PipeSelectionData(XRecAppName + " BelviLix plugin - Select the SUPPLY pipe in the primary circuit near main pump"));
            pipeDatas.Add(new PipeSelectionData(XRecAppName + " BelviLix plugin - Select the RETURN pipe in the primary circuit near main pump"));

            // An index loop is used instead of foreach so that a failed pick can step i back and
            // repeat the same prompt.
            for (int i = 0; i < pipeDatas.Count; i++)
            {
                PipeSelectionData pipe = pipeDatas[i];
                SelectObjectsRetVal retVal = SelectObjectsRetVal.OK;
                AcadHandlesList handles = PipeSelection(ref retVal, pipe.Prompt);
                switch (retVal)
                {
                    case SelectObjectsRetVal.OK:
                        foreach (string handle in handles.GetHandlesList())
                        {
                            try
                            {
                                string pipeDefineName = magiComUtils.GetPartAttribute<string>(handle, "/part/type/name");
                                pipe.SystemID = magiComUtils.GetPartAttribute<int>(handle, "/part/system/id");
                                string systemIndex = FindSystemIndex(ref heatSystems_, pipe.SystemID);
                                // Because of how the || and && terms group, an "Open end" part
                                // passes this test for either prompt.
                                if ((pipe.Prompt.Contains("SUPPLY") && pipeDefineName == "Pipe/supply") || (pipe.Prompt.Contains("RETURN") && (pipeDefineName == "Pipe/return") || pipeDefineName.Contains("Open end")))
                                {
                                    if (!string.IsNullOrEmpty(systemIndex))
                                    {
                                        pipe.Pressure = magiComUtils.GetPartAttribute<double>(handle, "/part/ptot_sizingflow/pa");
                                        // continue moves on to the next handle. When several
                                        // handles are selected, the pressure of the last valid one
                                        // is kept.
                                        continue;
                                    }
                                }
                                // Reached when the type does not match or the system is not in
                                // heatSystems. Both cases go to the catch.
                                throw new Exception();
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("Selected object is not a supply or return pipe\r\nor object has no defined system.", caption, buttons, icon);
                                // Decrementing i and then leaving the foreach makes the for loop's
                                // i++ land on the same pipe again, so its prompt repeats.
                                i--;
                                break;
                            }
                        }
                        // When the selection fails, nothing is read and the loop moves on to the
                        // next pipe. A pipe left unread keeps SystemID 0 and Pressure 0.
                        break;
                    // Cancelling at either prompt returns null without a pressure.
                    case SelectObjectsRetVal.Cancelled:
                        return null;
                }
            }
            // The systems are compared only after both prompts. A mismatch shows an error and
            // yields null.
            if (pipeDatas[0].SystemID != pipeDatas[1].SystemID)
            {
                MessageBox.Show("Selected pipes are not in the same system.", caption, buttons, icon);
                return null;
            }
            // For example, 45000 Pa at supply and 20000 Pa at return give 25000 Pa.
            return Math.Abs(pipeDatas[0].Pressure - pipeDatas[1].Pressure);
        }

        /// <summary>
        /// Returns the Shunt stored in the Xrecord of the first selected shunt part that passes all
        /// checks, with Handle and both system IDs refreshed from the drawing. A handle that fails
        /// shows its error, and the next selected handle is tried. Null results when none succeeds
        /// or the selection is not OK.
        /// </summary>
        public override Shunt ShuntSelection(string prompt_)
        {
            SelectObjectsRetVal retVal = SelectObjectsRetVal.OK;
            AcadHandlesList handles = ACADUtils.SelectObjects(prompt_, ref retVal, true);
            switch (retVal)
            {
                case SelectObjectsRetVal.OK:
                    foreach (string handle in handles.GetHandlesList())
                    {
                        try
                        {
                            // A part is recognized as a shunt by its type define attribute, not by
                            // whether it has an Xrecord.
                            if ("EWAPART_SHUNT" == magiComUtils.GetPartAttribute<string>(handle, "/part/type/define"))
                            {
                                string shuntxml = XDataUtils.GetXrecord(handle, XRecAppName, XrecAppKey);
                                if (!string.IsNullOrEmpty(shuntxml))
                                {
                                    Shunt shuntcadobject = XmlSerializeUtils.DeserializeObject<Shunt>(shuntxml);
                                    shuntcadobject.Handle = handle;
                                    //Read system id's
                                    shuntcadobject.PrimCircuit.SystemID = magiComUtils.GetPartAttribute<int>(handle, "/part/system/id");
                                    handles = MagiComUtils.GetMagiComUtilsInstance().GetPackagePartList(handle);
                                    // The secondary system ID is read from the second entry of the
                                    // package part list. With one entry or none, the plain
                                    // exception below is shown and no Shunt is returned for this
                                    // handle.
                                    if (handles.Count > 1)
                                    {
                                        shuntcadobject.SecCircuit.SystemID = magiComUtils.GetPartAttribute<int>(handles.GetHandlesList()[1], "/part/system/id");
                                    }
                                    else
                                        throw new Exception();
                                    return shuntcadobject;
                                }
                                else throw new Exception("Unable to access shunt data.");
                            }
                            else throw new Exception("Selected object is not a shunt unit.");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "Shunt selection", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    break;
                case SelectObjectsRetVal.Cancelled:
                case SelectObjectsRetVal.Error:
                default:
                    return null;
            }

            return null;
        }

        /// <summary>
        /// Refreshes both circuits from the drawing. Driving pressure, flows and the secondary
        /// pressure drop come from the shunt part's attributes. Temperatures come as strings from
        /// the heating system that each circuit's SystemID points to. A null pressureReq_ is stored
        /// as 0.
        /// </summary>
        public override void UpdateShuntData(ref Shunt shunt_, double? pressureReq_, List<BelviLixProjectSystem> heatSystems_)
        {
            //Primary circuit
            string systemIndex = FindSystemIndex(ref heatSystems_, shunt_.PrimCircuit.SystemID);
            shunt_.PrimCircuit.DrivingPressure_Pa = magiComUtils.GetPartAttribute<double>(shunt_.Handle, "/part/shunt/drivingpressure/pa");
            shunt_.PrimCircuit.Flow_ls = magiComUtils.GetPartAttribute<double>(shunt_.Handle, "/part/shunt/primary/qv/ls");
            shunt_.PrimCircuit.PressureReq_Pa = pressureReq_ ?? 0;
            // If the system ID is not in heatSystems, the index is empty and the path contains
            // system[].
            shunt_.PrimCircuit.TempSupply = magiComUtils.GetPartAttribute<string>(null, "/project/heating/system[" + systemIndex + "]/temp/supply");
            shunt_.PrimCircuit.TempReturn = magiComUtils.GetPartAttribute<string>(null, "/project/heating/system[" + systemIndex + "]/temp/return");

            //Secondary Circuit
            systemIndex = FindSystemIndex(ref heatSystems_, shunt_.SecCircuit.SystemID);
            shunt_.SecCircuit.Flow_ls = magiComUtils.GetPartAttribute<double>(shunt_.Handle, "/part/shunt/secondary/qv/ls");
            shunt_.SecCircuit.PressureDrop_pa = magiComUtils.GetPartAttribute<double>(shunt_.Handle, "/part/shunt/secondary/dp/pa");
            shunt_.SecCircuit.TempSupply = magiComUtils.GetPartAttribute<string>(null, "/project/heating/system[" + systemIndex + "]/temp/supply");
            shunt_.SecCircuit.TempReturn = magiComUtils.GetPartAttribute<string>(null, "/project/heating/system[" + systemIndex + "]/temp/return");
        }
        /// <summary>
        /// Writes the updated values onto the existing part and then rewrites its Xrecord. Any
        /// exception returns false without a message. Attributes written before the failure stay
        /// written.
        /// </summary>
        public override bool UpdateShuntUnit(Shunt belviLixShunt, Shunt updatedShunt)
        {
            try
            {
                magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/usercode", updatedShunt.UserCode);
                magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/drivingpressure/min/pa", updatedShunt.PrimCircuit.DrivingPressure_Pa);
                magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/qv_sizing/ls", updatedShunt.PrimCircuit.Flow_ls);
                // The delta T mode is always set to the secondary circuit mode, and the delta T
                // value is sent as invariant-culture text.
                magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/deltaTmode/id", Shunt.DeltaTMode.SecCircuitDeltaT.ToString());
                magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/deltat/c", updatedShunt.DeltaT().ToString(CultureInfo.InvariantCulture));
                // The attribute set follows the valve type of the existing part, while the values
                // come from updatedShunt. Type 1 writes KVS values, type 2 writes pressure limits,
                // and any other type writes the control valve KV and the balancing valve KV range.
                switch (belviLixShunt.CValve.Type)
                {
                    case 1:
                        magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/controlvalve/kv/dpmin", updatedShunt.CValve.KVSMax);
                        magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/controlvalve/kv/dpmax", updatedShunt.CValve.KVSMin);
                        break;
                    case 2:
                        magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/controlvalve/dpmin/pa", updatedShunt.CValve.DPMin_Pa);
                        magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/controlvalve/dpmax/pa", updatedShunt.CValve.DPMax_Pa);
                        break;
                    default:
                        magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/controlvalve/kv", updatedShunt.CValve.KV);
                        magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/balancingvalve/kv/dpmin", updatedShunt.BValve.KVMin);
                        magiComUtils.SetPartAttribute(belviLixShunt.Handle, "/part/shunt/balancingvalve/kv/dpmax", updatedShunt.BValve.KVMax);
                        break;
                }
                SetShuntXMLDataToXRec(belviLixShunt.Handle, updatedShunt);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Creates a new part from updatedShunt_ at the old part's WCS position and orientation.
        /// The old part is erased only after the new handle proves real, and the XML is then stored
        /// on the new handle. Any failure shows a message and returns false.
        /// </summary>
        public override bool ReplaceShuntUnit(Shunt belviLixShunt_, Shunt updatedShunt_)
        {
            try
            {
                AddShuntToBelviLixProject(updatedShunt_);

                // Without a real handle, no position, direction or normal can be read, so
                // replacement stops here.
                if (AcadHandlesList.IsRealAcadHandle(belviLixShunt_.Handle))
                {
                    //Get part position, rotation and normal information
                    Point3D position = magiComUtils.GetPartAttribute<Point3D>(belviLixShunt_.Handle, "/part/position/wcs");
                    Vector3D direction = magiComUtils.GetPartAttribute<Vector3D>(belviLixShunt_.Handle, "/part/direction/wcs");
                    Vector3D normal = magiComUtils.GetPartAttribute<Vector3D>(belviLixShunt_.Handle, "/part/normal/wcs");
                    // System IDs are carried over from the old unit so the new unit and the stored
                    // XML keep the circuits the replaced unit was connected to.
                    updatedShunt_.PrimCircuit.SystemID = belviLixShunt_.PrimCircuit.SystemID;
                    updatedShunt_.SecCircuit.SystemID = belviLixShunt_.SecCircuit.SystemID;
                    //Create a new shunt unit based on the input data
                    int belviLixVersion = magiComUtils.GetVersion();
                    string acadHandle = CreateShunt(updatedShunt_, belviLixVersion, position, direction, normal);
                    if (AcadHandlesList.IsRealAcadHandle(acadHandle))
                    {
                        //Erase the original shunt unit once its replacement exists
                        magiComUtils.ErasePart(belviLixShunt_.Handle);
                        updatedShunt_.Handle = acadHandle;
                        SetShuntXMLDataToXRec(acadHandle, updatedShunt_);
                        return true;
                    }
                    else throw new Exception();
                }
                else throw new Exception();
            }
            catch (Exception)
            {
                MessageBox.Show("Cannot update shunt unit model.", "Shunt update operation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }
        #region Class Privates
        
        /// <summary>
        /// These codes are passed to the part creation calls as one space-separated string built by
        /// GetShuntPPDialogAttributeList.
        /// </summary>
        private class ShuntBehaviorCodes
        {
            public const string ShuntNotUserEditableInPP = "125001";
            public const string ShuntValveConfTypeDisabledInPP = "125002";
            public const string ShuntValveKVValuesDisabledInPP = "125003";
            public const string ShuntMinDriveDPDisabledInPP = "125004";
            public const string ShuntSizingFlowDisabledInPP = "125005";
            public const string ShuntTempDiffDisabledInPP = "125006";            
        }
       
        /// <summary>
        /// For example, a version below 20172300 yields "125001", and a version at or above it
        /// yields "125002 125003 125005 125006".
        /// </summary>
        private string GetShuntPPDialogAttributeList()
        {
            int belviLixVersion = magiComUtils.GetVersion();
            List<string> shuntBehaviorCodes = new List<string>();

            //2017.23.0 the main shunt unit dialog behavior is changed
            if (belviLixVersion >= 20172300)
            {
                shuntBehaviorCodes.Add(ShuntBehaviorCodes.ShuntValveConfTypeDisabledInPP);
                shuntBehaviorCodes.Add(ShuntBehaviorCodes.ShuntValveKVValuesDisabledInPP);
                shuntBehaviorCodes.Add(ShuntBehaviorCodes.ShuntSizingFlowDisabledInPP);
                shuntBehaviorCodes.Add(ShuntBehaviorCodes.ShuntTempDiffDisabledInPP);
            }
            else
            {
                shuntBehaviorCodes.Add(ShuntBehaviorCodes.ShuntNotUserEditableInPP);
            }
            return string.Join(" ", shuntBehaviorCodes.ToArray());
        }

        /// <summary>
        /// Gathers the part and its package parts and hands them to the jig, with a pivot at the
        /// part's WCS position. If the jig does not return OK, every gathered part is erased.
        /// </summary>
        private void MakeShuntObjectMovable(string acadHandle)
        {
            AcadHandlesList movingHandles = MagiComUtils.GetMagiComUtilsInstance().GetPackagePartList(acadHandle);
            movingHandles.Add(acadHandle);
            Point3D pivotLocation = magiComUtils.GetPartAttribute<Point3D>(acadHandle, "/part/position/wcs");
            // The pivot keeps the part's X and Y but takes a fixed Z.
            pivotLocation.Z = -1000;
            if (AcadPluginReturnValue.OK != JigglerUtils.Jigg(movingHandles, pivotLocation))
            {
                magiComUtils.ErasePart(movingHandles);
            }
        }

        /// <summary>
        /// Both pipe-reading methods select through here. returnValue reports whether the pick was
        /// OK, cancelled or something else.
        /// </summary>
        private AcadHandlesList PipeSelection(ref SelectObjectsRetVal returnValue, string prompt)
        {
            return ACADUtils.SelectObjects(prompt, ref returnValue, true);
        }

        /// <summary>
        /// IDs are compared as strings against BelviLixProjectSystem.ID. The result is the list
        /// position as text, or empty when the ID is not found.
        /// </summary>
        private string FindSystemIndex(ref List<BelviLixProjectSystem> heatSystems, int systemID)
        {
            // FindIndex gives -1 when nothing matches. With duplicate IDs, the first matching
            // system wins.
            int index = heatSystems.FindIndex(m => m.ID == systemID.ToString());
            return index >= 0 ? index.ToString() : string.Empty;
        }

        /// <summary>
        /// Overwrites the Xrecord under XRecAppName and the fixed key with the full serialized
        /// Shunt. ShuntSelection reads the same name and key pair back.
        /// </summary>
        private void SetShuntXMLDataToXRec(string acadHandle, Shunt shunt)
        {
            string data = XmlSerializeUtils.SerializeObject<Shunt>(shunt);
            XDataUtils.SetXrecord(acadHandle, XRecAppName, XrecAppKey, data);
        }

        /// <summary>
        /// Shared by SetShuntXMLDataToXRec and ShuntSelection. Changing it would keep
        /// ShuntSelection from finding XML already stored in drawings.
        /// </summary>
        private const string XrecAppKey = "shuntAsXML";
        private MagiComUtils magiComUtils;

        /// <summary>
        /// Per-prompt state. Prompt is set at creation, while SystemID, Pressure and Temperature
        /// are filled in as a pick is validated and stay 0 when nothing is read.
        /// </summary>
        public class PipeSelectionData
        {
            public PipeSelectionData(string prompt_)
            {
                Prompt = prompt_;
            }
            public string Prompt { get; set; }
            public int SystemID { get; set; }
            public double Pressure { get; set; }
            public double Temperature { get; set; }
        }

        /// <summary>
        /// Replaced on each CreateTempDatabase call and used by DeleteTempDatabase, so a delete
        /// must follow the matching create.
        /// </summary>
        private QPDManager qpdManager;

        /// <summary>
        /// Opens a temp database for the shunt, writes its records and closes it. If writing fails,
        /// the database is closed and deleted before the exception is rethrown.
        /// </summary>
        private void CreateTempDatabase(Shunt customerShunt)
        {
            qpdManager = new QPDManager();
            qpdManager.OpenTempDb(ref customerShunt);
            try
            {
                qpdManager.CreateShuntRecords(customerShunt);
            }
            catch
            {
                qpdManager.CloseDB();
                DeleteTempDatabase(customerShunt);
                // throw; rethrows the original exception with its stack trace, so
                // AddShuntToBelviLixProject's caller sees the real cause.
                throw;
            }
            qpdManager.CloseDB();
        }

        private void DeleteTempDatabase(Shunt shunt_)
        {
            qpdManager.DeleteDB(shunt_.QpdFileName);
        }

        /// <summary>
        /// Throws the balancing message when pressure or temperature is at or below zero, and also
        /// when a given flow is. For example, pressure 3000, temperature 40 and flow 0 throws,
        /// while a null flow is not checked.
        /// </summary>
        private void CheckSecCircuitBalancing(double pressure_, double temperature_, double? flow_)
        {
            if (flow_ == null)
            {
                if (pressure_ <= 0 || temperature_ <= 0)
                {
                    throw new Exception("Secondary circuit is not balanced.\r\nBalance circuit before inserting a new shunt unit.");
                }
            }
            else
            {
                if (pressure_ <= 0 || temperature_ <= 0 || flow_ <= 0)
                {
                    throw new Exception("Secondary circuit is not balanced.\r\nBalance circuit before inserting a new shunt unit.");
                }
            }
        }

        /// <summary>
        /// The temp database is deleted whether or not AddDeviceToBelviLixProject succeeds.
        /// </summary>
        private void AddShuntToBelviLixProject(Shunt shunt_)
        {
            //Create BelviLix temp database
            CreateTempDatabase(shunt_);
            try
            {
                // The product ID is cut to 30 characters and used for both of the last two
                // arguments.
                string partProductID = shunt_.LengthLimitedProductID(30);
                string partUserCode = partProductID;

                // Any nonzero result counts as failure and throws.
                if (0 != magiComUtils.AddDeviceToBelviLixProject(shunt_.QpdFileName, "hShuntStationType", shunt_.UserCode, partUserCode, partProductID))
                {
                    throw new Exception();
                }
            }
            finally
            {
                //Delete BelviLix temp database
                DeleteTempDatabase(shunt_);
            }
        }

        /// <summary>
        /// Chooses the creation call by control valve type and returns the new part's handle. Types
        /// 1 and 2 throw when the version is below 20174000, which InsertShunt and ReplaceShuntUnit
        /// turn into their error messages.
        /// </summary>
        private string CreateShunt(Shunt shunt_, int belviLixVersion, Point3D position_, Vector3D direction_, Vector3D normal_)
        {
            // Invariant culture keeps a decimal point in every numeric argument, so 0.25 stays
            // "0.25" even on a locale that uses a decimal comma.
            CultureInfo cultureInfo = CultureInfo.InvariantCulture;
            switch (shunt_.CValve.Type)
            {
                case 1:
                    if (belviLixVersion < 20174000)
                    {
                        throw new Exception();
                    }
                    return magiComUtils.CreateAdjustableControlValveShunt(shunt_.UserCode, shunt_.LengthLimitedProductID(30),
                        shunt_.LengthLimitedProductID(30), shunt_.PrimCircuit.SystemID.ToString(),
                        shunt_.SecCircuit.SystemID.ToString(), GetShuntPPDialogAttributeList(), shunt_.PrimCircuit.Flow_ls.ToString(cultureInfo),
                        shunt_.PrimCircuit.DrivingPressure_Pa.ToString(cultureInfo), shunt_.CValve.KVSMax.ToString(cultureInfo), shunt_.CValve.KVSMin.ToString(cultureInfo),
                        "1", shunt_.DeltaT().ToString(cultureInfo), 5.0.ToString(cultureInfo), 5.0.ToString(cultureInfo),
                        position_, direction_, normal_);
                case 2:
                    if (belviLixVersion < 20174000)
                    {
                        throw new Exception();
                    }

                    return magiComUtils.CreatePressureIndependentControlValveShunt(shunt_.UserCode, shunt_.LengthLimitedProductID(30),
                        shunt_.LengthLimitedProductID(30), shunt_.PrimCircuit.SystemID.ToString(),
                        shunt_.SecCircuit.SystemID.ToString(), GetShuntPPDialogAttributeList(), shunt_.PrimCircuit.Flow_ls.ToString(cultureInfo),
                        shunt_.PrimCircuit.DrivingPressure_Pa.ToString(cultureInfo), shunt_.CValve.DPMin_Pa.ToString(cultureInfo), shunt_.CValve.DPMax_Pa.ToString(cultureInfo),
                        "1", shunt_.DeltaT().ToString(cultureInfo), 5.0.ToString(cultureInfo), 5.0.ToString(cultureInfo),
                        position_, direction_, normal_);
                // Any type other than 1 or 2, including 0, creates a control and balancing valve
                // shunt from the balancing valve KV range and the control valve KV.
                default:
                    string psConfigVersion = "1";
                    return magiComUtils.CreateControlAndBalancingValveShunt(shunt_.UserCode, shunt_.LengthLimitedProductID(30), shunt_.LengthLimitedProductID(30),
                        shunt_.PrimCircuit.SystemID.ToString(), shunt_.SecCircuit.SystemID.ToString(), GetShuntPPDialogAttributeList(),
                        shunt_.PrimCircuit.Flow_ls.ToString(cultureInfo), shunt_.PrimCircuit.DrivingPressure_Pa.ToString(cultureInfo),
                        shunt_.BValve.KVMin.ToString(cultureInfo), shunt_.BValve.KVMax.ToString(cultureInfo), shunt_.CValve.KV.ToString(cultureInfo),
                        psConfigVersion, shunt_.DeltaT().ToString(cultureInfo), 5.0.ToString(cultureInfo), 5.0.ToString(cultureInfo),
                        position_, direction_, normal_);
            }
        }
        #endregion
    }
    #endregion
}
