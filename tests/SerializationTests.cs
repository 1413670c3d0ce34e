/*
 * Round-trips trees through serialize nodes and through DataContractSerializer. Reading a written
 * tree into an existing node reuses matching children and creates missing ones from the stream. It
 * also restores Version and MigrateId, and it refuses a root of another name. DataModelSerializer,
 * driven by SerializingMode flags, builds the whole element tree itself with the saved types.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.DataModel;
using Xunit;

namespace HostCoreServer.Tests
{
    public class SerializationTests
    {
        private static ConsistentVersionNode CreateTree()
        {
            var root = new ConsistentVersionNode("Root", 2, "m7");
            root.Add(new ConsistentValue("Speed", "rpm", 100.0));
            root.Add(new ReadOnlyValue("Serial", "", "SN-1"));
            root.Add(new ConsistentSortedNode("Axes", new ConsistentValue("Y", new[] { 1.0, 2.0 }), new ConsistentValue("X", 1.0)));
            return root;
        }

        [Fact]
        public void Version1TreeIsReadBackIntoAFreshNode()
        {
            var root = CreateTree();
            var node = new CoreSerializeNodeClass("DataModel");
            root.Write(node);

            // The reading node already holds a Speed. Read must fill that same instance, while
            // Serial and Axes are created from the stream.
            var existing = new ConsistentValue("Speed", "rpm", 0.0);
            var read = new ConsistentVersionNode("Root");
            read.Add(existing);
            read.Read(node);

            Assert.Null(read.GetElementDiffTo(root));
            Assert.Same(existing, read.GetValue("Speed"));
            Assert.IsType<ReadOnlyValue>(read.GetValue("Serial"));
            Assert.IsType<ReadOnlyValue>(read.GetValue("Axes\\X"));
            Assert.Equal(new[] { "Y", "X" }, read.GetNode("Axes").Names);
            Assert.Equal(2, read.Version);
            Assert.Equal("m7", read.MigrateId);
        }

        [Fact]
        public void Version1ArraysWithAnEmptySlotAreReadBack()
        {
            var root = new ConsistentNode("Root", new ConsistentValue("Names", new[] { "a", null }), new ConsistentValue("Mixed", new object[] { 1, null }));
            var node = new CoreSerializeNodeClass("DataModel");
            root.Write(node);

            // Names starts as an int, so the read must replace it with the saved string array.
            // Mixed is created from the stream.
            var read = new ConsistentNode("Root", new ConsistentValue("Names", 0));
            read.Read(node);

            Assert.Equal(new[] { "a", null }, Assert.IsType<string[]>(read.GetValue("Names").Value));
            Assert.Equal(new object[] { 1, null }, Assert.IsType<object[]>(read.GetValue("Mixed").Value));
        }

        [Fact]
        public void SerializableNodeKeepsItsChildren()
        {
            var root = new ConsistentNode("Root", new ConsistentValue("Speed", "rpm", 100.0));
            // PreserveObjectReferences writes the child's link back to its parent as a reference,
            // so the read child's Parent is the read root itself. KnownTypes lists child types the
            // declared type does not reveal.
            var settings = new DataContractSerializerSettings { PreserveObjectReferences = true, KnownTypes = new[] { typeof(ConsistentValue) } };
            var serializer = new DataContractSerializer(typeof(ConsistentNode), settings);
            var stream = new MemoryStream();
            serializer.WriteObject(stream, root);
            stream.Position = 0;

            var read = (ConsistentNode)serializer.ReadObject(stream);

            Assert.Equal(100.0, read.GetValue("Speed").Value);
            Assert.Same(read, read.GetValue("Speed").Parent);

            var working = (WorkingNode)root.CreateWorking();
            settings.KnownTypes = new[] { typeof(ConsistentNode), typeof(ConsistentValue), typeof(WorkingValue) };
            serializer = new DataContractSerializer(typeof(WorkingNode), settings);
            stream = new MemoryStream();
            serializer.WriteObject(stream, working);
            stream.Position = 0;

            var readWorking = (WorkingNode)serializer.ReadObject(stream);

            Assert.Equal(100.0, readWorking.GetValue("Speed").Value);
            Assert.Same(readWorking, readWorking.GetValue("Speed").Parent);
        }

        [Fact]
        public void Version1NodeOfAnotherNameIsRefused()
        {
            var node = new CoreSerializeNodeClass("DataModel");
            CreateTree().Write(node);

            // A tree written under Root cannot be read into a node named Other.
            Assert.Throws<InconsistentDataModelException>(() => new ConsistentNode("Other").Read(node));
        }

        [Fact]
        public void Version2TreeIsReadBackWithItsRealTypes()
        {
            var root = CreateTree();
            root.GetValue("Speed").Tags["Owner"] = "line 1";
            ((ConsistentValue)root.GetValue("Speed")).ReadOnly = true;
            // The flags choose what is written. Unit, ReadOnly, Enabled and Tags are on so the
            // assertions can see them survive.
            var mode = SerializingMode.Enabled | SerializingMode.Tags | SerializingMode.ConsistentValues | SerializingMode.Unit | SerializingMode.ReadOnly;
            var node = new CoreSerializeNodeClass("DataModel");
            new DataModelSerializer(mode) { Element = root }.Write(node);

            var serializer = new DataModelSerializer(mode);
            // The reading serializer starts with no Element and creates one of the saved root
            // type.
            serializer.Read(node);

            var read = Assert.IsType<ConsistentVersionNode>(serializer.Element);
            Assert.Null(read.GetElementDiffTo(root));
            Assert.Equal(2, read.Version);
            Assert.Equal("m7", read.MigrateId);
            var speed = Assert.IsType<ConsistentValue>(read.GetValue("Speed"));
            Assert.Equal("rpm", speed.Unit);
            Assert.True(speed.ReadOnly);
            Assert.True(speed.Enabled);
            Assert.Equal("line 1", speed.Tags["Owner"]);
            Assert.IsType<ReadOnlyValue>(read.GetValue("Serial"));
            Assert.Equal(new[] { "Y", "X" }, read.GetNode("Axes").Names);

            // A serializer whose Element was never set refuses to write.
            Assert.Throws<InvalidOperationException>(() => new DataModelSerializer(mode).Write(node));
        }
    }
}
