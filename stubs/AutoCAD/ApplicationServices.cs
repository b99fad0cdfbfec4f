// Stand-in for AutoCAD's application services (not the real product): a document manager that adds, opens and
// saves documents as plain files, keeps the active document and its system variables (DBMOD), raises
// BeginDocumentClose and CommandEnded, and runs typed commands.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        private static readonly AcadApplication acadApplication = new AcadApplication();

        /// <summary>What the plug-in registered, for the host to show and click.</summary>
        public static readonly List<ContextMenuExtension> DefaultContextMenuExtensions = new List<ContextMenuExtension>();
        public static readonly List<KeyValuePair<RXClass, ContextMenuExtension>> ObjectContextMenuExtensions = new List<KeyValuePair<RXClass, ContextMenuExtension>>();

        public static object AcadApplication { get { return acadApplication; } }

        public static DocumentCollection DocumentManager { get { return Core.Application.DocumentManager; } }

        public static void AddDefaultContextMenuExtension(ContextMenuExtension extension)
        {
            DefaultContextMenuExtensions.Add(extension);
        }

        public static void AddObjectContextMenuExtension(RXClass rxClass, ContextMenuExtension extension)
        {
            ObjectContextMenuExtensions.Add(new KeyValuePair<RXClass, ContextMenuExtension>(rxClass, extension));
        }
    }

    public enum DocumentSaveFormat
    {
        Dwg = 0,
        Dxf = 1
    }

    public class DocumentCollection
    {
        internal readonly List<Document> Documents = new List<Document>();
        private Document _active;

        public DocumentSaveFormat DefaultFormatForSave { get; set; }

        public int Count { get { return Documents.Count; } }

        public Document MdiActiveDocument
        {
            get { return _active; }
            set { _active = value; }
        }

        /// <summary>A new unnamed document, from the template's content when that file exists; it becomes active.</summary>
        public Document Add(string templateFileName)
        {
            var doc = new Document(null, false);
            if (File.Exists(templateFileName)) doc.Database.Lines.AddRange(File.ReadAllLines(templateFileName));
            return Activate(doc);
        }

        /// <summary>Opens a drawing file; it becomes active.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            var doc = new Document(fileName, forReadOnly);
            doc.Database.Lines.AddRange(File.ReadAllLines(fileName));
            return Activate(doc);
        }

        private Document Activate(Document doc)
        {
            Documents.Add(doc);
            _active = doc;
            return doc;
        }

        internal void Close(Document doc)
        {
            Documents.Remove(doc);
            if (_active == doc) _active = Documents.LastOrDefault();
        }
    }

    public class Document : AcadDocument
    {
        private static int unnamedCount;
        private readonly string _unnamed;
        private string _path;
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Document(string path, bool readOnly)
        {
            _path = path;
            _unnamed = string.Format("Drawing{0}.dwg", ++unnamedCount);
            IsReadOnly = readOnly;
            Database = new Database();
            Editor = new Editor();
            Variables["DBMOD"] = (short)0;
        }

        public event DocumentBeginCloseEventHandler BeginDocumentClose;
        public event CommandEventHandler CommandEnded;

        public string Name { get { return _path ?? _unnamed; } }

        public string FullName { get { return _path ?? ""; } }

        public bool IsReadOnly { get; private set; }

        public Database Database { get; private set; }

        public Editor Editor { get; private set; }

        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }

        public void SetVariable(string name, object value)
        {
            Variables[name] = value;
        }

        /// <summary>Writes the drawing to the file, which becomes its name; DBMOD goes back to 0.</summary>
        public void SaveAs(string fullFileName, object saveAsType = null, object securityParams = null)
        {
            Database.SaveAs(fullFileName, DwgVersion.AC1032);
            _path = fullFileName;
            Variables["DBMOD"] = (short)0;
        }

        /// <summary>
        /// QSAVE and CLOSE are built in; any other name runs the [CommandMethod] of that name. CommandEnded follows
        /// a command that ran; a vetoed CLOSE leaves the document open.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            var name = command.Trim().TrimStart('_').ToUpperInvariant();
            if (name == "QSAVE")
            {
                if (IsReadOnly) throw new InvalidOperationException("Drawing is read-only");
                SaveAs(Name);
            }
            else if (name == "CLOSE")
            {
                var args = new DocumentBeginCloseEventArgs();
                BeginDocumentClose?.Invoke(this, args);
                if (args.IsVetoed) return;
                Core.Application.DocumentManager.Close(this);
            }
            else if (!CommandRunner.Run(name))
            {
                throw new InvalidOperationException("Unknown command: " + name);
            }
            CommandEnded?.Invoke(this, new CommandEventArgs(name));
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public delegate void DocumentBeginCloseEventHandler(object sender, DocumentBeginCloseEventArgs e);

    public class DocumentBeginCloseEventArgs : EventArgs
    {
        internal bool IsVetoed { get; private set; }

        public void Veto()
        {
            IsVetoed = true;
        }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; private set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly DocumentCollection documentManager = new DocumentCollection();

        public static DocumentCollection DocumentManager { get { return documentManager; } }

        /// <summary>The active document's variable; with no document open, 0.</summary>
        public static object GetSystemVariable(string name)
        {
            var doc = documentManager.MdiActiveDocument;
            object value;
            return doc != null && doc.Variables.TryGetValue(name, out value) ? value : (short)0;
        }

        /// <summary>Sets the active document's variable (DBMOD 1 stands for an edit not yet saved).</summary>
        public static void SetSystemVariable(string name, object value)
        {
            documentManager.MdiActiveDocument.SetVariable(name, value);
        }

        public static void ShowModelessWindow(System.Windows.Window window)
        {
            window.Show();
        }
    }
}
