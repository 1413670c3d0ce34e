/*
 * Builds message texts for a working element: the consistent element's path from the root, plus
 * its unit and invariant-culture value. The unit and value are empty for non-values.
 */
using System;
using System.Globalization;

namespace torneTec.HostCoreServer.DataModel
{
	/// <summary>
	/// Texts of a working element for messages.
	/// </summary>
	public static class WorkingExtension
	{
		public static string GetDisplayName(IWorkingElement element)
		{
			return element.ConsistentElement.GetPath(null);
		}

		public static string GetDisplayUnit(IWorkingElement element)
		{
			return (element as IWorkingValue)?.Unit ?? string.Empty;
		}

		public static string GetDisplayValue(IWorkingElement element)
		{
			return Convert.ToString((element as IWorkingValue)?.Value, CultureInfo.InvariantCulture);
		}
	}
}
