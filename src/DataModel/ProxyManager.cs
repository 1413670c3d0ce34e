/*
 * Keeps a working copy of a consistent element tree, lets callers edit it by backslash-separated
 * path, and writes the edits back into the consistent tree on demand. The constructor builds the
 * working root and registers the manager in the consistent root's tags, replacing and disposing
 * any manager already registered there. Every path-based method resolves its target through
 * GetWElement, and UpdateConsistent walks the working tree with Sync, SyncNode and SyncValue to
 * add, remove and update consistent elements. Utility compares values and named collections into
 * trees of ElementDiff objects and builds assembly-qualified type names with the version and
 * public key token removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using torneTec.HostCoreServer.DataModelActions;

namespace torneTec.HostCoreServer.DataModel
{
    public class ProxyManager2 : ProxyManagerBase, IProxyManager, IDisposable
    {
        /// <summary>
        /// Working copy of the consistent root; every path is resolved relative to it, and its Name
        /// must be the first path segment.
        /// </summary>
        private IWorkingNode root;

        /// <summary>
        /// Raised after UpdateConsistent has pushed the working tree into the consistent tree; the
        /// event args are null.
        /// </summary>
        public event EventHandler ConsistentUpdated;

        /// <summary>
        /// Raised by UpdateWorking with null event args.
        /// </summary>
        public event EventHandler WorkingUpdated;

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public ProxyManager2(IConsistentElement proxyRoot)
		{
			// The working tree is built from the consistent root once, here, and held for the
			// manager's lifetime.
			root = (IWorkingNode)proxyRoot.CreateWorking();
			IDictionary<string, object> rootTags = proxyRoot.Root.Tags;
			// Only one manager is kept under ProxyRootTagName; an existing one is disposed and its
			// entry removed first, because Dictionary.Add would throw on the duplicate key.
			if (rootTags.ContainsKey(ProxyRootTagName))
			{
				((IDisposable)rootTags[ProxyRootTagName]).Dispose();
				rootTags.Remove(ProxyRootTagName);
			}
			rootTags.Add(ProxyRootTagName, this);
		}

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public IWorkingElement Add(string path, IConsistentElement element)
        {
            // The path must resolve to a working node; the new working element joins the working
            // tree only and reaches the consistent tree at the next UpdateConsistent.
            IWorkingNode node = (IWorkingNode)GetWElement(path);
            IWorkingElement result = element.CreateWorking();
            node.Add(result);
            return result;
        }

        public void AddAction(string path, EventHandler<ActionEventArgs> action)
        {
            // Handlers attach to the consistent element behind the working one, not to the working
            // element itself.
            GetWElement(path).ConsistentElement.ActionEvent += action;
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public void AddCheck(string path, ICheck check)
        {
            GetWElement(path).ConsistentElement.AddCheck(check);
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public IWorkingElement AddOriginal(string path, IConsistentElement original)
        {
            // Works like Add, but the "__Original" tag makes SyncNode skip adding this element's
            // consistent element to the consistent parent while still syncing its contents.
            IWorkingNode node = (IWorkingNode)GetWElement(path);
            IWorkingElement result = original.CreateWorking();
            node.Add(result);
            result.Tags.Add("__Original", original);
            return result;
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public void ClearNode(string nodePath)
        {
            // A path that resolves to nothing or to a value rather than a node is silently
            // ignored.
            if (GetWElement(nodePath) is IWorkingNode node)
            {
                node.Clear();
            }
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public void Close()
        {
            this.Close(root);
            // This overload of Remove takes a key/value pair, so the entry is dropped only while
            // it still points to this manager and not to a newer one.
            root.ConsistentElement.Root.Tags.Remove(new KeyValuePair<string, object>(ProxyRootTagName, this));
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public bool ContainsElement(string path)
        {
			// Relies on GetWElement returning null for a path below the root that does not exist;
			// a wrong root segment still throws.
			return (GetWElement(path) != null);
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public IWorkingElement CreateWorking()
        {
            return root;
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public IConsistentElement GetElement(string path)
        {
            return GetOriginal(path);
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public IConsistentElement GetOriginal(string path)
        {
			// A missing path makes GetWElement return null, so this dereference fails instead of
			// returning null.
			return GetWElement(path).ConsistentElement;
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public Consistent GetOriginal<Consistent>(Consistent element) where Consistent : IConsistentElement
        {
			// Looks the element up by its own path, so it returns the consistent element behind
			// the working element at the same path, cast back to the caller's type.
			return (Consistent)GetOriginal(element.GetPath(null));
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public void Insert(string path, int index, IConsistentElement element)
        {
            // The target must be a sorted working node, otherwise the cast throws.
            IWorkingSortedNode node = (IWorkingSortedNode)GetWElement(path);
            IWorkingElement toInsert = element.CreateWorking();
            node.Insert(index, toInsert);
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public void InsertOriginal(string path, int index, IConsistentElement original)
        {
            IWorkingSortedNode node = (IWorkingSortedNode)GetWElement(path);
            IWorkingElement toInsert = original.CreateWorking();
            node.Insert(index, toInsert);
            // The tag is added after insertion, with the same effect on syncing as in AddOriginal.
            toInsert.Tags.Add("__Original", original);
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public void Remove(string path)
        {
            // The element's parent must be a working node; removal affects the working tree only
            // until the next UpdateConsistent.
            IWorkingElement elem = GetWElement(path);
            ((IWorkingNode)elem.Parent).Remove(elem);
        }

        public void RemoveAction(string path, EventHandler<ActionEventArgs> action)
        {
            GetWElement(path).ConsistentElement.ActionEvent -= action;
        }

		public void SetWorkingManager(WorkingManager manager, Guid rootGuid)
		{
		}

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public void UpdateConsistent()
        {
            // Syncing runs before the event so that handlers see the updated consistent tree.
            Sync(root);

            if (ConsistentUpdated != null)
            {
                ConsistentUpdated(this, null);
            }
        }

        /// <summary>
        /// This method is for internal use only.
        /// </summary>
        public void UpdateWorking()
        {
            if (WorkingUpdated != null)
            {
                WorkingUpdated(this, null);
            }
        }

        /// <summary>
        /// Recursively strips "__Original" tags from the whole working subtree before removing this
        /// manager's pair from the consistent root element's own tags.
        /// </summary>
        private void Close(IWorkingElement element)
        {
            IWorkingNode node = element as IWorkingNode;
            element.Tags.Remove("__Original");
            if (node != null)
            {
                foreach (IWorkingElement child in node)
                {
                    Close(child);
                }
            }
            root.ConsistentElement.Tags.Remove(new KeyValuePair<string, object>(ProxyRootTagName, this));
        }

        /// <summary>
        /// Resolves a path such as "Root\A\B": the first segment must equal root.Name, otherwise
        /// ArgumentException; "Root" alone or a null or empty path gives the root; "A\B" is looked
        /// up under root, giving null when not found.
        /// </summary>
        private IWorkingElement GetWElement(string path)
        {
            IWorkingElement result = null;
            if (!string.IsNullOrEmpty(path))
            {
                int index = path.IndexOf('\\');
                string rootName = path.Substring(0, index < 0 ? path.Length : index);
                if (rootName == root.Name)
                {
                    if (index < 0)
                    {
                        // element is root
                        result = root;
                    }
                    else if (!root.TryGetElement(path.Substring(index + 1), out result))
                    {
                        result = null;
                    }
                }
                else
                {
					throw new ArgumentException("Wrong root name given in path.", "path");
				}
            }
            else
            {
                result = root;
            }
            return result;
        }

        /// <summary>
        /// Any element that is not a working value is handled as a node.
        /// </summary>
        private void Sync(IWorkingElement working)
        {
            if (working is IWorkingValue)
            {
                SyncValue(working as IWorkingValue);
            }
            else
            {
                SyncNode(working as IWorkingNode);
            }
        }

        /// <summary>
        /// Makes the consistent node's children match the working node's children by name,
        /// recursing into each child.
        /// </summary>
        private void SyncNode(IWorkingNode node)
        {
            IConsistentNode consNode = (IConsistentNode)node.ConsistentElement;

            IConsistentSortedNode sortNode = consNode as IConsistentSortedNode;
            IWorkingSortedNode wsortNode = node as IWorkingSortedNode;

            // Sorted copies of the names allow binary search; the first loop iterates over the
            // copied array, so removing names from consNode does not disturb it.
            string[] workingNames = new string[node.Count];
            string[] consNames = new string[consNode.Count];
            node.Names.CopyTo(workingNames, 0);
            consNode.Names.CopyTo(consNames, 0);

            Array.Sort(workingNames);
            Array.Sort(consNames);

            // Example: working children {A, C} and consistent children {A, B}: B is removed here
            // and A is synced; the next loop adds C and syncs it.
            foreach (string name in consNames)
            {
                // remove all consistent elements which are missing in working
                int index = Array.BinarySearch(workingNames, name);
                if (index < 0)
                {
                    consNode.Remove(name);
                }
                else
                {
                    Sync(node[name]);
                }
            }

            // Only names missing from the consistent node are handled here, because names present
            // in both were already synced by the first loop.
            foreach (string workName in node.Names)
            {
                // add consistent elements which are missing in our model
                int index = Array.BinarySearch(consNames, workName);

                if (index < 0)
                {
                    // if the corresponding element with the same name does not exist, add it:
                    if (!node[workName].Tags.ContainsKey("__Original"))
                    {
                        // For a sorted consistent node the element goes in at the same index it
                        // has in the working node; this assumes the working node is sorted as
                        // well.
                        if (sortNode != null)
                        {
                            int i = wsortNode.IndexOf(workName);
                            sortNode.Insert(i, node[workName].ConsistentElement);
                        }
                        else
                        {
                            consNode.Add(node[workName].ConsistentElement);
                        }
                    }
                    Sync(node[workName]);
                }
            }
        }

        /// <summary>
        /// The value is always written; ReadOnly, Enabled, Unit and Range are assigned only when
        /// they differ, with Range compared by the static Equals so that null ranges are handled.
        /// </summary>
        private void SyncValue(IWorkingValue value)
        {
            IConsistentValue consValue = (IConsistentValue)value.ConsistentElement;
			((IConsistentValueInternal)value.ConsistentElement).SetValue(value.Value);
			if (consValue.ReadOnly != value.ReadOnly)
			{
				consValue.ReadOnly = value.ReadOnly;
			}
			if (consValue.Enabled != value.Enabled)
			{
				consValue.Enabled = value.Enabled;
			}
            if (consValue.Unit != value.Unit)
            {
                consValue.Unit = value.Unit;
            }
            if (!Equals(consValue.Range, value.Range))
			{
				consValue.Range = value.Range;
			}
			
		}
	}

	/// <summary>
	/// This class is for internal use only.
	/// </summary>
	internal static class Utility
	{
		/// <summary>
		/// The Unifier struct is created with its default constructor and only extracts each
		/// element's value; the comparison itself is shared with the four-argument overload.
		/// </summary>
		internal static IElementDiff<Element> CompareValue<Element, Unifier>(Element first, Element second)
			where Unifier : struct, IUnify<Element>
		{
			Unifier u = new Unifier();
			object oldValue = u.GetValue(first), newValue = u.GetValue(second);
			return CompareValue(first, second, oldValue, newValue);
		}

		/// <summary>
		/// Returns null when the values count as equal, otherwise a Different diff of the two
		/// elements; the checks run in order: nulls, two doubles, two floats, same-type
		/// IComparable, two lists, anything else. Values of different types, such as int 1 and long
		/// 1, always count as different.
		/// </summary>
		internal static IElementDiff<Element> CompareValue<Element>(Element first, Element second, object oldValue, object newValue)
		{
			if (oldValue == null || newValue == null)
			{
				return oldValue == newValue ? null : new ElementDiff<Element>(first, second, DifferenceKind.Different);
			}
			else if (oldValue.GetType() == typeof(double) && newValue.GetType() == typeof(double))
			{
				if (Compare((double)oldValue, (double)newValue))
				{
					return null;
				}
				else
				{
					return new ElementDiff<Element>(first, second, DifferenceKind.Different);
				}
			}
			else if (oldValue.GetType() == typeof(float) && newValue.GetType() == typeof(float))
			{
				if (Compare((float)oldValue, (float)newValue))
				{
					return null;
				}
				else
				{
					return new ElementDiff<Element>(first, second, DifferenceKind.Different);
				}
			}
			else if (oldValue.GetType() == newValue.GetType() && oldValue is IComparable)
			{
				IComparable oldCompare = oldValue as IComparable;
				IComparable newCompare = newValue as IComparable;
				if (oldCompare.CompareTo(newCompare) != 0)
				{
					return new ElementDiff<Element>(first, second, DifferenceKind.Different);
				}
				else
				{
					return null;
				}
			}
			else if (oldValue is System.Collections.IList && newValue is System.Collections.IList)
			{
				// Used for list types that are not IComparable, such as arrays.
				return CompareLists(first, second, oldValue, newValue);
			}
			else
			{
				return new ElementDiff<Element>(first, second, DifferenceKind.Different);
			}
		}

		/// <summary>
		/// Lists of unequal length differ at once; otherwise items are compared pairwise through
		/// CompareValue and the first differing pair's diff is returned. Example: {1, 2} against
		/// {1, 3} returns the diff for 2 against 3.
		/// </summary>
		private static IElementDiff<Element> CompareLists<Element>(Element first, Element second, object oldValue, object newValue)
		{
			System.Collections.IList oldList = oldValue as System.Collections.IList;
			System.Collections.IList newList = newValue as System.Collections.IList;

			if (oldList.Count != newList.Count)
			{
				return new ElementDiff<Element>(first, second, DifferenceKind.Different);
			}
			else
			{
				for (int i = 0; i < oldList.Count; ++i)
				{
					IElementDiff<Element> diff = CompareValue(first, second, oldList[i], newList[i]);
					if (diff != null)
					{
						return diff;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Since double.Epsilon is the smallest positive double, the first test passes only for a
		/// zero difference; infinity minus infinity is NaN, so matching infinities and NaNs need
		/// their own checks.
		/// </summary>
		private static bool Compare(double oldDouble, double newDouble)
		{
			if (Math.Abs(oldDouble - newDouble) < double.Epsilon)
			{
				return true;
			}
			else if (double.IsNaN(oldDouble) && double.IsNaN(newDouble))
			{
				return true;
			}
			else if (double.IsPositiveInfinity(oldDouble) && double.IsPositiveInfinity(newDouble))
			{
				return true;
			}
			else if (double.IsNegativeInfinity(oldDouble) && double.IsNegativeInfinity(newDouble))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Same rules as the double overload, using float.Epsilon and the float checks.
		/// </summary>
		private static bool Compare(float oldSingle, float newSingle)
		{
			if (Math.Abs(oldSingle - newSingle) < float.Epsilon)
			{
				return true;
			}
			else if (float.IsNaN(oldSingle) && float.IsNaN(newSingle))
			{
				return true;
			}
			else if (float.IsPositiveInfinity(oldSingle) && float.IsPositiveInfinity(newSingle))
			{
				return true;
			}
			else if (float.IsNegativeInfinity(oldSingle) && float.IsNegativeInfinity(newSingle))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Matches children of the two nodes by name: a child only in first is recorded as Deleted
		/// and paired with the second node, a child only in second as New and paired with the first
		/// node, and children in both are compared by the unifier.
		/// </summary>
		internal static IElementDiff<Element> CompareNode<Element, Unifier>(Element first, Element second)
			where Unifier : struct, IUnify<Element>
		{
			Unifier u = new Unifier();
			INamedElementCollection<Element> firstElements = u.GetCollection(first);
			INamedElementCollection<Element> secondElements = u.GetCollection(second);
			List<IElementDiff<Element>> diffs = new List<IElementDiff<Element>>();

			foreach (Element element in firstElements)
			{
				// Compares the elements of first collection against the elements in the second collection
				if (secondElements.Contains(u.GetName(element)))
				{
					IElementDiff<Element> diff = u.GetElementDiff(element, secondElements[u.GetName(element)]);
					if (diff != null)
					{ 
						diffs.Add(diff);
					}
				}
				else
				{
					diffs.Add(new ElementDiff<Element>(element, second, DifferenceKind.Deleted));
				}
			}

			foreach (Element element in secondElements)
			{
				// Looks for any elements in the second collection that were not found during first looping
				if (!firstElements.Contains(u.GetName(element)))
				{
					diffs.Add(new ElementDiff<Element>(first, element, DifferenceKind.New));
				}
			}

			// Child diffs are grouped under one Different diff of the two nodes, so the result is
			// a tree of diffs; null means no child differs.
			if (diffs.Count > 0)
			{
				// When the collection differs, it is necessary to create a tree of difference
				var groupDifference = new ElementDiff<Element>(first, second, DifferenceKind.Different);
                foreach (var differentElement in diffs)
				{
					groupDifference.Add(differentElement);
				}
				return groupDifference;
			}
			
			return null;
		}

		/// <summary>
		/// This method is for internal use only.
		/// </summary>
		internal static string CreateClassId(Type type)
		{
			Regex versionExpression = new Regex("Version=[0-9]+\\.[0-9]+\\.[0-9]+\\.[0-9]+\\, ");
			Regex publicKeyTokenExpression = new Regex(", PublicKeyToken=[a-zA-Z0-9]+");
			string assemblyString = versionExpression.Replace(type.AssemblyQualifiedName, "");
			assemblyString = publicKeyTokenExpression.Replace(assemblyString, "");
			return assemblyString;
		}
	}
}
