namespace torneTec.HostCoreServer.DataModel
{
	/// <summary>
	/// The base of the proxy managers.
	/// </summary>
	public abstract class ProxyManagerBase
	{
		/// <summary>
		/// The tag of the consistent root that holds the proxy manager working on it.
		/// </summary>
		protected const string ProxyRootTagName = "__ProxyManager";
	}

	/// <summary>
	/// A proxy manager: edits a working copy of a consistent tree and syncs it back.
	/// </summary>
	public interface IProxyManager
	{
	}

	/// <summary>
	/// The working manager a proxy manager can be handed.
	/// </summary>
	public class WorkingManager
	{
	}
}
