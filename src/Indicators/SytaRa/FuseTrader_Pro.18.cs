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
            get { return Gui.Serialize.BrushToString(AddSellBrush); }
            // Assigning through AddSellBrush rather than a field means whatever that setter does
            // also runs when a saved workspace is loaded.
            set { AddSellBrush = Gui.Serialize.StringToBrush(value); }
        }
        #endregion

        #region Auto-BE Properties

        /// <summary>
        /// Public property names serve as the keys for saved settings, so renaming one loses the
        /// stored value on load. This setting has no field of its own: it reads and writes
        /// AxisThickness, so any code that assigns AxisThickness also changes this setting and what
        /// gets saved.
        /// </summary>
        [Range(1, int.MaxValue), Display(Name = "Auto-BE: Trigger (Profit in Ticks)", Order = 5, GroupName = "05. Trading · Breakeven", Description = "How far the trade must be in profit, in ticks, before Auto-BE moves the stop by itself. Only used in Manual offset mode — in Fee Cover mode the trigger is taken from the active preset's T1 instead (see Offset Mode below). Only used while the Auto-BE toggle in the panel is ON. Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
        public int AutoBETicks
        {
            // Range starts at 1, so the property grid refuses 0 and negatives. The setter does not
            // clamp, so values assigned from code are not bounded.
            get { return AxisThickness; }
            set { AxisThickness = value; }
        }
        /// <summary>
        /// Stored in TickLength. The accepted span runs from -100 to 100 ticks, with 0 as the
        /// midpoint.
        /// </summary>
        [Range(-100, 100), Display(Name = "Auto-BE: Stop Offset From Entry (Ticks)", Order = 6, GroupName = "05. Trading · Breakeven", Description = "Where Auto-BE puts the stop once it triggers: entry price plus this many ticks. 0 = exact breakeven, positive locks in a small profit, negative gives the trade a bit more room past entry (e.g. to cover fees while a partial exit already booked the real profit). Only used in Manual offset mode — ignored in Fee Cover mode (see Offset Mode below). Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
        public int AutoBEOffset
        {
            get { return TickLength; }
            set { TickLength = value; }
        }
        /// <summary>
        /// Stored in AutoBreakEvenMode. Enums are written to XML by member name, so renaming an
        /// FTPAutoBEOffsetMode member stops older saved settings from restoring.
        /// </summary>
        [Display(Name = "Auto-BE: Offset Mode", Order = 7, GroupName = "05. Trading · Breakeven", Description = "Manual: use the Trigger/Offset values above, set by you. Fee Cover: computes the trigger/offset automatically instead, always aiming to at least cover fees — with a multi-target preset and contracts left after T1 fills, the offset nets the REMAINING contracts to breakeven (T1's realized profit covers the rest) plus a small fee buffer, and the stop can land past entry on the losing side by design; with a single-target preset (or no preset) it's a plain profit-plus-buffer breakeven instead. Fee Cover applies regardless of how many contracts are in the market — it never silently reuses the Manual values. Stored separately for Mini and Micro instruments together with all Stop Management values (MINI/MICRO chip in the Settings tab); once set there, the stored value is used instead of this one.")]
        public FTPAutoBEOffsetMode AutoBEOffsetMode
        {
            get { return AutoBreakEvenMode; }
            set { AutoBreakEvenMode = value; }
        }
        /// <summary>
        /// The Mini and Micro buffers are separate settings, held in BreakEvenOffset and
        /// BreakEvenTicks. Both are limited to 0–100, so a buffer can only add ticks, never
        /// subtract them.
        /// </summary>
        [Range(0, 100), Display(Name = "Auto-BE: Fee Buffer — Mini (ticks)", Order = 8, GroupName = "05. Trading · Breakeven", Description = "Fee Cover mode only. Extra ticks added on top of the computed net-breakeven offset for full-size ('Mini') contracts (e.g. ES, NQ, YM, RTY) — covers commissions/fees so the trade nets flat or slightly positive rather than exactly zero.")]
        public int AutoBEFeeBufferMini
        {
            get { return BreakEvenOffset; }
            set { BreakEvenOffset = value; }
        }
        [Range(0, 100), Display(Name = "Auto-BE: Fee Buffer — Micro (ticks)", Order = 9, GroupName = "05. Trading · Breakeven", Description = "Fee Cover mode only. Same as the Mini buffer above, but for Micro contracts (root symbol starting with 'M', e.g. MES, MNQ, MYM, M2K) — usually needs more ticks since micro tick values are smaller relative to typical fees.")]
        public int AutoBEFeeBufferMicro
        {
            get { return BreakEvenTicks; }
            set { BreakEvenTicks = value; }
        }
        #endregion
        #region Verbose Logging
        /// <summary>
        /// The two logging switches persist through IsBreakEvenLocked and IsBreakEvenArmed. A write
        /// to either field flips the matching logging switch as well.
        /// </summary>
        [Display(Name = "Verbose Log: Orders / Brackets", Order = 1, GroupName = "25. Logging and Diagnostics", Description = "Audit trail for the bracket system (order submission, OCO wiring, SL/PT re-placement) into the NinjaScript Output window. Default OFF.")]
        public bool VerboseLog
        {
            get { return verboseLog; }
            set { verboseLog = value; }
        }
        [Display(Name = "Verbose Log: News", Order = 2, GroupName = "25. Logging and Diagnostics", Description = "Verbose [NewsAlert]/[News]/[NewsCache] logs — one-off events only (timer start/stop, download, dedup), never a log on every tick. Default OFF.")]
        public bool DebugLogging
        {
            get { return IsBreakEvenArmed; }
            set { IsBreakEvenArmed = value; }
        }
        #endregion
        #region Trading - Click Hotkey (modifier + click to place order)

        /// <summary>
        /// Stored in IsBreakEvenVisible.
        /// </summary>
        [Display(Name = "1. Enable Modifier+Click Order", Order = 1, GroupName = "09. Trading · Click Hotkey", Description = "Shift/Ctrl/Alt + click on chart places an order at the clicked price using the active bracket preset.")]
        public bool EnableClickOrderHotkey
        {
            get { return IsBreakEvenVisible; }
            set { IsBreakEvenVisible = value; }
        }

        /// <summary>
        /// Stored in ClickOrderModifier2 and saved by enum member name.
        /// </summary>
        [Display(Name = "2. Modifier Key", Order = 2, GroupName = "09. Trading · Click Hotkey", Description = "Which key must be held while clicking the chart to place an order at the clicked price (Shift, Ctrl, Alt, or None for a plain click). Pick a key that does not collide with your other chart shortcuts.")]
        public FTPClickOrderModifier ClickOrderModifier
        {
            get { return ClickOrderModifier2; }
            set { ClickOrderModifier2 = value; }
        }
        #endregion
        #region Trading - Drag SL/PT from position

        /// <summary>
        /// IsModifierHeld carries the persisted on/off state of handle dragging. Anything that
        /// writes that field also turns this setting on or off.
        /// </summary>
        [Display(Name = "1. Enable Drag SL/PT from position", Order = 1, GroupName = "08. Trading · Drag SL-PT", Description = "Draggable handles on the position line — TradingView style. A naked position (no existing SL/PT) is the primary use case.")]
        public bool EnableDragSLPT
        {
            get { return IsModifierHeld; }
            set { IsModifierHeld = value; }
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
            set { colorSLHandleBrush = value; colorSLHandleColor = ToColor4(value); }
        }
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
        /// MarkerBrush.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "4. Invalid side color (preview)", Order = 4, GroupName = "08. Trading · Drag SL-PT", Description = "Color the drag preview turns when you drag a handle to the wrong side of the market (e.g. a stop above price on a long) — a warning that releasing there would be rejected.")]
        public System.Windows.Media.Brush ColorDragInvalid
        {
            get { return MarkerBrush; }
            set { MarkerBrush = value; }
        }
        [Browsable(false)]
        public string ColorDragInvalidSerializable
        {
            get { return Gui.Serialize.BrushToString(ColorDragInvalid); }
            set { ColorDragInvalid = Gui.Serialize.StringToBrush(value); }
        }

        /// <summary>
        /// A double from 0 to 95, stored in MarkerSize. Going by the setting text, 10 on a 900 px
        /// wide panel places the handles 90 px in from the right edge.
        /// </summary>
        [Range(0, 95)]
        [Display(Name = "5. SL/TP handle offset from right edge (%)", Order = 5, GroupName = "08. Trading · Drag SL-PT", Description = "Offset of SL/TP handles from the right edge of the chart panel (near the price axis), as a percentage of panel width — can also be fine-tuned directly from the panel (Display section).")]
        public double DragHandleOffsetPct
        {
            get { return MarkerSize; }
            set { MarkerSize = value; }
        }

        /// <summary>
        /// Pixel padding from 0 to 15, stored in MarkerIndex. It applies to the live drag preview
        /// box only.
        /// </summary>
        [Range(0, 15)]
        [Display(Name = "6. Vertical padding of drag preview (px)", Order = 6, GroupName = "08. Trading · Drag SL-PT", Description = "Inner vertical padding of the live preview box while dragging is active (independent of the shared height of the static SL/TP handles — see Element Height in '16. Labels').")]
        public int DragHandlePadV
        {
            get { return MarkerIndex; }
            set { MarkerIndex = value; }
        }

        /// <summary>
        /// Pixel gap from 0 to 50, stored in MarkerCount. 0 puts the box edge right at the position
        /// price's Y.
        /// </summary>
        [Range(0, 50)]
        [Display(Name = "7. Gap from position line (px)", Order = 7, GroupName = "08. Trading · Drag SL-PT", Description = "Gap between the position price's Y and the nearest edge of the SL/TP box (same above and below) — boxes sit above/below the line, not on it, so it can never get struck through.")]
        public int DragVerticalGapPx
        {
            get { return MarkerCount; }
            set { MarkerCount = value; }
        }

        [Range(0, 100)]
        [Display(Name = "8. Min. SL/TP distance from market (ticks) [unused]", Order = 8, GroupName = "08. Trading · Drag SL-PT", Description = "Currently NOT enforced — SL/PT drag only checks market side, same as native NT8 order dragging.")]
        public int MinOrderDistanceTicks
        {
            get { return MarkerStep; }
            set { MarkerStep = value; }
        }
        #endregion
        #region Latency Measurement

        /// <summary>
        /// Stored in IsMarkerOutlined.
        /// </summary>
        [Display(Name = "1. Show latency", Order = 1, GroupName = "22. Display · Latency", Description = "Show the latency pill in the panel's bottom footer — how far behind the data feed is (UTC now minus the last tick), color-coded at 150/250/400 ms. Measured per chart, so two charts can show different values.")]
        public bool ShowLatencyInPanel
        {
            get { return IsMarkerOutlined; }
            set { IsMarkerOutlined = value; }
        }

        /// <summary>
        /// Only the wording changes with this enum. Stored in LatencyTerminology2.
        /// </summary>
        [Display(Name = "2. Terminology", Order = 2, GroupName = "22. Display · Latency", Description = "Wording used for the latency states — Technical (Optimal/Stable/Degraded/Critical), Trading (Perfect/Normal/Slippage/Danger), Actionable, or Short. The thresholds (≤150/≤250/≤400/>400 ms) are the same in every option, only the labels differ.")]
        public FTPLatencyTerminology LatencyTerminology
        {
            get { return LatencyTerminology2; }
            set { LatencyTerminology2 = value; }
        }

        [Display(Name = "3. Content", Order = 3, GroupName = "22. Display · Latency", Description = "What the pill shows — just the word state (Perfect/Normal/…), just the latency in ms, or both.")]
        public FTPLatencyContent LatencyContentStyle
        {
            // Stored in LatencyContent.
            get { return LatencyContent; }
            set { LatencyContent = value; }
        }

        /// <summary>
        /// The four latency colors map in order onto LatencyGoodBrush, LatencyWarnBrush,
        /// LatencyBadBrush and LatencyNeutralBrush, so the critical state is held in
        /// LatencyNeutralBrush. No Color4 copy is made for these brushes.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "4. Optimal/Perfect color (≤150ms)", Order = 4, GroupName = "22. Display · Latency", Description = "Color of the latency pill while the feed delay is 150 ms or less.")]
        public System.Windows.Media.Brush LatencyOptimalColor
        {
            get { return LatencyGoodBrush; }
            set { LatencyGoodBrush = value; }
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

        [XmlIgnore]
        [Display(Name = "5. Stable/Normal color (≤250ms)", Order = 5, GroupName = "22. Display · Latency", Description = "Color of the latency pill between 150 and 250 ms - still healthy.")]
        public System.Windows.Media.Brush LatencyStableColor
        {
            get { return LatencyWarnBrush; }
            set { LatencyWarnBrush = value; }
        }
        [Browsable(false)]
        public string LatencyStableColorSerializable
        {
            get { return Gui.Serialize.BrushToString(LatencyStableColor); }
            set { LatencyStableColor = Gui.Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "6. Degraded/Slippage color (≤400ms)", Order = 6, GroupName = "22. Display · Latency", Description = "Color of the latency pill between 250 and 400 ms - expect slippage on market orders.")]
        public System.Windows.Media.Brush LatencyDegradedColor
        {
            get { return LatencyBadBrush; }
            set { LatencyBadBrush = value; }
        }
        [Browsable(false)]
        public string LatencyDegradedColorSerializable
        {
            get { return Gui.Serialize.BrushToString(LatencyDegradedColor); }
            set { LatencyDegradedColor = Gui.Serialize.StringToBrush(value); }
        }

        [XmlIgnore]
        [Display(Name = "7. Critical/Danger color (>400ms)", Order = 7, GroupName = "22. Display · Latency", Description = "Color of the latency pill above 400 ms - the feed is lagging badly, be careful with market orders.")]
        public System.Windows.Media.Brush LatencyCriticalColor
        {
            get { return LatencyNeutralBrush; }
            set { LatencyNeutralBrush = value; }
        }
        [Browsable(false)]
        public string LatencyCriticalColorSerializable
        {
            get { return Gui.Serialize.BrushToString(LatencyCriticalColor); }
            set { LatencyCriticalColor = Gui.Serialize.StringToBrush(value); }
        }
        #endregion
        #region Market Data — Ask/Bid strip in the panel footer

        /// <summary>
        /// Stored in IsMarkerFilled.
        /// </summary>
        [Display(Name = "1. Bar length by size", Order = 1, GroupName = "26. Display · Market Data", Description = "Ask/Bid strip above the footer: the colored bar in each row grows with the size (contracts) at that price, relative to the recent maximum. Off = plain rows.")]
        public bool MarketBarBySize
        {
            get { return IsMarkerFilled; }
            set { IsMarkerFilled = value; }
        }
        #endregion
        #region Bracket Presets

        /// <summary>
        /// Stored in BracketPreset. Saved by enum member name, like the other enum settings.
        /// </summary>
        [Display(Name = "Active Preset", Order = 1, GroupName = "04. Trading · Bracket Presets", Description = "Which bracket preset new entries use for their stop and targets. None = no bracket is attached (a naked entry). The preset definitions themselves are in the 'Bracket Preset 1-5' groups, and the active one can also be switched from the panel.")]
        public FTPBracketPreset ActiveBracketPreset
        {
            get { return BracketPreset; }
            set { BracketPreset = value; }
        }

        /// <summary>
        /// Preset 1 is held, in property order, in BracketLabel, BracketTicksA–E, BracketOffsetA
        /// and BracketOffsetB. These mappings are the only link between a preset field and its
        /// backing member, so reusing one of those members elsewhere would overwrite the preset.
        /// </summary>
        [Display(Name = "1. Name", Order = 1, GroupName = "10. Bracket Preset 1", Description = "Label shown on this preset's button in the panel's Bracket Preset row (e.g. 'Scalp', 'Runner'). Purely cosmetic - it does not affect the orders.")]
        public string BP1_Name { get { return BracketLabel; } set { BracketLabel = value; } }
        /// <summary>
        /// Every tick and quantity value in the presets is limited to 0–999 in the property grid,
        /// and 0 is accepted for distances as well as quantities.
        /// </summary>
        [Range(0, 999), Display(Name = "2. Stop (ticks)", Order = 2, GroupName = "10. Bracket Preset 1", Description = "Stop-loss distance from the entry price, in ticks. This is also the stop distance Auto Position Size uses to compute quantity when this preset is active.")]
        public int BP1_StopTicks { get { return BracketTicksA; } set { BracketTicksA = value; } }
        [Range(0, 999), Display(Name = "3. T1 Ticks", Order = 3, GroupName = "10. Bracket Preset 1", Description = "Distance of the first profit target from the entry price, in ticks.")]
        public int BP1_T1Ticks { get { return BracketTicksB; } set { BracketTicksB = value; } }
        /// <summary>
        /// Going by the setting text, the T1, T2 and T3 quantities add up to the entry size. For
        /// example, 2, 1 and 1 give a 4-contract entry, while setting T3 Qty to 0 makes it 3 with
        /// no third target.
        /// </summary>
        [Range(0, 999), Display(Name = "4. T1 Qty (0=unused)", Order = 4, GroupName = "10. Bracket Preset 1", Description = "How many contracts are taken off at the first target. 0 disables this target level. The quantities of T1+T2+T3 together make up the entry size for a scaled-out exit.")]
        public int BP1_T1Qty { get { return BracketTicksC; } set { BracketTicksC = value; } }
        [Range(0, 999), Display(Name = "5. T2 Ticks", Order = 5, GroupName = "10. Bracket Preset 1", Description = "Distance of the second profit target from the entry price, in ticks.")]
        public int BP1_T2Ticks { get { return BracketTicksD; } set { BracketTicksD = value; } }
        [Range(0, 999), Display(Name = "6. T2 Qty (0=unused)", Order = 6, GroupName = "10. Bracket Preset 1", Description = "How many contracts are taken off at the second target. 0 disables this level (see T1 Qty).")]
        public int BP1_T2Qty { get { return BracketTicksE; } set { BracketTicksE = value; } }
        [Range(0, 999), Display(Name = "7. T3 Ticks", Order = 7, GroupName = "10. Bracket Preset 1", Description = "Distance of the third profit target from the entry price, in ticks.")]
        public int BP1_T3Ticks { get { return BracketOffsetA; } set { BracketOffsetA = value; } }
        [Range(0, 999), Display(Name = "8. T3 Qty (0=unused)", Order = 8, GroupName = "10. Bracket Preset 1", Description = "How many contracts are taken off at the third target - typically the runner. 0 disables this level (see T1 Qty).")]
        public int BP1_T3Qty { get { return BracketOffsetB; } set { BracketOffsetB = value; } }

        /// <summary>
        /// Preset 2 is held in BracketNoteA, StopTicksA–D and TargetTicksA–C in property order. The
        /// switch between member groups falls mid-preset: BP2_T2Qty is stored in TargetTicksA.
        /// </summary>
        [Display(Name = "1. Name", Order = 1, GroupName = "11. Bracket Preset 2", Description = "Label shown on this preset's button in the panel's Bracket Preset row (e.g. 'Scalp', 'Runner'). Purely cosmetic - it does not affect the orders.")]
        public string BP2_Name { get { return BracketNoteA; } set { BracketNoteA = value; } }
        [Range(0, 999), Display(Name = "2. Stop (ticks)", Order = 2, GroupName = "11. Bracket Preset 2", Description = "Stop-loss distance from the entry price, in ticks. This is also the stop distance Auto Position Size uses to compute quantity when this preset is active.")]
        public int BP2_StopTicks { get { return StopTicksA; } set { StopTicksA = value; } }
        [Range(0, 999), Display(Name = "3. T1 Ticks", Order = 3, GroupName = "11. Bracket Preset 2", Description = "Distance of the first profit target from the entry price, in ticks.")]
        public int BP2_T1Ticks { get { return StopTicksB; } set { StopTicksB = value; } }
        [Range(0, 999), Display(Name = "4. T1 Qty (0=unused)", Order = 4, GroupName = "11. Bracket Preset 2", Description = "How many contracts are taken off at the first target. 0 disables this target level. The quantities of T1+T2+T3 together make up the entry size for a scaled-out exit.")]
        public int BP2_T1Qty { get { return StopTicksC; } set { StopTicksC = value; } }
        [Range(0, 999), Display(Name = "5. T2 Ticks", Order = 5, GroupName = "11. Bracket Preset 2", Description = "Distance of the second profit target from the entry price, in ticks.")]
        public int BP2_T2Ticks { get { return StopTicksD; } set { StopTicksD = value; } }
        [Range(0, 999), Display(Name = "6. T2 Qty (0=unused)", Order = 6, GroupName = "11. Bracket Preset 2", Description = "How many contracts are taken off at the second target. 0 disables this level (see T1 Qty).")]
        public int BP2_T2Qty { get { return TargetTicksA; } set { TargetTicksA = value; } }
        [Range(0, 999), Display(Name = "7. T3 Ticks", Order = 7, GroupName = "11. Bracket Preset 2", Description = "Distance of the third profit target from the entry price, in ticks.")]
        public int BP2_T3Ticks { get { return TargetTicksB; } set { TargetTicksB = value; } }
        [Range(0, 999), Display(Name = "8. T3 Qty (0=unused)", Order = 8, GroupName = "11. Bracket Preset 2", Description = "How many contracts are taken off at the third target - typically the runner. 0 disables this level (see T1 Qty).")]
        public int BP2_T3Qty { get { return TargetTicksC; } set { TargetTicksC = value; } }

        /// <summary>
        /// Preset 3 is held, in property order, in TargetNote, RiskTicks, RewardTicks,
        /// ContractCount, MinContracts, MaxContracts2, StepContracts and DefaultContracts.
        /// </summary>
        [Display(Name = "1. Name", Order = 1, GroupName = "12. Bracket Preset 3", Description = "Label shown on this preset's button in the panel's Bracket Preset row (e.g. 'Scalp', 'Runner'). Purely cosmetic - it does not affect the orders.")]
        public string BP3_Name { get { return TargetNote; } set { TargetNote = value; } }
        [Range(0, 999), Display(Name = "2. Stop (ticks)", Order = 2, GroupName = "12. Bracket Preset 3", Description = "Stop-loss distance from the entry price, in ticks. This is also the stop distance Auto Position Size uses to compute quantity when this preset is active.")]
        public int BP3_StopTicks { get { return RiskTicks; } set { RiskTicks = value; } }
        [Range(0, 999), Display(Name = "3. T1 Ticks", Order = 3, GroupName = "12. Bracket Preset 3", Description = "Distance of the first profit target from the entry price, in ticks.")]
        public int BP3_T1Ticks { get { return RewardTicks; } set { RewardTicks = value; } }
        [Range(0, 999), Display(Name = "4. T1 Qty (0=unused)", Order = 4, GroupName = "12. Bracket Preset 3", Description = "How many contracts are taken off at the first target. 0 disables this target level. The quantities of T1+T2+T3 together make up the entry size for a scaled-out exit.")]
        public int BP3_T1Qty { get { return ContractCount; } set { ContractCount = value; } }
        [Range(0, 999), Display(Name = "5. T2 Ticks", Order = 5, GroupName = "12. Bracket Preset 3", Description = "Distance of the second profit target from the entry price, in ticks.")]
        public int BP3_T2Ticks { get { return MinContracts; } set { MinContracts = value; } }
        [Range(0, 999), Display(Name = "6. T2 Qty (0=unused)", Order = 6, GroupName = "12. Bracket Preset 3", Description = "How many contracts are taken off at the second target. 0 disables this level (see T1 Qty).")]
        public int BP3_T2Qty { get { return MaxContracts2; } set { MaxContracts2 = value; } }
        [Range(0, 999), Display(Name = "7. T3 Ticks", Order = 7, GroupName = "12. Bracket Preset 3", Description = "Distance of the third profit target from the entry price, in ticks.")]
        public int BP3_T3Ticks { get { return StepContracts; } set { StepContracts = value; } }
        [Range(0, 999), Display(Name = "8. T3 Qty (0=unused)", Order = 8, GroupName = "12. Bracket Preset 3", Description = "How many contracts are taken off at the third target - typically the runner. 0 disables this level (see T1 Qty).")]
        public int BP3_T3Qty { get { return DefaultContracts; } set { DefaultContracts = value; } }
        #endregion
    }
}
