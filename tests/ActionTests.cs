/*
 * Checks the ActionEvent hook of consistent values. A handler attached to a value is expected to
 * see the events raised while a working copy is created, edited, checked and committed, and while
 * a ProxyManager2 syncs its edits back. A handler may also replace the value a working copy reads.
 * A detached handler leaves no entry in the element's Actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.DataModel;
using torneTec.HostCoreServer.DataModelActions;
using Xunit;

namespace HostCoreServer.Tests
{
    public class ActionTests
    {
        [Fact]
        public void AttachedHandlerReceivesTheEventsOfTheWorkingCopyAndTheSync()
        {
            var speed = new ConsistentValue("Speed", "rpm", 100.0);
            var root = new ConsistentNode("Root", speed);
            var received = new List<ActionEventArgs>();
            speed.ActionEvent += (sender, args) => received.Add(args);

            var working = root.CreateWorkingNode();
            ((IWorkingValue)working["Speed"]).Value = 150.0;
            Assert.True(working.Commit());

            Assert.Contains(received, args => args.Target == ActionTarget.ValueCreated);
            // Exactly one change event is expected: it carries the consistent value 100 and the
            // new value 150.
            var changed = received.OfType<ValueChangedActionEventArgs>().Single();
            Assert.Equal(100.0, changed.OldValue);
            Assert.Equal(150.0, changed.NewValue);
            Assert.Equal(CheckResultCode.Ok, received.OfType<ValueCheckedActionEventArgs>().Single().Result);
            // Committed is expected last, after the creation, change and check events.
            Assert.Equal(ActionTarget.Committed, received.Last().Target);

            using (var proxy = new ProxyManager2(root))
            {
                ((IWorkingValue)((IWorkingNode)proxy.CreateWorking())["Speed"]).Value = 175.0;
                // Clearing after the proxy edit leaves only the events raised by UpdateConsistent.
                received.Clear();
                proxy.UpdateConsistent();
            }
            // The sync reports a set event, not a change event. It goes from the 150 left by the
            // first commit to the 175 from the proxy.
            var set = received.OfType<ValueSetActionEventArgs>().Single();
            Assert.Equal(150.0, set.OldValue);
            Assert.Equal(175.0, set.NewValue);
        }

        [Fact]
        public void ValueReadHandlerReplacesTheValueRead()
        {
            var speed = new ConsistentValue("Speed", 100.0);
            var serial = new ReadOnlyValue("Serial", "", "SN-1");
            EventHandler<ActionEventArgs> replace = (sender, args) =>
            {
                if (args is ValueReadActionEventArgs read)
                    read.Value = "replaced";
            };
            speed.ActionEvent += replace;
            serial.ActionEvent += replace;

            // One handler serves both a ConsistentValue and a ReadOnlyValue. The working copies of
            // both read "replaced" instead of 100.0 and SN-1.
            Assert.Equal("replaced", ((IWorkingValue)speed.CreateWorking()).Value);
            Assert.Equal("replaced", ((IWorkingValue)serial.CreateWorking()).Value);
        }

        [Fact]
        public void DetachedHandlerIsNotCalled()
        {
            var speed = new ConsistentValue("Speed", 100.0);
            var calls = 0;
            EventHandler<ActionEventArgs> count = (sender, args) => calls++;
            speed.ActionEvent += count;
            speed.ActionEvent -= count;

            var working = (IWorkingValue)speed.CreateWorking();
            working.Value = 150.0;
            Assert.True(working.Commit());

            Assert.Equal(0, calls);
            // Removing the only handler also leaves the element's Actions list empty.
            Assert.Empty(((IConsistentElementAccess)speed).Actions);
        }
    }
}
