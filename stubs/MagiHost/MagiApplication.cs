// Stand-in for the BelviLix add-on that runs inside AutoCAD and answers the plug-in through COM.
// It holds one project loaded from an XML file: a <project> element with the version, the systems
// under <ductwork> and <heating>, and <part handle="..."> elements. Attribute paths name elements
// from the project ("/project/heating/system[1]/temp/supply") or from a part ("/Part/Width"), case
// insensitive, [n] counting from zero; an empty or null handle means the project. The parts are also
// entities of the AutoCAD stand-in's drawing, under the same handles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Qbase;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace MagiCom
{
    public class MagiApplication
    {
        private const string PositionPath = "/part/position/wcs";

        private readonly XElement project;
        private readonly Dictionary<string, string[]> families = new Dictionary<string, string[]>();
        private long lastHandle;

        private MagiApplication(XElement project)
        {
            this.project = project;
            Application.DocumentManager.MdiActiveDocument = new Document();
            foreach (XElement part in project.Elements("part"))
            {
                lastHandle = Math.Max(lastHandle, Convert.ToInt64((string)part.Attribute("handle"), 16));
                AddEntity(part);
            }
        }

        /// <summary>
        /// The add-on running in AutoCAD, or null when none is.
        /// </summary>
        public static MagiApplication Running { get; private set; }

        /// <summary>
        /// Loads the project into a new drawing and makes it the running add-on's.
        /// </summary>
        public static MagiApplication Load(string projectFile)
        {
            Running = new MagiApplication(XElement.Load(projectFile));
            return Running;
        }

        /// <summary>
        /// The text of the element the path names, or null when there is none.
        /// </summary>
        public string GetAttribute(string handle, string path)
        {
            return Find(handle, path, false)?.Value;
        }

        /// <summary>
        /// Sets the element the path names, creating it when missing; false for an unknown part.
        /// </summary>
        public bool SetAttribute(string handle, string path, string value)
        {
            XElement element = Find(handle, path, true);
            if (element == null)
            {
                return false;
            }

            element.Value = value;
            return true;
        }

        /// <summary>
        /// Registers a product family from a QPD database file: 0 when done, 1 for a file that cannot
        /// be read, 2 when the file has no such family.
        /// </summary>
        public int AddProductDatabase(string qpdFileName, string className, string userCode, string familyId, string variantId)
        {
            CQbaseFile.IDClass classId;
            CQbaseFile database = new CQbaseFile();
            string schema = Path.Combine(Path.GetDirectoryName(typeof(CQbaseFile).Assembly.Location), "MagiQPD.ddq");
            if (!Enum.TryParse(className, out classId) || !database.openDatabase(schema, qpdFileName, false))
            {
                return 1;
            }

            string[] sizeList = new string[0];
            bool found = database.fetchEqualRec((uint)classId, familyId);
            if (found)
            {
                database.getStrArray((short)CQbaseFile.IDArray.sizeList, ref sizeList);
                families[className + "/" + familyId] = sizeList;
            }
            database.closeDatabase();
            return found ? 0 : 2;
        }

        /// <summary>
        /// The variant's position in the size list of a registered family, or -1.
        /// </summary>
        public int FindVariantSizeIndex(string className, string familyId, string variantId)
        {
            string[] sizeList;
            return families.TryGetValue(className + "/" + familyId, out sizeList) ? Array.IndexOf(sizeList, variantId) : -1;
        }

        /// <summary>
        /// Creates a shunt unit of a registered family, with the given attributes, and its package:
        /// the primary connection, then the secondary one. Returns the unit's handle, or null.
        /// </summary>
        public string CreateShunt(string familyId, string primarySystemId, string secondarySystemId, IDictionary<string, string> attributes)
        {
            if (!families.ContainsKey("hShuntStationType/" + familyId))
            {
                return null;
            }

            string position;
            attributes.TryGetValue(PositionPath, out position);
            string[] package = { CreatePart("EWAPART_SHUNTCONNECTION", primarySystemId, position), CreatePart("EWAPART_SHUNTCONNECTION", secondarySystemId, position) };
            string handle = CreatePart("EWAPART_SHUNT", primarySystemId, position);
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                SetAttribute(handle, attribute.Key, attribute.Value);
            }
            for (int i = 0; i < package.Length; i++)
            {
                SetAttribute(handle, "/part/package/handle[" + i + "]", package[i]);
            }

            return handle;
        }

        public bool ErasePart(string handle)
        {
            XElement part = Part(handle);
            if (part == null)
            {
                return false;
            }

            part.Remove();
            Database database = Application.DocumentManager.MdiActiveDocument.Database;
            ObjectId id = database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            if (!id.IsNull)
            {
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).Erase();
                }
            }
            return true;
        }

        private string CreatePart(string define, string systemId, string position)
        {
            string handle = (++lastHandle).ToString("X");
            XElement part = new XElement("part", new XAttribute("handle", handle));
            project.Add(part);
            SetAttribute(handle, "/part/type/define", define);
            SetAttribute(handle, "/part/system/id", systemId);
            SetAttribute(handle, PositionPath, position ?? "0,0,0");
            AddEntity(part);
            return handle;
        }

        private void AddEntity(XElement part)
        {
            string handle = (string)part.Attribute("handle");
            double[] xyz = (GetAttribute(handle, PositionPath) ?? "0,0,0").Split(',').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            Application.DocumentManager.MdiActiveDocument.Database.AddEntity(new Entity(new Handle(Convert.ToInt64(handle, 16)), new Point3d(xyz[0], xyz[1], xyz[2])));
        }

        private XElement Part(string handle)
        {
            return project.Elements("part").FirstOrDefault(part => string.Equals((string)part.Attribute("handle"), handle, StringComparison.OrdinalIgnoreCase));
        }

        private XElement Find(string handle, string path, bool create)
        {
            string[] steps = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            bool fromProject = string.IsNullOrEmpty(handle) || steps[0].Equals("project", StringComparison.OrdinalIgnoreCase);
            XElement element = fromProject ? project : Part(handle);
            foreach (string step in steps.Skip(1))
            {
                if (element == null)
                {
                    return null;
                }

                element = Child(element, step, create);
            }

            return element;
        }

        private static XElement Child(XElement parent, string step, bool create)
        {
            string[] nameAndIndex = step.TrimEnd(']').Split('[');
            int index = nameAndIndex.Length > 1 ? int.Parse(nameAndIndex[1], CultureInfo.InvariantCulture) : 0;
            List<XElement> matches = parent.Elements().Where(child => child.Name.LocalName.Equals(nameAndIndex[0], StringComparison.OrdinalIgnoreCase)).ToList();
            while (create && matches.Count <= index)
            {
                matches.Add(new XElement(nameAndIndex[0].ToLowerInvariant()));
                parent.Add(matches[matches.Count - 1]);
            }

            return index < matches.Count ? matches[index] : null;
        }
    }
}
