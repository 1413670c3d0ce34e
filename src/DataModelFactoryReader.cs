/*
 * Rebuilds an array of IConsistentElement objects from a DataModel XML file, plain or
 * gzip-compressed. The root holds a TypeMap, whose Type entries map tag names to runtime types,
 * followed by an Elements section. Each element tag becomes an instance of its mapped type,
 * created through reflection from the constructor marked with
 * DataModelFactoryConstructorAttribute, with the attribute strings converted to that constructor's
 * parameter types. Checks and Actions sections attach check objects and event handlers, and
 * collection elements receive their nested children recursively. Every type named in the file is
 * checked against two public key tokens before use. Failures are submitted to
 * DataModelMessageHandler and thrown as DataModelFactoryException.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Text.RegularExpressions;
using torneTec.HostCoreServer.DataModelActions;
using torneTec.HostCoreServer.DataModel.Messages;
using torneTec.Common.MessageHandler;
using System.IO.Compression;

namespace torneTec.HostCoreServer
{
    internal class DataModelFactoryReader
    {
        /// <summary>
        /// Splits a string into an optional type name, a colon, then comma-separated values. For
        /// example, "Ns.T, Asm:Run" gives type "Ns.T, Asm" and values ["Run"], while "1, 2, 3" has
        /// no type and gives values ["1", "2", "3"]. The type part may contain commas but no colon,
        /// and whitespace after each comma is skipped.
        /// </summary>
        private static readonly Regex typeInfoArgExpression = new Regex(@"^((?<type>[^:]+):)?\s*(?<value>[^,]+)(,\s*(?<value>[^,]+))*$", RegexOptions.Compiled);

        /// <summary>
        /// The accepted public key tokens: this assembly's and that of the assembly defining
        /// object. CheckPublicKey admits a type only if its assembly's token equals one of them.
        /// </summary>
        private static byte[] dsKey = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
        private static byte[] msKey = typeof(object).Assembly.GetName().GetPublicKeyToken();

        /// <summary>
        /// Maps tag names to types and is filled by CreateTypeMap before any element is built.
        /// CreateElement uses it both to find the type for a tag and to recognise child element
        /// tags.
        /// </summary>
        private Dictionary<string, Type> typeMap;

        private string filename;

        internal DataModelFactoryReader(string path)
        {
            filename = path;
        }
        /// <summary>
        /// TypeMap must come before Elements, because both are found with the forward-only
        /// ReadToFollowing. A missing section raises a factory exception carrying the current line.
        /// </summary>
        internal IConsistentElement[] CreateElementsFromXmlDocument()
        {
            // Ignoring whitespace and comments matters here. CreateElement dispatches on every
            // node's name, so a whitespace or comment node between tags would match no branch and
            // be reported as an unknown element.
            XmlReaderSettings settings = new XmlReaderSettings()
            {
                CloseInput = true,
                ConformanceLevel = ConformanceLevel.Document,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
            };
            using (Stream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (Stream dataFileStream = OpenStream(fileStream))
                {
                    using (XmlReader xmlReader = XmlReader.Create(dataFileStream, settings))
                    {
                        // Readers returned by XmlReader.Create implement IXmlLineInfo, which
                        // supplies the line numbers used in the error messages.
                        IXmlLineInfo lineInfo = xmlReader as IXmlLineInfo;
                        try
                        {
                            xmlReader.MoveToContent();
                            if (xmlReader.Name == "DataModel")
                            {
                                if (xmlReader.ReadToFollowing("TypeMap"))
                                {
                                    CreateTypeMap(xmlReader);
                                }
                                else
                                {
                                    throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                                        new DMFactoryNoTypeMapTagFound(filename, lineInfo.LineNumber)), filename, lineInfo.LineNumber);
                                }
                                if (xmlReader.ReadToFollowing("Elements"))
                                {
                                    return CreateElements(xmlReader);
                                }
                                else
                                {
                                    throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                                        new DMFactoryEndtagExpected(filename, lineInfo.LineNumber, "Elements")), filename, lineInfo.LineNumber);
                                }
                            }
                            else
                            {
                                throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                                    new DMFactoryNoDataModelTagFound(filename, lineInfo.LineNumber)), filename, lineInfo.LineNumber);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Other exceptions are wrapped into an internal-error factory
                            // exception carrying the reader's current line. These include XML
                            // syntax errors, reflection failures and a name repeated in the
                            // TypeMap. Factory exceptions are rethrown unchanged.
                            if (!(ex is DataModelFactoryException))
                            {
                                throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                                    new DMFactoryInternalError(filename, lineInfo.LineNumber, ex.Message)), filename, lineInfo.LineNumber);
                            }
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole file into memory and checks its first two bytes for the gzip signature.
        /// It returns a decompressing stream when the signature is found and the raw bytes
        /// otherwise, so compressed and plain files share one reading path.
        /// </summary>
        private static Stream OpenStream(Stream fileStream)
        {
            byte[] buffer = new byte[fileStream.Length];
            fileStream.Read(buffer, 0, buffer.Length);
            if (IsGZIP(buffer))
            {
                return new GZipStream(new MemoryStream(buffer), CompressionMode.Decompress);
            }
            return new MemoryStream(buffer);
        }

        private static bool IsGZIP(byte[] buffer)
        {
            // Input shorter than two bytes is treated as uncompressed.
            return buffer.Length >= 2 && buffer[0] == 31 && buffer[1] == 139;
        }

        /// <summary>
        /// The reader starts on the TypeMap tag. Each Type child gives the map key in its name
        /// attribute and an assembly-qualified type name as its text. Without a name attribute,
        /// MoveToAttribute leaves the reader on the element, MoveToElement returns false, and that
        /// entry is skipped.
        /// </summary>
        private void CreateTypeMap(XmlReader reader)
        {
            typeMap = new Dictionary<string, Type>();
            if (reader.ReadToDescendant("Type"))
            {
                do
                {
                    reader.MoveToAttribute("name");
                    string name = reader.Value;
                    if (reader.MoveToElement())
                    {
                        reader.MoveToContent();
                        // Type.GetType returns null for an unresolvable name, and CheckPublicKey
                        // lets null through. The problem is then submitted as a message, and null
                        // is still stored under the name. A repeated name makes Dictionary.Add
                        // throw.
                        Type t = Type.GetType(reader.ReadString());
                        CheckPublicKey(t);
                        if (t == null)
                        {
                            DataModelMessageHandler.Submit(new DMFactoryInvalidType(filename, ((IXmlLineInfo)reader).LineNumber, name));
                        }
                        typeMap.Add(name, t);
                    }
                }
                while (reader.ReadToNextSibling("Type"));
            }
        }

        /// <summary>
        /// The reader starts on the Elements tag and steps to its first child. Top-level elements
        /// are then built one after another until the end tag of Elements or DataModel, or the end
        /// of input. Each CreateElement call leaves the reader on the node following that element.
        /// </summary>
        private IConsistentElement[] CreateElements(XmlReader reader)
        {
            List<IConsistentElement> elementList = new List<torneTec.HostCoreServer.IConsistentElement>();
            reader.Read();
            while (!(reader.EOF || ((reader.Name == "Elements" && reader.NodeType == XmlNodeType.EndElement) || (reader.Name == "DataModel" && reader.NodeType == XmlNodeType.EndElement))))
            {
                elementList.Add(CreateElement(reader));
            }
            IConsistentElement[] elements = new IConsistentElement[elementList.Count];
            elementList.CopyTo(elements);
            return elements;
        }

        /// <summary>
        /// Builds one element and consumes its whole subtree. GetArguments reads the attributes and
        /// moves past the start tag, so an empty element is finished at that point. For a non-empty
        /// element, the loop runs while the reader is deeper than the element's own tag. Child tags
        /// found in the type map are built recursively, but only when the element is an
        /// INamedElementCollection. Checks and Actions sections go to their own readers, and any
        /// other node is rejected as unknown.
        /// </summary>
        private IConsistentElement CreateElement(XmlReader reader)
        {
            int curDepth = reader.Depth;
            string name = reader.Name;
            bool isEmpty = reader.IsEmptyElement;
            string[] arguments = GetArguments(reader);

            IConsistentElement element = CreateElement(name, arguments);
            if (element == null)
            {
                throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                    new DMFactoryCannotCreateElement(filename, ((IXmlLineInfo)reader).LineNumber, name)), filename, ((IXmlLineInfo)reader).LineNumber);
            }
            if (!isEmpty)
            {
                INamedElementCollection<IConsistentElement> collection = element as INamedElementCollection<IConsistentElement>;
                do
                {
                    // The element's own end tag also takes this branch, since its name is a type
                    // map key, and passes through without action. A typed child tag inside a
                    // non-collection element fails this test and ends as an unknown element.
                    if (typeMap.ContainsKey(reader.Name) && (collection != null || reader.NodeType == XmlNodeType.EndElement))
                    {
                        if (collection != null)
                        {
                            if (reader.NodeType != XmlNodeType.EndElement && reader.Depth > curDepth)
                            {
                                collection.Add(CreateElement(reader));
                            }
                        }
                    }
                    else if (reader.Name == "Checks")
                    {
                        CreateChecks(reader, element);
                    }
                    else if (reader.Name == "Actions")
                    {
                        CreateActions(reader, element);
                    }
                    else
                    {
                        throw new DataModelFactoryException(DataModelMessageHandler.Submit(new DMFactoryUnknownElement(filename, ((IXmlLineInfo)reader).LineNumber, reader.Name)), filename, ((IXmlLineInfo)reader).LineNumber);
                    }
                    // Reaching an end tag at the element's own depth finishes the element. A
                    // matching name is read past, which moves the reader to the next node at that
                    // depth and ends the loop. A different name is reported as a missing end tag.
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == curDepth)
                    {
                        if (reader.Name == name)
                        {
                            if (!reader.Read())
                                break;
                        }
                        else
                        {
                            throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                                new DMFactoryEndtagExpected(filename, ((IXmlLineInfo)reader).LineNumber, name)), filename, ((IXmlLineInfo)reader).LineNumber);
                        }
                    }
                }
                while (reader.Depth > curDepth);
            }

            return element;
        }

        /// <summary>
        /// The reader starts on the Actions tag. Each Action child's targetmethod attribute,
        /// written in the Type:Method form, becomes a handler added to the element's ActionEvent.
        /// An Actions section without Action children, including an empty tag, is an error. After
        /// the last sibling, the reader sits on the Actions end tag, which is read past so
        /// CreateElement resumes at the next node.
        /// </summary>
        private void CreateActions(XmlReader reader, IConsistentElement element)
        {
            if (reader.ReadToDescendant("Action"))
            {
                do
                {
                    element.ActionEvent += CreateActionFromMethod(reader.GetAttribute("targetmethod"));
                }
                while (reader.ReadToNextSibling("Action"));
            }
            else
            {
                throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                     new DMFactoryActionElementExpected(filename, ((IXmlLineInfo)reader).LineNumber, element.Name)), filename, ((IXmlLineInfo)reader).LineNumber);
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Actions")
            {
                reader.Read();
            }
        }

        /// <summary>
        /// Collects the text of each Reference child of the current Check. It returns the
        /// constructor arguments for a check: the owning element, followed by a string array of the
        /// references, which is empty when there are none. The caller's ReadToNextSibling then
        /// moves on to the next Check.
        /// </summary>
        private Object[] GetReferences(XmlReader reader, IConsistentElement element)
        {
            List<object> references = new List<object>();
            if (reader.ReadToDescendant("Reference"))
            {
                do
                {
                    references.Add(reader.ReadString());
                }
                while (reader.ReadToNextSibling("Reference"));
            }
            Object[] parameters = { element, new string[references.Count] };
            references.CopyTo((string[])parameters[1]);

            return parameters;
        }

        /// <summary>
        /// The reader starts on the Checks tag. Each Check names an assembly-qualified type in its
        /// type attribute. That type is key-checked, instantiated with the element and its
        /// references through Activator.CreateInstance, and added to the element. As in
        /// CreateActions, a section without children is rejected and the closing Checks tag is read
        /// past.
        /// </summary>
        private void CreateChecks(XmlReader reader, IConsistentElement element)
        {
            if (reader.ReadToDescendant("Check"))
            {
                do
                {
                    Type t = Type.GetType(reader.GetAttribute("type"));
                    CheckPublicKey(t);
                    ICheck check = (ICheck)Activator.CreateInstance(t, GetReferences(reader, element));
                    element.AddCheck(check);
                }
                while (reader.ReadToNextSibling("Check"));
            }
            else
            {
                throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                    new DMFactoryCheckElementExpected(filename, ((IXmlLineInfo)reader).LineNumber, element.Name)), filename, ((IXmlLineInfo)reader).LineNumber);
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Checks")
            {
                reader.Read();
            }
        }

        /// <summary>
        /// Slot 0 always holds the name attribute, and the other slots take attributes by position
        /// from index 1. The name attribute is therefore expected first, and the tag needs at least
        /// one attribute. For &lt;X name="S1" channel="c1"&gt;, the result is ["S1", "c1"]. The
        /// reader then moves past the start tag, and a Data child directly after it is consumed and
        /// discarded.
        /// </summary>
        private static string[] GetArguments(XmlReader reader)
        {
            string[] arguments = new string[reader.AttributeCount];
            arguments[0] = reader.GetAttribute("name");
            for (int i = 1; i < reader.AttributeCount; i++)
            {
                arguments[i] = reader.GetAttribute(i);
            }
            reader.Read();

            if (reader.Name == "Data")
            {
                // data element detected - skip it
                reader.ReadInnerXml();
            }

            return arguments;
        }

        /// <summary>
        /// Uses the marked constructor. With one parameter per argument, it is invoked directly;
        /// with exactly one parameter more, CreateWithData supplies the extra value. Any other
        /// count returns null, which CreateElement reports as an element that cannot be created.
        /// </summary>
        private IConsistentElement CreateElement(string name, string[] arguments)
        {
            Type type = typeMap[name];
            ConstructorInfo ci = FindConstructor(type);
            ParameterInfo[] pis;
            if (ci != null)
            {
                pis = ci.GetParameters();
                if (pis.Length == arguments.Length)
                {
                    // a constructor with exactly the arguments found
                    object[] parameters = GetParameters(pis, arguments);
                    return (IConsistentElement)ci.Invoke(parameters);
                }
                else if (pis.Length == arguments.Length + 1)
                {
                    // a constructor with one more argument found
                    return CreateWithData(arguments, ci, pis);
                }
            }
            else
            {
                // no constructor with DataModelFactoryConstructorAttribute
                throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                    new DMFactoryNoConstructorFound(filename, -1, name)), filename, -1);
            }
            return null;
        }

        private IConsistentElement CreateWithData(string[] arguments, ConstructorInfo constructorInfo, ParameterInfo[] parameterInfos)
        {
            // Inserts an empty string after the name and shifts the remaining arguments right. For
            // example, ["S1", "c1"] becomes ["S1", "", "c1"] for a three-parameter constructor.
            string[] alteredArguments = new string[arguments.Length + 1];
            alteredArguments[0] = arguments[0]; // Name
            alteredArguments[1] = string.Empty; // Default configurable type

            for (int i = 1; i < arguments.Length; i++)
            {
                alteredArguments[i + 1] = arguments[i]; // rest... i.e. channel name etc.
            }

            object[] parameters = GetParameters(parameterInfos, alteredArguments);
            return (IConsistentElement)constructorInfo.Invoke(parameters);
        }

        /// <summary>
        /// Returns the first public constructor carrying DataModelFactoryConstructorAttribute, or
        /// null if none does.
        /// </summary>
        private ConstructorInfo FindConstructor(Type elementType)
        {
            ConstructorInfo ci = null;
            foreach (ConstructorInfo constructor in elementType.GetConstructors())
            {
                if (constructor.IsDefined(typeof(DataModelFactoryConstructorAttribute), false))
                {
                    ci = constructor;
                    break;
                }
            }
            return ci;
        }

        /// <summary>
        /// Converts by position, so parameter i receives argument i. Callers pass exactly one
        /// argument per parameter.
        /// </summary>
        private object[] GetParameters(ParameterInfo[] parameterInfos, string[] arguments)
        {
            object[] parameters = new object[parameterInfos.Length];
            int i = 0;
            foreach (ParameterInfo pi in parameterInfos)
            {
                parameters[i] = GetParameter(pi, arguments[i]);
                i++;
            }
            return parameters;
        }

        /// <summary>
        /// Picks a conversion from the parameter type. Delegates are built from a Type:Method
        /// string, arrays from a comma-separated list, enums through Enum.Parse, and other
        /// IConvertible types through the string's own conversion under the thread culture. For a
        /// type without IConvertible, a type prefix in the string chooses the type to produce.
        /// Without a prefix, CreateObject builds the parameter type itself from the values.
        /// </summary>
        private object GetParameter(ParameterInfo parameterInfo, string argument)
        {
            if (IsDelegate(parameterInfo.ParameterType))
            {
                return CreateDelegate(parameterInfo.ParameterType, argument);
            }
            else if (parameterInfo.ParameterType.IsArray)
            {
                string[] arguments;
                GetTypeInfo(argument, out arguments);
                return CreateArray(parameterInfo.ParameterType, arguments);
            }
            else if (parameterInfo.ParameterType.GetInterface("IConvertible") == null)
            {
                string[] arguments;
                Type type = GetTypeInfo(argument, out arguments);
                if (type != null)
                {
                    if (type.IsEnum)
                    {
                        return Enum.Parse(type, arguments[0]);
                    }
                    else if (type.GetInterface("IConvertible") != null)
                    {
                        // Example: an object parameter with argument "System.Int32:5" resolves
                        // Int32, passes the key check, and yields the boxed integer 5.
                        return ((IConvertible)arguments[0]).ToType(type, null);
                    }
                    else if (type.IsArray)
                    {
                        return CreateArray(type, arguments);
                    }
                    return CreateObject(type, arguments, false);
                }
                return CreateObject(parameterInfo.ParameterType, arguments, false);
            }
            else if (parameterInfo.ParameterType.IsEnum)
            {
                return Enum.Parse(parameterInfo.ParameterType, argument);
            }
            else
            {
                return ((IConvertible)argument).ToType(parameterInfo.ParameterType, null);
            }
        }

        /// <summary>
        /// The first constructor of a one-dimensional array type takes the length. This creates an
        /// array sized to the value count and converts each value to the element type: int[] with
        /// ["1", "2", "3"] gives {1, 2, 3}.
        /// </summary>
        private static object CreateArray(Type type, string[] arguments)
        {
            Type arrayElementType = type.GetElementType();
            IList array = (IList)type.GetConstructors()[0].Invoke(new object[] { arguments.Length });
            for (int i = 0; i < array.Count; i++)
            {
                array[i] = ((IConvertible)arguments[i]).ToType(arrayElementType, null);
            }
            return array;
        }

        /// <summary>
        /// Looks the method up by name on the prefixed type and binds it without a target object. A
        /// string without a type prefix yields null.
        /// </summary>
        private object CreateDelegate(Type type, string argument)
        {
            string[] arguments;
            Type targetType = GetTypeInfo(argument, out arguments);
            if (targetType != null)
            {
                MethodInfo method = targetType.GetMethod(arguments[0]);
                return Delegate.CreateDelegate(type, method);
            }
            return null;
        }

        private static bool IsDelegate(Type type)
        {
            return type.IsSubclassOf(typeof(Delegate));
        }

        /// <summary>
        /// With useFirst false, the constructor marked with DataModelFactoryConstructorAttribute is
        /// used. If it has more parameters than there are values, the search restarts with useFirst
        /// true. That pass takes the first unmarked public constructor whose parameter count equals
        /// the value count. Values go to parameters by position, except that an array parameter
        /// receives all the values. Parameters of other non-convertible types get null, and null is
        /// returned when no constructor fits.
        /// </summary>
        private static object CreateObject(Type type, string[] arguments, bool useFirst)
        {
            foreach (ConstructorInfo ci in type.GetConstructors())
            {
                ParameterInfo[] pi = ci.GetParameters();

                if (useFirst && arguments.Length == pi.Length && !ci.IsDefined(typeof(DataModelFactoryConstructorAttribute), false)
                    || !useFirst && ci.IsDefined(typeof(DataModelFactoryConstructorAttribute), false))
                {
                    object[] parameters = new object[pi.Length];
                    int index = 0;
                    foreach (ParameterInfo p in pi)
                    {
                        if (index == arguments.Length)
                        {
                            return CreateObject(type, arguments, true);
                        }
                        else if (p.ParameterType.IsEnum)
                        {
                            parameters[index] = Enum.Parse(p.ParameterType, arguments[index]);
                        }
                        else if (p.ParameterType.IsArray)
                        {
                            parameters[index] = CreateArray(p.ParameterType, arguments);
                        }
                        else if (p.ParameterType.GetInterface("IConvertible") != null)
                        {
                            try
                            {
                                parameters[index] = ((IConvertible)arguments[index]).ToType(p.ParameterType, null);
                            }
                            catch (FormatException ex)
                            {
                                // If the culture-based parse fails, a Double parameter still
                                // accepts the exact strings Infinity and -Infinity. Every other
                                // failure is rethrown.
                                if (p.ParameterType.Name == "Double")
                                {
                                    if (arguments[index] == "Infinity")
                                    {
                                        parameters[index] = Double.PositiveInfinity;
                                    }
                                    else if (arguments[index] == "-Infinity")
                                    {
                                        parameters[index] = Double.NegativeInfinity;
                                    }
                                    else
                                    {
                                        throw ex;
                                    }
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            parameters[index] = null;
                        }
                        index++;
                    }
                    return ci.Invoke(parameters);
                }
            }
            return null;
        }

        /// <summary>
        /// Fills arguments with the value captures, or with null when the string does not match. A
        /// key-checked type is returned only when a type prefix is present. A prefix that
        /// Type.GetType cannot resolve gives null, the same as no prefix.
        /// </summary>
        private Type GetTypeInfo(string value, out string[] arguments)
        {
            Match match = typeInfoArgExpression.Match(value);
            if (match.Success)
            {
                Group valueGroup = match.Groups["value"];
                arguments = new string[valueGroup.Captures.Count];
                int i = 0;
                foreach (Capture capture in valueGroup.Captures)
                {
                    arguments[i++] = capture.Value;
                }
                Group typeGroup = match.Groups["type"];
                if (typeGroup.Success)
                {
                    Type type = Type.GetType(typeGroup.Captures[0].Value);
                    CheckPublicKey(type);
                    return type;
                }
            }
            else
            {
                arguments = null;
            }
            return null;
        }

        /// <summary>
        /// The method named after the type prefix must be bindable as
        /// EventHandler&lt;ActionEventArgs&gt; without a target object. A string without a type
        /// prefix gives null.
        /// </summary>
        private EventHandler<ActionEventArgs> CreateActionFromMethod(string value)
        {
            string[] arguments;
            Type type = GetTypeInfo(value, out arguments);
            if (type != null)
            {
                MethodInfo method = type.GetMethod(arguments[0]);
                return Delegate.CreateDelegate(typeof(EventHandler<ActionEventArgs>), method) as EventHandler<ActionEventArgs>;
            }
            return null;
        }


        /// <summary>
        /// A null type passes, leaving unresolved names to the callers. Otherwise the type's
        /// assembly must carry one of the two accepted tokens, or loading stops with a
        /// cannot-load-type exception naming the type.
        /// </summary>
        private void CheckPublicKey(Type type)
        {
            byte[] toCheck = type?.Assembly.GetName().GetPublicKeyToken();
            if (type != null && !(CompareKeys(toCheck, dsKey) || CompareKeys(toCheck, msKey)))
            {
                throw new DataModelFactoryException(DataModelMessageHandler.Submit(
                    new DMFactoryCannotLoadType(filename, -1, type.AssemblyQualifiedName)), filename, -1);
            }
        }

        /// <summary>
        /// Compares byte by byte. Arrays of different lengths never match.
        /// </summary>
        private static bool CompareKeys(byte[] key, byte[] compare)
        {
            if (key.Length == compare.Length)
            {
                for (int i = 0; i < compare.Length; i++)
                {
                    if (key[i] != compare[i])
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
