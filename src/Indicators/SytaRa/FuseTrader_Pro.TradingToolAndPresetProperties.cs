/*
 * Exposes part of the FuseTrader_Pro indicator's user settings as public properties, so the
 * NinjaTrader property grid can show them and saved workspaces can restore them. Each property
 * reads and writes a private field or another member of the same class, and no setter here clamps
 * or checks its value, so the Range attributes bound only what the grid accepts. WPF brushes are
 * marked XmlIgnore and are saved through a hidden string property that converts with Gui.Serialize
 * and assigns back through the brush property on load. The SL and TP handle colors also keep a
 * Color4 copy, refreshed in the same setter, so the two forms cannot drift apart. GroupName and
 * Order decide where each setting appears, and the numeric prefixes on group names set the order
 * of the groups.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
using SharpDX.Direct2D1;
using NinjaTrader.NinjaScript.Indicators.SytaRa;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        #region Brush serialization

        /// <summary>
        /// AddSellBrush is saved and restored as this string through Gui.Serialize.
        /// Browsable(false) keeps the string out of the property grid, so only the brush editor
        /// shows there.
        /// </summary>
        [Browsable(false)]
        public string AddSellBrushSerializable
        {
            // Evaluated each time settings are written out, so the saved string always reflects
            // the brush held at that moment rather than a cached copy.
            get { return Gui.Serialize.BrushToString(AddSellBrush); }
            // Assigning through AddSellBrush rather than a field means whatever that setter does
            // also runs when a saved workspace is loaded.
            set { AddSellBrush = Gui.Serialize.StringToBrush(value); }
        }
        #endregion

        #region Auto-BE Properties

        /// <summary>
        /// Public property names serve as the keys for saved settings, so renaming one loses the
        /// stored value on load.
        /// </summary>
        [Range(1, int.MaxValue), Display(Name = "Auto-BE: Trigger (Profit in Ticks)", Order = 5, GroupName = "05. Trading · Breakeven", Description = "How far the trade must be in profit, in ticks, before Auto-BE moves the stop by itself. Only used in Manual offset mode — in Fee Cover mode the trigger is taken from the active preset's T1 instead (see Offset Mode below). Only used while the Auto-BE toggle in the panel is ON. Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
        public int AutoBETicks
        {
            // Range starts at 1, so the property grid refuses 0 and negatives. The setter does not
            // clamp, so values assigned from code are not bounded.
            get { return autoBETicks; }
            set { autoBETicks = value; }
        }
        /// <summary>
        /// The accepted span runs from -100 to 100 ticks, with 0 as the
        /// midpoint.
        /// </summary>
        [Range(-100, 100), Display(Name = "Auto-BE: Stop Offset From Entry (Ticks)", Order = 6, GroupName = "05. Trading · Breakeven", Description = "Where Auto-BE puts the stop once it triggers: entry price plus this many ticks. 0 = exact breakeven, positive locks in a small profit, negative gives the trade a bit more room past entry (e.g. to cover fees while a partial exit already booked the real profit). Only used in Manual offset mode — ignored in Fee Cover mode (see Offset Mode below). Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
        public int AutoBEOffset
        {
            // Going by the setting text, the stop lands at entry plus this many ticks. For a long
            // entered at 5000.00 with a 0.25 tick, an offset of -2 gives 4999.50 and an offset of
            // 2 gives 5000.50.
            get { return autoBEOffset; }
            set { autoBEOffset = value; }
        }
        /// <summary>
        /// Stored in AutoBreakEvenMode. Enums are written to XML by member name, so renaming an
        /// FTPAutoBEOffsetMode member stops older saved settings from restoring.
        /// </summary>
        [Display(Name = "Auto-BE: Offset Mode", Order = 7, GroupName = "05. Trading · Breakeven", Description = "Manual: use the Trigger/Offset values above, set by you. Fee Cover: computes the trigger/offset automatically instead, always aiming to at least cover fees — with a multi-target preset and contracts left after T1 fills, the offset nets the REMAINING contracts to breakeven (T1's realized profit covers the rest) plus a small fee buffer, and the stop can land past entry on the losing side by design; with a single-target preset (or no preset) it's a plain profit-plus-buffer breakeven instead. Fee Cover applies regardless of how many contracts are in the market — it never silently reuses the Manual values. Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
        public FTPAutoBEOffsetMode AutoBEOffsetMode
        {
            // No private field of its own: the property forwards to AutoBreakEvenMode, so the grid
            // and any code that uses AutoBreakEvenMode always read and write the same value.
            get { return AutoBreakEvenMode; }
            set { AutoBreakEvenMode = value; }
        }
        /// <summary>
        /// The Mini and Micro buffers are separate settings. Both are limited to 0–100, so a buffer
        /// can only add ticks, never subtract them.
        /// </summary>
        [Range(0, 100), Display(Name = "Auto-BE: Fee Buffer — Mini (ticks)", Order = 8, GroupName = "05. Trading · Breakeven", Description = "Fee Cover mode only. Extra ticks added on top of the computed net-breakeven offset for full-size ('Mini') contracts (e.g. ES, NQ, YM, RTY) — covers commissions/fees so the trade nets flat or slightly positive rather than exactly zero.")]
        public int AutoBEFeeBufferMini
        {
            // Read only in Fee Cover mode, going by the setting text. In that mode the buffer is
            // added on top of the computed net-breakeven offset, so a computed offset of -3 with a
            // buffer of 2 ends at -1.
            get { return autoBEFeeBufferMini; }
            set { autoBEFeeBufferMini = value; }
        }
        /// <summary>
        /// Kept in its own field, autoBEFeeBufferMicro, so changing the Mini buffer never alters
        /// this one, and the reverse holds too.
        /// </summary>
        [Range(0, 100), Display(Name = "Auto-BE: Fee Buffer — Micro (ticks)", Order = 9, GroupName = "05. Trading · Breakeven", Description = "Fee Cover mode only. Same as the Mini buffer above, but for Micro contracts (root symbol starting with 'M', e.g. MES, MNQ, MYM, M2K) — usually needs more ticks since micro tick values are smaller relative to typical fees.")]
        public int AutoBEFeeBufferMicro
        {
            get { return autoBEFeeBufferMicro; }
            set { autoBEFeeBufferMicro = value; }
        }
        #endregion
        #region Verbose Logging
        /// <summary>
        /// VerboseLog and DebugLogging are independent switches. Turning one on leaves the other as
        /// it was, and both are off unless the user enables them.
        /// </summary>
        [Display(Name = "Verbose Log: Orders / Brackets", Order = 1, GroupName = "25. Logging and Diagnostics", Description = "Audit trail for the bracket system (order submission, OCO wiring, SL/PT re-placement) into the NinjaScript Output window. Default OFF.")]
        public bool VerboseLog
        {
            get { return verboseLog; }
            set { verboseLog = value; }
        }
        /// <summary>
        /// The property named DebugLogging is the switch the grid labels as the news log toggle.
        /// Its text says it logs one-off events only, never once per tick.
        /// </summary>
        [Display(Name = "Verbose Log: News", Order = 2, GroupName = "25. Logging and Diagnostics", Description = "Verbose [NewsAlert]/[News]/[NewsCache] logs — one-off events only (timer start/stop, download, dedup), never a log on every tick. Default OFF.")]
        public bool DebugLogging
        {
            get { return debugLogging; }
            set { debugLogging = value; }
        }
        #endregion
        #region Trading - Click Hotkey (modifier + click to place order)

        /// <summary>
        /// Works together with ClickOrderModifier below. This switch turns the feature on, and the
        /// modifier decides which key must be held while clicking.
        /// </summary>
        [Display(Name = "1. Enable Modifier+Click Order", Order = 1, GroupName = "09. Trading · Click Hotkey", Description = "Shift/Ctrl/Alt + click on chart places an order at the clicked price using the active bracket preset.")]
        public bool EnableClickOrderHotkey
        {
            get { return enableClickOrderHotkey; }
            set { enableClickOrderHotkey = value; }
        }

        /// <summary>
        /// Saved by enum member name.
        /// </summary>
        [Display(Name = "2. Modifier Key", Order = 2, GroupName = "09. Trading · Click Hotkey", Description = "Which key must be held while clicking the chart to place an order at the clicked price (Shift, Ctrl, Alt, or None for a plain click). Pick a key that does not collide with your other chart shortcuts.")]
        public FTPClickOrderModifier ClickOrderModifier
        {
            // Going by the setting text, None means a plain click with no key held places the
            // order, so any ordinary left click on the chart can trigger an entry.
            get { return clickOrderModifier; }
            set { clickOrderModifier = value; }
        }
        #endregion
        #region Trading - Drag SL/PT from position

        /// <summary>
        /// Its group, "08.", sorts ahead of the click hotkey group, "09.", so these settings appear
        /// first in the grid even though they are declared later in this file.
        /// </summary>
        [Display(Name = "1. Enable Drag SL/PT from position", Order = 1, GroupName = "08. Trading · Drag SL-PT", Description = "Draggable handles on the position line — TradingView style. A naked position (no existing SL/PT) is the primary use case.")]
        public bool EnableDragSLPT
        {
            get { return enableDragSLPT; }
            set { enableDragSLPT = value; }
        }

        /// <summary>
        /// XmlIgnore because a WPF Brush is not written to the settings XML directly;
        /// ColorSLHandleSerializable carries it as a string instead. The setter keeps
        /// colorSLHandleBrush and its Color4 copy colorSLHandleColor in step, so the two always
        /// change together.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "2. SL handle color", Order = 2, GroupName = "08. Trading · Drag SL-PT", Description = "Color of the draggable stop-loss handle drawn on the position line.")]
        public System.Windows.Media.Brush ColorSLHandle
        {
            get { return colorSLHandleBrush; }
            // The brush is stored first and then converted with ToColor4. Both fields are written
            // in the same call, so colorSLHandleColor always comes from the brush just assigned.
            set { colorSLHandleBrush = value; colorSLHandleColor = ToColor4(value); }
        }
        /// <summary>
        /// Hidden from the grid, so the user edits only the brush above. The XML serializer still
        /// sees this public string and uses it as the saved form of the SL handle color.
        /// </summary>
        [Browsable(false)]
        public string ColorSLHandleSerializable
        {
            get { return Gui.Serialize.BrushToString(ColorSLHandle); }
            // This goes through ColorSLHandle rather than the field, so restoring a workspace also
            // refreshes the Color4 copy. Writing colorSLHandleBrush directly would leave
            // colorSLHandleColor holding the old color.
            set { ColorSLHandle = Gui.Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Same pairing as the SL handle: colorPTHandleBrush plus its Color4 copy
        /// colorPTHandleColor, both set together here.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "3. TP handle color", Order = 3, GroupName = "08. Trading · Drag SL-PT", Description = "Color of the draggable profit-target handle drawn on the position line.")]
        public System.Windows.Media.Brush ColorPTHandle
        {
            get { return colorPTHandleBrush; }
            // Same order as the SL handle setter: the brush is stored first, then its Color4 form
            // is taken from that same value.
            set { colorPTHandleBrush = value; colorPTHandleColor = ToColor4(value); }
        }
        [Browsable(false)]
        public string ColorPTHandleSerializable
        {
            get { return Gui.Serialize.BrushToString(ColorPTHandle); }
            // Routed through ColorPTHandle for the same reason as the SL handle, so
            // colorPTHandleColor is rebuilt on load.
            set { ColorPTHandle = Gui.Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Unlike the SL/TP handle colors, no Color4 copy is kept; the brush goes straight into
        /// colorDragInvalid.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "4. Invalid side color (preview)", Order = 4, GroupName = "08. Trading · Drag SL-PT", Description = "Color the drag preview turns when you drag a handle to the wrong side of the market (e.g. a stop above price on a long) — a warning that releasing there would be rejected.")]
        public System.Windows.Media.Brush ColorDragInvalid
        {
            // Read and written straight through colorDragInvalid, with no conversion step, unlike
            // the two handle colors above.
            get { return colorDragInvalid; }
            set { colorDragInvalid = value; }
        }
        /// <summary>
        /// Follows the same hidden-string pattern as the handle colors, routed through
        /// ColorDragInvalid on load.
        /// </summary>
        [Browsable(false)]
        public string ColorDragInvalidSerializable
        {
            get { return Gui.Serialize.BrushToString(ColorDragInvalid); }
            set { ColorDragInvalid = Gui.Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// A double from 0 to 95. Going by the setting text, 10 on a 900 px
        /// wide panel places the handles 90 px in from the right edge.
        /// </summary>
        [Range(0, 95)]
        [Display(Name = "5. SL/TP handle offset from right edge (%)", Order = 5, GroupName = "08. Trading · Drag SL-PT", Description = "Offset of SL/TP handles from the right edge of the chart panel (near the price axis), as a percentage of panel width — can also be fine-tuned directly from the panel (Display section).")]
        public double DragHandleOffsetPct
        {
            // Going by the setting text, the value is a share of the panel width, measured in from
            // the right edge. At the upper limit of 95 on a 900 px panel, the handles sit 855 px
            // from the right edge, which leaves 45 px to the left edge.
            get { return dragHandleOffsetPct; }
            set { dragHandleOffsetPct = value; }
        }

        /// <summary>
        /// Pixel padding from 0 to 15. It applies to the live drag preview
        /// box only.
        /// </summary>
        [Range(0, 15)]
        [Display(Name = "6. Vertical padding of drag preview (px)", Order = 6, GroupName = "08. Trading · Drag SL-PT", Description = "Inner vertical padding of the live preview box while dragging is active (independent of the shared height of the static SL/TP handles — see Element Height in '16. Labels').")]
        public int DragHandlePadV
        {
            // An int, so only whole pixels are accepted. Per the setting text, the height of the
            // static handles comes from Element Height and not from this value.
            get { return dragHandlePadV; }
            set { dragHandlePadV = value; }
        }

        /// <summary>
        /// Pixel gap from 0 to 50. 0 puts the box edge right at the position
        /// price's Y.
        /// </summary>
        [Range(0, 50)]
        [Display(Name = "7. Gap from position line (px)", Order = 7, GroupName = "08. Trading · Drag SL-PT", Description = "Gap between the position price's Y and the nearest edge of the SL/TP box (same above and below) — boxes sit above/below the line, not on it, so it can never get struck through.")]
        public int DragVerticalGapPx
        {
            // The same gap is used above and below the line. With a gap of 4 and the position
            // price at Y = 300, the upper box ends at 296 and the lower box starts at 304, since
            // screen Y grows downward.
            get { return dragVerticalGapPx; }
            set { dragVerticalGapPx = value; }
        }

        [Range(0, 100)]
        [Display(Name = "8. Min. SL/TP distance from market (ticks) [unused]", Order = 8, GroupName = "08. Trading · Drag SL-PT", Description = "Currently NOT enforced — SL/PT drag only checks market side, same as native NT8 order dragging.")]
        public int MinOrderDistanceTicks
        {
            get { return minOrderDistanceTicks; }
            set { minOrderDistanceTicks = value; }
        }
        #endregion
        #region Latency Measurement

        /// <summary>
        /// Going by the setting text, the delay is UTC now minus the time of the last tick. A tick
        /// stamped 300 ms before now reads as 300 ms, which falls in the band up to 400 ms, and
        /// each chart measures this on its own.
        /// </summary>
        [Display(Name = "1. Show latency", Order = 1, GroupName = "22. Display · Latency", Description = "Show the latency pill in the panel's bottom footer — how far behind the data feed is (UTC now minus the last tick), color-coded at 150/250/400 ms. Measured per chart, so two charts can show different values.")]
        public bool ShowLatencyInPanel
        {
            get { return showLatencyInPanel; }
            set { showLatencyInPanel = value; }
        }

        /// <summary>
        /// Only the wording changes with this enum.
        /// </summary>
        [Display(Name = "2. Terminology", Order = 2, GroupName = "22. Display · Latency", Description = "Wording used for the latency states — Technical (Optimal/Stable/Degraded/Critical), Trading (Perfect/Normal/Slippage/Danger), Actionable, or Short. The thresholds (≤150/≤250/≤400/>400 ms) are the same in every option, only the labels differ.")]
        public FTPLatencyTerminology LatencyTerminology
        {
            // Changing this enum changes only the words on the pill. The state chosen for a given
            // delay stays the same in every option.
            get { return latencyTerminology; }
            set { latencyTerminology = value; }
        }

        /// <summary>
        /// The grid shows this property as LatencyContentStyle, while the value itself lives in
        /// LatencyContent, a member with a different name.
        /// </summary>
        [Display(Name = "3. Content", Order = 3, GroupName = "22. Display · Latency", Description = "What the pill shows — just the word state (Perfect/Normal/…), just the latency in ms, or both.")]
        public FTPLatencyContent LatencyContentStyle
        {
            // Stored in LatencyContent.
            get { return LatencyContent; }
            set { LatencyContent = value; }
        }

        /// <summary>
        /// No Color4 copy is made for the four latency brushes.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "4. Optimal/Perfect color (≤150ms)", Order = 4, GroupName = "22. Display · Latency", Description = "Color of the latency pill while the feed delay is 150 ms or less.")]
        public System.Windows.Media.Brush LatencyOptimalColor
        {
            // The band edges are inclusive at their upper end, going by the names. A delay of
            // exactly 150 ms uses this color, while 151 ms moves to the Stable color.
            get { return latencyOptimalColor; }
            set { latencyOptimalColor = value; }
        }
        /// <summary>
        /// All four latency string twins follow the same pattern: hidden from the grid, saved
        /// through Gui.Serialize, and routed through the brush property on load.
        /// </summary>
        [Browsable(false)]
        public string LatencyOptimalColorSerializable
        {
            get { return Gui.Serialize.BrushToString(LatencyOptimalColor); }
            set { LatencyOptimalColor = Gui.Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Covers delays above 150 ms up to and including 250 ms. At 250 ms this color still
        /// applies, and at 251 ms the Degraded color takes over.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "5. Stable/Normal color (≤250ms)", Order = 5, GroupName = "22. Display · Latency", Description = "Color of the latency pill between 150 and 250 ms - still healthy.")]
        public System.Windows.Media.Brush LatencyStableColor
        {
            get { return latencyStableColor; }
            set { latencyStableColor = value; }
        }
        [Browsable(false)]
        public string LatencyStableColorSerializable
        {
            get { return Gui.Serialize.BrushToString(LatencyStableColor); }
            set { LatencyStableColor = Gui.Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// Covers delays above 250 ms up to and including 400 ms, per the setting name and text.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "6. Degraded/Slippage color (≤400ms)", Order = 6, GroupName = "22. Display · Latency", Description = "Color of the latency pill between 250 and 400 ms - expect slippage on market orders.")]
        public System.Windows.Media.Brush LatencyDegradedColor
        {
            get { return latencyDegradedColor; }
            set { latencyDegradedColor = value; }
        }
        [Browsable(false)]
        public string LatencyDegradedColorSerializable
        {
            get { return Gui.Serialize.BrushToString(LatencyDegradedColor); }
            set { LatencyDegradedColor = Gui.Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// The only band with no upper bound. Any delay above 400 ms uses this color, however large
        /// it is.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "7. Critical/Danger color (>400ms)", Order = 7, GroupName = "22. Display · Latency", Description = "Color of the latency pill above 400 ms - the feed is lagging badly, be careful with market orders.")]
        public System.Windows.Media.Brush LatencyCriticalColor
        {
            get { return latencyCriticalColor; }
            set { latencyCriticalColor = value; }
        }
        /// <summary>
        /// Last of the four latency string twins. All four convert on get and assign back through
        /// their brush property on set, so none of them stores a string of its own.
        /// </summary>
        [Browsable(false)]
        public string LatencyCriticalColorSerializable
        {
            get { return Gui.Serialize.BrushToString(LatencyCriticalColor); }
            set { LatencyCriticalColor = Gui.Serialize.StringToBrush(value); }
        }
        #endregion
        #region Market Data — Ask/Bid strip in the panel footer

        /// <summary>
        /// Going by the setting text, each bar is scaled against the recent maximum size. With a
        /// maximum of 40 contracts, a row showing 10 contracts draws a bar a quarter of the full
        /// length.
        /// </summary>
        [Display(Name = "1. Bar length by size", Order = 1, GroupName = "26. Display · Market Data", Description = "Ask/Bid strip above the footer: the colored bar in each row grows with the size (contracts) at that price, relative to the recent maximum. Off = plain rows.")]
        public bool MarketBarBySize
        {
            get { return marketBarBySize; }
            set { marketBarBySize = value; }
        }
        #endregion
        #region Bracket Presets

        /// <summary>
        /// Stored in BracketPreset. Saved by enum member name, like the other enum settings.
        /// </summary>
        [Display(Name = "Active Preset", Order = 1, GroupName = "04. Trading · Bracket Presets", Description = "Which bracket preset new entries use for their stop and targets. None = no bracket is attached (a naked entry). The preset definitions themselves are in the 'Bracket Preset 1-5' groups, and the active one can also be switched from the panel.")]
        public FTPBracketPreset ActiveBracketPreset
        {
            // Like the other enum settings that forward to another member, this one stores nothing
            // itself. Switching the preset from the panel and from the grid both end up in
            // BracketPreset.
            get { return BracketPreset; }
            set { BracketPreset = value; }
        }

        /// <summary>
        /// Only this label differs from preset to preset in the panel row. Two presets with the
        /// same name still keep separate tick and quantity values.
        /// </summary>
        [Display(Name = "1. Name", Order = 1, GroupName = "10. Bracket Preset 1", Description = "Label shown on this preset's button in the panel's Bracket Preset row (e.g. 'Scalp', 'Runner'). Purely cosmetic - it does not affect the orders.")]
        public string BP1_Name { get { return bp1Name; } set { bp1Name = value; } }
        /// <summary>
        /// Every tick and quantity value in the presets is limited to 0–999 in the property grid,
        /// and 0 is accepted for distances as well as quantities.
        /// </summary>
        [Range(0, 999), Display(Name = "2. Stop (ticks)", Order = 2, GroupName = "10. Bracket Preset 1", Description = "Stop-loss distance from the entry price, in ticks. This is also the stop distance Auto Position Size uses to compute quantity when this preset is active.")]
        public int BP1_StopTicks { get { return bp1StopTicks; } set { bp1StopTicks = value; } }
        /// <summary>
        /// Going by the Auto-BE setting text, this T1 distance also serves as the Auto-BE trigger
        /// in Fee Cover mode, so changing it also changes when the stop is moved. For a long
        /// entered at 100.00 with a 0.25 tick, a value of 12 puts T1 at 103.00.
        /// </summary>
        [Range(0, 999), Display(Name = "3. T1 Ticks", Order = 3, GroupName = "10. Bracket Preset 1", Description = "Distance of the first profit target from the entry price, in ticks.")]
        public int BP1_T1Ticks { get { return bp1T1Ticks; } set { bp1T1Ticks = value; } }
        /// <summary>
        /// Going by the setting text, the T1, T2 and T3 quantities add up to the entry size. For
        /// example, 2, 1 and 1 give a 4-contract entry, while setting T3 Qty to 0 makes it 3 with
        /// no third target.
        /// </summary>
        [Range(0, 999), Display(Name = "4. T1 Qty (0=unused)", Order = 4, GroupName = "10. Bracket Preset 1", Description = "How many contracts are taken off at the first target. 0 disables this target level. The quantities of T1+T2+T3 together make up the entry size for a scaled-out exit.")]
        public int BP1_T1Qty { get { return bp1T1Qty; } set { bp1T1Qty = value; } }
        /// <summary>
        /// T2 Ticks has no attribute that forces it above T1 Ticks, so the grid accepts a second
        /// target closer to entry than the first.
        /// </summary>
        [Range(0, 999), Display(Name = "5. T2 Ticks", Order = 5, GroupName = "10. Bracket Preset 1", Description = "Distance of the second profit target from the entry price, in ticks.")]
        public int BP1_T2Ticks { get { return bp1T2Ticks; } set { bp1T2Ticks = value; } }
        /// <summary>
        /// A T2 Qty of 0 turns off this level while T1 and T3 still apply. With quantities 1, 0 and
        /// 2, the entry is 3 contracts split across two targets.
        /// </summary>
        [Range(0, 999), Display(Name = "6. T2 Qty (0=unused)", Order = 6, GroupName = "10. Bracket Preset 1", Description = "How many contracts are taken off at the second target. 0 disables this level (see T1 Qty).")]
        public int BP1_T2Qty { get { return bp1T2Qty; } set { bp1T2Qty = value; } }
        /// <summary>
        /// T3 Ticks is bounded the same way as the other distances, 0 to 999, with no check against
        /// T1 or T2.
        /// </summary>
        [Range(0, 999), Display(Name = "7. T3 Ticks", Order = 7, GroupName = "10. Bracket Preset 1", Description = "Distance of the third profit target from the entry price, in ticks.")]
        public int BP1_T3Ticks { get { return bp1T3Ticks; } set { bp1T3Ticks = value; } }
        /// <summary>
        /// When T3 is the runner, its quantity is what remains after T1 and T2 fill. With
        /// quantities 2, 1 and 1, one contract stays in after the first two targets, and that
        /// remainder is what the Fee Cover offset nets to breakeven.
        /// </summary>
        [Range(0, 999), Display(Name = "8. T3 Qty (0=unused)", Order = 8, GroupName = "10. Bracket Preset 1", Description = "How many contracts are taken off at the third target - typically the runner. 0 disables this level (see T1 Qty).")]
        public int BP1_T3Qty { get { return bp1T3Qty; } set { bp1T3Qty = value; } }

        /// <summary>
        /// Preset 2 mirrors preset 1 setting for setting, differing only in GroupName and its bp2
        /// fields. Each property must read and write its own bp2 field, because pointing one at a
        /// bp1 field would make two presets share a value.
        /// </summary>
        [Display(Name = "1. Name", Order = 1, GroupName = "11. Bracket Preset 2", Description = "Label shown on this preset's button in the panel's Bracket Preset row (e.g. 'Scalp', 'Runner'). Purely cosmetic - it does not affect the orders.")]
        public string BP2_Name { get { return bp2Name; } set { bp2Name = value; } }
        /// <summary>
        /// Per the setting text, Auto Position Size uses this stop distance only while preset 2 is
        /// the active preset.
        /// </summary>
        [Range(0, 999), Display(Name = "2. Stop (ticks)", Order = 2, GroupName = "11. Bracket Preset 2", Description = "Stop-loss distance from the entry price, in ticks. This is also the stop distance Auto Position Size uses to compute quantity when this preset is active.")]
        public int BP2_StopTicks { get { return bp2StopTicks; } set { bp2StopTicks = value; } }
        [Range(0, 999), Display(Name = "3. T1 Ticks", Order = 3, GroupName = "11. Bracket Preset 2", Description = "Distance of the first profit target from the entry price, in ticks.")]
        public int BP2_T1Ticks { get { return bp2T1Ticks; } set { bp2T1Ticks = value; } }
        /// <summary>
        /// The same sum rule as preset 1 applies here: the T1, T2 and T3 quantities of preset 2
        /// together set its entry size.
        /// </summary>
        [Range(0, 999), Display(Name = "4. T1 Qty (0=unused)", Order = 4, GroupName = "11. Bracket Preset 2", Description = "How many contracts are taken off at the first target. 0 disables this target level. The quantities of T1+T2+T3 together make up the entry size for a scaled-out exit.")]
        public int BP2_T1Qty { get { return bp2T1Qty; } set { bp2T1Qty = value; } }
        [Range(0, 999), Display(Name = "5. T2 Ticks", Order = 5, GroupName = "11. Bracket Preset 2", Description = "Distance of the second profit target from the entry price, in ticks.")]
        public int BP2_T2Ticks { get { return bp2T2Ticks; } set { bp2T2Ticks = value; } }
        [Range(0, 999), Display(Name = "6. T2 Qty (0=unused)", Order = 6, GroupName = "11. Bracket Preset 2", Description = "How many contracts are taken off at the second target. 0 disables this level (see T1 Qty).")]
        public int BP2_T2Qty { get { return bp2T2Qty; } set { bp2T2Qty = value; } }
        [Range(0, 999), Display(Name = "7. T3 Ticks", Order = 7, GroupName = "11. Bracket Preset 2", Description = "Distance of the third profit target from the entry price, in ticks.")]
        public int BP2_T3Ticks { get { return bp2T3Ticks; } set { bp2T3Ticks = value; } }
        [Range(0, 999), Display(Name = "8. T3 Qty (0=unused)", Order = 8, GroupName = "11. Bracket Preset 2", Description = "How many contracts are taken off at the third target - typically the runner. 0 disables this level (see T1 Qty).")]
        public int BP2_T3Qty { get { return bp2T3Qty; } set { bp2T3Qty = value; } }

        /// <summary>
        /// Preset 3 follows the same layout, backed by bp3 fields and shown in group "12.", so it
        /// lists after presets 1 and 2 in the grid.
        /// </summary>
        [Display(Name = "1. Name", Order = 1, GroupName = "12. Bracket Preset 3", Description = "Label shown on this preset's button in the panel's Bracket Preset row (e.g. 'Scalp', 'Runner'). Purely cosmetic - it does not affect the orders.")]
        public string BP3_Name { get { return bp3Name; } set { bp3Name = value; } }
        /// <summary>
        /// Each preset has its own stop distance, so switching the active preset also changes the
        /// stop that Auto Position Size works from, per the setting text.
        /// </summary>
        [Range(0, 999), Display(Name = "2. Stop (ticks)", Order = 2, GroupName = "12. Bracket Preset 3", Description = "Stop-loss distance from the entry price, in ticks. This is also the stop distance Auto Position Size uses to compute quantity when this preset is active.")]
        public int BP3_StopTicks { get { return bp3StopTicks; } set { bp3StopTicks = value; } }
        [Range(0, 999), Display(Name = "3. T1 Ticks", Order = 3, GroupName = "12. Bracket Preset 3", Description = "Distance of the first profit target from the entry price, in ticks.")]
        public int BP3_T1Ticks { get { return bp3T1Ticks; } set { bp3T1Ticks = value; } }
        /// <summary>
        /// With all three quantities at 0, no target level is active for preset 3.
        /// </summary>
        [Range(0, 999), Display(Name = "4. T1 Qty (0=unused)", Order = 4, GroupName = "12. Bracket Preset 3", Description = "How many contracts are taken off at the first target. 0 disables this target level. The quantities of T1+T2+T3 together make up the entry size for a scaled-out exit.")]
        public int BP3_T1Qty { get { return bp3T1Qty; } set { bp3T1Qty = value; } }
        [Range(0, 999), Display(Name = "5. T2 Ticks", Order = 5, GroupName = "12. Bracket Preset 3", Description = "Distance of the second profit target from the entry price, in ticks.")]
        public int BP3_T2Ticks { get { return bp3T2Ticks; } set { bp3T2Ticks = value; } }
        [Range(0, 999), Display(Name = "6. T2 Qty (0=unused)", Order = 6, GroupName = "12. Bracket Preset 3", Description = "How many contracts are taken off at the second target. 0 disables this level (see T1 Qty).")]
        public int BP3_T2Qty { get { return bp3T2Qty; } set { bp3T2Qty = value; } }
        [Range(0, 999), Display(Name = "7. T3 Ticks", Order = 7, GroupName = "12. Bracket Preset 3", Description = "Distance of the third profit target from the entry price, in ticks.")]
        public int BP3_T3Ticks { get { return bp3T3Ticks; } set { bp3T3Ticks = value; } }
        /// <summary>
        /// Last setting in the preset 3 group. Its Order of 8 places it after T3 Ticks, matching
        /// presets 1 and 2.
        /// </summary>
        [Range(0, 999), Display(Name = "8. T3 Qty (0=unused)", Order = 8, GroupName = "12. Bracket Preset 3", Description = "How many contracts are taken off at the third target - typically the runner. 0 disables this level (see T1 Qty).")]
        public int BP3_T3Qty { get { return bp3T3Qty; } set { bp3T3Qty = value; } }
        #endregion
    }
}
