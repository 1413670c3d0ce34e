using System;

namespace torneTec.HostCoreServer.DataModelActions
{
    /// <summary>
    /// The event of a data model element that an action is fired for.
    /// </summary>
    public enum ActionTarget
    {
        ValueCreated,
        ValueSet,
        Committed,
        ValueRead,
        ValueChanged,
        ValueChecked,
        RangeChanged,
        ReadOnlyRead,
        ReadOnlyWrite,
    }

    /// <summary>
    /// The arguments of an action.
    /// </summary>
    public class ActionEventArgs : EventArgs
    {
        /// <summary>
        /// Each derived class passes one fixed target, so Target tells a handler which derived
        /// type, if any, it has.
        /// </summary>
        public ActionEventArgs(ActionTarget target)
        {
            Target = target;
        }

        public ActionTarget Target { get; }
    }

    /// <summary>
    /// A value was set without a check (by a proxy sync).
    /// </summary>
    public class ValueSetActionEventArgs : ActionEventArgs
    {
        public ValueSetActionEventArgs(object oldValue, object newValue)
            : base(ActionTarget.ValueSet)
        {
            // Values are held as object, so value types arrive boxed and must be compared with
            // Equals, not ==.
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object NewValue { get; }

        public object OldValue { get; }
    }

    /// <summary>
    /// A value of a working element changed.
    /// </summary>
    public class ValueChangedActionEventArgs : ActionEventArgs
    {
        public ValueChangedActionEventArgs(object oldValue, object newValue)
            : base(ActionTarget.ValueChanged)
        {
            // Values are held as object, so value types arrive boxed and must be compared with
            // Equals, not ==.
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object NewValue { get; }

        public object OldValue { get; }
    }

    /// <summary>
    /// A value is read; the handler may replace it.
    /// </summary>
    public class ValueReadActionEventArgs : ActionEventArgs
    {
        public ValueReadActionEventArgs(object value)
            : base(ActionTarget.ValueRead)
        {
            Value = value;
        }

        /// <summary>
        /// Unlike the other values this one is settable, so a handler can hand back a different
        /// value than the one read.
        /// </summary>
        public object Value { get; set; }
    }

    /// <summary>
    /// An element was checked.
    /// </summary>
    public class ValueCheckedActionEventArgs : ActionEventArgs
    {
        public ValueCheckedActionEventArgs(CheckResultCode result)
            : base(ActionTarget.ValueChecked)
        {
            Result = result;
        }

        public CheckResultCode Result { get; }
    }

    /// <summary>
    /// The range of a value changed.
    /// </summary>
    public class RangeChangedActionEventArgs : ActionEventArgs
    {
        public RangeChangedActionEventArgs(IRange oldRange, IRange newRange)
            : base(ActionTarget.RangeChanged)
        {
            OldRange = oldRange;
            NewRange = newRange;
        }

        public IRange NewRange { get; }

        public IRange OldRange { get; }
    }

    /// <summary>
    /// The read-only flag is read; the handler may change it.
    /// </summary>
    public class ReadOnlyReadActionEventArgs : ActionEventArgs
    {
        public ReadOnlyReadActionEventArgs(bool readOnly)
            : base(ActionTarget.ReadOnlyRead)
        {
            ReadOnly = readOnly;
        }

        /// <summary>
        /// Settable so a handler can override the flag; the constructor receives the flag before
        /// any handler ran.
        /// </summary>
        public bool ReadOnly { get; set; }
    }

    /// <summary>
    /// The read-only flag is written; the handler may change it.
    /// </summary>
    public class ReadOnlyWriteActionEventArgs : ActionEventArgs
    {
        public ReadOnlyWriteActionEventArgs(bool readOnly)
            : base(ActionTarget.ReadOnlyWrite)
        {
            ReadOnly = readOnly;
        }

        /// <summary>
        /// Settable in the same way as the read flag, so a handler can override the flag being
        /// written.
        /// </summary>
        public bool ReadOnly { get; set; }
    }
}
