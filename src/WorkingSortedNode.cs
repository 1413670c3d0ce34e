using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer.DataModel;

namespace torneTec.HostCoreServer
{
	/// <summary>
	/// Represents a node which contains elements which are sorted by index.
	/// </summary>
	[Serializable]
	public class WorkingSortedNode : WorkingElement, IWorkingSortedNode
	{
		/// <summary>
		/// Each child's index is also stored in its Tags under this key, so removal by element
		/// finds its order key without scanning.
		/// </summary>
		private const string indexTagName = "__Index";
		/// <summary>
		/// Holds the children by name plus "." for this node and ".." for its parent. The
		/// navigation keys never enter order, so order.Count is the child count.
		/// </summary>
		private readonly Dictionary<string, IWorkingElement> elements = new Dictionary<string, IWorkingElement>();
		/// <summary>
		/// Maps each child's index to its name. Indices are keys, not positions, and can have gaps
		/// after removals, e.g. 0, 1, 5.
		/// </summary>
		private readonly SortedList<int, string> order = new SortedList<int, string>();

		/// <summary>
		/// Initializes a new instance of the <see cref="WorkingSortedNode"/> class.
		/// </summary>
		/// <param name="consistent">The consistent element.</param>
		public WorkingSortedNode(ConsistentSortedNode consistent)
			: base(consistent)
		{
			elements.Add(".", this);
			elements.Add("..", null);
		}

