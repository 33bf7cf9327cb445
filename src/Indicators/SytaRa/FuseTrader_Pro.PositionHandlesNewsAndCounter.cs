/*
 * Draws and updates the chart aids of this indicator: entry, stop and target badges at the open
 * position's average price, vertical news-event lines with a hover tooltip, a watermark string, a
 * bar counter, and a trailing stop that moves the working exit stop. DrawPositionHandles places
 * its badges right to left from an edge found through TryGetRightmostBadgeEdge. If no edge is
 * found it reuses the last one, or falls back to GetBadgeAnchorFraction and logs chart internals
 * through reflection. For the counter, UpdateCounterMode must run first, because it sets
 * CounterMode and CounterBarSeconds. UpdateCounterValues or UpdateTimeCounter then fill
 * counterLabel, CounterUrgency and CounterFill, and ApplyCounterVisuals pushes them into the WPF
 * caption. SelectTickTrail and ArmBarTrail arm a trailing mode and capture TrailAccount, which
 * TrailStop then uses, and ClearSelection disarms both.
 */
#region Using declarations
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaPen = System.Windows.Media.Pen;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfVisibility = System.Windows.Visibility;
using WpfCursors = System.Windows.Input.Cursors;
using DxFactory = SharpDX.DirectWrite.Factory;
using DxTextFormat = SharpDX.DirectWrite.TextFormat;
using UiStrings = Localization.UiStrings;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        #region Chart diagnostics

        /// <summary>
        /// Prints reflected chart internals to the output when VerboseLog is on. It dumps the
        /// declared properties of a settings object reached through a nonpublic ChartControl
        /// property. It also prints the fields and properties of ChartControl and ChartPanel whose
        /// names match a pattern.
        /// </summary>
        private void LogChartControlState(ChartControl chartControl)
        {
            if (!VerboseLog || IsValueCached)
                return;
            // The flag is set before any work, so a pass that throws is not repeated on later
            // renders while IsValueCached stays true.
            IsValueCached = true;
            try
            {
                // The nonpublic instance property is looked up by the name UiStrings.mY(). The
                // null-conditional gives null when the property does not exist, and that case
                // prints one message and stops.
                object inner = typeof(ChartControl).GetProperty(UiStrings.mY(), BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(chartControl);
                if (inner == null)
                {
                    Print(UiStrings.Nw());
                    return;
                }
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                object settings = inner.GetType().GetProperty(UiStrings.Nv(), flags)?.GetValue(inner);
                if (settings != null)
                {
                    // DeclaredOnly limits the dump to properties declared on the settings object's
                    // own runtime type, without inherited ones.
                    foreach (PropertyInfo property in settings.GetType().GetProperties(flags | BindingFlags.DeclaredOnly))
                    {
                        object value = null;
                        try
                        {
                            // Indexed properties are skipped because GetValue without index
                            // arguments would throw for them. A getter that throws is ignored, so
                            // the property is printed with a null value and the loop goes on.
                            if (property.GetIndexParameters().Length == 0)
                                value = property.GetValue(settings);
                        }
                        catch
                        {
                        }
                        Print(string.Concat(UiStrings.NX(), property.Name, UiStrings.Nx(), value != null ? value.ToString() : null));
                    }
                }
                // ChartPanel can be null at this point, so each target is checked before its type
                // chain is walked.
                foreach (object target in new object[] { chartControl, ChartPanel })
                {
                    if (target == null)
                        continue;
                    // The loop climbs the base types until it reaches object or a namespace equal
                    // to, or starting with, UiStrings.na(). A null namespace is replaced by
                    // UiStrings.C() before StartsWith, so that call never runs on null.
                    for (Type type = target.GetType(); type != null && type != typeof(object) && type.Namespace != UiStrings.na() && !(type.Namespace ?? UiStrings.C()).StartsWith(UiStrings.na()); type = type.BaseType)
                    {
                        foreach (FieldInfo field in type.GetFields(flags | BindingFlags.DeclaredOnly))
                        {
                            // Only members whose names match the UiStrings.NY() pattern, ignoring
                            // case, are printed, each with its declaring type and member type.
                            if (Regex.IsMatch(field.Name, UiStrings.NY(), RegexOptions.IgnoreCase))
                                Print(string.Concat(UiStrings.Ny(), type.Name, UiStrings.NZ(), field.Name, UiStrings.Nz(), field.FieldType.Name));
                        }
                        foreach (PropertyInfo property in type.GetProperties(flags | BindingFlags.DeclaredOnly))
                        {
                            if (Regex.IsMatch(property.Name, UiStrings.NY(), RegexOptions.IgnoreCase))
                                Print(string.Concat(UiStrings.Ny(), type.Name, UiStrings.nA(), property.Name, UiStrings.Nz(), property.PropertyType.Name));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure ends the whole dump with a single message holding the
                // exception text.
                Print(UiStrings.nB() + ex.Message);
            }
        }

        #endregion

        #region Position handles

        /// <summary>
        /// Draws a 1-pixel grid-colored line. A zero or reversed span (x2 &lt;= x1) draws nothing,
        /// and render exceptions are swallowed.
        /// </summary>
        private void DrawHorizontalLine(double x1, double x2, double y)
        {
            try
            {
                if (x2 <= x1)
                    return;
                // The half-pixel offset centres the 1-pixel stroke on a pixel row, so Direct2D
                // does not spread it over two rows.
                float lineY = (float)y + 0.5f;
                RenderTarget.DrawLine(new SharpDX.Vector2((float)x1, lineY), new SharpDX.Vector2((float)x2, lineY), GetCachedBrush(gridColor, 100), 1f);
            }
            catch
            {
            }
        }

        private void DrawRectangleOutline(double x, double centerY, double height, double width)
        {
            // The rectangle is built from its vertical centre, and the size is shrunk by 1 so the
            // stroke stays inside the box. Example: x=100, centerY=50, height=20, width=20 gives
            // the rect (100.5, 40.5, 19, 19).
            SharpDX.RectangleF rect = new SharpDX.RectangleF((float)x + 0.5f, (float)(centerY - height / 2d) + 0.5f, (float)width - 1f, (float)height - 1f);
            RenderTarget.DrawRectangle(rect, GetCachedBrush(outlineColor, 100), 1f);
        }

        private void DrawRectangleSafely(double x, double centerY, double height, double width)
        {
            try
            {
                // A failure while drawing one outline is swallowed, so the remaining badges still
                // get drawn.
                DrawRectangleOutline(x, centerY, height, width);
            }
            catch
            {
            }
        }

        private void DrawPositionHandles(ChartControl chartControl, ChartScale chartScale)
        {
            // The three shown-flags are cleared first, so every early return below leaves all
            // badges reported as not shown.
            IsStopBadgeShown = false;
            IsTargetBadgeShown = false;
            IsEntryBadgeShown = false;
            // Nothing is drawn while drag handling is off, during a trial, or without a chart,
            // scale, render target or instrument.
            if (!EnableDragSLPT || IsTrialActive || chartControl == null || chartScale == null || RenderTarget == null || Instrument == null)
                return;

            Account acct = account;
            if (acct == null)
                return;
            // Only the first position accepted by IsInstrumentOpen gets handles.
            Position position = acct.Positions.FirstOrDefault(new Func<Position, bool>(IsInstrumentOpen));
            if (position == null)
                return;
            DxFactory factory = NinjaTrader.Core.Globals.DirectWriteFactory;
            if (factory == null)
                return;

            // An exit order is the opposite side of the position: a long position exits with Sell,
            // a short one with BuyToCover.
            OrderAction exitAction = position.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover;
            // A stop or target badge is offered only while at most one matching working exit order
            // exists (zero included). The third argument selects the stop kind (true) or the other
            // kind (false).
            bool showStop = GetWorkingOrders(acct, exitAction, true, false).Count <= 1;
            bool showTarget = GetWorkingOrders(acct, exitAction, false, false).Count <= 1;

            double averagePrice = position.AveragePrice;
            try
            {
                // If rounding to the tick size throws, the raw average price is kept.
                averagePrice = Instrument.MasterInstrument.RoundToTickSize(position.AveragePrice);
            }
            catch
            {
            }
            // The y value is rounded to a whole pixel, so the line and outlines, which add 0.5,
            // land on a pixel centre.
            double y = Math.Round((double)chartScale.GetYByValue(averagePrice));
            double badgeHeight = 20d;
            double badgeWidth = badgeHeight;

            // The key combines side, quantity and formatted average price. A new position, or a
            // panel width that changed by more than half a pixel from ScrollOffset, resets the
            // cached anchor state.
            string key = string.Concat(position.MarketPosition.ToString(), UiStrings.E(), position.Quantity.ToString(), UiStrings.E(), position.AveragePrice.ToString(UiStrings.nb()));
            if (key != positionKey || Math.Abs(ChartPanel.W - ScrollOffset) > 0.5)
            {
                positionKey = key;
                ScrollOffset = ChartPanel.W;
                bus = 0d;
                ScrollSpeed = 0f;
            }

            float levelX;
            // A found edge is remembered in ScrollSpeed for later frames. When the scale is
            // positive and the panel is wider than 100 px, the edge's relative place is also
            // stored. Example: X=0, W=1000, levelX=850, scale 99.6 gives barPositionCache[100] =
            // 0.85.
            bool hasLevel = TryGetRightmostBadgeEdge(chartControl, out levelX);
            if (hasLevel)
            {
                ScrollSpeed = levelX;
                double scale = ReadPercentScale(chartControl);
                if (scale > 0d && ChartPanel.W > 100)
                {
                    // The lock serializes writes to barPositionCache with any other code that
                    // locks the same cache.
                    lock (barPositionCache)
                    {
                        barPositionCache[(int)Math.Round(scale)] = (levelX - ChartPanel.X) / ChartPanel.W;
                    }
                }
            }
            else if (ScrollSpeed > 0f)
            {
                // With no edge found this frame, the last found edge is reused. After the reset
                // above, ScrollSpeed is 0, so the fallback branch runs instead.
                levelX = ScrollSpeed;
                hasLevel = true;
            }

            double right;
            if (hasLevel)
            {
                // The badge group ends 5 px left of the found edge.
                right = levelX - 5d;
                if (CanLogVerboseThrottled())
                    Print(string.Concat(UiStrings.nC(), ChartPanel.X.ToString(), UiStrings.nc(), ChartPanel.W.ToString(), UiStrings.nD(), levelX.ToString(), UiStrings.nd(), right.ToString(UiStrings.Mk())));
            }
            else
            {
                // Fallback path: chart internals are logged once, and the right edge becomes a
                // fraction of the panel width taken from GetBadgeAnchorFraction.
                LogChartControlState(chartControl);
                right = ChartPanel.X + ChartPanel.W * GetBadgeAnchorFraction(chartControl) - 5d;
                if (CanLogVerboseThrottled())
                    Print(string.Concat(UiStrings.nE(), ChartPanel.X.ToString(), UiStrings.nc(), ChartPanel.W.ToString(), UiStrings.nd(), right.ToString(UiStrings.Mk())));
            }

            // The entry badge is always counted. The group is badgeCount badges of 20 px with 5 px
            // gaps. Example: three badges span 70 px, so with right=50 and X=0, leftEdge=-20, and
            // right is shifted by 22 to 72.
            int badgeCount = 1 + (showStop ? 1 : 0) + (showTarget ? 1 : 0);
            double leftEdge = right - (badgeCount * badgeWidth + (badgeCount - 1) * 5d);
            double minLeft = ChartPanel.X + 2;
            if (leftEdge < minLeft)
                right += minLeft - leftEdge;

            // Badges are laid out right to left as entry, then stop, then target. Without a stop
            // badge, the target sits directly left of the entry badge.
            double entryX = right - badgeWidth;
            double stopX = entryX - 5d - badgeWidth;
            double targetX = (showStop ? stopX : entryX) - 5d - badgeWidth;

            double margin = 8d;
            // The overlay counts as visible only when the price row is at least 8 px inside the
            // panel's top and bottom.
            IsBadgeOverlayVisible = y >= ChartPanel.Y + margin && y <= ChartPanel.Y + ChartPanel.H - margin;
            BadgeOverlayX = ChartPanel.X + ChartPanel.W - 8;
            EntryBadgeX = entryX;
            BadgeOverlayY = y;

            DxTextFormat textFormat = GetHandleTextFormat(factory);
            if (IsBadgeOverlayVisible)
                DrawHorizontalLine(showTarget ? targetX : showStop ? stopX : entryX, right + 5d, y);
            if (IsBadgeOverlayVisible)
            {
                EntryBadgeBounds = DrawLabelBox(factory, textFormat, UiStrings.Nu(), entryX, y, badgeHeight, badgeWidth, entryHandleColor, 100, null, false, true);
                IsEntryBadgeShown = true;
                DrawRectangleSafely(entryX, y, badgeHeight, badgeWidth);
            }
            // The target and stop badges are drawn whenever showTarget or showStop is true,
            // without the IsBadgeOverlayVisible test used for the entry badge and the line.
            if (showTarget)
            {
                TargetBadgeBounds = DrawLabelBox(factory, textFormat, UiStrings.ne(), targetX, y, badgeHeight, badgeWidth, colorPTHandleColor, 100, null, false, true);
                IsTargetBadgeShown = true;
                DrawRectangleSafely(targetX, y, badgeHeight, badgeWidth);
            }
            if (showStop)
            {
                StopBadgeBounds = DrawLabelBox(factory, textFormat, UiStrings.mQ(), stopX, y, badgeHeight, badgeWidth, colorSLHandleColor, 100, null, false, true);
                IsStopBadgeShown = true;
                DrawRectangleSafely(stopX, y, badgeHeight, badgeWidth);
            }
        }

        #endregion

        #region News lines

        private void DrawNewsLines(ChartControl chartControl, ChartScale chartScale)
        {
            if (!NewsLinesEnabled || chartControl == null || chartScale == null || RenderTarget == null)
                return;
            // groupedEvents is read once into a local, and every event below comes from that list.
            List<FTPNewsEventItem> events = groupedEvents;
            if (events == null || events.Count == 0)
                return;
            DxFactory factory = NinjaTrader.Core.Globals.DirectWriteFactory;
            if (factory == null)
                return;

            // The visible time range is taken from the panel's left and right x positions.
            DateTime firstVisible = chartControl.GetTimeByX(ChartPanel.X);
            DateTime lastVisible = chartControl.GetTimeByX(ChartPanel.X + ChartPanel.W);
            DateTime now = NinjaTrader.Core.Globals.Now;
            // The tooltip text is cleared on every pass, so it only shows while the cursor is near
            // a line drawn in this frame.
            hoverTooltipText = string.Empty;
            float mouseX = cursorPosition.X;
            float mouseY = cursorPosition.Y;

            // Dashed maps to Dash and Dotted maps to Dot. Any other setting draws solid lines.
            SharpDX.Direct2D1.DashStyle dashStyle = NewsLinesDashStyle == FTPNewsLineDashStyle.Dashed
                ? SharpDX.Direct2D1.DashStyle.Dash
                : NewsLinesDashStyle == FTPNewsLineDashStyle.Dotted ? SharpDX.Direct2D1.DashStyle.Dot : SharpDX.Direct2D1.DashStyle.Solid;
            SharpDX.Direct2D1.StrokeStyle strokeStyle = GetDashStrokeStyle(dashStyle);

            foreach (FTPNewsEventItem item in events)
            {
                if (NewsLinesHidePast && item.Time < now)
                    continue;
                // Events outside the visible range widened by one day on each side are skipped.
                if (item.Time < firstVisible.AddDays(-1d) || item.Time > lastVisible.AddDays(1d))
                    continue;

                SharpDX.Direct2D1.Brush brush;
                // The impact is compared with two known values. Any other impact is treated as
                // low, and an impact whose level is switched off gets no brush and is skipped.
                if (item.Impact == UiStrings.nF())
                    brush = NewsLinesShowHighImpact ? GetCachedBrush(highImpactColor, 100) : null;
                else if (item.Impact == UiStrings.nf())
                    brush = NewsLinesShowMediumImpact ? GetCachedBrush(mediumImpactColor, 100) : null;
                else
                    brush = NewsLinesShowLowImpact ? GetCachedBrush(lowImpactColor, 100) : null;
                if (brush == null)
                    continue;

                float x = chartControl.GetXByTime(item.Time);
                // Each line runs from the panel top down to a bubble NewsLinesBubbleOffsetPx above
                // the panel bottom, and the bubble is a 10×10 square centred on the line.
                float bubbleY = ChartPanel.Y + ChartPanel.H - NewsLinesBubbleOffsetPx;
                RenderTarget.DrawLine(new SharpDX.Vector2(x, ChartPanel.Y), new SharpDX.Vector2(x, bubbleY), brush, NewsLinesWidth, strokeStyle);
                RenderTarget.FillRectangle(new SharpDX.RectangleF(x - 5f, bubbleY - 5f, 10f, 10f), brush);

                // The cursor position is shifted by the panel's x before the test. Any line within
                // 10 px horizontally sets the tooltip, and the last matching event in the list
                // wins.
                float hoverX = mouseX + ChartPanel.X;
                if (Math.Abs(x - hoverX) < 10f)
                    hoverTooltipText = item.TooltipText;
            }

            if (!string.IsNullOrEmpty(hoverTooltipText))
                DrawNewsTooltip(factory, mouseX, mouseY);
        }

        private void DrawNewsTooltip(DxFactory factory, float mouseX, float mouseY)
        {
            // The layout is limited to 400×100. The box adds 7 px of padding left and right and 5
            // px top and bottom, which gives width+14 and height+10.
            DxTextFormat textFormat = GetLabelTextFormat(factory);
            SharpDX.Direct2D1.SolidColorBrush backBrush = GetCachedBrush(shadowColor, 100);
            SharpDX.Direct2D1.SolidColorBrush textBrush = GetCachedBrush(highlightColor, 100);
            using (SharpDX.DirectWrite.TextLayout layout = new SharpDX.DirectWrite.TextLayout(factory, hoverTooltipText, textFormat, 400f, 100f))
            {
                // The tooltip sits 12 px right of the cursor and above it. If its top would cross
                // the panel top, it flips to 8 px below the cursor.
                float left = mouseX + ChartPanel.X + 12f;
                float top = mouseY - layout.Metrics.Height - 8f;
                if (top < ChartPanel.Y)
                    top = mouseY + 8f;
                SharpDX.RectangleF rect = new SharpDX.RectangleF(left, top, layout.Metrics.Width + 14f, layout.Metrics.Height + 10f);
                RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = rect, RadiusX = 4f, RadiusY = 4f }, backBrush);
                RenderTarget.DrawTextLayout(new SharpDX.Vector2(rect.X + 7f, rect.Y + 5f), layout, textBrush);
            }
        }

        private void HookMouseMove()
        {
            // The context carries the owner and chart into the mouse-move handler.
            MouseMoveContext context = new MouseMoveContext();
            context.Owner = this;
            // IsHoverActive keeps the handler from being subscribed twice.
            if (IsHoverActive)
                return;
            context.Chart = ChartControl;
            if (context.Chart == null)
                return;
            // The delegate is kept in OnHoverMouseMove, so UnhookMouseMove can remove the same
            // instance.
            OnHoverMouseMove = new MouseEventHandler(context.OnMouseMove);
            context.Chart.MouseMove += OnHoverMouseMove;
            IsHoverActive = true;
        }

        private void UnhookMouseMove()
        {
            try
            {
                ChartControl chartControl = ChartControl;
                if (chartControl != null && OnHoverMouseMove != null)
                    chartControl.MouseMove -= OnHoverMouseMove;
            }
            catch
            {
            }
            // The stored handler and flag are reset even when removal failed, so a later
            // HookMouseMove subscribes again.
            OnHoverMouseMove = null;
            IsHoverActive = false;
        }

        #endregion

        #region Watermark and bar counter

        private void BuildWatermark()
        {
            // A null prefix becomes UiStrings.C(). The enabled parts are appended in a fixed order
            // (symbol, full name, description, timeframe, custom text), and all of them except the
            // timeframe end with the UiStrings.mu() separator.
            watermarkText = WmPrefix ?? UiStrings.C();
            if (WmShowSymbol)
                watermarkText = watermarkText + Instrument.MasterInstrument.Name + UiStrings.mu();
            if (WmShowExpiry)
                watermarkText = watermarkText + Instrument.FullName + UiStrings.mu();
            if (WmShowDescription)
                watermarkText = watermarkText + Instrument.MasterInstrument.Description + UiStrings.mu();
            if (WmShowTimeframe)
            {
                string unit;
                switch (BarsPeriod.BarsPeriodType)
                {
                    case BarsPeriodType.Minute:
                        unit = UiStrings.nG();
                        break;
                    case BarsPeriodType.Tick:
                        unit = UiStrings.ng();
                        break;
                    case BarsPeriodType.Volume:
                        unit = UiStrings.nH();
                        break;
                    default:
                        // Period types without a dedicated unit string use their enum name.
                        unit = BarsPeriod.BarsPeriodType.ToString();
                        break;
                }
                watermarkText += string.Format(UiStrings.nh(), BarsPeriod.Value, unit);
            }
            // Custom text is appended only when it is set and not blank.
            if (WmShowCustom && !string.IsNullOrWhiteSpace(WmCustomText))
                watermarkText = watermarkText + WmCustomText + UiStrings.mu();
            // The suffix is appended last, and Trim drops leading and trailing whitespace from the
            // whole string.
            watermarkText = (watermarkText + WmSuffix).Trim();
        }

        /// <summary>
        /// CounterMode selects the counter mode: 1 counts ticks, 2 counts volume, 3 counts time, and
        /// 4 shows no count. Volumetric, HeikenAshi and LineBreak bars follow their base period
        /// type.
        /// </summary>
        private void UpdateCounterMode()
        {
            if (BarsPeriod == null)
            {
                CounterMode = 4;
            }
            else
            {
                BarsPeriodType type = BarsPeriod.BarsPeriodType;
                BarsPeriodType baseType = BarsPeriod.BaseBarsPeriodType;
                // isTimeBase only matters for the derived types (Volumetric, LineBreak,
                // HeikenAshi), whose mode follows their base type. Example: Volumetric on a
                // 500-tick base gives mode 1.
                bool isTimeBase = baseType == BarsPeriodType.Minute || baseType == BarsPeriodType.Second;

                if (type == BarsPeriodType.Tick
                    || ((type == BarsPeriodType.Volumetric || type == BarsPeriodType.LineBreak || type == BarsPeriodType.HeikenAshi) && baseType == BarsPeriodType.Tick))
                {
                    CounterMode = 1;
                }
                else if (type == BarsPeriodType.Volume
                    || ((type == BarsPeriodType.Volumetric || type == BarsPeriodType.LineBreak || type == BarsPeriodType.HeikenAshi) && baseType == BarsPeriodType.Volume))
                {
                    CounterMode = 2;
                }
                else if (type == BarsPeriodType.Minute || type == BarsPeriodType.Second
                    || ((type == BarsPeriodType.Volumetric || type == BarsPeriodType.LineBreak || type == BarsPeriodType.HeikenAshi) && isTimeBase))
                {
                    CounterMode = 3;
                    bool hasBase = type == BarsPeriodType.Volumetric || type == BarsPeriodType.LineBreak || type == BarsPeriodType.HeikenAshi;
                    // Derived types take their length from the base value. Example: HeikenAshi on
                    // a 2-minute base gives value 2, so CounterBarSeconds is 120.
                    int value = hasBase ? BarsPeriod.BaseBarsPeriodValue : BarsPeriod.Value;
                    bool isMinutes = type == BarsPeriodType.Minute || (hasBase && baseType == BarsPeriodType.Minute);
                    // CounterBarSeconds is the bar length in seconds. A 5-minute bar gives 300 and a
                    // 30-second bar gives 30. Zero or negative values fall back to 60.
                    CounterBarSeconds = isMinutes ? value * 60 : value;
                    if (CounterBarSeconds <= 0)
                        CounterBarSeconds = 60;
                }
                else
                {
                    CounterMode = 4;
                }
            }
            // IsCounterOff mirrors mode 4, and the title label is refreshed on every call.
            IsCounterOff = CounterMode == 4;
            titleText = GetBarsPeriodLabel();
        }

        private string GetBarsPeriodLabel()
        {
            try
            {
                // A missing BarsPeriod, or any exception, gives UiStrings.C().
                if (BarsPeriod == null)
                    return UiStrings.C();
                int value = BarsPeriod.Value;
                switch (BarsPeriod.BarsPeriodType)
                {
                    case BarsPeriodType.Minute:
                        // Minute, second, volume and tick get a unit suffix after the value. Other
                        // types show the value only.
                        return UiStrings.nI() + value.ToString() + UiStrings.ni();
                    case BarsPeriodType.Second:
                        return UiStrings.nI() + value.ToString() + UiStrings.nJ();
                    case BarsPeriodType.Volume:
                        return UiStrings.nI() + value.ToString() + UiStrings.nj();
                    case BarsPeriodType.Tick:
                        return UiStrings.nI() + value.ToString() + UiStrings.nK();
                    default:
                        return UiStrings.nI() + value.ToString();
                }
            }
            catch
            {
                return UiStrings.C();
            }
        }

        private void UpdateCounterValues()
        {
            // Mode 4 clears the label to UiStrings.nk() and zeroes the urgency and the fill.
            if (CounterMode == 4)
            {
                counterLabel = UiStrings.nk();
                CounterUrgency = 0;
                CounterFill = 0f;
                return;
            }
            if (CounterMode == 1)
            {
                // Plain tick bars use Value, and derived types use their base value. A
                // non-positive size becomes 1 to avoid dividing by zero.
                double ticksPerBar = BarsPeriod.BarsPeriodType == BarsPeriodType.Tick ? BarsPeriod.Value : BarsPeriod.BaseBarsPeriodValue;
                if (ticksPerBar <= 0d)
                    ticksPerBar = 1d;
                // Example: 500 ticks per bar with 380 counted gives 120 remaining, an alert
                // percent of 24 and a fill of 0.76. CounterCountUp picks whether 380 or 120 is
                // shown.
                double ticks = Bars != null ? Bars.TickCount : 0;
                double remaining = Math.Max(0d, ticksPerBar - ticks);
                counterLabel = (CounterCountUp ? ticks : remaining).ToString(UiStrings.e()) + UiStrings.nK();
                UpdateAlertState(remaining / ticksPerBar * 100d);
                CounterFill = (float)Clamp01(ticks / ticksPerBar);
                return;
            }
            if (CounterMode == 2)
            {
                double volumePerBar = BarsPeriod.BarsPeriodType == BarsPeriodType.Volume ? BarsPeriod.Value : BarsPeriod.BaseBarsPeriodValue;
                if (volumePerBar <= 0d)
                    volumePerBar = 1d;
                // The current bar's Volume[0] is the amount counted so far, and it is 0 when there
                // are no bars.
                double volume = Bars != null && Bars.Count > 0 ? Volume[0] : 0d;
                double remaining = Math.Max(0d, volumePerBar - volume);
                counterLabel = (CounterCountUp ? volume : remaining).ToString(UiStrings.e()) + UiStrings.nL();
                UpdateAlertState(remaining / volumePerBar * 100d);
                CounterFill = (float)Clamp01(volume / volumePerBar);
                return;
            }
            // Time mode only records the current bar's timestamp here. UpdateTimeCounter measures
            // the time left as barTime minus now.
            if (Bars != null && Bars.Count > 0)
                barTime = Times[0][0];
        }

        private void UpdateAlertState(double remainingPercent)
        {
            // With alerts off, urgency is always 0.
            if (!EnableCounterTimeAlert)
            {
                CounterUrgency = 0;
                return;
            }
            double threshold = CounterUrgentVolTickPct;
            // Urgent when the remaining percent is at or below the threshold. Example: with a
            // threshold of 20, 24% remaining gives 0 and 15% gives 1.
            CounterUrgency = remainingPercent <= threshold ? 1 : 0;
        }

        private void UpdateTimeCounter()
        {
            if (CounterMode != 3)
                return;
            // The remaining time is clamped to the range from 0 to CounterBarSeconds.
            TimeSpan remaining = barTime - GetCurrentTime();
            if (remaining.Ticks < 0L)
                remaining = TimeSpan.Zero;
            if (CounterBarSeconds > 0 && remaining.TotalSeconds > CounterBarSeconds)
                remaining = TimeSpan.FromSeconds(CounterBarSeconds);
            // Example: a 300-second bar with 95 s left gives elapsed 205 and a fill of 1 - 95/300
            // ≈ 0.683. It turns urgent once the 95 s are at or below CounterTimeAlertLevel.
            double elapsed = CounterBarSeconds > 0 ? Math.Max(0d, CounterBarSeconds - remaining.TotalSeconds) : 0d;
            counterLabel = FormatMinutesSeconds(CounterCountUp ? TimeSpan.FromSeconds(elapsed) : remaining);
            CounterUrgency = EnableCounterTimeAlert && remaining.TotalSeconds <= CounterTimeAlertLevel.TotalSeconds ? 1 : 0;
            CounterFill = CounterBarSeconds > 0 ? (float)Clamp01(1d - remaining.TotalSeconds / CounterBarSeconds) : 0f;
        }

        private void ApplyCounterVisuals()
        {
            // Nothing happens until the caption text and border exist.
            if (CaptionText == null || CaptionBorder == null)
                return;

            bool isFlat = true;
            // An account or position lookup that throws leaves isFlat true.
            try
            {
                Account acct = account;
                Position position = acct == null ? null : acct.Positions.FirstOrDefault(new Func<Position, bool>(IsInstrumentMatched));
                isFlat = position == null || position.MarketPosition == MarketPosition.Flat;
            }
            catch
            {
            }

            // The caption is dimmed to 0.55 opacity only when CounterDimWhenFlat is on and there
            // is no open position.
            CaptionBorder.Opacity = CounterDimWhenFlat && isFlat ? 0.55 : 1d;
            CaptionText.Text = counterLabel;

            // When a color property is null, the matching default brush is used instead,
            // separately for the normal and the urgent state.
            MediaBrush textBrush = CounterUrgency != 1 ? (CounterNormalColor ?? defaultTextBrush) : (CounterUrgentTextColor ?? defaultUrgentTextBrush);
            MediaBrush barBrush = CounterUrgency != 1 ? (CounterNormalBarColor ?? defaultBarBrush) : (CounterAlertTextColor ?? brickBrush);

            CaptionBorder.Background = CounterNormalBackColor ?? new SolidColorBrush(MediaColor.FromArgb(215, 15, 15, 15));
            CaptionText.Foreground = textBrush;
            // The border takes the bar brush only while urgent, and is transparent otherwise.
            CaptionBorder.BorderBrush = CounterUrgency == 1 ? barBrush : MediaBrushes.Transparent;

            bool levelChanged = CounterUrgency != lastAlertLevel;
            if (CounterFillBar != null)
            {
                double trackWidth = CaptionGrid != null ? CaptionGrid.ActualWidth : 0d;
                double fraction = CounterFill;
                // The fill width is the track's actual width times CounterFill. Example: a 200 px
                // track at 0.76 gives 152 px. It is 0 until the grid has a width.
                double fillWidth = trackWidth > 0d ? Math.Max(0d, trackWidth * fraction) : 0d;
                // The bar is touched only when its width moves by more than half a pixel or the
                // urgency level changed.
                if (Math.Abs(fillWidth - lastFillWidth) > 0.5 || levelChanged)
                {
                    CounterFillBar.Fill = barBrush;
                    CounterFillBar.Width = fillWidth;
                    if (TopRule != null)
                        TopRule.Fill = defaultFillBrush;
                    lastFillWidth = fillWidth;
                }
            }
            // lastAlertLevel is stored after the comparison above, so the next call detects the
            // change.
            lastAlertLevel = CounterUrgency;
        }

        private static string FormatMinutesSeconds(TimeSpan span)
        {
            if (span.Ticks < 0L)
                span = TimeSpan.Zero;
            // Whole minutes come from TotalMinutes, so spans over an hour keep counting minutes.
            // Example: 1h05m07s gives 65 and 7, each formatted with UiStrings.nl(). Negative spans
            // show as zero.
            return ((int)Math.Floor(span.TotalMinutes)).ToString(UiStrings.nl()) + UiStrings.nM() + span.Seconds.ToString(UiStrings.nl());
        }

        private static string FormatDuration(TimeSpan span)
        {
            if (span.Ticks < 0L)
                span = TimeSpan.Zero;
            // An hours part is added only from one hour up. Example: 1h05m07s gives hours 1,
            // minutes 5, seconds 7, while 4m09s gives minutes and seconds only.
            int hours = (int)Math.Floor(span.TotalHours);
            if (hours <= 0)
                return span.Minutes.ToString(UiStrings.nl()) + UiStrings.nM() + span.Seconds.ToString(UiStrings.nl());
            return hours.ToString() + UiStrings.nM() + span.Minutes.ToString(UiStrings.nl()) + UiStrings.nM() + span.Seconds.ToString(UiStrings.nl());
        }

        private bool IsPlaybackConnected()
        {
            return Connection.PlaybackConnection != null;
        }

        private DateTime GetCurrentTime()
        {
            // The playback clock is used when a playback connection exists.
            DateTime now = Connection.PlaybackConnection != null ? Connection.PlaybackConnection.Now : NinjaTrader.Core.Globals.Now;
            // Fractional seconds are dropped by counting whole seconds since MinDate and adding
            // them back. Example: 10:00:05.750 becomes 10:00:05.
            if (now.Millisecond > 0)
                now = NinjaTrader.Core.Globals.MinDate.AddSeconds((long)Math.Floor(now.Subtract(NinjaTrader.Core.Globals.MinDate).TotalSeconds));
            return now;
        }

        private static double Clamp01(double value)
        {
            // Example: -0.2 becomes 0 and 1.3 becomes 1.
            if (value < 0d)
                return 0d;
            if (value > 1d)
                return 1d;
            return value;
        }

        #endregion

        #region Orders and selection

        /// <summary>
        /// A sell stop must stay below the limit from GetBidPrice, and a buy-to-cover stop
        /// must stay above the limit from GetAskPrice. A limit of zero or less means no
        /// bound. Any exception during the change returns false.
        /// </summary>
        private bool TryChangeStopPrice(Account acct, Order order, double stopPrice)
        {
            try
            {
                // Orders with any other action get no price bound check before the change.
                if (order.OrderAction == OrderAction.Sell)
                {
                    double limit = GetBidPrice();
                    if (limit > 0d && stopPrice >= limit)
                        return false;
                }
                else if (order.OrderAction == OrderAction.BuyToCover)
                {
                    double limit = GetAskPrice();
                    if (limit > 0d && stopPrice <= limit)
                        return false;
                }
                // The new stop price is set on the order, then submitted through the account's
                // Change.
                order.StopPriceChanged = stopPrice;
                acct.Change(new[] { order });
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void ClearSelection()
        {
            // Both trailing modes are disarmed, and the distance, last action time and best price
            // are reset.
            IsTickTrailOn = false;
            IsBarTrailOn = false;
            TickTrailDistance = 0;
            lastActionTime = DateTime.MinValue;
            TickTrailBestPrice = 0d;
            QueueUiRefresh();
        }

        private void SelectTickTrail(int trailTicks)
        {
            // Selecting the distance that is already active disarms trailing. A different distance
            // switches to it.
            if (IsTickTrailOn && TickTrailDistance == trailTicks)
            {
                ClearSelection();
                return;
            }
            // The account is captured at arming time, and TrailStop uses it until the mode is
            // armed again.
            TrailAccount = FindAccount();
            IsBarTrailOn = false;
            IsTickTrailOn = true;
            TickTrailDistance = trailTicks;
            lastActionTime = DateTime.MinValue;
            // The best price is cleared, so the next price after arming seeds it again.
            TickTrailBestPrice = 0d;
            QueueUiRefresh();
        }

        private void ArmBarTrail()
        {
            // A second press while bar trailing is armed disarms it.
            if (IsBarTrailOn)
            {
                ClearSelection();
                return;
            }
            TrailAccount = FindAccount();
            IsTickTrailOn = false;
            TickTrailDistance = 0;
            IsBarTrailOn = true;
            QueueUiRefresh();
        }

        /// <summary>
        /// Runs as prices arrive. TR1/TR2 (IsTickTrailOn): the stop follows the best price reached
        /// since arming at TickTrailDistance ticks. Bar (IsBarTrailOn): on each newly closed bar, the stop
        /// goes SmartOffsetTicks beyond the low (long) or high (short) of the last
        /// SmartCandlesBack closed bars. Both use the account taken when the mode was armed and
        /// only ever tighten the stop.
        /// </summary>
        private void TrailStop()
        {
            if (!IsTickTrailOn && !IsBarTrailOn)
                return;
            Account acct = TrailAccount;
            Position pos = acct == null ? null : acct.Positions.FirstOrDefault(IsActiveInstrumentPosition);
            if (pos == null)
            {
                // The best price belongs to one position, so the next one starts again.
                TickTrailBestPrice = 0d;
                return;
            }
            bool isLong = pos.MarketPosition == MarketPosition.Long;
            double stopPrice;
            if (IsTickTrailOn)
            {
                // A best price of 0 is seeded from Close[0], then ratchets up for longs and down
                // for shorts. Example: long, distance 8, tick 0.25, best 4500 gives a stop of
                // 4498.
                TickTrailBestPrice = TickTrailBestPrice <= 0d ? Close[0] : isLong ? Math.Max(TickTrailBestPrice, Close[0]) : Math.Min(TickTrailBestPrice, Close[0]);
                stopPrice = isLong ? TickTrailBestPrice - TickTrailDistance * TickSize : TickTrailBestPrice + TickTrailDistance * TickSize;
            }
            else
            {
                // Bar mode acts only on a bar's first tick, and only once SmartCandlesBack closed
                // bars exist.
                if (!IsFirstTickOfBar || CurrentBar < SmartCandlesBack)
                    return;
                // The scan runs from bar 1 (the last closed bar) back to SmartCandlesBack.
                // Example: 3 bars with lows 4490, 4488 and 4492, offset 2 and tick 0.25 give
                // 4487.5.
                stopPrice = isLong ? Low[1] : High[1];
                for (int i = 2; i <= SmartCandlesBack; i++)
                    stopPrice = isLong ? Math.Min(stopPrice, Low[i]) : Math.Max(stopPrice, High[i]);
                stopPrice = isLong ? stopPrice - SmartOffsetTicks * TickSize : stopPrice + SmartOffsetTicks * TickSize;
            }
            // The stop is found as the drag finds it: the single working exit stop.
            List<Order> stops = GetWorkingOrders(acct, isLong ? OrderAction.Sell : OrderAction.BuyToCover, true);
            if (stops.Count != 1)
                return;
            stopPrice = Instrument.MasterInstrument.RoundToTickSize(stopPrice);
            // lastActionTime is stamped only after the change is accepted.
            if ((isLong ? stopPrice > stops[0].StopPrice : stopPrice < stops[0].StopPrice) && TryChangeStopPrice(acct, stops[0], stopPrice))
                lastActionTime = DateTime.Now;
        }

        private void CollapseOtherRows()
        {
            try
            {
                // Every header row except ContentScroller and elements tagged UiStrings.nm() is
                // collapsed, and its grid row is set to 0 pixels.
                foreach (UIElement child in HeaderGrid.Children)
                {
                    if (child == ContentScroller)
                        continue;
                    FrameworkElement element = child as FrameworkElement;
                    if (element == null || element.Tag?.ToString() == UiStrings.nm())
                        continue;

                    if (element.Visibility != WpfVisibility.Collapsed)
                    {
                        try
                        {
                            element.Visibility = WpfVisibility.Collapsed;
                        }
                        catch
                        {
                        }
                    }

                    int row = Grid.GetRow(element);
                    if (row >= 0 && row < HeaderGrid.RowDefinitions.Count)
                    {
                        RowDefinition definition = HeaderGrid.RowDefinitions[row];
                        // Rows already at 0 pixels are left alone. Errors on one element or row
                        // are swallowed, so the others are still collapsed.
                        if (definition.Height.Value == 0d && definition.Height.GridUnitType == GridUnitType.Pixel)
                            continue;
                        try
                        {
                            definition.Height = new GridLength(0d);
                        }
                        catch
                        {
                        }
                    }
                }
                // The chart controls are synced once after all rows are collapsed.
                SyncChartControls();
            }
            catch
            {
            }
        }

        #endregion
    }
}
