using System;
using System.Collections.Generic;
using torneTec.HostCoreServer.DataModelActions;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// <para>An element of the consistent data model.</para>
    /// </summary>
    public interface IConsistentElement
    {
        /// <summary>
        /// <para>Occurs when one of the element's working copies (or the element itself) raises an action.</para>
        /// </summary>
        event EventHandler<ActionEventArgs> ActionEvent;

        /// <summary>
        /// Working copies start with this flag, and WorkingElement.MetaCommit writes their flag
        /// back here.
        /// </summary>
        bool Enabled { get; set; }

        string Name { get; }

        IConsistentElement Parent { get; set; }

        IConsistentElement Root { get; }

        IDictionary<string, object> Tags { get; }

        void AddCheck(ICheck check);

        /// <summary>
        /// ReadOnlyValue returns a new working copy on every call and fires ValueCreated for it.
        /// </summary>
        IWorkingElement CreateWorking();

        /// <summary>
        /// ReadOnlyValue answers a node with an AnotherKind diff instead of throwing.
        /// </summary>
        IElementDiff<IConsistentElement> GetElementDiffTo(IConsistentElement element);

        string GetPath(IConsistentElement ancestor);

        string GetRelativePath(IConsistentElement from);
    }

    /// <summary>
    /// <para>A collection of elements that can also be reached by name or by a backslash path.</para>
    /// </summary>
    public interface INamedElementCollection<T> : ICollection<T>
    {
        T this[string name] { get; }

        ICollection<string> Names { get; }

        bool Contains(string name);

        bool Remove(string name);

        bool TryGetElement(string name, out T element);
    }

    /// <summary>
    /// <para>A node of the consistent data model.</para>
    /// </summary>
    public interface IConsistentNode : IConsistentElement, INamedElementCollection<IConsistentElement>
    {
    }

    /// <summary>
    /// <para>A node of the consistent data model whose children keep their position.</para>
    /// </summary>
    public interface IConsistentSortedNode : IConsistentNode
    {
        void Insert(int index, IConsistentElement item);
    }

    /// <summary>
    /// <para>A node of the consistent data model with a structure version and a migrate id.</para>
    /// </summary>
    public interface IConsistentVersionNode : IConsistentNode
    {
        string MigrateId { get; }

        int Version { get; }
    }

    /// <summary>
    /// <para>A value of the consistent data model.</para>
    /// </summary>
    public interface IConsistentValue : IConsistentElement
    {
        IRange Range { get; set; }

        bool ReadOnly { get; set; }

        string Unit { get; set; }

        object Value { get; }
    }

    /// <summary>
    /// <para>Gives the data model factory the actions and checks of an element.</para>
    /// </summary>
    public interface IConsistentElementAccess
    {
        /// <summary>
        /// A dictionary holds at most one handler per target. IsActionAttached asks whether a
        /// target has a handler before an action is fired.
        /// </summary>
        IDictionary<ActionTarget, EventHandler<ActionEventArgs>> Actions { get; }

        /// <summary>
        /// WorkingElement.Check runs every check in this collection. It casts its consistent
        /// element to this interface, so an element that does not implement it throws
        /// InvalidCastException there.
        /// </summary>
        ICollection<ICheck> Checks { get; }
    }
}
