/*
 * Serializes a tree of IConsistentElement objects to an XML file, optionally gzip-compressed,
 * recording for each element the arguments of its constructor marked with
 * DataModelFactoryConstructorAttribute. WriteElementsToXml first walks the whole tree with
 * CreateTypeMap to give every runtime type a short XML element name, and writes that map under
 * TypeMap. It then walks the tree again with WriteElement, which uses those names. Each element's
 * constructor arguments become attributes, found by reflection and read back through members of
 * the same name. Checks and attached action methods follow as child elements, and then the child
 * elements, recursively.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Xml;
using torneTec.HostCoreServer.DataModelActions;

namespace torneTec.HostCoreServer
{
    internal class DataModelFactoryWriter
    {
        /// <summary>
        /// Pairs a member name and the declared constructor parameter type with the value read from
        /// the object; the declared type decides whether a type prefix is written.
        /// </summary>
        private class Property
        {
            private string name;

            private Type type;

            private object value;

            public string Name
            {
                get
                {
                    return name;
                }
            }

            public Type Type
            {
                get
                {
                    return type;
                }
            }

            public object Value
            {
                get
                {
                    return value;
                }
            }

            public Property(string name, Type type, object value)
            {
                this.name = name;
                this.type = type;
                this.value = value;
            }
        }

        /// <summary>
        /// Maps each runtime element type to its XML element name; rebuilt on every
        /// WriteElementsToXml call and read by WriteTypeMap and WriteElement.
        /// </summary>
        private Dictionary<Type, string> elementMap;
        private string path;
        /// <summary>
        /// When true the XML goes through a GZipStream instead of straight to the file.
        /// </summary>
        private bool compress;

        internal DataModelFactoryWriter(string path, bool compress)
        {
            this.path = path;
            this.compress = compress;
        }

        internal void WriteElementsToXml(IConsistentElement[] elements)
        {
            // The map must be complete before writing starts, because WriteElement looks up each
            // type with the indexer and would throw KeyNotFoundException for a type not collected
            // here.
            elementMap = new Dictionary<Type, string>();
            foreach (IConsistentElement element in elements)
            {
                CreateTypeMap(element);
            }
            XmlWriterSettings settings = new XmlWriterSettings();
            // CloseOutput makes disposing the XmlWriter close the stream beneath it as well, which
            // ends the gzip data before the file stream is closed.
            settings.CloseOutput = true;
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.NewLineOnAttributes = true;
            settings.Indent = true;
            settings.IndentChars = "    ";
            // FileMode.Create overwrites any existing file at path.
            using (Stream fs = new FileStream(path, System.IO.FileMode.Create))
            using (Stream gs = OpenStream(fs))
            using (XmlWriter writer = XmlWriter.Create(gs, settings))
            {
                writer.WriteStartDocument();
                // Resulting layout: a DataModel root holding TypeMap first, then Elements with the
                // element tree.
                writer.WriteStartElement("DataModel");
                WriteTypeMap(writer);
                writer.WriteStartElement("Elements");
                foreach (IConsistentElement element in elements)
                {
                    WriteElement(writer, element);
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        private Stream OpenStream(Stream textStream)
        {
            if (compress)
            {
                // The GZipStream is created without leaveOpen, so closing it also closes the file
                // stream.
                return new GZipStream(textStream, CompressionMode.Compress);
            }
            return textStream;
        }

        private void CreateTypeMap(IConsistentElement element)
        {
            Type type = element.GetType();
            string typeName;
            // Generic names lose the backtick arity suffix and get each type argument appended
            // after an underscore, arrays as element name plus Array; for example Pair`2 with
            // arguments String and Int32[] becomes Pair_String_Int32Array.
            if (type.IsGenericType)
            {
                string genericName = type.Name;
                var builder = new StringBuilder(genericName.Remove(genericName.IndexOf('`')));
                foreach (Type itemType in type.GetGenericArguments())
                {
                    builder.Append('_');
                    if (itemType.IsArray == true)
                    {
                        string typeString = itemType.GetElementType().Name;
                        typeString += "Array";
                        builder.Append(typeString);
                    }
                    else
                    {
                        builder.Append(itemType.Name);
                    }
                }
                typeName = builder.ToString();
            }
            else
            {
                typeName = type.Name;
            }
            // Only the first occurrence of a type is added; later elements of the same type reuse
            // that entry.
            if (!elementMap.ContainsKey(type))
            {
                elementMap.Add(type, typeName);
            }
            // Only elements implementing INamedElementCollection<IConsistentElement> are descended
            // into; any other element ends the recursion.
            INamedElementCollection<IConsistentElement> node = element as INamedElementCollection<IConsistentElement>;
            if (node != null)
            {
                foreach (IConsistentElement child in node)
                {
                    CreateTypeMap(child);
                }
            }
        }

        private void WriteTypeMap(XmlWriter writer)
        {
            writer.WriteStartElement("TypeMap");
            foreach (KeyValuePair<Type, string> typeEntry in elementMap)
            {
                writer.WriteStartElement("Type");
                writer.WriteAttributeString("name", typeEntry.Value);
                // The text is the full type name plus assembly, without the trailing colon; the
                // name attribute holds the short name used for element tags.
                writer.WriteString(GetTypePrefix(typeEntry.Key, false));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private void WriteElement(XmlWriter writer, IConsistentElement element)
        {
            Type type = element.GetType();
            // The tag comes from the map, so the tree passed here must be the same one
            // CreateTypeMap walked.
            writer.WriteStartElement(elementMap[type]);
            // Attributes must come before the Checks and Actions child elements, because XmlWriter
            // accepts no attributes after element content has started.
            WriteConstructor(writer, element);
            WriteChecks(writer, element);
            WriteActions(writer, element);
            INamedElementCollection<IConsistentElement> collection = element as INamedElementCollection<IConsistentElement>;
            if (collection != null)
            {
                foreach (IConsistentElement child in collection)
                {
                    WriteElement(writer, child);
                }
            }
            writer.WriteEndElement();
        }

        private static void WriteConstructor(XmlWriter writer, IConsistentElement element)
        {
            Property[] constructorProperties = GetConstructorProperties(element);
            writer.WriteAttributeString("name", element.Name);
            // Index 0 is skipped: the first constructor property is treated as the name, which was
            // already written from element.Name.
            for (int i = 1; i < constructorProperties.Length; i++)
            {
                // A null argument still produces the attribute, with an empty value.
                if (constructorProperties[i].Value == null)
                {
                    writer.WriteAttributeString(constructorProperties[i].Name, string.Empty);
                    continue;
                }
                // Case order matters: string implements both IConvertible and IEnumerable, so
                // IConvertible comes first to write strings as text rather than as a list;
                // anything else falls to GetValue, which reflects into the value's own attributed
                // constructor.
                switch (constructorProperties[i].Value)
                {
                    case IConvertible _:
                        writer.WriteAttributeString(constructorProperties[i].Name, GetConvertible(constructorProperties[i]));
                        break;
                    case Delegate _:
                        writer.WriteAttributeString(constructorProperties[i].Name, GetDelegate(constructorProperties[i]));
                        break;
                    case IEnumerable _:
                        writer.WriteAttributeString(constructorProperties[i].Name, GetCollection(constructorProperties[i]));
                        break;
                    default:
                        writer.WriteAttributeString(constructorProperties[i].Name, GetValue(constructorProperties[i]));
                        break;
                }
            }
        }

        private static string GetCollection(Property property)
        {
            Type parameterType = property.Type;
            IEnumerable enumerable = (IEnumerable)property.Value;
            Type type = property.Value.GetType();
            string typePrefix;
            // A prefix is added only when the runtime type differs from the declared parameter
            // type, e.g. a List<int> passed for an IEnumerable<int> parameter gets its full type
            // name and a colon before the items.
            if (!parameterType.Equals(type))
            {
                typePrefix = GetTypePrefix(type, true);
            }
            else
            {
                typePrefix = "";
            }
            StringBuilder builder = new StringBuilder();
            IEnumerator enu = enumerable.GetEnumerator();
            // Items are joined with ", " and no separator follows the last; an empty collection
            // yields only the prefix.
            if (enu.MoveNext())
            {
                while (true)
                {
                    builder.Append(enu.Current);
                    if (!enu.MoveNext())
                    {
                        break;
                    }
                    builder.Append(", ");
                }
            }
            return typePrefix + builder.ToString();
        }

        private static string GetValue(Property property)
        {
            Type parameterType = property.Type;
            object value = property.Value;
            Type type = property.Value.GetType();
            string typePrefix;
            if (!parameterType.Equals(type))
            {
                typePrefix = GetTypePrefix(type, true);
            }
            else
            {
                typePrefix = "";
            }
            // The value's own attributed constructor supplies the parts; unlike WriteConstructor,
            // index 0 is included here.
            Property[] constructorProperties = GetConstructorProperties(value);
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < constructorProperties.Length; i++)
            {
                // Collection members are flattened into the same comma-separated list as the other
                // parts, without any prefix.
                if (constructorProperties[i].Value is IEnumerable)
                {
                    builder.Append(GetEnumerableValue((IEnumerable)constructorProperties[i].Value));
                }
                else
                {
                    builder.Append(constructorProperties[i].Value);
                }
                if (i < constructorProperties.Length - 1)
                {
                    builder.Append(", ");
                }
            }
            return typePrefix + builder.ToString();
        }

        private static string GetEnumerableValue(IEnumerable value)
        {
			StringBuilder stringBuilder = new StringBuilder();
			IEnumerator enumerator = value.GetEnumerator();
			if (enumerator.MoveNext())
			{
				while (true)
				{
					stringBuilder.Append(enumerator.Current);
					if (!enumerator.MoveNext())
					{
						break;
					}
					stringBuilder.Append(", ");
				}
			}
			return stringBuilder.ToString();
        }

        private static string GetDelegate(Property property)
        {
            Delegate del = (Delegate)property.Value;
            Type type = del.Method.DeclaringType;
            string methodName = del.Method.Name;
            // Only the declaring type and method name are written, e.g. Ns.Handlers, Lib:OnSet;
            // the delegate's target instance is not recorded.
            return GetTypePrefix(type, true) + methodName;
        }

        private static string GetConvertible(Property property)
        {
            Type parameterType = property.Type;
            Type type = property.Value.GetType();
            string typePrefix;
            // Example on the .NET Framework, where System.Int32 is in mscorlib: a parameter
            // declared object holding 5 gives System.Int32:5, while a parameter declared Int32
            // gives just 5.
            if (!parameterType.Equals(type))
            {
                typePrefix = GetTypePrefix(type, true);
            }
            else
            {
                typePrefix = "";
            }
            return typePrefix + property.Value.ToString();
        }

        private static string GetTypePrefix(Type type, bool withColon)
        {
            string assemblyName = type.Assembly.GetName().Name;
            // The assembly name is appended only for types outside mscorlib, and the optional
            // colon separates the type from the text that follows; e.g. Ns.Foo in assembly Lib
            // with the colon gives Ns.Foo, Lib:.
            return type.FullName + ((assemblyName != "mscorlib") ? (", " + assemblyName) : "") + (withColon ? ":" : "");
        }

        private static void WriteActions(XmlWriter writer, IConsistentElement element)
        {
            // The cast requires every element to implement IConsistentElementAccess, otherwise it
            // throws InvalidCastException.
            IDictionary<ActionTarget, EventHandler<ActionEventArgs>> actionInvokers = ((IConsistentElementAccess)element).Actions;
            if (actionInvokers.Count > 0)
            {
                writer.WriteStartElement("Actions");
                Dictionary<string, EventHandler<ActionEventArgs>> invokerMap = new Dictionary<string, EventHandler<ActionEventArgs>>();
                // Handlers from all action targets are merged and deduplicated by declaring type
                // plus method name, so a method attached to several targets, or several times, is
                // written once and the ActionTarget keys are not written.
                foreach (EventHandler<ActionEventArgs> invoker in actionInvokers.Values)
                {
                    Delegate[] invocationList = invoker.GetInvocationList();
                    foreach (EventHandler<ActionEventArgs> target in invocationList)
                    {
                        if (!invokerMap.ContainsKey(target.Method.DeclaringType + "." + target.Method.Name))
                        {
                            invokerMap.Add(target.Method.DeclaringType + "." + target.Method.Name, target);
                        }
                    }
                }
                foreach (EventHandler<ActionEventArgs> invoker in invokerMap.Values)
                {
                    writer.WriteStartElement("Action");
                    writer.WriteAttributeString("targetmethod", GetTypePrefix(invoker.Method.DeclaringType, true) + invoker.Method.Name);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private static void WriteChecks(XmlWriter writer, IConsistentElement element)
        {
            ICollection<ICheck> checks = ((IConsistentElementAccess)element).Checks;
            if (checks.Count > 0)
            {
                writer.WriteStartElement("Checks");
                foreach (ICheck check in checks)
                {
                    writer.WriteStartElement("Check");
                    writer.WriteAttributeString("type", GetTypePrefix(check.GetType(), false));
                    foreach (IConsistentElement referencedElement in check.ReferencedElements)
                    {
                        // References are stored as paths relative to the element that owns the
                        // check.
                        writer.WriteElementString("Reference", referencedElement.GetRelativePath(element));
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private static Property[] GetConstructorProperties(object obj)
        {
            // Only public constructors are searched, and the first one carrying the attribute is
            // used.
            ConstructorInfo[] constructors = obj.GetType().GetConstructors();
            foreach (ConstructorInfo constructor in constructors)
            {
                object[] attributes = constructor.GetCustomAttributes(typeof(DataModelFactoryConstructorAttribute), false);
                if (attributes.Length == 1)
                {
                    DataModelFactoryConstructorAttribute dmfAttribute = (DataModelFactoryConstructorAttribute)attributes[0];
                    // Without PropertyNames, the parameter names themselves select the members to
                    // read.
                    if (dmfAttribute.PropertyNames == null)
                    {
                        return GetConstructorProperties(obj, constructor);
                    }
                    return GetConstructorProperties(obj, constructor, dmfAttribute.PropertyNames);
                }
            }
            // Reached when no public constructor has the attribute.
            return null;
        }

        private static Property[] GetConstructorProperties(object obj, ConstructorInfo constructor)
        {
            ParameterInfo[] parameters = constructor.GetParameters();
            Property[] properties = new Property[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // The first letter of the parameter name is upper-cased to form the member name,
                // e.g. parameter unit reads member Unit.
                string name = parameters[i].Name.ToUpperInvariant()[0] + parameters[i].Name.Substring(1);
                properties[i] = new Property(name, parameters[i].ParameterType, GetConstructorProperty(obj, name));
            }
            return properties;
        }

        private static Property[] GetConstructorProperties(object obj, ConstructorInfo constructor, string propertyNameString)
        {
            ParameterInfo[] parameters = constructor.GetParameters();
            // PropertyNames is comma-separated; empty entries are dropped and each name trimmed,
            // then paired by position with the constructor parameters for its declared type, so
            // the list order must follow the parameter order and may not have more entries than
            // there are parameters.
            string[] propertyNames = propertyNameString.Split(new char[1]
            {
                ','
            }, StringSplitOptions.RemoveEmptyEntries);
            Property[] properties = new Property[propertyNames.Length];
            for (int propertyIndex = 0; propertyIndex < propertyNames.Length; propertyIndex++)
            {
                string trimmedName = propertyNames[propertyIndex].Trim();
                properties[propertyIndex] = new Property(trimmedName, parameters[propertyIndex].ParameterType, GetConstructorProperty(obj, trimmedName));
            }
            return properties;
        }

        private static object GetConstructorProperty(object obj, string memberName)
        {
            // The member may be a property, a field or a parameterless method; InvokeMember throws
            // if it cannot be found.
            return obj.GetType().InvokeMember(memberName, BindingFlags.GetProperty | BindingFlags.GetField | BindingFlags.InvokeMethod, null, obj, null, null);
        }
    }
}
