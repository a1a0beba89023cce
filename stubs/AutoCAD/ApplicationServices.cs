// Stand-in for AutoCAD (Autodesk.AutoCAD.ApplicationServices): one active document, the version, and
// the partial menus loaded. The command line is standard output, and what is sent to it is kept.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static Version Version { get; } = new Version(24, 1);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        /// <summary>
        /// The partial menu files loaded, in loading order.
        /// </summary>
        public static List<string> PartialMenus { get; } = new List<string>();

        public static DocumentCollection DocumentManager
        {
            get { return Core.Application.DocumentManager; }
        }

        public static Version Version
        {
            get { return Core.Application.Version; }
        }

        public static void LoadPartialMenu(string menuFile)
        {
            PartialMenus.Add(menuFile);
        }

        public static void UnloadPartialMenu(string menuFile)
        {
            PartialMenus.Remove(menuFile);
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; } = new Document();
    }

    public class Document
    {
        public Document()
        {
            Editor = new Editor(this);
        }

        public Database Database { get; } = new Database();

        public Editor Editor { get; }

        /// <summary>
        /// Everything sent to the command line, one entry per call.
        /// </summary>
        public List<string> CommandLine { get; } = new List<string>();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Execute(command);
        }

        internal void Execute(string command)
        {
            CommandLine.Add(command);
            Console.Write(command);
        }
    }
}
