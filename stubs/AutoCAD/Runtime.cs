// Stand-in for AutoCAD's runtime, UI and COM interop types (not the real product): extension applications,
// commands, context menus, the palette set and the menu bar keep what the plug-in adds, for the host to show.
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; private set; }
    }

    /// <summary>Finds the [CommandMethod]s of the loaded assemblies and runs one by name, as typing it would.</summary>
    public static class CommandRunner
    {
        public static IEnumerable<MethodInfo> Commands
        {
            get
            {
                return AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
                    .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    .Where(IsCommand);
            }
        }

        /// <summary>A method whose signature cannot load here (a WPF type, under Mono) is no command.</summary>
        private static bool IsCommand(MethodInfo method)
        {
            try
            {
                return method.GetCustomAttributes(typeof(CommandMethodAttribute), false).Length > 0;
            }
            catch (System.IO.FileNotFoundException)
            {
                return false;
            }
        }

        public static string NameOf(MethodInfo command)
        {
            return ((CommandMethodAttribute)command.GetCustomAttributes(typeof(CommandMethodAttribute), false)[0]).GlobalName;
        }

        public static bool Run(string name)
        {
            var command = Commands.FirstOrDefault(m => string.Equals(NameOf(m), name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (command == null) return false;
            command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null);
            return true;
        }

        /// <summary>Types that cannot load here (those built on WPF, or holding a WPF field, under Mono) are passed over.</summary>
        public static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }
            return types.Where(Loads);
        }

        private static bool Loads(Type type)
        {
            try
            {
                return type != null && typeof(object).IsAssignableFrom(type);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }
    }

    public class RXClass
    {
        internal RXClass(Type type)
        {
            Name = type.Name;
        }

        public string Name { get; private set; }
    }

    public abstract class RXObject
    {
        public static RXClass GetClass(Type type)
        {
            return new RXClass(type);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class MenuItem
    {
        public MenuItem(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public event EventHandler Click;

        /// <summary>What a user's click on the item does.</summary>
        public void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ContextMenuExtension
    {
        public string Title { get; set; }

        public List<MenuItem> MenuItems { get; } = new List<MenuItem>();
    }

    public enum DockSides
    {
        None = 0,
        Left = 1,
        Right = 2
    }

    public enum StateEventIndex
    {
        Show = 0,
        Hide = 1
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public class PaletteSetStateEventArgs : EventArgs
    {
        internal PaletteSetStateEventArgs(StateEventIndex newState)
        {
            NewState = newState;
        }

        public StateEventIndex NewState { get; private set; }
    }

    public delegate void PaletteSetSizeEventHandler(object sender, PaletteSetSizeEventArgs e);

    public class PaletteSetSizeEventArgs : EventArgs
    {
    }

    /// <summary>Keeps its palettes by name; no window is drawn.</summary>
    public class PaletteSet
    {
        private readonly List<string> _palettes = new List<string>();
        private bool _visible;

        public PaletteSet(string name)
        {
            Text = name;
        }

        public event PaletteSetStateEventHandler StateChanged;
        public event PaletteSetSizeEventHandler SizeChanged;

        public string Text { get; set; }

        public System.Drawing.Icon Icon { get; set; }

        public System.Drawing.Size MinimumSize { get; set; }

        public System.Drawing.Size Size { get; private set; }

        public System.Windows.Size DeviceIndependentSize { get { return new System.Windows.Size(Size.Width, Size.Height); } }

        public DockSides Dock { get; set; }

        public int Count { get { return _palettes.Count; } }

        public int ActivePalette { get; private set; }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
            }
        }

        public void SetSize(System.Drawing.Size size)
        {
            Size = size;
            SizeChanged?.Invoke(this, new PaletteSetSizeEventArgs());
        }

        public void AddVisual(string name, System.Windows.Media.Visual control, bool bResizeContentToPaletteSize)
        {
            // Keeps only the name; the control and the resize flag are ignored, unlike AutoCAD,
            // which hosts the visual in the palette.
            _palettes.Add(name);
        }

        public void Remove(int index)
        {
            _palettes.RemoveAt(index);
        }

        public void Activate(int index)
        {
            ActivePalette = index;
        }
    }
}

namespace Autodesk.AutoCAD.Interop
{
    public interface AcadDocument
    {
        string FullName { get; }

        void SetVariable(string name, object value);

        void SaveAs(string fullFileName, object saveAsType = null, object securityParams = null);
    }

    public class AcadApplication
    {
        public AcadDocument ActiveDocument { get { return Application.DocumentManager.MdiActiveDocument; } }

        public AcadDocuments Documents { get; } = new AcadDocuments();

        public AcadMenuGroups MenuGroups { get; } = new AcadMenuGroups();

        public AcadMenuBar MenuBar { get; } = new AcadMenuBar();
    }

    public class AcadDocuments
    {
        public int Count { get { return Application.DocumentManager.Count; } }

        public AcadDocument Item(object index)
        {
            return Application.DocumentManager.Documents[Convert.ToInt32(index)];
        }

        public AcadDocument Open(string name, object readOnly = null, object password = null)
        {
            // The password is ignored here.
            return Application.DocumentManager.Open(name, Convert.ToBoolean(readOnly));
        }
    }

    public class AcadMenuGroups
    {
        private readonly List<AcadMenuGroup> _groups = new List<AcadMenuGroup> { new AcadMenuGroup() };

        public AcadMenuGroup Item(object index)
        {
            // A menu group's name as index throws here; AutoCAD's Item also takes a name.
            return _groups[Convert.ToInt32(index)];
        }
    }

    public class AcadMenuGroup
    {
        public AcadPopupMenus Menus { get; } = new AcadPopupMenus();
    }

    public class AcadPopupMenus
    {
        private readonly List<AcadPopupMenu> _menus = new List<AcadPopupMenu>();

        public int Count { get { return _menus.Count; } }

        public AcadPopupMenu Item(object index)
        {
            return _menus[Convert.ToInt32(index)];
        }

        public AcadPopupMenu Add(string menuName)
        {
            var menu = new AcadPopupMenu(menuName);
            _menus.Add(menu);
            return menu;
        }
    }

    public class AcadPopupMenu
    {
        internal readonly List<AcadPopupMenuItem> Items = new List<AcadPopupMenuItem>();

        internal AcadPopupMenu(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public int Count { get { return Items.Count; } }

        public AcadPopupMenuItem Item(object index)
        {
            return Items[Convert.ToInt32(index)];
        }

        /// <summary>Index is 1-based here, as the callers count; past the end it appends.</summary>
        public AcadPopupMenuItem AddMenuItem(object index, string label, string macro)
        {
            var item = new AcadPopupMenuItem(label, macro);
            Items.Insert(Math.Min(Math.Max(Convert.ToInt32(index) - 1, 0), Items.Count), item);
            return item;
        }

        public void InsertInMenuBar(object index)
        {
            var bar = ((AcadApplication)Application.AcadApplication).MenuBar.Menus;
            bar.Insert(Math.Min(Math.Max(Convert.ToInt32(index) - 1, 0), bar.Count), this);
        }
    }

    public class AcadPopupMenuItem
    {
        internal AcadPopupMenuItem(string label, string macro)
        {
            Label = label;
            Macro = macro;
        }

        public string Label { get; private set; }

        public string Macro { get; private set; }
    }

    public class AcadMenuBar
    {
        internal readonly List<AcadPopupMenu> Menus = new List<AcadPopupMenu>();

        public int Count { get { return Menus.Count; } }

        public AcadPopupMenu Item(object index)
        {
            return Menus[Convert.ToInt32(index)];
        }
    }
}

namespace Autodesk.AutoCAD.Interop.Common
{
    /// <summary>Only declares the namespace that the plug-in imports.</summary>
    public interface AcadEntity
    {
    }
}
