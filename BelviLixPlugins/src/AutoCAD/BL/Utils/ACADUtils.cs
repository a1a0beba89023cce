/*
 * Wraps the active document's editor for selection prompts and UCS-to-WCS conversion, and
 * translates between AutoCAD geometry types and the WPF Media3D types that the rest of the plug-in
 * uses. Selected objects come back as handle strings, which other helpers parse back into object
 * ids.
 */
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public static class ACADUtils
    {
        /// <summary>
        /// Asks the user to select objects and returns their handles.
        /// </summary>
        public static AcadHandlesList SelectObjects(string prompt, ref SelectObjectsRetVal returnValue, bool singleOnly)
        {
            AcadHandlesList handles = new AcadHandlesList();
            // SingleOnly makes the prompt finish after one pick.
            PromptSelectionResult result = Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = prompt, SingleOnly = singleOnly });
            switch (result.Status)
            {
                case PromptStatus.OK:
                    returnValue = SelectObjectsRetVal.OK;
                    foreach (var id in result.Value.GetObjectIds())
                    {
                        // Handle.ToString gives hexadecimal text, which JigglerUtils and
                        // XDataUtils parse back with base 16.
                        handles.Add(id.Handle.ToString());
                    }
                    break;
                case PromptStatus.Cancel:
                    returnValue = SelectObjectsRetVal.Cancelled;
                    break;
                default:
                    returnValue = SelectObjectsRetVal.Error;
                    break;
            }

            // On cancel or error the list is empty, and returnValue tells the two cases apart.
            return handles;
        }

        /// <summary>
        /// Transforms a point from the current UCS to WCS.
        /// </summary>
        public static Point3D TransformByUCS(Point3D point)
        {
            Point3d wcs = new Point3d(point.X, point.Y, point.Z).TransformBy(Editor.CurrentUserCoordinateSystem);
            return new Point3D(wcs.X, wcs.Y, wcs.Z);
        }

        /// <summary>
        /// Transforms a vector from the current UCS to WCS.
        /// </summary>
        public static Vector3D TransformByUCS(Vector3D vector)
        {
            // TransformBy on a vector ignores the UCS origin, so only the axes' rotation applies.
            Vector3d wcs = new Vector3d(vector.X, vector.Y, vector.Z).TransformBy(Editor.CurrentUserCoordinateSystem);
            return new Vector3D(wcs.X, wcs.Y, wcs.Z);
        }

        private static Editor Editor
        {
            // Looked up on each use, so it follows whichever drawing is active.
            get { return Application.DocumentManager.MdiActiveDocument.Editor; }
        }
    }
}
