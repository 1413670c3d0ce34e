using torneTec.HostCoreServer;
using Xunit;

namespace HostCoreServer.Tests
{
    public class ConsistentModelTests
    {
        private static ConsistentNode CreateTree()
        {
            return new ConsistentNode("Root",
                new ConsistentValue("Speed", "rpm", 100.0),
                new ReadOnlyValue("Serial", "", "SN-1"),
                new ConsistentSortedNode("Axes", new ConsistentValue("X", "mm", 1.0), new ConsistentValue("Y", "mm", 2.0)));
        }

        [Fact]
        public void WorkingCopyChangesAreCommittedToTheConsistentTree()
        {
            var root = CreateTree();
            var working = root.CreateWorkingNode();

            ((IWorkingValue)working["Speed"]).Value = 150.0;
            ((IWorkingValue)working["Axes\\Y"]).Value = 3.0;

            Assert.Equal(100.0, root.GetValue("Speed").Value);
            Assert.True(working.Commit());
            Assert.Equal(150.0, root.GetValue("Speed").Value);
            Assert.Equal(3.0, root.GetValue("Axes\\Y").Value);
            Assert.Equal("SN-1", root.GetValue("Axes\\..\\Serial").Value);
        }
    }
}
