using System;
using System.Diagnostics;
using torneTec.Common.MessageHandler;
using torneTec.HostCoreServer.DataModel;
using torneTec.HostCoreServer.DataModel.Messages;
using torneTec.HostCoreServer.DataModelActions;

namespace torneTec.HostCoreServer
{
	/// <summary>
	/// Represents a value.
	/// </summary>
	[Serializable]
	[DebuggerDisplay("{Name,nq} = {Value} {Unit,nq}")]
	public class WorkingValue : WorkingElement, IWorkingValue, IWorkingValueInternal
	{
		private object original;
		private IRange range;
		private bool readOnly;
		private string unit;
		private object value;

		/// <summary>
		/// Initializes a new instance of the <see cref="WorkingValue"/>.
		/// </summary>
		/// <param name="consistent">The consistent value.</param>
		public WorkingValue(ConsistentValue consistent)
			: base(consistent)
		{
			value = consistent.ValueDirectAccess;
			original = value;
			unit = consistent.UnitDirectAccess;
			readOnly = consistent.ReadOnlyDirectAccess;
			range = consistent.RangeDirectAccess;
		}

		/// <summary>
		/// Gets the consistent element.
		/// </summary>
		protected new ConsistentValue Consistent
		{
			get { return (ConsistentValue)base.Consistent; }
		}

		/// <summary>
		/// Gets or sets the range for value checking.
		/// </summary>
		/// <value>The range.</value>
		public IRange Range
		{
			get
			{
				return range;
			}
			set
			{
				// Setting a range always invalidates the cached check and fires RangeChanged, even
				// when the same range is assigned.
				var oldValue = range;
				range = value;
				LastCheck = null;

				FireAction(this, new RangeChangedActionEventArgs(oldValue, range));
			}
		}

