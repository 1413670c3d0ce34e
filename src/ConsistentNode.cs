using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// The children are kept by name in one dictionary that also holds the reserved entries "."
    /// (this node) and ".." (the parent). Because of them, a backslash path such as "..\x" resolves
    /// through TryGetElement. Count, Names and the enumerator leave both out. A child named "." or
    /// ".." is rejected by Add.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{Name,nq} has {Count} children")]
    public class ConsistentNode : ConsistentElement, IConsistentNode, ICollection, ICoreSerialize
    {
        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        private readonly Dictionary<string, IConsistentElement> collection = new Dictionary<string, IConsistentElement>();

        #endregion

        public ConsistentNode(ConsistentNode source)
            : base(source)
        {
            // The reserved entries come first so the children added below never count them as
            // children.
            collection.Add(".", this);
            collection.Add("..", null);
            // Children that are not ICloneable are skipped, so the copy can hold fewer children
            // than the source. Each clone is attached through Add, so its parent becomes the copy.
            // Only the name and the enabled flag come from the base copy.
            foreach (IConsistentElement c in source)
            {
                ICloneable cloneable = c as ICloneable;
                if (cloneable == null)
                    continue;
                Add((IConsistentElement)cloneable.Clone());
            }
        }

        [DataModelFactoryConstructor]
        public ConsistentNode(string name)
            : base(name)
        {
            collection.Add(".", this);
            collection.Add("..", null);
        }

        /// <summary>
        /// The node argument is not read here. CreateElement builds instances through this
        /// signature, and Read then fills in the children.
        /// </summary>
        [CLSCompliant(false)]
        public ConsistentNode(string name, ICoreSerializeNode node) 
            : base(name)
        {
            collection.Add(".", this);
            collection.Add("..", null);
        }

        /// <summary>
        /// <para>Creates a node and adds children.</para>
        /// </summary>
        /// <param name="name">Name of this data model node.</param>
        /// <param name="children">The children that should be added.</param>
        public ConsistentNode(string name, params IConsistentElement[] children)
            : base(name)
        {
            collection.Add(".", this);
            collection.Add("..", null);

            foreach (IConsistentElement child in children)
            {
                Add(child);
            }
        }

        #region Properties

        /// <summary>
        /// <para>Gets and sets the child with the given name.</para>
        /// </summary>
        public IConsistentElement this[string name]
        {
            get
            {
                IConsistentElement ce;
                // Accepts backslash paths, so this["a\b"] returns the child b of child a.
                if (TryGetElement(name, out ce))
                    return ce;

                throw new ArgumentOutOfRangeException("name");
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                // A node cannot be its own child.
                if (value == this)
                    throw new ArgumentException("item");
                // The dictionary key must equal the child's name, because Contains and Remove look
                // children up by their Name.
                if (name != value.Name)
                    throw new ArgumentOutOfRangeException("name");

                // Detaches the value from its current parent when that parent is a collection, so
                // it is never listed under two nodes.
                ICollection<IConsistentElement> c = value.Parent as ICollection<IConsistentElement>;
                if (c != null)
                    c.Remove(value);
                // Any child already filed under the name is detached and its Parent cleared before
                // the new one takes the slot.
                Remove(name);

                collection[name] = value;
                value.Parent = this;
            }
        }

        #endregion
        
        #region IConsistentNode Members

        #region INamedElementCollection<IConsistentElement> Members

        /// <summary>
        /// <para>Gets the count of the child elements.</para>
        /// </summary>
        /// <value>The number of the children.</value>
        public int Count
        {
            // Minus the two reserved entries "." and "..".
            get { return collection.Count - 2; }
        }

        /// <summary>
        /// <para>Gets whether this <see cref="ConsistentNode"/> is read-only or not.</para>
        /// </summary>
        /// <value>Whether this object is read-only or not is. Is always <c>false</c>.</value>
        public bool IsReadOnly
        {
            // The dictionary's ICollection view is never read-only, so this is false.
            get { return ((ICollection<KeyValuePair<string, IConsistentElement>>)collection).IsReadOnly; }
        }

        /// <summary>
        /// <para>Gets a collection containing the names of the child elements.</para>
        /// </summary>
        /// <value>The child names.</value>
        public ICollection<string> Names
        {
            get
            {
                // The copy keeps callers from changing the key set; the reserved names are taken
                // out.
                List<string> names = new List<string>(collection.Keys);
                names.Remove(".");
                names.Remove("..");
                return names;
            }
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
                collection[".."] = value;
                base.Parent = value;
            }
        }
        #endregion

        #endregion

        #region ICollection Members

        /// <summary>
        /// <para>Gets a value indicating whether access to this collection is synchronized (thread safe).</para>
        /// </summary>
        /// <value><c>true</c> if access to the <see cref="ICollection"/> is synchronized (thread safe); otherwise, <c>false</c>.</value>
        public bool IsSynchronized
        {
            get { return ((ICollection)collection).IsSynchronized; }
        }

        /// <summary>
        /// <para>Gets an object that can be used to synchronize access to the <see cref="ICollection"/>.</para>
        /// </summary>
        /// <value>An object that can be used to synchronize access to the <see cref="ICollection"/>.</value>
        public object SyncRoot
        {
            get { return ((ICollection)collection).SyncRoot; }
        }

        /// <summary>
        /// <para>Copies the elements of the <see cref="ICollection"/> to an <see cref="Array"/>, starting at a particular <see cref="Array"/> index.</para>
        /// </summary>
        /// <param name="array">A <see cref="Array"/> that is the destination of the elements copied from <see cref="ICollection"/>.</param>
        /// <param name="index">The zero-based index in <paramref name="array"/> at which copying begins.</param>
        public void CopyTo(Array array, int index)
        {
            // Copies through the enumerator so the reserved entries never reach the array.
            IList list = new List<IConsistentElement>(Count);
            foreach (IConsistentElement element in this)
            {
                list.Add(element);
            }
            list.CopyTo(array, index);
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

        #region IConsistentNode Members

        #region INamedElementCollection<IConsistentElement> Members

        /// <summary>
        /// <para>Adds the specified child to this <see cref="ConsistentNode"/>.</para>
        /// </summary>
        /// <param name="item">The child to add.</param>
        /// <exception cref="ArgumentNullException"><paramref name="item"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        /// <exception cref="ArgumentException"><paramref name="item"/> is this <see cref="ConsistentNode"/>.</exception>
        public void Add(IConsistentElement item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            if (item == this)
                throw new ArgumentException("item");
            // A name already taken by another element throws. This also covers "." and "..", which
            // hold this node and its parent. The same instance passes, so re-adding a child is
            // allowed.
            if (Contains(item.Name) && !Contains(item))
                throw new ArgumentException("An element with the same name already exists.", "item");

            // The item leaves its old parent first when that parent is a collection. If it is
            // already a child here, this removal frees its key for the Add below.
            ICollection<IConsistentElement> ic = item.Parent as ICollection<IConsistentElement>;
            if (ic != null)
                ic.Remove(item);

            // The entry is stored before Parent is set; for a node child that setter also updates
            // its own ".." entry.
            collection.Add(item.Name, item);
            item.Parent = this;
        }

        /// <summary>
        /// <para>Clear the Collection.</para>
        /// </summary>
        public void Clear()
        {
            // Only the children are cleared of their parent, because the enumerator skips the
            // reserved entries.
            foreach (IConsistentElement child in this)
                child.Parent = null;
            collection.Clear();
            // The reserved entries are put back, with ".." still pointing to the current parent.
            collection.Add(".", this);
            collection.Add("..", Parent);
        }

        /// <summary>
        /// <para>Creates a deep copy of this <see cref="ConsistentNode"/>.</para>
        /// </summary>
        /// <returns>A deep copy of this <see cref="ConsistentNode"/>.</returns>
        public override object Clone()
        {
            return new ConsistentNode(this);
        }

        /// <summary>
        /// <para>Determines whether this <see cref="ConsistentNode"/> contains a child with the given name.</para>
        /// </summary>
        /// <param name="name">The name of the child to locate in this <see cref="ConsistentNode"/>.</param>
        /// <returns><c>true</c> if the <see cref="ConsistentNode"/> contains a child with the name; otherwise, <c>false</c>.</returns>
        public bool Contains(string name)
        {
            return collection.ContainsKey(name);
        }

        /// <summary>
        /// <para>Determines whether this <see cref="ConsistentNode"/> contains the specified <see cref="IConsistentElement"/> child.</para>
        /// </summary>
        /// <param name="item">The <see cref="IConsistentElement"/> object to locate in this <see cref="ConsistentNode"/>.</param>
        /// <returns><c>true</c> if <paramref name="item"/> is found in this <see cref="ConsistentNode"/>; otherwise, <c>false</c>.</returns>
        public bool Contains(IConsistentElement item)
        {
            IConsistentElement found;
            // True only when the very instance is filed under its name; another element with the
            // same name does not count.
            return item != null && collection.TryGetValue(item.Name, out found) && found == item;
        }

        /// <summary>
        /// <para>Copies the elements of this <see cref="ConsistentNode"/> to an Array, starting at a particular Array index.</para>
        /// </summary>
        /// <param name="array">The one-dimensional Array that is the destination of the elements copied from this <see cref="ConsistentNode"/>. The Array must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in <paramref name="array"/> at which copying begins.</param>
        public void CopyTo(IConsistentElement[] array, int arrayIndex)
        {
            List<IConsistentElement> list = new List<IConsistentElement>(Count);
            foreach (IConsistentElement element in this)
            {
                list.Add(element);
            }
            list.CopyTo(array, arrayIndex);
        }
        #endregion

        /// <summary>
        /// <para>Creates an object for the working copy of the data model inconsistent element.</para>
        /// </summary>
        public override IWorkingElement CreateWorking()
        {
            // Children are built before the event, so ValueCreated handlers see the full working
            // subtree with the working node as sender. A child that returns null is left out.
            WorkingNode wNode = new WorkingNode(this);
            foreach (IConsistentElement element in this)
            {
                IWorkingElement wChild = element.CreateWorking();
                if (wChild != null)
                    wNode.Add(wChild);
            }

            // Checking first avoids building event arguments when no handler is filed.
            if (IsActionAttached(DataModelActions.ActionTarget.ValueCreated))
            {
                FireAction(wNode, new DataModelActions.ActionEventArgs(DataModelActions.ActionTarget.ValueCreated));
            }

            return wNode;
        }

        /// <summary>
        /// <para>Creates an object for the working copy of the data model node.</para>
        /// </summary>
        /// <returns>The object for the working copy of the data model node.</returns>
        public IWorkingNode CreateWorkingNode()
        {
            // The cast holds for the WorkingNode built above; an override of CreateWorking must
            // still return an IWorkingNode.
            return (IWorkingNode) CreateWorking();
        }

        /// <summary>
        /// <para>Compares this <see cref="ConsistentNode"/> with the given element.</para>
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
        /// <para>Gets the Child with the given name.</para>
        /// </summary>
        /// <param name="name">The name of the child to get.</param>
        /// <returns>The child with the given name.</returns>
        public IConsistentNode GetNode(string name)
        {
            // A missing name throws ArgumentOutOfRangeException, and a child of the other kind
            // throws InvalidCastException.
            return (IConsistentNode)this[name];
        }

        /// <summary>
        /// <para>Gets the Child with the given name.</para>
        /// </summary>
        /// <param name="name">The name of the child to get.</param>
        /// <returns>The child with the given name.</returns>
        public IConsistentValue GetValue(string name)
        {
            return (IConsistentValue)this[name];
        }

        /// <summary>
        /// <para>Writes the definition of this <see cref="ConsistentNode"/> into the given <see cref="ICoreSerializeNode"/>.</para>
        /// </summary>
        /// <param name="node">The <see cref="ICoreSerializeNode"/> to write to.</param>
        /// <remarks>
        /// [Note:] The <paramref name="node"/> is expected to be empty (containing no attributes or elements). The method doesn't call
        /// Clear on <paramref name="node"/>. This should be done by the caller if necessary.
        /// <para>[Note:] A <see cref="ConsistentNode"/> is serialized as an <c>ICoreSerializeNode</c> with the class identifier <c>DataModel</c>, version <c>1</c>,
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

            // Children that are not ICoreSerialize are left out of the output; each written child
            // gets its own fresh node.
            foreach (IConsistentElement child in this)
            {
                ICoreSerialize childElement = child as ICoreSerialize;
                if (childElement != null)
                {
                    ICoreSerializeNode childNode = new CoreSerializeNodeClass("DataModel");
                    childElement.Write(childNode);
                    node.Nodes.Add(childNode);
                }
            }
        }

        /// <summary>
        /// <para>Removes the child with the given name.</para>
        /// </summary>
        /// <param name="name">The name of the child to remove.</param>
        /// <returns><c>true</c> if <paramref name="name"/> was successfully removed from this <see cref="ConsistentNode"/>; otherwise, <c>false</c>. This method also returns <c>false</c> if item is not found in the original <see cref="ConsistentNode"/>.</returns>
        public bool Remove(string name)
        {
            // The child's parent is cleared before its entry goes away. Returns false when no such
            // name exists.
            if (collection.ContainsKey(name))
            {
                collection[name].Parent = null;
            }

            return collection.Remove(name);
        }

        /// <summary>
        /// <para>Removes the specified child from this <see cref="ConsistentNode"/>.</para>
        /// </summary>
        /// <param name="item">The child to remove.</param>
        /// <returns><c>true</c> if <paramref name="item"/> was successfully removed from this <see cref="ConsistentNode"/>; otherwise, <c>false</c>. This method also returns <c>false</c> if item is not found in the original <see cref="ConsistentNode"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="item"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        public bool Remove(IConsistentElement item)
        {
            if (item == null)
                throw new ArgumentNullException("item", "item is null.");
            // Returns false without change when a different element holds the name.
            if (!Contains(item))
                return false;

            item.Parent = null;

            return collection.Remove(item.Name);
        }

        /// <summary>
        /// <para>Tries to get the child with the given name.</para>
        /// </summary>
        /// <param name="name">Name of the child to get.</param>
        /// <param name="element">When this method returns, contains the node of the child with the given name, if the child is found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
        /// <returns><c>true</c> if a child with the given name exists in the <see cref="ConsistentNode"/>; otherwise, <c>false</c>.</returns>
        public bool TryGetElement(string name, out IConsistentElement element)
        {
            // Splits at the first backslash only. For "a\b\c", first is "a" and rest "b\c" is
            // passed to a. A null name throws NullReferenceException.
            int index = name.IndexOf('\\');
            if (index == -1)
                // We have a value
                return collection.TryGetValue(name, out element);

            string first = name.Substring(0, index);
            string rest = name.Substring(index + 1);

            if (!collection.TryGetValue(first, out element))
                return false;

            // The path fails when an inner step is not a named collection, such as a value.
            INamedElementCollection<IConsistentElement> inner = element as INamedElementCollection<IConsistentElement>;
            return inner != null && inner.TryGetElement(rest, out element);
        }

        /// <summary>
        /// <para>Tries to get the node of the child with the given name.</para>
        /// </summary>
        /// <param name="name">Name of the child to get.</param>
        /// <param name="node">When this method returns, contains the node of the child with the given name, if the child is found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
        /// <returns><c>true</c> if a child with the given name exists in the <see cref="ConsistentNode"/>; otherwise, <c>false</c>.</returns>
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
        /// <para>Tries to get the value of the child with the given name.</para>
        /// </summary>
        /// <param name="name">Name of the child to get.</param>
        /// <param name="value">When this method returns, contains the value of the child with the given name, if the child is found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
        /// <returns><c>true</c> if a child with the given name exists in the <see cref="ConsistentNode"/>; otherwise, <c>false</c>.</returns>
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

        #region ICoreSerialize Members

        /// <summary>
        /// <para>Reads the definition of this <see cref="ConsistentNode"/> from the given <see cref="ICoreSerializeNode"/>.</para>
        /// </summary>
        /// <param name="node">The <see cref="ICoreSerializeNode"/> to read from.</param>
        /// <remarks>[Note:] A version mismatch isn't checked.
        /// <para>[Note:] The inner state of existing child nodes will be retained. If the name of a child already exists in the collection, the child gets updated instead of replaced.</para></remarks>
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
                    // An existing child is read in place, so its identity and inner state stay.
                    if (collection.ContainsKey(childName))
                        ((ICoreSerialize)collection[childName]).Read(childNode);
                    else
                    {
                        // A new child is added before it reads its own content, so it already has
                        // this node as parent while reading.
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
            return (IConsistentElement) Activator.CreateInstance(elementType, childName, childNode);
        }

        #region IEnumerable<IConsistentElement> Members

        /// <summary>
        /// <para>Returns an enumerator that iterates through the collection.</para>
        /// </summary>
        /// <returns>A <see cref="IEnumerator{IConsistentElement}"/> that can be used to iterate through the collection.</returns>
        public IEnumerator<IConsistentElement> GetEnumerator()
        {
            // The order is whatever the dictionary yields; positions are not tracked here.
            foreach (KeyValuePair<string, IConsistentElement> child in collection)
            {
                // The reserved entries are skipped so callers only see real children.
                if (child.Key != "." && child.Key != "..")
                    yield return child.Value;
            }
        }

        #endregion
    }
}
