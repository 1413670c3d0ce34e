/*
 * Converts a tree of consistent elements to and from serialize nodes. Read rebuilds the tree
 * recursively and stores the root in Element. Each object is created by reflection through its
 * marked constructor, whose parameters are filled from the node's elements by name. Write needs
 * Element to be set and emits one node per element, recursing into children. The Mode flags decide
 * which data is written: Enabled, Tags, child nodes, version data, Value, Unit and ReadOnly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace torneTec.HostCoreServer.DataModel
{
	/// <summary>
	/// Class to serialize and deserialize a consistent data model.
	/// </summary>
	public class DataModelSerializer : ICoreSerialize, IDataModelSerializer
	{
		private IConsistentElement element;
		private SerializingMode mode;

		/// <summary>
		/// Initializes a new instance of the <see cref="DataModelSerializer"/> class.
		/// </summary>
		public DataModelSerializer()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataModelSerializer"/> class.
		/// </summary>
		/// <param name="mode">The mode.</param>
		public DataModelSerializer(SerializingMode mode)
		{
			this.mode = mode;
		}

		/// <summary>
		/// Gets or sets the element.
		/// </summary>
		/// <value>The element.</value>
		public IConsistentElement Element
		{
			get { return element; }
			set { element = value; }
		}

		/// <summary>
		/// Gets or sets the mode.
		/// </summary>
		/// <value>The mode.</value>
		public SerializingMode Mode
		{
			get { return mode; }
			set { mode = value; }
		}

		/// <summary>
		/// Read host data model from xml file.
		/// </summary>
		/// <param name="node">Node to read.</param>
		public void Read(ICoreSerializeNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node", "node is null.");
			}

			// Replaces any element held from an earlier Read or assignment.
			Element = ReadElement(node);
		}

		/// <summary>
		/// Save host data model to xml file.
		/// </summary>
		/// <param name="node">Node to write.</param>
		public void Write(ICoreSerializeNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node", "node is null.");
			}

			if (Element == null)
			{
				// Write needs a root, set through Element or an earlier Read.
				throw new InvalidOperationException();
			}

			WriteElement(node, Element);
		}

		/// <summary>
		/// Callers check that the "Tags" key exists first; its value is cast to
		/// IDictionary&lt;string, object&gt;.
		/// </summary>
		private static void CopyTags(Dictionary<string, object> elements, IConsistentElement currentElement)
		{
			foreach (var tag in (IDictionary<string, object>)elements["Tags"])
			{
				currentElement.Tags.Add(tag.Key, tag.Value);
			}
		}

		private IConsistentElement CreateConsistentElement(Type type, Dictionary<string, object> elements)
		{
			var ctor = FindConstructor(type);
			var parameterInfos = ctor.GetParameters();

			var invokeParameters = new object[parameterInfos.Length];

			for (var index = 0; index < invokeParameters.Length; index++)
			{
				// Upper-cases the first letter of the parameter name so it matches the element
				// names. For example, parameter "unit" matches element "Unit". Parameters with no
				// matching element are left null in the invoke array.
				var name = parameterInfos[index].Name.ToUpperInvariant()[0] + parameterInfos[index].Name.Substring(1);

				if (elements.ContainsKey(name))
				{
					invokeParameters[index] = elements[name];
				}
			}

			return (IConsistentElement)ctor.Invoke(invokeParameters);
		}

		private ConstructorInfo FindConstructor(Type elementType)
		{
			ConstructorInfo ctor = null;
			var ctors = elementType.GetConstructors();
			foreach (var itCtor in ctors)
			{
				// Picks the first public constructor carrying the attribute directly and returns
				// null if there is none.
				if (itCtor.IsDefined(typeof(DataModelFactoryConstructorAttribute), false))
				{
					ctor = itCtor;
					break;
				}
			}

			return ctor;
		}

		private static Dictionary<string, object> GetElements(ICoreSerializeNode node)
		{
			var elements = new Dictionary<string, object>();

			foreach (var element in node.Elements)
			{
				elements.Add(element.Name, element.Value);
			}

			return elements;
		}

		private IConsistentElement ReadElement(ICoreSerializeNode node)
		{
			// The type is resolved from the RealType attribute that WriteElement stores.
			var realType = Type.GetType(node.Attributes["RealType"].Value.ToString());
			var name = node.Attributes["Name"].Value.ToString();

			var elements = GetElements(node);
			// Name is an attribute, not an element, so it is added here so a "name" constructor
			// parameter can receive it. Dictionary.Add throws if an element was also called
			// "Name".
			elements.Add("Name", name);

			var element = CreateConsistentElement(realType, elements);
			// Tags are not constructor arguments; they are copied into the new element after it is
			// built.
			if (elements.ContainsKey("Tags"))
			{
				CopyTags(elements, element);
			}

			// Children are read depth-first and added in the order the child nodes appear.
			if (element is IConsistentNode)
			{
				var consistentNode = (IConsistentNode)element;

				foreach (var childNode in node.Nodes)
				{
					var childElement = ReadElement(childNode);
					consistentNode.Add(childElement);
				}
			}

			return element;
		}

		private void WriteElement(ICoreSerializeNode node, IConsistentElement currentElement)
		{
			// Every node, including each child node, gets the same class id and version 2.
			node.ClassID = "DataModel";
			node.Version = 2;

			node.Attributes.Create("Name").Value = currentElement.Name;
			node.Attributes.Create("RealType").Value = Utility.CreateClassId(currentElement.GetType());

			// Mode is a set of bit flags, each tested on its own. For example, Mode = Enabled |
			// Tags writes only Enabled and a non-empty Tags collection, with no children or
			// values.
			if ((Mode & SerializingMode.Enabled) == SerializingMode.Enabled)
			{
				node.Elements.Create("Enabled").Value = currentElement.Enabled;
			}

			if (((Mode & SerializingMode.Tags) == SerializingMode.Tags) && (currentElement.Tags.Count > 0))
			{
				node.Elements.Create("Tags").Value = currentElement.Tags;
			}

			// Without ConsistentValues, no child nodes, versions or values are written, so only
			// the root's name, type, Enabled and Tags survive.
			if ((Mode & SerializingMode.ConsistentValues) == SerializingMode.ConsistentValues)
			{
				if (currentElement is IConsistentNode)
				{
					var consistentNode = ((IConsistentNode)currentElement);
					foreach (var childElement in consistentNode)
					{
						WriteElement(node.Nodes.Create("DataModel"), childElement);
					}

					if (currentElement is IConsistentVersionNode)
					{
						var consistentVersionNode = ((IConsistentVersionNode)consistentNode);
						node.Elements.Create("Version").Value = consistentVersionNode.Version;
						// MigrateId is left out when it is null or empty.
						if (!string.IsNullOrEmpty(consistentVersionNode.MigrateId))
						{
							node.Elements.Create("MigrateId").Value = consistentVersionNode.MigrateId;
						}
					}
				}

				if (currentElement is IConsistentValue)
				{
					var consistentValue = (IConsistentValue)currentElement;
					node.Elements.Create("Value").Value = consistentValue.Value;

					if ((Mode & SerializingMode.Unit) == SerializingMode.Unit)
					{
						node.Elements.Create("Unit").Value = consistentValue.Unit;
					}

					if ((Mode & SerializingMode.ReadOnly) == SerializingMode.ReadOnly)
					{
						node.Elements.Create("ReadOnly").Value = consistentValue.ReadOnly;
					}
				}
			}
		}
	}
}
