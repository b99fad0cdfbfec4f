using CloudServer;
using LanvaRix.CAD;
using LanvaRix.CAD.Model;
using Newtonsoft.Json.Linq;
using ObroNex.Handler;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LanvaRix.Tests
{
    /// <summary>The checks and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Asserts that the operation is refused and returns its message, so callers can check the
        /// title and text.
        /// </summary>
        private static NestMessage Refused(NestData data, NestData.Operation operation)
        {
            NestMessage message;
            Assert.False(new NestDataOperationExector(data, operation).Execute(out message));
            return message;
        }

        [Fact]
        public void UploadIsRefusedForAnUnknownOrUnsavedDocumentTheLastCheckWinning()
        {
            Cloud.SignIn();
            AcadApp.DocumentManager.Add("");
            // A new unsaved document has no matching Drawing, so the first refusal is the
            // cannot-upload one.
            Assert.Null(Drawing.CurrentDrawing);
            Assert.StartsWith("当前图纸无法上传", DrawingTests.Text(Refused(Drawing.CurrentDrawing, NestData.Operation.Upload)));

            // A nonzero DBMOD marks the document as modified. The save-first message then comes
            // back, so that check is the one reported when both apply.
            AcadApp.SetSystemVariable("DBMOD", (short)1);
            Assert.Equal("请先保存图纸再上传！", DrawingTests.Text(Refused(null, NestData.Operation.Upload)));
        }

        [Fact]
        public void DrawingChangesAreRefusedWhileOpenOrHandled()
        {
            var org = Cloud.SignIn();
            var order = JobTests.NewJob(-1, "订单", 1);
            var open = new Drawing(0, order.ID, "打开的", 3) { ParentFullPath = @"\订单", TempGuid = Guid.NewGuid().ToString("N") };
            NestMessage message;
            // Creating the drawing through New with a TempGuid makes it count as loaded, which is
            // what the two refusals below rest on.
            Assert.True(new NestDataOperationExector(open, NestData.Operation.New).Execute(out message));
            Assert.Equal("图纸已加载，请关闭后再删除！", DrawingTests.Text(Refused(open, NestData.Operation.Delete)));
            Assert.Equal("图纸已加载，请关闭后再修改名称！", DrawingTests.Text(Refused(open, NestData.Operation.BeforeRename)));

            var handled = DrawingTests.Upload(order, "已处理", "A");
            // The handled status is set on the server-side copy. The local object does not carry
            // it.
            org.Drawing(handled.Guid).HandleStatus = 2;
            message = Refused(handled, NestData.Operation.Rename);
            Assert.Equal("提示", message.Title);
            Assert.Equal("已处理完成，不支持当前操作！", DrawingTests.Text(message));
            // Resetting the status makes the next refusal come from the deleted check, not the
            // handled one.
            org.Drawing(handled.Guid).HandleStatus = 0;
            string text;
            Assert.True(new Drawing(0, order.ID, "已处理", 3) { Guid = handled.Guid }.UpdateDrawing(true, out text));
            handled.Name = "改名";
            Assert.Equal("已删除，不支持当前操作！", DrawingTests.Text(Refused(handled, NestData.Operation.Rename)));
            // The refused rename leaves the server-side name unchanged even though the local Name
            // was changed.
            Assert.Equal("已处理", org.Drawings.Find(d => d.Guid == handled.Guid).Name);
        }

        [Fact]
        public void BlockUploadNeedsASelectedOrder()
        {
            Cloud.SignIn();
            var folder = JobTests.NewJob(-1, "文件夹", 0);
            Assert.Equal("请先选择一个订单！", DrawingTests.Text(Refused(null, NestData.Operation.BeforeBlockUpload)));
            // A folder is refused like no selection; only an order passes.
            Assert.Equal("请先选择一个订单！", DrawingTests.Text(Refused(folder, NestData.Operation.BeforeBlockUpload)));

            NestMessage message;
            var order = JobTests.NewJob(folder.ID, "订单", 1);
            Assert.True(new NestDataOperationExector(order, NestData.Operation.BeforeBlockUpload).Execute(out message));

            // Nothing is pre-selected in the drawing: the block upload stops with its reason.
            AcadApp.DocumentManager.Add("");
            var block = new Drawing(0, order.ID, "块", 3) { ParentFullPath = @"\文件夹\订单", TempGuid = Guid.NewGuid().ToString("N") };
            Assert.Equal("请先选择要上传的图形！", DrawingTests.Text(Refused(block, NestData.Operation.BlockUpload)));
        }

        [Fact]
        public void ARequestSignedWithAnotherSecretIsRefused()
        {
            // The time header is UTC in yyyyMMddHHmmss and is part of the signed text.
            var time = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            var client = new WebClient();
            client.Headers.Add("X-FS-Appid", CloudServerApp.AppId);
            client.Headers.Add("X-FS-Time", time);
            // The token is the lowercase hex MD5 of app ID, secret and time joined by newlines. A
            // secret other than the app's makes the server answer status 1.
            var signed = string.Format("{0}\n{1}\n{2}", CloudServerApp.AppId, "ANOTHER_SECRET", time);
            client.Headers.Add("X-FS-Token", Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed))).ToLowerInvariant());
            client.Headers.Add("X-FS-Orgcode", "ORG");
            client.Headers.Add("Content-Type", "application/json");

            var answer = JObject.Parse(client.UploadString(Config.LanvaRixApiUrl + "/job/list", "{}"));

            Assert.Equal(1, (int)answer["status"]);
            Assert.Equal("签名错误！", (string)answer["msg"]);
        }

        [Fact]
        public void AFailedOrRefusedRequestGivesItsMessage()
        {
            Cloud.SignIn();
            // No job with this parent ID was created, so New fails with the parent-missing
            // message.
            var orphan = new Job(0, 424242, "孤儿", type: 1);
            var message = Refused(orphan, NestData.Operation.New);
            Assert.Equal("创建失败！", message.Title);
            Assert.Equal("上级目录不存在！", DrawingTests.Text(message));

            var order = JobTests.NewJob(-1, "订单", 1);
            string error;
            var jobs = Job.GetJobs("", "", 2, out error);
            var tree = new NestViewModelTree(jobs);
            var node = Assert.Single(tree.Collected());
            ((Job)node.Data).IsExpanded = true;
            node.AddDrawing(0, new Drawing(0, order.ID, "零件A", 3) { Guid = "g1" });

            var url = Config.LanvaRixApiUrl;
            var login = Config.EmartServerUrl;
            // Pointing both URLs at port 1 on loopback makes every request below fail.
            Config.LanvaRixApiUrl = "http://127.0.0.1:1/api";
            Config.EmartServerUrl = "http://127.0.0.1:1";
            try
            {
                // On failure GetJobs gives an empty list and sets the error, and
                // GetDrawingsByJobID gives null.
                Assert.Empty(Job.GetJobs("", "", 2, out error));
                Assert.False(string.IsNullOrEmpty(error));
                Assert.Null(Drawing.GetDrawingsByJobID(1));

                // The drawings of an expanded order stay as they were when they cannot be read.
                tree.Refresh(jobs);
                Assert.Equal("零件A", Assert.Single(node.ViewModels).Name);

                // A request that fails is told apart from an answer.
                Assert.ThrowsAny<WebException>(() => Api.LoginRequest());
                Assert.ThrowsAny<WebException>(() => Api.QueryLoginResult(1));

                var file = Path.GetTempFileName();
                var done = new ManualResetEventSlim();
                Exception uploadError = null;
                new Drawing(0, order.ID, "零件B", 3).Upload(file, null, "", null, (s, e) => { uploadError = e?.Error; done.Set(); });
                // The callback runs asynchronously, and the bounded wait makes a hang fail the
                // test instead of blocking it.
                Assert.True(done.Wait(10000));
                Assert.IsAssignableFrom<WebException>(uploadError);
            }
            finally
            {
                // Restored in finally so later tests reach the servers even when an assertion
                // fails.
                Config.LanvaRixApiUrl = url;
                Config.EmartServerUrl = login;
            }
        }
    }
}
