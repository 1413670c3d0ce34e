using System;
using System.Globalization;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// <para>Represents a node that carries a structure version and a migrate id to identify the version of its content and structure.</para>
    /// </summary>
    [Serializable]
    public class ConsistentVersionNode : ConsistentNode, IConsistentVersionNode
    {
        #region Fields

        /// <summary>
        /// Stays null unless assigned. Write treats null and empty alike and emits no MigrateId
        /// attribute for either.
        /// </summary>
        private string migrateId;
        /// <summary>
        /// Stays 0 unless a constructor, the setter or Read assigns it. Write still emits this 0 as
        /// StructureVersion.
        /// </summary>
        private int version;

        #endregion

        #region Constructors

        /// <summary>
        /// <para>Creates a new instance of <see cref="ConsistentVersionNode"/> as a copy of a <see cref="ConsistentNode"/>.</para>
        /// </summary>
        /// <param name="node">The <see cref="ConsistentNode"/> to copy from.</param>
        public ConsistentVersionNode(ConsistentNode node) : base(node)
        {
        }

        /// <summary>
        /// <para>Creates a new instance of the <see cref="ConsistentVersionNode"/> class.</para>
        /// </summary>
        /// <param name="name">name of this <see cref="ConsistentVersionNode"/>.</param>
        public ConsistentVersionNode(string name) : base(name)
        {
        }

        /// <summary>
        /// <para>Creates a new instance of the <see cref="ConsistentVersionNode"/> class with a structure version and a migrate id.</para>
        /// </summary>
        /// <param name="name">name of this <see cref="ConsistentVersionNode"/>.</param>
        /// <param name="version">The structure version of the node.</param>
        /// <param name="migrateId">The migrate id of the node.</param>
        [DataModelFactoryConstructor]
        public ConsistentVersionNode(string name, int version, string migrateId) : base(name)
        {
            this.version = version;
            this.migrateId = migrateId;
        }

        /// <summary>
        /// <para>Creates a new instance of <see cref="ConsistentVersionNode"/> from a <see cref="ConsistentNode"/>, version number and migrate id.</para>
        /// </summary>
        /// <param name="node">The <see cref="ConsistentNode"/> to copy from.</param>
        /// <param name="version">The structure version of the node.</param>
        /// <param name="migrateId">The migrate id of the node.</param>
        public ConsistentVersionNode(ConsistentNode node, int version, string migrateId) : base(node)
        {
            this.version = version;
            this.migrateId = migrateId;
        }

        /// <summary>
        /// <para>Creates an instance of the <see cref="ConsistentVersionNode"/> by deep copy.</para>
        /// </summary>
        /// <param name="source">The source to copy from.</param>
        public ConsistentVersionNode(ConsistentVersionNode source) : base(source)
        {
            // Strings are immutable, so sharing the migrate id reference is enough for the deep
            // copy that Clone relies on.
            this.version = source.version;
            this.migrateId = source.migrateId;
        }

        /// <summary>
        /// <para>Creates an instance of the <see cref="ConsistentVersionNode"/> for deserialization.</para>
        /// </summary>
        /// <param name="name">Name of this <see cref="ConsistentVersionNode"/>.</param>
        /// <param name="node">The node to read from.</param>
        /// <remarks>[Note:] This constructor is only public for supporting COM-Interop and should not be used by programmers.</remarks>
        [CLSCompliant(false)]
        public ConsistentVersionNode(string name, ICoreSerializeNode node) : base(name, node)
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// <para>Gets or sets the migrate id of the <see cref="ConsistentVersionNode"/>.</para>
        /// </summary>
        public string MigrateId
        {
            get { return this.migrateId; }
            set { this.migrateId = value; }
        }

        /// <summary>
        /// <para>Stores the version for the <see cref="ConsistentVersionNode"/>.</para>
        /// </summary>
        public int Version
        {
            get { return this.version; }
            set { this.version = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// <para>Creates a deep copy of the <see cref="ConsistentVersionNode"/>.</para>
        /// </summary>
        public override object Clone()
        {
            // Goes through the copy constructor so that version and migrate id are carried along
            // with the base node's copy.
            return new ConsistentVersionNode(this);
        }

        /// <summary>
        /// <para>Reads the the definition of this <see cref="ConsistentVersionNode"/> from the given <see cref="ICoreSerializeNode"/>.</para>
        /// </summary>
        /// <param name="node">The <see cref="ICoreSerializeNode"/> to read from.</param>
        /// <exception cref="ArgumentNullException"><paramref name="node"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        [CLSCompliant(false)]
        public override void Read(ICoreSerializeNode node)
        {
            if (node == null)
                throw new ArgumentNullException("node");
            // Base content is read first. The attributes below only override the fields whose
            // attribute is present and reported as 1, so a missing attribute keeps the current
            // value.
            base.Read(node);
            if (node.Attributes.IsAvailable("StructureVersion") == 1)
            {
                object tmp = node.Attributes.Item("StructureVersion").Value;
                // The value must be a string for the cast. It is parsed with the invariant culture
                // to match Write, so "12" round-trips under any thread culture. Non-numeric text
                // throws FormatException.
                if (tmp != null)
                    version = Int32.Parse((string)tmp, CultureInfo.InvariantCulture);
            }
            if (node.Attributes.IsAvailable("MigrateId") == 1)
            {
                // With no MigrateId attribute the field is left as it was. An id that was empty
                // when written therefore does not come back as empty.
                migrateId = node.Attributes.Item("MigrateId").Value;
            }
        }

        /// <summary>
        /// <para>Writes the definition of this <see cref="ConsistentVersionNode"/> into the given <see cref="ICoreSerializeNode"/>.</para>
        /// </summary>
        /// <param name="node">The <see cref="ICoreSerializeNode"/> to write to.</param>
        /// <exception cref="ArgumentNullException"><paramref name="node"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        /// <remarks>
        /// <para>[Note:] Writes an attribute <c>StructureVersion</c> containing the <see cref="Version"/>, an attribute <c>MigrateId</c> if a <see cref="MigrateId"/> is set,
        /// and then the content written by <see cref="ConsistentNode.Write"/>.</para>
        /// </remarks>
        [CLSCompliant(false)]
        public override void Write(ICoreSerializeNode node)
        {
            if (node == null)
                throw new ArgumentNullException("node");
            // Always written, even when 0, so every written node carries a StructureVersion for
            // Read to pick up.
            node.Attributes.Create("StructureVersion").Value = version.ToString(CultureInfo.InvariantCulture);
            // A null or empty id writes no attribute at all, rather than an empty one.
            if (!string.IsNullOrEmpty(migrateId))
            {
                node.Attributes.Create("MigrateId").Value = migrateId;
            }
            base.Write(node);
        }
        #endregion 
    }
}
