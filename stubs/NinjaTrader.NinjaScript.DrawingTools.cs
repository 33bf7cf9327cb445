// Stand-in for NinjaTrader 8's API (NinjaTrader.NinjaScript.DrawingTools): the code imports this namespace and
// calls none of its members.
namespace NinjaTrader.NinjaScript.DrawingTools
{
}
