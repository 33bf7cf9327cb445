/*
 * Declares the settings of the partial indicator class: bracket presets 4 and 5, news alert
 * filters, news chart line styling, auto position sizing, and hidden panel and lock state. Most
 * properties read and write a single backing field directly, with no checks and no side effects on
 * set. Attributes shape the NinjaTrader property grid: Display sets label, group and row order,
 * Range limits grid edits, Browsable(false) hides a property, and XmlIgnore keeps it out of the
 * saved XML. Brushes are saved through hidden string companions, and the lock deadline is saved as
 * a long tick count with a DateTime view over it.
 */
#region Using declarations
using NinjaTrader.NinjaScript.Indicators.SytaRa;
using System.Net.Http;
using SharpDX.Direct2D1;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Native;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using Brush        = System.Windows.Media.Brush;
using Brushes      = System.Windows.Media.Brushes;
using Color        = System.Windows.Media.Color;
using DashStyle    = System.Windows.Media.DashStyle;
using PenLineCap   = System.Windows.Media.PenLineCap;
using ColorConvert = SharpDX.Color;
using SolidBrush   = SharpDX.Direct2D1.SolidColorBrush;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        #region ── Bracket Presets 4..5 ────────────────────────

        /// <summary>
        /// Presets 4 and 5 have identical sets of eight properties; only the backing fields and the
        /// GroupName differ, so a change to one preset's attributes or description usually needs
        /// the same change in the other. Order values 1 to 8 set the row order within each group.
        /// </summary>
        [Display(Name = "1. Name", Description = "Label shown on this preset's button in the panel's Bracket Preset row (e.g. 'Scalp', 'Runner'). Purely cosmetic - it does not affect the orders.", Order = 1, GroupName = "13. Bracket Preset 4")]
        public string BP4_Name { get { return bp4Name; } set { bp4Name = value; } }

        /// <summary>
        /// Range only limits edits made in the property grid. The setter assigns whatever it
        /// receives, so a value loaded from saved XML or set from code is not clamped to 0..999. A
        /// stop of 0 passes this range, unlike ManualStopTicks, whose lower bound is 1.
        /// </summary>
        [Range(0, 999)]
        [Display(Name = "2. Stop (ticks)", Description = "Stop-loss distance from the entry price, in ticks. This is also the stop distance Auto Position Size uses to compute quantity when this preset is active.", Order = 2, GroupName = "13. Bracket Preset 4")]
        public int BP4_StopTicks { get { return bp4StopTicks; } set { bp4StopTicks = value; } }

        [Range(0, 999)]
        [Display(Name = "3. T1 Ticks", Description = "Distance of the first profit target from the entry price, in ticks.", Order = 3, GroupName = "13. Bracket Preset 4")]
        public int BP4_T1Ticks { get { return bp4T1Ticks; } set { bp4T1Ticks = value; } }

        /// <summary>
        /// As the description states, the three quantities add up to the entry size. For example,
        /// T1 Qty 2, T2 Qty 1 and T3 Qty 0 give a 3-contract entry with the third level disabled.
        /// </summary>
        [Range(0, 999)]
        [Display(Name = "4. T1 Qty (0=unused)", Description = "How many contracts are taken off at the first target. 0 disables this target level. The quantities of T1+T2+T3 together make up the entry size for a scaled-out exit.", Order = 4, GroupName = "13. Bracket Preset 4")]
        public int BP4_T1Qty { get { return bp4T1Qty; } set { bp4T1Qty = value; } }

        [Range(0, 999)]
        [Display(Name = "5. T2 Ticks", Description = "Distance of the second profit target from the entry price, in ticks.", Order = 5, GroupName = "13. Bracket Preset 4")]
        public int BP4_T2Ticks { get { return bp4T2Ticks; } set { bp4T2Ticks = value; } }

        [Range(0, 999)]
        [Display(Name = "6. T2 Qty (0=unused)", Description = "How many contracts are taken off at the second target. 0 disables this level (see T1 Qty).", Order = 6, GroupName = "13. Bracket Preset 4")]
        public int BP4_T2Qty { get { return bp4T2Qty; } set { bp4T2Qty = value; } }

        /// <summary>
        /// Each Ticks value is paired with the Qty value that follows it in Order. The setters do
        /// not check that T1, T2 and T3 distances increase.
        /// </summary>
        [Range(0, 999)]
        [Display(Name = "7. T3 Ticks", Description = "Distance of the third profit target from the entry price, in ticks.", Order = 7, GroupName = "13. Bracket Preset 4")]
        public int BP4_T3Ticks { get { return bp4T3Ticks; } set { bp4T3Ticks = value; } }

        [Range(0, 999)]
        [Display(Name = "8. T3 Qty (0=unused)", Description = "How many contracts are taken off at the third target - typically the runner. 0 disables this level (see T1 Qty).", Order = 8, GroupName = "13. Bracket Preset 4")]
        public int BP4_T3Qty { get { return bp4T3Qty; } set { bp4T3Qty = value; } }

        /// <summary>
        /// Preset 5 repeats preset 4 field for field under group 14. The name setter stores the
        /// string as given, with no length or null check.
        /// </summary>
        [Display(Name = "1. Name", Description = "Label shown on this preset's button in the panel's Bracket Preset row (e.g. 'Scalp', 'Runner'). Purely cosmetic - it does not affect the orders.", Order = 1, GroupName = "14. Bracket Preset 5")]
        public string BP5_Name { get { return bp5Name; } set { bp5Name = value; } }

        /// <summary>
        /// This has the same grid-only 0..999 bound as BP4_StopTicks. Per the description, it is
        /// the stop distance Auto Position Size uses when preset 5 is active.
        /// </summary>
        [Range(0, 999)]
        [Display(Name = "2. Stop (ticks)", Description = "Stop-loss distance from the entry price, in ticks. This is also the stop distance Auto Position Size uses to compute quantity when this preset is active.", Order = 2, GroupName = "14. Bracket Preset 5")]
        public int BP5_StopTicks { get { return bp5StopTicks; } set { bp5StopTicks = value; } }

        [Range(0, 999)]
        [Display(Name = "3. T1 Ticks", Description = "Distance of the first profit target from the entry price, in ticks.", Order = 3, GroupName = "14. Bracket Preset 5")]
        public int BP5_T1Ticks { get { return bp5T1Ticks; } set { bp5T1Ticks = value; } }

        [Range(0, 999)]
        [Display(Name = "4. T1 Qty (0=unused)", Description = "How many contracts are taken off at the first target. 0 disables this target level. The quantities of T1+T2+T3 together make up the entry size for a scaled-out exit.", Order = 4, GroupName = "14. Bracket Preset 5")]
        public int BP5_T1Qty { get { return bp5T1Qty; } set { bp5T1Qty = value; } }

        [Range(0, 999)]
        [Display(Name = "5. T2 Ticks", Description = "Distance of the second profit target from the entry price, in ticks.", Order = 5, GroupName = "14. Bracket Preset 5")]
        public int BP5_T2Ticks { get { return bp5T2Ticks; } set { bp5T2Ticks = value; } }

        [Range(0, 999)]
        [Display(Name = "6. T2 Qty (0=unused)", Description = "How many contracts are taken off at the second target. 0 disables this level (see T1 Qty).", Order = 6, GroupName = "14. Bracket Preset 5")]
        public int BP5_T2Qty { get { return bp5T2Qty; } set { bp5T2Qty = value; } }

        [Range(0, 999)]
        [Display(Name = "7. T3 Ticks", Description = "Distance of the third profit target from the entry price, in ticks.", Order = 7, GroupName = "14. Bracket Preset 5")]
        public int BP5_T3Ticks { get { return bp5T3Ticks; } set { bp5T3Ticks = value; } }

        [Range(0, 999)]
        [Display(Name = "8. T3 Qty (0=unused)", Description = "How many contracts are taken off at the third target - typically the runner. 0 disables this level (see T1 Qty).", Order = 8, GroupName = "14. Bracket Preset 5")]
        public int BP5_T3Qty { get { return bp5T3Qty; } set { bp5T3Qty = value; } }

        #endregion

        #region ── News Alerts ─────────────────────────────────

        /// <summary>
        /// Like the other alert properties, this is a plain pass-through. Setting it does not
        /// itself start a download or show a popup; code that reads newsAlertsEnabled sees the new
        /// value on its next read.
        /// </summary>
        [Display(Name = "1. Enable", Order = 1,
            GroupName = "23. News · Alerts",
            Description = "Warn before high-impact (red) releases — a popup appears and trading in the panel is locked. No sound and no chart overlay. The calendar download and the popup itself are shared across all open Fuse Trader Pro windows, so you get one warning, not one per chart; this switch is per chart.")]
        public bool NewsAlertsEnabled
        {
            get { return newsAlertsEnabled; }
            set { newsAlertsEnabled = value; }
        }

        /// <summary>
        /// Range(1, 60) keeps grid edits between 1 and 60 minutes, but the setter does not clamp.
        /// For example, 5 means the popup and lock are meant to fire five minutes before a
        /// high-impact release.
        /// </summary>
        [Range(1, 60)]
        [Display(Name = "2. Minutes Before", Order = 2,
            GroupName = "23. News · Alerts",
            Description = "How many minutes before a High-impact release the popup+auto-lock should fire.")]
        public int AlertMinutesBefore
        {
            get { return alertMinutesBefore; }
            set { alertMinutesBefore = value; }
        }

        /// <summary>
        /// Per their descriptions, the three currency switches split releases into EUR, USD and
        /// every other currency. Each is stored independently, so any combination, including all
        /// off, can be saved.
        /// </summary>
        [Display(Name = "3. EUR", Order = 3,
            GroupName = "23. News · Alerts",
            Description = "Alert on high-impact releases for the euro.")]
        public bool NewsAlertShowEur
        {
            get { return newsAlertShowEur; }
            set { newsAlertShowEur = value; }
        }

        [Display(Name = "4. USD", Order = 4,
            GroupName = "23. News · Alerts",
            Description = "Alert on high-impact releases for the US dollar - the relevant ones for US index and treasury futures.")]
        public bool NewsAlertShowUsd
        {
            get { return newsAlertShowUsd; }
            set { newsAlertShowUsd = value; }
        }

        [Display(Name = "5. Other currencies", Order = 5,
            GroupName = "23. News · Alerts",
            Description = "Alert on high-impact releases for every other currency (GBP, JPY, AUD, ...). Leave OFF to keep the alerts focused on what moves your instrument.")]
        public bool NewsAlertShowOther
        {
            get { return newsAlertShowOther; }
            set { newsAlertShowOther = value; }
        }

        /// <summary>
        /// Test mode is an independent flag. Setting it does not change newsAlertsEnabled or any
        /// other setting.
        /// </summary>
        [Display(Name = "6. Test Mode", Order = 6,
            GroupName = "23. News · Alerts",
            Description = "Skips the calendar download and uses sample events instead, including one high-impact release about 3 minutes ahead — lets you verify the popup and the auto-lock straight away instead of waiting for a real release.")]
        public bool NewsAlertTestMode
        {
            get { return newsAlertTestMode; }
            set { newsAlertTestMode = value; }
        }

        #endregion

        #region ── News Chart Lines ────────────────────────────

        /// <summary>
        /// XmlIgnore keeps the Brush object itself out of the saved XML. The hidden string property
        /// below carries it instead, while the grid still shows this property for editing.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "2. High Impact Color", Order = 2,
            GroupName = "24. News · Lines",
            Description = "Color of the chart lines and bubbles for high-impact events.")]
        public Brush NewsLinesHighImpactColor
        {
            get { return highImpactBrush; }
            // The brush and its converted colour are updated together here. Assigning highImpactBrush
            // directly would leave highImpactColor out of step with it.
            set { highImpactBrush = value; highImpactColor = ToColor4(value); }
        }

        /// <summary>
        /// This property is hidden from the grid but still serialized. The getter turns the current
        /// brush into a string with NinjaTrader's Serialize helper. The setter rebuilds the brush
        /// and assigns it through NewsLinesHighImpactColor, so highImpactColor is recomputed when
        /// settings load.
        /// </summary>
        [Browsable(false)]
        public string NewsLinesHighImpactColorSerializable
        {
            get { return Serialize.BrushToString(NewsLinesHighImpactColor); }
            set { NewsLinesHighImpactColor = Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Show flags take odd Order values and colours take even ones (1/2, 3/4, 5/6), so each
        /// colour row sits directly under its switch in the grid, even though the colour property
        /// is declared first.
        /// </summary>
        [Display(Name = "1. Show High Impact", Order = 1,
            GroupName = "24. News · Lines",
            Description = "Draw a vertical chart line at the release time of every high-impact (red) event.")]
        public bool NewsLinesShowHighImpact
        {
            get { return newsLinesShowHighImpact; }
            set { newsLinesShowHighImpact = value; }
        }

        [XmlIgnore]
        [Display(Name = "4. Medium Impact Color", Order = 4,
            GroupName = "24. News · Lines",
            Description = "Color of the chart lines and bubbles for medium-impact events.")]
        public Brush NewsLinesMediumImpactColor
        {
            get { return mediumImpactBrush; }
            // Same pairing as the high-impact colour: mediumImpactColor only stays in step when the
            // brush is set through this property.
            set { mediumImpactBrush = value; mediumImpactColor = ToColor4(value); }
        }

        [Browsable(false)]
        public string NewsLinesMediumImpactColorSerializable
        {
            // The setter routes through NewsLinesMediumImpactColor so mediumImpactColor is refreshed on
            // load.
            get { return Serialize.BrushToString(NewsLinesMediumImpactColor); }
            set { NewsLinesMediumImpactColor = Serialize.StringToBrush(value); }
        }

        [Display(Name = "3. Show Medium Impact", Order = 3,
            GroupName = "24. News · Lines",
            Description = "Draw chart lines for medium-impact (orange) events as well.")]
        public bool NewsLinesShowMediumImpact
        {
            get { return newsLinesShowMediumImpact; }
            set { newsLinesShowMediumImpact = value; }
        }

        /// <summary>
        /// The low-impact colour uses the same brush-and-colour pairing as the high- and
        /// medium-impact colours.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "6. Low Impact Color", Order = 6,
            GroupName = "24. News · Lines",
            Description = "Color of the chart lines and bubbles for low-impact events.")]
        public Brush NewsLinesLowImpactColor
        {
            get { return lowImpactBrush; }
            // The setter writes lowImpactBrush first and then lowImpactColor from ToColor4(value).
            // Code that needs both in step must assign through this property, not the fields.
            set { lowImpactBrush = value; lowImpactColor = ToColor4(value); }
        }

        /// <summary>
        /// Persists the low-impact brush as a string. Assigning through NewsLinesLowImpactColor
        /// refreshes lowImpactColor on load.
        /// </summary>
        [Browsable(false)]
        public string NewsLinesLowImpactColorSerializable
        {
            get { return Serialize.BrushToString(NewsLinesLowImpactColor); }
            set { NewsLinesLowImpactColor = Serialize.StringToBrush(value); }
        }

        [Display(Name = "5. Show Low Impact", Order = 5,
            GroupName = "24. News · Lines",
            Description = "Draw chart lines for low-impact (yellow) events as well. Usually noise - most traders leave this OFF.")]
        public bool NewsLinesShowLowImpact
        {
            get { return newsLinesShowLowImpact; }
            set { newsLinesShowLowImpact = value; }
        }

        /// <summary>
        /// These line currency switches use separate fields from NewsAlertShowEur, NewsAlertShowUsd
        /// and NewsAlertShowOther. Setting one group never changes the other.
        /// </summary>
        [Display(Name = "7. EUR", Order = 7,
            GroupName = "24. News · Lines",
            Description = "Draw chart lines for euro releases.")]
        public bool NewsLinesShowEur
        {
            get { return newsLinesShowEur; }
            set { newsLinesShowEur = value; }
        }

        [Display(Name = "8. USD", Order = 8,
            GroupName = "24. News · Lines",
            Description = "Draw chart lines for US dollar releases.")]
        public bool NewsLinesShowUsd
        {
            get { return newsLinesShowUsd; }
            set { newsLinesShowUsd = value; }
        }

        [Display(Name = "9. Other currencies", Order = 9,
            GroupName = "24. News · Lines",
            Description = "Draw chart lines for every other currency. Leave OFF to keep the chart uncluttered.")]
        public bool NewsLinesShowOther
        {
            get { return newsLinesShowOther; }
            set { newsLinesShowOther = value; }
        }

        /// <summary>
        /// This is a pass-through flag; the setter removes no lines itself.
        /// </summary>
        [Display(Name = "10. Hide Past News", Order = 10,
            GroupName = "24. News · Lines",
            Description = "Remove a news line once its release time has passed, so only upcoming events stay on the chart.")]
        public bool NewsLinesHidePast
        {
            get { return newsLinesHidePast; }
            set { newsLinesHidePast = value; }
        }

        /// <summary>
        /// The attribute takes double bounds for a float property. Grid edits outside 0.5..10 are
        /// rejected, while the setter accepts any float.
        /// </summary>
        [Range(0.5, 10)]
        [Display(Name = "11. Line Width", Order = 11,
            GroupName = "24. News · Lines",
            Description = "Thickness of the vertical news lines, in pixels.")]
        public float NewsLinesWidth
        {
            get { return newsLinesWidth; }
            set { newsLinesWidth = value; }
        }

        /// <summary>
        /// Exposes NewsLineDashStyle under the name NewsLinesDashStyle. The global:: prefix
        /// resolves FTPNewsLineDashStyle from the global namespace. Since there is no XmlIgnore,
        /// the enum value is saved by name.
        /// </summary>
        [Display(Name = "12. Line Style", Order = 12,
            GroupName = "24. News · Lines",
            Description = "Solid, dashed or dotted news lines.")]
        public global::FTPNewsLineDashStyle NewsLinesDashStyle
        {
            get { return NewsLineDashStyle; }
            set { NewsLineDashStyle = value; }
        }

        /// <summary>
        /// The value is a pixel distance from the chart's top edge; per the description, 0 places
        /// the bubble at the top. The setter does not clamp, as with the other ranges.
        /// </summary>
        [Range(0, 200)]
        [Display(Name = "13. Bubble Offset (px)", Order = 13,
            GroupName = "24. News · Lines",
            Description = "Vertical distance between the top of the chart and the event bubble that labels each news line.")]
        public int NewsLinesBubbleOffsetPx
        {
            get { return newsLinesBubbleOffsetPx; }
            set { newsLinesBubbleOffsetPx = value; }
        }

        #endregion

        #region ── Position Sizing ──────────────────────────────

        /// <summary>
        /// The flag only stores the choice. Per the description, sizing takes its stop from the
        /// active preset, or from ManualStopTicks when the preset is None.
        /// </summary>
        [Display(Name = "1. Enable", Order = 1,
            GroupName = "02. Trading · Auto Position Size",
            Description = "Order Qty is calculated automatically from a fixed $ risk (RiskUsd) and the stop distance (active preset, or Manual Stop Ticks when None) — instead of a manual value in the Order Qty field.")]
        public bool PositionSizingEnabled
        {
            get { return positionSizingEnabled; }
            set { positionSizingEnabled = value; }
        }

        /// <summary>
        /// A worked example of the formula in the description: Risk 200 with a 10-tick stop and a
        /// tick value of 5 gives 200 / (10 × 5) = 4 contracts. With Max Contracts set to 3, the
        /// result is capped at 3. The 1.0 lower bound keeps grid edits from entering zero or
        /// negative risk.
        /// </summary>
        [Range(1.0, 1000000.0)]
        [Display(Name = "2. Risk ($)", Order = 2,
            GroupName = "02. Trading · Auto Position Size",
            Description = "How many dollars you are willing to lose on one trade. Quantity is derived from this and the stop distance: risk divided by (stop in ticks × tick value), capped by Max Contracts. Also adjustable live from the panel.")]
        public double RiskUsd
        {
            get { return riskUsd; }
            set { riskUsd = value; }
        }

        /// <summary>
        /// The lower bound is 1, so the fallback stop cannot be entered as 0 in the grid, whereas
        /// preset stop properties accept 0.
        /// </summary>
        [Range(1, 999)]
        [Display(Name = "3. Fallback stop when preset = None (ticks)", Order = 3,
            GroupName = "02. Trading · Auto Position Size",
            Description = "APPLIES ONLY WHEN THE ACTIVE BRACKET PRESET IS 'None'. With any preset selected, sizing takes the stop distance from that preset and this value is ignored — a naked entry without a preset has no stop of its own, so this is the only case where sizing needs a manually supplied stop.")]
        public int ManualStopTicks
        {
            get { return manualStopTicks; }
            set { manualStopTicks = value; }
        }

        /// <summary>
        /// The lower bound of 1 means a grid-set cap never forces the sized quantity below one
        /// contract by itself. The setter still stores any int.
        /// </summary>
        [Range(1, 9999)]
        [Display(Name = "4. Max Contracts", Order = 4,
            GroupName = "02. Trading · Auto Position Size",
            Description = "Cap — the sized Order Qty never exceeds this value, even if the risk/stop would call for more.")]
        public int MaxContracts
        {
            get { return maxContracts; }
            set { maxContracts = value; }
        }

        /// <summary>
        /// Per the description, this is the increment for the panel's Risk $ stepper. For example,
        /// a step of 25 moves Risk from 200 to 225 on one press. The step's 0.01 lower bound is
        /// independent of RiskUsd's own 1.0 bound.
        /// </summary>
        [Range(0.01, 100000.0)]
        [Display(Name = "5. Risk ($) Step", Order = 5,
            GroupName = "02. Trading · Auto Position Size",
            Description = "Step size for the +/− and scroll stepper of the Risk $ field in the panel.")]
        public double RiskUsdStep
        {
            get { return riskUsdStep; }
            set { riskUsdStep = value; }
        }

        #endregion

        #region ── Persisted Panel State ───────────────────────

        /// <summary>
        /// These properties have no Display attribute and are hidden with Browsable(false). They
        /// remain public read/write and are not XmlIgnore, so they are written to and read back
        /// from the saved XML along with the visible settings.
        /// </summary>
        [Browsable(false)]
        public bool DisplayCollapsed { get { return displayCollapsed; } set { displayCollapsed = value; } }

        [Browsable(false)]
        public bool PositionSizingCollapsed { get { return positionSizingCollapsed; } set { positionSizingCollapsed = value; } }

        [Browsable(false)]
        public bool BarCounterCollapsed { get { return barCounterCollapsed; } set { barCounterCollapsed = value; } }

        [Browsable(false)]
        public bool StopMgmtCollapsed { get { return stopMgmtCollapsed; } set { stopMgmtCollapsed = value; } }

        [Browsable(false)]
        public bool LockCollapsed { get { return lockCollapsed; } set { lockCollapsed = value; } }

        /// <summary>
        /// SettingsTabActive and ScalperTabActive are separate booleans; nothing in these setters
        /// prevents both from being true at once.
        /// </summary>
        [Browsable(false)]
        public bool SettingsTabActive { get { return settingsTabActive; } set { settingsTabActive = value; } }

        [Browsable(false)]
        public bool ScalperTabActive { get { return scalperTabActive; } set { scalperTabActive = value; } }

        /// <summary>
        /// There is no Range attribute here, so any int, including a negative one, is stored as
        /// given.
        /// </summary>
        [Browsable(false)]
        public int PrevBarOffsetTicks { get { return prevBarOffsetTicks; } set { prevBarOffsetTicks = value; } }

        /// <summary>
        /// NewsLinesEnabled and RedNewsListEnabled sit with the hidden panel state rather than the
        /// news groups, so they are not edited in the property grid.
        /// </summary>
        [Browsable(false)]
        public bool NewsLinesEnabled { get { return newsLinesEnabled; } set { newsLinesEnabled = value; } }

        [Browsable(false)]
        public bool RedNewsListEnabled { get { return redNewsListEnabled; } set { redNewsListEnabled = value; } }

        /// <summary>
        /// Holds the lock deadline as a DateTime tick count (100-nanosecond units, as
        /// DateTime.Ticks counts them) so it serializes as a plain long. LockUntil is the typed
        /// view over it.
        /// </summary>
        [Browsable(false)]
        public long LockUntilTicks { get { return lockUntilTicks; } set { lockUntilTicks = value; } }

        /// <summary>
        /// XmlIgnore keeps this view out of the XML, so the deadline is saved once, as
        /// LockUntilTicks. The getter builds a new DateTime on every call with Kind Unspecified,
        /// because the setter keeps only value.Ticks. A local and a UTC time with the same clock
        /// reading therefore store the same number. The default of 0 reads back as
        /// DateTime.MinValue; a negative or oversized stored value makes the getter throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        [XmlIgnore]
        public DateTime LockUntil
        {
            get { return new DateTime(LockUntilTicks); }
            set { LockUntilTicks = value.Ticks; }
        }

        /// <summary>
        /// LockIsHard is stored separately from the deadline; setting either one leaves the other
        /// unchanged.
        /// </summary>
        [Browsable(false)]
        public bool LockIsHard { get { return lockIsHard; } set { lockIsHard = value; } }

        [Browsable(false)]
        public bool TradingWindowEnabled { get { return tradingWindowEnabled; } set { tradingWindowEnabled = value; } }

        /// <summary>
        /// WindowFromMin and WindowToMin are stored without range checks, and nothing here requires
        /// From to be less than To.
        /// </summary>
        [Browsable(false)]
        public int WindowFromMin { get { return windowFromMin; } set { windowFromMin = value; } }

        [Browsable(false)]
        public int WindowToMin { get { return windowToMin; } set { windowToMin = value; } }

        /// <summary>
        /// This string is stored as given; these accessors do not reject null or empty values.
        /// </summary>
        [Browsable(false)]
        public string WindowExchangeTzId { get { return windowExchangeTzId; } set { windowExchangeTzId = value; } }

        [Browsable(false)]
        public bool UsOpenLockEnabled { get { return usOpenLockEnabled; } set { usOpenLockEnabled = value; } }

        /// <summary>
        /// UsOpenLockDurationMin and NewsAlertLockWindowMinutes have no range here, unlike
        /// AlertMinutesBefore, which has a 1..60 grid range.
        /// </summary>
        [Browsable(false)]
        public int UsOpenLockDurationMin { get { return usOpenLockDurationMin; } set { usOpenLockDurationMin = value; } }

        [Browsable(false)]
        public bool NewsAlertLockEnabled { get { return newsAlertLockEnabled; } set { newsAlertLockEnabled = value; } }

        [Browsable(false)]
        public int NewsAlertLockWindowMinutes { get { return newsAlertLockWindowMinutes; } set { newsAlertLockWindowMinutes = value; } }

        #endregion
    }
}
