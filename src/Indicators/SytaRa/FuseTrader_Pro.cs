/*
 * Part of a NinjaTrader chart indicator class. It answers halted-account queries against static
 * name sets that all instances share, reading them under fileLock. It caches Direct2D brushes,
 * stroke styles and DirectWrite text formats tied to the current RenderTarget, uses them to draw a
 * horizontal price line, and throws them away when the render target changes. OnStateChange fills
 * property defaults, then copies settings into panel fields and runs a chain of loaders in
 * separate try blocks, and on termination tears down timers, subscriptions, windows and chart
 * hooks, mostly by posting work to the chart dispatcher. The generated block at the end reuses one
 * indicator instance per input series.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.FuseShared;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.SytaRa;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using UiStrings = Localization.UiStrings;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		/// <summary>
		/// Instance shortcut that checks the account held in the account field.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		private bool IsCurrentAccountHalted() { return IsAccountHalted(account); }

		/// <summary>
		/// A null account, or one with a null or empty Name, counts as not halted. haltedAccounts
		/// is static and shared by every instance, so the lookup holds fileLock.
		/// </summary>
		private static bool IsAccountHalted(Account acct)
		{
			if (acct == null || string.IsNullOrEmpty(acct.Name)) return false;
			lock (fileLock) { return haltedAccounts.Contains(acct.Name); }
		}

		[System.Runtime.CompilerServices.SpecialName]
		private bool IsCurrentAccountTargetHalted() { return IsAccountTargetHalted(account); }

		/// <summary>
		/// Same rules as IsAccountHalted, but it reads the separate targetHaltedAccounts set.
		/// </summary>
		private static bool IsAccountTargetHalted(Account acct)
		{
			if (acct == null || string.IsNullOrEmpty(acct.Name)) return false;
			lock (fileLock) { return targetHaltedAccounts.Contains(acct.Name); }
		}

		/// <summary>
		/// Returns the haltedAccounts names for which filter.MatchesSet returns true, with Expected
		/// set to targetHalted. ToArray runs inside the lock, so the caller gets a snapshot it can
		/// walk without holding fileLock.
		/// </summary>
		private static string[] FilterAccountNames(bool targetHalted)
		{
			AccountNameFilter filter = new AccountNameFilter();
			filter.Expected = targetHalted;
			lock (fileLock) { return haltedAccounts.Where(filter.MatchesSet).ToArray(); }
		}

		/// <summary>
		/// Freezing makes the WPF brush immutable, so it can be read from threads other than the
		/// one that made it.
		/// </summary>
		private static SolidColorBrush CreateSolidBrush(byte red, byte green, byte blue)
		{
			SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// A brush that is not a SolidColorBrush, null included, becomes gray. Each 0..255 channel
		/// is divided by 255, so R 255 gives 1.0 and R 0x99 (153) gives 0.6.
		/// </summary>
		private static SharpDX.Color4 ToColor4(Brush brush)
		{
			Color color = (brush as SolidColorBrush)?.Color ?? Colors.Gray;
			return new SharpDX.Color4(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
		}

		private SharpDX.Direct2D1.SolidColorBrush GetCachedBrush(SharpDX.Color4 color, int opacityPercent = 100)
		{
			// Alpha is scaled by the percentage opacityPercent and clamped to 0..255. The division is integer
			// and comes after the multiply: alpha 1.0 at opacityPercent 40 gives 255 * 40 / 100 = 102.
			byte alpha = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(color.Alpha * 255f) * opacityPercent / 100));
			// RGB is rounded back to bytes only to build the cache key. The brush itself is made
			// from the original float channels.
			byte red = (byte)Math.Round(color.Red * 255f);
			byte green = (byte)Math.Round(color.Green * 255f);
			byte blue = (byte)Math.Round(color.Blue * 255f);
			// The key packs alpha, red, green and blue into one int. Opaque red at 100 percent
			// gives 0xFFFF0000, and colors that round to the same four bytes share one brush.
			int key = (alpha << 24) | (red << 16) | (green << 8) | blue;
			SharpDX.Direct2D1.SolidColorBrush brush;
			// An entry disposed elsewhere is not returned. It is rebuilt and overwrites the old
			// slot.
			if (brushCache.TryGetValue(key, out brush) && !brush.IsDisposed)
				return brush;
			// The brush belongs to the current RenderTarget and lives in brushCache until
			// DisposeRenderResources disposes and clears it.
			brush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(color.Red, color.Green, color.Blue, alpha / 255f));
			brushCache[key] = brush;
			return brush;
		}

		/// <summary>
		/// The cached format is reused only while WmBold, WmItalic and WmFontSize match the values
		/// stored at build time and the format has not expired. The weight and style arguments are
		/// not compared, so callers must pass values that agree with WmBold and WmItalic.
		/// </summary>
		private SharpDX.DirectWrite.TextFormat GetWatermarkTextFormat(SharpDX.DirectWrite.Factory factory, SharpDX.DirectWrite.FontWeight weight, SharpDX.DirectWrite.FontStyle style)
		{
			if (WatermarkTextFormat != null
				&& IsWatermarkFormatBold == WmBold && IsWatermarkFormatItalic == WmItalic && labelFormatSize == WmFontSize
				&& !IsTextFormatExpired(WatermarkTextFormat, ref WatermarkFormatTick))
				return WatermarkTextFormat;

			// The old format is disposed before it is replaced, so each rebuild leaves only one
			// live format.
			WatermarkTextFormat?.Dispose();
			WatermarkTextFormat = FuseFonts.CreateTextFormat(factory, weight, style, WmFontSize);
			IsWatermarkFormatBold = WmBold;
			IsWatermarkFormatItalic = WmItalic;
			labelFormatSize = WmFontSize;
			// Sets the creation time that IsTextFormatExpired measures against.
			WatermarkFormatTick = Environment.TickCount;
			PrintFontFallbackWarning(WatermarkTextFormat);
			return WatermarkTextFormat;
		}

		/// <summary>
		/// A null format, or one whose family name equals UiStrings.Mn(), never expires. Any other
		/// family is rebuilt once 5000 ms have passed. Created at tick 1000 and checked at 6500,
		/// the difference is 5500, so it expires. Int subtraction also keeps the difference right
		/// when TickCount wraps.
		/// </summary>
		private static bool IsTextFormatExpired(SharpDX.DirectWrite.TextFormat format, ref int createdTicks)
		{
			if (format == null || format.FontFamilyName == UiStrings.Mn())
				return false;
			return (Environment.TickCount - createdTicks) >= 5000;
		}

		private void PrintFontFallbackWarning(SharpDX.DirectWrite.TextFormat format)
		{
			// IsFontFallbackReported is set on the first warning, so the fallback notice prints at most once
			// per instance.
			if (format == null || IsFontFallbackReported || format.FontFamilyName == UiStrings.Mn())
				return;
			IsFontFallbackReported = true;
			// Any exception from Print is swallowed so that a render pass is not cut short by
			// logging.
			try
			{
				// The message adds the family actually chosen and FuseFonts.LastError, or a fixed
				// text from UiStrings.mC() when LastError is null.
				Print(UiStrings.mB() + format.FontFamilyName
					+ UiStrings.mb() + (FuseFonts.LastError ?? UiStrings.mC()));
			}
			catch { }
		}

		/// <summary>
		/// Shares the TooltipTextFormat field and TooltipFormatTick with the tooltip, at normal
		/// weight and 12 points.
		/// </summary>
		private SharpDX.DirectWrite.TextFormat GetLabelTextFormat(SharpDX.DirectWrite.Factory factory)
		{
			return GetTextFormat(factory, ref TooltipTextFormat, ref TooltipFormatTick, SharpDX.DirectWrite.FontWeight.Normal, 12f);
		}

		/// <summary>
		/// Holds one cached stroke style. Asking for a different dash style disposes it and builds
		/// a new one from the render target's factory.
		/// </summary>
		private SharpDX.Direct2D1.StrokeStyle GetDashStrokeStyle(SharpDX.Direct2D1.DashStyle style)
		{
			if (SolidStrokeStyle != null && !SolidStrokeStyle.IsDisposed && dashStyle == style)
				return SolidStrokeStyle;
			SolidStrokeStyle?.Dispose();
			SolidStrokeStyle = new SharpDX.Direct2D1.StrokeStyle(RenderTarget.Factory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = style });
			dashStyle = style;
			return SolidStrokeStyle;
		}

		private SharpDX.Direct2D1.StrokeStyle GetHelperStrokeStyle(DashStyleHelper style)
		{
			// Returning null lets DrawLine use its default solid stroke, so a solid line creates
			// no stroke object.
			if (style == DashStyleHelper.Solid) return null;   // native default = solid
			if (DashedStrokeStyle != null && !DashedStrokeStyle.IsDisposed && dashHelper == style)
				return DashedStrokeStyle;
			DashedStrokeStyle?.Dispose();
			SharpDX.Direct2D1.DashStyle dxStyle;
			switch (style)
			{
				case DashStyleHelper.Dot: dxStyle = SharpDX.Direct2D1.DashStyle.Dot; break;
				case DashStyleHelper.DashDotDot: dxStyle = SharpDX.Direct2D1.DashStyle.DashDotDot; break;
				case DashStyleHelper.DashDot: dxStyle = SharpDX.Direct2D1.DashStyle.DashDot; break;
				case DashStyleHelper.Dash: dxStyle = SharpDX.Direct2D1.DashStyle.Dash; break;
				// Any DashStyleHelper value not listed maps to a solid Direct2D dash style.
				default: dxStyle = SharpDX.Direct2D1.DashStyle.Solid; break;
			}
			DashedStrokeStyle = new SharpDX.Direct2D1.StrokeStyle(RenderTarget.Factory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = dxStyle });
			// dashHelper records which helper style the cached stroke was built for. It is reset
			// to -1 on dispose, so no real style matches until a rebuild.
			dashHelper = style;
			return DashedStrokeStyle;
		}

		/// <summary>
		/// Draws one horizontal line at the last price, from the current bar, or from the panel's
		/// left edge when PriceLineExtendFull is set, to the panel's right edge.
		/// </summary>
		private void DrawPriceLine(NinjaTrader.Gui.Chart.ChartControl chartControl, NinjaTrader.Gui.Chart.ChartScale chartScale)
		{
			if (!PriceLineEnabled || chartScale == null || RenderTarget == null || ChartPanel == null || CurrentBar < 0)
				return;
			// lastPrice wins when it is positive, otherwise the current bar's close is used. If
			// both are 0 or below, nothing is drawn.
			double price = lastPrice > 0.0 ? lastPrice : Close[0];
			if (price <= 0.0)
				return;
			float y = chartScale.GetYByValue(price);
			// Prices whose y falls outside the panel's vertical span are skipped and not clipped.
			if (y < ChartPanel.Y || y > ChartPanel.Y + ChartPanel.H)
				return;
			float right = ChartPanel.X + ChartPanel.W;
			float left;
			if (PriceLineExtendFull)
				left = ChartPanel.X;
			else
			{
				if (ChartBars == null) return;
				left = chartControl.GetXByBarIndex(ChartBars, CurrentBar);
			}
			// When the current bar's x lies past the right edge, the line starts at the panel's
			// left edge, which gives a full-width line.
			if (left > right) left = ChartPanel.X;
			SharpDX.Direct2D1.SolidColorBrush brush = GetCachedBrush(priceLineColor, 100);
			SharpDX.Direct2D1.StrokeStyle strokeStyle = GetHelperStrokeStyle(PriceLineDashStyle);
			RenderTarget.DrawLine(new SharpDX.Vector2(left, y), new SharpDX.Vector2(right, y), brush, PriceLineWidth, strokeStyle);
		}

		/// <summary>
		/// Sizes are reset to -1, which no real font size matches, so the next getter call builds a
		/// new format.
		/// </summary>
		private void DisposeTextFormats()
		{
			WatermarkTextFormat?.Dispose(); WatermarkTextFormat = null; labelFormatSize = -1f;
			PriceLabelTextFormat?.Dispose(); PriceLabelTextFormat = null; smallTextFormatSize = -1f;
			HandleTextFormat?.Dispose(); HandleTextFormat = null;
			TooltipTextFormat?.Dispose(); TooltipTextFormat = null;
		}

		/// <summary>
		/// The cast -1 values are sentinels that match no real dash style, so both stroke getters
		/// rebuild on their next call.
		/// </summary>
		private void DisposeRenderResources()
		{
			foreach (System.Collections.Generic.KeyValuePair<int, SharpDX.Direct2D1.SolidColorBrush> entry in brushCache)
			{
				if (entry.Value != null && !entry.Value.IsDisposed) entry.Value.Dispose();
			}
			brushCache.Clear();
			if (SolidStrokeStyle != null && !SolidStrokeStyle.IsDisposed) SolidStrokeStyle.Dispose();
			SolidStrokeStyle = null;
			dashStyle = (SharpDX.Direct2D1.DashStyle)(-1);
			if (DashedStrokeStyle != null && !DashedStrokeStyle.IsDisposed) DashedStrokeStyle.Dispose();
			DashedStrokeStyle = null;
			dashHelper = (DashStyleHelper)(-1);
			if (AccentStrokeStyle != null && !AccentStrokeStyle.IsDisposed) AccentStrokeStyle.Dispose();
			AccentStrokeStyle = null;
		}

		/// <summary>
		/// Direct2D brushes and stroke styles belong to the render target that made them. Dropping
		/// them here makes each getter rebuild against the new RenderTarget. Any failure while
		/// disposing is swallowed.
		/// </summary>
		public override void OnRenderTargetChanged()
		{
			DisposeTextFormats();
			try { DisposeRenderResources(); } catch { }
		}

		#region OnStateChange

		/// <summary>
		/// Drives the indicator through NinjaTrader's lifecycle: defaults, configuration, data
		/// loading, historical and realtime transitions, and termination.
		/// </summary>
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description = UiStrings.mc();
				Name = UiStrings.mD();
				// OnEachTick calls bar updates on every incoming tick, not only when a bar closes.
				Calculate = Calculate.OnEachTick;
				IsOverlay = true;
				DisplayInDataBox = false;
				PaintPriceMarkers = false;
				IsSuspendedWhileInactive = true;

				BtnFontName = UiStrings.MP();
				BtnFontSize = 12;
				BtnBold = true;
				PanelNativeFont = true;

				BE1 = 1;
				BE2 = 5;
				BE3 = 20;
				MaxLossTicks = 200;
				Target1 = 10;
				Target2 = 30;

				SmartCandlesBack = 1;
				SmartOffsetTicks = 2;

				LabelFontName = UiStrings.md();
				LabelFontSize = 11;
				LabelFontBold = true;
				LabelBgOpacity = 100;
				LabelOffsetRightPct = 60.0;
				LabelVerticalOffset = -1;

				PriceLabelShowPrice = false;

				PriceLabelShowCurrency = true;
				PriceLabelShowTicks          = false;
				PriceLabelShowPoints         = false;
				PriceLabelShowQty            = false;
				PriceLabelPrefixStyle        = FTPPriceLabelPrefixStyle.Short;
				InheritNativeBadgeColor = false;

				// ---------------- Color defaults ----------------
				ColorPT = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0x00));
				ColorSL = new SolidColorBrush(Color.FromRgb(0xB3, 0x00, 0x00));
				ColorStop = new SolidColorBrush(Color.FromRgb(0xB3, 0x00, 0x00));
				ColorLimit = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0x00));
				CancelPendingBrush = new SolidColorBrush(Color.FromRgb(0xB0, 0x82, 0x2E));

				EnableDragSLPT = true;
				ColorSLHandle = new SolidColorBrush(Color.FromRgb(0xB3, 0x00, 0x00));
				ColorPTHandle = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0x00));
				ColorDragInvalid = Brushes.OrangeRed;
				DragHandleOffsetPct = 40.0;
				DragHandlePadV = 5;
				DragVerticalGapPx = 4;

				MinOrderDistanceTicks = 4;
				MarketBarBySize = false;

				ShowLatencyInPanel = true;
				LatencyTerminology = FTPLatencyTerminology.Actionable;
				LatencyContentStyle = FTPLatencyContent.StatusAndLatency;
				LatencyOptimalColor  = Brushes.ForestGreen;
				LatencyStableColor   = Brushes.OliveDrab;
				LatencyDegradedColor = Brushes.DarkOrange;
				LatencyCriticalColor = Brushes.Firebrick;

				CounterFontSize            = 36;
				CounterProgressHeight      = 12;
				CounterShowBarSizeLabel    = true;
				CounterDimWhenFlat         = true;
				CounterCountUp             = false;
				CounterNormalColor        = Brushes.Silver;
				CounterNormalBackColor    = new SolidColorBrush(Color.FromArgb(0xD7, 0x0F, 0x0F, 0x0F));
				CounterNormalBarColor     = new SolidColorBrush(Color.FromRgb(0x4A, 0x45, 0x50));
				CounterAlertTextColor     = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x8C));
				CounterUrgentTextColor    = new SolidColorBrush(Color.FromRgb(0xE8, 0x56, 0x4A));
				HardLockBackgroundBrush   = new SolidColorBrush(Color.FromArgb(0xDC, 0x2A, 0x1A, 0x20));

				EnableCounterTimeAlert      = true;
				CounterTimeAlertLevel       = TimeSpan.FromSeconds(10);
				CounterUrgentVolTickPct     = 12.0;

				PriceLineEnabled    = true;
				PriceLineExtendFull = false;
				PriceLineWidth      = 2;
				DiagnosticsEnabled  = false;
				PriceLineDashStyle  = DashStyleHelper.Dot;
				PriceLineLock       = true;
				PriceLineBrush      = new SolidColorBrush(Color.FromRgb(0x16, 0x70, 0xB9));

				// ---------------- Watermark default ----------------
				WmEnabled         = true;
				WmShowSymbol      = true;
				WmShowTimeframe   = true;
				WmShowExpiry      = false;
				WmShowDescription = false;
				WmShowCustom      = false;
				WmCustomText      = UiStrings.C();
				WmPrefix          = UiStrings.C();
				WmSuffix          = UiStrings.C();
				WmPosition        = FTPWMPosition.TopLeft;
				WmFontSize        = 50;
				WmBold            = true;
				WmItalic          = false;
				WmOpacity         = 20;
				WmBrush           = Brushes.White;
				WmPaddingLeft     = 10;
				WmPaddingTop      = 10;

				AddQty = 1;
				PrevBarOffsetTicks = 1;

				QtyChip1 = 1;
				QtyChip2 = 2;
				QtyChip3 = 3;
				QtyChip4 = 5;

				AddBuyBrush  = new SolidColorBrush(Color.FromRgb(0x12, 0x73, 0x48));
				AddSellBrush = new SolidColorBrush(Color.FromRgb(0x9B, 0x20, 0x2A));

				AutoBETicks  = 20;
				AutoBEOffset = 4;
				AutoBEOffsetMode = FTPAutoBEOffsetMode.Manual;
				AutoBEFeeBufferMini = 1;
				AutoBEFeeBufferMicro = 4;

				VerboseLog = false;
				DebugLogging = false;
				EnableClickOrderHotkey = true;
				ClickOrderModifier     = FTPClickOrderModifier.Shift;

				// This enum value is later cast to int and stored in ActiveOrderCount during
				// DataLoaded.
				ActiveBracketPreset = FTPBracketPreset.Preset4;

				// Each of the five presets has stop ticks and up to three target tick/quantity
				// pairs. The defaults differ only in these numbers.
				BP1_Name = UiStrings.mE();
				BP1_StopTicks = 100;
				BP1_T1Ticks = 40;
				BP1_T1Qty = 1;
				BP1_T2Ticks = 0;
				BP1_T2Qty = 0;
				BP1_T3Ticks = 0;
				BP1_T3Qty = 0;

				BP2_Name = UiStrings.me();
				BP2_StopTicks = 100;
				BP2_T1Ticks = 50;
				BP2_T1Qty = 1;
				BP2_T2Ticks = 100;
				BP2_T2Qty = 1;
				BP2_T3Ticks = 150;
				BP2_T3Qty = 1;

				BP3_Name = UiStrings.mF();
				BP3_StopTicks = 100;
				BP3_T1Ticks = 100;
				BP3_T1Qty = 1;
				BP3_T2Ticks = 0;
				BP3_T2Qty = 0;
				BP3_T3Ticks = 0;
				BP3_T3Qty = 0;

				BP4_Name = UiStrings.mf();
				BP4_StopTicks = 150;
				BP4_T1Ticks = 150;
				BP4_T1Qty = 1;
				BP4_T2Ticks = 0;
				BP4_T2Qty = 0;
				BP4_T3Ticks = 0;
				BP4_T3Qty = 0;

				BP5_Name = UiStrings.mG();
				BP5_StopTicks = 200;
				BP5_T1Ticks = 200;
				BP5_T1Qty = 1;
				BP5_T2Ticks = 0;
				BP5_T2Qty = 0;
				BP5_T3Ticks = 0;
				BP5_T3Qty = 0;

				NewsAlertsEnabled         = true;
				AlertMinutesBefore        = 5;
				NewsAlertShowEur          = true;
				NewsAlertShowUsd          = true;
				NewsAlertShowOther        = false;
				NewsAlertTestMode         = false;

				NewsLinesEnabled            = true;

				NewsLinesShowHighImpact     = true;
				NewsLinesHighImpactColor    = Brushes.Red;
				NewsLinesShowMediumImpact   = true;
				NewsLinesMediumImpactColor  = Brushes.DarkOrange;
				NewsLinesShowLowImpact      = true;
				NewsLinesLowImpactColor     = Brushes.Gray;
				NewsLinesShowEur            = true;
				NewsLinesShowUsd            = true;
				NewsLinesShowOther          = false;
				NewsLinesHidePast           = false;
				NewsLinesWidth              = 1f;
				NewsLinesDashStyle          = FTPNewsLineDashStyle.Dashed;
				NewsLinesBubbleOffsetPx     = 15;

				RedNewsListEnabled = true;

				DisplayUnit                = FTPDisplayUnit.Currency;
				PositionSizingEnabled      = false;
				RiskUsd = 100;
				ManualStopTicks = 20;
				MaxContracts = 10;
				RiskUsdStep                = 5.0;
				DisplayCollapsed           = true;
				PositionSizingCollapsed    = true;
				BarCounterCollapsed        = false;
				StopMgmtCollapsed          = false;
				LockCollapsed              = true;

				// ---------------- Trading-window settings ----------------
				TradingWindowEnabled       = false;
				WindowFromMin              = 885;
				WindowToMin                = 1320;
				WindowExchangeTzId = UiStrings.B();
				UsOpenLockEnabled          = false;
				UsOpenLockDurationMin      = 15;
				NewsAlertLockEnabled       = true;
				NewsAlertLockWindowMinutes = 5;

				// ---------------- Daily-loss-guard settings ----------------
				DcaProtectionEnabled       = true;
				MaxDailyLossUsd            = 250.0;
				MaxDailyLossEnabled        = true;
				MaxPositionContracts       = 4;
				MaxDcaAddsPerTrade         = 2;
				TradePerLossLimitUsd       = 250.0;
				TradePerLossLimitEnabled   = true;
				DailyTargetUsd             = 500.0;
				DailyTargetEnabled         = true;
			}
			else if (State == State.Configure)
			{
				// Failures here are swallowed, so configuration carries on without the watermark
				// or default ticks.
				try
				{
					BuildWatermark();
					EnsureDefaultTicks();
				}
				catch { }
			}
			else if (State == State.DataLoaded)
			{
				try { Print(string.Concat(UiStrings.mg(), Instrument != null ? Instrument.FullName : UiStrings.mH(), UiStrings.mh())); } catch { }
				try
				{
					UpdateCounterMode();
					// Panel fields are working copies seeded from the user properties.
					panelAddQty = AddQty;
					panelAutoBETicks = AutoBETicks;
					ProgressIndex = AutoBEOffset;
					panelLabelOffsetRightPct = LabelOffsetRightPct;
					panelDragHandleOffsetPct = DragHandleOffsetPct;
					// Quick-size chips keep their property order, QtyChip1 first.
					quickSizes = new int[] { QtyChip1, QtyChip2, QtyChip3, QtyChip4 };
					ActiveOrderCount = (int)ActiveBracketPreset;
				}
				catch { }
				try { if (AnyNewsFeatureEnabled()) RefreshNews(); } catch { }
				try { RegisterInstance(); } catch { }
				// Every loader below has its own try block, so one that throws is logged with
				// BuildLogPrefix() and the rest still run in this fixed order.
				try { LoadSettings(); }
				catch (Exception ex) { Print(string.Concat(UiStrings.mI(), BuildLogPrefix(), UiStrings.Mo(), ex.ToString())); }
				try { LoadHaltedAccounts(); }
				catch (Exception ex) { Print(string.Concat(UiStrings.mi(), BuildLogPrefix(), UiStrings.Mo(), ex.ToString())); }
				try { EnsureSettingsFiles(); }
				catch (Exception ex) { Print(string.Concat(UiStrings.mJ(), BuildLogPrefix(), UiStrings.Mo(), ex.ToString())); }
				try { ApplyAdminConfig(); }
				catch (Exception ex) { Print(string.Concat(UiStrings.mj(), BuildLogPrefix(), UiStrings.Mo(), ex.ToString())); }
				try { LoadRiskSettings(); }
				catch (Exception ex) { Print(string.Concat(UiStrings.mK(), BuildLogPrefix(), UiStrings.Mo(), ex.ToString())); }
				try { ApplyLoadedSettings(); }
				catch (Exception ex) { Print(string.Concat(UiStrings.mk(), BuildLogPrefix(), UiStrings.Mo(), ex.ToString())); }
				try { ApplyStoredLicense(); }
				catch (Exception ex) { Print(string.Concat(UiStrings.mL(), BuildLogPrefix(), UiStrings.Mo(), ex.ToString())); }
				try { FinishDataLoaded(); } catch { }
			}
			else if (State == State.Historical)
			{
				// Entering historical processing always schedules a retry tagged with
				// UiStrings.ml().
				ScheduleRetry(UiStrings.ml());
			}
			else if (State == State.Realtime)
			{
				IsOverlayVisible = true;
				// A retry is scheduled only when HeaderGrid has not been built and no trial is
				// active.
				if (HeaderGrid == null && !IsTrialActive)
					ScheduleRetry(UiStrings.mM());
			}
			else if (State == State.Terminated)
			{
				IsRunning = false;
				// The outgoing chartTrader is kept in SecondChartTrader only if that slot is
				// empty. Then chartTrader is cleared.
				if (SecondChartTrader == null)
					SecondChartTrader = chartTrader;
				chartTrader = null;
				try { RefreshTimer?.Dispose(); } catch { }
				RefreshTimer = null;
				try { UnregisterInstance(); } catch { }
				try
				{
					// The trial store is updated with the current UTC time only in the two trial
					// modes.
					if (LicenseMode == FTPLicMode.TrialActive || LicenseMode == FTPLicMode.TrialClosing)
						FTPTrial.Touch(new FTPTrialStore(GetOptionsFilePath()), ReadRegistryValue(), DateTime.UtcNow);
				}
				catch { }
				try
				{
					if (IsClickModeActive && ChartControl != null)
						ChartControl.Dispatcher.InvokeAsync(new Action(EndClickMode));
				}
				catch { }
				// refreshTimer is a different field from RefreshTimer, which is disposed above.
				try { refreshTimer?.Stop(); } catch { }
				try
				{
					// WindowCloser carries the tool window so the close can run on that window's
					// own dispatcher.
					WindowCloser invoker = new WindowCloser();
					invoker.Window = ToolWindow;
					if (invoker.Window != null)
						invoker.Window.Dispatcher.InvokeAsync(new Action(invoker.CloseWindow));
				}
				catch { }
				try
				{
					List<Action> actions;
					// pendingActions is copied under ordersLock and run after the lock is
					// released. An action can then take ordersLock itself, or change the list,
					// without hanging or breaking the loop. Each action's exception is swallowed
					// so the rest still run.
					lock (ordersLock)
					{
						actions = new List<Action>(pendingActions);
					}
					foreach (Action action in actions)
					{
						try { action(); } catch { }
					}
				}
				catch { }
				try
				{
					// Detaches the execution handler before ActiveAccount is cleared, so later
					// executions do not reach this instance.
					if (ActiveAccount != null)
						ActiveAccount.ExecutionUpdate -= OnExecutionUpdate;
				}
				catch { }
				ActiveAccount = null;
				try
				{
					// UI teardown is posted to the chart dispatcher unless it has begun shutting
					// down. This step has no fallback on the current thread.
					if (ChartControl?.Dispatcher != null && !ChartControl.Dispatcher.HasShutdownStarted)
						ChartControl.Dispatcher.InvokeAsync(new Action(SafeTeardown));
				}
				catch { }
				try
				{
					// With the dispatcher gone, the unhook runs directly on the terminating
					// thread. The next two steps follow the same pattern.
					if (ChartControl?.Dispatcher != null && !ChartControl.Dispatcher.HasShutdownStarted)
						ChartControl.Dispatcher.InvokeAsync(new Action(SafeUnhookChartEvents));
					else
						UnhookChartEvents();
				}
				catch { }
				try
				{
					if (ChartControl?.Dispatcher != null && !ChartControl.Dispatcher.HasShutdownStarted)
						ChartControl.Dispatcher.InvokeAsync(new Action(SafeDetachChartHandlers));
					else
						DetachChartHandlers();
				}
				catch { }
				try
				{
					if (ChartControl?.Dispatcher != null && !ChartControl.Dispatcher.HasShutdownStarted)
						ChartControl.Dispatcher.InvokeAsync(new Action(SafeUnhookMouseMove));
					else
						UnhookMouseMove();
				}
				catch { }
				try
				{
					// This step, like SafeTeardown, has no direct fallback when the dispatcher
					// has shut down.
					if (ChartControl?.Dispatcher != null && !ChartControl.Dispatcher.HasShutdownStarted)
						ChartControl.Dispatcher.InvokeAsync(new Action(SafeCloseWindow));
				}
				catch { }
				try
				{
					// Stopping news and tabs is also dispatcher-only and is skipped once shutdown
					// has started.
					if (ChartControl?.Dispatcher != null && !ChartControl.Dispatcher.HasShutdownStarted)
						ChartControl.Dispatcher.InvokeAsync(new Action(SafeStopNewsAndTabs));
				}
				catch { }
			}
		}
		#endregion
	}
}

#region NinjaScript generated code. Neither change nor remove.

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class Indicator : NinjaTrader.Gui.NinjaScript.IndicatorRenderBase
	{
		/// <summary>
		/// Instances already created through the methods below, scanned to reuse one per input
		/// series.
		/// </summary>
		private SytaRa.FuseTrader_Pro[] cacheFuseTrader_Pro;
		public SytaRa.FuseTrader_Pro FuseTrader_Pro()
		{
			// With no argument, the host's Input series is used.
			return FuseTrader_Pro(Input);
		}

		public SytaRa.FuseTrader_Pro FuseTrader_Pro(ISeries<double> input)
		{
			// Linear scan for an existing instance whose input equals the one given.
			if (cacheFuseTrader_Pro != null)
				for (int idx = 0; idx < cacheFuseTrader_Pro.Length; idx++)
					if (cacheFuseTrader_Pro[idx] != null &&  cacheFuseTrader_Pro[idx].EqualsInput(input))
						return cacheFuseTrader_Pro[idx];
			// No match was found, so CacheIndicator creates and registers a new instance and
			// updates the cache array by reference.
			return CacheIndicator<SytaRa.FuseTrader_Pro>(new SytaRa.FuseTrader_Pro(), input, ref cacheFuseTrader_Pro);
		}
	}
}

#endregion
