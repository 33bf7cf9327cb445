// Stand-in for NinjaTrader 8's API (NinjaTrader.Gui.NinjaScript): the render base of chart indicators.
// NinjaTrader is the host program: it sets the chart members and calls OnRender and OnRenderTargetChanged;
// this holds only the members the code calls.
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Gui.NinjaScript
{
	public abstract class IndicatorRenderBase : NinjaScriptBase
	{
		public ChartControl ChartControl { get; set; }
		public ChartPanel ChartPanel { get; set; }
		public ChartBars ChartBars { get; set; }
		public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }

		protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }
		public virtual void OnRenderTargetChanged() { }

		/// <summary>The host calls this to draw the indicator on the chart.</summary>
		public void Render(ChartControl chartControl, ChartScale chartScale) { OnRender(chartControl, chartScale); }
	}
}
