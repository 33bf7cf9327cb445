// Stand-in for NinjaTrader 8's API (NinjaTrader.Core.FloatingPoint): the code imports this namespace and calls
// none of its members.
namespace NinjaTrader.Core.FloatingPoint
{
}
