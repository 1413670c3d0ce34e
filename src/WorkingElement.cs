using System;
using System.Collections.Generic;
using torneTec.HostCoreServer.DataModel;
using torneTec.HostCoreServer.DataModel.Messages;
using torneTec.HostCoreServer.DataModelActions;

namespace torneTec.HostCoreServer
{
	/// <summary>
	/// The base of every element of a working copy: it is edited, checked and committed back to its consistent element.
	/// </summary>
	[Serializable]
	public abstract class WorkingElement : IWorkingElement
	{
		private readonly ConsistentElement consistent;
		private readonly Dictionary<string, object> tags = new Dictionary<string, object>();
		private CheckResultContainer lastCheckResult = new CheckResultContainer();
		private CheckResultCode? lastCheck;

		/// <summary>
		/// Initializes a new instance of the <see cref="WorkingElement"/> class.
		/// </summary>
		/// <param name="consistent">The consistent element.</param>
		protected WorkingElement(ConsistentElement consistent)
		{
			this.consistent = consistent;
			// The consistent element must not be null, because its Enabled flag is read here.
			Enabled = consistent.Enabled;
			CheckMode = CheckMode.CheckIfNecessary;
		}

		/// <summary>
		/// Gets or sets when this element checks itself again.
		/// </summary>
		public CheckMode CheckMode { get; set; }

		/// <summary>
		/// Gets the consistent element.
		/// </summary>
		public IConsistentElement ConsistentElement
		{
			get { return consistent; }
		}

		public bool Enabled { get; set; }

		/// <summary>
		/// Gets the result of the last check, or <see langword="null"/> if a check is due; a check due here is due at the parent too.
		/// </summary>
		public CheckResultCode? LastCheck
		{
			get { return lastCheck; }
			protected set
			{
				lastCheck = value;
				// Only a null result moves up, through every WorkingElement ancestor, so a pending
				// check reaches the root. A non-null result stays on this element. A parent that
				// is not a WorkingElement stops the walk.
				var parent = Parent as WorkingElement;
				if (value == null && parent != null)
				{
					parent.LastCheck = null;
				}
			}
		}

		/// <summary>
		/// Gets the failures of the last check.
		/// </summary>
		public CheckResultContainer LastCheckResult
		{
			get { return lastCheckResult; }
		}

		public string Name
		{
			get { return consistent.Name; }
		}

		public virtual IWorkingElement Parent { get; set; }

		public IDictionary<string, object> Tags
		{
			get { return tags; }
		}

		/// <summary>
		/// Gets the consistent element.
		/// </summary>
		protected ConsistentElement Consistent
		{
			get { return consistent; }
		}

		/// <summary>
		/// Runs the checks of the consistent element on this element.
		/// </summary>
		/// <returns>The <see cref="CheckResultCode"/> of these checks.</returns>
		public virtual CheckResultCode Check()
		{
			var result = CheckResultCode.Ok;
			foreach (var check in ((IConsistentElementAccess)consistent).Checks)
			{
				var code = check.Check(this);
				if (code != CheckResultCode.Ok)
				{
					// Every failing check adds the same generic failure built from the display
					// name, value and unit. The message does not say which check failed. Earlier
					// failures stay in the container.
					lastCheckResult.AddResult(
					  this,
					  DataModelMessageHandler.Submit(
						new UnspecifiedCheckFailure(
						  WorkingExtension.GetDisplayName(this),
						  WorkingExtension.GetDisplayValue(this),
						  WorkingExtension.GetDisplayUnit(this))));
					// The codes are OR'd, so the result can carry several failure codes at once.
					result |= code;
				}
			}

			return result;
		}

		public abstract bool Commit();

		public abstract CheckResultCode ForcedCheck();

		public abstract IElementDiff<IWorkingElement> GetElementDiffTo(IWorkingElement element);

		public abstract IWorkingElement GetReference();

		/// <summary>
		/// Writes the enabled flag back to the consistent element.
		/// </summary>
		public virtual void MetaCommit()
		{
			// Only the Enabled flag goes back; value changes go through Commit or SimpleCommit.
			consistent.Enabled = Enabled;
		}

		public abstract void SimpleCommit();

		/// <summary>
		/// Clears the failures of the last check.
		/// </summary>
		protected void ResetLastCheckResult()
		{
			lastCheckResult = new CheckResultContainer();
		}

		/// <summary>
		/// Calls the handlers of the consistent element filed under the target of <paramref name="args"/>.
		/// </summary>
		protected void FireAction(object sender, ActionEventArgs args)
		{
			// Handlers belong to the consistent element, so they receive this working element as
			// the sender.
			consistent.FireAction(sender, args);
		}

		/// <summary>
		/// Says whether a handler is filed under <paramref name="target"/> at the consistent element.
		/// </summary>
		protected bool IsActionAttached(ActionTarget target)
		{
			return consistent.IsActionAttached(target);
		}
	}
}
