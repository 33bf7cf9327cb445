// Stand-in for NinjaTrader 8's API (NinjaTrader.NinjaScript.MarketAnalyzerColumns): the base of Market Analyzer
// columns. NinjaTrader is the host program; this holds only the members the code calls.
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.MarketAnalyzerColumns
{
	public abstract class MarketAnalyzerColumnBase : NinjaScriptBase
	{
		public List<NinjaScriptBase> NinjaScripts { get; } = new List<NinjaScriptBase>();
		public virtual string LongDescription { get { return null; } }
	}
}
