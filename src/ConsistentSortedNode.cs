using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// <para>Represents a node that can be accessed by position.</para>
    /// </summary>
    /// <remarks>
    /// [Note:] In comparison to a normal <see cref="ConsistentNode"/> a <b>ConsistentSortedNode</b> additionally implements the <see cref="System.Collections.Generic.IList&lt;IConsistentElement>"/> interface.
    /// So every <see cref="IConsistentElement"/> object that have a Tags property use it to store the information where exactly it is located inside the node.
    /// </remarks>
    [Serializable]
    public class ConsistentSortedNode : ConsistentElement, IConsistentSortedNode, IList<IConsistentElement>, ICoreSerialize
    {
        #region Fields

        /// <summary>
        /// The tag key under which each child stores its position key in this node. IndexOf and
        /// Remove read it back, so it must stay in step with order.
        /// </summary>
        private const string indexTagName = "__Index";

        /// <summary>
        /// The children by name, plus the reserved entries "." (this node) and ".." (the parent)
        /// used for path lookups.
        /// </summary>
        private readonly Dictionary<string, IConsistentElement> elements = new Dictionary<string, IConsistentElement>();
        /// <summary>
        /// Maps a position key to a child name. Keys stay ascending but may have gaps after
        /// removals: removing position 1 from 0, 1, 2 leaves keys 0 and 2. The reserved entries are
        /// never in here.
        /// </summary>
        private readonly SortedList<int, string> order = new SortedList<int, string>();

        #endregion

        #region Constructors

        /// <summary>
        /// <para>Creates a deep copy of an instance of the ConsistentSortedNode class.</para>
        /// </summary>
        /// <param name="source">The source to copy from.</param>
        public ConsistentSortedNode(ConsistentSortedNode source)
            : base(source)
        {
            // The reserved entries are set before inserting, so no clone is placed under "." or
            // "..".
            elements.Add(".", this);
            elements.Add("..", null);

            // The source is walked in ascending position order, and each clone goes to the same
            // position key, so gaps are kept and no shifting occurs. Children that are not
            // ICloneable are skipped.
            foreach (IConsistentElement child in source)
            {
                ICloneable cloneable = child as ICloneable;
                if (cloneable == null)
                    continue;
                Insert(source.IndexOf(child), (IConsistentElement)cloneable.Clone());
            }
        }

        /// <summary>
        /// <para>Creates an instance of the ConsistentSortedNode class with a set of children.</para>
        /// </summary>
        /// <param name="name">Name of the node.</param>
        /// <param name="children">The children of the new node.</param>
        public ConsistentSortedNode(string name, params IConsistentElement[] children)
            : base(name)
        {
            elements.Add(".", this);
            elements.Add("..", null);

            foreach (IConsistentElement child in children)
            {
                Add(child);
            }
        }

        /// <summary>
        /// <para>Creates an instance of the ConsistentSortedNode for deserialization.</para>
        /// </summary>
        /// <param name="name">Name of the node.</param>
        /// <param name="node">The node to read from.</param>
        /// <remarks>[Note:] This constructor is only public for supporting COM-Interop and should not be used by programmers.</remarks>
        [CLSCompliant(false)]
        public ConsistentSortedNode(string name, ICoreSerializeNode node)
            : base(name)
        {
            // The node argument is not read here. CreateElement builds instances through this
            // signature, and Read then fills in the children.
            elements.Add(".", this);
            elements.Add("..", null);
        }


        /// <summary>
        /// <para>Creates a new instance of the ConsistentSortedNode class.</para>
        /// </summary>
        /// <param name="name">Name of this <see cref="ConsistentElement"/>.</param>
        [DataModelFactoryConstructor]
        public ConsistentSortedNode(string name)
            : base(name)
        {
            elements.Add(".", this);
            elements.Add("..", null);
        }

        #endregion

        #region Properties

        /// <summary>
        /// <para>Gets the number of elements contained in the <see cref="ConsistentSortedNode"/>.</para>
        /// </summary>
        /// <value>The number of elements contained in the <see cref="ConsistentSortedNode"/>.</value>
        public int Count
        {
            // Counts only the entries in order, so the reserved entries never count.
            get { return order.Count; }
        }


        /// <summary>
        /// <para>Gets a value indicating whether the data model node object is read-only.</para>
        /// </summary>
        /// <value>Always returns <c>false</c>.</value>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// <para>Gets and sets the child at the specified name.</para>
        /// </summary>
        /// <value>The child at the specified name.</value>
        /// <exception cref="ArgumentNullException">Attempted to set the <paramref name="value"/>: A null reference is not a valid value (<c>Nothing</c> in Visual Basic).</exception>
        /// <exception cref="ArgumentOutOfRangeException">Attempted to set the <paramref name="value"/> with different name than the key or trying to get an element with a nonexistent name.</exception>
        public IConsistentElement this[string name]
        {
            get
            {
                IConsistentElement ce;
                if (TryGetElement(name, out ce))
                    return ce;

                throw new ArgumentOutOfRangeException("name");
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                // The dictionary key must equal the child's name, because Contains and Remove look
                // children up by their Name.
                if (name != value.Name)
                    throw new ArgumentOutOfRangeException("name");

                // Detaches the value from its current parent when that parent is a collection, so
                // it is never listed under two nodes.
                ICollection<IConsistentElement> ic = value.Parent as ICollection<IConsistentElement>;
                if (ic != null)
                    ic.Remove(value);
                // The old child of that name is removed from both maps, so the replacement never
                // keeps the old position.
                Remove(name);

                // Appends after the highest key, not at Count. With keys 0 and 2 the new key is 3;
                // with no children it is 0.
                int index = 0;
                if (Count != 0)
                {
                    int lastIndex = order.Count - 1;
                    index = order.Keys[lastIndex] + 1;
                }
                order[index] = value.Name;
                value.Tags[indexTagName] = index;
                elements[name] = value;
                value.Parent = this;
            }
        }

        /// <summary>
        /// <para>Gets and sets the child at the specified index.</para>
        /// </summary>
        /// <value>The child at the specified index.</value>
        /// <exception cref="ArgumentNullException">Attempted to set the <paramref name="value"/>: A null reference is not a valid value (<c>Nothing</c> in Visual Basic).</exception>
        public IConsistentElement this[int index]
        {
            // The index is a position key, not an ordinal. A key left free by a removal throws
            // KeyNotFoundException.
            get { return elements[order[index]]; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value", "value is null.");

                ICollection<IConsistentElement> collection = value.Parent as ICollection<IConsistentElement>;
                if (collection != null)
                    collection.Remove(value);
                // An element already at that position key is removed and its tag cleared before
                // the new one takes the key.
                if (order.ContainsKey(index))
                    RemoveAt(index);

                // The tag and the order entry must name the same key, or IndexOf and Remove lose
                // track of the element.
                value.Tags[indexTagName] = index;
                order[index] = value.Name;
                elements[value.Name] = value;
                value.Parent = this;
            }
        }
        /// <summary>
        /// <para>Gets a collection containing the names of the child elements.</para>
        /// </summary>
        /// <value>The child names.</value>
        public ICollection<string> Names
        {
            // The names come in ascending position order, without the reserved entries.
            get { return order.Values; }
        }

        /// <summary>
        /// <para>Gets the parent of this element.</para>
        /// <para>Sets the parent of this element.</para>
        /// </summary>
        public override IConsistentElement Parent
        {
            get => base.Parent;
            set
            {
                // Keeps the ".." entry in step with the parent, so a path starting with ".."
                // follows a new parent.
                elements[".."] = value;
                base.Parent = value;
            }
        }

        #endregion

        #region Methods

        #region ICollection<IConsistentElement> Members

        /// <summary>
        /// <para>Adds the specified child to the <see cref="ConsistentSortedNode"/>.</para>
        /// </summary>
        /// <param name="item">The child to add.</param>
        /// <exception cref="ArgumentNullException"><paramref name="item"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        public void Add(IConsistentElement item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            // A name already taken by another element throws. This also covers "." and "..", which
            // hold this node and its parent. The same instance passes, so re-adding a child is
            // allowed.
            if (Contains(item.Name) && !Contains(item))
                throw new ArgumentException("An element with the same name already exists.", "item");

            // The item leaves its old parent first when that parent is a collection. If it is
            // already a child here, this frees its name and position before it is appended again.
            ICollection<IConsistentElement> ic = item.Parent as ICollection<IConsistentElement>;
            if (ic != null)
                ic.Remove(item);

            // Adding by name throws on a duplicate key, so this comes before order is touched.
            elements.Add(item.Name, item);
            int i = 0;
            // With no children, order.Keys[-1] would throw, so the first child gets key 0.
            // Otherwise the key is the highest one plus 1, even when gaps exist.
            if (Count != 0)
            {
                int lastIndex = order.Count - 1;
                i = order.Keys[lastIndex] + 1;
            }
            order[i] = item.Name;
            item.Tags[indexTagName] = i;
            item.Parent = this;
        }

        /// <summary>
        /// <para>Clear the Collection.</para>
        /// </summary>
        public void Clear()
        {
            foreach (IConsistentElement child in this)
            {
                // The index tag is removed so a detached child carries no stale position into
                // another node.
                child.Tags.Remove(indexTagName);
                child.Parent = null;
            }
            elements.Clear();
            order.Clear();
            // The reserved entries are put back, with ".." still pointing to the current parent.
            elements.Add(".", this);
            elements.Add("..", Parent);
        }

        /// <summary>
        /// <para>Creates a deep copy of the <see cref="ConsistentSortedNode"/>.</para>        
        /// </summary>
        /// <remarks>
        /// [Note:] The method clones every child and inserts it at the child's index.
        /// </remarks>
        public override object Clone()
        {
            return new ConsistentSortedNode(this);
        }

        /// <summary>
        /// <para>Determines whether the <see cref="ConsistentSortedNode"/> contains the child with specified name.</para>
        /// </summary>
        /// <param name="name">The name of the child to locate in the <see cref="ConsistentSortedNode"/>.</param>
        /// <returns><c>true</c> if the node contains the element description; otherwise, <c>false</c>.</returns>
        public bool Contains(string name)
        {
            return elements.ContainsKey(name);
        }

        /// <summary>
        /// <para>Determines whether the <see cref="ConsistentSortedNode"/> contains a specific <see cref="IConsistentElement"/> as child.</para>
        /// </summary>
        /// <param name="item">The <see cref="IConsistentElement"/> object to locate in the <see cref="ConsistentSortedNode"/>.</param>
        /// <returns><c>true</c> if <paramref name="item"/> is found in the <see cref="ConsistentSortedNode"/>; otherwise, <c>false</c>.</returns>
        public bool Contains(IConsistentElement item)
        {
            IConsistentElement found;
            return item != null && elements.TryGetValue(item.Name, out found) && found == item;
        }

        /// <summary>
        /// <para>Copies the elements of the <see cref="ConsistentSortedNode"/> to an Array, starting at a particular Array index.</para>
        /// </summary>
        /// <param name="array">The one-dimensional Array that is the destination of the elements copied from the <see cref="ConsistentSortedNode"/>. The Array must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in <paramref name="array"/> at which copying begins.</param> 
        /// <exception cref="ArgumentNullException"><paramref name="array"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="arrayIndex"/> is less than 0.</exception>
        public void CopyTo(IConsistentElement[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            if (arrayIndex < 0)
                throw new ArgumentOutOfRangeException("arrayIndex");
            // Copies in ascending position order, packed from arrayIndex onward, with gaps in the
            // keys closed up.
            foreach (string name in order.Values)
            {
                array[arrayIndex++] = elements[name];
            }
        }
        #endregion

        /// <summary>
        /// <para>Creates an object for the working copy of the data model element.</para>
        /// </summary>
        /// <returns>The working node</returns>
        public override IWorkingElement CreateWorking()
        {
            return CreateWorkingNode();
        }

        /// <summary>
        /// <para>Creates an object for the working copy of the data model node element.</para>
        /// </summary>
        public IWorkingNode CreateWorkingNode()
        {
            WorkingSortedNode sNode = new WorkingSortedNode(this);
            // Each working child is inserted at the child's position key, so the working copy
            // keeps the same positions. Children are built before the event, so ValueCreated
            // handlers see the full working subtree with the sorted node as sender.
            foreach (IConsistentElement child in this)
            {
                IWorkingElement wChild = child.CreateWorking();
                if (wChild != null)
                    sNode.Insert(IndexOf(child), wChild);
            }

            // Checking first avoids building event arguments when no handler is filed.
            if (IsActionAttached(DataModelActions.ActionTarget.ValueCreated))
            {
                FireAction(sNode, new DataModelActions.ActionEventArgs(DataModelActions.ActionTarget.ValueCreated));
            }
            return sNode;
        }

        /// <summary>
        /// <para>Compares this <see cref="ConsistentSortedNode"/> with the given element.</para>
        /// </summary>
        /// <param name="element">The element to compare with.</param>
        /// <returns>The differences between this node and <paramref name="element"/>.</returns>
        public override IElementDiff<IConsistentElement> GetElementDiffTo(IConsistentElement element)
        {
            // Any node, sorted or not, is compared structurally; every other kind of element
            // yields AnotherKind.
            if (element is IConsistentNode)
                return DataModel.Utility.CompareNode<IConsistentElement, DataModel.ConsistentUnifier>(this, element);

            return new ElementDiff<IConsistentElement>(this, element, DifferenceKind.AnotherKind);
        }
        
        /// <summary>
        /// <para>Writes the definition of this <see cref="ConsistentSortedNode"/> into the given <see cref="ICoreSerializeNode"/>.</para>
        /// </summary>
        /// <param name="node">The <see cref="ICoreSerializeNode"/> to write to.</param>
        /// <remarks>
        /// [Note:] The <paramref name="node"/> is expected to be empty (containing no attributes or elements). The method doesn't call
        /// Clear on <paramref name="node"/>. This should be done by the caller if necessary.
        /// <para>[Note:] A <see cref="ConsistentSortedNode"/> is serialized as an <c>ICoreSerializeNode</c> with the class identifier <c>DataModel</c>, version <c>1</c>,
        /// an attribute <c>Name</c> containing the <see cref="Name"/>, an attribute <c>BackupType</c> containing the class identifier obtained by <see cref="Utility.CreateClassId"/>,
        /// and for every child in its collection a child node obtained by calling <see cref="ICoreSerialize.Write"/> on the child.</para>
        /// </remarks>
        [CLSCompliant(false)]
        public virtual void Write(ICoreSerializeNode node)
        {
            node.ClassID = "DataModel";
            node.Version = 1;
            node.Attributes.Create("Name").Value = Name;
            // BackupType carries the runtime type, which CreateElement resolves when reading to
            // rebuild the same class.
            node.Attributes.Create("BackupType").Value = DataModel.Utility.CreateClassId(GetType());

            // Children are written in position order, but the keys themselves are not stored, so
            // gaps are not kept in the output. Children that are not ICoreSerialize are left out.
            foreach (IConsistentElement child in this)
            {
                ICoreSerialize childElement =  child as ICoreSerialize;
                if (childElement != null)
                {
                    ICoreSerializeNode childNode = new CoreSerializeNodeClass("DataModel");
                    childElement.Write(childNode);
                    node.Nodes.Add(childNode);
                }
            }
        }

        /// <summary>
        /// <para>Gets the child at the specified name.</para>
        /// </summary>
        /// <param name="name">The name of the child to get.</param>
        /// <returns>The child at the specified name.</returns>
        public IConsistentNode GetNode(string name)
        {
            // A missing name throws ArgumentOutOfRangeException, and a child of the other kind
            // throws InvalidCastException.
            return (IConsistentNode) this[name];
        }

        /// <summary>
        /// <para>Gets the value of the child at the specified name.</para>
        /// </summary>
        /// <param name="name">The name of the child to get.</param>
        /// <returns>The value of the child at the specified name.</returns>
        public IConsistentValue GetValue(string name)
        {
            return (IConsistentValue) this[name];
        }

        #region IList<IConsistentElement> Members

        /// <summary>
        /// <para>Searches for the specific <see cref="IConsistentElement"/> with the specified name and returns the zero-based index of the first occurrence.</para>
        /// </summary>
        /// <param name="name">The name of the child to locate.</param>
        /// <returns>The index of <paramref name="name"/> name if it's found; otherwise, it returns -1.</returns>
        public int IndexOf(string name)
        {
            // Null or empty returns -1 before TryGetElement, which would throw on null.
            if (String.IsNullOrEmpty(name))
                return -1;

            IConsistentElement ce;
            // A backslash path can find a deeper element, but IndexOf(ce) only knows direct
            // children, so such a path yields -1.
            if (this.TryGetElement(name, out ce))
                return IndexOf(ce);

            return -1;
        }

        /// <summary>
        /// <para>Searches for the specific <see cref="IConsistentElement"/> with the index specified in the <see cref="IConsistentElement"/> tags value and returns the zero-based index of the first occurrence.</para>
        /// </summary>
        /// <param name="item">The <see cref="IConsistentElement"/> object to locate.</param>
        /// <returns>The index of <paramref name="item"/> if it's found; otherwise, it returns -1.</returns>
        public int IndexOf(IConsistentElement item)
        {
            // Returns the stored position key, not an ordinal. With gaps it can be Count or more.
            if (!Contains(item))
                return -1;
            else
                return (int)item.Tags[indexTagName];
        }

        /// <summary>
        /// <para>Inserts a child at the specified index in the <see cref="ConsistentSortedNode"/>.</para>
        /// </summary>
        /// <param name="index">The position of the <see cref="ConsistentSortedNode"/>, starting at zero, to start inserting the child at.</param>
        /// <param name="item">The <see cref="IConsistentElement"/> child to insert.</param>
        /// <exception cref="ArgumentNullException"><paramref name="item"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        public void Insert(int index, IConsistentElement item)
        {
            // Inserting at a free key only adds that key and never renumbers the others.
            if (item == null)
                throw new ArgumentNullException("item", "item is null.");
            if (Contains(item.Name) && !Contains(item))
                throw new ArgumentException("An element with the same name already exists.", "item");

            // The item leaves its old parent first. If it is being moved within this node, its old
            // position is freed before shifting.
            ICollection<IConsistentElement> collection = item.Parent as ICollection<IConsistentElement>;
            if (collection != null)
                collection.Remove(item);

            // Shifts only the unbroken run of keys starting at index, each by one, and stops at
            // the first free key. With 0:a, 1:b, 2:c, 4:d, Insert(1, x) gives 0:a, 1:x, 2:b, 3:c,
            // 4:d: free key 3 absorbs the shift, so d keeps its position.
            if (order.ContainsKey(index))
            {
                int key = index;
                string value = item.Name;
                
                // value holds the name to place at key, and tmp the name it displaces.
                while (value != null)
                {
                    string tmp = order[key];
                    order.Remove(key);
                    order.Add(key, value);
                    int newValue = key + 1;
                    // Each displaced child gets its new key in its tag at once, so tags and order
                    // never disagree after the loop.
                    elements[tmp].Tags[indexTagName] = newValue;
                    if (!order.ContainsKey(newValue))
                    {
                        order.Add(newValue, tmp);
                        value = null;
                    }
                    else
                    {
                        value = tmp;
                        key = newValue;
                    }
                }
            }
            else
            {
                order.Add(index, item.Name);
            }
            // The new item is added by name only after the shift, so the loop never treats it as a
            // displaced child.
            elements.Add(item.Name, item);
            item.Tags[indexTagName] = index;
            item.Parent = this;
        }

        #endregion

        #region ICoreSerialize Members

        /// <summary>
        /// <para>Reads the the definition of this <see cref="ConsistentSortedNode"/> from the given <see cref="ICoreSerializeNode"/>.</para>
        /// </summary>
        /// <param name="node">The <see cref="ICoreSerializeNode"/> to read from.</param>
        /// <remarks>
        /// [Note:] Existing children with the same name are updated; other children are created and appended.
        /// </remarks>
        /// <exception cref="InconsistentDataModelException">Thrown when the <paramref name="node"/>'s name attribute does not match
        /// the name of this instance.</exception>
        [CLSCompliant(false)]
        public virtual void Read(ICoreSerializeNode node)
        {
            // The name attribute must equal this node's name, or InconsistentDataModelException is
            // thrown.
            if (node.Attributes.Item("Name").Value == Name)
            {
                foreach (ICoreSerializeNode childNode in node.Nodes)
                {
                    string childName = childNode.Attributes.Item("Name").Value;
                    // An existing child is read in place, so its identity, position and inner
                    // state stay.
                    if (elements.ContainsKey(childName))
                        ((ICoreSerialize)elements[childName]).Read(childNode);
                    else
                    {
                        // A new child is appended after the highest position and added before it
                        // reads its own content, so it already has this node as parent.
                        IConsistentElement e = CreateElement(childName, childNode);
                        Add(e);
                        ((ICoreSerialize)e).Read(childNode);
                    }
                }
            }
            else
            {
                throw new InconsistentDataModelException();
            }

        }

        /// <summary>
        /// <para>Removes a specified (<see cref="IConsistentElement"/>) child from the <see cref="ConsistentSortedNode"/>.</para>
        /// </summary>
        /// <param name="item">The element to remove.</param>
        /// <returns><c>true</c> if <paramref name="item"/> was successfully removed from this <see cref="ConsistentSortedNode"/>; otherwise, <c>false</c>. This method also returns <c>false</c> if item is not found in the original <see cref="ConsistentSortedNode"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="item"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        public bool Remove(IConsistentElement item)
        {
            if (item == null)
                throw new ArgumentNullException("item", "item is null.");
            if (!Contains(item))
                return false;

            // Its position key is freed, and the later keys keep their values, leaving a gap. The
            // tag stays on the detached item.
            item.Parent = null;
            int tmp = (int)item.Tags[indexTagName];
            order.Remove(tmp);
            return elements.Remove(item.Name);
        }

        /// <summary>
        /// <para>Removes the child at the specified index of the <see cref="ConsistentSortedNode"/>.</para>
        /// </summary>
        /// <param name="index">The zero-based index of the child to remove.</param>
        public void RemoveAt(int index)
        {
            // The index is a position key; a free key makes this[index] throw
            // KeyNotFoundException.
            IConsistentElement ce = this[index];
            // The later keys are not renumbered, so removing position 1 from 0, 1, 2 leaves 0 and
            // 2.
            ce.Tags.Remove(indexTagName);
            ce.Parent = null;
            elements.Remove(order[index]);
            order.Remove(index);
        }

        /// <summary>
        /// <para>Removes the child with the specified name from the <see cref="ConsistentSortedNode"/>.</para>
        /// </summary>
        /// <param name="name">The name of the child to remove.</param>
        /// <returns><c>true</c> if <paramref name="name"/> was successfully removed from this <see cref="ConsistentSortedNode"/>; otherwise, <c>false</c>. This method also returns <c>false</c> if item is not found in the original <see cref="ConsistentSortedNode"/>.</returns>
        public bool Remove(string name)
        {
            // The name's position key is read from the tag and freed, and the later keys are left
            // as they are. Returns false when no such name exists.
            if (elements.ContainsKey(name))
            {
                IConsistentElement ce = elements[name];
                ce.Parent = null;
                int tmp = (int)ce.Tags[indexTagName];
                order.Remove(tmp);
            }
            return elements.Remove(name);
        }

        #endregion

        #region IConsistentNode Members

        /// <summary>
        /// <para>Tries to get the child with the specified name.</para>
        /// </summary>
        /// <param name="name">Name of the child to get.</param>
        /// <param name="element">When this method returns, contains the node of the child with the given name, if the child is found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
        /// <returns><c>true</c> if a child with the given name exists in the <see cref="ConsistentSortedNode"/>; otherwise, <c>false</c>.</returns>
        public bool TryGetElement(string name, out IConsistentElement element)
        {
            // Splits at the first backslash only. For "a\b\c", first is "a" and rest "b\c" is
            // passed to a. A null name throws NullReferenceException.
            int index = name.IndexOf('\\');
            if (index == -1)
                // We have a value
                return elements.TryGetValue(name, out element);

            string first = name.Substring(0, index);
            string rest = name.Substring(index + 1);

            if (!elements.TryGetValue(first, out element))
                return false;

            // The path fails when an inner step is not a named collection, such as a value.
            INamedElementCollection<IConsistentElement> inner = element as INamedElementCollection<IConsistentElement>;
            return inner != null && inner.TryGetElement(rest, out element);
        }

        /// <summary>
        /// <para>Tries to get the child with the specified name.</para>
        /// </summary>
        /// <param name="name">Name of the child to get.</param>
        /// <param name="node">When this method returns, contains the node of the child with the given name, if the child is found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
        /// <returns><c>true</c> if a child with the given name exists in the <see cref="ConsistentSortedNode"/>; otherwise, <c>false</c>.</returns>
        public bool TryGetNode(string name, out IConsistentNode node)
        {
            IConsistentElement element;
            bool retValue = TryGetElement(name, out element);

            if (retValue)
            {
                // A child of the wrong kind yields false with node set to null, just like a
                // missing name.
                node = element as IConsistentNode;
                if (node == null)
                    retValue = false;
            }
            else
            {
                node = null;
            }

            return retValue;
        }

        /// <summary>
        /// <para>Tries to get the child with the specified name.</para>
        /// </summary>
        /// <param name="name">Name of the child to get.</param>
        /// <param name="value">When this method returns, contains the value of the child with the given name, if the child is found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
        /// <returns><c>true</c> if a child with the given name exists in the <see cref="ConsistentSortedNode"/>; otherwise, <c>false</c>.</returns>
        public bool TryGetValue(string name, out IConsistentValue value)
        {
            IConsistentElement element;
            bool retValue = TryGetElement(name, out element);

            if (retValue)
            {
                // A child of the wrong kind yields false with value set to null, just like a
                // missing name.
                value = element as IConsistentValue;
                if (value == null)
                    retValue = false;
            }
            else
            {
                value = null;
            }

            return retValue;
        }

        #endregion

        private static IConsistentElement CreateElement(string childName, ICoreSerializeNode childNode)
        {
            string type;
            // IsAvailable reports presence as 1. Without BackupType the class identifier is used
            // as the type name.
            if (childNode.Attributes.IsAvailable("BackupType") == 1)
                type = childNode.Attributes.Item("BackupType").Value.ToString();
            else
                type = childNode.ClassID;

            // Removes the public key token so Type.GetType resolves the name without matching a
            // strong name. For example, "Ns.T, Asm, PublicKeyToken=abc123" becomes "Ns.T, Asm".
            Regex publicKeyToken = new Regex(", PublicKeyToken=[a-zA-Z0-9]+");
            type = publicKeyToken.Replace(type, "");

            Type elementType = Type.GetType(type);
            // The type must exist and implement IConsistentElement, or
            // InconsistentDataModelException is thrown.
            if (elementType == null || !typeof(IConsistentElement).IsAssignableFrom(elementType))
                throw new InconsistentDataModelException();

            // The type needs a public constructor taking a name and an ICoreSerializeNode, or
            // Activator throws.
            return (IConsistentElement)Activator.CreateInstance(elementType, childName, childNode);
        }

        #region IEnumerable<IConsistentElement> Members

        /// <summary>
        /// <para>Returns an enumerator that iterates through the collection.</para>
        /// </summary>
        /// <returns>A <see cref="IEnumerator{IConsistentElement}"/> that can be used to iterate through the collection in the order of the elements.</returns>
        public IEnumerator<IConsistentElement> GetEnumerator()
        {
            // SortedList yields its values by ascending key, so children come in position order.
            // The reserved entries are never in order, so they never appear.
            foreach (string childName in order.Values)
            {
                yield return elements[childName];
            }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// <para>Returns an enumerator that iterates through the collection.</para>
        /// </summary>
        /// <returns>A <see cref="IEnumerator"/> that can be used to iterate through the collection.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
        #endregion
    }
}
