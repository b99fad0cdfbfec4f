// Stand-in for AutoCAD's database, editor and geometry types (not the real product): a drawing's objects are the
// lines of its file; nothing can be picked, so there is never an implied selection.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion
    {
        AC1032
    }

    public struct ObjectId
    {
    }

    public class ObjectIdCollection : List<ObjectId>
    {
    }

    public abstract class Entity
    {
    }

    public class Database : IDisposable
    {
        internal readonly List<string> Lines = new List<string>();

        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>A new database for the given objects, of which the stand-in has none to pick.</summary>
        public Database Wblock(ObjectIdCollection ids, Point3d basePoint)
        {
            return new Database();
        }

        public void SaveAs(string fileName, DwgVersion version)
        {
            File.WriteAllLines(fileName, Lines);
        }

        public void DxfOut(string fileName, int precision, bool saveThumbnailImage)
        {
            File.WriteAllLines(fileName, Lines);
        }

        public void Dispose()
        {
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
        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        /// <summary>Nothing is picked in the stand-in: as with nothing pre-selected, there is no selection set.</summary>
        public PromptSelectionResult SelectImplied()
        {
            return new PromptSelectionResult(null);
        }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(SelectionSet value)
        {
            Value = value;
        }

        public SelectionSet Value { get; private set; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids)
        {
            _ids = ids;
        }

        public ObjectId[] GetObjectIds()
        {
            return _ids;
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
    }
}

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>Only declares the namespace that the plug-in imports.</summary>
    public sealed class Color
    {
    }
}

namespace Autodesk.AutoCAD.Internal
{
    /// <summary>Only declares the namespace that the plug-in imports.</summary>
    public static class Utils
    {
    }
}
