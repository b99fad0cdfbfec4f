// The example host: plays AutoCAD's part and no more. It loads the plug-in, calls Initialize, shows what the
// plug-in registered on the AutoCAD stand-in, then reads lines: a drawing's path opens it, a menu item's title
// clicks it, anything else runs as a command in the active document (QSAVE, CLOSE, the plug-in's commands);
// an empty line ends.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var pluginPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanvaRix.dll");
            var plugin = Assembly.LoadFrom(pluginPath);
            var type = CommandRunner.LoadableTypes(plugin).First(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
            var application = (IExtensionApplication)Activator.CreateInstance(type);
            application.Initialize();

            var clicks = new Dictionary<string, Action>();
            foreach (var menu in Application.DefaultContextMenuExtensions)
                Show("Context menu (no selection)", menu.Title, menu.MenuItems.Select(i => i.Text), clicks, menu.MenuItems.ToDictionary(i => i.Text, i => (Action)i.PerformClick));
            foreach (var entry in Application.ObjectContextMenuExtensions)
                Show("Context menu (" + entry.Key.Name + ")", entry.Value.Title, entry.Value.MenuItems.Select(i => i.Text), clicks, entry.Value.MenuItems.ToDictionary(i => i.Text, i => (Action)i.PerformClick));
            var bar = ((AcadApplication)Application.AcadApplication).MenuBar;
            for (int i = 0; i < bar.Count; i++)
            {
                var items = Enumerable.Range(0, bar.Item(i).Count).Select(n => bar.Item(i).Item(n)).ToList();
                Show("Menu bar", bar.Item(i).Name, items.Select(m => m.Label + " -> " + m.Macro.Trim()), clicks, items.ToDictionary(m => m.Label, m => (Action)(() => Run(m.Macro))));
            }
            foreach (var command in CommandRunner.Commands)
                Console.WriteLine("Command: " + CommandRunner.NameOf(command));

            Console.WriteLine("Type a drawing's path, a menu item's title or a command; an empty line ends.");
            string line;
            while (!string.IsNullOrWhiteSpace(line = Console.ReadLine()))
            {
                try
                {
                    line = line.Trim();
                    if (clicks.ContainsKey(line))
                        clicks[line]();
                    else if (File.Exists(line))
                        Console.WriteLine("Opened " + Application.DocumentManager.Open(line, false).Name);
                    else
                        Run(line);
                }
                catch (System.Exception e)
                {
                    var error = e is TargetInvocationException ? e.InnerException : e;
                    Console.WriteLine(error.GetType().Name + ": " + error.Message);
                }
            }
            application.Terminate();
        }

        private static void Show(string where, string title, IEnumerable<string> items, Dictionary<string, Action> clicks, Dictionary<string, Action> itemClicks)
        {
            Console.WriteLine(string.Format("{0}: {1} [{2}]", where, title, string.Join(", ", items)));
            foreach (var click in itemClicks) clicks[click.Key] = click.Value;
        }

        /// <summary>A command runs in the active document, as typed there; with none open, the plug-in's own run alone.</summary>
        private static void Run(string command)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
                doc.SendStringToExecute(command, true, false, false);
            else if (!CommandRunner.Run(command))
                Console.WriteLine("Unknown command: " + command.Trim());
        }
    }
}
