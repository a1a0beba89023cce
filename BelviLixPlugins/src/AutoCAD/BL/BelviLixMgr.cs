/*
 * Reads duct data from parts the user picks in the drawing and writes it onto plugin devices and
 * AHU connections. GetDataFromDuctOrBend repeats a selection prompt and hands each selection to
 * the duct/bend overload of GetDataFromACADObjects. That overload fills ref locals shared across
 * passes until a straight duct or elbow is found, and the results are then stored as device
 * properties. A second overload gathers airflow, pressure drop and system IDs for the supply,
 * outdoor, extract and exhaust sides from untyped fittings. Part attributes are read by path
 * through the MagiComUtils singleton, which GetBelviLixSystems also uses to list systems.
 */
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.Models.Device;
using MagiDefines;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelviLix.Plugins.AutoCAD.BL
{
    public class BelviLixMgr
    {
        /// <summary>
        /// Returns true whether the user picked a duct or cancelled. If the user cancels before any
        /// match, the device receives the defaults set below.
        /// </summary>
        public static bool GetDataFromDuctOrBend(string prompt, PluginDevice device, CustomerData customerData, bool separateInletAndOutlet)
        {
            // These defaults are a circular shape, zero sizes, zero flow and empty sound; they
            // reach the device unchanged when nothing matching is picked.
            bool straightOrBendFound = false;
            DeviceShape shape = DeviceShape.Circular;
            double width = 0;
            double height = 0;
            double diameter = 0;
            double airFlow_ls = 0;
            string sounds_dB = string.Empty;

            // Each pass prompts once. An empty or unmatched selection leaves the flag false, so
            // the prompt repeats until a straight duct or elbow is picked or the user cancels.
            while (!straightOrBendFound)
            {
                SelectObjectsRetVal retcode = SelectObjectsRetVal.OK;
                // The prompt shown is the customer's application name, a space, then the caller's
                // text; retcode is set by the call.
                AcadHandlesList handles_list = ACADUtils.SelectObjects(customerData.ApplicationName + " " + prompt, ref retcode, true);
                if (retcode == SelectObjectsRetVal.Cancelled || (retcode == SelectObjectsRetVal.Error && straightOrBendFound))
                    break;

                if (retcode == SelectObjectsRetVal.OK && handles_list.Count >= 0)
                {
                    // Values go by ref, so a later pass overwrites what an earlier pass stored.
                    GetDataFromACADObjects(ref straightOrBendFound, ref shape, ref width, ref height, ref diameter,
                        ref airFlow_ls, ref sounds_dB, handles_list);
                }
            }

            // With a null device the selection still runs, but nothing is stored.
            if (device != null)
            {
                // Shape is stored as its integer enum value.
                device.Properties.SetPropertyValue("Shape_ID", (int)shape);
                device.Properties.SetPropertyValue("Width_mm", width);
                device.Properties.SetPropertyValue("Height_mm", height);
                device.Properties.SetPropertyValue("Diameter_mm", diameter);
                device.Properties.SetPropertyValue("AirFlow_ls", airFlow_ls);
                device.Properties.SetPropertyValue("Sounds_dB", sounds_dB);
            }

            return true;
        }

        /// <summary>
        /// Each side's flags and values are ref, so a caller can accumulate across several
        /// selections. A side already flagged as found, here or in an earlier call, is skipped.
        /// </summary>
        private static void GetDataFromACADObjects(ref bool supplyFound, ref bool outdoorFound, ref bool extractFound, ref bool exhaustFound,
            ref double supplyAirFlow_ls, ref double extractAirFlow_ls, ref double supplyPressureDrop_Pa, ref double outdoorPressureDrop_Pa, 
            ref double extractPressureDrop_Pa, ref double exhaustPressureDrop_Pa, ref string supplySystemID, ref string outdoorSystemID,
            ref string extractSystemID, ref string exhaustSystemID, AcadHandlesList selected_handles, bool separateInletAndOutlet)
        {
            MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();

            try
            {
                for (int i = 0; i < selected_handles.Count; ++i)
                {
                    string part_handle = selected_handles[i];

                    string part_class = magiComUtils.GetPartAttribute<string>(part_handle, "/Part/Class/Name");
                    // Only pathway connectors whose type is an untyped fitting are considered;
                    // other parts are skipped without error.
                    if (string.IsNullOrEmpty(part_class) || part_class != "MAGIPathwayConnector")
                        continue;

                    if (!magiComUtils.IsPartOfType(part_handle, "EWAPART_UNTYPEDFITTING"))
                        continue;

                    // Missing attributes fall back to 0 flow, 0 drop, an undefined type and an
                    // empty ID. An undefined type matches no case below, so that part changes
                    // nothing.
                    double airFlow_ls = magiComUtils.GetPartAttribute<double>(part_handle, "/Part/qv_SizingFlow/ls", 0);
                    double pressureDrop_Pa = magiComUtils.GetPartAttribute<double>(part_handle, "/Part/p_SizingFlow/Pa", 0);
                    EWA_SystemType sys_type = magiComUtils.GetPartAttribute<EWA_SystemType>(
                        part_handle, "/Part/System/Type/ID", EWA_SystemType.cPipeSystem_UNDEFINED);
                    string sys_id = magiComUtils.GetPartAttribute<string>(part_handle, "/Part/System/ID", string.Empty);

                    // Supply and outdoor share supplyAirFlow_ls, and extract and exhaust share
                    // extractAirFlow_ls; each keeps the larger flow seen. Each side is taken from
                    // its first matching fitting only.
                    switch (sys_type)
                    {
                        case EWA_SystemType.cPipeSystem_Supply:
                            if (!supplyFound)
                            {
                                supplySystemID = sys_id;
                                supplyAirFlow_ls = Math.Max(airFlow_ls, supplyAirFlow_ls);
                                // Drops are stored as magnitudes. When separate, each side keeps
                                // its own drop. When combined, outdoor adds into supply: supply
                                // -120 Pa then outdoor 80 Pa, starting from 0, gives 120 and then
                                // 200 in supplyPressureDrop_Pa.
                                if (separateInletAndOutlet)
                                    supplyPressureDrop_Pa = Math.Abs(pressureDrop_Pa);
                                else
                                    supplyPressureDrop_Pa = supplyPressureDrop_Pa + Math.Abs(pressureDrop_Pa);
                                supplyFound = true;
                            }
                            break;

                        case EWA_SystemType.cPipeSystem_Outdoor:
                            if (!outdoorFound)
                            {
                                outdoorSystemID = sys_id;
                                supplyAirFlow_ls = Math.Max(airFlow_ls, supplyAirFlow_ls);
                                if (separateInletAndOutlet)
                                    outdoorPressureDrop_Pa = Math.Abs(pressureDrop_Pa);
                                else
                                    supplyPressureDrop_Pa = supplyPressureDrop_Pa + Math.Abs(pressureDrop_Pa);
                                outdoorFound = true;
                            }
                            break;

                        case EWA_SystemType.cPipeSystem_Extract:
                            if (!extractFound)
                            {
                                extractSystemID = sys_id;
                                extractAirFlow_ls = Math.Max(airFlow_ls, extractAirFlow_ls);
                                // Extract and exhaust follow the same scheme, with exhaust adding
                                // into extractPressureDrop_Pa when combined.
                                if (separateInletAndOutlet)
                                    extractPressureDrop_Pa = Math.Abs(pressureDrop_Pa);
                                else
                                    extractPressureDrop_Pa = extractPressureDrop_Pa + Math.Abs(pressureDrop_Pa);
                                extractFound = true;
                            }
                            break;

                        case EWA_SystemType.cPipeSystem_Exhaust:
                            if (!exhaustFound)
                            {
                                exhaustSystemID = sys_id;
                                extractAirFlow_ls = Math.Max(airFlow_ls, extractAirFlow_ls);
                                if (separateInletAndOutlet)
                                    exhaustPressureDrop_Pa = Math.Abs(pressureDrop_Pa);
                                else
                                    extractPressureDrop_Pa = extractPressureDrop_Pa + Math.Abs(pressureDrop_Pa);
                                exhaustFound = true;
                            }
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while reading parts surfaces as this ApplicationException, and the
                // original exception is discarded.
                throw new ApplicationException("Airflow of the selected duct connection is zero or not calculated. Please calculate first the duct flow summation.");
            }
        }

        /// <summary>
        /// Every matching part overwrites the ref values, so the last duct or elbow in the
        /// selection decides the result.
        /// </summary>
        private static void GetDataFromACADObjects(ref bool straightOrBendFound, ref DeviceShape shape, ref double width, 
            ref double height, ref double diameter, ref double airFlow_ls, ref string sounds_dB, AcadHandlesList selected_handles)
        {
            MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();
            bool bendFound = false;
            bool straightFound = false;

            try
            {
                for (int i = 0; i < selected_handles.Count; ++i)
                {
                    string part_handle = selected_handles[i];

                    string part_class = magiComUtils.GetPartAttribute<string>(part_handle, "/Part/Class/Name");
                    if (!string.IsNullOrEmpty(part_class))
                    {
                        bool isRectangular = magiComUtils.IsPartRectangular(part_handle);

                        if (part_class == "MAGIPathwayConnector" && magiComUtils.IsPartOfType(part_handle, "EWAPART_ELBOW"))
                        {
                            bendFound = true;
                            // A round elbow leaves shape as it was, either the caller's Circular
                            // default or a value set earlier.
                            if (isRectangular)
                                shape = DeviceShape.RectangularBend;
                            // Elbow size comes from its first connection. It is read as integers,
                            // then stored in the double refs.
                            width = magiComUtils.GetPartAttribute<int>(part_handle, "/Part/Connection[0]/DuctSize/Width", 0);
                            height = magiComUtils.GetPartAttribute<int>(part_handle, "/Part/Connection[0]/DuctSize/Height", 0);
                        }
                        else if (part_class == "MAGIPathwaySegment" && magiComUtils.IsPartOfType(part_handle, "EWAPART_DUCT"))
                        {
                            straightFound = true;
                            if (isRectangular)
                                shape = DeviceShape.Rectangular;
                            else
                                shape = DeviceShape.Circular;
                            // Straight duct size is read from the part itself, not from a
                            // connection.
                            width = magiComUtils.GetPartAttribute<int>(part_handle, "/Part/Width", 0);
                            height = magiComUtils.GetPartAttribute<int>(part_handle, "/Part/Height", 0);
                        }
                        else
                            continue;

                        // Diameter is read for both kinds; a missing attribute gives 0.
                        diameter = magiComUtils.GetPartAttribute<int>(part_handle, "/Part/Diameter", 0);
                        // Once true, this stays true for the call, because neither local flag is
                        // ever reset.
                        straightOrBendFound = bendFound | straightFound;
                        // Failures reading flow or sound are swallowed, so a found part still
                        // counts; those two values then keep what they held before.
                        try
                        {
                            airFlow_ls = magiComUtils.GetPartAttribute<double>(part_handle, "/Part/qv_SizingFlow/ls", 0);
                            sounds_dB = magiComUtils.GetPartAttribute<string>(part_handle, "/Part/Sound/Incoming/dB", string.Empty);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Other failures, including the size reads, become this ApplicationException.
                throw new ApplicationException("Airflow of the selected duct or bend is zero or not calculated. Please calculate first the duct flow summation.");
            }
        }

        /// <summary>
        /// Returns an empty list when the loaded check fails. Otherwise it returns ductwork systems
        /// followed by heating systems.
        /// </summary>
        public static List<BelviLixProjectSystem> GetBelviLixSystems()
        {
            List<BelviLixProjectSystem> systems = new List<BelviLixProjectSystem>();

            MagiComUtils magiComUtils = MagiComUtils.GetMagiComUtilsInstance();
            if (magiComUtils.IsBelviLixLoaded(20130400))
            {
                // The ductwork result replaces the empty list, and heating systems are appended to
                // it.
                systems = magiComUtils.GetSystems("ductwork");
                systems.AddRange(magiComUtils.GetSystems("Heating"));
            }

            return systems;
        }

        /// <summary>
        /// Does nothing for a null or empty ID, a null AHU or a null connection list. If no
        /// connection has ID equal to systemID, it adds a duct connection using systemID as both ID
        /// and system ID, with zeroed position and directions. Otherwise it sets SystemID on every
        /// match.
        /// </summary>
        private static void SetSystemID(PluginAhu ahu, string systemID, string systemType)
        {
            if (!string.IsNullOrEmpty(systemID))
            {
                List<AhuConnection> ahuConns = null;
                if (ahu != null && ahu.Connections != null)
                {
                    ahuConns = ahu.Connections.FindAll(delegate (AhuConnection conn) { return conn.ID == systemID; });
                }

                if (ahuConns == null)
                    return;

                if (ahuConns.Count == 0)
                {
                    ahu.Connections.Add(new AhuConnection(systemID, systemType, systemID, 0, 0, new System.Windows.Media.Media3D.Point3D(), new System.Windows.Media.Media3D.Vector3D(),
                        new System.Windows.Media.Media3D.Vector3D(), "duct"));
                }
                else
                {
                    ahuConns.ForEach(delegate (AhuConnection conn) { conn.SystemID = systemID; });
                }
            }
        }
    }
}
