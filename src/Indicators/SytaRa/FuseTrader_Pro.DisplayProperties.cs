/*
 * Exposes the indicator's user settings to the NinjaTrader property grid and to workspace saving.
 * The settings cover the daily profit lock, label and button colors, the bar counter, the price
 * line, the display unit, the watermark and the Buy+/Sell+ quantities. Each property reads and
 * writes one private member, and GroupName plus Order decide where it appears in the grid. Brushes
 * carry XmlIgnore and are saved through a hidden string twin that converts with
 * Serialize.BrushToString and StringToBrush and writes back through the brush property. The label,
 * price line and watermark brush setters also refresh a cached color through ToColor4.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using NinjaTrader.Gui;
namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	/// <summary>
	/// Professional Order & Risk management panel for NinjaTrader 8.
	/// </summary>
	public partial class FuseTrader_Pro : Indicator
	{
		#region Properties

		/// <summary>
		/// Range only bounds what can be typed into the property grid. The setter does not clamp,
		/// so a value assigned from code is stored unchanged.
		/// </summary>
		[Range(0, 1000000), Display(
			Name = "Daily target (USD)", Order = 8, GroupName = "03. Trading · Locks and Risk Protection",
			Description = "Positive profit amount. Once the REALIZED daily P/L (closed trades only, no unrealized from the open position) reaches DailyTargetUsd or more, cancels working orders, flattens the position and locks trading until end of day (no UI unlock button, resets only on a new day). Only sets the STARTING value the very first time ever this runs on a machine — after that, use the −/+ stepper next to 'Daily target' in the panel's Locks section instead, which is shared live across every chart/account (editing it here has no effect once a shared value already exists).")]
		public double DailyTargetUsd
		{
			// Hands back dailyTargetUsd exactly as stored. Nothing in this property reads
			// DailyTargetEnabled, so the amount and the on/off flag are two separate members that
			// are checked independently.
			get { return dailyTargetUsd; }
			set { dailyTargetUsd = value; }
		}

		/// <summary>
		/// Turning this off leaves the DailyTargetUsd amount untouched, so switching it back on
		/// restores the same target.
		/// </summary>
		[Display(Name = "Daily target protection enabled", Order = 9, GroupName = "03. Trading · Locks and Risk Protection",
			Description = "Turning this off means the protection (flatten + lock until end of day on hitting DailyTargetUsd) will not trigger. The configured DailyTargetUsd amount is not cleared by this.")]
		public bool DailyTargetEnabled
		{
			get { return dailyTargetEnabled; }
			set { dailyTargetEnabled = value; }
		}

		/// <summary>
		/// The brush is XmlIgnore and persisted through ColorPTSerializable as a string. The setter
		/// also refreshes colorPTColor through ToColor4, so the cached render color always matches the
		/// brush. Assigning colorPTBrush directly would skip that and leave label drawing on the old
		/// color.
		/// </summary>
		[XmlIgnore, Display(Name = "Profit Target (PT)", Order = 1, GroupName = "18. Display · Colors",
			Description = "Color of on-chart labels for orders recognised as profit targets.")]
		public System.Windows.Media.Brush ColorPT { get { return colorPTBrush; } set { colorPTBrush = value; colorPTColor = ToColor4(value); } }

		/// <summary>
		/// Routes through ColorPT rather than colorPTBrush, so restoring a saved workspace also
		/// rebuilds colorPTColor.
		/// </summary>
		[Browsable(false)] public string ColorPTSerializable { get { return Serialize.BrushToString(ColorPT); } set { ColorPT = Serialize.StringToBrush(value); } }

		/// <summary>
		/// Same pairing as ColorPT: the brush lives in colorSLBrush and its render color in
		/// colorSLColor, and both are written together here.
		/// </summary>
		[XmlIgnore, Display(Name = "Stop Loss (SL)", Order = 2, GroupName = "18. Display · Colors",
			Description = "Color of on-chart labels for orders recognised as stop losses.")]
		public System.Windows.Media.Brush ColorSL { get { return colorSLBrush; } set { colorSLBrush = value; colorSLColor = ToColor4(value); } }

		/// <summary>
		/// Goes through ColorSL so colorSLColor is rebuilt on load.
		/// </summary>
		[Browsable(false)] public string ColorSLSerializable { get { return Serialize.BrushToString(ColorSL); } set { ColorSL = Serialize.StringToBrush(value); } }

		/// <summary>
		/// Generic stop orders: colorStopBrush plus the cached colorStopColor, kept in step by
		/// this setter.
		/// </summary>
		[XmlIgnore, Display(Name = "STOP order", Order = 3, GroupName = "18. Display · Colors",
			Description = "Color for generic stop orders that are not part of a recognised SL/PT bracket pair.")]
		public System.Windows.Media.Brush ColorStop { get { return colorStopBrush; } set { colorStopBrush = value; colorStopColor = ToColor4(value); } }

		/// <summary>
		/// Writes through ColorStop rather than colorStopBrush, so loading a saved string refreshes
		/// colorStopColor together with the brush. Assigning the field directly here would leave
		/// the cached color on its previous value.
		/// </summary>
		[Browsable(false)] public string ColorStopSerializable { get { return Serialize.BrushToString(ColorStop); } set { ColorStop = Serialize.StringToBrush(value); } }

		/// <summary>
		/// Generic limit orders: colorLimitBrush plus the cached colorLimitColor, kept in step by this
		/// setter.
		/// </summary>
		[XmlIgnore, Display(Name = "LIMIT order", Order = 4, GroupName = "18. Display · Colors",
			Description = "Color for generic limit orders that are not part of a recognised SL/PT bracket pair (e.g. a resting entry).")]
		public System.Windows.Media.Brush ColorLimit { get { return colorLimitBrush; } set { colorLimitBrush = value; colorLimitColor = ToColor4(value); } }

		/// <summary>
		/// Takes the same route for limit orders. The restored brush passes through ColorLimit,
		/// which sets colorLimitBrush and colorLimitColor together in one step.
		/// </summary>
		[Browsable(false)] public string ColorLimitSerializable { get { return Serialize.BrushToString(ColorLimit); } set { ColorLimit = Serialize.StringToBrush(value); } }

		/// <summary>
		/// Unlike the label colors, no cached render color is kept here. The brush is stored
		/// straight in cancelPendingBrush.
		/// </summary>
		[XmlIgnore, Display(Name = "Cancel Pending button", Order = 5, GroupName = "18. Display · Colors", Description = "Muted amber (caution) instead of bold red — Cancel Pending is not destructive like Close All.")]
		public System.Windows.Media.Brush CancelPendingBrush { get { return cancelPendingBrush; } set { cancelPendingBrush = value; } }

		/// <summary>
		/// Browsable(false) hides this from the grid but leaves it public, so XmlSerializer writes
		/// it in place of the XmlIgnore brush. Loading assigns through CancelPendingBrush, which
		/// only sets cancelPendingBrush.
		/// </summary>
		[Browsable(false)] public string CancelPendingBrushSerializable { get { return Serialize.BrushToString(CancelPendingBrush); } set { CancelPendingBrush = Serialize.StringToBrush(value); } }

		/// <summary>
		/// Stored straight in hardLockBackgroundBrush, with no cached render color.
		/// </summary>
		[XmlIgnore, Display(Name = "Hard Lock Background", Order = 8, GroupName = "18. Display · Colors", Description = "Subtle panel background tint while an active HARD lock holds (cooldown or Trading Window gate) — purely cosmetic, defaults to a muted dark red.")]
		public System.Windows.Media.Brush HardLockBackgroundBrush { get { return hardLockBackgroundBrush; } set { hardLockBackgroundBrush = value; } }

		/// <summary>
		/// Round-trips HardLockBackgroundBrush as a string. Because that property caches nothing,
		/// hardLockBackgroundBrush is the only member a restored workspace changes.
		/// </summary>
		[Browsable(false)] public string HardLockBackgroundBrushSerializable { get { return Serialize.BrushToString(HardLockBackgroundBrush); } set { HardLockBackgroundBrush = Serialize.StringToBrush(value); } }

		/// <summary>
		/// The 10..80 range applies in the grid only, and the setter does
		/// not clamp.
		/// </summary>
		[Range(10, 80), Display(  Name = "Size", Order = 20,  GroupName = "20. Display · Bar Counter", Description = "Size of the countdown digits. Constant in all states - the counter never resizes itself when it turns urgent.")]
		public int CounterFontSize
		{
			get { return counterFontSize; }
			set { counterFontSize = value; }
		}

		/// <summary>
		/// The 2..20 range is enforced only through the grid.
		/// </summary>
		[Range(2, 20), Display( Name="Progress Bar Height (px)",  Order = 30,  GroupName = "20. Display · Bar Counter", Description = "Thickness of the progress bar under the digits, which fills up as the bar completes.")]
		public int CounterProgressHeight
		{
			get { return counterProgressHeight; }
			set { counterProgressHeight = value; }
		}

		[Display( Name="Count Up",  Order = 40,  GroupName = "20. Display · Bar Counter", Description = "On (default): the counter shows the ELAPSED part of the bar, counting up from 0. Off: shows the REMAINING part of the bar, counting down to 0.")]
		public bool CounterCountUp
		{
			get { return counterCountUp; }
			set { counterCountUp = value; }
		}

		[Display( Name="Show Bar Size Label",  Order = 60,  GroupName = "20. Display · Bar Counter", Description = "Shows the bar size in the section header, e.g. 'BAR 1m' / 'BAR 2000v' / 'BAR 600t'.")]
		public bool CounterShowBarSizeLabel
		{
			get { return counterShowBarSizeLabel; }
			set { counterShowBarSizeLabel = value; }
		}

		[Display( Name="Dim When Flat",  Order = 70,  GroupName = "20. Display · Bar Counter", Description = "Fade the counter out while you have no position, so it only draws attention when you are actually in a trade.")]
		public bool CounterDimWhenFlat
		{
			get { return counterDimWhenFlat; }
			set { counterDimWhenFlat = value; }
		}

		/// <summary>
		/// Like every counter color, it is saved through the string twin
		/// that follows it.
		/// </summary>
		[XmlIgnore, Display(Name = "Background", Order = 80,   GroupName = "20. Display · Bar Counter", Description = "The block's background does not change in any state (Calm/Urgent).")]
		public System.Windows.Media.Brush CounterNormalBackColor
		{
			// Unlike ColorPT, the counter brushes keep no cached render color. The setter stores
			// the brush object alone, and nothing in this property converts it for drawing.
			get { return counterNormalBackColor; }
			set { counterNormalBackColor = value; }
		}

		/// <summary>
		/// Hidden from the grid but public, so the workspace XML stores the counter background as a
		/// string. The setter writes back through CounterNormalBackColor, so the value ends up in
		/// counterNormalBackColor.
		/// </summary>
		[Browsable(false)]
		public string CounterNormalBackColorSerializable
		{
			// XmlSerializer names the saved element after this property by default. Renaming the
			// property therefore changes the key under which the background color is written and
			// read.
			get { return Serialize.BrushToString(CounterNormalBackColor); }
			set { CounterNormalBackColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore, Display(Name = "Text — Normal", Order = 90,   GroupName = "20. Display · Bar Counter", Description = "Color of the countdown digits in the calm state (before the urgent threshold is reached).")]
		public System.Windows.Media.Brush CounterNormalColor
		{
			get { return counterNormalColor; }
			set { counterNormalColor = value; }
		}

		[Browsable(false)]
		public string CounterNormalColorSerializable
		{
			get { return Serialize.BrushToString(CounterNormalColor); }
			set { CounterNormalColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore, Display(Name = "Bar — Normal", Order = 100,   GroupName = "20. Display · Bar Counter", Description = "Color of the progress bar in the calm state.")]
		public System.Windows.Media.Brush CounterNormalBarColor
		{
			get { return counterNormalBarColor; }
			set { counterNormalBarColor = value; }
		}

		[Browsable(false)]
		public string CounterNormalBarColorSerializable
		{
			get { return Serialize.BrushToString(CounterNormalBarColor); }
			set { CounterNormalBarColor = Serialize.StringToBrush(value); }
		}

		/// <summary>
		/// Shown in the grid as 'Bar — Urgent' regardless of the property name.
		/// </summary>
		[XmlIgnore, Display( Name="Bar — Urgent",  Order = 120,  GroupName = "20. Display · Bar Counter", Description = "Color of the progress bar AND its border once the bar is close to closing (the urgent state). The digits have their own color, see 'Text - Urgent'.")]
		public System.Windows.Media.Brush CounterAlertTextColor
		{
			// The backing field counterAlertTextColor follows the property name rather than the
			// grid label. The urgent digits use CounterUrgentTextColor instead of this brush.
			get { return counterAlertTextColor; }
			set { counterAlertTextColor = value; }
		}

		[Browsable(false)]
		public string CounterAlertTextColorSerializable
		{
			// The serialized key follows the property name CounterAlertTextColor, not the 'Bar —
			// Urgent' label, so saved workspaces store the urgent bar color under that name.
			get { return Serialize.BrushToString(CounterAlertTextColor); }
			set { CounterAlertTextColor = Serialize.StringToBrush(value); }
		}

		[XmlIgnore, Display( Name="Text — Urgent",  Order = 125,  GroupName = "20. Display · Bar Counter", Description = "Color of the countdown digits in the urgent state.")]
		public System.Windows.Media.Brush CounterUrgentTextColor
		{
			// Paired with CounterAlertTextColor. In the urgent state the digits take this brush,
			// while the progress bar and its border take the other one.
			get { return counterUrgentTextColor; }
			set { counterUrgentTextColor = value; }
		}

		[Browsable(false)]
		public string CounterUrgentTextColorSerializable
		{
			get { return Serialize.BrushToString(CounterUrgentTextColor); }
			set { CounterUrgentTextColor = Serialize.StringToBrush(value); }
		}

		[Display(     Name="Alert: Enable",  Order = 140,  GroupName = "20. Display · Bar Counter", Description = "Master switch for the urgent state. When ON, the counter switches to the urgent colors near the end of the bar - by time on time-based bars, or by the thresholds below on volume/tick bars.")]
		public bool EnableCounterTimeAlert
		{
			// One flag gates the urgent state for both kinds of bar. CounterTimeAlertLevel is the
			// threshold on time-based bars and CounterUrgentVolTickPct the threshold on
			// volume/tick bars.
			get { return enableCounterTimeAlert; }
			set { enableCounterTimeAlert = value; }
		}

		/// <summary>
		/// Shares counterTimeAlertLevel with CounterTimeAlertLevelSerialize, so the two always agree.
		/// </summary>
		[Display(Name="Urgent — Time",  Order = 160,  GroupName = "20. Display · Bar Counter", Description = "On time-based bars: how much time must be left in the bar for the counter to turn urgent (e.g. 00:00:10 = the last ten seconds).")]
		public TimeSpan CounterTimeAlertLevel
		{
			// Accepts whatever TimeSpan is assigned. No check here keeps it above zero or shorter
			// than the bar, so a value longer than the bar is stored as given.
			get { return counterTimeAlertLevel; }
			set { counterTimeAlertLevel = value; }
		}

		[Browsable(false)]
		public string CounterTimeAlertLevelSerialize
		{
			// TimeSpan.ToString uses the constant format, so ten seconds is saved as "00:00:10"
			// and parses back to the same value on load.
			get { return counterTimeAlertLevel.ToString(); }
			// Any parse failure, such as a null or "abc" string, is caught and replaced by 10
			// seconds instead of aborting the load. A bare "10" does not fail, though:
			// TimeSpan.Parse reads it as ten days, not ten seconds.
			set { try { counterTimeAlertLevel = TimeSpan.Parse(value); } catch { counterTimeAlertLevel = TimeSpan.FromSeconds(10); } }
		}

		[Range(1d, 50d), Display(Name="Urgent — Volume/Tick (%)",  Order = 180,  GroupName = "20. Display · Bar Counter", Description = "On volume/tick bars: how little of the bar may remain, as a percentage, before the counter turns urgent (e.g. 12 = the last 12 % of the bar's volume or ticks).")]
		public double CounterUrgentVolTickPct
		{
			get { return counterUrgentVolTickPct; }
			// Unlike the other Range-bounded settings, this setter clamps to 1..50 itself, so
			// values set from code stay inside the grid's range. For example, 0.5 becomes 1, 75
			// becomes 50 and 12 stays 12.
			set { counterUrgentVolTickPct = value < 1d ? 1d : (value > 50d ? 50d : value); }
		}

		[Display( Name="1. Enable",  Order = 1,  GroupName = "19. Display · Price Line", Description = "Draw a horizontal line at the current price across the chart. Can also be toggled from the panel (Display section).")]
		public bool PriceLineEnabled
		{
			get { return priceLineEnabled; }
			set { priceLineEnabled = value; }
		}

		[Display( Name="2. Full Chart Width",  Order = 2,  GroupName = "19. Display · Price Line", Description = "ON = the line spans the whole chart, left to right. OFF = it starts at the current bar and extends only to the right.")]
		public bool PriceLineExtendFull
		{
			get { return priceLineExtendFull; }
			set { priceLineExtendFull = value; }
		}

		[Range(1, 10), Display( Name="3. Line Width",  Order = 3,  GroupName = "19. Display · Price Line", Description = "Thickness of the price line in pixels.")]
		public int PriceLineWidth
		{
			get { return priceLineWidth; }
			// The 1..10 Range bounds only what the grid accepts. A width assigned from code is
			// stored unchanged, including 0 or a negative value.
			set { priceLineWidth = value; }
		}

		[Display( Name="4. Line Style",  Order = 4,  GroupName = "19. Display · Price Line", Description = "Solid, dashed or dotted price line.")]
		public NinjaTrader.Gui.DashStyleHelper PriceLineDashStyle
		{
			get { return priceLineDashStyle; }
			// Stores the DashStyleHelper value as chosen. Being an enum, it serializes to XML
			// directly and needs no string twin.
			set { priceLineDashStyle = value; }
		}

		/// <summary>
		/// Appears under the Diagnostics group because GroupName and Order, not its position among
		/// the price line properties, decide where it shows.
		/// </summary>
		[Display( Name="Position P&L diagnostics",  Order = 1,  GroupName = "99. Diagnostics", Description = "Every 2 s while a position is open, prints a [FUSE-DIAG] line to the NinjaScript Output window: chart bar type, Close[0], last trade price, bid, ask, the price used and the resulting P&L. Off by default.")]
		public bool DiagnosticsEnabled
		{
			get { return diagnosticsEnabled; }
			set { diagnosticsEnabled = value; }
		}

		[Display( Name="5. Lock Drawing",  Order = 5,  GroupName = "19. Display · Price Line", Description = "Lock the line as a drawing object so it cannot be selected or dragged by accident. Recommended ON - the line follows price by itself and is not meant to be moved.")]
		public bool PriceLineLock
		{
			get { return priceLineLock; }
			set { priceLineLock = value; }
		}

		[XmlIgnore, Display( Name="6. Color",  Order = 6,  GroupName = "19. Display · Price Line", Description = "Color of the price line.")]
		public System.Windows.Media.Brush PriceLineBrush
		{
			get { return priceLineBrush; }
			// The price line keeps both the brush and a cached priceLineColor, and this setter
			// updates them together.
			set { priceLineBrush = value; priceLineColor = ToColor4(value); }
		}

		/// <summary>
		/// Hidden twin that lets the price line color survive a workspace save and load as a
		/// string. Without it the XmlIgnore brush would not be written at all.
		/// </summary>
		[Browsable(false)]
		public string PriceLineBrushSerializable
		{
			get { return Serialize.BrushToString(PriceLineBrush); }
			// Routes through PriceLineBrush so a restored color also rebuilds priceLineColor.
			set { PriceLineBrush = Serialize.StringToBrush(value); }
		}

		[Display(Name = "Unit ($ / Ticks / Points)", Order = 1, GroupName = "15. Display Unit", Description = "Unit for ALL value readouts in the panel (Day P&L, position P&L, risk line, SL/PT drag preview, $ order labels, target) — one unit everywhere, also switchable directly from the panel (Display section). Currency = $ as today. Ticks/Points — distance values (SL/PT/risk/target) = distance/TickSize or distance in price points respectively; P&L values (Day/position) are converted via the instrument's tick/point value (position P&L additionally 1:1 via the native Position.GetUnrealizedProfitLoss(PerformanceUnit), same as NT's own PnL display unit).")]
		public FTPDisplayUnit DisplayUnit
		{
			get { return displayUnit; }
			// Stores the FTPDisplayUnit choice as is. Like the other enums here, it is written to
			// the workspace directly, without a string twin.
			set { displayUnit = value; }
		}

		[Display( Name="1. Enable",  Order = 1,  GroupName = "21. Display · Watermark", Description = "Draw a large background caption on the chart (symbol, timeframe, etc.). Useful for telling charts apart at a glance or for screenshots.")]
		public bool WmEnabled
		{
			// wmEnabled is the master switch for the watermark. The Show flags that follow only
			// choose which parts go into the caption while it is on.
			get { return wmEnabled; }
			set { wmEnabled = value; }
		}

		[Display( Name="2. Show Symbol",  Order = 2,  GroupName = "21. Display · Watermark", Description = "Include the instrument symbol in the watermark text.")]
		public bool WmShowSymbol
		{
			get { return wmShowSymbol; }
			set { wmShowSymbol = value; }
		}

		[Display( Name="3. Show Timeframe",  Order = 3,  GroupName = "21. Display · Watermark", Description = "Include the chart's bar type and period in the watermark text (e.g. 1 Minute, 2000 Volume).")]
		public bool WmShowTimeframe
		{
			get { return wmShowTimeframe; }
			set { wmShowTimeframe = value; }
		}

		[Display( Name="4. Show Expiry",  Order = 4,  GroupName = "21. Display · Watermark", Description = "Include the contract expiry of futures instruments (e.g. 09-26).")]
		public bool WmShowExpiry
		{
			get { return wmShowExpiry; }
			set { wmShowExpiry = value; }
		}

		[Display( Name="5. Show Description",  Order = 5,  GroupName = "21. Display · Watermark", Description = "Include the instrument's full description (e.g. E-mini Nasdaq-100).")]
		public bool WmShowDescription
		{
			get { return wmShowDescription; }
			set { wmShowDescription = value; }
		}

		[Display( Name="6. Custom Text: Enable",  Order = 6,  GroupName = "21. Display · Watermark", Description = "Add your own text to the watermark, on top of the automatic parts above.")]
		public bool WmShowCustom
		{
			get { return wmShowCustom; }
			set { wmShowCustom = value; }
		}

		[Display( Name="7. Custom Text",  Order = 7,  GroupName = "21. Display · Watermark", Description = "The custom text itself - only used when 'Custom Text: Enable' is ON.")]
		public string WmCustomText
		{
			// wmCustomText keeps its value while WmShowCustom is off, because the two are separate
			// members. Turning the flag back on restores the same text.
			get { return wmCustomText; }
			set { wmCustomText = value; }
		}

		[Display( Name="8. Prefix",  Order = 8,  GroupName = "21. Display · Watermark", Description = "Text placed before the whole watermark caption.")]
		public string WmPrefix
		{
			// Stored as given. A null or empty prefix is accepted here, and the same holds for
			// WmSuffix.
			get { return wmPrefix; }
			set { wmPrefix = value; }
		}

		[Display( Name="9. Suffix",  Order = 9,  GroupName = "21. Display · Watermark", Description = "Text placed after the whole watermark caption.")]
		public string WmSuffix
		{
			get { return wmSuffix; }
			set { wmSuffix = value; }
		}

		[Display( Name="10. Position",  Order = 10,  GroupName = "21. Display · Watermark", Description = "Where the watermark sits on the chart - centred or in one of the four corners.")]
		public FTPWMPosition WmPosition
		{
			// Unlike its neighbours, WmPosition reads and writes WatermarkPosition rather than a
			// lowercase wm field. The grid entry and that member therefore always hold the same
			// value.
			get { return WatermarkPosition; }
			set { WatermarkPosition = value; }
		}

		/// <summary>
		/// The 5..2000 range is checked only in the grid.
		/// </summary>
		[Range(5, 2000), Display( Name="11. Font Size",  Order = 11,  GroupName = "21. Display · Watermark", Description = "Size of the watermark text. Large values are normal here - this is meant to be a background caption.")]
		public int WmFontSize
		{
			get { return wmFontSize; }
			set { wmFontSize = value; }
		}

		[Display( Name="12. Bold",  Order = 12,  GroupName = "21. Display · Watermark", Description = "Bold watermark text.")]
		public bool WmBold
		{
			get { return wmBold; }
			set { wmBold = value; }
		}

		[Display( Name="13. Italic",  Order = 13,  GroupName = "21. Display · Watermark", Description = "Italic watermark text.")]
		public bool WmItalic
		{
			get { return wmItalic; }
			set { wmItalic = value; }
		}

		[Range(1, 100), Display( Name="14. Opacity (%)",  Order = 14,  GroupName = "21. Display · Watermark", Description = "How visible the watermark is. Keep it low (roughly 5-15 %) so it stays behind the bars instead of competing with them.")]
		public int WmOpacity
		{
			// Backed by WatermarkOpacityLevel rather than a wm field. The 1..100 percent Range
			// binds grid input only, so the setter stores any integer it receives.
			get { return WatermarkOpacityLevel; }
			set { WatermarkOpacityLevel = value; }
		}

		[XmlIgnore, Display(   Name="15. Color",  Order = 15,  GroupName = "21. Display · Watermark", Description = "Color of the watermark text (its transparency is set by Opacity above).")]
		public System.Windows.Media.Brush WmBrush
		{
			get { return wmBrush; }
			// Like ColorPT, this setter refreshes the cached wmColor4 through ToColor4 whenever
			// the brush changes, so the cached color and the stored brush stay matched.
			set { wmBrush = value; wmColor4 = ToColor4(value); }
		}

		/// <summary>
		/// Writes back through WmBrush, so restoring a saved workspace rebuilds wmColor4 as well as
		/// wmBrush.
		/// </summary>
		[Browsable(false)]
		public string WmBrushSerializable
		{
			get { return Serialize.BrushToString(WmBrush); }
			set { WmBrush = Serialize.StringToBrush(value); }
		}

		[Range(0, 300), Display( Name="16. Padding Left (px)",  Order = 16,  GroupName = "21. Display · Watermark", Description = "Horizontal nudge of the watermark from its chosen position, in pixels.")]
		public int WmPaddingLeft
		{
			get { return wmPaddingLeft; }
			// The 0..300 Range applies only in the grid. The setter stores any value, negatives
			// included, and WmPaddingTop below works the same way.
			set { wmPaddingLeft = value; }
		}

		[Range(0, 300), Display( Name="17. Padding Top (px)",  Order = 17,  GroupName = "21. Display · Watermark", Description = "Vertical nudge of the watermark from its chosen position, in pixels.")]
		public int WmPaddingTop
		{
			get { return wmPaddingTop; }
			set { wmPaddingTop = value; }
		}

		/// <summary>
		/// The 1..999 range applies only in the grid.
		/// </summary>
		[Range(1, 999), Display(Name = "1. Default Quantity (qty)", Order = 1, GroupName = "07. Trading · Add to Position (Buy+ / Sell+)", Description = "Quantity the Buy+ / Sell+ buttons add to the current position with a market order. The value can also be changed live from the panel with the −/+ stepper next to those buttons.")]
		public int AddQty
		{
			get { return addQty; }
			set { addQty = value; }
		}

		/// <summary>
		/// The 1..9999 range is enforced only in the grid, and the setters do not
		/// clamp.
		/// </summary>
		[Range(1,9999), Display(Name="Qty Chip 1",Order=1,GroupName="01. Trading · Order Qty", Description="Quantity behind the first of the four quick-quantity buttons under the Order Qty field. Clicking the chip sets the order quantity to this value.")]
		public int QtyChip1 { get { return qtyChip1; } set { qtyChip1=value; } }

		/// <summary>
		/// Each chip has its own independent field. The four values need not be distinct or
		/// ascending, so a set such as 1, 1, 5, 2 is stored as given.
		/// </summary>
		[Range(1,9999), Display(Name="Qty Chip 2",Order=2,GroupName="01. Trading · Order Qty", Description="Quantity behind the second quick-quantity button (see Qty Chip 1).")]
		public int QtyChip2 { get { return qtyChip2; } set { qtyChip2=value; } }

		[Range(1,9999), Display(Name="Qty Chip 3",Order=3,GroupName="01. Trading · Order Qty", Description="Quantity behind the third quick-quantity button (see Qty Chip 1).")]
		public int QtyChip3 { get { return qtyChip3; } set { qtyChip3=value; } }

		/// <summary>
		/// The fourth chip follows the same pattern, with qtyChip4 alone backing it. Per its
		/// description, clicking the chip sets the order quantity to this value rather than adding
		/// to it.
		/// </summary>
		[Range(1,9999), Display(Name="Qty Chip 4",Order=4,GroupName="01. Trading · Order Qty", Description="Quantity behind the fourth quick-quantity button (see Qty Chip 1).")]
		public int QtyChip4 { get { return qtyChip4; } set { qtyChip4=value; } }

		/// <summary>
		/// Stored straight in addBuyBrush, with no cached render color.
		/// </summary>
		[XmlIgnore, Display(Name = "2. Buy Button Color", Order = 2, GroupName = "07. Trading · Add to Position (Buy+ / Sell+)", Description = "Background color of the Buy+ button in the panel's Manage section.")]
		public System.Windows.Media.Brush AddBuyBrush { get { return addBuyBrush; } set { addBuyBrush = value; } }

		/// <summary>
		/// Goes through AddBuyBrush so the restored brush lands in addBuyBrush.
		/// </summary>
		[Browsable(false)] public string AddBuyBrushSerializable { get { return Serialize.BrushToString(AddBuyBrush); } set { AddBuyBrush = Serialize.StringToBrush(value); } }

		/// <summary>
		/// Stored straight in addSellBrush, with no cached render color.
		/// </summary>
		[XmlIgnore, Display(Name = "3. Sell Button Color", Order = 3, GroupName = "07. Trading · Add to Position (Buy+ / Sell+)", Description = "Background color of the Sell+ button in the panel's Manage section.")]
		public System.Windows.Media.Brush AddSellBrush { get { return addSellBrush; } set { addSellBrush = value; } }

		#endregion
	}
}
