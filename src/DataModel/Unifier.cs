/*
 * Lets one generic algorithm treat consistent and working trees alike through IUnify. Each struct
 * forwards every method to the matching member of its element interface. GetCollection and
 * GetValue cast their argument, so they must only receive a node or a value respectively.
 */
namespace torneTec.HostCoreServer.DataModel
{
	/// <summary>
	/// Gives <see cref="Utility"/> one way to compare consistent and working elements.
	/// </summary>
	public interface IUnify<Element>
	{
		INamedElementCollection<Element> GetCollection(Element element);

		IElementDiff<Element> GetElementDiff(Element first, Element second);

		string GetName(Element element);

		object GetValue(Element element);
	}

	/// <summary>
	/// Unifies consistent elements.
	/// </summary>
	public struct ConsistentUnifier : IUnify<IConsistentElement>
	{
		/// <summary>
		/// The cast throws InvalidCastException when the element is a value rather than a node.
		/// </summary>
		public INamedElementCollection<IConsistentElement> GetCollection(IConsistentElement element)
		{
			return (IConsistentNode)element;
		}

		public IElementDiff<IConsistentElement> GetElementDiff(IConsistentElement first, IConsistentElement second)
		{
			return first.GetElementDiffTo(second);
		}

		public string GetName(IConsistentElement element)
		{
			return element.Name;
		}

		/// <summary>
		/// The cast throws InvalidCastException when the element is a node rather than a value.
		/// </summary>
		public object GetValue(IConsistentElement element)
		{
			return ((IConsistentValue)element).Value;
		}
	}

	/// <summary>
	/// Unifies working elements.
	/// </summary>
	public struct WorkingUnifier : IUnify<IWorkingElement>
	{
		public INamedElementCollection<IWorkingElement> GetCollection(IWorkingElement element)
		{
			return (IWorkingNode)element;
		}

		public IElementDiff<IWorkingElement> GetElementDiff(IWorkingElement first, IWorkingElement second)
		{
			return first.GetElementDiffTo(second);
		}

		public string GetName(IWorkingElement element)
		{
			return element.Name;
		}

		public object GetValue(IWorkingElement element)
		{
			return ((IWorkingValue)element).Value;
		}
	}
}
