/*
 * Exercises consistent trees and their working copies. Edits to a working copy stay out of the
 * consistent tree until Commit. Commit checks the elements first and refuses the whole commit on a
 * failure, recording each failing element with its message in LastCheckResult. Further tests cover
 * range and caller checks, read-only and disabled values, SimpleCommit and MetaCommit, child order
 * in sorted nodes, and deep cloning.
 */
using System;
using System.Linq;
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.DataModel.Messages;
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

            // Before Commit the consistent tree still holds 100.0.
            Assert.Equal(100.0, root.GetValue("Speed").Value);
            Assert.True(working.Commit());
            Assert.Equal(150.0, root.GetValue("Speed").Value);
            Assert.Equal(3.0, root.GetValue("Axes\\Y").Value);
            // Paths separate names with backslashes, and .. steps up to the parent, so
            // Axes\..\Serial reaches Serial on the root.
            Assert.Equal("SN-1", root.GetValue("Axes\\..\\Serial").Value);
        }

        [Fact]
        public void TypeMismatchRefusesTheCommitAndNamesTheElement()
        {
            var root = CreateTree();
            var working = root.CreateWorkingNode();
            var speed = (IWorkingValue)working["Speed"];

            // The setter accepts a string in a value holding a double. The mismatch only surfaces
            // when Commit checks.
            speed.Value = "fast";

            Assert.False(working.Commit());
            Assert.Equal(100.0, root.GetValue("Speed").Value);
            // The single entry pairs the Speed working copy with a TypeMismatch whose text names
            // the offending type.
            var failure = Assert.Single(working.LastCheckResult);
            Assert.Same(speed, failure.Key);
            Assert.IsType<TypeMismatch>(failure.Value);
            Assert.Contains("System.String", failure.Value.Text);
        }

        [Fact]
        public void ChildAddedAfterACheckIsCheckedBeforeTheCommit()
        {
            var root = CreateTree();
            var working = root.CreateWorkingNode();
            // This check passes. The refused commit below therefore shows that children added
            // after a check are still checked.
            Assert.Equal(CheckResultCode.Ok, working.Check());

            var feed = new ConsistentValue("Feed", 1.0).CreateWorkingValue();
            feed.Value = "fast";
            working.Add(feed);
            Assert.False(working.Commit());

            // With the bad child removed the tree checks Ok again. The second case repeats this
            // with a child put into the nested sorted node by Insert.
            working.Remove(feed);
            Assert.Equal(CheckResultCode.Ok, working.Check());
            var z = new ConsistentValue("Z", 1.0).CreateWorkingValue();
            z.Value = "wide";
            ((IWorkingSortedNode)working["Axes"]).Insert(0, z);
            Assert.False(working.Commit());
        }

        [Fact]
        public void RangeRefusalGivesTheRangeMessageElseAnUnspecifiedFailure()
        {
            // Speed's 250 is over its limit of 200 and yields its own message. Feed's 6 is over 5,
            // but its range has a null message, so an UnspecifiedCheckFailure is expected.
            var own = new Message("too fast");
            var root = new ConsistentNode("Root",
                new ConsistentValue("Speed", "rpm", 100.0, new MaximumRange(200, own)),
                new ConsistentValue("Feed", "mm", 1.0, new MaximumRange(5, null)));
            var working = root.CreateWorkingNode();
            ((IWorkingValue)working["Speed"]).Value = 250.0;
            ((IWorkingValue)working["Feed"]).Value = 6.0;

            // ForcedCheck fills LastCheckResult with one entry per failing value, two here.
            Assert.Equal(CheckResultCode.Error, working.ForcedCheck());

            Assert.Same(own, working.LastCheckResult.Single(r => r.Key.Name == "Speed").Value);
            Assert.IsType<UnspecifiedCheckFailure>(working.LastCheckResult.Single(r => r.Key.Name == "Feed").Value);
            Assert.False(working.Commit());
        }

        [Fact]
        public void FailingCallerCheckIsRecordedAndRefusesTheCommitUntilTheValueIsPutRight()
        {
            var root = CreateTree();
            // The caller check names the elements it reads by path. Its failure is recorded
            // against the working root, not against Speed.
            root.AddCheck(new NonNegativeCheck(root, new[] { "Speed" }));
            var working = root.CreateWorkingNode();

            ((IWorkingValue)working["Speed"]).Value = -1.0;

            Assert.Equal(CheckResultCode.Error, working.Check());
            Assert.Same(working, Assert.Single(working.LastCheckResult).Key);
            Assert.False(working.Commit());
            Assert.Equal(100.0, root.GetValue("Speed").Value);

            ((IWorkingValue)working["Speed"]).Value = 20.0;
            Assert.True(working.Commit());
            Assert.Equal(20.0, root.GetValue("Speed").Value);

            ((IWorkingValue)working["Axes\\Y"]).Value = "wide";
            Assert.False(working.Commit());
            Assert.Equal(2.0, root.GetValue("Axes\\Y").Value);
        }

        [Fact]
        public void ReadOnlyAndDisabledValuesTakeNoValueAndDisabledChecksOk()
        {
            // The first flag is Enabled and the second ReadOnly, as the saved and loaded Speed in
            // DataModelFactoryTests shows. Locked is therefore enabled but read-only, and Off is
            // disabled.
            var root = new ConsistentNode("Root",
                new ConsistentValue("Locked", "", true, true, 1.0, null),
                new ConsistentValue("Off", "", false, false, 1.0, null),
                new ConsistentValue("On", "", 1.0, new MaximumRange(5, null)),
                new ReadOnlyValue("Serial", "", "SN-1"));
            var working = root.CreateWorkingNode();

            // Setting Value throws on a read-only value, a disabled value and a ReadOnlyValue
            // alike.
            Assert.Throws<InvalidOperationException>(() => ((IWorkingValue)working["Locked"]).Value = 2.0);
            Assert.Throws<InvalidOperationException>(() => ((IWorkingValue)working["Off"]).Value = 2.0);
            Assert.Throws<InvalidOperationException>(() => ((IWorkingValue)working["Serial"]).Value = "SN-2");

            var on = (IWorkingValue)working["On"];
            on.Value = 9.0;
            // The copy holds 9, above its maximum of 5. Once it is disabled, even ForcedCheck
            // reports Ok.
            on.Enabled = false;
            Assert.Equal(CheckResultCode.Ok, on.ForcedCheck());
        }

        [Fact]
        public void SimpleCommitSkipsTheCheckAndMetaCommitWritesTheMetaData()
        {
            var root = CreateTree();
            var working = root.CreateWorkingNode();
            var speed = (IWorkingValue)working["Speed"];
            var range = new MaximumRange(10, null);

            speed.Value = "fast";
            speed.Unit = "1/s";
            speed.Range = range;
            speed.ReadOnly = true;
            speed.Enabled = false;

            // SimpleCommit copies the value without a check, so "fast" arrives, but the unit stays
            // rpm. Only MetaCommit writes unit, range, read-only and enabled.
            working.SimpleCommit();
            Assert.Equal("fast", root.GetValue("Speed").Value);
            Assert.Equal("rpm", root.GetValue("Speed").Unit);

            working.MetaCommit();
            var consistent = root.GetValue("Speed");
            Assert.Equal("1/s", consistent.Unit);
            Assert.Same(range, consistent.Range);
            Assert.True(consistent.ReadOnly);
            Assert.False(consistent.Enabled);
        }

        [Fact]
        public void SortedNodeKeepsOrderAfterInsertAndRemove()
        {
            var axes = new ConsistentSortedNode("Axes", new ConsistentValue("X", 1.0), new ConsistentValue("Y", 2.0));

            // Insert places the element at the given index. A at 0 goes first, and B at 2 lands
            // between X and Y.
            axes.Insert(0, new ConsistentValue("A", 0.0));
            axes.Insert(2, new ConsistentValue("B", 0.5));
            Assert.Equal(new[] { "A", "X", "B", "Y" }, axes.Names);

            axes.Remove("X");
            Assert.Equal(new[] { "A", "B", "Y" }, axes.Names);
            Assert.Equal(new[] { "A", "B", "Y" }, axes.CreateWorkingNode().Names);
        }

        [Fact]
        public void SortedNodeReplacesRemovesAndClearsOnlyItsOwnChildren()
        {
            var x = new ConsistentValue("X", 1.0);
            var y = new ConsistentValue("Y", 2.0);
            var axes = new ConsistentSortedNode("Axes", x, y);
            var foreignY = new ConsistentValue("Y", 0.0);
            var other = new ConsistentSortedNode("Other", new ConsistentValue("A", 0.0), foreignY);

            // Remove by element only takes the node's own child. A same-named Y of another node is
            // refused and stays with its parent.
            Assert.False(axes.Remove(foreignY));
            Assert.Same(other, foreignY.Parent);
            Assert.Equal(new[] { "A", "Y" }, other.Names);
            Assert.Equal(new[] { "X", "Y" }, axes.Names);

            var z = new ConsistentValue("Z", 3.0);
            // Replacing by index clears the old child's Parent, as replacing by name does below.
            axes[0] = z;
            Assert.Null(x.Parent);
            Assert.False(axes.Contains("X"));
            Assert.Equal(new[] { "Z", "Y" }, axes.Names);

            var newY = new ConsistentValue("Y", 4.0);
            axes["Y"] = newY;
            Assert.Null(y.Parent);
            Assert.Equal(new IConsistentElement[] { z, newY }, axes.ToArray());

            // Clear detaches the children, so z can then join another node.
            axes.Clear();
            Assert.Null(z.Parent);
            other.Add(z);
            Assert.Equal(new[] { "A", "Y", "Z" }, other.Names);
        }

        [Fact]
        public void WorkingSortedNodeReplacesRemovesAndClearsOnlyItsOwnChildren()
        {
            var root = CreateTree();
            var working = root.CreateWorkingNode();
            var axes = (WorkingSortedNode)working["Axes"];
            var other = (WorkingSortedNode)new ConsistentSortedNode("Other", new ConsistentValue("A", 0.0), new ConsistentValue("Y", 0.0)).CreateWorking();
            var x = axes["X"];
            var y = axes["Y"];
            var foreignY = other["Y"];

            // IndexOf matches by element, not by name, so the other node's Y gives -1 although
            // axes holds a Y.
            Assert.Equal(-1, axes.IndexOf(foreignY));
            Assert.False(axes.Remove(foreignY));
            Assert.Same(other, foreignY.Parent);
            Assert.Equal(new[] { "A", "Y" }, other.Names);
            Assert.Equal(new[] { "X", "Y" }, axes.Names);

            var z = new ConsistentValue("Z", 3.0).CreateWorking();
            axes[0] = z;
            Assert.Null(x.Parent);
            Assert.False(axes.Contains("X"));
            Assert.Equal(new[] { "Z", "Y" }, axes.Names);

            var newY = new ConsistentValue("Y", 4.0).CreateWorking();
            axes["Y"] = newY;
            Assert.Null(y.Parent);
            Assert.Equal(new[] { z, newY }, axes.ToArray());

            axes.Clear();
            Assert.Null(z.Parent);
            other.Add(z);
            Assert.Equal(new[] { "A", "Y", "Z" }, other.Names);
        }

        [Fact]
        public void CloneIsADeepCopy()
        {
            var root = CreateTree();

            ((ConsistentValue)root.GetValue("Speed")).Unit = null;

            // Changing a value or removing a child in the clone leaves the original as it was, and
            // the null unit survives the copy.
            var clone = (ConsistentNode)root.Clone();
            ((ConsistentValue)clone.GetValue("Axes\\X")).ValueDirectAccess = 5.0;
            clone.GetNode("Axes").Remove("Y");

            Assert.NotSame(root.GetNode("Axes"), clone.GetNode("Axes"));
            Assert.Equal(1.0, root.GetValue("Axes\\X").Value);
            Assert.Equal(new[] { "X", "Y" }, root.GetNode("Axes").Names);
            Assert.Equal("SN-1", clone.GetValue("Serial").Value);
            Assert.Null(clone.GetValue("Speed").Unit);
        }
    }
}
