using System;
using System.Collections.Generic;
using System.Linq;
using torneTec.HostCoreServer.DataModelActions;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// <para>The base of every element of the consistent data model: name, enabled flag, parent, tags, actions and checks.</para>
    /// </summary>
    [Serializable]
    public abstract class ConsistentElement : IConsistentElement, ICloneable, IConsistentElementAccess
    {
        #region Fields

        /// <summary>
        /// Each action target maps to one combined delegate. A target is present only while at
        /// least one handler is filed under it, and IsActionAttached relies on that.
        /// </summary>
        private readonly Dictionary<ActionTarget, EventHandler<ActionEventArgs>> actions = new Dictionary<ActionTarget, EventHandler<ActionEventArgs>>();
        private readonly List<ICheck> checks = new List<ICheck>();
        private readonly Dictionary<string, object> tags = new Dictionary<string, object>();
        private bool enabled;
        private string name;
        private IConsistentElement parent;

        #endregion

        #region Constructors

        /// <summary>
        /// <para>Creates an enabled element.</para>
        /// </summary>
        /// <param name="name">Name of the element.</param>
        protected ConsistentElement(string name)
            : this(name, true)
        {
        }

        /// <summary>
        /// <para>Creates an element.</para>
        /// </summary>
        /// <param name="name">Name of the element.</param>
        /// <param name="enabled">Specifies whether the element is enabled.</param>
        protected ConsistentElement(string name, bool enabled)
        {
            this.name = name;
            this.enabled = enabled;
        }

        /// <summary>
        /// <para>Creates a copy of the name and the enabled flag of <paramref name="source"/>.</para>
        /// </summary>
        /// <param name="source">The element to copy from.</param>
        protected ConsistentElement(ConsistentElement source)
            : this(source?.name, source?.enabled ?? true)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// <para>Files a handler under every <see cref="ActionTarget"/>, or takes it out again.</para>
        /// </summary>
        public event EventHandler<ActionEventArgs> ActionEvent
        {
            add
            {
                // Distinct stops enum members that share a value from filing the same handler
                // twice under one key.
                foreach (ActionTarget target in Enum.GetValues<ActionTarget>().Distinct())
                {
                    // When nothing is filed yet, TryGetValue leaves null, and null plus value is
                    // just value.
                    actions.TryGetValue(target, out EventHandler<ActionEventArgs> handler);
                    actions[target] = handler + value;
                }
            }
            remove
            {
                // The keys are copied first because entries are removed or replaced inside the
                // loop.
                foreach (ActionTarget target in actions.Keys.ToList())
                {
                    EventHandler<ActionEventArgs> handler = actions[target] - value;
                    // Taking away the last handler yields null. The key is then dropped so
                    // IsActionAttached turns false again.
                    if (handler == null)
                        actions.Remove(target);
                    else
                        actions[target] = handler;
                }
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual IConsistentElement Parent
        {
            get { return parent; }
            set { parent = value; }
        }

        /// <summary>
        /// <para>Gets the topmost element above this one, or this element if it has no parent.</para>
        /// </summary>
        public IConsistentElement Root
        {
            // Recurses once per level, so parents must not form a cycle.
            get { return parent == null ? this : parent.Root; }
        }

        public IDictionary<string, object> Tags
        {
            get { return tags; }
        }

        IDictionary<ActionTarget, EventHandler<ActionEventArgs>> IConsistentElementAccess.Actions
        {
            get { return actions; }
        }

        ICollection<ICheck> IConsistentElementAccess.Checks
        {
            get { return checks; }
        }

        #endregion

        #region Methods

        public void AddCheck(ICheck check)
        {
            checks.Add(check);
        }

        public abstract object Clone();

        public abstract IWorkingElement CreateWorking();

        public abstract IElementDiff<IConsistentElement> GetElementDiffTo(IConsistentElement element);

        /// <summary>
        /// <para>Gets the backslash path from below <paramref name="ancestor"/> down to this element;
        /// with <c>null</c>, from the root, starting with the root's name.</para>
        /// </summary>
        public string GetPath(IConsistentElement ancestor)
        {
            // With root A, child B and this element C, GetPath(null) gives "A\B\C" and GetPath(A)
            // gives "B\C". An ancestor that is not above this element is never met, so the full
            // path from the root comes back.
            string path = Name;
            for (IConsistentElement element = Parent; element != null && element != ancestor; element = element.Parent)
            {
                path = element.Name + "\\" + path;
            }
            return path;
        }

        /// <summary>
        /// <para>Gets the path from <paramref name="from"/> to this element, with a <c>..</c> for each step up.</para>
        /// </summary>
        public string GetRelativePath(IConsistentElement from)
        {
            // Walks up from the start until it reaches this element or one of its ancestors. For
            // this at A\B\C and from at A\D\E, two steps up reach A, giving "..\..\B\C". From this
            // element itself the result is "."; from a descendant only ".." steps remain. Without
            // a shared root the walk ends at null and the full path from the root is appended.
            List<string> steps = new List<string>();
            IConsistentElement common = from;
            while (common != null && common != this && !IsBelow(common))
            {
                steps.Add("..");
                common = common.Parent;
            }
            if (common != this)
                steps.Add(GetPath(common));
            return steps.Count == 0 ? "." : string.Join("\\", steps);
        }

        /// <summary>
        /// <para>Says whether a handler is filed under <paramref name="target"/>.</para>
        /// </summary>
        protected internal bool IsActionAttached(ActionTarget target)
        {
            return actions.ContainsKey(target);
        }

        /// <summary>
        /// <para>Calls the handlers filed under the target of <paramref name="args"/>.</para>
        /// </summary>
        protected internal void FireAction(object sender, ActionEventArgs args)
        {
            // Only the handlers of the one target are called; with none filed nothing happens.
            if (actions.TryGetValue(args.Target, out EventHandler<ActionEventArgs> handler))
                handler(sender, args);
        }

        private bool IsBelow(IConsistentElement ancestor)
        {
            for (IConsistentElement element = Parent; element != null; element = element.Parent)
            {
                if (element == ancestor)
                    return true;
            }
            return false;
        }

        #endregion
    }
}
