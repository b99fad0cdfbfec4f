/*
 * Adds a pull-down menu of command items to the first menu group of the running AutoCAD
 * application through its COM interface, then places it at the end of the menu bar. If a menu with
 * the same title already exists in that group, Add does nothing, so repeated calls never create
 * duplicate menus. MenuItemInfo pairs each caption with the command string it runs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Interop;
using System.Collections.Generic;

namespace LanvaRix.CAD.Component
{
    class CadMenu
    {
        private readonly AcadApplication app;

        public CadMenu()
        {
            app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication as AcadApplication;
        }

        public void Add(string title, List<MenuItemInfo> items)
        {
            var count = app.MenuGroups.Item(0).Menus.Count;

            for (int i = 0; i < count; i++)
            {
                if (app.MenuGroups.Item(0).Menus.Item(i).Name == title)
                {
                    return;
                }
            }

            var menu = app.MenuGroups.Item(0).Menus.Add(title);
            foreach (MenuItemInfo item in items)
            {
                // Passing one past the current item count appends each item after the previous
                // one, so the menu keeps the list's order.
                menu.AddMenuItem(menu.Count + 1, item.Title, item.Cmd);
            }

            menu.InsertInMenuBar(app.MenuBar.Count + 1);
        }
    }

    class MenuItemInfo
    {
        public string Title { get; set; }

        public string Cmd { get; set; }

        public MenuItemInfo(string Title, string Cmd)
        {
            this.Title = Title;
            this.Cmd = Cmd;
        }
    }
}
