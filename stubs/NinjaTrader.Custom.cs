// Stand-in for NinjaTrader 8's API (NinjaTrader.Custom): the resource table of NinjaScript descriptions.
// NinjaTrader is the host program and fills it; this holds only the members the code calls.
using System.Collections.Generic;
using System.Globalization;

namespace NinjaTrader.Custom
{
	public static class Resource
	{
		public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;
		public static TableResourceManager ResourceManager { get; } = new TableResourceManager();
	}

	/// <summary>Answers from the strings the host adds; null for a key it does not hold.</summary>
	public class TableResourceManager : System.Resources.ResourceManager
	{
		public Dictionary<string, string> Strings { get; } = new Dictionary<string, string>();

		public override string GetString(string name, CultureInfo culture)
		{
			string value;
			return Strings.TryGetValue(name, out value) ? value : null;
		}
	}
}
