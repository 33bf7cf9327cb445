// Stand-in for NinjaTrader 8's API (NinjaTrader.Gui.Tools): NinjaTrader's window and the Chart Trader controls
// the code reads. NinjaTrader is the host program; this holds only the members the code calls.
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;

namespace NinjaTrader.Gui.Tools
{
	public class NTWindow : Window
	{
		public string Caption { get { return Title; } set { Title = value; } }
		public bool IsModal { get; set; }
		public bool IsMaximizeEnabled { get; set; }
		public bool IsMinimizeEnabled { get; set; }
	}

	public class QuantityUpDown : Control
	{
		public int Value { get; set; }
	}

	public class AccountSelector : Control
	{
		public Account SelectedAccount { get; set; }
	}
}
