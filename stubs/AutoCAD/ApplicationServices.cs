// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices: one active document whose editor
// is the stand-in's command line. Only what the RalvaNo plug-in calls, plus the constructor the
// command line uses.
using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentManager DocumentManager { get; } = new DocumentManager();
    }

    public sealed class DocumentManager
    {
        /// <summary>Null until the command line opens a drawing.</summary>
        public Document? MdiActiveDocument { get; set; }
    }

    public sealed class Document
    {
        /// <summary>A new drawing whose editor reads input and writes to output.</summary>
        public Document(TextReader input, TextWriter output)
        {
            Editor = new Editor(input, output);
            Database = new Database(true, false);
        }

        public Editor Editor { get; }
        public Database Database { get; }

        public DocumentLock LockDocument() => new DocumentLock();
    }

    /// <summary>Held while the plug-in changes the drawing from outside a command.</summary>
    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
