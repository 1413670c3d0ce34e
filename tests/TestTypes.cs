using System.Collections.Generic;
using System.Linq;
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer;
using torneTec.HostCoreServer.DataModelActions;

namespace HostCoreServer.Tests
{
    /// <summary>A caller's check: the referenced children of a node must not be negative.</summary>
    public class NonNegativeCheck : ICheck
    {
        private readonly IConsistentElement element;
        private readonly string[] references;

        public NonNegativeCheck(IConsistentElement element, string[] references)
        {
            this.element = element;
            this.references = references;
        }

        public IEnumerable<IConsistentElement> ReferencedElements
        {
            // Paths are looked up under the consistent element, which must therefore be a node.
            get { return references.Select(path => ((IConsistentNode)element)[path]); }
        }

        public CheckResultCode Check(IWorkingElement working)
        {
            // The unboxing cast needs each referenced value to hold exactly a double; any other
            // type throws InvalidCastException.
            bool ok = references.All(path => (double)((IWorkingValue)((IWorkingNode)working)[path]).Value >= 0);
            return ok ? CheckResultCode.Ok : CheckResultCode.Error;
        }
    }

    /// <summary>A caller's range: values up to a maximum.</summary>
    public class MaximumRange : IRange
    {
        private readonly double maximum;

        public MaximumRange(double maximum, Message message)
        {
            this.maximum = maximum;
            // The message is fixed here and returned whatever Check returns.
            LastCheckMessage = message;
        }

        public Message LastCheckMessage { get; }

        public bool Check(IWorkingValue value)
        {
            return (double)value.Value <= maximum;
        }
    }

    /// <summary>A caller's range that a data model file names: values up to a whole maximum.</summary>
    public class WholeMaximumRange : IRange
    {
        private readonly int maximum;

        /// <summary>
        /// This constructor is the one the data model factory calls, with the int a data model file
        /// gives.
        /// </summary>
        [DataModelFactoryConstructor]
        public WholeMaximumRange(int maximum)
        {
            this.maximum = maximum;
        }

        public Message LastCheckMessage
        {
            // This range carries no message.
            get { return null; }
        }

        public bool Check(IWorkingValue value)
        {
            return (double)value.Value <= maximum;
        }
    }

    /// <summary>Static actions, as the data model factory saves them, recording what they received.</summary>
    public static class RecordingActions
    {
        /// <summary>
        /// Static, so entries from every call pile up for the life of the process unless a caller
        /// clears the list.
        /// </summary>
        public static readonly List<string> Received = new List<string>();

        public static void First(object sender, ActionEventArgs args)
        {
            Received.Add("First " + args.Target);
        }

        public static void Second(object sender, ActionEventArgs args)
        {
            Received.Add("Second " + args.Target);
        }
    }
}
