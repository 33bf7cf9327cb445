// Stand-in for NinjaTrader 8's API (NinjaTrader.Gui.SuperDom): the code imports this namespace and calls none
// of its members.
namespace NinjaTrader.Gui.SuperDom
{
}
