// Stand-in for NinjaTrader 8's API (NinjaTrader.Gui.Chart): the chart window, its tabs, the chart control with
// its scale, panel and bars, and Chart Trader. NinjaTrader is the host program that builds these and lays out
// the bars; this holds only the members the code calls, with a plain even spacing of bars across the panel.
using System;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.Gui.Chart
{
	public enum CrosshairType { Off, Local, Global }

	/// <summary>A chart window; its tabs each hold a ChartTab.</summary>
	public class Chart : NTWindow
	{
		public TabControl MainTabControl { get; set; }
	}

	public class ChartTab
	{
		public ChartControl ChartControl { get; set; }
	}

	public class ChartPanel
	{
		public int X { get; set; }
		public int Y { get; set; }
		public int W { get; set; }
		public int H { get; set; }
	}

	public class ChartBars
	{
		public Bars Bars { get; set; }
	}

	/// <summary>Maps prices to the panel's height between MinValue (bottom) and MaxValue (top).</summary>
	public class ChartScale
	{
		public ChartPanel ChartPanel { get; set; }
		public double MinValue { get; set; }
		public double MaxValue { get; set; }

		public int GetYByValue(double value)
		{
			double range = MaxValue - MinValue;
			return ChartPanel.Y + (int)Math.Round(range == 0 ? 0 : (MaxValue - value) / range * ChartPanel.H);
		}

		public double GetValueByY(float y)
		{
			return ChartPanel.H == 0 ? MaxValue : MaxValue - (y - ChartPanel.Y) / ChartPanel.H * (MaxValue - MinValue);
		}
	}

	/// <summary>The chart control: bars stand BarDistance pixels apart from the panel's left edge.</summary>
	public class ChartControl : UserControl
	{
		public ChartPanel ChartPanel { get; set; }
		public ChartBars ChartBars { get; set; }
		public float BarDistance { get; set; } = 10f;
		public CrosshairType CrosshairType { get; set; }

		public int GetXByBarIndex(ChartBars chartBars, int barIndex)
		{
			return ChartPanel.X + (int)Math.Round(barIndex * BarDistance);
		}

		public DateTime GetTimeByX(int x)
		{
			Bars bars = ChartBars.Bars;
			int index = (int)Math.Round((x - ChartPanel.X) / BarDistance);
			return bars.GetTime(Math.Max(0, Math.Min(bars.Count - 1, index)));
		}

		public int GetXByTime(DateTime time)
		{
			Bars bars = ChartBars.Bars;
			int index = 0;
			while (index < bars.Count - 1 && bars.GetTime(index) < time) index++;
			return GetXByBarIndex(ChartBars, index);
		}
	}

	public class ChartTraderProperties
	{
		public PerformanceUnit PnLDisplayUnit { get; set; }
	}

	public class ChartTrader : UserControl
	{
		public ChartTraderProperties Properties { get; } = new ChartTraderProperties();
	}
}
