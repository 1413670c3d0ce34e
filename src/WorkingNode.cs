/*
 * Working-copy node that keeps its children in a name-keyed dictionary, which also holds "." for
 * itself and ".." for its parent so that backslash-separated paths can move up or down the tree.
 * Adding, replacing, removing or clearing children detaches them from any earlier parent, sets
 * their Parent and clears the cached check result. Check validates the children, merges their
 * results with the node's own check and caches the outcome. Commit proceeds only when that outcome
 * has no Error flag, then commits each child and fires Committed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using torneTec.HostCoreServer.DataModel;
using torneTec.HostCoreServer.DataModelActions;

namespace torneTec.HostCoreServer
{
	[DebuggerDisplay("{Name,nq} has {Count} children")]
	[Serializable]
	public class WorkingNode : WorkingElement, IWorkingNode
	{
		/// <summary>
		/// Besides the children this always holds the "." and ".." entries, which enumeration,
		/// Count and Names filter out.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
		private readonly IDictionary<string, IWorkingElement> collection = new Dictionary<string, IWorkingElement>();

		public int Count
		{
			get
			{
				// Subtracts the "." and ".." entries, so an empty node has Count 0.
				return collection.Count - 2;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return collection.IsReadOnly;
			}
		}

		public bool IsSynchronized
		{
			get
			{
				return ((ICollection)collection).IsSynchronized;
			}
		}

		public IWorkingElement this[string name]
		{
			get
			{
				// Paths split at the first backslash and the rest is resolved by the child
				// collection, e.g. "a\b\c" looks up "a" here and passes "b\c" on; "..\x" goes
				// through the parent, and a missing first segment throws KeyNotFoundException.
				int index = name.IndexOf('\\');
				if (index == -1)
				{
					return collection[name];
				}
				string first = name.Substring(0, index);
				string rest = name.Substring(index + 1);
				INamedElementCollection<IWorkingElement> namedElementCollection = collection[first] as INamedElementCollection<IWorkingElement>;
				if (namedElementCollection == null)
				{
					throw new ArgumentOutOfRangeException("name");
				}
				return namedElementCollection[rest];
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				if (value == this)
				{
					throw new ArgumentException("item");
				}
				// The key must equal the element's own Name, so lookups by key and the element's
				// name always agree.
				if (name != value.Name)
				{
					throw new ArgumentOutOfRangeException("name");
				}
				base.LastCheck = null;
				// The element first leaves its previous parent, then any element already under
				// this name is removed with its Parent cleared, and only then is the new one
				// stored.
				ICollection<IWorkingElement> collection = value.Parent as ICollection<IWorkingElement>;
				if (collection != null)
				{
					collection.Remove(value);
				}
				Remove(name);
				this.collection[name] = value;
				value.Parent = this;
			}
		}

		public ICollection<string> Names
		{
			get
			{
				List<string> list = new List<string>(collection.Keys);
				list.Remove(".");
				list.Remove("..");
				return list;
			}
		}

		public override IWorkingElement Parent
		{
			get
			{
				return base.Parent;
			}
			set
			{
				// Keeps the ".." entry in step with Parent so that relative paths reach the new
				// parent.
				collection[".."] = value;
				base.Parent = value;
			}
		}

		public object SyncRoot
		{
			get
			{
				return ((ICollection)collection).SyncRoot;
			}
		}

		public WorkingNode(ConsistentNode consistent)
			: base(consistent)
		{
			// ".." stays null until Parent is set.
			collection.Add(".", this);
			collection.Add("..", null);
		}

		public void Add(IWorkingElement item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (item == this)
			{
				throw new ArgumentException("item");
			}
			// A different element whose name is already taken, including ".", is rejected.
			if (Contains(item.Name) && !Contains(item))
			{
				throw new ArgumentException("An element with the same name already exists.", "item");
			}
			base.LastCheck = null;
			ICollection<IWorkingElement> collection = item.Parent as ICollection<IWorkingElement>;
			if (collection != null)
			{
				collection.Remove(item);
			}
			this.collection.Add(item.Name, item);
			item.Parent = this;
		}

		public override CheckResultCode Check()
		{
			// The cached LastCheck is reused unless it is missing under CheckIfNecessary or the
			// mode is ForceCheck.
			if ((!base.LastCheck.HasValue && base.CheckMode == CheckMode.CheckIfNecessary) || base.CheckMode == CheckMode.ForceCheck)
			{
				return InternalCheck((IWorkingElement element) => element.Check());
			}
			return base.LastCheck.Value;
		}

		public void Clear()
		{
			base.LastCheck = null;
			// Children lose their Parent before the dictionary is emptied, and "." and ".." are
			// restored afterwards so that paths and Count stay valid.
			foreach (IWorkingElement item in this)
			{
				item.Parent = null;
			}
			collection.Clear();
			collection.Add(".", this);
			collection.Add("..", Parent);
		}

		public override bool Commit()
		{
			// Check returns flags, so the Error bit from any child or from the node itself blocks
			// the commit and returns false; other flags alone still allow it.
			if ((((Check()) & CheckResultCode.Error) != CheckResultCode.Error))
			{
				InternalCommit(delegate(IWorkingElement element)
				{
					element.Commit();
				});
				return true;
			}
			return false;
		}

		public bool Contains(IWorkingElement item)
		{
			IWorkingElement found;
			// Matches by name and by reference, so a different element with the same name is not
			// contained.
			return item != null && collection.TryGetValue(item.Name, out found) && found == item;
		}

		public bool Contains(string name)
		{
			// Also true for "." and "..".
			return collection.ContainsKey(name);
		}

		public void CopyTo(Array array, int index)
		{
			IList list = new List<IWorkingElement>(Count);
			foreach (IWorkingElement item in this)
			{
				list.Add(item);
			}
			list.CopyTo(array, index);
		}

		public void CopyTo(IWorkingElement[] array, int arrayIndex)
		{
			List<IWorkingElement> list = new List<IWorkingElement>(Count);
			foreach (IWorkingElement item in this)
			{
				list.Add(item);
			}
			list.CopyTo(array, arrayIndex);
		}

		public override CheckResultCode ForcedCheck()
		{
			return InternalCheck((IWorkingElement element) => element.ForcedCheck());
		}

		public override IElementDiff<IWorkingElement> GetElementDiffTo(IWorkingElement element)
		{
			if (element is IWorkingNode)
			{
				return Utility.CompareNode<IWorkingElement, WorkingUnifier>(this, element);
			}
			return new ElementDiff<IWorkingElement>(this, element, DifferenceKind.AnotherKind);
		}

		public IEnumerator<IWorkingElement> GetEnumerator()
		{
			foreach (KeyValuePair<string, IWorkingElement> pairs in collection)
			{
				// Skips the self and parent entries so that only real children are yielded.
				if (pairs.Key != "." && pairs.Key != "..")
				{
					yield return pairs.Value;
				}
			}
		}

		public IWorkingNode GetNode(string name)
		{
			return (IWorkingNode)this[name];
		}

		public override IWorkingElement GetReference()
		{
			return null;
		}

		public IWorkingValue GetValue(string name)
		{
			return (IWorkingValue)this[name];
		}

		public override void MetaCommit()
		{
			base.MetaCommit();
			foreach (IWorkingElement item in this)
			{
				item.MetaCommit();
			}
		}

		public bool Remove(string name)
		{
			base.LastCheck = null;
			IWorkingElement item;
			if (collection.TryGetValue(name, out item))
			{
				// The removed child's Parent is cleared before its entry is dropped.
				item.Parent = null;
			}
			return collection.Remove(name);
		}

		public bool Remove(IWorkingElement item)
		{
			if (!Contains(item))
			{
				return false;
			}
			base.LastCheck = null;
			item.Parent = null;
			return collection.Remove(item.Name);
		}

		public override void SimpleCommit()
		{
			InternalCommit(delegate(IWorkingElement element)
			{
				element.SimpleCommit();
			});
		}

		public bool TryGetElement(string name, out IWorkingElement element)
		{
			int index = name.IndexOf('\\');
			if (index == -1)
			{
				return collection.TryGetValue(name, out element);
			}
			string first = name.Substring(0, index);
			string rest = name.Substring(index + 1);
			if (collection.TryGetValue(first, out element))
			{
				INamedElementCollection<IWorkingElement> namedElementCollection = element as INamedElementCollection<IWorkingElement>;
				// Same walk as the indexer, but returns false instead of throwing when a segment
				// is missing or is not a collection.
				if (namedElementCollection != null && namedElementCollection.TryGetElement(rest, out element))
				{
					return true;
				}
			}
			return false;
		}

		public bool TryGetNode(string name, out IWorkingNode node)
		{
			IWorkingElement element;
			bool result = TryGetElement(name, out element);
			if (result)
			{
				// An element that exists but is not a node yields false, with node null from the
				// failed cast.
				node = (element as IWorkingNode);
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

		public bool TryGetValue(string name, out IWorkingValue value)
		{
			IWorkingElement element;
			bool result = TryGetElement(name, out element);
			if (result)
			{
				value = (element as IWorkingValue);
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

		System.Collections.IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		private CheckResultCode InternalCheck(Func<IWorkingElement, CheckResultCode> check)
		{
			// Resets the accumulated result list so that only the failures of this run's children
			// are merged into it.
			ResetLastCheckResult();
			CheckResultCode result = CheckResultCode.Ok;
			foreach (IWorkingElement item in this)
			{
				CheckResultCode subResult = check(item);
				if (subResult != CheckResultCode.Ok)
				{
					base.LastCheckResult.AddResults(item.LastCheckResult);
				}
				result |= subResult;
			}
			// The node's own check runs after its children and is combined by bitwise OR, so flags
			// from any child survive into the node's result.
			result |= base.Check();
			base.LastCheck = result;
			FireAction(this, new ValueCheckedActionEventArgs(result));
			return result;
		}

		private void InternalCommit(Action<IWorkingElement> commit)
		{
			foreach (IWorkingElement item in this)
			{
				commit(item);
			}
			// Committed fires only after every child has committed.
			FireAction(this, new ActionEventArgs(ActionTarget.Committed));
		}
	}
}
