/*
 * Checks GetElementDiffTo. It returns null for equal elements; otherwise it returns a difference
 * whose kind and old and new elements describe the top level and whose items describe the
 * differing children. Values treat NaN, infinities and nulls as equal to themselves and compare
 * arrays item by item. A node compared with a value gives AnotherKind.
 */
using System.Linq;
using torneTec.HostCoreServer;
using Xunit;

namespace HostCoreServer.Tests
{
    public class DiffTests
    {
        private static ConsistentNode CreateTree(double speed, string extra)
        {
            return new ConsistentNode("Root",
                new ConsistentValue("Speed", speed),
                new ConsistentValue(extra, 1),
                new ConsistentSortedNode("Axes", new ConsistentValue("X", new[] { 1.0, 2.0 })));
        }

        [Fact]
        public void DiffTreeHoldsChangedDeletedAndNewChildren()
        {
            var first = CreateTree(100.0, "Old");
            var second = CreateTree(150.0, "Added");

            // A fresh tree built from the same arguments gives null, so the comparison goes by
            // content, not identity.
            Assert.Null(first.GetElementDiffTo(CreateTree(100.0, "Old")));

            var diff = first.GetElementDiffTo(second);
            Assert.Equal(DifferenceKind.Different, diff.Difference);
            Assert.Same(first, diff.OldElement);
            Assert.Same(second, diff.NewElement);
            // There are three entries: Speed differs, Old is deleted and Added is new. The
            // unchanged Axes adds none.
            Assert.Equal(3, diff.Count);
            var changed = diff.Single(d => d.Difference == DifferenceKind.Different);
            Assert.Same(second.GetValue("Speed"), changed.NewElement);
            Assert.Equal("Old", diff.Single(d => d.Difference == DifferenceKind.Deleted).OldElement.Name);
            Assert.Equal("Added", diff.Single(d => d.Difference == DifferenceKind.New).NewElement.Name);

            // Working copies compare the same way and give the same three entries.
            var working = first.CreateWorkingNode().GetElementDiffTo(second.CreateWorkingNode());
            Assert.Equal(3, working.Count);
        }

        [Fact]
        public void NaNInfinitiesAndNullsEqualThemselvesAndListsCompareItemByItem()
        {
            var first = new ConsistentNode("Root", new ConsistentValue("NaN", double.NaN), new ConsistentValue("Inf", double.PositiveInfinity));
            var second = new ConsistentNode("Root", new ConsistentValue("NaN", double.NaN), new ConsistentValue("Inf", double.PositiveInfinity));
            // As doubles NaN is not equal to itself, yet two NaN values count as no difference
            // here.
            Assert.Null(first.GetElementDiffTo(second));

            var list = new ConsistentValue("X", new[] { 1.0, 2.0 });
            Assert.Null(list.GetElementDiffTo(new ConsistentValue("X", new[] { 1.0, 2.0 })));
            Assert.Equal(DifferenceKind.Different, list.GetElementDiffTo(new ConsistentValue("X", new[] { 1.0, 3.0 })).Difference);

            // A null slot equals a null slot but not a string, so a, null against a, b is
            // Different.
            var names = new ConsistentValue("Names", new[] { "a", null });
            Assert.Null(names.GetElementDiffTo(new ConsistentValue("Names", new[] { "a", null })));
            Assert.Equal(DifferenceKind.Different, names.GetElementDiffTo(new ConsistentValue("Names", new[] { "a", "b" })).Difference);
        }

        [Fact]
        public void NodeComparedWithValueIsOfAnotherKind()
        {
            var node = new ConsistentNode("X");
            var value = new ConsistentValue("X", 1.0);

            Assert.Equal(DifferenceKind.AnotherKind, node.GetElementDiffTo(value).Difference);
            Assert.Equal(DifferenceKind.AnotherKind, value.GetElementDiffTo(node).Difference);
            // The kind mismatch is found from either side and for working copies too.
            Assert.Equal(DifferenceKind.AnotherKind, node.CreateWorking().GetElementDiffTo(value.CreateWorking()).Difference);
        }
    }
}
