// Does NinjaTrader's part, and no more, so the indicator can be started outside NinjaTrader on a machine with WPF
// (.NET Framework 4.8 on Windows): a chart window with Chart Trader, an account, bars, the indicator created through
// its generated factory and moved through its states, a few bar updates and renders, and a Market Analyzer column.
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.SytaRa;
using NinjaTrader.NinjaScript.MarketAnalyzerColumns;

internal static class Program
{
	[STAThread]
	private static void Main()
	{
		NinjaScriptBase.Output += Console.WriteLine;
		NinjaScript.Logged += (message, level) => Console.WriteLine(level + ": " + message);
		NinjaTrader.Core.Globals.UserDataDir = Path.Combine(Path.GetTempPath(), "FuseTraderExample") + Path.DirectorySeparatorChar;
		Directory.CreateDirectory(NinjaTrader.Core.Globals.UserDataDir);

		Instrument instrument = new Instrument { FullName = "ES 03-27", MasterInstrument = new MasterInstrument { Name = "ES", Description = "E-mini S&P 500", TickSize = 0.25, PointValue = 50 } };
		Account account = new Account { Name = "Sim101", DisplayName = "Sim101", Connection = new Connection { Status = ConnectionStatus.Connected } };
		Account.All.Add(account);
		Bars bars = new Bars { BarsPeriod = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 } };

		// The chart window: the chart control beside Chart Trader, in a window with one tab.
		ChartControl chartControl = new ChartControl { ChartPanel = new ChartPanel { W = 800, H = 500 }, ChartBars = new ChartBars { Bars = bars } };
		ChartScale chartScale = new ChartScale { ChartPanel = chartControl.ChartPanel, MinValue = 4990, MaxValue = 5030 };
		Grid traderGrid = new Grid();
		traderGrid.Children.Add(new QuantityUpDown { Value = 1 });
		ChartTrader chartTrader = new ChartTrader { Content = traderGrid, Width = 300 };
		AutomationProperties.SetAutomationId(chartTrader, Localization.UiStrings.SY());
		AccountSelector selector = new AccountSelector { SelectedAccount = account };
		AutomationProperties.SetAutomationId(selector, "ChartWindowLevelUserControlAccount");
		TabControl tabs = new TabControl();
		tabs.Items.Add(new TabItem { Content = new ChartTab { ChartControl = chartControl } });
		DockPanel dock = new DockPanel();
		DockPanel.SetDock(selector, Dock.Top);
		DockPanel.SetDock(chartTrader, Dock.Right);
		dock.Children.Add(selector);
		dock.Children.Add(chartTrader);
		dock.Children.Add(chartControl);
		Chart chart = new Chart { Caption = "Chart", MainTabControl = tabs, Content = dock, Width = 1200, Height = 700 };
		chart.Show();

		// The indicator, created through the generated factory, moved through its states.
		FuseTrader_Pro indicator = new Indicator().FuseTrader_Pro(bars.Close);
		indicator.Instrument = instrument;
		indicator.Bars = bars;
		indicator.ChartControl = chartControl;
		indicator.ChartPanel = chartControl.ChartPanel;
		indicator.ChartBars = chartControl.ChartBars;
		indicator.SetState(State.SetDefaults);
		indicator.SetState(State.Configure);

		// As in NinjaTrader: the history is loaded by DataLoaded, OnBarUpdate runs over it in Historical, and the
		// script goes through Transition to Realtime.
		DateTime time = DateTime.Now.AddMinutes(-30);
		double price = 5000;
		for (int i = 0; i < 20; i++)
		{
			price += i % 3 == 0 ? -1.25 : 1;
			bars.Add(time.AddMinutes(i), price, 100 + i, price + 1, price - 1);
		}
		indicator.SetState(State.DataLoaded);
		indicator.SetState(State.Historical);
		for (int i = 0; i < bars.Count; i++)
			indicator.Update();
		indicator.SetState(State.Transition);
		indicator.SetState(State.Realtime);

		using (SharpDX.Direct2D1.Factory d2d = new SharpDX.Direct2D1.Factory())
		using (SharpDX.WIC.ImagingFactory wic = new SharpDX.WIC.ImagingFactory())
		using (SharpDX.WIC.Bitmap bitmap = new SharpDX.WIC.Bitmap(wic, 800, 500, SharpDX.WIC.PixelFormat.Format32bppPBGRA, SharpDX.WIC.BitmapCreateCacheOption.CacheOnLoad))
		using (SharpDX.Direct2D1.WicRenderTarget target = new SharpDX.Direct2D1.WicRenderTarget(d2d, bitmap, new SharpDX.Direct2D1.RenderTargetProperties()))
		{
			indicator.RenderTarget = target;
			for (int i = 0; i < 3; i++)
			{
				price += 0.25;
				bars.Add(time.AddMinutes(20 + i), price, 50, price + 0.5, price - 0.5);
				indicator.Update();
				indicator.Update(new MarketDataEventArgs { MarketDataType = MarketDataType.Bid, Price = price - 0.25, Volume = 12, Time = DateTime.Now });
				indicator.Update(new MarketDataEventArgs { MarketDataType = MarketDataType.Ask, Price = price, Volume = 9, Time = DateTime.Now });
				indicator.Update(new MarketDataEventArgs { MarketDataType = MarketDataType.Last, Price = price, Volume = 1, Time = DateTime.Now });
				Pump(TimeSpan.FromMilliseconds(500));
				target.BeginDraw();
				indicator.Render(chartControl, chartScale);
				target.EndDraw();
			}
			Pump(TimeSpan.FromSeconds(2));
			indicator.OnRenderTargetChanged();
		}

		// A Market Analyzer column forwards to the same generated factory.
		MarketAnalyzerColumn column = new MarketAnalyzerColumn { Input = bars.Close };
		Console.WriteLine("Market Analyzer column indicator: " + (column.FuseTrader_Pro() != null));

		indicator.SetState(State.Terminated);
		Pump(TimeSpan.FromMilliseconds(500));
		chart.Close();
	}

	/// <summary>Runs the window's dispatcher for a while, as NinjaTrader's UI thread would.</summary>
	private static void Pump(TimeSpan duration)
	{
		DispatcherFrame frame = new DispatcherFrame();
		DispatcherTimer timer = new DispatcherTimer { Interval = duration };
		timer.Tick += (sender, e) => { timer.Stop(); frame.Continue = false; };
		timer.Start();
		Dispatcher.PushFrame(frame);
	}
}
