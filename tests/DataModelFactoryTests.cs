/*
 * Saves trees to a temporary file with DataModelFactory and loads them back, plain and compressed.
 * A loaded tree must show no difference from the saved one, and its checks and action handlers
 * must come back attached. A broken file must fail with a DataModelFactoryException whose message
 * names the file and the line. The handlers come from RecordingActions, which logs calls into a
 * shared static Received list.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using torneTec.HostCoreServer;
using Xunit;

namespace HostCoreServer.Tests
{
    public class DataModelFactoryTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the file, each test writes over it, and Dispose deletes it.
        /// </summary>
        private readonly string path = Path.GetTempFileName();

        public DataModelFactoryTests()
        {
            // Received is static, so it is emptied before each test to keep one test's handler
            // calls out of the next.
            RecordingActions.Received.Clear();
        }

        public void Dispose()
        {
            File.Delete(path);
        }

        private static ConsistentVersionNode CreateTree()
        {
            var root = new ConsistentVersionNode("Root", 3, "m1");
            root.Add(new ConsistentValue("Speed", "rpm", false, true, 1.5, null));
            root.Add(new ConsistentValue("Count", 7));
            root.Add(new ConsistentValue("Label", "text"));
            root.Add(new ConsistentValue("On", true));
            root.Add(new ConsistentValue("Points", new[] { 1.0, 2.5 }));
            root.Add(new ReadOnlyValue("Serial", "", true, "SN-1"));
            root.Add(new ConsistentSortedNode("Axes", new ConsistentValue("Y", 2.0), new ConsistentValue("X", 1.0)));
            return root;
        }

        [Fact]
        public void SavedModelLoadsBackWithItsChecksAndActions()
        {
            var root = CreateTree();
            root.AddCheck(new NonNegativeCheck(root, new[] { "Count" }));
            root.GetValue("Count").ActionEvent += RecordingActions.First;

            new DataModelFactory().SaveDataModel(path, new IConsistentElement[] { root }, false);
            var elements = (IConsistentElement[])((IComDataModelFactory)new DataModelFactory()).LoadDataModel(path);
            var loaded = (ConsistentVersionNode)elements.Single();

            // GetElementDiffTo returns null when it finds no difference.
            Assert.Null(loaded.GetElementDiffTo(root));
            Assert.Equal(3, loaded.Version);
            Assert.Equal("m1", loaded.MigrateId);
            Assert.False(loaded.GetValue("Speed").Enabled);
            Assert.True(loaded.GetValue("Speed").ReadOnly);
            Assert.Equal("rpm", loaded.GetValue("Speed").Unit);
            Assert.IsType<ReadOnlyValue>(loaded.GetValue("Serial"));
            Assert.Equal(new[] { "Y", "X" }, loaded.GetNode("Axes").Names);

            var check = Assert.IsType<NonNegativeCheck>(Assert.Single(((IConsistentElementAccess)loaded).Checks));
            // The loaded check must reference the loaded Count, not the Count of the saved tree.
            Assert.Same(loaded.GetValue("Count"), Assert.Single(check.ReferencedElements));

            var count = (IWorkingValue)loaded.GetValue("Count").CreateWorking();
            count.Value = 8;
            // Editing the loaded Count reaches the handler, so the handler was stored with the
            // model and attached again on load.
            Assert.Contains("First ValueChanged", RecordingActions.Received);
        }

        [Fact]
        public void CompressedModelLoadsBack()
        {
            var root = CreateTree();

            new DataModelFactory().SaveDataModel(path, new IConsistentElement[] { root }, true);

            // A compressed save must begin with the two fixed header bytes the test expects.
            Assert.Equal(new byte[] { 31, 139 }, File.ReadAllBytes(path).Take(2));
            Assert.Null(new DataModelFactory().LoadDataModel(path).Single().GetElementDiffTo(root));
        }

        [Fact]
        public void TwoActionsOnOneElementBothSurvive()
        {
            var value = new ConsistentValue("Speed", 1.0);
            value.ActionEvent += RecordingActions.First;
            value.ActionEvent += RecordingActions.Second;

            new DataModelFactory().SaveDataModel(path, new IConsistentElement[] { value }, false);
            ((IWorkingValue)new DataModelFactory().LoadDataModel(path).Single().CreateWorking()).Value = 2.0;

            Assert.Contains("First ValueChanged", RecordingActions.Received);
            Assert.Contains("Second ValueChanged", RecordingActions.Received);
        }

        [Theory]
        [InlineData("<Model />", "The root element is not DataModel")]
        [InlineData("<DataModel><TypeMap><Type name=\"Node\">torneTec.HostCoreServer.ConsistentNode, HostCoreServer</Type></TypeMap>"
            + "<Elements><Node name=\"Root\">\n<Bogus /></Node></Elements></DataModel>", "Unknown element 'Bogus'")]
        [InlineData("<DataModel><TypeMap><Type name=\"Value\">torneTec.HostCoreServer.ConsistentValue, HostCoreServer</Type></TypeMap>"
            + "<Elements><Value name=\"Speed\" Unit=\"\" Enabled=\"True\" ReadOnly=\"False\" Value=\"System.Double, System.Private.CoreLib:1\" Range=\"\">\n"
            + "<Value name=\"X\" Unit=\"\" Enabled=\"True\" ReadOnly=\"False\" Value=\"System.Double, System.Private.CoreLib:2\" Range=\"\" /></Value></Elements></DataModel>", "Unknown element 'Value'")]
        [InlineData("<DataModel><TypeMap><Type name=\"Value\">torneTec.HostCoreServer.ConsistentValue, HostCoreServer</Type></TypeMap>"
            + "<Elements><Value name=\"Speed\" Unit=\"\" Enabled=\"True\" ReadOnly=\"False\" Value=\"System.Double, System.Private.CoreLib:1\" "
            + "Range=\"HostCoreServer.Tests.WholeMaximumRange, HostCoreServer.Tests:five\" /></Elements></DataModel>", "'five'")]
        public void BadFileFailsNamingFileAndLine(string xml, string text)
        {
            File.WriteAllText(path, xml);

            // The load runs on a task with a 30 second limit. A reader stuck on a bad file then
            // fails the test instead of hanging it.
            var load = Task.Run(() => new DataModelFactory().LoadDataModel(path));
            Assert.True(Task.WaitAny(new Task[] { load }, TimeSpan.FromSeconds(30)) == 0, "the load does not end");
            var error = Assert.IsType<DataModelFactoryException>(load.Exception?.InnerException);

            Assert.Contains(text, error.Message);
            Assert.StartsWith(path + "(" + (xml.Contains('\n') ? 2 : 1) + ")", error.Message);
        }
    }
}
