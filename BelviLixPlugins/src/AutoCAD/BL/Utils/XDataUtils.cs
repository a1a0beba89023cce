/*
 * Stores and reads one text value per entity, application name and key, in an xrecord in the
 * entity's extension dictionary. Both methods find the entity in the active drawing by its
 * hexadecimal handle and do their work in a single transaction.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    /// <summary>
    /// Keeps text in an xrecord of an entity's extension dictionary, under the application's name
    /// and a key.
    /// </summary>
    public static class XDataUtils
    {
        public static void SetXrecord(string handle, string appName, string key, string data)
        {
            Database database = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                DBObject entity = transaction.GetObject(GetObjectId(database, handle), OpenMode.ForWrite);
                // The entity is open for write, which CreateExtensionDictionary needs.
                if (entity.ExtensionDictionary.IsNull)
                {
                    entity.CreateExtensionDictionary();
                }

                DBDictionary dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
                // The record holds a single text value, which GetXrecord reads back as the first
                // item.
                Xrecord xrecord = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, data)) };
                // The entry name joins appName and key with an underscore, so "BL" and "Flow" give
                // "BL_Flow"; SetAt replaces any existing entry of that name.
                dictionary.SetAt(appName + "_" + key, xrecord);
                // Registers the new xrecord with the transaction so it is committed together with
                // the dictionary change.
                transaction.AddNewlyCreatedDBObject(xrecord, true);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns the text, or null when the entity has none under the name and key.
        /// </summary>
        public static string GetXrecord(string handle, string appName, string key)
        {
            Database database = Application.DocumentManager.MdiActiveDocument.Database;
            // Reads only, so the transaction is disposed without Commit.
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                DBObject entity = transaction.GetObject(GetObjectId(database, handle), OpenMode.ForRead);
                if (entity.ExtensionDictionary.IsNull)
                {
                    return null;
                }

                DBDictionary dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
                string entryName = appName + "_" + key;
                if (!dictionary.Contains(entryName))
                {
                    return null;
                }

                Xrecord xrecord = (Xrecord)transaction.GetObject(dictionary.GetAt(entryName), OpenMode.ForRead);
                // Expects the first stored value to be text, as SetXrecord writes it; other data
                // would fail the cast.
                return (string)xrecord.Data.AsArray()[0].Value;
            }
        }

        private static ObjectId GetObjectId(Database database, string handle)
        {
            // Convert.ToInt64 with base 16 throws on text that isn't hexadecimal.
            return database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
        }
    }
}
