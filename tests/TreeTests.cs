using LanvaRix.CAD.Model;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LanvaRix.Tests
{
    public class TreeTests
    {
        [Fact]
        public void CollectedNestsFoldersAndOrdersByParent()
        {
            // Children come before their parents in the list, so nesting must not depend on input
            // order.
            var jobs = new List<Job>
            {
                new Job(3, 1, "订单A", type: 1),
                new Job(1, -1, "文件夹", type: 0),
                new Job(2, 1, "子文件夹", type: 0),
                new Job(4, 2, "订单B", type: 1),
                new Job(5, -1, "订单C", type: 1),
            };
            var tree = new NestViewModelTree(jobs);

            var roots = tree.Collected();
            // The second call checks that building again does not add children twice to nodes
            // already returned.
            tree.Collected();

            Assert.Equal(new[] { "文件夹", "订单C" }, roots.Select(r => r.Name));
            // Siblings keep the input order rather than being grouped by type.
            Assert.Equal(new[] { "订单A", "子文件夹" }, roots[0].ViewModels.Select(v => v.Name));
            Assert.Equal("订单B", Assert.Single(roots[0].ViewModels[1].ViewModels).Name);
            Assert.Equal(@"\文件夹\子文件夹\订单B", tree.FullPathOfNode(4));
        }
    }
}
