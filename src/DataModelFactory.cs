/*
 * Loads and saves arrays of IConsistentElement through DataModelFactoryReader and
 * DataModelFactoryWriter. For the length of each call, the calling thread's culture is switched to
 * en-US and then restored. The COM-facing interface methods forward to the typed ones, with the
 * element array passed as a plain object.
 */
using System.IO.Compression;
using torneTec.HostCoreServer.DataModelActions;
using System.Globalization;
using System.Threading;
using torneTec.HostCoreServer.DataModel.Messages;
using torneTec.Common.MessageHandler;

namespace torneTec.HostCoreServer
{
    public sealed class DataModelFactory : IComDataModelFactory, IDataModelFactory
    {
        public IConsistentElement[] LoadDataModel(string path)
        {
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // The reader converts attribute strings with a null format provider, so the thread
                // culture decides number parsing. Under en-US, a value such as 1.5 reads as one
                // and a half.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                DataModelFactoryReader reader = new DataModelFactoryReader(path);
                return reader.CreateElementsFromXmlDocument();
            }
            finally
            {
                // Runs even when reading throws, so a failed load leaves the caller's culture as
                // it was.
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }
        public void SaveDataModel(string path, IConsistentElement[] elements, bool compress)
        {
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                DataModelFactoryWriter writer = new DataModelFactoryWriter(path, compress);
                writer.WriteElementsToXml(elements);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }
        object IComDataModelFactory.LoadDataModel(string path)
        {
            return LoadDataModel(path);
        }
        void IComDataModelFactory.SaveDataModel(string path, object elements, bool compress)
        {
            // Any value other than an IConsistentElement array makes this cast throw before a
            // writer is created.
            SaveDataModel(path, (IConsistentElement[])elements, compress);
        }
    }
}
