#region Using declarations
using System;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.FuseShared;
using DxFactory = SharpDX.DirectWrite.Factory;
using DxTextFormat = SharpDX.DirectWrite.TextFormat;
using DxTextLayout = SharpDX.DirectWrite.TextLayout;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		#region Bar update and rendering

		/// <summary>Creation ticks of the label and handle formats, for IsTextFormatExpired.</summary>
		private int labelFormatTick;
		private int handleFormatTick;

		protected override void OnBarUpdate()
		{
			// The price line and the order helpers fall back to this close when no quote is known.
			lastPrice = Close[0];
			// A breakout entry is placed beyond the high or low of the bar before the current one.
			if (CurrentBar >= 1)
				PreviousBar = new BarSnapshot(Close[1], Volume[1], Times[0][1]) { High = High[1], Low = Low[1] };
			// The counter text and fill are computed here; the refresh tick shows them.
			UpdateCounterValues();
			// The tick and bar trails move the stop as prices and bars arrive.
			if (State == State.Realtime)
				TrailStop();
		}

		protected override void OnMarketData(NinjaTrader.Data.MarketDataEventArgs marketDataUpdate)
		{
			// The quote the panel and the click orders read: the last trade (LastTradePrice), the bid
			// (BidPrice) and the ask (AskPrice) with their sizes.
			if (marketDataUpdate.MarketDataType == NinjaTrader.Data.MarketDataType.Last)
				LastTradePrice = marketDataUpdate.Price;
			else if (marketDataUpdate.MarketDataType == NinjaTrader.Data.MarketDataType.Bid)
			{
				BidPrice = marketDataUpdate.Price;
				BidSize = (int)marketDataUpdate.Volume;
			}
			else if (marketDataUpdate.MarketDataType == NinjaTrader.Data.MarketDataType.Ask)
			{
				AskPrice = marketDataUpdate.Price;
				AskSize = (int)marketDataUpdate.Volume;
			}
			// The latency row: the time of the last tick, and the session's largest delay between a
			// tick's own time and the clock, in milliseconds (MaxTickDelayMs).
			lastLatencyCheck = DateTime.Now;
			MaxTickDelayMs = Math.Max(MaxTickDelayMs, (NinjaTrader.Core.Globals.Now - marketDataUpdate.Time).TotalMilliseconds);
		}

		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			// The mouse handlers convert between y and price with the scale of the last frame.
			this.chartScale = chartScale;
			// Each part has its own catch, so one failure does not hide the rest. The watermark is
			// drawn first so everything else lies over it, and the news lines last so their tooltip
			// lies over everything.
			try { DrawWatermark(); } catch { }
			try { DrawPriceLine(chartControl, chartScale); } catch { }
			UpdateIconAnchor();
			try { DrawLabels(chartControl, chartScale); } catch { }
			try { RenderOverlay(chartControl, chartScale); } catch { }
			try { DrawNewsLines(chartControl, chartScale); } catch { }
		}

		/// <summary>
		/// Draws watermarkText at the panel's top-left corner, moved in by the padding settings,
		/// in WmBrush at WmOpacity percent.
		/// </summary>
		private void DrawWatermark()
		{
			if (!WmEnabled || string.IsNullOrEmpty(watermarkText) || RenderTarget == null || ChartPanel == null)
				return;
			DxFactory factory = NinjaTrader.Core.Globals.DirectWriteFactory;
			if (factory == null)
				return;
			DxTextFormat textFormat = GetWatermarkTextFormat(factory,
				WmBold ? SharpDX.DirectWrite.FontWeight.Bold : SharpDX.DirectWrite.FontWeight.Normal,
				WmItalic ? SharpDX.DirectWrite.FontStyle.Italic : SharpDX.DirectWrite.FontStyle.Normal);
			using (DxTextLayout layout = new DxTextLayout(factory, watermarkText, textFormat, ChartPanel.W, ChartPanel.H))
			{
				RenderTarget.DrawTextLayout(new SharpDX.Vector2(ChartPanel.X + WmPaddingLeft, ChartPanel.Y + WmPaddingTop), layout, GetCachedBrush(wmColor4, WmOpacity));
			}
		}

		#endregion

		#region Text helpers

		/// <summary>
		/// A cached text format, made again once IsTextFormatExpired says so. The label, handle
		/// and title formats each keep theirs in their own field and creation tick.
		/// </summary>
		private DxTextFormat GetTextFormat(DxFactory factory, ref DxTextFormat format, ref int tick, SharpDX.DirectWrite.FontWeight weight, float size)
		{
			if (format != null && !IsTextFormatExpired(format, ref tick))
				return format;

			format?.Dispose();
			format = FuseFonts.CreateTextFormat(factory, weight, size);
			tick = Environment.TickCount;
			PrintFontFallbackWarning(format);
			return format;
		}

		/// <summary>
		/// The price label format: 11 px, bold when LabelFontBold is set. LabelFontSize is for the
		/// WPF previews only.
		/// </summary>
		private DxTextFormat GetPriceLabelTextFormat(DxFactory factory)
		{
			return GetTextFormat(factory, ref PriceLabelTextFormat, ref labelFormatTick, LabelFontBold ? SharpDX.DirectWrite.FontWeight.Bold : SharpDX.DirectWrite.FontWeight.Normal, 11f);
		}

		/// <summary>
		/// The format of the entry, stop and target handles: bold 11 px, as the WPF badge text.
		/// </summary>
		private DxTextFormat GetHandleTextFormat(DxFactory factory)
		{
			return GetTextFormat(factory, ref HandleTextFormat, ref handleFormatTick, SharpDX.DirectWrite.FontWeight.Bold, 11f);
		}

		private double MeasureTextWidth(DxFactory factory, DxTextFormat textFormat, string text)
		{
			using (DxTextLayout layout = new DxTextLayout(factory, text, textFormat, float.MaxValue, float.MaxValue))
			{
				return layout.Metrics.WidthIncludingTrailingWhitespace;
			}
		}

		/// <summary>
		/// Fills a width by height box whose left edge is x and whose vertical centre is centerY,
		/// at opacity percent, and writes the text in it, white when no text colour is given. A
		/// bordered box gets a 1 px outline inside its edge. Centred text sits in the middle;
		/// otherwise it starts 6 px in. Returns the box in the drawing coordinates, which the
		/// mouse handlers hit-test as chart-control coordinates.
		/// </summary>
		private System.Windows.Rect DrawLabelBox(DxFactory factory, DxTextFormat textFormat, string text, double x, double centerY,
			double height, double width, SharpDX.Color4 fillColor, int opacity, SharpDX.Color4? textColor, bool bordered, bool centered)
		{
			float left = (float)x;
			float top = (float)(centerY - height / 2d);
			RenderTarget.FillRectangle(new SharpDX.RectangleF(left, top, (float)width, (float)height), GetCachedBrush(fillColor, opacity));
			if (bordered)
				RenderTarget.DrawRectangle(new SharpDX.RectangleF(left + 0.5f, top + 0.5f, (float)width - 1f, (float)height - 1f), GetCachedBrush(borderColor, 100), 1f);

			using (DxTextLayout layout = new DxTextLayout(factory, text, textFormat, (float)width, (float)height))
			{
				layout.TextAlignment = centered ? SharpDX.DirectWrite.TextAlignment.Center : SharpDX.DirectWrite.TextAlignment.Leading;
				layout.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
				RenderTarget.DrawTextLayout(new SharpDX.Vector2(centered ? left : left + 6f, top), layout, GetCachedBrush(textColor ?? defaultTextColor, 100));
			}
			return new System.Windows.Rect(x, centerY - height / 2d, width, height);
		}

		#endregion
	}
}
