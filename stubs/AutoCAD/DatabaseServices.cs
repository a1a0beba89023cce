// Stand-in for AutoCAD (Autodesk.AutoCAD.DatabaseServices): a drawing of entities found by handle,
// each with a position and an extension dictionary of xrecords. Transactions change objects at once.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public enum DxfCode
    {
        Text = 1
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString()
        {
            return Value.ToString("X");
        }
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        public static ObjectId Null
        {
            get { return new ObjectId(null); }
        }

        internal DBObject Target { get; }

        public bool IsNull
        {
            get { return Target == null; }
        }

        public Handle Handle
        {
            get { return Target.Handle; }
        }
    }

    public class Database
    {
        private readonly Dictionary<long, Entity> entities = new Dictionary<long, Entity>();

        public TransactionManager TransactionManager { get; } = new TransactionManager();

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            Entity entity;
            return new ObjectId(entities.TryGetValue(objHandle.Value, out entity) ? entity : null);
        }

        /// <summary>
        /// Adds an entity under its handle; the host program's parts come in this way.
        /// </summary>
        public void AddEntity(Entity entity)
        {
            entity.Database = this;
            entities[entity.Handle.Value] = entity;
        }

        internal void Remove(Entity entity)
        {
            entities.Remove(entity.Handle.Value);
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public class Transaction : IDisposable
    {
        /// <summary>
        /// The open mode is ignored and the live object is returned. AutoCAD refuses changes to an
        /// object opened only for read.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull)
            {
                throw new ArgumentException("Null object id.");
            }

            return id.Target;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
        }

        /// <summary>
        /// Doing nothing here keeps every change even without Commit. In AutoCAD, disposing a
        /// transaction that was not committed aborts it and undoes its changes.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DBObject
    {
        public Handle Handle { get; protected set; }

        public ObjectId ExtensionDictionary { get; private set; }

        public void CreateExtensionDictionary()
        {
            ExtensionDictionary = new ObjectId(new DBDictionary());
        }
    }

    public class Entity : DBObject
    {
        public Entity(Handle handle, Point3d position)
        {
            Handle = handle;
            Position = position;
        }

        internal Database Database { get; set; }

        public Point3d Position { get; private set; }

        public void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
        }

        /// <summary>
        /// Erasing removes the handle from the drawing, so the handle is no longer found. AutoCAD
        /// keeps erased objects and flags them as erased.
        /// </summary>
        public void Erase()
        {
            Database?.Remove(this);
        }
    }

    public class DBDictionary : DBObject
    {
        private readonly Dictionary<string, DBObject> entries = new Dictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName)
        {
            return entries.ContainsKey(entryName);
        }

        public ObjectId GetAt(string entryName)
        {
            return new ObjectId(entries[entryName]);
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            entries[searchKey] = newValue;
            return new ObjectId(newValue);
        }
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public class ResultBuffer
    {
        private readonly TypedValue[] values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = values;
        }

        public TypedValue[] AsArray()
        {
            return (TypedValue[])values.Clone();
        }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }

        public object Value { get; }
    }
}
