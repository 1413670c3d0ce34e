using System;
using System.Diagnostics;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// A named value with unit, read-only flag and optional range. Notifying changes go through
    /// Range and IConsistentValueInternal.SetValue, and the DirectAccess members change the same
    /// fields silently.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{Name,nq} = {Value} {Unit,nq}")]
    public class ConsistentValue : ConsistentElement, IConsistentValue, IConsistentValueInternal, ICoreSerialize
    {
        #region Fields

        private IRange range;
        private bool readOnly;
        private string unit;
        private object value;

        #endregion

        #region Constructors

        /// <summary>
        /// <para>Creates a new instance of the ConsistentValue class without a unit.</para>
        /// </summary>
        /// <param name="name">Name of this <see cref="ConsistentElement"/>.</param>
        /// <param name="value">The value that should be stored.</param>
        public ConsistentValue(string name, object value)
            : this(name, null, value)
        {
        }

        /// <summary>
        /// <para>Creates a new instance of the ConsistentValue class with a unit.</para>
        /// </summary>
        /// <param name="name">Name of this <see cref="ConsistentElement"/>.</param>
        /// <param name="value">The value that should be stored.</param>
        /// <param name="unit">The unit of this element.</param>
        public ConsistentValue(string name, string unit, object value)
            : this(name, unit, true, false, value, null)
        {
        }

        /// <summary>
        /// <para>Creates a new instance of the ConsistentValue class for DataModelFactory.</para>
        /// </summary>
        /// <param name="name">Name of this <see cref="ConsistentElement"/>.</param>
        /// <param name="unit">The unit of this element.</param>
        /// <param name="value">The value that should be stored.</param>
        /// <param name="enabled">Specifies whether this element is enabled.</param>
        /// <param name="readOnly">Specifies whether this element is read-only.</param>
        /// <param name="range">The range that encapsulates the minimum and maximum values for data sets.</param>
        [DataModelFactoryConstructor]
        public ConsistentValue(string name, string unit, bool enabled, bool readOnly, object value, IRange range)
            : base(name, enabled)
        {
            // Units passed to constructors are normalized to an empty string, never null.
            this.unit = unit ?? "";
            this.readOnly = readOnly;
            this.value = value;
            this.range = range;
        }

        /// <summary>
        /// <para>Creates a deep copy of an instance of the ConsistentValue class.</para>
        /// </summary>
        /// <param name="source">The source to copy from.</param>
        /// <exception cref="ArgumentNullException"><paramref name="source"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        public ConsistentValue(ConsistentValue source)
            : base(source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            // The null-conditional keeps a null unit null instead of throwing.
            unit = (string)source.unit?.Clone();
            readOnly = source.readOnly;

            // A value that isn't ICloneable is shared by reference with the source. The copy is
            // only as deep as the value's own Clone.
            ICloneable cloneable = source.value as ICloneable;
            if (cloneable != null)
                value = cloneable.Clone();
            else
                value = source.value;

            // A range that isn't ICloneable is not carried over, so the copy's range stays null
            // instead of sharing the source's range.
            cloneable = source.range as ICloneable;
            if (cloneable != null)
                range = (IRange)cloneable.Clone();
        }

        /// <summary>
        /// <para>Creates a new instance of the ConsistentValue class with a range.</para>
        /// </summary>
        /// <param name="name">Name of this <see cref="ConsistentElement"/>.</param>
        /// <param name="unit">The unit of this element.</param>
        /// <param name="value">The value that should be stored.</param>
        /// <param name="range">The range that encapsulates the minimum and maximum values for data sets.</param>
        public ConsistentValue(string name, string unit, object value, IRange range)
            : this(name, unit, true, false, value, range)
        {
        }

        #endregion

        #region Properties

        #region IConsistentValue Members

        /// <summary>
        /// <para>Sets and gets the range object.</para>
        /// </summary>
        /// <value>The range that encapsulates the minimum and maximum values for data sets.</value>
        public IRange Range
        {
            get { return range; }
            set
            {
                // The old range is captured before overwriting, so the event carries both old and
                // new.
                IRange oldValue = range;
                range = value;

                // Fired on every set, even when the range is unchanged, and without checking
                // IsActionAttached.
                FireAction(this, new DataModelActions.RangeChangedActionEventArgs(oldValue, range));
            }
        }

        /// <summary>
        /// <para>Sets and gets the range object without firing notifications.</para>
        /// <para>Sets the range object without firing notifications.</para>
        /// </summary>
        /// <value>The range that encapsulates the minimum and maximum values for data sets.</value>
        /// <seealso cref="Range"/>
        public IRange RangeDirectAccess
        {
            get => range;
            // Skips the RangeChanged notification that Range fires.
            set => range = value;
        }

        /// <summary>
        /// <para>Sets and gets whether the value is read-only.</para>
        /// </summary>
        public bool ReadOnly
        {
            get { return readOnly; }
            set { readOnly = value; }
        }

        /// <summary>
        /// <para>Sets and gets whether the value is read-only without firing notifications.</para>
        /// <para>Sets whether the value is read-only without firing notifications.</para>
        /// </summary>
        /// <seealso cref="ReadOnly"/>
        public bool ReadOnlyDirectAccess
        {
            get => readOnly;
            set => readOnly = value;
        }

        /// <summary>
        /// <para>Sets and gets the unit.</para>
        /// </summary>
        /// <value>
        /// The unit of this value object.
        /// </value>
        public string Unit
        {
            get { return unit; }
            set { unit = value; }
        }

        /// <summary>
        /// <para>Sets and gets the unit without firing notifications.</para>
        /// <para>Sets the unit without firing notifications.</para>
        /// </summary>
        /// <value>
        /// The unit of this value object.
        /// </value>
        /// <seealso cref="Unit"/>
        public string UnitDirectAccess
        {
            get => unit;
            set => unit = value;
        }

        /// <summary>
        /// <para>Gets the value.</para>
        /// </summary>
        /// <value>
        /// The value that is encapsulated.
        /// </value>
        public object Value
        {
            // There is no public setter. Changes go through IConsistentValueInternal.SetValue,
            // which notifies, or through ValueDirectAccess, which doesn't.
            get { return value; }
        }

        /// <summary>
        /// <para>Sets and gets the value without firing notifications.</para>
        /// <para>Sets the value without firing notifications.</para>
        /// </summary>
        /// <value>
        /// The value that is encapsulated.
        /// </value>
        /// <seealso cref="Value"/>
        public object ValueDirectAccess
        {
            get => this.value;
            // Skips the ValueSet notification fired by IConsistentValueInternal.SetValue.
            set => this.value = value;
        }
        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// <para>Creates a deep copy of the data model value.</para>
        /// </summary>
        public override object Clone()
        {
            return new ConsistentValue(this);
        }

        /// <summary>
        /// <para>Creates an object for the working copy of the data model value.</para>
        /// </summary>
        public override IWorkingElement CreateWorking()
        {
            IWorkingElement wNode = new WorkingValue(this);

            // The working node, not this element, is the sender of ValueCreated. Nothing is fired
            // when no handler is attached.
            if (IsActionAttached(DataModelActions.ActionTarget.ValueCreated))
            {
                FireAction(wNode, new DataModelActions.ActionEventArgs(DataModelActions.ActionTarget.ValueCreated));
            }

            return wNode;
        }

        /// <summary>
        /// <para>Creates an object for the working copy of the data model value.</para>
        /// </summary>
        /// <returns>The object for the working copy of the data model value.</returns>
        public IWorkingValue CreateWorkingValue()
        {
            // The cast throws InvalidCastException if an override of CreateWorking returns
            // something that is not an IWorkingValue.
            return (IWorkingValue) CreateWorking();
        }

        /// <summary>
        /// <para>Compares this <see cref="ConsistentValue"/> with the given element.</para>
        /// </summary>
        /// <param name="element">The element to compare with.</param>
        /// <returns>The differences between this value and <paramref name="element"/>.</returns>
        public override IElementDiff<IConsistentElement> GetElementDiffTo(IConsistentElement element)
        {
            // Only value elements are compared field by field. Any other element kind is reported
            // as DifferenceKind.AnotherKind.
            if (element is IConsistentValue)
                return DataModel.Utility.CompareValue<IConsistentElement, DataModel.ConsistentUnifier>(this, element);

            return new ElementDiff<IConsistentElement>(this, element, DifferenceKind.AnotherKind);
        }

        /// <summary>
        /// <para>Writes the definition of this <see cref="ConsistentValue"/> into the given <see cref="ICoreSerializeNode"/>.</para>
        /// </summary>
        /// <param name="node">The <see cref="ICoreSerializeNode"/> to write to.</param>
        /// <remarks>
        /// [Note:] The <paramref name="node"/> is expected to be empty (containing no attributes or elements). The method doesn't call
        /// Clear on <paramref name="node"/>. This should be done by the caller if necessary.
        /// <para>[Note:] A <see cref="ConsistentValue"/> is serialized as an <c>ICoreSerializeNode</c> with the class identifier <c>DataModel</c>, version <c>1</c>,
        /// an attribute <c>Name</c> containing the <see cref="Name"/>, an attribute <c>Unit</c> containing the <see cref="Unit"/>, an attribute <c>BackupType</c>
        /// containing the class identifier obtained by <see cref="Utility.CreateClassId"/> for the type <c>ReadOnlyValue</c>, and an element named <c>Value</c>
        /// which contains the value of the <c>ConsistentValue</c>.</para>
        /// </remarks>
        /// <exception cref="ArgumentNullException"><paramref name="node"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        [CLSCompliant(false)]
        public virtual void Write(ICoreSerializeNode node)
        {
            if (node == null)
                throw new ArgumentNullException("node");
            // Read doesn't check this version, so a change to the layout needs a matching change
            // in Read.
            node.ClassID = "DataModel";
            node.Version = 1;
            node.Attributes.Create("Name").Value = Name;
            // Unit can be null after the Unit or UnitDirectAccess setter, so it is written as an
            // empty string.
            node.Attributes.Create("Unit").Value = Unit ?? String.Empty;
            node.Attributes.Create("BackupType").Value = DataModel.Utility.CreateClassId(typeof(ReadOnlyValue));

            if (Value is Array)
            {
                // Arrays are written as object[] whatever their element type. Read restores a
                // typed array from the runtime types of the entries.
                Array a = (Array) Value;
                object[] v = new object[a.Length];
                a.CopyTo(v, 0);
                node.Elements.Create("Value").Value = v;
            }
            else
            {
                node.Elements.Create("Value").Value = Value;
            }
        }

        #endregion

        #region ICoreSerialize Members

        /// <summary>
        /// <para>Reads the definition of this <see cref="ConsistentValue"/> from the given <see cref="ICoreSerializeNode"/>.</para>
        /// </summary>
        /// <param name="node">The <see cref="ICoreSerializeNode"/> to read from.</param>
        /// <remarks>
        /// [Note:] A version mismatch isn't checked.
        /// [Note:] If the value element is not an array, the value is set directly to the element of this element.
        /// 
        /// If the value element is an array, the value is casted to an array. If the array is empty, the value is set directly to this element.
        /// If the array has at least one entry, an array is created. The element type of the array is
        /// set to the type of the array elements that are not null if they all have the same type (and, where an
        /// element is null, that type is a reference type); otherwise, to object.
        /// </remarks>
        /// <exception cref="ArgumentNullException"><paramref name="node"/> is a null reference (<c>Nothing</c> in Visual Basic).</exception>
        /// <exception cref="InconsistentDataModelException">Thrown when the <paramref name="node"/>'s name attribute does not match
        /// the name of this instance.</exception>
        [CLSCompliant(false)]
        public virtual void Read(ICoreSerializeNode node)
        {
            if (node == null)
                throw new ArgumentNullException("node");

            // A node written for another name is rejected with InconsistentDataModelException, and
            // the current value is left untouched.
            if (node.Attributes.Item("Name").Value == Name)
            {
                object v = node.Elements.Item("Value").Value;
                Array a = v as Array;
                
                // An empty array and any non-array value, including null, are stored as read. With
                // no entries there is no type to infer.
                if (a != null && a.Length > 0)
                {
                    Type valueType = null;
                    bool hasNull = false;

                    bool same = true;
                    // Infers the element type of the restored array. The loop stops at the first
                    // pair of differing non-null types. Nulls are recorded but don't set the type.
                    // For example, {1, 2} gives int[], {"a", null} gives string[], {1, null} and
                    // {1, "a"} give object[], and an all-null array gives object[].
                    for (int i = 0; i < a.Length && same; i++)
                    {
                        Type otherValueType = a.GetValue(i)?.GetType();
                        if (otherValueType == null)
                            hasNull = true;
                        else if (valueType == null)
                            valueType = otherValueType;
                        else if (valueType != otherValueType)
                            same = false;
                    }
                    
                    // A value-type array can't hold null, so a null entry alongside value-type
                    // entries forces object[]. Otherwise CopyTo would fail on the null.
                    if (!same || valueType == null || (hasNull && valueType.IsValueType))
                        valueType = typeof(object);

                    value = Array.CreateInstance(valueType, a.Length);
                    // CopyTo fills the newly created typed array from the read array. The stored
                    // value is therefore never the array object that came from the node.
                    a.CopyTo((Array)value, 0);
                }
                else
                {
                    value = v;
                }
            }
            else
            {
                throw new InconsistentDataModelException();
            }
        }

        #endregion

        #region IConsistentValueInternal Members

        /// <summary>
        /// <para>Sets the value and fires notification.</para>
        /// </summary>
        /// <param name="value">The value to set.</param>
        void IConsistentValueInternal.SetValue(object value)
        {
            // The previous value is kept so ValueSet receives both old and new. The value is
            // replaced even when no handler is attached.
            object v = this.value;
            this.value = value;

            if (IsActionAttached(DataModelActions.ActionTarget.ValueSet))
            {
                FireAction(this, new DataModelActions.ValueSetActionEventArgs(v, value));
            }
        }

        #endregion
    }
}
