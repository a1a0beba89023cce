/*
 * Moves a set of entities by the offset between a pivot point and a point the user picks, all
 * within one transaction.
 */
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public static class JigglerUtils
    {
        /// <summary>
        /// The user picks where the pivot goes; the entities move by the same displacement.
        /// </summary>
        public static AcadPluginReturnValue Jigg(AcadHandlesList handles, Point3D pivot)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            Point3d basePoint = new Point3d(pivot.X, pivot.Y, pivot.Z);
            // UseBasePoint draws a rubber-band line from the pivot while the user picks.
            PromptPointResult result = document.Editor.GetPoint(new PromptPointOptions("Pick the insertion point") { BasePoint = basePoint, UseBasePoint = true });
            if (result.Status != PromptStatus.OK)
            {
                // Nothing is moved on cancel or on any other non-OK status.
                return AcadPluginReturnValue.Cancelled;
            }

            // For example, pivot (0,0,0) and pick (10,5,0) move every entity by (10,5,0).
            Matrix3d displacement = Matrix3d.Displacement(basePoint.GetVectorTo(result.Value));
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (string handle in handles)
                {
                    // Handles are hex strings, as ACADUtils.SelectObjects produces them.
                    ObjectId id = document.Database.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0);
                    ((Entity)transaction.GetObject(id, OpenMode.ForWrite)).TransformBy(displacement);
                }
                // If any handle fails to resolve or isn't an entity, the exception skips Commit
                // and none of the moves are kept.
                transaction.Commit();
            }

            return AcadPluginReturnValue.OK;
        }
    }
}
