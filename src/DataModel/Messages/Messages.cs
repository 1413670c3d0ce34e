/*
 * Builds the data model's message texts and hands them on to the message handler. DMFactoryMessage
 * puts "file(line): " in front of every factory message, using the invariant culture. Each
 * DMFactory subclass supplies one fixed template and fills its arguments. TypeMismatch and
 * UnspecifiedCheckFailure describe a working value as "name = value unit". Submit returns the
 * message it was given, so a caller can submit a message and keep it in one expression.
 */
using System.Globalization;
using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer.DataModel.Messages
{
    /// <summary>
    /// Hands the data model's messages on to the message handler.
    /// </summary>
    public static class DataModelMessageHandler
    {
        /// <summary>
        /// Returning the argument lets WorkingElement.Check submit a new UnspecifiedCheckFailure
        /// and file that same instance in its CheckResultContainer in one call.
        /// </summary>
        public static Message Submit(Message message)
        {
            MessageHandler.Submit(message);
            return message;
        }
    }

    /// <summary>
    /// A message of the data model factory about a place in a file.
    /// </summary>
    public abstract class DMFactoryMessage : Message
    {
        /// <summary>
        /// The prefix and the text are formatted separately, so only the text is read as a
        /// template. For example, "a.xml", 12, "Unknown element '{0}'." and "X" give "a.xml(12):
        /// Unknown element 'X'."
        /// </summary>
        protected DMFactoryMessage(string fileName, int lineNumber, string text, params object[] args)
            : base(string.Format(CultureInfo.InvariantCulture, "{0}({1}): ", fileName, lineNumber)
                + string.Format(CultureInfo.InvariantCulture, text, args))
        {
        }
    }

    public class DMFactoryNoTypeMapTagFound : DMFactoryMessage
    {
        /// <summary>
        /// Its text has no placeholder, so no arguments are passed and the text is used as it
        /// stands.
        /// </summary>
        public DMFactoryNoTypeMapTagFound(string fileName, int lineNumber)
            : base(fileName, lineNumber, "No TypeMap tag found.")
        {
        }
    }

    public class DMFactoryEndtagExpected : DMFactoryMessage
    {
        public DMFactoryEndtagExpected(string fileName, int lineNumber, string tag)
            : base(fileName, lineNumber, "End tag of '{0}' expected.", tag)
        {
        }
    }

    public class DMFactoryNoDataModelTagFound : DMFactoryMessage
    {
        public DMFactoryNoDataModelTagFound(string fileName, int lineNumber)
            : base(fileName, lineNumber, "The root element is not DataModel.")
        {
        }
    }

    public class DMFactoryInternalError : DMFactoryMessage
    {
        /// <summary>
        /// The error text fills the single {0} placeholder, after the file and line prefix.
        /// </summary>
        public DMFactoryInternalError(string fileName, int lineNumber, string error)
            : base(fileName, lineNumber, "Internal error: {0}", error)
        {
        }
    }

    public class DMFactoryInvalidType : DMFactoryMessage
    {
        public DMFactoryInvalidType(string fileName, int lineNumber, string typeName)
            : base(fileName, lineNumber, "The type of '{0}' is not valid.", typeName)
        {
        }
    }

    public class DMFactoryCannotCreateElement : DMFactoryMessage
    {
        public DMFactoryCannotCreateElement(string fileName, int lineNumber, string elementName)
            : base(fileName, lineNumber, "Cannot create the element '{0}'.", elementName)
        {
        }
    }

    public class DMFactoryUnknownElement : DMFactoryMessage
    {
        public DMFactoryUnknownElement(string fileName, int lineNumber, string elementName)
            : base(fileName, lineNumber, "Unknown element '{0}'.", elementName)
        {
        }
    }

    public class DMFactoryActionElementExpected : DMFactoryMessage
    {
        public DMFactoryActionElementExpected(string fileName, int lineNumber, string elementName)
            : base(fileName, lineNumber, "Action element expected in the actions of '{0}'.", elementName)
        {
        }
    }

    public class DMFactoryCheckElementExpected : DMFactoryMessage
    {
        public DMFactoryCheckElementExpected(string fileName, int lineNumber, string elementName)
            : base(fileName, lineNumber, "Check element expected in the checks of '{0}'.", elementName)
        {
        }
    }

    public class DMFactoryNoConstructorFound : DMFactoryMessage
    {
        /// <summary>
        /// The type name fills {0}, so the message names the type that lacks a marked constructor.
        /// </summary>
        public DMFactoryNoConstructorFound(string fileName, int lineNumber, string typeName)
            : base(fileName, lineNumber, "No data model factory constructor found for '{0}'.", typeName)
        {
        }
    }

    public class DMFactoryCannotLoadType : DMFactoryMessage
    {
        public DMFactoryCannotLoadType(string fileName, int lineNumber, string typeName)
            : base(fileName, lineNumber, "Cannot load the type '{0}'.", typeName)
        {
        }
    }

    /// <summary>
    /// The type of a working value differs from the type of its consistent value.
    /// </summary>
    public class TypeMismatch : Message
    {
        /// <summary>
        /// For example, "Machine\Speed", "1200", "rpm", "String" and "Double" give "Machine\Speed =
        /// 1200 rpm: the type String differs from Double."
        /// </summary>
        public TypeMismatch(string name, string value, string unit, string type, string expectedType)
            : base(string.Format(CultureInfo.InvariantCulture, "{0} = {1} {2}: the type {3} differs from {4}.", name, value, unit, type, expectedType))
        {
        }
    }

    /// <summary>
    /// A check failed without a message of its own.
    /// </summary>
    public class UnspecifiedCheckFailure : Message
    {
        /// <summary>
        /// WorkingElement.Check passes the root path, the invariant-culture value and the unit. For
        /// a node, value and unit are empty, giving "Machine\Axes =  : the check failed."
        /// </summary>
        public UnspecifiedCheckFailure(string name, string value, string unit)
            : base(string.Format(CultureInfo.InvariantCulture, "{0} = {1} {2}: the check failed.", name, value, unit))
        {
        }
    }
}
