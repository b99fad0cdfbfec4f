using LanvaRix.CAD.Model;
using ObroNex.Handler;
using System;
using System.Linq;
using Xunit;

namespace LanvaRix.Tests
{
    public class JobTests
    {
        /// <summary>Saves a new job as the panel does when its name is entered.</summary>
        internal static Job NewJob(int parentId, string name, int type)
        {
            var job = new Job(0, parentId, name, type: type);
            job.Title = name;
            NestMessage message;
            Assert.True(new NestDataOperationExector(job, NestData.Operation.New).Execute(out message));
            return job;
        }

        [Fact]
        public void JobListAnswersTheMatchesWithTheirFoldersSoTheTreeHoldsThem()
        {
            var org = Cloud.SignIn();
            var folder = NewJob(-1, "华东项目", 0);
            var sub = NewJob(folder.ID, "子文件夹", 0);
            var done = NewJob(sub.ID, "订单-已完成", 1);
            var old = NewJob(folder.ID, "订单-上月", 1);
            org.Job(done.ID).Status = 1;
            org.Job(folder.ID).CreateAt = DateTime.UtcNow.AddDays(-40);
            org.Job(done.ID).CreateAt = DateTime.UtcNow.AddDays(-10);
            org.Job(old.ID).CreateAt = DateTime.UtcNow.AddDays(-20);
            string error;

            var tree = new NestViewModelTree(Job.GetJobs("已完成", "", 2, out error));
            Assert.Equal("华东项目", Assert.Single(tree.Collected()).Name);
            Assert.Equal(@"\华东项目\子文件夹\订单-已完成", tree.FullPathOfNode(done.ID));
            Assert.Equal(new[] { folder.ID, sub.ID }, Job.GetJobs("", "lastWeek", 2, out error).Select(j => j.ID));
            Assert.Equal(new[] { folder.ID, sub.ID, done.ID, old.ID }, Job.GetJobs("", "lastMonth", 2, out error).Select(j => j.ID));
            Assert.Equal(new[] { folder.ID, sub.ID, done.ID }, Job.GetJobs("", "", 1, out error).Select(j => j.ID));
            Assert.Equal(new[] { folder.ID, sub.ID, old.ID }, Job.GetJobs("", "", 0, out error).Select(j => j.ID));
            Assert.Equal("", error);
        }

        [Fact]
        public void RefreshFollowsAnotherClientsChanges()
        {
            Cloud.SignIn();
            var a = NewJob(-1, "A", 0);
            var b = NewJob(-1, "B", 0);
            var order = NewJob(a.ID, "订单1", 1);
            var gone = NewJob(b.ID, "订单2", 1);
            string error;
            var tree = new NestViewModelTree(Job.GetJobs("", "", 2, out error));
            var roots = tree.Collected();

            // Another client, on the same team.
            var added = NewJob(b.ID, "订单3", 1);
            string message;
            new Job(a.ID, -1, "A2", type: 0).Rename("A2", out message);
            new Job(order.ID, b.ID, "订单1", type: 1).Rename("订单1", out message);
            new Job(gone.ID, b.ID, "订单2", type: 1).Delete(out message);
            tree.Refresh(Job.GetJobs("", "", 2, out error));

            Assert.Equal(new[] { "A2", "B" }, roots.Select(r => r.Name));
            Assert.Empty(roots[0].ViewModels);
            Assert.Equal(new[] { "订单3", "订单1" }, roots[1].ViewModels.Select(v => v.Name));
            Assert.Equal(@"\B\订单1", tree.FullPathOfNode(order.ID));
        }

        [Fact]
        public void NewFolderAndOrderThenRenameAndDelete()
        {
            var org = Cloud.SignIn();
            var folder = NewJob(-1, "新文件夹", 0);
            var order = NewJob(folder.ID, "新订单_1", 1);
            Assert.Equal(folder.ID, org.Job(order.ID).ParentId);
            Assert.Equal(1, org.Job(order.ID).Type);
            Assert.Equal(0, org.Job(folder.ID).Type);

            NestMessage message;
            order.Name = "改名订单";
            Assert.True(new NestDataOperationExector(order, NestData.Operation.BeforeRename).Execute(out message));
            Assert.True(new NestDataOperationExector(order, NestData.Operation.Rename).Execute(out message));
            Assert.Equal("改名订单", org.Job(order.ID).Title);

            Assert.True(new NestDataOperationExector(folder, NestData.Operation.Delete).Execute(out message));
            Assert.Null(org.Job(folder.ID));
            Assert.Null(org.Job(order.ID));
        }
    }
}
