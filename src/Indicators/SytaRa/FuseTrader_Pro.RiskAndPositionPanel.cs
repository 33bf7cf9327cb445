/*
 * Keeps the trading panel's risk, market and position readouts current. RefreshPositionPanel is
 * the main refresh and ends by calling RefreshMarketBars. RefreshRiskPanel refreshes the one-line
 * sizing summary and then the two risk lines. BuildMetricBorder creates a bid or ask row and
 * stores that row's fill grid and its two columns in shared fields. RefreshMarketBars later
 * resizes those columns against a decaying barScale, so each row must be built before the size
 * bars are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using UiStrings = global::Localization.UiStrings;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        #region Actions bouton M (PositionPro)

        /// <summary>
        /// Fills MinText and MaxText in one of two modes. With sizing enabled, they show the USD
        /// risk with stop ticks and the computed quantity. Otherwise they show the bracket stop and
        /// the targets. Any exception is swallowed, which can leave the two lines partly updated.
        /// </summary>
        private void RefreshRiskPanel()
        {
            // Runs before the MinText/MaxText null check, so the summary line is refreshed even
            // when those two blocks do not exist.
            RefreshRiskSummary();
            if (MinText == null || MaxText == null) return;

            try
            {
                // Brushes are rebuilt on every call: red marks manual or unavailable sizing, grey
                // is neutral, and amber marks a trimmed quantity.
                var riskColor = new SolidColorBrush(Color.FromRgb(224, 90, 90));
                var mutedColor = new SolidColorBrush(Color.FromRgb(155, 155, 165));
                var trimmedColor = new SolidColorBrush(Color.FromRgb(224, 170, 90));

                if (PositionSizingEnabled)
                {
                    int maxQty;
                    bool isManual, isTrimmed;
                    // When sizing cannot be computed, both lines turn red and the quantity line
                    // shows only a dash.
                    if (!TryComputeSizing(out maxQty, out isManual, out isTrimmed))
                    {
                        MinText.Foreground = riskColor;
                        MaxText.Foreground = riskColor;
                        MinText.Text = UiStrings.SizingUnavailable();
                        MaxText.Text = UiStrings.Dash();
                        return;
                    }
                    int stopTicks;
                    // A zero or negative ActiveOrderCount uses ManualStopTicks; otherwise the stop
                    // comes from that bracket, falling back to ManualStopTicks when no bracket is
                    // found. RefreshRiskSummary repeats this choice, so both displays show the
                    // same stop.
                    if (ActiveOrderCount <= 0)
                        stopTicks = ManualStopTicks;
                    else
                    {
                        BracketData stopInfo = GetBracketData(ActiveOrderCount);
                        stopTicks = stopInfo == null ? ManualStopTicks : stopInfo.StopTicks;
                    }
                    // Manual sizing paints both lines red, while a trimmed quantity only changes
                    // MaxText to amber.
                    MinText.Foreground = isManual ? riskColor : mutedColor;
                    MaxText.Foreground = isManual ? riskColor : (isTrimmed ? trimmedColor : mutedColor);
                    MinText.Text = UiStrings.RiskLabelPrefix() + FormatDisplayValue(RiskUsd) + UiStrings.StopSeparator() + stopTicks.ToString() + UiStrings.TickSuffix();
                    // Manual takes precedence over trimmed in the suffix; when neither applies, a
                    // dash is appended.
                    MaxText.Text = UiStrings.QuantityPrefix() + maxQty.ToString() + UiStrings.ContractsSuffix() + (isManual ? UiStrings.ManualSuffix() : isTrimmed ? UiStrings.TrimmedSuffix() : UiStrings.Dash());
                    return;
                }

                MinText.Foreground = mutedColor;
                MaxText.Foreground = mutedColor;
                // Without sizing, the bracket is looked up even when ActiveOrderCount is zero; a
                // null result shows the no-stop label.
                BracketData bracket = GetBracketData(ActiveOrderCount);
                if (bracket == null)
                {
                    MinText.Text = UiStrings.NoStopLabel();
                    MaxText.Text = UiStrings.Dash();
                    return;
                }

                int quantity;
                TimeInForce timeInForce;
                // Only the quantity is used here; the time in force is read and then ignored.
                ReadOrderParameters(out quantity, out timeInForce);
                // Each level's third element is cast to int and passed as the count to
                // FormatWithUnit. The stop line uses the sum of all third elements: levels with 1
                // and 2 give 3, so an 8-tick stop at TickSize 0.25 becomes FormatWithUnit(2.0, 3).
                var list = BuildTargetLevels(quantity);
                int targetCount = (int)list.Sum(x => x[2]);
                MinText.Text = UiStrings.RiskLabelPrefix() + FormatWithUnit(bracket.StopTicks * TickSize, targetCount);

                var parts = new List<string>();
                foreach (var arr in list)
                {
                    int n = (int)arr[2];
                    // Levels whose count is zero or negative are left out. If none remain, the
                    // targets line shows a dash.
                    if (n > 0) parts.Add(UiStrings.PlusSign() + FormatWithUnit(arr[1] * TickSize, n));
                }
                MaxText.Text = parts.Count > 0 ? UiStrings.TargetsPrefix() + string.Join(UiStrings.ListSeparator(), parts) : UiStrings.Dash();
            }
            catch { }
        }

        /// <summary>
        /// Writes the one-line summary into MidText: a disabled text when sizing is off, a
        /// no-market text when sizing fails, otherwise risk, stop ticks and maximum contracts.
        /// </summary>
        private void RefreshRiskSummary()
        {
            if (MidText == null) return;
            if (!PositionSizingEnabled)
            {
                MidText.Text = UiStrings.SizingDisabled();
                return;
            }

            int maxQty;
            bool isManual, isTrimmed;
            if (!TryComputeSizing(out maxQty, out isManual, out isTrimmed))
            {
                MidText.Text = UiStrings.SizingNoMarket();
                return;
            }
            int stopTicks;
            if (ActiveOrderCount <= 0)
                stopTicks = ManualStopTicks;
            else
            {
                BracketData stopInfo = GetBracketData(ActiveOrderCount);
                stopTicks = stopInfo == null ? ManualStopTicks : stopInfo.StopTicks;
            }
            MidText.Text = UiStrings.RiskLabelPrefix() + FormatDisplayValue(RiskUsd) + UiStrings.StopSeparator() + stopTicks.ToString() + UiStrings.SizingStopSeparator() + maxQty.ToString() + UiStrings.ContractsSuffix();
        }

        /// <summary>
        /// Returns realized profit or loss in US dollars; a null account or any exception from the
        /// account query yields 0.
        /// </summary>
        private double ReadRealizedPnl(Account ac)
        {
            if (ac == null) return 0;
            try { return ac.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar); } catch { return 0; }
        }

        #endregion

        #region Effets visuels du panel

        private void RefreshMarketBars()
        {
            // Only these two elements are checked; the other text blocks and borders written below
            // are expected to exist alongside them.
            if (FooterBorder == null || TitleText == null) return;
            double bidPrice = BidPrice;
            double askPrice = AskPrice;
            int bidSize = BidSize;
            int askSize = AskSize;
            bool hasBid = bidPrice > 0;
            bool hasAsk = askPrice > 0;

            TitleText.Text = hasBid ? bidPrice.ToString(UiStrings.PriceFormat()) : UiStrings.PriceDash();
            SubtitleText.Text = hasBid ? bidSize.ToString() : UiStrings.Dash();
            VersionText.Text = hasAsk ? askPrice.ToString(UiStrings.PriceFormat()) : UiStrings.PriceDash();
            FooterText.Text = hasAsk ? askSize.ToString() : UiStrings.Dash();
            // The spread needs both quotes and a positive TickSize to avoid dividing by zero. For
            // example, ask 100.50, bid 100.25 and tick 0.25 give 1.
            CopyrightText.Text = hasBid & hasAsk && TickSize > 0
                ? UiStrings.SpreadPrefix() + Math.Round((askPrice - bidPrice) / TickSize).ToString(UiStrings.IntegerFormat())
                : UiStrings.SpreadUnavailable();

            DateTime now = DateTime.Now;
            bool changed = false;
            // The Shown* fields keep the last displayed values. Any change in price or size
            // restarts a 450 ms flash window for that side. The background is checked again on
            // each call, so the flash only clears on a call made after the deadline.
            if (bidPrice != ShownBidPrice || bidSize != ShownBidSize)
            {
                ShownBidPrice = bidPrice;
                ShownBidSize = bidSize;
                bidFlashUntil = now.AddMilliseconds(450);
                changed = true;
            }
            if (askPrice != ShownAskPrice || askSize != ShownAskSize)
            {
                ShownAskPrice = askPrice;
                ShownAskSize = askSize;
                askFlashUntil = now.AddMilliseconds(450);
                changed = true;
            }
            TopBorder.Background = now < bidFlashUntil ? darkRedBrush : bidBrush;
            BottomBorder.Background = now < askFlashUntil ? flashAskBrush : askBrush;

            // Market bar répartition BID/ASK — optionnelle
            Visibility barVis = MarketBarBySize ? Visibility.Visible : Visibility.Collapsed;
            MainGrid.Visibility = barVis;
            SideGrid.Visibility = barVis;
            if (MarketBarBySize)
            {
                // barScale is a running maximum that shrinks 0.5% on calls where a side changed,
                // jumps up to any larger current size and never drops below 1. For example, scale
                // 200 with bid 50 and ask 80 after a change becomes 199.
                double baseMax = changed ? barScale * 0.995 : barScale;
                barScale = Math.Max(1, Math.Max(baseMax, Math.Max(hasBid ? bidSize : 0, hasAsk ? askSize : 0)));

                // A nonzero size is clamped to at least 0.04 so a small size still shows a sliver.
                // With size 5 and scale 199, the ratio 0.025 is raised to 0.04. A missing quote or
                // zero size gives 0.
                double bidRatio = hasBid && bidSize > 0 ? Math.Min(1, Math.Max(0.04, bidSize / barScale)) : 0;
                double askRatio = hasAsk && askSize > 0 ? Math.Min(1, Math.Max(0.04, askSize / barScale)) : 0;
                // Star widths of ratio and 1 − ratio make the filled column cover that fraction of
                // the row, measured from the left edge.
                FirstColumn.Width = new GridLength(bidRatio, GridUnitType.Star);
                SecondColumn.Width = new GridLength(1 - bidRatio, GridUnitType.Star);
                ThirdColumn.Width = new GridLength(askRatio, GridUnitType.Star);
                FourthColumn.Width = new GridLength(1 - askRatio, GridUnitType.Star);
            }
        }

        /// <summary>
        /// Builds one quote row with label, price and size texts over a translucent size bar, and
        /// returns the price and size blocks. If the label equals the bid label, it stores the fill
        /// grid and its columns in MainGrid/FirstColumn/SecondColumn; any other label goes to
        /// SideGrid/ThirdColumn/FourthColumn. A second call for the same side replaces the stored
        /// references.
        /// </summary>
        private Border BuildMetricBorder(string label, Color color, Brush bg, out TextBlock priceLabel, out TextBlock sizeLabel)
        {
            var brush = new SolidColorBrush(color);

            // Grid à 3 colonnes : libellé | prix | taille
            var content = new Grid();
            // The label gets a fixed 26-pixel column, the price takes the remaining space, and the
            // size column sizes to its text.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelTb = new TextBlock
            {
                Text = label,
                FontSize = 9.5,
                FontFamily = GetPanelFontFamily(),
                FontWeight = FontWeights.SemiBold,
                Foreground = brush,
                VerticalAlignment = VerticalAlignment.Center
            };

            priceLabel = new TextBlock
            {
                Text = UiStrings.PriceDash(),
                FontSize = 12,
                FontFamily = GetPanelFontFamily(),
                FontWeight = FontWeights.Bold,
                Foreground = brush,
                VerticalAlignment = VerticalAlignment.Center
            };

            sizeLabel = new TextBlock
            {
                Text = UiStrings.Dash(),
                FontSize = 10,
                FontFamily = GetPanelFontFamily(),
                Foreground = new SolidColorBrush(Color.FromRgb(138, 151, 168)),
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetColumn(labelTb, 0);
            Grid.SetColumn(priceLabel, 1);
            Grid.SetColumn(sizeLabel, 2);
            content.Children.Add(labelTb);
            content.Children.Add(priceLabel);
            content.Children.Add(sizeLabel);

            // Barre de taille en fond, depuis le bord gauche
            var fillGrid = new Grid { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            var sizeCol = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            var emptyCol = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            fillGrid.ColumnDefinitions.Add(sizeCol);
            fillGrid.ColumnDefinitions.Add(emptyCol);
            // Uses the label colour at alpha 85 of 255. With no column set, the border sits in
            // column 0, the one whose width is the size ratio.
            var fillInner = new Border { Background = new SolidColorBrush(Color.FromArgb(85, color.R, color.G, color.B)) };
            fillGrid.Children.Add(fillInner);

            if (label == UiStrings.BidLabel()) { MainGrid = fillGrid; FirstColumn = sizeCol; SecondColumn = emptyCol; }
            else { SideGrid = fillGrid; ThirdColumn = sizeCol; FourthColumn = emptyCol; }

            var card = new Border { Padding = new Thickness(10, 4, 10, 4), Child = content };

            var container = new Grid();
            // The fill grid is added before the card, so it is drawn underneath the texts.
            container.Children.Add(fillGrid);
            container.Children.Add(card);
            return new Border { Background = bg, Child = container };
        }
        #endregion

        #region Logique panneau

        /// <summary>
        /// A long position is valued at BidPrice and a short at AskPrice. A NaN lastPrice fails the
        /// greater-than-zero test and also returns 0.
        /// </summary>
        private double ResolveMarkPrice(bool isLong)
        {
            // LastTradePrice wins when positive, then the side's price, then lastPrice. A result of 0
            // means no price, and the caller then skips the profit display.
            if (LastTradePrice > 0) return LastTradePrice;
            double price = isLong ? BidPrice : AskPrice;
            if (price > 0) return price;
            if (!(lastPrice > 0)) return 0;
            return lastPrice;
        }

        /// <summary>
        /// Refreshes the position, unrealized PnL, daily PnL and limit, account status, quote
        /// copies, market bars, connection dot and latency row. Any exception is swallowed, which
        /// stops the rest of the refresh for that call.
        /// </summary>
        private void RefreshPositionPanel()
        {
            if (PositionText == null || AverageText == null || TargetText == null || StopText == null) return;
            try
            {
                var green = new SolidColorBrush(Color.FromRgb(18, 115, 72));
                var red = new SolidColorBrush(Color.FromRgb(155, 32, 42));
                var gray = new SolidColorBrush(Color.FromRgb(100, 105, 130));

                Account ac = account;
                // Takes the first account position that IsSameInstrumentPosition matches; a
                // missing account, no match or a flat position shows the flat label.
                var pos = ac != null ? ac.Positions.FirstOrDefault(IsSameInstrumentPosition) : null;
                bool isConnected;

                if (pos != null && pos.MarketPosition != MarketPosition.Flat)
                {
                    bool isLong = pos.MarketPosition == MarketPosition.Long;
                    PositionText.Text = (isLong ? UiStrings.LongLabel() : UiStrings.ShortLabel()) + UiStrings.QuantitySeparator() + pos.Quantity.ToString();
                    PositionText.Foreground = isLong ? green : red;

                    double markPrice = ResolveMarkPrice(isLong);
                    if (markPrice > 0)
                    {
                        // The display unit chooses ticks or points when selected; anything else is
                        // reported in currency.
                        var unit = DisplayUnit == global::FTPDisplayUnit.Ticks ? PerformanceUnit.Ticks : DisplayUnit == global::FTPDisplayUnit.Points ? PerformanceUnit.Points : PerformanceUnit.Currency;
                        double val = pos.GetUnrealizedProfitLoss(unit, markPrice);
                        string fmt = DisplayUnit == global::FTPDisplayUnit.Ticks ? UiStrings.TicksFormat() : UiStrings.PriceFormat();
                        // The sign is written separately and the magnitude uses Math.Abs, so zero
                        // counts as plus and is shown green. When no mark price exists,
                        // AverageText keeps its previous value.
                        AverageText.Text = (val >= 0 ? UiStrings.PlusSign() : UiStrings.MinusSign()) + Math.Abs(val).ToString(fmt) + DisplayUnitSuffix(DisplayUnit);
                        AverageText.Foreground = val >= 0 ? green : red;

                        // Diagnostics print at most once every 2 seconds; the timestamp is updated
                        // before printing.
                        if (DiagnosticsEnabled && (DateTime.Now - lastDiagnosticsPrint).TotalSeconds >= 2)
                        {
                            lastDiagnosticsPrint = DateTime.Now;
                            Print(UiStrings.DiagPrefix() + diagnosticsLabel + UiStrings.DiagLastPriceLabel() + lastPrice.ToString() + UiStrings.DiagOffsetLabel() + LastTradePrice.ToString() + UiStrings.DiagSecondPriceLabel() + BidPrice.ToString() + UiStrings.DiagFirstPriceLabel() + AskPrice.ToString() + UiStrings.DiagAveragePriceLabel() + markPrice.ToString() + UiStrings.DiagUnitLabel() + unit.ToString() + UiStrings.DiagResultLabel() + val.ToString(UiStrings.PriceFormat()));
                        }
                    }
                }
                else
                {
                    PositionText.Text = UiStrings.FlatLabel();
                    PositionText.Foreground = gray;
                    AverageText.Text = UiStrings.Dash();
                }

                if (ac != null)
                {
                    // The value from GetAccountEquity is used as today's PnL in the text below.
                    double todayPnl = GetAccountEquity(ac);
                    // A halted account replaces the PnL text with a bold blocked or restricted
                    // notice. The other branches reset the weight to normal, so the bold does not
                    // remain after the halt ends.
                    if (IsCurrentAccountHalted())
                    {
                        TargetText.Text = IsCurrentAccountTargetHalted() ? UiStrings.BlockedAccountText() : UiStrings.RestrictedAccountText();
                        TargetText.Foreground = red;
                        TargetText.FontWeight = FontWeights.Bold;
                    }
                    else
                    {
                        TargetText.FontWeight = FontWeights.Normal;
                        string todayPnlStr = UiStrings.TodayPrefix() + (todayPnl >= 0 ? UiStrings.PlusSign() : UiStrings.MinusSign()) + FormatDisplayValue(Math.Abs(todayPnl));
                        if (MaxDailyLossEnabled)
                        {
                            var yellow = new SolidColorBrush(Color.FromRgb(224, 170, 90));
                            TargetText.Text = todayPnlStr + UiStrings.MaxLossSeparator() + FormatDisplayValue(MaxDailyLossUsd);
                            // Couleur selon distance au seuil : vert si PnL du jour positif,
                            // jaune si à moins de 50 USD du seuil max perte, gris sinon
                            double remaining = todayPnl + MaxDailyLossUsd;
                            // remaining is today's PnL plus the loss limit. With a limit of 500, a
                            // PnL of −470 leaves 30 and turns yellow, while −200 leaves 300 and
                            // stays grey.
                            if (todayPnl > 0)
                                TargetText.Foreground = green;
                            else if (remaining < 50)
                                TargetText.Foreground = yellow;
                            else
                                TargetText.Foreground = gray;
                        }
                        else
                        {
                            TargetText.Text = todayPnlStr;
                            // Without a loss limit, zero or negative PnL stays grey; red never
                            // appears in this branch.
                            TargetText.Foreground = todayPnl > 0 ? green : gray;
                        }
                    }
                }
                else
                {
                    TargetText.Text = UiStrings.NoAccountText();
                    TargetText.Foreground = gray;
                    TargetText.FontWeight = FontWeights.Normal;
                }

                // StopText is emptied on every refresh, and this method adds nothing back to it.
                StopText.Inlines.Clear();
                UpdateRedNewsBanner();

                // These copies update only while the quote is positive; otherwise they keep their
                // last value.
                if (DrawdownText != null && AskPrice > 0)
                    DrawdownText.Text = AskPrice.ToString(UiStrings.PriceFormat());
                if (EquityText != null && BidPrice > 0)
                    EquityText.Text = BidPrice.ToString(UiStrings.PriceFormat());

                // Every panel refresh also refreshes the bid and ask rows.
                RefreshMarketBars();

                // Indicateur de connexion vert/gris - lit directement le status de l'Account
                {
                    var acc = account;
                    // Status is read from the account on each call; a missing account or
                    // connection counts as disconnected.
                    isConnected = acc != null && acc.Connection != null && acc.Connection.Status == ConnectionStatus.Connected;
                }
                if (StatusDot != null)
                {
                    StatusDot.Fill = isConnected
                        ? new SolidColorBrush(Color.FromRgb(52, 199, 89))
                        : new SolidColorBrush(Color.FromRgb(138, 151, 168));
                    StatusLabel.Text = isConnected ? UiStrings.ConnectedText() : UiStrings.DisconnectedText();
                }

                // Latency row : visible uniquement quand ShowLatencyInPanel = true
                if (ConnectionBorder != null)
                {
                    if (!ShowLatencyInPanel)
                    {
                        ConnectionBorder.Visibility = Visibility.Collapsed;
                        JitterText.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        ConnectionBorder.Visibility = Visibility.Visible;
                        JitterText.Visibility = Visibility.Visible;
                        string dotSymbol, valueText, tooltipText;
                        Brush bgBrush, fg;
                        // Latency is shown as unknown when disconnected or when no latency check
                        // happened in the last 5 seconds. The tooltip tells these two cases apart.
                        if (!isConnected || (DateTime.Now - lastLatencyCheck).TotalSeconds > 5)
                        {
                            dotSymbol = UiStrings.PriceDash(); valueText = UiStrings.PriceDash();
                            bgBrush = new SolidColorBrush(Color.FromRgb(42, 46, 56));
                            fg = new SolidColorBrush(Color.FromRgb(138, 151, 168));
                            tooltipText = isConnected ? UiStrings.NoTickTooltip() : UiStrings.GatewayOffTooltip();
                        }
                        else
                        {
                            // Thresholds: 250 ms or less is good, up to 750 ms is middling, and
                            // anything above is bad. For example, 600 ms gets the middle symbol
                            // and amber colours.
                            double worst = MaxTickDelayMs;
                            if (worst <= 250)
                            {
                                dotSymbol = UiStrings.LatencyGoodSymbol(); bgBrush = new SolidColorBrush(Color.FromRgb(26, 51, 39)); fg = new SolidColorBrush(Color.FromRgb(111, 192, 148));
                            }
                            else if (worst <= 750)
                            {
                                dotSymbol = UiStrings.LatencyMidSymbol(); bgBrush = new SolidColorBrush(Color.FromRgb(58, 46, 18)); fg = new SolidColorBrush(Color.FromRgb(224, 168, 58));
                            }
                            else
                            {
                                dotSymbol = UiStrings.LatencyBadSymbol(); bgBrush = new SolidColorBrush(Color.FromRgb(58, 30, 30)); fg = new SolidColorBrush(Color.FromRgb(226, 138, 138));
                            }
                            valueText = worst.ToString(UiStrings.LatencyFormat()) + UiStrings.MillisecondsSuffix();
                            tooltipText = UiStrings.LatencyTooltipPrefix() + dotSymbol + UiStrings.LatencySessionMaxLabel() + worst.ToString(UiStrings.LatencyFormat()) + UiStrings.MillisecondsSuffix();
                        }
                        LatencyText.Text = dotSymbol;
                        LatencyText.Foreground = fg;
                        ConnectionBorder.Background = bgBrush;
                        ConnectionBorder.ToolTip = tooltipText;
                        JitterText.Text = valueText;
                    }
                }
            }
            catch { }
        }

        #endregion
    }
}
