// Stand-in for AutoCAD, part Autodesk.AutoCAD.ApplicationServices (+ .Core): the application, its one
// open drawing (Document with Editor and Database) and the events the plug-in subscribes to. The console
// host in Host.cs owns the drawing and the command loop; these types are its public face.
using System;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Host.Documents;

        /// <summary>Raised when a system variable changes; the host has no system variables, so never.</summary>
#pragma warning disable 67
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
#pragma warning restore 67

        /// <summary>Raised between commands, at each Command: prompt. A handler may remove itself.</summary>
        public static event EventHandler Idle;

        internal static void RaiseIdle() { Idle?.Invoke(null, EventArgs.Empty); }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        /// <summary>No COM application object here: callers that reflect on it get null.</summary>
        public static object AcadApplication => null;
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs { }

    public class DocumentCollection
    {
        internal DocumentCollection() { }

        /// <summary>The open drawing, or null before the host opens one.</summary>
        public Document MdiActiveDocument { get; private set; }

        public event DocumentCollectionEventHandler DocumentActivated;

        internal void Activate(Document document)
        {
            MdiActiveDocument = document;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs());
        }
    }

    public class Document
    {
        internal Document(Database database) { Database = database; Editor = new Editor(this); }
        public Editor Editor { get; }
        public Database Database { get; }

        /// <summary>
        /// Queues the text as command-line input, read before the script or standard input. As in the
        /// real host a space (or a newline) acts as Enter, so "TKDTUYEN " is one command.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Host.Queue(command);
        }
    }
}