		/// <summary>
		/// Gets a value indicating whether the value is readonly.
		/// </summary>
		/// <value>A value indicating whether the value is readonly.</value>
		public bool ReadOnly
		{
			get
			{
				// An attached ReadOnlyRead action may override the stored flag. In the setter, an
				// attached ReadOnlyWrite action decides what is stored.
				if (IsActionAttached(ActionTarget.ReadOnlyRead))
				{
					var args = new ReadOnlyReadActionEventArgs(readOnly);
					FireAction(this, args);
					return args.ReadOnly;
				}

				return readOnly;
			}
			set
			{
				if (IsActionAttached(ActionTarget.ReadOnlyWrite))
				{
					var args = new ReadOnlyWriteActionEventArgs(value);
					FireAction(this, args);
					readOnly = args.ReadOnly;
				}
				else
				{
					readOnly = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the unit description.
		/// </summary>
		public string Unit
		{
			get
			{
				return unit;
			}
			set
			{
				unit = value;
			}
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public object Value
		{
			get
			{
				if (IsActionAttached(ActionTarget.ValueRead))
				{
					var args = new ValueReadActionEventArgs(value);
					FireAction(this, args);
					return args.Value;
				}

				return value;
			}
			set
			{
				// Goes through the ReadOnly property, so an attached ReadOnlyRead action also
				// decides whether writing is allowed. Writing while read-only or disabled throws.
				if (!ReadOnly && Enabled)
				{
					// An equal value, including null to null, changes nothing: the cached check
					// stays and no event fires.
					if (!Equals(this.value, value))
					{
						LastCheck = null;
						var oldValue = this.value;
						this.value = value;

						FireAction(this, new ValueChangedActionEventArgs(oldValue, this.value));
					}
				}
				else
				{
					throw new InvalidOperationException();
				}
			}
		}

		/// <summary>
		/// Checks this element and all elements below this element.
		/// </summary>
		/// <returns>The <see cref="CheckResultCode"/> of this element.</returns>
		public override CheckResultCode Check()
		{
			// Prüfung nur, wenn Wert nicht schon mal überprüft wurde, oder Prüfung erzwungen wird
			if ((!LastCheck.HasValue) && (CheckMode == CheckMode.CheckIfNecessary) || (CheckMode == CheckMode.ForceCheck))
			{
				// Reached under ForceCheck, or under CheckIfNecessary with no cached result,
				// because && binds before ||.
				return ForcedCheck();
			}

			return LastCheck.Value;
		}

		/// <summary>
		/// Sets the state of the consistent element to represent the state of this working element and all its
		/// children.
		/// </summary>
		/// <returns>
		/// <see langword="true"/> if commit was executed; <see langword="false"/> if commit was not executed because
		/// errors exist.
		/// </returns>
		public override bool Commit()
		{
			if ((Check() & CheckResultCode.Error) != CheckResultCode.Error)
			{
				InternalCommit();

				return true;
			}

			return false;
		}

		/// <summary>
		/// Checks this element and all elements below this element.
		/// </summary>
		/// <returns>The <see cref="CheckResultCode"/> of this element.</returns>
		public override CheckResultCode ForcedCheck()
		{
			if (Enabled)
			{
				ResetLastCheckResult();

				// Typ überprüfen
				var checkType = true;
				// Runtime types must match exactly, so an int against a long fails. A null on
				// either side skips the type test. Value is read through any ValueRead action.
				if ((Value != null) && (Consistent.Value != null))
				{
					checkType = Value.GetType() == Consistent.Value.GetType();
				}

				if (!checkType)
				{
					LastCheckResult.AddResult(
					  this,
					  DataModelMessageHandler.Submit(
						new TypeMismatch(
						  WorkingExtension.GetDisplayName(this),
						  WorkingExtension.GetDisplayValue(this),
						  WorkingExtension.GetDisplayUnit(this),
						  Value.GetType().FullName,
						  Consistent.Value.GetType().FullName)));
				}

				// Bereich überprüfen
				var checkRange = true;
				// The range is consulted only when the types match, so a mismatch yields one
				// message, not two.
				if ((Range != null) && checkType)
				{
					checkRange = Range.Check(this);

					if (!checkRange)
					{
						// The range's own message is preferred; a generic failure is reported when
						// it has none.
						if (Range.LastCheckMessage != null)
						{
							LastCheckResult.AddResult(this, Range.LastCheckMessage);
						}
						else
						{
							LastCheckResult.AddResult(
							  this,
							  DataModelMessageHandler.Submit(
								new UnspecifiedCheckFailure(
								  WorkingExtension.GetDisplayName(this),
								  WorkingExtension.GetDisplayValue(this),
								  WorkingExtension.GetDisplayUnit(this))));
						}
					}
				}

				var result = (checkType && checkRange) ? CheckResultCode.Ok : CheckResultCode.Error;
				// The element's own base check is or-ed into the value result.
				result |= base.Check();

				LastCheck = result;
				FireAction(this, new ValueCheckedActionEventArgs(result));

				return result;
			}

			// A disabled value always checks Ok with no messages and caches that result, without
			// firing the check event.
			ResetLastCheckResult();
			LastCheck = CheckResultCode.Ok;
			return CheckResultCode.Ok;
		}

		/// <summary>
		/// Gets the difference between this and another element.
		/// </summary>
		/// <param name="element">The node to compare with this element.</param>
		/// <returns>
		/// A <see cref="ElementDiff{IWorkingElement}"/> instance with the result of the comparison.
		/// </returns>
		public override IElementDiff<IWorkingElement> GetElementDiffTo(IWorkingElement element)
		{
			if (element is IWorkingValue)
			{
				return Utility.CompareValue<IWorkingElement, WorkingUnifier>(this, element);
			}

			return new ElementDiff<IWorkingElement>(this, element, DifferenceKind.AnotherKind);
		}

		/// <summary>
		/// Returns the reference of this element. For working elements this is always <see langword="null"/>.
		/// </summary>
		/// <returns><see langword="null"/>.</returns>
		public override IWorkingElement GetReference()
		{
			return null;
		}

		/// <summary>
		/// If node implements the <see cref="IConsistentNode"/> interface this operation is executed to commit meta
		/// data.
		/// </summary>
		public override void MetaCommit()
		{
			base.MetaCommit();

			// Writes metadata only; the value itself is written by InternalCommit.
			Consistent.RangeDirectAccess = range;
			Consistent.ReadOnlyDirectAccess = readOnly;
			Consistent.UnitDirectAccess = unit;
		}

		/// <summary>
		/// If node implements the <see cref="IConsistentNode"/> interface this operation is executed to immediately
		/// write the value to the connected consistent data model. No check is executed.
		/// </summary>
		public override void SimpleCommit()
		{
			InternalCommit();
		}

		private void InternalCommit()
		{
			Consistent.ValueDirectAccess = value;

			FireAction(this, new ActionEventArgs(ActionTarget.Committed));
		}

		void IWorkingValueInternal.SetValue(object value)
		{
			// The internal set skips the read-only, enabled and equality checks. It always
			// invalidates the cached check and always fires ValueSet.
			LastCheck = null;
			var previousValue = this.value;
			this.value = value;

			FireAction(this, new ValueSetActionEventArgs(previousValue, value));
		}
	}
}
