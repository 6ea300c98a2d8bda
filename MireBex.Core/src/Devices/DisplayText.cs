/*
 * Replaceable text hooks for the line display: key lookup, amount formatting and store name, each
 * with a usable default.
 */
using System.Globalization;

namespace MireBex.Core.Devices
{
	public class DisplayText
	{
		public System.Func<string, string>	Translate { get; set; } = k => k;
		// decimal → "0.00"
		public System.Func<decimal, string>	Amount { get; set; } = v => v.ToString("0.00", CultureInfo.InvariantCulture);
		/// <summary>
		/// The empty default makes LineDisplayLayout show only the welcome line.
		/// </summary>
		public System.Func<string> StoreName { get; set; } = () => "";
	}
}
