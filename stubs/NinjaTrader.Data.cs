// Stand-in for NinjaTrader 8's API (NinjaTrader.Data): bars, their period, trading hours and the session iterator.
// NinjaTrader is the host program that loads the indicator and supplies its data; this holds only the members
// the code calls.
using System;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Data
{
	public enum MarketDataType { Ask, Bid, Last }

	public class MarketDataEventArgs : EventArgs
	{
		public MarketDataType MarketDataType { get; set; }
		public double Price { get; set; }
		public long Volume { get; set; }
		public DateTime Time { get; set; }
	}

	public enum BarsPeriodType { Tick, Volume, Range, Second, Minute, Day, Week, Month, Year, Volumetric, HeikenAshi, LineBreak }

	public class BarsPeriod
	{
		public BarsPeriodType BarsPeriodType { get; set; }
		public int Value { get; set; }
		public BarsPeriodType BaseBarsPeriodType { get; set; }
		public int BaseBarsPeriodValue { get; set; }
	}

	/// <summary>A daily session that ends at SessionEnd in the given time zone's clock.</summary>
	public class TradingHours
	{
		public TimeSpan SessionEnd { get; set; } = TimeSpan.FromHours(17);
	}

	/// <summary>Bars the host adds one by one; index 0 is the oldest. CurrentBar is the bar being processed, -1 before the first.</summary>
	public class Bars
	{
		public BarsPeriod BarsPeriod { get; set; }
		public TradingHours TradingHours { get; set; } = new TradingHours();
		public Series<DateTime> Time { get; }
		public Series<double> Close { get; }
		public Series<double> Volume { get; }
		public Series<double> High { get; }
		public Series<double> Low { get; }
		public int TickCount { get; set; }
		public int CurrentBar { get; set; } = -1;
		public int Count { get { return Close.Count; } }

		public Bars()
		{
			Time = new Series<DateTime>(() => CurrentBar);
			Close = new Series<double>(() => CurrentBar);
			Volume = new Series<double>(() => CurrentBar);
			High = new Series<double>(() => CurrentBar);
			Low = new Series<double>(() => CurrentBar);
		}

		public void Add(DateTime time, double close, double volume, double high, double low)
		{
			Time.Add(time);
			Close.Add(close);
			Volume.Add(volume);
			High.Add(high);
			Low.Add(low);
		}

		public DateTime GetTime(int index) { return Time.GetValueAt(index); }
	}

	public class SessionIterator
	{
		private readonly Bars bars;
		public DateTime ActualSessionEnd { get; private set; }

		public SessionIterator(Bars bars) { this.bars = bars; }

		public bool GetNextSession(DateTime time, bool includesEndTimeStamp)
		{
			DateTime end = time.Date + bars.TradingHours.SessionEnd;
			if (end < time || (!includesEndTimeStamp && end == time)) end = end.AddDays(1);
			ActualSessionEnd = end;
			return true;
		}
	}
}
