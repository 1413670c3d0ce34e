using System.Collections.Generic;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// A difference between two elements, holding the differences of their children.
    /// </summary>
    public interface IElementDiff<Element> : IList<IElementDiff<Element>>
    {
        /// <summary>
        /// Different covers both changed values and changed children; the diffs of the children are
        /// the list items.
        /// </summary>
        DifferenceKind Difference { get; }

        Element NewElement { get; }

        Element OldElement { get; }
    }

    /// <summary>
    /// How two elements differ.
    /// </summary>
    public enum DifferenceKind
    {
        /// <summary>The values or the children differ.</summary>
        Different,

        /// <summary>One element is a node, the other a value.</summary>
        AnotherKind,

        /// <summary>The element is only in the second node.</summary>
        New,

        /// <summary>The element is only in the first node.</summary>
        Deleted,
    }
}
