// Stand-in for AutoCAD (Autodesk.AutoCAD.EditorInput): prompts read one line from standard input;
// an empty line or the end of input cancels.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
        Error
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }

        public bool SingleOnly { get; set; }
    }

    public class PromptPointOptions
    {
        public PromptPointOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public Point3d BasePoint { get; set; }

        public bool UseBasePoint { get; set; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public ObjectId[] GetObjectIds()
        {
            return ids;
        }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        public SelectionSet Value { get; }
    }

    public class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        public Point3d Value { get; }
    }

    public class Editor
    {
        private readonly Document document;

        internal Editor(Document document)
        {
            this.document = document;
        }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message)
        {
            Console.Write(message);
        }

        public void Command(params object[] parameter)
        {
            // The command is only written to the command line. AutoCAD's Editor.Command runs the
            // command before returning.
            document.Execute(string.Join(" ", parameter) + "\n");
        }

        /// <summary>
        /// Reads the handles of the selected objects, separated by spaces; an unknown handle is an
        /// error.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            // SingleOnly is ignored, so any number of handles is accepted. AutoCAD ends the
            // selection after one pick when SingleOnly is set.
            string[] handles = Prompt(options.MessageForAdding);
            if (handles == null)
            {
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            }

            ObjectId[] ids = handles.Select(handle => document.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0)).ToArray();
            return ids.Any(id => id.IsNull)
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>
        /// Reads a point as "x,y,z".
        /// </summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            string[] answer = Prompt(options.Message);
            if (answer == null)
            {
                return new PromptPointResult(PromptStatus.Cancel, options.BasePoint);
            }

            double[] xyz = answer[0].Split(',').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            return new PromptPointResult(PromptStatus.OK, new Point3d(xyz[0], xyz[1], xyz[2]));
        }

        private static string[] Prompt(string message)
        {
            Console.Write("\n" + message + ": ");
            string line = Console.In.ReadLine();
            Console.WriteLine(line);
            return string.IsNullOrWhiteSpace(line) ? null : line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
