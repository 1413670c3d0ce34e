namespace torneTec.HostCoreServer
{
  /// <summary>
  /// This interface is for internal use only.
  /// </summary>
	public interface IConsistentValueInternal
	{
		/// <summary>
		/// Typed as object, so callers get no compile-time type check.
		/// </summary>
		void SetValue( object value );
	}

  /// <summary>
  /// This interface is for internal use only.
  /// </summary>
	public interface IWorkingValueInternal
	{
		/// <summary>
		/// Same object-typed setter shape as the consistent-value interface.
		/// </summary>
		void SetValue( object value );
	}
}
