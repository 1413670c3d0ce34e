/*
 * Records one difference between an old and a new element along with its DifferenceKind; because
 * it is also a collection of IElementDiff, it can hold the differences of child elements and so
 * form a diff tree.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace torneTec.HostCoreServer
{
    [DebuggerDisplay("Old = {oldElement.Name} New = {newElement.Name} Diff = {difference}")]
    [Serializable]
    public class ElementDiff<Element> : Collection<IElementDiff<Element>>, IElementDiff<Element>
    {
        DifferenceKind difference;

        public DifferenceKind Difference
        {
            get
            {
                return this.difference;
            }
        }

        Element newElement;
        public Element NewElement
        {
            get
            {
                return newElement;
            }
        }

        Element oldElement;
        public Element OldElement
        {
            get
            {
                return oldElement;
            }
        }

        /// <summary>
        /// Starts with no child diffs; the arguments are stored as given, without checks.
        /// </summary>
        public ElementDiff(Element oldElement, Element newElement, DifferenceKind difference)
        {
            this.oldElement = oldElement;
            this.newElement = newElement;
            this.difference = difference;
        }
    }
}
