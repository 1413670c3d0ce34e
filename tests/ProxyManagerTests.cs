/*
 * Exercises ProxyManager2, which stands over a consistent root. Adds, inserts, removes and value
 * edits made through the proxy stay out of the consistent tree until UpdateConsistent applies them
 * and raises ConsistentUpdated. While alive the proxy records itself in the root's Tags, and
 * disposing it removes that entry.
 */
using System;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.DataModel;
using Xunit;

namespace HostCoreServer.Tests
{
    public class ProxyManagerTests
    {
        private static ConsistentNode CreateTree()
        {
            return new ConsistentNode("Root",
                new ConsistentValue("Speed", 100.0),
                new ConsistentValue("Old", 1.0),
                new ConsistentSortedNode("Axes", new ConsistentValue("X", 1.0), new ConsistentValue("Y", 2.0)));
        }

        [Fact]
        public void EditsThroughTheProxyAreSyncedIntoTheConsistentTree()
        {
            var root = CreateTree();
            var updated = false;
            using (var proxy = new ProxyManager2(root))
            {
                proxy.ConsistentUpdated += (sender, args) => updated = true;
                var feed = (IWorkingValue)proxy.Add("Root", new ConsistentValue("Feed", 5.0));
                // Z goes to index 1, after X, and A then goes to index 2, after Z. The sync gives
                // X, Z, A, Y.
                proxy.Insert("Root\\Axes", 1, new ConsistentValue("Z", 3.0));
                proxy.Insert("Root\\Axes", 2, new ConsistentValue("A", 4.0));
                proxy.Remove("Root\\Old");
                feed.Value = 6.0;
                ((IWorkingValue)((IWorkingNode)proxy.CreateWorking())["Speed"]).Value = 150.0;

                // The removal has not yet reached the consistent tree.
                Assert.True(root.Contains("Old"));
                proxy.UpdateConsistent();

                Assert.Same(proxy, Assert.Single(root.Tags).Value);
            }

            Assert.True(updated);
            Assert.Empty(root.Tags);
            Assert.False(root.Contains("Old"));
            Assert.Equal(6.0, root.GetValue("Feed").Value);
            Assert.Equal(150.0, root.GetValue("Speed").Value);
            Assert.Equal(new[] { "X", "Z", "A", "Y" }, root.GetNode("Axes").Names);
        }

        [Fact]
        public void PathWithAnotherRootNameIsRefused()
        {
            using (var proxy = new ProxyManager2(CreateTree()))
            {
                // Paths must begin with the root's name, so a path under Other throws
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => proxy.ContainsElement("Other\\Speed"));
            }
        }

        [Fact]
        public void OriginalStaysWithItsOldParentAfterTheSync()
        {
            var root = CreateTree();
            var shared = new ConsistentValue("Shared", 1.0);
            var other = new ConsistentNode("Other", shared);
            using (var proxy = new ProxyManager2(root))
            {
                ((IWorkingValue)proxy.AddOriginal("Root", shared)).Value = 2.0;
                proxy.UpdateConsistent();
            }

            Assert.Same(other, shared.Parent);
            Assert.False(root.Contains("Shared"));
            Assert.Equal(2.0, shared.Value);
        }
    }
}
