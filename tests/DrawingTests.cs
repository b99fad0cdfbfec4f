using Autodesk.AutoCAD.Interop;
using LanvaRix.CAD;
using LanvaRix.CAD.Model;
using Newtonsoft.Json.Linq;
using ObroNex.Handler;
using ObroNex.utils;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LanvaRix.Tests
{
    public class DrawingTests
    {
        /// <summary>Uploads a new drawing file to the order as Drawing.Upload sends it, and waits for the end.</summary>
        internal static Drawing Upload(Job order, string name, string content, Drawing drawing = null)
        {
            drawing = drawing ?? new Drawing(0, order.ID, name, 3) { TempGuid = Guid.NewGuid().ToString("N") };
            var file = Path.Combine(Path.GetTempPath(), drawing.TempGuid + ".dwg");
            File.WriteAllText(file, content);
            var done = new ManualResetEventSlim();
            drawing.Upload(file, null, FileUtil.MD5(file), null, (s, e) => done.Set());
            Assert.True(done.Wait(10000));
            // As the upload's progress handler does at 100.
            drawing.Guid = drawing.TempGuid;
            return drawing;
        }

        /// <summary>Uploads a drawing to the order and loads it, as the panel's 加载图纸 does.</summary>
        private static Drawing Load(Job order, string content)
        {
            var drawing = Upload(order, "零件A", content);
            drawing.ParentFullPath = @"\" + order.Name;
            NestMessage message;
            Assert.True(new NestDataOperationExector(drawing, NestData.Operation.Load).Execute(out message));
            return drawing;
        }

        internal static string Text(NestMessage message)
        {
            return (string)typeof(NestMessage).GetField("_message", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(message);
        }

        [Fact]
        public void ExpandingAnOrderListsItsDrawingsAndRecordsThem()
        {
            Cloud.SignIn();
            var order = JobTests.NewJob(-1, "订单", 1);
            var uploaded = Upload(order, "零件A", "A");
            var node = JobViewModel.ConvertFromJob(order);
            // The records are read again from a file that cannot be parsed: it is kept aside before the next write.
            var json = Path.Combine(Config.CacheDir, Config.JsonFile);
            Directory.CreateDirectory(Path.GetDirectoryName(json));
            File.WriteAllText(json, "[{\"guid\":");
            // As the type's first use does; the static constructor has already run in this process.
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
            typeof(DrawingJsonManager).GetField("_drawings", flags).SetValue(null, typeof(DrawingJsonManager).GetMethod("Ready", flags).Invoke(DrawingJsonManager.Default, null));

            var drawings = Drawing.GetDrawingsByJobID(order.ID);
            foreach (var drawing in drawings)
            {
                drawing.Type = 3;
                node.AddDrawing(0, drawing);
            }
            Assert.True(DrawingJsonManager.Default.AddAll(drawings));

            Assert.Equal("零件A", ((NestData)Assert.Single(node.ViewModels).Data).Name);
            var record = DrawingJsonManager.Default.FindByGuid(uploaded.Guid);
            Assert.Equal(order.ID, record.JobID);
            Assert.Equal("零件A", record.Name);
            Assert.Contains(Directory.GetFiles(Path.GetDirectoryName(json), "*.bak"), f => File.ReadAllText(f) == "[{\"guid\":");
        }

        [Fact]
        public void NewDrawingIsSavedInTheCacheAndRecorded()
        {
            Cloud.SignIn();
            var order = JobTests.NewJob(-1, "订单", 1);
            var drawing = new Drawing(0, order.ID, "订单_1", 3) { ParentFullPath = @"\订单", TempGuid = Guid.NewGuid().ToString("N") };

            NestMessage message;
            Assert.True(new NestDataOperationExector(drawing, NestData.Operation.New).Execute(out message));

            Assert.Equal(new DrawingFile(drawing).CachePath, drawing.LocalFilePath);
            Assert.True(File.Exists(drawing.LocalFilePath));
            Assert.Equal(drawing.LocalFilePath, AcadApp.DocumentManager.MdiActiveDocument.Name);
            Assert.Same(drawing, DrawingJsonManager.Default.FindByGuid(drawing.TempGuid));
            Assert.Same(drawing, Drawing.CurrentDrawing);
        }

        [Fact]
        public void RenameOfADrawingReachesTheServerAndTheRecord()
        {
            var org = Cloud.SignIn();
            var order = JobTests.NewJob(-1, "订单", 1);
            var drawing = Upload(order, "旧名", "A");
            DrawingJsonManager.Default.AddAll(Drawing.GetDrawingsByJobID(order.ID));

            ((NestData)drawing).Name = "新名";
            NestMessage message;
            Assert.True(new NestDataOperationExector(drawing, NestData.Operation.BeforeRename).Execute(out message));
            Assert.True(new NestDataOperationExector(drawing, NestData.Operation.Rename).Execute(out message));

            Assert.Equal("新名", org.Drawing(drawing.Guid).Name);
            Assert.Equal("新名", DrawingJsonManager.Default.FindByGuid(drawing.Guid).Name);
        }

        [Fact]
        public void LoadDownloadsAndOpensAndAHandledDrawingOpensReadOnly()
        {
            var org = Cloud.SignIn();
            var order = JobTests.NewJob(-1, "订单", 1);
            var drawing = Load(order, "LINE 0,0 10,10");
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            Assert.Equal(drawing.LocalFilePath, doc.Name);
            Assert.False(doc.IsReadOnly);
            Assert.Equal("LINE 0,0 10,10", File.ReadAllText(drawing.LocalFilePath).Trim());
            Assert.Equal(drawing.LocalFilePath, DrawingJsonManager.Default.FindByGuid(drawing.Guid).LocalFilePath);
            var downloaded = new ManualResetEventSlim();
            new DrawingFile(drawing).DownLoadAsync((s, e) => downloaded.Set());
            Assert.True(downloaded.Wait(10000));

            var handled = Upload(order, "零件B", "B");
            org.Drawing(handled.Guid).HandleStatus = 1;
            ((NestData)handled).Name = "零件B";
            NestMessage message;
            Assert.False(new NestDataOperationExector(handled, NestData.Operation.Load).Execute(out message));
            Assert.Equal("图纸零件B.dwg处理中，是否以只读模式打开该文件？", Text(message));
            Assert.True(new NestDataOperationExector(handled, NestData.Operation.LoadReadOnly).Execute(out message));
            Assert.True(AcadApp.DocumentManager.MdiActiveDocument.IsReadOnly);
            Assert.Equal(handled.LocalFilePath, AcadApp.DocumentManager.MdiActiveDocument.Name);
        }

        [Fact]
        public void UploadSendsANewFileThenReplacesIt()
        {
            var org = Cloud.SignIn();
            var order = JobTests.NewJob(-1, "订单", 1);
            var drawing = Upload(order, "零件A", "first");
            var first = Drawing.GetDrawingDetail(drawing.Guid);
            Assert.Equal("零件A", first.Name);
            Assert.Equal(".dwg", first.Extension);

            Upload(order, "零件A", "second", drawing);

            var second = Drawing.GetDrawingDetail(drawing.Guid);
            Assert.NotEqual(first.Hash, second.Hash);
            Assert.Equal(FileUtil.MD5(Path.Combine(Path.GetTempPath(), drawing.TempGuid + ".dwg")), second.Hash);
            Assert.Equal("second", new WebClient().DownloadString(second.FileUrl));
            Assert.Single(org.Drawings);
        }

        [Fact]
        public void QsaveOfALoadedDrawingUpdatesItsRecord()
        {
            Cloud.SignIn();
            var drawing = Load(JobTests.NewJob(-1, "订单", 1), "A");
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var dxf = Path.ChangeExtension(drawing.LocalFilePath, ".dxf");

            ((AcadDocument)doc).SaveAs(dxf);
            doc.SendStringToExecute("QSAVE ", true, false, false);

            var record = DrawingJsonManager.Default.FindByGuid(drawing.Guid);
            Assert.Equal(dxf, record.LocalFilePath);
            Assert.Equal(".dxf", record.Extension);
        }

        [Fact]
        public void DrawingLibrariesAndTheirDrawingsAreListed()
        {
            var org = Cloud.SignIn();
            var library = new CloudServer.DirRecord { Id = 7, Name = "标准件", Type = "DrawingLibrary" };
            library.Drawings.Add(new CloudServer.DrawingRecord { Guid = "g1", Name = "螺栓" });
            library.Drawings.Add(new CloudServer.DrawingRecord { Guid = "g2", Name = "螺母" });
            org.Dirs.Add(library);
            var user = UserManager.Default.CurrentUser;

            var libs = JObject.Parse(Api.ReadDrawingLibs(user.UID, user.TeamCode));
            Assert.Equal("标准件", (string)libs["data"].Single()["name"]);
            var page = JObject.Parse(Api.ReadLibDrawings(7, user.UID, user.TeamCode));
            Assert.Equal(2, (int)page["data"]["total"]);
            Assert.Equal(new[] { "螺栓", "螺母" }, page["data"]["list"].Select(d => (string)d["drawing_name"]));
        }
    }
}
