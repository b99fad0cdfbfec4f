/*
 * Hooks the plugin into AutoCAD when it loads. Initialize adds two right-click menus and a CadMenu
 * entry that runs the ShowLanvaRixWindow command, then calls UserManager.Default.Read. The default
 * menu uploads the current drawing, and the entity menu uploads selected shapes to the job held in
 * the static LastSelectedJob. Both handlers go through NestDataOperationExector, whose Execute
 * result and out message decide what is shown to the user.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using AutodeskApp = Autodesk.AutoCAD.ApplicationServices.Application;
using LanvaRix.CAD.Model;
using ObroNex.Handler;
using ObroNex.ui.windows;
using LanvaRix.CAD.Command;
using LanvaRix.CAD.Utils;
using System;
using Autodesk.AutoCAD.Internal;
using LanvaRix.CAD.CADHelper;
using LanvaRix.CAD.Component;
using ObroNex.ui.control;

namespace LanvaRix.CAD
{
    public class LanvaRixPluginApplication : IExtensionApplication
    {
        /// <summary>
        /// Read by UploadBlock; when it is null, null data is passed to the BeforeBlockUpload
        /// check.
        /// </summary>
        public static NestViewModel LastSelectedJob;


       #region IExtensionApplication 成员
        public void Initialize()
        {
            AddContextMenu();
            new CadMenu().Add("云排样", new System.Collections.Generic.List<MenuItemInfo> { new MenuItemInfo("打开云排样", "ShowLanvaRixWindow ") });
            UserManager.Default.Read();
        }

        public void Terminate()
        {
        }

        #endregion
        #region 单文件

        /// <summary>
        /// 添加右键菜单
        /// </summary>
        private void AddContextMenu()
        {
            ContextMenuExtension defaultContextMenu = new ContextMenuExtension();
            defaultContextMenu.Title = "云排样";
            MenuItem mDraw = new MenuItem("上传图纸");
            mDraw.Click += UploadDrawing;
            defaultContextMenu.MenuItems.Add(mDraw);
            // Registered as the default context menu, which AutoCAD shows when right-clicking with
            // nothing selected.
            AutodeskApp.AddDefaultContextMenuExtension(defaultContextMenu);

            ContextMenuExtension objectContextMenu = new ContextMenuExtension();
            objectContextMenu.Title = "我的云排样";
            MenuItem mInfo = new MenuItem("云排样: 上传选中图形");
            mInfo.Click += UploadBlock;
            objectContextMenu.MenuItems.Add(mInfo);

            RXClass baseClass = RXObject.GetClass(typeof(Entity));
            // Registering on Entity makes this menu apply to every entity type derived from it.
            AutodeskApp.AddObjectContextMenuExtension(baseClass, objectContextMenu);
        }

        /// <summary>
        /// 上传当前文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UploadDrawing(Object sender, EventArgs e)
        {
            NestMessage message;
            var exector = new NestDataOperationExector(Drawing.CurrentDrawing, NestData.Operation.Upload);
            // A message is shown only when Execute fails and supplies one; a successful upload
            // shows nothing here.
            if (!exector.Execute(out message) && message != null)
            {
                message.Show();
            }
        }

        /// <summary>
        /// 上传分块
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UploadBlock(Object sender, EventArgs e)
        {
            NestData nData = LastSelectedJob == null ? null : LastSelectedJob.Data;
            NestMessage message;
            NestDataOperationExector exector = new NestDataOperationExector(nData, NestData.Operation.BeforeBlockUpload);
            var r = exector.Execute(out message);
            if (r)
            {
                // After a successful check, nData is cast to Job for its name, and the
                // BlockOperation window opens modeless only if the user confirms.
                Job job = nData as Job;
                NestMessage.MakeMessageText("云排样", NestMessage.MessageStatus.Ask,
                    $"是否将图形上传到订单：{job.Name}？",
                    () => { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(new BlockOperation(nData)); }).Show();
                return;
            }

            // A failure that comes without a message does nothing.
            if (!r && message != null)
            {
                message.Show();
                // 展开左侧
                if (!LanvaRixPaletteSet.Default.IsShowing)
                {//直接展开左侧工具栏
                    // When the palette is not showing, this runs the same command as the menu
                    // entry to open it.
                    var cmd = new CommandExecutor("ShowLanvaRixWindow");
                    cmd.Execute();
                }
            }
        }
        #endregion
    }
}
