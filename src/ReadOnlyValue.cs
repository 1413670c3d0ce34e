using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using torneTec.HostCoreServer.DataModel;
using torneTec.HostCoreServer.DataModelActions;
using torneTec.Hcs.SerializeLib.V1;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// Represents a consistent read only value.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class represents a value which is consistent and read only.
    /// </para>
    /// </remarks>
    [DebuggerDisplay("{Name,nq} = {Value} {Unit,nq}")]
    [Serializable]
    public sealed class ReadOnlyValue : ConsistentElement, IConsistentValue, IConsistentValueInternal, ICoreSerialize
    {
        string unit;
        object value;

        [CLSCompliant(false)]
        public ReadOnlyValue(string name, ICoreSerializeNode node)
            : base(name)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            // Unlike Read, this constructor neither compares the name nor rebuilds arrays; it
            // takes the stored value as it is.
            object result = node.Attributes.Item("Unit").Value;
            if (result != null)
            {
                this.unit = result.ToString();
            }
            this.value = node.Elements.Item("Value").Value;
        }

        public ReadOnlyValue(string name, string unit, object value)
            : base(name)
        {
            this.unit = unit;
            this.value = value;
        }

        [DataModelFactoryConstructorAttribute]
        public ReadOnlyValue(string name, string unit, bool enabled, object value)
            : base(name, enabled)
        {
            this.unit = unit;
            this.value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyValue"/> class as a based
        /// on a specified instance.
        /// </summary>
        /// <param name="source">An instance of <see cref="ReadOnlyValue"/> class which used
        /// to initialize new instance.</param>
        /// <exception cref="ArgumentNullException">source is null.</exception>
        public ReadOnlyValue(ReadOnlyValue source)
            : base(source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            this.unit = source.unit == null ? null : (string)source.unit.Clone();
            // Values that implement ICloneable are cloned, so an array gets a shallow copy. Any
            // other value is shared with the source.
            ICloneable cValue = source.value as ICloneable;
            if (cValue != null)
            {
                this.value = cValue.Clone();
            }
            else
            {
                this.value = source.value;
            }
        }

        /// <summary>
        /// Gets or sets the range of the value.
        /// </summary>
        /// <value>
        /// A reference to an object of type <see see="IRange"/>
        /// representing the range of the value.
        /// </value>
        public IRange Range
        {
            get
            {
                // A read-only value has no range: the getter always returns null and the setter
                // discards its argument.
                return null;
            }
            set
            {
                //ignore
            }
        }

        /// <summary>
        /// True if the value is read-only, otherwise false.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return true;
            }
            set
            {
                // Always throws, because this value cannot be made writable.
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Gets or sets the unit of the value.
        /// </summary>
        /// <value>
        /// The <see cref="string"/> representing the unit of the value.
        /// </value>
        public string Unit
        {
            get
            {
                return unit;
            }
            set
            {
                this.unit = value;
            }
        }

        public string UnitDirectAccess
        {
            get
            {
                return this.unit;
            }
            set
            {
                this.unit = value;
            }
        }
        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The <see cref="object"/> that represents the value.
        /// </value>
        public object Value
        {
            get
            {
                return value;
            }
        }

        /// <summary>
        /// Unlike Value, this can be set directly, with no ValueSet action.
        /// </summary>
        public object ValueDirectAccess
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }

        /// <summary>
        /// Create and returns a deep copy of current object.
        /// </summary>
        /// <returns>A new <see cref="Object"/> object that is a deep
        /// copy of this instance.</returns>
        public override object Clone()
        {
            return new ReadOnlyValue(this);
        }

        /// <summary>
        /// Create and returns the working copy of the element.
        /// </summary>
        /// <returns>An <see cref="IWorkingElement"/> object.</returns>
        public override IWorkingElement CreateWorking()
        {
            return CreateWorkingValue();
        }

        public IWorkingValue CreateWorkingValue()
        {
            IWorkingValue result = new WorkingReadOnlyValue(this);
            // The action is fired only when a handler is attached, and the new working value is
            // passed as the sender.
            if (IsActionAttached(ActionTarget.ValueCreated))
            {
                FireAction(result, new ActionEventArgs(ActionTarget.ValueCreated));
            }
            return result;
        }

        public override IElementDiff<IConsistentElement> GetElementDiffTo(IConsistentElement element)
        {
            // Only another value can be compared; a node gives AnotherKind.
            if (element is IConsistentValue)
            {
                return Utility.CompareValue<IConsistentElement, ConsistentUnifier>(this, element);
            }
            else
            {
                return new ElementDiff<IConsistentElement>(this, element, DifferenceKind.AnotherKind);
            }
        }

        [CLSCompliant(false)]
        public void Read(ICoreSerializeNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            // The name in the node must match this element's name, otherwise the data belongs to
            // another element.
            if (node.Attributes.Item("Name").Value == base.Name)
            {
                object valueObject = node.Elements.Item("Value").Value;
                Array array = valueObject as Array;
                // An empty array skips type recovery and is stored exactly as it was read.
                if (array != null && array.Length > 0)
                {
                    //Try to detect/recover type of elements
                    Type elementType = null;
                    bool hasNull = false;
                    bool common = true;
                    // The loop ends at the first element whose type differs, because nothing after
                    // that can give a common type.
                    for (int index = 0; index < array.Length && common; index++)
                    {
                        Type compareType = array.GetValue(index)?.GetType();
                        if (compareType == null)
                        {
                            hasNull = true;
                        }
                        else if (elementType == null)
                        {
                            elementType = compareType;
                        }
                        else if (elementType != compareType)
                        {
                            common = false;
                        }
                    }
                    // Falls back to object[] when the types are mixed, such as {1, "a"}; when all
                    // elements are null; or when a null sits among value types, such as {1, 2,
                    // null}, since an int[] cannot hold null. {"a", null} stays a string[].
                    if (!common || elementType == null || (hasNull && elementType.IsValueType))
                    {
                        //No common element type found. Set element type to object.
                        elementType = typeof(Object);
                    }
                    this.value = Array.CreateInstance(elementType, array.Length);
                    // Copying into the rebuilt array restores the element type that Write
                    // flattened to object[].
                    array.CopyTo((Array)this.value, 0);
                }
                else
                {
                    this.value = valueObject;
                }
            }
            else
            {
                throw new InconsistentDataModelException();
            }
        }

        [CLSCompliant(false)]
        public void Write(ICoreSerializeNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            node.ClassID = "DataModel";
            node.Version = 1;
            node.Attributes.Create("Name").Value = Name;
            // A null unit is written as an empty string. Read back through the node constructor, a
            // null unit therefore comes back as "".
            node.Attributes.Create("Unit").Value = Unit == null ? String.Empty : Unit;
            node.Attributes.Create("BackupType").Value = Utility.CreateClassId(GetType());
            // Arrays are always written as object[], so the element type is lost here and Read has
            // to rebuild it.
            if (Value is Array)
            {
                Array arr = (Array)Value;
                object[] objs = new object[arr.Length];
                arr.CopyTo(objs, 0);
                node.Elements.Create("Value").Value = objs;
            }
            else
            {
                node.Elements.Create("Value").Value = Value;
            }
        }

        void IConsistentValueInternal.SetValue(object value)
        {
            var oldValue = this.value;
            // The new value is stored before the handlers run, so they see it through Value; the
            // old value reaches them only through the event arguments.
            this.value = value;
            if (IsActionAttached(ActionTarget.ValueSet))
            {
                base.FireAction(this, new ValueSetActionEventArgs(oldValue, value));
            }
        }
    }
}
