// Stand-in for NinjaTrader 8's API (NinjaTrader.NinjaScript): the NinjaScript base the indicator derives from,
// its states, series and the window search helper. NinjaTrader is the host program that loads the indicator and
// drives these members; this holds only the members the code calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript
{
	public enum State { Undefined, SetDefaults, Configure, Active, DataLoaded, Historical, Transition, Realtime, Terminated, Finalized }
	public enum Calculate { OnBarClose, OnEachTick, OnPriceChange }
	public enum Priority { High, Low, Medium }

	public interface ISeries<T>
	{
		T this[int barsAgo] { get; }
		int Count { get; }
	}

	/// <summary>A series over a list that the host fills, oldest value first; [0] is the bar being processed.</summary>
	public class Series<T> : ISeries<T>
	{
		private readonly List<T> values = new List<T>();
		private readonly Func<int> currentBar;
		public Series(Func<int> currentBar) { this.currentBar = currentBar; }
		public T this[int barsAgo] { get { return values[currentBar() - barsAgo]; } }
		public int Count { get { return values.Count; } }
		public void Add(T value) { values.Add(value); }
		public T GetValueAt(int barIndex) { return values[barIndex]; }
	}

	public static class NinjaScript
	{
		public static event Action<string, LogLevel> Logged;
		public static void Log(string message, LogLevel level) { Logged?.Invoke(message, level); }
	}

	public static class Extensions
	{
		/// <summary>The first element below the root (logical, then visual tree) whose automation id was set to the given one.</summary>
		public static DependencyObject FindFirst(this DependencyObject root, string id)
		{
			if (root == null || id == null) return null;
			Queue<DependencyObject> queue = new Queue<DependencyObject>();
			HashSet<DependencyObject> seen = new HashSet<DependencyObject>();
			queue.Enqueue(root);
			while (queue.Count > 0)
			{
				DependencyObject d = queue.Dequeue();
				if (!seen.Add(d)) continue;
				if (d != root && Equals(d.ReadLocalValue(AutomationProperties.AutomationIdProperty), id)) return d;
				foreach (object child in LogicalTreeHelper.GetChildren(d))
					if (child is DependencyObject c) queue.Enqueue(c);
				if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
					for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) queue.Enqueue(VisualTreeHelper.GetChild(d, i));
			}
			return null;
		}
	}

	public abstract class NinjaScriptBase
	{
		public static event Action<string> Output;

		public string Name { get; set; }
		public string Description { get; set; }
		public Calculate Calculate { get; set; }
		public State State { get; private set; }
		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }
		public bool IsDataSeriesRequired { get; set; }
		public NinjaScriptBase Parent { get; set; }
		public Instrument Instrument { get; set; }
		public Bars Bars { get; set; }
		public BarsPeriod BarsPeriod { get { return Bars?.BarsPeriod; } }
		public double TickSize { get { return Instrument?.MasterInstrument?.TickSize ?? 0; } }
		public int CurrentBar { get { return Bars?.CurrentBar ?? -1; } }
		public bool IsFirstTickOfBar { get; private set; }
		public ISeries<double> Input { get; set; }
		public ISeries<double> Close { get { return Bars?.Close; } }
		public ISeries<double> Volume { get { return Bars?.Volume; } }
		public ISeries<double> High { get { return Bars?.High; } }
		public ISeries<double> Low { get { return Bars?.Low; } }
		public ISeries<DateTime>[] Times { get { return Bars == null ? null : new ISeries<DateTime>[] { Bars.Time }; } }

		/// <summary>The host moves a script through its states with this.</summary>
		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		/// <summary>The host calls this for each bar or tick: it moves to the next bar when one was added since.</summary>
		public void Update()
		{
			IsFirstTickOfBar = Bars != null && Bars.CurrentBar < Bars.Count - 1;
			if (IsFirstTickOfBar) Bars.CurrentBar++;
			OnBarUpdate();
		}

		/// <summary>The host calls this for each quote or trade.</summary>
		public void Update(MarketDataEventArgs marketData) { OnMarketData(marketData); }

		protected virtual void OnStateChange() { }
		protected virtual void OnBarUpdate() { }
		protected virtual void OnMarketData(MarketDataEventArgs marketDataUpdate) { }

		public void Print(object value) { Output?.Invoke(value?.ToString()); }

		public void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds, Brush backBrush, Brush foreBrush)
		{
			Print(id + " " + priority + " " + message);
		}

		public void TriggerCustomEvent(Action<object> customEvent, object state) { customEvent(state); }

		public bool EqualsInput(ISeries<double> input) { return ReferenceEquals(Input, input); }
	}
}
