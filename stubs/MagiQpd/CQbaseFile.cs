// Stand-in for the QPD product database library (Qbase): a small record database kept in one file
// per database. Records have a class id and an id; their fields are keyed by field id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Qbase
{
    public class CQbaseFile
    {
        public enum IDSingle : short
        {
            InstallationDefinition = 1,
            Manufacturer = 2,
            MarketArea = 3,
            CalculationMode = 4,
            ModelParams = 5,
            GeomModel = 6,
            GeomModel13 = 7,
            DeviceType = 8,
            CValvePosition = 9,
            ProductCodeAll = 10,
            ProductCodeFIN = 11,
            ProductCodeSWE = 12,
            ProductCodeNOR = 13,
            ProductCodeDNK = 14,
            ProductCodeGBR = 15,
            WebLinkAll = 20,
            WebLinkFIN = 21,
            WebLinkSWE = 22,
            WebLinkNOR = 23,
            WebLinkDNK = 24,
            WebLinkGBR = 25,
            DescriptionFIN = 30,
            DescriptionSWE = 31,
            DescriptionNOR = 32,
            DescriptionDNK = 33,
            DescriptionGBR = 34
        }

        public enum IDArray : short
        {
            sizeList = 40,
            PipeConnArr = 41
        }

        /// <summary>
        /// Record classes; the schema (ddq) file declares which of them a database accepts.
        /// </summary>
        public enum IDClass : uint
        {
            dSupplyType = 100,
            dExtractType = 101,
            dOutdoorType = 102,
            dExhaustType = 103,
            dOtherComponentType = 104,
            hShuntStationType = 200,
            xqmodel = 900
        }

        private List<CQbRecord> records;
        private HashSet<uint> classIds;
        private CQbRecord current;
        private string fileName;
        private bool changed;
        private bool readLocked;
        private readonly List<Func<CQbRecord, bool>> filters = new List<Func<CQbRecord, bool>>();

        /// <summary>
        /// The schema file must exist; with create false the database file must exist too, with
        /// create true a new empty database replaces it on close.
        /// </summary>
        public bool openDatabase(string ddqFileName, string qpdFileName, bool create)
        {
            if (!File.Exists(ddqFileName) || (!create && !File.Exists(qpdFileName)))
            {
                return false;
            }

            classIds = new HashSet<uint>(File.ReadAllLines(ddqFileName)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => uint.Parse(line.Trim().Split(' ')[0], CultureInfo.InvariantCulture)));
            if (create)
            {
                records = new List<CQbRecord>();
            }
            else
            {
                using (FileStream stream = File.OpenRead(qpdFileName))
                {
                    records = (List<CQbRecord>)new BinaryFormatter().Deserialize(stream);
                }
            }
            fileName = qpdFileName;
            changed = create;
            current = null;
            return true;
        }

        /// <summary>
        /// Writes the file when records were saved since it was opened.
        /// </summary>
        public bool closeDatabase()
        {
            if (records == null)
            {
                return false;
            }

            if (changed)
            {
                using (FileStream stream = File.Create(fileName))
                {
                    new BinaryFormatter().Serialize(stream, records);
                }
            }
            records = null;
            current = null;
            readLocked = false;
            return true;
        }

        public bool writeStreamBuffer(ref MemoryStream stream)
        {
            if (records == null || stream == null)
            {
                return false;
            }

            new BinaryFormatter().Serialize(stream, records);
            stream.Position = 0;
            return true;
        }

        public bool createRec(uint classId, string recId)
        {
            if (!Writable() || !classIds.Contains(classId) || Find(classId, recId) != null)
            {
                return false;
            }

            current = new CQbRecord { ClassId = classId, Id = recId };
            return true;
        }

        public bool saveRec()
        {
            if (!Writable() || current == null)
            {
                return false;
            }

            CQbRecord stored = Find(current.ClassId, current.Id);
            if (stored != null)
            {
                records.Remove(stored);
            }
            records.Add(current.Copy(true));
            changed = true;
            return true;
        }

        public bool fetchEqualRec(uint classId, string recId)
        {
            return Fetch(Find(classId, recId));
        }

        public void resetFilters()
        {
            filters.Clear();
        }

        /// <summary>
        /// Adds a condition on a field's text for fetchFirstMember: "=" equal, "!" not equal, an
        /// empty operator no condition. A field that a record lacks reads as empty text.
        /// </summary>
        public bool setFilter(short fieldId, string op, string value)
        {
            switch (op)
            {
                case "":
                    return true;
                case "=":
                    filters.Add(rec => FieldText(rec, fieldId) == value);
                    return true;
                case "!":
                    filters.Add(rec => FieldText(rec, fieldId) != value);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Fetches the first saved record of the class, in saving order, that passes every filter.
        /// </summary>
        public bool fetchFirstMember(uint classId)
        {
            return Fetch(records?.FirstOrDefault(rec => rec.ClassId == classId && filters.All(filter => filter(rec))));
        }

        public bool lockForRead()
        {
            if (records == null || readLocked)
            {
                return false;
            }

            readLocked = true;
            return true;
        }

        public bool endLock()
        {
            if (!readLocked)
            {
                return false;
            }

            readLocked = false;
            return true;
        }

        /// <summary>
        /// Copies the current record's fields, not its attachment.
        /// </summary>
        public bool copyRecTo(ref CQbRecord record)
        {
            if (current == null)
            {
                return false;
            }

            record = current.Copy(false);
            return true;
        }

        public bool copyRecFrom(CQbRecord record)
        {
            if (!Writable() || record == null || !classIds.Contains(record.ClassId))
            {
                return false;
            }

            current = record.Copy(false);
            return true;
        }

        public bool getObjId(ref string recId)
        {
            if (current == null)
            {
                return false;
            }

            recId = current.Id;
            return true;
        }

        public bool getClassId(ref uint classId)
        {
            if (current == null)
            {
                return false;
            }

            classId = current.ClassId;
            return true;
        }

        public bool setStr(short fieldId, string value)
        {
            return Set(fieldId, value ?? string.Empty);
        }

        public bool getStr(short fieldId, ref string value)
        {
            return Get(fieldId, ref value);
        }

        public bool setShort(short fieldId, short value)
        {
            return Set(fieldId, value);
        }

        public bool getShort(short fieldId, ref short value)
        {
            return Get(fieldId, ref value);
        }

        public bool setStrArray(short fieldId, string[] values)
        {
            return values != null && Set(fieldId, values.Clone());
        }

        public bool getStrArray(short fieldId, ref string[] values)
        {
            return Get(fieldId, ref values);
        }

        public bool setStructArray(short fieldId, Array values)
        {
            return values != null && Set(fieldId, values.Clone());
        }

        public bool setAttachment(MemoryStream stream)
        {
            if (!Writable() || current == null || stream == null)
            {
                return false;
            }

            current.Attachment = stream.ToArray();
            return true;
        }

        public bool getAttachment(ref MemoryStream stream)
        {
            if (current == null || current.Attachment == null)
            {
                return false;
            }

            stream = new MemoryStream(current.Attachment);
            return true;
        }

        private bool Writable()
        {
            return records != null && !readLocked;
        }

        private CQbRecord Find(uint classId, string recId)
        {
            return records?.FirstOrDefault(rec => rec.ClassId == classId && rec.Id == recId);
        }

        private bool Fetch(CQbRecord stored)
        {
            current = stored?.Copy(true);
            return current != null;
        }

        private bool Set(short fieldId, object value)
        {
            if (!Writable() || current == null)
            {
                return false;
            }

            current.Fields[fieldId] = value;
            return true;
        }

        private bool Get<T>(short fieldId, ref T value)
        {
            object stored;
            if (current == null || !current.Fields.TryGetValue(fieldId, out stored) || !(stored is T))
            {
                return false;
            }

            value = (T)stored;
            return true;
        }

        private static string FieldText(CQbRecord record, short fieldId)
        {
            object stored;
            return record.Fields.TryGetValue(fieldId, out stored) ? Convert.ToString(stored, CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}
