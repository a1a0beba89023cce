/*
 * Wraps the running BelviLix add-on, reached through MagiApplication.Running, behind one shared
 * instance. Callers read and write string attributes by handle and path, and reads are converted
 * to typed values under the invariant culture. Indexed paths such as system[n] or handle[n] are
 * walked from 0 upward until the first missing value, which is how GetSystems and
 * GetPackagePartList build their lists. The three public shunt creators differ only in a valve
 * type code and their valve-specific keys. Each funnels into CreateShunt, which adds the shared
 * attributes and hands everything to the add-on in one call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media.Media3D;
using MagiCom;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    /// <summary>
    /// Talks to the running BelviLix add-on. Attribute paths name a part's attributes
    /// ("/Part/Width") or the project's ("/project/heating/system[0]/temp/supply"); an empty handle
    /// means the project.
    /// </summary>
    public class MagiComUtils
    {
        /// <summary>
        /// Created lazily by GetMagiComUtilsInstance; the class keeps no other state, so every
        /// caller shares the same instance.
        /// </summary>
        private static MagiComUtils instance;

        private MagiComUtils()
        {
        }

        /// <summary>
        /// Read anew on each access rather than cached, so the null-conditional calls below follow
        /// the add-on's current state.
        /// </summary>
        private static MagiApplication BelviLix
        {
            get { return MagiApplication.Running; }
        }

        public static MagiComUtils GetMagiComUtilsInstance()
        {
            if (instance == null)
            {
                instance = new MagiComUtils();
            }

            return instance;
        }

        public bool IsBelviLixLoaded(int minVersion)
        {
            // The null check runs first, so no version query is made without the add-on;
            // GetVersion throws when the version attribute is missing, so this can throw instead
            // of returning false.
            return BelviLix != null && GetVersion() >= minVersion;
        }

        /// <summary>
        /// The add-on's version, packed as yyyyMMxx, e.g. 20151100.
        /// </summary>
        public int GetVersion()
        {
            // A null handle addresses the project rather than a part.
            return GetPartAttribute<int>(null, "/project/version");
        }

        /// <summary>
        /// Throws an exception with an empty message when the attribute is missing.
        /// </summary>
        public T GetPartAttribute<T>(string handle, string attributePath)
        {
            // When BelviLix is null the ?. yields null, so this throws just as it does for a
            // missing attribute.
            string value = BelviLix?.GetAttribute(handle, attributePath);
            if (value == null)
            {
                throw new Exception(string.Empty);
            }

            return ConvertAttribute<T>(value);
        }

        public T GetPartAttribute<T>(string handle, string attributePath, T defaultValue)
        {
            string value = BelviLix?.GetAttribute(handle, attributePath);
            // A missing attribute, or a null BelviLix, gives defaultValue; a present value that
            // fails conversion still throws from the converter.
            return value == null ? defaultValue : ConvertAttribute<T>(value);
        }

        /// <summary>
        /// Throws an exception with an empty message when the part is unknown.
        /// </summary>
        public void SetPartAttribute(string handle, string attributePath, object value)
        {
            // The value is turned into text with the invariant culture, so 1.5 is sent as "1.5"
            // whatever the user's locale, which matches how ConvertAttribute reads it back.
            if (!BelviLix.SetAttribute(handle, attributePath, Convert.ToString(value, CultureInfo.InvariantCulture)))
            {
                throw new Exception(string.Empty);
            }
        }

        public bool IsPartOfType(string handle, string typeDefine)
        {
            // A missing type reads as empty text, so it matches only an empty typeDefine.
            return GetPartAttribute<string>(handle, "/part/type/define", string.Empty) == typeDefine;
        }

        /// <summary>
        /// Rectangular parts have no diameter.
        /// </summary>
        public bool IsPartRectangular(string handle)
        {
            // A missing diameter also reads as 0, so a part without the attribute counts as
            // rectangular.
            return GetPartAttribute<int>(handle, "/Part/Diameter", 0) == 0;
        }

        /// <summary>
        /// The project's systems of a type, e.g. "Heating", in project order.
        /// </summary>
        public List<BelviLixProjectSystem> GetSystems(string systemType)
        {
            List<BelviLixProjectSystem> systems = new List<BelviLixProjectSystem>();
            while (true)
            {
                // The index is the count collected so far: for "Heating" the first pass reads
                // "/project/Heating/system[0]/id", the next reads system[1], and so on.
                string systemPath = "/project/" + systemType + "/system[" + systems.Count + "]/";
                string id = GetPartAttribute<string>(null, systemPath + "id", null);
                // The first missing id ends the walk, so entries after a gap are never read; when
                // BelviLix is null the list comes back empty.
                if (id == null)
                {
                    return systems;
                }

                // A system without a name gets an empty one.
                systems.Add(new BelviLixProjectSystem { ID = id, Name = GetPartAttribute<string>(null, systemPath + "name", string.Empty) });
            }
        }

        /// <summary>
        /// Registers the product family of a product database file with the project; 0 when done.
        /// </summary>
        public int AddDeviceToBelviLixProject(string qpdFileName, string className, string userCode, string familyId, string variantId)
        {
            return BelviLix.AddProductDatabase(qpdFileName, className, userCode, familyId, variantId);
        }

        /// <summary>
        /// The variant's position in the size list of a registered family.
        /// </summary>
        public uint FindVariantSizeIndexFromFamily(string className, string familyId, string variantId)
        {
            // A negative result means not found, and the check runs before the uint cast, which
            // would otherwise turn -1 into a huge index.
            int index = BelviLix.FindVariantSizeIndex(className, familyId, variantId);
            if (index < 0)
            {
                throw new Exception("Variant not found.");
            }

            return (uint)index;
        }

        public void ErasePart(string handle)
        {
            BelviLix.ErasePart(handle);
        }

        public void ErasePart(AcadHandlesList handles)
        {
            // Parts are erased one at a time; if one call throws, the parts before it stay erased.
            foreach (string handle in handles)
            {
                ErasePart(handle);
            }
        }

        /// <summary>
        /// The parts that belong to a unit, such as a shunt's connections.
        /// </summary>
        public AcadHandlesList GetPackagePartList(string handle)
        {
            AcadHandlesList handles = new AcadHandlesList();
            string partHandle;
            // Reads handle[0], handle[1] and so on, stopping at the first missing one; the list's
            // count doubles as the next index.
            while ((partHandle = GetPartAttribute<string>(handle, "/part/package/handle[" + handles.Count + "]", null)) != null)
            {
                handles.Add(partHandle);
            }

            return handles;
        }

        public string CreateAdjustableControlValveShunt(string userCode, string familyId, string variantId, string primarySystemId, string secondarySystemId,
            string behaviourCodes, string flow_ls, string drivingPressure_Pa, string kvsMax, string kvsMin, string configurationVersion, string deltaT,
            string primaryConnectionLength, string secondaryConnectionLength, Point3D position, Vector3D direction, Vector3D normal)
        {
            // Valve type code 1, plus two controlvalve kv entries.
            return CreateShunt(userCode, familyId, variantId, primarySystemId, secondarySystemId, behaviourCodes, flow_ls, drivingPressure_Pa, 1, configurationVersion,
                deltaT, primaryConnectionLength, secondaryConnectionLength, position, direction, normal,
                new Dictionary<string, string> { { "/part/shunt/controlvalve/kv/dpmin", kvsMax }, { "/part/shunt/controlvalve/kv/dpmax", kvsMin } });
        }

        public string CreatePressureIndependentControlValveShunt(string userCode, string familyId, string variantId, string primarySystemId, string secondarySystemId,
            string behaviourCodes, string flow_ls, string drivingPressure_Pa, string dpMin_Pa, string dpMax_Pa, string configurationVersion, string deltaT,
            string primaryConnectionLength, string secondaryConnectionLength, Point3D position, Vector3D direction, Vector3D normal)
        {
            // Valve type code 2, plus the control valve's minimum and maximum differential
            // pressure in Pa.
            return CreateShunt(userCode, familyId, variantId, primarySystemId, secondarySystemId, behaviourCodes, flow_ls, drivingPressure_Pa, 2, configurationVersion,
                deltaT, primaryConnectionLength, secondaryConnectionLength, position, direction, normal,
                new Dictionary<string, string> { { "/part/shunt/controlvalve/dpmin/pa", dpMin_Pa }, { "/part/shunt/controlvalve/dpmax/pa", dpMax_Pa } });
        }

        public string CreateControlAndBalancingValveShunt(string userCode, string familyId, string variantId, string primarySystemId, string secondarySystemId,
            string behaviourCodes, string flow_ls, string drivingPressure_Pa, string balancingKvMin, string balancingKvMax, string controlKv, string configurationVersion,
            string deltaT, string primaryConnectionLength, string secondaryConnectionLength, Point3D position, Vector3D direction, Vector3D normal)
        {
            // Valve type code 0, plus three valve-specific kv entries.
            return CreateShunt(userCode, familyId, variantId, primarySystemId, secondarySystemId, behaviourCodes, flow_ls, drivingPressure_Pa, 0, configurationVersion,
                deltaT, primaryConnectionLength, secondaryConnectionLength, position, direction, normal,
                new Dictionary<string, string>
                {
                    { "/part/shunt/balancingvalve/kv/dpmin", balancingKvMin },
                    { "/part/shunt/balancingvalve/kv/dpmax", balancingKvMax },
                    { "/part/shunt/controlvalve/kv", controlKv }
                });
        }

        /// <summary>
        /// The caller's dictionary is extended in place, and Dictionary.Add throws on a repeated
        /// key, so the valve-specific keys must differ from the shared ones added here.
        /// </summary>
        private string CreateShunt(string userCode, string familyId, string variantId, string primarySystemId, string secondarySystemId, string behaviourCodes,
            string flow_ls, string drivingPressure_Pa, int valveType, string configurationVersion, string deltaT, string primaryConnectionLength,
            string secondaryConnectionLength, Point3D position, Vector3D direction, Vector3D normal, Dictionary<string, string> attributes)
        {
            attributes.Add("/part/usercode", userCode);
            attributes.Add("/part/variant/id", variantId);
            attributes.Add("/part/dialog/behaviour", behaviourCodes);
            attributes.Add("/part/shunt/qv_sizing/ls", flow_ls);
            attributes.Add("/part/shunt/drivingpressure/min/pa", drivingPressure_Pa);
            // The type code becomes invariant text, so 2 becomes "2".
            attributes.Add("/part/shunt/controlvalve/type", valveType.ToString(CultureInfo.InvariantCulture));
            attributes.Add("/part/shunt/configuration/version", configurationVersion);
            attributes.Add("/part/shunt/deltat/c", deltaT);
            attributes.Add("/part/shunt/primary/length", primaryConnectionLength);
            attributes.Add("/part/shunt/secondary/length", secondaryConnectionLength);
            // The point and the vectors become comma-separated invariant text, so a position of
            // (1.5, 2, 0) is written "1.5,2,0".
            attributes.Add("/part/position/wcs", position.ToString(CultureInfo.InvariantCulture));
            attributes.Add("/part/direction/wcs", direction.ToString(CultureInfo.InvariantCulture));
            attributes.Add("/part/normal/wcs", normal.ToString(CultureInfo.InvariantCulture));
            // familyId and the two system ids go as arguments rather than attributes, and the
            // add-on's return value is passed back unchanged.
            return BelviLix.CreateShunt(familyId, primarySystemId, secondarySystemId, attributes);
        }

        private static T ConvertAttribute<T>(string value)
        {
            // Uses the type's TypeDescriptor converter with the invariant culture, so "20151100"
            // becomes the int 20151100; text the converter can't parse throws.
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }
}