		/// <summary>
		/// Gets the number of elements contained in the <see cref="IWorkingSortedNode"/>.
		/// </summary>
		public int Count
		{
			get { return order.Count; }
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="ICollection{IWorkingElement}"/> is read-only.
		/// Always <see langword="false"/> for <see cref="WorkingSortedNode"/>.
		/// </summary>
		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Gets or sets the working element in this working node at the given <paramref name="index"/>.
		/// </summary>
		/// <param name="index">The index of the working element to get or set.</param>
		/// <returns>The working element at the given <paramref name="index"/>.</returns>
		public IWorkingElement this[int index]
		{
			get
			{
				// The index is a key into order, not a position. With keys 0, 1, 5, this[2] throws
				// KeyNotFoundException.
				return elements[order[index]];
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value", "value is null.");
				}

				// The value is detached from any previous parent, then the current holder of this
				// index is evicted, so the slot ends up with exactly one element.
				var collection = value.Parent as ICollection<IWorkingElement>;
				if (collection != null)
				{
					collection.Remove(value);
				}

				if (order.ContainsKey(index))
				{
					RemoveAt(index);
				}

				// The index tag, the order entry and the name map must change together; Remove and
				// IndexOf rely on the tag matching the order key.
				value.Tags[indexTagName] = index;
				order[index] = value.Name;
				elements[value.Name] = value;
				value.Parent = this;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="IWorkingElement"/> with the specified <paramref name="name"/>.
		/// </summary>
		/// <param name="name">Name of the working element to get or set.</param>
		/// <returns>The working element with the specified <paramref name="name"/>.</returns>
		public IWorkingElement this[string name]
		{
			get
			{
				IWorkingElement result;
				if (TryGetElement(name, out result))
				{
					return result;
				}

				throw new ArgumentOutOfRangeException("name");
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				if (name != value.Name)
				{
					throw new ArgumentOutOfRangeException("name");
				}

				var collection = value.Parent as ICollection<IWorkingElement>;
				if (collection != null)
				{
					collection.Remove(value);
				}

				// Any element already under this name is dropped before the value is appended.
				Remove(name);

				// Appending uses the last key plus one, so keys 0, 1, 5 give 6; an empty node
				// starts at 0.
				var index = 0;
				if (Count != 0)
				{
					var lastIndex = order.Count - 1;
					index = order.Keys[lastIndex] + 1;
				}

				order[index] = value.Name;
				value.Tags[indexTagName] = index;
				elements[name] = value;
				value.Parent = this;
			}
		}

		/// <summary>
		/// Gets the names of all contained working elements.
		/// </summary>
		public ICollection<string> Names
		{
			// SortedList values come back in index order and reflect later changes to order.
			get { return order.Values; }
		}

		/// <summary>
		/// Gets or sets the parent.
		/// </summary>
		public override IWorkingElement Parent
		{
			get
			{
				return base.Parent;
			}
			set
			{
				// Keeps ".." in step with the parent for relative paths.
				elements[".."] = value;
				base.Parent = value;
			}
		}

		/// <summary>
		/// Adds a working element to this working node.
		/// </summary>
		/// <param name="item">The working element to add.</param>
		public void Add(IWorkingElement item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			// Passes for an element already held here. Rejects a different element whose name is
			// taken, including "." and "..".
			if (Contains(item.Name) && !Contains(item))
			{
				throw new ArgumentException("An element with the same name already exists.", "item");
			}

			LastCheck = null;
			// If the item already sits here, detaching it frees both its name and its old index,
			// so it is re-appended at the end.
			var collection = item.Parent as ICollection<IWorkingElement>;
			if (collection != null)
			{
				collection.Remove(item);
			}

			// Throws while the name is still held, before order or the tag are touched.
			elements.Add(item.Name, item);

			var index = 0;
			if (Count != 0)
			{
				var lastIndex = order.Count - 1;
				index = order.Keys[lastIndex] + 1;
			}

			order[index] = item.Name;
			item.Tags[indexTagName] = index;
			item.Parent = this;
		}

		/// <summary>
		/// Checks this element and all elements below this element.
		/// </summary>
		/// <returns>
		/// The <see cref="CheckResultCode"/> of this element.
		/// </returns>
		public override CheckResultCode Check()
		{
			// Re-checks when there is no cached result under CheckIfNecessary, or always under
			// ForceCheck.
			if ((!LastCheck.HasValue && (CheckMode == CheckMode.CheckIfNecessary)) || (CheckMode == CheckMode.ForceCheck))
			{
				return InternalCheck(element => element.Check());
			}

			return LastCheck.Value;
		}

		/// <summary>
		/// Removes all elements from this working node.
		/// </summary>
		public void Clear()
		{
			foreach (var element in this)
			{
				// The index tag is removed too, so a cleared child carries no stale index into
				// another node.
				element.Tags.Remove(indexTagName);
				element.Parent = null;
			}

			// Both maps are emptied, then the navigation keys are restored with the current
			// parent.
			elements.Clear();
			order.Clear();

			elements.Add(".", this);
			elements.Add("..", Parent);
		}

		/// <summary>
		/// Sets the state of the consistent element to represent the state of this working element and all its
		/// children.
		/// </summary>
		/// <returns>
		/// <see langword="true"/> if commit was executed; <see langword="false"/> if commit was not executed because
		/// errors exist.
		/// </returns>
		public override bool Commit()
		{
			// Any check result without the Error flag lets the commit proceed.
			if ((Check() & CheckResultCode.Error) != CheckResultCode.Error)
			{
				InternalCommit(element => element.Commit());

				return true;
			}

			return false;
		}

		/// <summary>
		/// Determines whether the <see cref="IWorkingSortedNode"/> contains an element with the given
		/// <paramref name="name"/>.
		/// </summary>
		/// <param name="name">The name to locate in the working node.</param>
		/// <returns><see langword="true"/> if the name is found in the working node; otherwise, <see langword="false"/>.
		/// </returns>
		public bool Contains(string name)
		{
			return elements.ContainsKey(name);
		}

		/// <summary>
		/// Determines whether the <see cref="ICollection{IWorkingElement}"/> contains a specific <paramref name="item"/>.
		/// </summary>
		/// <param name="item">The working element to locate in the <see cref="WorkingSortedNode"/>.</param>
		/// <returns>
		/// <see langword="true"/> if <paramref name="item"/> is found in the <see cref="WorkingSortedNode"/>; otherwise,
		/// <see langword="false"/>.
		/// </returns>
		public bool Contains(IWorkingElement item)
		{
			IWorkingElement found;
			return item != null && elements.TryGetValue(item.Name, out found) && found == item;
		}

		/// <summary>
		/// Copies the elements of the <see cref="ICollection{IWorkingElement}"/> to an <see cref="Array"/>, starting at
		/// a particular <see cref="Array"/> index.
		/// </summary>
		/// <param name="array">
		/// The one-dimensional <see cref="Array"/> that is the destination of the elements copied from
		/// <see cref="ICollection{IWorkingElement}"/>. The <see cref="Array"/> must have zero-based indexing.
		/// </param>
		/// <param name="arrayIndex">
		/// The zero-based index in <paramref name="array"/> at which copying begins.
		/// </param>
		public void CopyTo(IWorkingElement[] array, int arrayIndex)
		{
			if (array == null)
			{
				throw new ArgumentNullException("array");
			}

			if (arrayIndex < 0)
			{
				throw new ArgumentOutOfRangeException("arrayIndex");
			}

			// Copies in index order. The array needs Count free slots from arrayIndex, or it
			// throws partway after some writes.
			foreach (var name in order.Values)
			{
				array[arrayIndex++] = elements[name];
			}
		}

		/// <summary>
		/// Checks this element and all elements below this element.
		/// </summary>
		/// <returns>
		/// The <see cref="CheckResultCode"/> of this element.
		/// </returns>
		public override CheckResultCode ForcedCheck()
		{
			return InternalCheck(element => element.ForcedCheck());
		}

		/// <summary>
		/// Gets the difference between this and another element.
		/// </summary>
		/// <param name="element">The node to compare with this element.</param>
		/// <returns>
		/// A <see cref="ElementDiff{IWorkingElement}"/> instance with the result of the comparison.
		/// </returns>
		public override IElementDiff<IWorkingElement> GetElementDiffTo(IWorkingElement element)
		{
			if (element is IWorkingNode)
			{
				return Utility.CompareNode<IWorkingElement, WorkingUnifier>(this, element);
			}

			return new ElementDiff<IWorkingElement>(this, element, DifferenceKind.AnotherKind);
		}

		/// <summary>
		/// Returns an enumerator that iterates through the elements contained in this
		/// <see cref="WorkingSortedNode"/>.
		/// </summary>
		/// <returns>
		/// An <see cref="IEnumerator{IWorkingElement}"/> that can be used to iterate through the collection.
		/// </returns>
		public IEnumerator<IWorkingElement> GetEnumerator()
		{
			foreach (var name in order.Values)
			{
				yield return elements[name];
			}
		}

		/// <summary>
		/// Gets the node connected with the specified <paramref name="name"/>.
		/// </summary>
		/// <param name="name">The name of the node to get.</param>
		/// <returns>The node connected with the specified <paramref name="name"/>.</returns>
		public IWorkingNode GetNode(string name)
		{
			return (IWorkingNode)this[name];
		}

		/// <summary>
		/// Not supported for this element.
		/// </summary>
		/// <returns>Never returns.</returns>
		/// <exception cref="Exception">Always thrown.</exception>
		public override IWorkingElement GetReference()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Gets the value connected with the specified <paramref name="name"/>.
		/// </summary>
		/// <param name="name">The name of the value to get.</param>
		/// <returns>The value connected with the specified <paramref name="name"/>.</returns>
		public IWorkingValue GetValue(string name)
		{
			return (IWorkingValue)this[name];
		}

		/// <summary>
		/// Gets the index of the specified <paramref name="name"/> in this working node.
		/// </summary>
		/// <param name="name">The name of the working element to search for.</param>
		/// <returns>
		/// The index of <paramref name="name"/> if found in this working node; otherwise, -1.
		/// </returns>
		public int IndexOf(string name)
		{
			// Null or empty returns -1 before TryGetElement runs, since that method would throw on
			// a null name.
			if (string.IsNullOrEmpty(name))
			{
				return -1;
			}

			IWorkingElement element;
			if (TryGetElement(name, out element))
			{
				// A backslash path can resolve to a nested element, but Contains then fails and -1
				// is returned. Only direct children have an index here.
				return IndexOf(element);
			}

			return -1;
		}

		/// <summary>
		/// Gets the index of a specified <paramref name="item"/> in this working node.
		/// </summary>
		/// <param name="item">The working element to search for.</param>
		/// <returns>
		/// The index of <paramref name="item"/> if found in this working node; otherwise, -1.
		/// </returns>
		public int IndexOf(IWorkingElement item)
		{
			if (!Contains(item))
			{
				return -1;
			}

			// The tag holds the order key, so gaps show through: with keys 0, 1, 5, the last child
			// reports 5.
			return (int)item.Tags[indexTagName];
		}

		/// <summary>
		/// Inserts the specified working element at the specified index in this working node.
		/// </summary>
		/// <param name="index">The index to add a working element to.</param>
		/// <param name="item">The <see cref="IWorkingElement"/> to insert.</param>
		public void Insert(int index, IWorkingElement item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item", "item is null.");
			}

			if (Contains(item.Name) && !Contains(item))
			{
				throw new ArgumentException("An element with the same name already exists.", "item");
			}

			LastCheck = null;
			var collection = item.Parent as ICollection<IWorkingElement>;
			if (collection != null)
			{
				collection.Remove(item);
			}

			// When the index is taken, each occupant moves up one key until a free key ends the
			// chain. For example, inserting at 1 with keys 0, 1, 2, 5 moves 1 to 2 and 2 to 3,
			// leaving 5 untouched.
			if (order.ContainsKey(index))
			{
				// Verschieben
				var indexInternal = index;
				var name = item.Name;
				while (name != null)
				{
					// Each pass stores the incoming name at the current key, then carries the
					// displaced name to the next key and retags it.
					var nameNext = order[indexInternal];

					order.Remove(indexInternal);
					order.Add(indexInternal, name);

					var indexNext = indexInternal + 1;
					elements[nameNext].Tags[indexTagName] = indexNext;

					if (!order.ContainsKey(indexNext))
					{
						order.Add(indexNext, nameNext);
						name = null;
					}
					else
					{
						name = nameNext;
						indexInternal = indexNext;
					}
				}
			}
			else
			{
				// A free index is used as is, even past the current last key, which leaves a gap.
				order.Add(index, item.Name);
			}

			elements.Add(item.Name, item);

			// The new item is tagged after the shift, which retagged only the displaced elements.
			item.Tags[indexTagName] = index;
			item.Parent = this;
		}

		/// <summary>
		/// If node implements the <see cref="IConsistentNode"/> interface this operation is executed to commit meta
		/// data.
		/// </summary>
		public override void MetaCommit()
		{
			base.MetaCommit();
			foreach (var element in this)
			{
				element.MetaCommit();
			}
		}

		/// <summary>
		/// Removes the working element with the specified <paramref name="name"/>.
		/// </summary>
		/// <param name="name">The name of the working element to remove.</param>
		/// <returns><see langword="true"/> if item was successfully removed; otherwise, <see langword="false"/>.</returns>
		public bool Remove(string name)
		{
			if (elements.ContainsKey(name))
			{
				var item = elements[name];
				item.Parent = null;
				// The tag locates the order entry. Unlike RemoveAt and Clear, the tag stays on the
				// removed element.
				var index = (int)item.Tags[indexTagName];
				order.Remove(index);
			}

			return elements.Remove(name);
		}

		/// <summary>
		/// Removes the working element at the given <paramref name="index"/>.
		/// </summary>
		/// <param name="index">The index of the working element to remove.</param>
		public void RemoveAt(int index)
		{
			// Throws KeyNotFoundException for an index that is not a key. Higher indices are not
			// shifted down.
			var element = this[index];
			element.Tags.Remove(indexTagName);
			element.Parent = null;
			elements.Remove(order[index]);
			order.Remove(index);
		}

		/// <summary>
		/// Removes the first occurrence of a specified <paramref name="item"/> from this working node.
		/// This method returns <see langword="true"/> if <paramref name="item"/> is successfully removed.
		/// It also returns <see langword="false"/> if <paramref name="item"/> was not found in the
		/// <see cref="WorkingSortedNode"/>.
		/// </summary>
		/// <param name="item">The working element to remove from the working node.</param>
		/// <returns>
		/// <see langword="true"/> if item was successfully removed from the <see cref="ICollection{IWorkingElement}"/>;
		/// otherwise, <see langword="false"/>. This method also returns <see langword="false"/> if <paramref name="item"/>
		/// is not found in the original <see cref="ICollection{IWorkingElement}"/>.
		/// </returns>
		public bool Remove(IWorkingElement item)
		{
			// A null item throws here, while Remove(string) simply looks the name up.
			if (item == null)
			{
				throw new ArgumentNullException("item", "item is null.");
			}

			if (!Contains(item))
			{
				return false;
			}

			item.Parent = null;
			var index = (int)item.Tags[indexTagName];
			order.Remove(index);

			return elements.Remove(item.Name);
		}

		/// <summary>
		/// If node implements the <see cref="IConsistentNode"/> interface this operation is executed to immediately
		/// write the value to the connected consistent data model. No check is executed.
		/// </summary>
		public override void SimpleCommit()
		{
			InternalCommit(element => element.SimpleCommit());
		}

		/// <summary>
		/// Gets the <see cref="IWorkingElement"/> connected with the specified <paramref name="name"/>.
		/// </summary>
		/// <param name="name">The name of the element to get.</param>
		/// <param name="element">The element connected with the specified <paramref name="name"/>, if found.</param>
		/// <returns><see langword="true"/> if an element with the specified name could be found; otherwise,
		/// <see langword="false"/>.</returns>
		public bool TryGetElement(string name, out IWorkingElement element)
		{
			// A backslash splits the name into a first segment resolved here and a rest resolved
			// by that element.
			var index = name.IndexOf('\\');
			if (index == -1)
			{
				return elements.TryGetValue(name, out element);
			}

			var first = name.Substring(0, index);
			var rest = name.Substring(index + 1);

			if (!elements.TryGetValue(first, out element))
			{
				return false;
			}

			var namedElementsCollection = element as INamedElementCollection<IWorkingElement>;
			return ((namedElementsCollection != null) && namedElementsCollection.TryGetElement(rest,
																									out element));
		}

		/// <summary>
		/// Gets the node connected with the specified <paramref name="name"/>.
		/// </summary>
		/// <param name="name">The name of the node to get.</param>
		/// <param name="node">The node connected with the specified <paramref name="name"/>, if found.</param>
		/// <returns><see langword="true"/> if a node with the specified name could be found; otherwise,
		/// <see langword="false"/>.</returns>
		public bool TryGetNode(string name, out IWorkingNode node)
		{
			IWorkingElement element;
			var result = TryGetElement(name, out element);
			if (result)
			{
				node = element as IWorkingNode;
				if (node == null)
				{
					result = false;
				}
			}
			else
			{
				node = null;
			}

			return result;
		}

		/// <summary>
		/// Gets the value connected with the specified <paramref name="name"/>.
		/// </summary>
		/// <param name="name">The name of the value to get.</param>
		/// <param name="value">The value connected with the specified <paramref name="name"/>, if found.</param>
		/// <returns><see langword="true"/> if a value with the specified name could be found; otherwise,
		/// <see langword="false"/>.</returns>
		public bool TryGetValue(string name, out IWorkingValue value)
		{
			IWorkingElement element;
			var result = TryGetElement(name, out element);
			if (result)
			{
				value = element as IWorkingValue;
				if (value == null)
				{
					result = false;
				}
			}
			else
			{
				value = null;
			}

			return result;
		}

		/// <summary>
		/// Returns an enumerator that iterates through the elements contained in this
		/// <see cref="WorkingSortedNode"/>.
		/// </summary>
		/// <returns>
		/// An IEnumerator that can be used to iterate through the collection.
		/// </returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private CheckResultCode InternalCheck(Func<IWorkingElement, CheckResultCode> check)
		{
			ResetLastCheckResult();
			// The node's own check comes first and seeds the result. A child's code replaces it
			// only when numerically greater, so the result is the largest code, not a union of
			// flags.
			var result = base.Check();

			foreach (IWorkingElement element in this)
			{
				var subResult = check(element);
				if (subResult != CheckResultCode.Ok)
				{
					LastCheckResult.AddResults(element.LastCheckResult);
				}
				if (subResult > result)
				{
					result = subResult;
				}
			}

			// The event fires before LastCheck is updated.
			FireAction(this, new DataModelActions.ValueCheckedActionEventArgs(result));

			LastCheck = result;
			return result;
		}

		private void InternalCommit(Action<IWorkingElement> commit)
		{
			foreach (var element in this)
			{
				commit(element);
			}

			FireAction(this, new DataModelActions.ActionEventArgs(DataModelActions.ActionTarget.Committed));
		}
	}
}
