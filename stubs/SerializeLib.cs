// Stand-in for the serialize library (torneTec.Hcs.SerializeLib.V1): an in-memory tree of nodes,
// each with a class id, a version, string attributes, object elements and child nodes.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using torneTec.Hcs.SerializeLib.V1;
using torneTec.HostCoreServer;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// A node of the serialize tree.
    /// </summary>
    public interface ICoreSerializeNode
    {
        string ClassID { get; set; }

        int Version { get; set; }

        CoreSerializeAttributes Attributes { get; }

        CoreSerializeElements Elements { get; }

        CoreSerializeNodes Nodes { get; }
    }

    /// <summary>
    /// An object that writes itself into and reads itself from a serialize node.
    /// </summary>
    public interface ICoreSerialize
    {
        void Read(ICoreSerializeNode node);

        void Write(ICoreSerializeNode node);
    }

    /// <summary>
    /// The in-memory serialize node.
    /// </summary>
    public class CoreSerializeNodeClass : ICoreSerializeNode
    {
        public CoreSerializeNodeClass(string classId)
        {
            ClassID = classId;
        }

        public string ClassID { get; set; }

        public int Version { get; set; }

        public CoreSerializeAttributes Attributes { get; } = new CoreSerializeAttributes();

        public CoreSerializeElements Elements { get; } = new CoreSerializeElements();

        public CoreSerializeNodes Nodes { get; } = new CoreSerializeNodes();
    }
}

namespace torneTec.Hcs.SerializeLib.V1
{
    /// <summary>
    /// A named string attribute of a node.
    /// </summary>
    public class CoreSerializeAttribute
    {
        public string Value { get; set; }
    }

    /// <summary>
    /// A named object element of a node.
    /// </summary>
    public class CoreSerializeElement
    {
        public CoreSerializeElement(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    /// <summary>
    /// The attributes of a node by name.
    /// </summary>
    public class CoreSerializeAttributes
    {
        private readonly Dictionary<string, CoreSerializeAttribute> attributes = new Dictionary<string, CoreSerializeAttribute>();

        [IndexerName("Attribute")]
        public CoreSerializeAttribute this[string name]
        {
            get { return Item(name); }
        }

        public CoreSerializeAttribute Create(string name)
        {
            return attributes[name] = new CoreSerializeAttribute();
        }

        public CoreSerializeAttribute Item(string name)
        {
            return attributes[name];
        }

        public int IsAvailable(string name)
        {
            return attributes.ContainsKey(name) ? 1 : 0;
        }
    }

    /// <summary>
    /// The elements of a node in the order they were created.
    /// </summary>
    public class CoreSerializeElements : IEnumerable<CoreSerializeElement>
    {
        private readonly List<CoreSerializeElement> elements = new List<CoreSerializeElement>();

        public CoreSerializeElement Create(string name)
        {
            elements.RemoveAll(element => element.Name == name);
            var created = new CoreSerializeElement(name);
            elements.Add(created);
            return created;
        }

        public CoreSerializeElement Item(string name)
        {
            var found = elements.Find(element => element.Name == name);
            if (found == null)
                throw new KeyNotFoundException(name);
            return found;
        }

        public IEnumerator<CoreSerializeElement> GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The child nodes of a node in the order they were added.
    /// </summary>
    public class CoreSerializeNodes : IEnumerable<ICoreSerializeNode>
    {
        private readonly List<ICoreSerializeNode> nodes = new List<ICoreSerializeNode>();

        public void Add(ICoreSerializeNode node)
        {
            nodes.Add(node);
        }

        public ICoreSerializeNode Create(string classId)
        {
            var node = new CoreSerializeNodeClass(classId);
            nodes.Add(node);
            return node;
        }

        public IEnumerator<ICoreSerializeNode> GetEnumerator()
        {
            return nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
