using System;
using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// Marks the constructor the data model factory writes and reads an element with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class DataModelFactoryConstructorAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the comma-separated names of the properties that give the constructor's arguments;
        /// <c>null</c> takes the parameter names.
        /// </summary>
        public string PropertyNames { get; set; }
    }

    /// <summary>
    /// Thrown when a data model file cannot be read.
    /// </summary>
    [Serializable]
    public class DataModelFactoryException : Exception
    {
        /// <summary>
        /// The text comes from a message that each of the reader's throw sites first hands to
        /// DataModelMessageHandler.Submit.
        /// </summary>
        public DataModelFactoryException(Message message, string fileName, int lineNumber)
            : base(message.Text)
        {
        }
    }

    /// <summary>
    /// Saves data models to XML files and loads them.
    /// </summary>
    public interface IDataModelFactory
    {
        IConsistentElement[] LoadDataModel(string path);

        void SaveDataModel(string path, IConsistentElement[] elements, bool compress);
    }

    /// <summary>
    /// Saves data models to XML files and loads them, for COM.
    /// </summary>
    public interface IComDataModelFactory
    {
        object LoadDataModel(string path);

        void SaveDataModel(string path, object elements, bool compress);
    }
}
