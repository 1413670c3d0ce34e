using System.Collections.Generic;
using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// An element of the working copy of a consistent data model.
    /// </summary>
    public interface IWorkingElement
    {
        IConsistentElement ConsistentElement { get; }

        bool Enabled { get; set; }

        /// <summary>
        /// In WorkingElement, each Check call adds its failures to this container without clearing
        /// it first. ResetLastCheckResult is the only way to empty it.
        /// </summary>
        CheckResultContainer LastCheckResult { get; }

        string Name { get; }

        IWorkingElement Parent { get; set; }

        IDictionary<string, object> Tags { get; }

        /// <summary>
        /// Returns the failing codes OR'd together. Returns Ok when no check fails or when there
        /// are no checks.
        /// </summary>
        CheckResultCode Check();

        bool Commit();

        CheckResultCode ForcedCheck();

        IElementDiff<IWorkingElement> GetElementDiffTo(IWorkingElement element);

        /// <summary>
        /// WorkingElement only writes the Enabled flag back here.
        /// </summary>
        void MetaCommit();

        void SimpleCommit();
    }

    /// <summary>
    /// A node of the working copy.
    /// </summary>
    public interface IWorkingNode : IWorkingElement, INamedElementCollection<IWorkingElement>
    {
    }

    /// <summary>
    /// A node of the working copy whose children keep their position.
    /// </summary>
    public interface IWorkingSortedNode : IWorkingNode
    {
        int IndexOf(string name);

        void Insert(int index, IWorkingElement item);
    }

    /// <summary>
    /// A value of the working copy.
    /// </summary>
    public interface IWorkingValue : IWorkingElement
    {
        IRange Range { get; set; }

        bool ReadOnly { get; set; }

        string Unit { get; set; }

        object Value { get; set; }
    }

    /// <summary>
    /// A range a working value is checked against; handed in by the caller.
    /// </summary>
    public interface IRange
    {
        /// <summary>
        /// Gets the message of the last failed check, or <see langword="null"/>.
        /// </summary>
        Message LastCheckMessage { get; }

        /// <summary>
        /// When this returns false, LastCheckMessage holds the reason.
        /// </summary>
        bool Check(IWorkingValue value);
    }

    /// <summary>
    /// A check of a working element; handed in by the caller. The data model factory creates it
    /// through a constructor taking the checked element and the relative paths of the referenced elements.
    /// </summary>
    public interface ICheck
    {
        IEnumerable<IConsistentElement> ReferencedElements { get; }

        /// <summary>
        /// WorkingElement.Check counts any result other than Ok as a failure and ORs it into its
        /// own result.
        /// </summary>
        CheckResultCode Check(IWorkingElement element);
    }
}
