/*
 * Finds where the chart draws its per-price order badges by reading non-public ChartControl
 * members through reflection, then uses those positions to place price labels and an overlay icon.
 * TryGetLevelBadgeInfo resolves one price to a rectangle span, a vertical centre and, when
 * available, the badge's brush color. DrawLabels and TryGetRightmostBadgeEdge call it for each
 * price they need, and DrawLabels falls back to a bar-based position when no badge is found. A WPF
 * Canvas holding a small bordered icon is inserted into the chart window's grid and moved by
 * dispatcher posts that are skipped when nothing changed by at least half a pixel. Reflected
 * members are cached in fields on first use and shared by every method here, so each lookup
 * assumes the reflected types stay the same for later calls.
 */
#region Using declarations
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using SharpDX;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        #region Order-badge price resolution

        /// <summary>
        /// Returns true only when a badge entry is found for price and at least one of its
        /// rectangles passes the size and cutoff filters; left is the smallest Left, right the
        /// largest Right and centerY the vertical midpoint of the leftmost rectangle. Every failure
        /// path, including any thrown exception, returns false with the out values still at their
        /// defaults.
        /// </summary>
        private bool TryGetLevelBadgeInfo(
            ChartControl      chartControl,
            double            price,
            out float         left,
            out float         right,
            out float         centerY,
            out Color4        badgeColor,
            out bool          hasBadgeColor)
        {
            // The out values are set before any check, so each early return leaves zeros and
            // hasBadgeColor false; callers must test the return value before using them.
            left = 0f; right = 0f; centerY = 0f; badgeColor = new Color4(); hasBadgeColor = false;
            // The throttle is checked once per call, so this flag gates every Print below as a
            // group; a call either logs all of its diagnostics or none of them.
            bool verbose = this.CanLogVerboseThrottled();
            try
            {
                if (chartControl == null)
                {
                    if (verbose) Print("[FuseTrader_Pro] A: HR[721]");
                    return false;
                }

                // The PropertyInfo is cached on first use and reused by UpdateIconAnchor,
                // TryGetRightmostBadgeEdge and ReadPercentScale, which resolve the same property
                // name the same way.
                if (CachedPriceProperty == null)
                {
                    CachedPriceProperty = typeof(ChartControl).GetProperty("drawingToolMouseDownY_HorizontalLines",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }
                object host = CachedPriceProperty?.GetValue(chartControl);
                if (host == null)
                {
                    if (verbose) Print("[FuseTrader_Pro] A: HR[769] fz=" + price.ToString("F2")
                                  + " tc=" + (CachedPriceProperty != null) + "]");
                    return false;
                }

                if (CachedSizeProperty == null)
                {
                    // The property is resolved from the first host instance's runtime type and
                    // cached, so later hosts are read with that same PropertyInfo.
                    CachedSizeProperty = host.GetType().GetProperty("db_itemQuantities",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }
                // The "as" cast yields null for a non-dictionary value, and an empty dictionary is
                // treated the same way because no price could match.
                IDictionary quantities = CachedSizeProperty?.GetValue(host) as IDictionary;
                if (quantities == null || quantities.Count == 0)
                {
                    if (verbose) Print("[FuseTrader_Pro] A: HR[817] fz=" + price.ToString("F2")
                                  + " tc=" + (CachedSizeProperty != null)
                                  + global::Localization.UiStrings.NB() + (quantities == null)
                                  + " db=" + (quantities != null ? quantities.Count : -1).ToString());
                    return false;
                }

                // The exact lookup only succeeds when the boxed double key equals price bit for
                // bit; otherwise the tolerance scan below runs.
                object entry = quantities.Contains(price) ? quantities[price] : null;
                bool exactMatch = entry != null;
                if (entry == null)
                {
                    // With a tick size of 0.25 the tolerance is 0.125, so a price of 4500.10
                    // matches a key of 4500.00 (difference 0.10). With no instrument the tolerance
                    // drops to 0.0001.
                    double tickSize = (Instrument?.MasterInstrument?.TickSize).GetValueOrDefault();
                    double tolerance = tickSize > 0 ? tickSize * 0.5 : 0.0001;
                    foreach (DictionaryEntry item in quantities)
                    {
                        // The cast to double throws if a key is not a boxed double; that exception
                        // reaches the outer catch and the method returns false. The first key
                        // within tolerance wins, in dictionary enumeration order.
                        if (Math.Abs((double)item.Key - price) <= tolerance)
                        {
                            entry = item.Value;
                            break;
                        }
                    }
                }
                if (entry == null)
                {
                    if (verbose)
                    {
                        // Only built when logging is allowed, so the key listing costs nothing in
                        // normal runs.
                        System.Text.StringBuilder keys = new System.Text.StringBuilder();
                        foreach (DictionaryEntry item in quantities)
                            keys.Append(((double)item.Key).ToString("F2")).Append(",");
                        Print("[FuseTrader_Pro] A: HR[874] fz=" + price.ToString("F2")
                              + " B=" + (keys != null ? keys.ToString() : null));
                    }
                    return false;
                }

                // float.MaxValue means no rectangle is filtered by position unless one of the
                // branches below sets a real cutoff.
                float cutoff = float.MaxValue;
                if (CachedBrushField == null)
                {
                    CachedBrushField = entry.GetType().GetField("key",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }
                object bounds = CachedBrushField?.GetValue(entry);
                // When the entry carries a RectangleF with positive width, rectangles reaching
                // within 60 pixels of its right edge are dropped: a Right of 800 gives a cutoff of
                // 740, so a rectangle ending at 750 is skipped.
                if (bounds is RectangleF && ((RectangleF)bounds).Width > 0f)
                {
                    cutoff = ((RectangleF)bounds).Right - 60f;
                }
                else if (ChartPanel != null)
                {
                    // Without a usable rectangle the panel's right edge minus 60 is used as the
                    // cutoff instead.
                    cutoff = ChartPanel.X + ChartPanel.W - 60f;
                }

                if (CachedOpacityProperty == null)
                {
                    CachedOpacityProperty = entry.GetType().GetProperty("jr",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                }
                // Each element of this sequence is read as a row holding an array of rectangles
                // through a field named "key".
                IEnumerable rows = CachedOpacityProperty?.GetValue(entry) as IEnumerable;
                if (rows == null)
                {
                    if (verbose) Print("[FuseTrader_Pro] A: HR[907] fz=" + price.ToString("F2")
                                  + " tc=" + (CachedOpacityProperty != null) + "]");
                    return false;
                }

                // Sentinels: minLeft stays at MaxValue until a rectangle passes the filters, which
                // is how the empty case is detected after the loop.
                float minLeft  = float.MaxValue;
                float maxRight = float.MinValue;
                float midY     = 0f;
                object anchorRow = null;
                // The trace of every rectangle seen, including filtered ones, is only collected
                // when verbose logging is on.
                System.Text.StringBuilder trace = verbose
                    ? new System.Text.StringBuilder()
                    : null;

                foreach (object row in rows)
                {
                    if (row == null) continue;

                    // Cached from the first non-null row's type; every later row is read with the
                    // same FieldInfo.
                    if (CachedStyleField == null)
                    {
                        CachedStyleField = row.GetType().GetField("key",
                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    }
                    // Rows whose field is not a RectangleF[] are skipped instead of failing the
                    // whole lookup.
                    RectangleF[] rects = CachedStyleField?.GetValue(row) as RectangleF[];
                    if (rects == null) continue;

                    foreach (RectangleF rect in rects)
                    {
                        if (trace != null)
                        {
                            trace.Append("[")
                              .Append(rect.Left).Append(",")
                              .Append(rect.Top).Append(",")
                              .Append(rect.Width).Append("x")
                              .Append(rect.Height)
                              .Append("]");
                        }

                        // Skip degenerate rectangles (zero width/height = not rendered).
                        if (rect.Width <= 0f || rect.Height <= 0f) continue;
                        // Rectangles whose right edge reaches the cutoff are excluded from both
                        // edges and from the anchor choice.
                        if (rect.Right >= cutoff) continue;

                        // The leftmost rectangle sets both the reported vertical centre and the
                        // row used for the color lookup; on equal Left values the first one seen
                        // is kept.
                        if (rect.Left < minLeft)
                        {
                            minLeft = rect.Left;
                            midY = rect.Top + rect.Height / 2f;
                            anchorRow = row;
                        }
                        if (rect.Right > maxRight)
                        {
                            maxRight = rect.Right;
                        }
                    }
                }

                // Still at the sentinel means no rectangle survived, so there is nothing to anchor
                // to.
                if (minLeft >= float.MaxValue)
                {
                    if (verbose)
                        Print("[FuseTrader_Pro] A: HR[958] fz=" + price.ToString("F2")
                              + " t=" + ((trace != null ? trace.ToString() : null) ?? "null")
                              + " dn=" + cutoff.ToString());
                    return false;
                }

                // The color lookup has its own try, so a failure there is only logged and the
                // geometry found above is still returned.
                try
                {
                    if (buf == null)
                    {
                        buf = host.GetType().GetMethod("Ec",
                            BindingFlags.NonPublic | BindingFlags.Instance);
                    }

                    // The reflected method is invoked on the host with the anchor row as its only
                    // argument; any non-Stroke result gives null and leaves the color unset.
                    Stroke stroke = buf?.Invoke(host, new object[] { anchorRow }) as Stroke;
                    System.Windows.Media.SolidColorBrush strokeBrush =
                        stroke?.Brush as System.Windows.Media.SolidColorBrush;

                    // Only a frozen SolidColorBrush is read; any other brush type leaves
                    // hasBadgeColor false and the caller keeps its own color.
                    if (strokeBrush != null && strokeBrush.IsFrozen)
                    {
                        System.Windows.Media.Color color = strokeBrush.Color;
                        // WPF color bytes are scaled to the 0..1 range SharpDX uses, so a byte of
                        // 255 becomes 1.0 and 128 about 0.502; alpha is forced to fully opaque
                        // whatever the brush had.
                        badgeColor = new Color4(color.R / 255f, color.G / 255f, color.B / 255f, 1f);
                        hasBadgeColor = true;
                    }
                    else if (verbose)
                    {
                        Print("[FuseTrader_Pro] A: HR[1004] fz=" + price.ToString("F2")
                              + " DF=" + (stroke != null).ToString()
                              + " ya=" + (strokeBrush != null).ToString()
                              + " f=" + (strokeBrush?.IsFrozen ?? false).ToString()
                              + global::Localization.UiStrings.NI());
                    }
                }
                catch (Exception ex)
                {
                    if (verbose) Print("[FuseTrader_Pro] A: HR[1007] fz=" + price.ToString("F2")
                                  + " err=" + ex.Message);
                }

                if (verbose)
                    Print("[FuseTrader_Pro] A: HR[1016] zo=" + price.ToString("F2")
                          + " dd=" + exactMatch.ToString()
                          + " DC=" + minLeft.ToString()
                          + " oo=" + maxRight.ToString()
                          + " cn=" + midY.ToString()
                          + " oa=" + hasBadgeColor.ToString()
                          + " H=" + (trace != null ? trace.ToString() : null));

                left = minLeft;
                // maxRight is updated for every rectangle that passes the filters, so the sentinel
                // fallback only matters if no Right value exceeded float.MinValue.
                right = (maxRight > float.MinValue) ? maxRight : minLeft;
                centerY = midY;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from reflection, casts or invocation ends here, so the method
                // never throws to DrawLabels.
                if (verbose) Print("[FuseTrader_Pro] A: HR[1011] fz=" + price.ToString("F2")
                              + " err=" + ex);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Reads a framework element from the host through reflection and stores its bounds in
        /// chart coordinates. IsLabelVisible is cleared first, so every early return and the catch
        /// leave it false.
        /// </summary>
        private void UpdateIconAnchor()
        {
            IsLabelVisible = false;
            bool verbose = this.CanLogVerboseThrottled();
            try
            {
                ChartControl chartControl = ChartControl;
                if (chartControl == null)
                {
                    if (verbose) Print("[FuseTrader_Pro] D: HR[1100]");
                    return;
                }

                if (CachedPriceProperty == null)
                {
                    CachedPriceProperty = typeof(ChartControl).GetProperty("drawingToolMouseDownY_HorizontalLines",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }
                object host = CachedPriceProperty?.GetValue(chartControl);
                if (host == null)
                {
                    if (verbose) Print("[FuseTrader_Pro] D: HR[1149] tc=" + (CachedPriceProperty != null) + "]");
                    return;
                }

                // The field is resolved from the first host's type and cached for later calls.
                if (CachedTagField == null)
                {
                    CachedTagField = host.GetType().GetField("L",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }
                System.Windows.FrameworkElement element = CachedTagField?.GetValue(host)
                    as System.Windows.FrameworkElement;
                // An element that is missing, not Visible, or not yet laid out (zero width or
                // height) gives no usable bounds, so the method stops with IsLabelVisible still
                // false.
                if (element == null
                    || element.Visibility != System.Windows.Visibility.Visible
                    || element.ActualWidth <= 0
                    || element.ActualHeight <= 0)
                {
                    if (verbose)
                        Print("[FuseTrader_Pro] D: HR[1179] tc=" + (CachedTagField != null)
                              + " of=" + (element != null)
                              + " eg=" + ((element != null ? element.Visibility.ToString() : null) ?? "null")
                              + " w=" + (element?.ActualWidth ?? -1).ToString());
                    return;
                }

                // The element's own 0,0..width,height rectangle is mapped into chartControl's
                // coordinate space, so the result is relative to the chart and not to the
                // element's parent.
                System.Windows.Rect bounds = element.TransformToVisual(chartControl)
                    .TransformBounds(new System.Windows.Rect(0, 0,
                        element.ActualWidth, element.ActualHeight));

                // The right edge goes into LabelX, the left edge into LabelY and the vertical
                // centre into LabelWidth; any reader of these fields must use that mapping.
                LabelX = (float)bounds.Right;
                LabelY = (float)bounds.Left;
                LabelWidth = (float)(bounds.Top + bounds.Height / 2d);
                IsLabelVisible = true;

                if (verbose)
                    Print("[FuseTrader_Pro] D: HR[1204] bui=" + LabelY.ToString()
                          + " buh=" + LabelX.ToString()
                          + " ok=" + LabelWidth.ToString()
                          + " w=" + element.ActualWidth.ToString()
                          + " ? =" + element.ActualHeight.ToString());
            }
            catch (Exception ex)
            {
                if (verbose) Print("[FuseTrader_Pro] D: HR[1210] err=" + ex);
                IsLabelVisible = false;
            }
        }

        /// <summary>
        /// Draws one box per label, either just left of the matching badge found by
        /// TryGetLevelBadgeInfo or, failing that, left of a bar a set number of bars back at the
        /// label's price.
        /// </summary>
        private void DrawLabels(
            ChartControl chartControl,
            ChartScale   chartScale)
        {
            List<ColorLabel> labels = labelItems;
            // Nothing is drawn when labels are off, the list is empty, or the render target, bars
            // or scale are not ready yet; CurrentBar below zero means no bar has been processed.
            if (!showPriceLabels || labels.Count == 0 || chartScale == null || base.RenderTarget == null
                || base.ChartBars == null || base.CurrentBar < 0)
                return;

            SharpDX.DirectWrite.Factory factory = NinjaTrader.Core.Globals.DirectWriteFactory;
            if (factory == null) return;

            SharpDX.DirectWrite.TextFormat textFormat = this.GetPriceLabelTextFormat(factory);
            double fontSize = 16d;

            // barsBack is clamped to 0..CurrentBar so the index stays valid: with CurrentBar 100
            // and barLookback 20 the anchor is bar 80; with CurrentBar 5 it is bar 0.
            int barsBack = Math.Max(0, Math.Min(base.CurrentBar, barLookback));
            int barIndex = base.CurrentBar - barsBack;
            float barX = chartControl.GetXByBarIndex(base.ChartBars, barIndex);

            foreach (ColorLabel label in labels)
            {
                try
                {
                    // priceY is only used by the fallback branch; the badge branch takes its
                    // vertical position from the badge itself.
                    double priceY = chartScale.GetYByValue(label.Price);

                    // The 12 pixels added to the measured text width are the box padding, and the
                    // box is placed so its right edge ends at the chosen anchor.
                    double width = this.MeasureTextWidth(factory, textFormat, label.Caption) + 12;

                    double x;
                    double y;

                    SharpDX.Color4 fillColor = label.Tint;
                    SharpDX.Color4? textColor;
                    // A null text color leaves the choice to DrawLabelBox; black is set only for
                    // fills bright enough to need it.
                    textColor = null;

                    float badgeLeft;
                    float badgeRight;
                    float badgeCenterY;
                    SharpDX.Color4 nativeColor;
                    bool hasNativeColor;
                    if (this.TryGetLevelBadgeInfo(chartControl, label.Price, out badgeLeft, out badgeRight, out badgeCenterY, out nativeColor, out hasNativeColor))
                    {
                        // The box ends one pixel left of the badge: with badgeLeft 600 and width
                        // 80 the box starts at 519.
                        x = badgeLeft - 0f - width - 1;
                        // Keeps the box at least 2 pixels inside the panel's left edge when the
                        // badge is too far left for the full width.
                        if (ChartPanel != null && x < ChartPanel.X + 2) x = ChartPanel.X + 2;
                        y = badgeCenterY + LabelVerticalOffset + 1f;

                        // The badge's own color replaces the label tint only when one was read and
                        // InheritNativeBadgeColor is on; otherwise the label's tint is kept.
                        if (hasNativeColor && InheritNativeBadgeColor)
                        {
                            fillColor = nativeColor;
                            // Weighted luminance above 0.55 switches the text to black: yellow
                            // (1,1,0) gives 0.886 and gets black text, while pure blue gives 0.114
                            // and keeps the default.
                            if (0.299f * nativeColor.Red + 0.587f * nativeColor.Green + 0.114f * nativeColor.Blue > 0.55f)
                                textColor = new SharpDX.Color4(0f, 0f, 0f, 1f);
                        }
                        else if (0.299f * fillColor.Red + 0.587f * fillColor.Green + 0.114f * fillColor.Blue > 0.55f)
                        {
                            textColor = new SharpDX.Color4(0f, 0f, 0f, 1f);
                        }
                    }
                    else
                    {
                        // Fallback when no badge matches: the box's right edge sits on the
                        // lookback bar's x position at the label's price.
                        x = barX - width;
                        y = priceY + LabelVerticalOffset;
                    }

                    this.DrawLabelBox(factory, textFormat, label.Caption, x, y, fontSize, width, fillColor, LabelBgOpacity, textColor, true, false);
                }
                catch (Exception ex)
                {
                    // IsPriceLineShown acts as a one-shot flag here, so only the first failing
                    // label is printed; later failures are silent and the loop continues with the
                    // next label.
                    if (!IsPriceLineShown)
                    {
                        IsPriceLineShown = true;
                        try { Print("[FuseTrader_Pro] WpfReplicaOrderLabels("
                                      + label.Caption + "): " + ex); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at most once every two seconds while VerboseLog is on, recording the time
        /// of each allowed call. Because each call consumes the window, only the first logging
        /// check in any two-second span succeeds.
        /// </summary>
        private bool CanLogVerboseThrottled()
        {
            if (!VerboseLog) return false;
            if ((System.DateTime.UtcNow - lastVerboseLogTime).TotalSeconds < 2) return false;
            lastVerboseLogTime = System.DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// Finds the largest right edge across all badge entries, or false when there are none or
        /// no entry yields a span.
        /// </summary>
        private bool TryGetRightmostBadgeEdge(ChartControl chartControl, out float rightEdge)
        {
            rightEdge = 0f;
            try
            {
                if (chartControl == null) return false;
                if (CachedPriceProperty == null)
                    CachedPriceProperty = typeof(ChartControl).GetProperty(
                        "drawingToolMouseDownY_HorizontalLines",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                object host = CachedPriceProperty?.GetValue(chartControl);
                if (host == null) return false;

                if (CachedSizeProperty == null)
                    CachedSizeProperty = host.GetType().GetProperty("db_itemQuantities",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                IDictionary quantities = CachedSizeProperty?.GetValue(host) as IDictionary;
                if (quantities == null || quantities.Count == 0) return false;

                // Keys are copied out first and then each is looked up through
                // TryGetLevelBadgeInfo, where it is found by the exact-match path.
                var prices = new System.Collections.Generic.List<double>();
                foreach (DictionaryEntry item in quantities) prices.Add((double)item.Key);

                float maxRight = float.MinValue;
                foreach (double price in prices)
                {
                    float left, right, centerY;
                    SharpDX.Color4 color;
                    bool hasColor;
                    // Entries that fail the lookup are skipped, so one bad entry does not stop the
                    // scan.
                    if (this.TryGetLevelBadgeInfo(chartControl, price, out left, out right, out centerY, out color, out hasColor)
                        && right > maxRight)
                        maxRight = right;
                }

                // Still at the sentinel means no entry produced a span.
                if (maxRight <= float.MinValue) return false;
                rightEdge = maxRight;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// IsBadgeOverlayVisible is reset before drawing. The finally block pushes the overlay state even if
        /// drawing throws, so the badge is hidden or moved rather than left stale.
        /// </summary>
        private void RenderOverlay(ChartControl chartControl, ChartScale chartScale)
        {
            IsBadgeOverlayVisible = false;
            try
            {
                this.DrawPositionHandles(chartControl, chartScale);
            }
            finally
            {
                // The overlay fields set while DrawPositionHandles ran are read here after it
                // returns, and EntryBadgeX is passed as the size argument.
                this.UpdateBadgeOverlay(IsBadgeOverlayVisible, BadgeOverlayX, BadgeOverlayY, EntryBadgeX);
            }
        }

        /// <summary>
        /// Builds an overlay update and queues it on the chart's UI dispatcher, skipping the post
        /// when nothing meaningful changed since the last one.
        /// </summary>
        private void UpdateBadgeOverlay(bool isVisible, double x, double y, double size)
        {
            BadgeOverlayUpdate update = new BadgeOverlayUpdate();
            update.Owner = this;
            update.IsVisible = isVisible;
            update.X = x;
            update.Y = y;
            update.Size = size;
            // A post is skipped when visibility matches the last posted state and either the
            // overlay stays hidden or X, Y and size all moved by less than half a pixel; a move of
            // 0.4 px is dropped, 0.6 px is posted.
            if (update.IsVisible == IsBadgeOverlayPosted)
            {
                if (!update.IsVisible
                    || (System.Math.Abs(update.Y - lastBadgeY) < 0.5
                        && System.Math.Abs(update.X - lastBadgeX) < 0.5
                        && System.Math.Abs(update.Size - lastBadgeSize) < 0.5))
                    return;
            }

            // The new state is recorded before the dispatcher check, so later comparisons are made
            // against these values even if no post follows.
            IsBadgeOverlayPosted = update.IsVisible;
            lastBadgeY = update.Y;
            lastBadgeX = update.X;
            lastBadgeSize = update.Size;
            var dispatcher = base.ChartControl?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted) return;
            // InvokeAsync queues Apply on the UI thread without waiting, so this method can be
            // called from the render thread.
            dispatcher.InvokeAsync(new System.Action(update.Apply));
        }

        /// <summary>
        /// Shows and places the icon border at a chart point, or collapses the canvas when it
        /// should be hidden or the chart is not visible.
        /// </summary>
        private void PositionBadgeOverlay(bool isVisible, double x, double y, double size)
        {
            ChartControl chartControl = base.ChartControl;
            if (chartControl == null) return;

            if (!isVisible || !chartControl.IsVisible)
            {
                if (DragCanvas != null) DragCanvas.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            // The canvas is created lazily on the first visible placement; if creation fails (no
            // chart window or grid) nothing is shown.
            this.EnsureOverlayCreated();
            if (DragCanvas == null) return;

            // The chart point is translated into the canvas's coordinates, then offset by 16 left
            // and 8 up: a point at (300, 200) puts the border's top-left at (284, 192), rounded to
            // whole pixels.
            System.Windows.Point point = chartControl.TranslatePoint(
                new System.Windows.Point(x, y), DragCanvas);
            System.Windows.Controls.Canvas.SetLeft(DragBorderA, System.Math.Round(point.X - 16d));
            System.Windows.Controls.Canvas.SetTop(DragBorderA, System.Math.Round(point.Y - 8d));
            DragCanvas.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Frozen brushes are read-only and can be used from threads other than the one that
        /// created them.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(byte red, byte green, byte blue)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A new frozen dark gray brush is built on each call.
        /// </summary>
        private System.Windows.Media.Brush GetBadgeBackground()
            => CreateFrozenBrush(34, 34, 34);

        /// <summary>
        /// Builds the 14 by 14 icon once and caches it in a static field, so every later call
        /// returns the same frozen bitmap.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource BuildIconBitmap()
        {
            if (CachedIconSource != null) return CachedIconSource;
            // 14 * 14 pixels at 4 bytes each is 784 bytes.
            byte[] pixels = new byte[14 * 14 * 4];
            for (int i = 0; i < 14 * 14; i++)
            {
                pixels[i * 4 + 0] = 205;
                pixels[i * 4 + 1] = 205;
                pixels[i * 4 + 2] = 205;
                // In Bgra32 the first three bytes are blue, green and red, all 205 here, so every
                // pixel is the same light gray and only the alpha from iconAlphaMask shapes the
                // icon.
                pixels[i * 4 + 3] = iconAlphaMask[i];
            }
            // The stride is one row of 14 pixels at 4 bytes, 56 bytes, at 96 DPI so one bitmap
            // pixel maps to one device-independent unit.
            System.Windows.Media.Imaging.BitmapSource bitmap =
                System.Windows.Media.Imaging.BitmapSource.Create(
                    14, 14, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null,
                    pixels, 14 * 4);
            // Freezing lets the cached bitmap be shared across threads and reused by every Image
            // that references it.
            bitmap.Freeze();
            CachedIconSource = bitmap;
            return bitmap;
        }

        /// <summary>
        /// Builds a 16 by 16 bordered box for a badge element; the border is 1 pixel when hasBorder
        /// is true and 0 otherwise.
        /// </summary>
        private System.Windows.Controls.Border CreateBadgeBorder(
            System.Windows.UIElement child,
            string          toolTip,
            bool            hasBorder = true)
            => new System.Windows.Controls.Border
            {
                Width           = 16,
                Height          = 16,
                Background      = GetBadgeBackground(),
                BorderBrush     = borderBrush,
                BorderThickness = new System.Windows.Thickness(hasBorder ? 1 : 0),
                SnapsToDevicePixels = true,
                UseLayoutRounding   = true,
                Child           = child,
                ToolTip         = toolTip,
                Cursor          = System.Windows.Input.Cursors.Arrow,
            };

        // ==================================================================
        // WPF canvas lifecycle
        // ==================================================================

        private void EnsureOverlayCreated()
        {
            // Idempotent: once the canvas exists it is reused until RemoveOverlay clears it.
            if (DragCanvas != null) return;

            ChartControl chartControl = ChartControl;
            if (chartControl == null) return;

            // The chart window is found from the ChartControl's parent; anything other than a
            // Chart window stops creation.
            Chart chart = System.Windows.Window.GetWindow(chartControl.Parent) as Chart;
            if (chart == null) return;

            System.Windows.Controls.Grid grid = chart.Content as System.Windows.Controls.Grid;
            // When the window content is not itself a Grid, a breadth-first walk of the visual
            // tree takes the first Grid it meets.
            if (grid == null)
            {
                var queue = new System.Collections.Generic.Queue
                    <System.Windows.DependencyObject>();
                var root = chart.Content as System.Windows.DependencyObject;
                if (root != null) queue.Enqueue(root);
                while (queue.Count > 0)
                {
                    var node = queue.Dequeue();
                    grid = node as System.Windows.Controls.Grid;
                    if (grid != null) break;
                    int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
                    for (int i = 0; i < childCount; i++)
                        queue.Enqueue(System.Windows.Media.VisualTreeHelper
                            .GetChild(node, i));
                }
            }
            if (grid == null) return;

            System.Windows.Controls.Image icon = new System.Windows.Controls.Image
            {
                Source              = BuildIconBitmap(),
                Width               = 14,
                Height              = 14,
                Stretch             = System.Windows.Media.Stretch.None,
                SnapsToDevicePixels = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            };
            // Nearest-neighbour scaling keeps the 14-pixel icon crisp if it is ever scaled.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(icon,
                System.Windows.Media.BitmapScalingMode.NearestNeighbor);

            // The first border wraps the icon and handles left clicks through OnRefreshMouseDown.
            DragBorderA = CreateBadgeBorder(icon, global::Localization.UiStrings.NU(), true);
            DragBorderA.MouseLeftButtonDown += this.OnRefreshMouseDown;

            System.Windows.Controls.TextBlock text = new System.Windows.Controls.TextBlock
            {
                Text                = global::Localization.UiStrings.Nu(),
                Foreground          = borderBrush,
                FontWeight          = System.Windows.FontWeights.Bold,
                FontSize            = 11,
                FontFamily          = new System.Windows.Media.FontFamily(
                    string.IsNullOrEmpty(LabelFontName) ? global::Localization.UiStrings.md() : LabelFontName),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            };
            System.Windows.Media.TextOptions.SetTextRenderingMode(text,
                System.Windows.Media.TextRenderingMode.Grayscale);
            // This white foreground replaces the borderBrush set in the initializer above.
            text.Foreground = System.Windows.Media.Brushes.White;
            DragBorderB = CreateBadgeBorder(text, global::Localization.UiStrings.NV(), false);
            // The second border gets its own 18 by 18 size, a teal background and a light gray
            // 1-pixel border, overriding the defaults from CreateBadgeBorder.
            DragBorderB.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 95, 128));
            DragBorderB.BorderBrush = CreateFrozenBrush(205, 205, 205);
            DragBorderB.BorderThickness = new System.Windows.Thickness(1);
            DragBorderB.Width = 18;
            DragBorderB.Height = 18;
            DragBorderB.MouseLeftButtonDown += this.OnPanelMouseDown;

            // The canvas starts collapsed and only becomes visible through PositionBadgeOverlay.
            DragCanvas = new System.Windows.Controls.Canvas
            {
                IsHitTestVisible = true,
                Visibility       = System.Windows.Visibility.Collapsed,
            };
            // Only the first border is added to the canvas; the second is kept in its field.
            DragCanvas.Children.Add(DragBorderA);
            // Spanning all rows and columns makes the canvas cover the whole grid, so chart
            // coordinates translated into it reach any part of the window.
            if (grid.RowDefinitions.Count > 1)
                System.Windows.Controls.Grid.SetRowSpan(DragCanvas, grid.RowDefinitions.Count);
            if (grid.ColumnDefinitions.Count > 1)
                System.Windows.Controls.Grid.SetColumnSpan(DragCanvas, grid.ColumnDefinitions.Count);
            // The high Z index keeps the canvas above the grid's other children.
            System.Windows.Controls.Panel.SetZIndex(DragCanvas, 9998);
            grid.Children.Add(DragCanvas);
            try
            {
                // Layout is forced so the new canvas has a size before the first TranslatePoint; a
                // failure here is ignored.
                grid.UpdateLayout();
            }
            catch { }
        }

        /// <summary>
        /// Detaches the canvas from its parent panel and clears all three fields even if removal
        /// throws, so the next EnsureOverlayCreated builds a fresh overlay.
        /// </summary>
        private void RemoveOverlay()
        {
            try
            {
                System.Windows.Controls.Panel parent = DragCanvas != null
                    ? DragCanvas.Parent as System.Windows.Controls.Panel
                    : null;
                if (parent != null) parent.Children.Remove(DragCanvas);
            }
            catch { }
            DragCanvas = null;
            DragBorderA = null;
            DragBorderB = null;
        }

        /// <summary>
        /// Collapses a visible canvas when the chart is gone or hidden; any exception is swallowed.
        /// </summary>
        private void HideOverlayIfChartHidden()
        {
            try
            {
                if (DragCanvas != null && DragCanvas.Visibility == System.Windows.Visibility.Visible)
                {
                    if (base.ChartControl == null || !base.ChartControl.IsVisible)
                    {
                        DragCanvas.Visibility = System.Windows.Visibility.Collapsed;
                        // Resetting IsBadgeOverlayPosted makes the next visible update differ from the
                        // recorded state, so UpdateBadgeOverlay posts it instead of skipping it.
                        IsBadgeOverlayPosted = false;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the stop for the open position on this instrument to break-even plus the offset
        /// tick count ResolveBreakEven gives for the position's quantity; nothing happens when
        /// there is no account or the position is flat.
        /// </summary>
        private void MoveStopToBreakEvenOffset()
        {
            Account account = FindAccount();
            if (account == null) return;

            // The first position matching IsInstrumentHeld is used; any further matches are
            // ignored.
            Position position = account.Positions.FirstOrDefault(new Func<Position, bool>(this.IsInstrumentHeld));
            if (position == null || position.MarketPosition == MarketPosition.Flat) return;

            int triggerTicks, offsetTicks;
            this.ResolveBreakEven(position.Quantity, out triggerTicks, out offsetTicks);
            this.MoveStopToBreakEven(offsetTicks);
        }

        /// <summary>
        /// Returns a fraction for the badge anchor: the cached value for the rounded percent if one
        /// exists, else percent / 100, else a fixed default when no percent can be read.
        /// </summary>
        private double GetBadgeAnchorFraction(ChartControl chartControl)
        {
            double percent = this.ReadPercentScale(chartControl);
            if (percent > 0)
            {
                // The cache is locked because it may be read and written from different threads.
                lock (barPositionCache)
                {
                    double cached;
                    // The key is the rounded percent, so 45.6 looks up entry 46, while the
                    // uncached fallback below returns 0.456.
                    if (barPositionCache.TryGetValue((int)System.Math.Round(percent), out cached))
                        return cached;
                }
                return percent / 100;
            }
            // Used whenever ReadPercentScale returns 0, which covers every failure in it.
            return 0.451063829787234;
        }

        /// <summary>
        /// Reads a numeric value through two reflected properties below the host and returns it
        /// only when it lies in (0, 100]; every other outcome, including exceptions, returns 0.
        /// </summary>
        private double ReadPercentScale(ChartControl chartControl)
        {
            try
            {
                if (CachedPriceProperty == null)
                    CachedPriceProperty = typeof(ChartControl).GetProperty(
                        "drawingToolMouseDownY_HorizontalLines",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                object host = CachedPriceProperty?.GetValue(chartControl);
                // The first property is resolved on every call, while the second is cached after
                // its first successful lookup.
                object scaleOwner = host?.GetType().GetProperty(global::Localization.UiStrings.Nv(),
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(host);
                if (scaleOwner != null)
                {
                    if (buy == null)
                        buy = scaleOwner.GetType().GetProperty(global::Localization.UiStrings.NW(),
                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    object value = buy?.GetValue(scaleOwner);
                    if (value != null)
                    {
                        double percent = Convert.ToDouble(value);
                        // Zero, negatives and values above 100 are rejected, so callers can treat
                        // any positive return as a valid percent.
                        if (percent > 0 && percent <= 100)
                            return percent;
                    }
                }
            }
            catch { }
            return 0;
        }
    }
}
