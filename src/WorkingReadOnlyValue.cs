/*
 * Working copy of a ReadOnlyValue that snapshots the unit and value when created and refuses
 * public writes to the value and to the ReadOnly flag. Reads of the value can be intercepted by a
 * ValueRead action, while the internal SetValue still changes the value and reports the old and
 * new values through ValueSet.
 */
using System;
using torneTec.HostCoreServer.DataModel;
using torneTec.HostCoreServer.DataModelActions;

namespace torneTec.HostCoreServer
{
    [Serializable]
    public class WorkingReadOnlyValue : WorkingElement, IWorkingValue, IWorkingValueInternal
    {
        string unit;
        object value;

        protected new ReadOnlyValue Consistent
        {
            get
            {
                return (ReadOnlyValue)base.Consistent;
            }
        }

        /// <summary>
        /// Range is always null and assignments to it are dropped.
        /// </summary>
        public IRange Range
        {
            get
            {
                return null;
            }
            set
            {
                //ignore
            }
        }

        public bool ReadOnly
        {
            get
            {
                return true;
            }
            set
            {
                throw new InvalidOperationException();
            }
        }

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

        public object Value
        {
            get
            {
                // An attached ValueRead action may replace the returned value through the event
                // args; the stored value is not changed.
                if (IsActionAttached(ActionTarget.ValueRead))
                {
                    ValueReadActionEventArgs args = new ValueReadActionEventArgs(this.value);
                    base.FireAction(this, args);
                    return args.Value;
                }
                return this.value;
            }
            set
            {
                throw new InvalidOperationException();
            }
        }

        public WorkingReadOnlyValue(ReadOnlyValue consistent)
            : base(consistent)
        {
            // The direct-access members copy the raw unit and value from the consistent element.
            this.unit = consistent.UnitDirectAccess;
            this.value = consistent.ValueDirectAccess;
        }

        public override CheckResultCode Check()
        {
            // Always Ok; the ValueChecked action only reports that result.
            if (IsActionAttached(ActionTarget.ValueChecked))
            {
                FireAction(this, new ValueCheckedActionEventArgs(CheckResultCode.Ok));
            }
            return CheckResultCode.Ok;
        }

        public override bool Commit()
        {
            if (IsActionAttached(ActionTarget.Committed))
            {
                FireAction(this, new ActionEventArgs(ActionTarget.Committed));
            }
            return true;
        }

        public override CheckResultCode ForcedCheck()
        {
            return Check();
        }

        public override IElementDiff<IWorkingElement> GetElementDiffTo(IWorkingElement element)
        {
            if (element is IWorkingValue)
            {
                return Utility.CompareValue<IWorkingElement, WorkingUnifier>(this, element);
            }
            else
            {
                return new ElementDiff<IWorkingElement>(this, element, DifferenceKind.AnotherKind);
            }
        }

        public override IWorkingElement GetReference()
        {
            return null;
        }

        public override void MetaCommit()
        {
            base.MetaCommit();
            // Only the unit is written back to the consistent element; the value is not.
            this.Consistent.UnitDirectAccess = this.unit;
        }

        public override void SimpleCommit()
        {
            // SimpleCommit behaves like Commit and always succeeds.
            Commit();
        }

        void IWorkingValueInternal.SetValue(object value)
        {
            // The old value is kept so that the ValueSet action receives both the old and the new
            // value.
            var oldValue = this.value;
            this.value = value;
            if (IsActionAttached(ActionTarget.ValueSet))
            {
                base.FireAction(this, new ValueSetActionEventArgs(oldValue, value));
            }
        }
    }
}
