/*
 * Builds the indicator's side-panel controls, wires them to the owning indicator, and turns clicks
 * and stepper changes into writes on Owner fields, each followed by a refresh, a save or a redraw.
 * Most settings follow one path: BuildStepperRow takes a Get/Set pair, and each setter writes an
 * Owner field, rewrites the matching button caption and calls SaveSettingsValues.
 * BuildToggleSection wraps content in a collapsible section and registers an expand action in
 * Owner.commandMap under the section title. ApplyTabLayout switches between the trade (0), scalper
 * (1) and settings (2) tabs by setting Owner.overlayGrid row heights (indices up to 45) and panel
 * visibility.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        private sealed partial class PanelHandlers
        {
            /// <summary>
            /// Reads only Owner.DisplayUnit. If it holds a value other than Currency, Ticks or
            /// Points, all three buttons get UnitInactiveBrush.
            /// </summary>
            internal void RefreshDisplayUnitButtons()
            {
                // The active unit gets UnitActiveBrush and the other two get UnitInactiveBrush, so exactly
                // one button stands out.
                CurrencyUnitButton.Background  = (Owner.DisplayUnit == FTPDisplayUnit.Currency) ? UnitActiveBrush : UnitInactiveBrush;
                TicksUnitButton.Background = (Owner.DisplayUnit == FTPDisplayUnit.Ticks)    ? UnitActiveBrush : UnitInactiveBrush;
                PointsUnitButton.Background  = (Owner.DisplayUnit == FTPDisplayUnit.Points)   ? UnitActiveBrush : UnitInactiveBrush;
            }
            /// <summary>
            /// The unit is stored first and the refresh steps follow in a fixed order: the
            /// OnDisplayUnitApplied callback, the risk and position panels, the price-label key,
            /// the price labels, the PnL unit, and a chart redraw.
            /// </summary>
            internal void ApplyDisplayUnit(FTPDisplayUnit unit)
            {
                // Logged before the assignment, so "current" shows the previous unit. For example,
                // switching from Ticks to Points prints "unit Points (current=Ticks)".
                if (Owner.VerboseLog) Owner.Print("[FTP debug] unit " + unit + " (current=" + Owner.DisplayUnit + ")");
                // Assigned before any refresh step, so every later step that reads DisplayUnit
                // sees the new unit.
                Owner.DisplayUnit = unit;
                OnDisplayUnitApplied.Invoke();
                Owner.RefreshRiskPanel();
                Owner.RefreshPositionPanel();
                // priceLabelsKey is replaced before RefreshPriceLabels runs, so the labels are
                // rebuilt with the new key.
                Owner.priceLabelsKey = global::Localization.UiStrings.C();
                // Price-label failures never stop the remaining refresh steps. Only the first one
                // is printed, while IsRefreshErrorPrinted is false. The handler then sets it to true, so
                // later failures pass silently.
                try { Owner.RefreshPriceLabels(); } catch (Exception ex) { if (!Owner.IsRefreshErrorPrinted) { Owner.IsRefreshErrorPrinted = true; try { Owner.Print("[FTP UI first-error] " + ex); } catch { } } }
                // Runs even if RefreshPriceLabels threw, because that failure is caught on the
                // line above.
                Owner.ApplyPnLDisplayUnit();
                // InvalidateVisual asks WPF to re-render the chart. A null ChartControl is
                // skipped, and any exception is swallowed so the unit change still completes.
                try { Owner.ChartControl?.InvalidateVisual(); } catch { }
            }
            /// <summary>
            /// The three unit buttons do not call ApplyDisplayUnit directly. Each one invokes the
            /// OnUnitChanged delegate with its unit, and whatever that delegate is bound to decides
            /// what follows.
            /// </summary>
            internal void OnCurrencyUnitClick(object sender, RoutedEventArgs e) { OnUnitChanged.Invoke(FTPDisplayUnit.Currency); }
            internal void OnTicksUnitClick(object sender, RoutedEventArgs e) { OnUnitChanged.Invoke(FTPDisplayUnit.Ticks); }
            internal void OnPointsUnitClick(object sender, RoutedEventArgs e) { OnUnitChanged.Invoke(FTPDisplayUnit.Points); }
            /// <summary>
            /// The three news setters share one pattern: store the flag, log only when DebugLogging
            /// is on, then call UpdateNewsState. They differ only in the follow-up step.
            /// </summary>
            internal void SetNewsAlerts(bool enabled)
            {
                Owner.NewsAlertsEnabled = enabled;
                if (Owner.DebugLogging) Owner.Print("[FTP debug] " + Owner.BuildLogPrefix() + " News Alerts → " + enabled);
                Owner.UpdateNewsState();
            }
            internal void SetNewsLines(bool enabled)
            {
                Owner.NewsLinesEnabled = enabled;
                if (Owner.DebugLogging) Owner.Print("[FTP debug] " + Owner.BuildLogPrefix() + " News Lines → " + enabled);
                // UpdateNewsState runs before the redraw, so the redraw reflects the updated news
                // state.
                Owner.UpdateNewsState();
                // Only the lines toggle forces a chart redraw. Errors and a null ChartControl are
                // ignored.
                try { Owner.ChartControl?.InvalidateVisual(); } catch { }
            }
            internal void SetRedNewsList(bool enabled)
            {
                Owner.RedNewsListEnabled = enabled;
                if (Owner.DebugLogging) Owner.Print("[FTP debug] " + Owner.BuildLogPrefix() + " Red News List → " + enabled);
                Owner.UpdateNewsState();
                // The list is rebuilt after UpdateNewsState, so the rebuild sees the new
                // RedNewsListEnabled value.
                Owner.RebuildNewsList();
            }
            /// <summary>
            /// Stores the counting direction and then refreshes the counter so the new direction
            /// shows right away.
            /// </summary>
            internal void SetCounterCountUp(bool enabled)
            {
                Owner.CounterCountUp = enabled;
                // When CounterMode is 3 the time counter is refreshed; otherwise only the counter
                // values are.
                if (Owner.CounterMode == 3) Owner.UpdateTimeCounter(); else Owner.UpdateCounterValues();
                // A failure while restyling the counter is swallowed, so the flag change and value
                // refresh above remain in effect.
                try { Owner.ApplyCounterVisuals(); } catch { }
            }
            /// <summary>
            /// Hides row 42 of overlayGrid by giving it zero height. ApplyTabLayout's explicit row
            /// lists leave row 42 out, so only this method and the hideRows calls there can affect
            /// it.
            /// </summary>
            internal void CollapseSpacerRow()
            {
                Owner.overlayGrid.RowDefinitions[42].Height = new GridLength(0.0);
                // The red-news banner is updated after the row collapses, so it is laid out
                // against the new row height.
                Owner.UpdateRedNewsBanner();
            }
            /// <summary>
            /// Builds a two-column row: the title fills the star column, and a fixed-size pill with
            /// minus, value and plus sits in the auto column. The IntSliderBinding holds the range,
            /// step, getter and setter. The minus and plus clicks and the mouse wheel over the pill
            /// are handled by its StepDown, StepUp and StepOnWheel.
            /// </summary>
            internal Grid BuildStepperRow(string title, Func<int> getter, Action<int> setter, int step, int min, int max)
            {
                IntSliderBinding binding = new IntSliderBinding();
                binding.MinValue = min;
                binding.MaxValue = max;
                binding.ValueGetter = getter;
                binding.OnValueChanged = setter;
                binding.Step = step;
                Grid grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                TextBlock label = new TextBlock
                {
                    Text       = title,
                    FontFamily = LabelFont,
                    FontSize   = 12,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);

                // The getter is called once here for the initial text, so it must already return a
                // valid value when the row is built.
                binding.ValueLabel = new TextBlock
                {
                    Text              = binding.ValueGetter().ToString(),
                    FontFamily        = LabelFont,
                    FontSize          = 12,
                    Foreground        = Brushes.White,
                    TextAlignment     = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth          = 20
                };
                // OnStep is bound to the binding's own ApplyDelta, so every step action goes
                // through that single method.
                binding.OnStep = new Action<int>(binding.ApplyDelta);

                Button bMinus = new Button { Content = "−", Style = ButtonStyle, Background = ButtonBackground, Foreground = ButtonForeground, BorderThickness = new Thickness(0), Margin = new Thickness(0) };
                bMinus.Click += binding.StepDown;
                Button bPlus = new Button { Content = "+", Style = ButtonStyle, Background = ButtonBackground, Foreground = ButtonForeground, BorderThickness = new Thickness(0), Margin = new Thickness(0) };
                bPlus.Click += binding.StepUp;

                // The three fixed columns give the pill content a width of 20 + 36 + 20 = 76
                // pixels. The middle 36 pixels hold the value, whose MinWidth is 20.
                Grid inputWrap = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20.0) });
                inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36.0) });
                inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20.0) });

                Grid.SetColumn(bMinus, 0);
                inputWrap.Children.Add(bMinus);

                Grid.SetColumn(binding.ValueLabel, 1);
                inputWrap.Children.Add(binding.ValueLabel);

                Grid.SetColumn(bPlus, 2);
                inputWrap.Children.Add(bPlus);

                Border pill = new Border
                {
                    Background    = new SolidColorBrush(Color.FromArgb(220, 18, 20, 32)),
                    CornerRadius  = new CornerRadius(4),
                    Height        = 28,
                    Child         = inputWrap
                };
                // The wheel handler is on the pill Border, so scrolling over either button or the
                // value text also steps the value.
                pill.MouseWheel += binding.StepOnWheel;

                // Column 1 is the Auto column, so the pill keeps its size and the title column
                // takes the remaining width.
                Grid.SetColumn(pill, 1);
                grid.Children.Add(pill);
                return grid;
            }
            /// <summary>
            /// Small muted caption used to head a group of rows. The font size is 9, and the left
            /// margin of 2 lines it up with the rows.
            /// </summary>
            internal TextBlock BuildSectionLabel(string text)
            {
                return new TextBlock
                {
                    Text       = text,
                    FontFamily = LabelFont,
                    FontSize   = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(74, 82, 102)),
                    Margin     = new Thickness(2, 8, 0, 3)
                };
            }
            /// <summary>
            /// The label and the dot come from the CreateTextBlock and CreateBorder delegates. The
            /// dot's tooltip is picked from IsHardMode once, at build time, so changing IsHardMode
            /// later does not update a dot that already exists.
            /// </summary>
            internal StackPanel BuildLabelWithInfoIcon(string text)
            {
                StackPanel sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                TextBlock lbl = CreateTextBlock.Invoke(text);
                sp.Children.Add(lbl);
                Border dot = CreateBorder.Invoke();
                // The dot copies the label's top and bottom margins minus 1. For example, a label
                // margin of 4 top and 4 bottom gives the dot a margin of 6, 3, 0, 3.
                dot.Margin            = new Thickness(6, lbl.Margin.Top - 1, 0, lbl.Margin.Bottom - 1);
                dot.VerticalAlignment = VerticalAlignment.Center;
                dot.ToolTip           = IsHardMode ? "Includes audit buffer to account for MFFU's end-of-day broker processing delay." : "EOD trailing threshold";
                sp.Children.Add(dot);
                return sp;
            }
            /// <summary>
            /// The Get/Set pairs below are meant as BuildStepperRow getter and setter arguments.
            /// Getters return the Owner field unchanged.
            /// </summary>
            internal int GetBreakEven1()
            {
                return Owner.BE1;
            }
            /// <summary>
            /// Each setter writes the field, rewrites its button caption from the stored value, and
            /// persists through SaveSettingsValues. For example, SetBreakEven1(5) gives the caption
            /// "BE1  +5".
            /// </summary>
            internal void SetBreakEven1(int value)
            {
                Owner.BE1 = value;
                BreakEven1Button.Content = "BE1  +" + Owner.BE1.ToString();
                Owner.SaveSettingsValues();
            }
            internal int GetBreakEven2()
            {
                return Owner.BE2;
            }
            internal void SetBreakEven2(int value)
            {
                Owner.BE2 = value;
                BreakEven2Button.Content = "BE2  +" + Owner.BE2.ToString();
                Owner.SaveSettingsValues();
            }
            internal int GetBreakEven3()
            {
                return Owner.BE3;
            }
            internal void SetBreakEven3(int value)
            {
                Owner.BE3 = value;
                BreakEven3Button.Content = "BE3  +" + Owner.BE3.ToString();
                Owner.SaveSettingsValues();
            }
            internal int GetMaxLossTicks()
            {
                return Owner.MaxLossTicks;
            }
            internal void SetMaxLossTicks(int value)
            {
                Owner.MaxLossTicks = value;
                // The caption has two spaces after "Max Loss". MaxLossTicks 40 shows as "Max Loss
                // 40". RefreshAllValues builds the same text, so the two must change together.
                MaxLossButton.Content = "Max Loss  " + Owner.MaxLossTicks.ToString();
                Owner.SaveSettingsValues();
            }
            internal int GetTrailing1()
            {
                return Owner.Target1;
            }
            internal void SetTrailing1(int value)
            {
                // The trail buttons are held on Owner, while the break-even and max-loss buttons
                // are fields of this class. Both kinds are refreshed the same way.
                Owner.Target1 = value;
                Owner.Trail1Button.Content = "TR1  " + Owner.Target1.ToString();
                Owner.SaveSettingsValues();
            }
            internal int GetTrailing2()
            {
                return Owner.Target2;
            }
            internal void SetTrailing2(int value)
            {
                Owner.Target2 = value;
                Owner.Trail2Button.Content = "TR2  " + Owner.Target2.ToString();
                Owner.SaveSettingsValues();
            }
            internal int GetSmartCandlesBack()
            {
                return Owner.SmartCandlesBack;
            }
            internal void SetSmartCandlesBack(int value)
            {
                Owner.SmartCandlesBack = value;
                // With SmartCandlesBack 3 the caption reads "Lookback 3 candles".
                Owner.BarTrailButton.Content = string.Format("Lookback {0} candles", Owner.SmartCandlesBack);
                Owner.SaveSettingsValues();
            }
            internal int GetSmartOffsetTicks()
            {
                return Owner.SmartOffsetTicks;
            }
            /// <summary>
            /// Unlike the other setters, this one updates no caption. The value shows only in its
            /// stepper row.
            /// </summary>
            internal void SetSmartOffsetTicks(int value)
            {
                Owner.SmartOffsetTicks = value;
                Owner.SaveSettingsValues();
            }
            /// <summary>
            /// The stepper shows panelAutoBETicks, but changes are applied as a delta. For example,
            /// with panelAutoBETicks 3 and value 5, AdjustBreakEvenTicks(2) is called.
            /// </summary>
            internal int GetAutoBETrigger()
            {
                return Owner.panelAutoBETicks;
            }
            /// <summary>
            /// Passes only the difference, not the new value. No SaveSettingsValues call is made
            /// here, so whether the change persists depends on AdjustBreakEvenTicks.
            /// </summary>
            internal void SetAutoBETrigger(int value)
            {
                Owner.AdjustBreakEvenTicks(value - Owner.panelAutoBETicks);
            }
            internal int GetAutoBEOffset()
            {
                return Owner.ProgressIndex;
            }
            /// <summary>
            /// Works like SetAutoBETrigger, using ProgressIndex. For example, ProgressIndex 2 and
            /// value 1 call AdjustBreakEvenOffset(-1).
            /// </summary>
            internal void SetAutoBEOffset(int value)
            {
                Owner.AdjustBreakEvenOffset(value - Owner.ProgressIndex);
            }
            internal int GetFeeBufferMini()
            {
                return Owner.AutoBEFeeBufferMini;
            }
            /// <summary>
            /// The fee-buffer setters only write the field. They update no caption and make no
            /// SaveSettingsValues call.
            /// </summary>
            internal void SetFeeBufferMini(int value)
            {
                Owner.AutoBEFeeBufferMini = value;
            }
            internal int GetFeeBufferMicro()
            {
                return Owner.AutoBEFeeBufferMicro;
            }
            internal void SetFeeBufferMicro(int value)
            {
                Owner.AutoBEFeeBufferMicro = value;
            }
            /// <summary>
            /// Every mode other than FeeCover is shown as manual, because the flag tests FeeCover
            /// only.
            /// </summary>
            internal void UpdateOffsetModeButtons()
            {
                // FeeCover highlights FeeCoverOffsetButton, hides ManualOffsetPanel and shows FeeCoverPanel.
                // Manual does the reverse, so only one of the two panels is ever visible.
                bool feeCover = Owner.AutoBEOffsetMode == FTPAutoBEOffsetMode.FeeCover;
                ManualOffsetButton.Background    = feeCover ? OffsetModeInactiveBrush : OffsetModeActiveBrush;
                FeeCoverOffsetButton.Background = feeCover ? OffsetModeActiveBrush  : OffsetModeInactiveBrush;
                ManualOffsetPanel.Visibility   = feeCover ? Visibility.Collapsed : Visibility.Visible;
                FeeCoverPanel.Visibility     = feeCover ? Visibility.Visible   : Visibility.Collapsed;
            }
            /// <summary>
            /// The mode is saved before OnOffsetModeChanged runs, so the callback and
            /// RefreshStopPanel both see the stored mode. The fee-cover handler follows the same
            /// order.
            /// </summary>
            internal void OnManualOffsetClick(object sender, RoutedEventArgs e)
            {
                Owner.AutoBEOffsetMode = FTPAutoBEOffsetMode.Manual;
                Owner.SaveSettingsValues();
                OnOffsetModeChanged.Invoke();
                Owner.RefreshStopPanel();
            }
            internal void OnFeeCoverOffsetClick(object sender, RoutedEventArgs e)
            {
                Owner.AutoBEOffsetMode = FTPAutoBEOffsetMode.FeeCover;
                Owner.SaveSettingsValues();
                OnOffsetModeChanged.Invoke();
                Owner.RefreshStopPanel();
            }
            /// <summary>
            /// Re-syncs every caption and stepper from the owner fields. Each ShowStepperValue call pairs
            /// a grid with its field, so the pairs must match the steppers built for those grids.
            /// </summary>
            internal void RefreshAllValues()
            {
                // These captions must keep exactly the formats the individual setters use.
                // Otherwise a full refresh and a single stepper change would show different text.
                BreakEven1Button.Content = "BE1  +" + Owner.BE1.ToString();
                BreakEven2Button.Content = "BE2  +" + Owner.BE2.ToString();
                BreakEven3Button.Content = "BE3  +" + Owner.BE3.ToString();
                MaxLossButton.Content = "Max Loss  " + Owner.MaxLossTicks.ToString();
                Owner.Trail1Button.Content = "TR1  " + Owner.Target1.ToString();
                Owner.Trail2Button.Content = "TR2  " + Owner.Target2.ToString();
                Owner.BarTrailButton.Content = string.Format("Lookback {0} candles", Owner.SmartCandlesBack);
                // ShowStepperValue pushes each field's current value into its stepper row, for
                // fields that changed without going through that row's stepper.
                ShowStepperValue.Invoke(BreakEven1Row, Owner.BE1);
                ShowStepperValue.Invoke(BreakEven2Row, Owner.BE2);
                ShowStepperValue.Invoke(BreakEven3Row, Owner.BE3);
                ShowStepperValue.Invoke(MaxLossRow, Owner.MaxLossTicks);
                ShowStepperValue.Invoke(Trail1Row, Owner.Target1);
                ShowStepperValue.Invoke(Trail2Row, Owner.Target2);
                ShowStepperValue.Invoke(CandlesBackRow, Owner.SmartCandlesBack);
                ShowStepperValue.Invoke(SmartOffsetRow, Owner.SmartOffsetTicks);
                ShowStepperValue.Invoke(AutoBETriggerRow, Owner.panelAutoBETicks);
                ShowStepperValue.Invoke(AutoBEOffsetRow, Owner.ProgressIndex);
                // ProgressText and ProgressLabel may not exist yet, so each is checked for null.
                // They show panelAutoBETicks and ProgressIndex with the UiStrings.ms() suffix.
                if (Owner.ProgressText != null)
                {
                    Owner.ProgressText.Text = Owner.panelAutoBETicks.ToString() + global::Localization.UiStrings.ms();
                }
                if (Owner.ProgressLabel != null)
                {
                    Owner.ProgressLabel.Text = Owner.ProgressIndex.ToString() + global::Localization.UiStrings.ms();
                }
                // Runs last, so the offset-mode visuals also match the restored AutoBEOffsetMode.
                OnOffsetModeChanged.Invoke();
            }
            /// <summary>
            /// Builds a collapsible section: a clickable header with an arrow and a title, the
            /// content below it, a left accent strip and a bottom separator. Expansion state is
            /// read and written only through the isExpanded and setExpanded delegates, so the
            /// caller owns where that state is stored.
            /// </summary>
            internal UIElement BuildToggleSection(string title, UIElement content, Func<bool> isExpanded, Action<bool> setExpanded, Brush accent)
            {
                CollapsibleSection section = new CollapsibleSection();
                section.IsExpanded = isExpanded;
                section.ContentElement = content;
                section.ExpandedBrush = accent;
                section.OnExpandedChanged = setExpanded;
                // The arrow's starting rotation comes from the current state: 0 degrees when
                // expanded, -90 when collapsed. RenderTransformOrigin at 0.5, 0.5 makes it turn
                // about its centre.
                section.ArrowIcon = new TextBlock
                {
                    Text = "\u25bc",
                    Foreground = TitleBrush,
                    FontSize = 10.0,
                    FontFamily = new FontFamily("Segoe UI Symbol"),
                    FontWeight = FontWeights.Normal,
                    Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
                    VerticalAlignment = VerticalAlignment.Center,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(section.IsExpanded() ? 0.0 : -90.0)
                };

                TextBlock header = new TextBlock
                {
                    Text = title,
                    Foreground = TitleBrush,
                    FontSize = 13.0,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = LabelFont,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Background is Transparent rather than unset because WPF hit-tests a transparent
                // background but not a null one. This lets a click anywhere in the header row, not
                // just on the text, toggle the section.
                StackPanel clickPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(10.0, 8.0, 10.0, 8.0)
                };
                clickPanel.Children.Add(section.ArrowIcon);
                clickPanel.Children.Add(header);

                // A 5-pixel strip on the left edge. IsHitTestVisible is false, so it never takes
                // the mouse clicks aimed at the header.
                section.HeaderBorder = new Border
                {
                    Width = 5.0,
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Stretch
                };

                StackPanel innerContent = new StackPanel();
                innerContent.Orientation = Orientation.Vertical;
                innerContent.Children.Add(clickPanel);
                innerContent.Children.Add(section.ContentElement);

                // ApplyState is called once right away, so the content visibility and accent match
                // the initial state before the section is displayed.
                section.OnToggled = new Action(section.ApplyState);
                section.OnToggled();

                clickPanel.MouseLeftButtonUp += section.ToggleOnClick;
                // commandMap is keyed by title, so two sections with the same title leave only the
                // later one's ExpandSection in the map.
                Owner.commandMap[title] = new Action(section.ExpandSection);

                Grid leftGrid = new Grid();
                leftGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                leftGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
                Grid.SetColumn(section.HeaderBorder, 0);
                leftGrid.Children.Add(section.HeaderBorder);
                Grid.SetColumn(innerContent, 1);
                leftGrid.Children.Add(innerContent);

                Border borderBottom = new Border
                {
                    BorderBrush = SeparatorBrush,
                    BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
                    Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
                };

                // The result stacks the section grid above a 1-pixel top-border line, which acts
                // as the separator between consecutive sections.
                return new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Children =
                    {
                        leftGrid,
                        borderBottom
                    }
                };
            }
            /// <summary>
            /// Returns IsStopSettingsExpanded as stored, without inversion. The preset and license pairs
            /// below likewise pass IsPresetsExpanded and IsLicenseExpanded straight through.
            /// </summary>
            internal bool GetStopSettingsExpanded()
            {
                return IsStopSettingsExpanded;
            }
            internal void SetStopSettingsExpanded(bool value)
            {
                IsStopSettingsExpanded = value;
            }
            /// <summary>
            /// level is 1-based. Level 1 fills slot 0 of LevelTexts and TickLabels, so level must
            /// be at least 1 and no greater than the length of those arrays.
            /// </summary>
            internal Border BuildLevelCard(int level)
            {
                BracketData data = Owner.GetBracketData(level);
                TextBlock lblMain = new TextBlock
                {
                    Text       = data.Name,
                    FontFamily = LabelFont,
                    FontSize   = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White
                };
                TextBlock lblAlt = new TextBlock
                {
                    Text       = FormatBracketDetail(data),
                    FontFamily = LabelFont,
                    FontSize   = 10,
                    Foreground = MutedBrush,
                    Margin     = new Thickness(0, 2, 0, 0)
                };
                // The two text blocks are kept on Owner so that later updates can change the card
                // text without rebuilding the card.
                Owner.LevelTexts[level - 1] = lblMain;
                Owner.TickLabels[level - 1] = lblAlt;
                StackPanel sp = new StackPanel { Orientation = Orientation.Vertical };
                sp.Children.Add(lblMain);
                sp.Children.Add(lblAlt);
                // Only the left border edge has thickness (2). No BorderBrush is set here, so the
                // accent colour of the edge has to be set elsewhere.
                Border border = new Border
                {
                    Child           = sp,
                    CornerRadius    = new CornerRadius(4),
                    Padding         = new Thickness(8, 6, 8, 6),
                    Margin          = new Thickness(0, 2, 0, 2),
                    BorderThickness = new Thickness(2, 0, 0, 0)
                };
                // The card is already added to LevelCardPanel here. A WPF element can have only one
                // parent, so callers must not add the returned border elsewhere.
                LevelCardPanel.Children.Add(border);
                return border;
            }
            internal void OnPresetSectionEditClick(object sender, RoutedEventArgs e)
            {
                Owner.OpenBracketPresetEditor();
            }
            internal bool GetPresetsExpanded()
            {
                return IsPresetsExpanded;
            }
            internal void SetPresetsExpanded(bool value)
            {
                IsPresetsExpanded = value;
            }
            /// <summary>
            /// Copies the string returned by ReadRegistryValue to the clipboard. Clipboard.SetText
            /// can throw, for example when another process holds the clipboard. The success message
            /// is printed only if SetText did not throw. Otherwise the exception is printed
            /// instead.
            /// </summary>
            internal void OnCopySettingsClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    Clipboard.SetText(Owner.ReadRegistryValue());
                    Owner.PrintMessage(global::Localization.UiStrings.vu());
                }
                catch (Exception ex) { Owner.Print("[FTP tape] clipboard error: " + ex); }
            }
            internal void OnApplyClick(object sender, RoutedEventArgs e)
            {
                Owner.ShowLicenseKeyWindow();
            }
            /// <summary>
            /// TryActivateLicense reports its outcome in reason, which is shown with the success
            /// flag. The license status is refreshed afterwards whether or not activation
            /// succeeded.
            /// </summary>
            internal void OnSaveClick(object sender, RoutedEventArgs e)
            {
                string reason;
                bool activated = Owner.TryActivateLicense(out reason);
                Owner.SetStatusMessage(reason, activated);
                Owner.RefreshLicenseStatus();
            }
            /// <summary>
            /// ErrorText is visible only while NoteInput is empty, so it behaves as placeholder
            /// text for that box.
            /// </summary>
            internal void OnPlaceholderTextChanged(object sender, TextChangedEventArgs e)
            {
                if (Owner.ErrorText != null)
                {
                    Owner.ErrorText.Visibility = (string.IsNullOrEmpty(Owner.NoteInput.Text) ? Visibility.Visible : Visibility.Collapsed);
                }
            }
            /// <summary>
            /// Enter submits the key just as the submit button does. Setting Handled stops the key
            /// from routing on to other handlers.
            /// </summary>
            internal void OnInputKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    Owner.ActivateLicenseKey();
                    e.Handled = true;
                }
            }
            internal void OnSubmitClick(object sender, RoutedEventArgs e)
            {
                Owner.ActivateLicenseKey();
            }
            internal void OnRefreshClick(object sender, RoutedEventArgs e)
            {
                Owner.DeactivateLicense();
            }
            internal bool GetLicenseExpanded()
            {
                return IsLicenseExpanded;
            }
            internal void SetLicenseExpanded(bool value)
            {
                IsLicenseExpanded = value;
            }
            /// <summary>
            /// Unlike the other expand pairs, this one stores the inverse: the owner keeps
            /// DisplayCollapsed. Expanding sets it to false, and collapsing sets it to true.
            /// </summary>
            internal bool IsDisplayExpanded()
            {
                return !Owner.DisplayCollapsed;
            }
            internal void SetDisplayExpanded(bool expanded)
            {
                Owner.DisplayCollapsed = !expanded;
            }
            internal TextBlock BuildSubheader(string text)
            {
                return new TextBlock
                {
                    Text       = text,
                    FontFamily = LabelFont,
                    FontSize   = 11,
                    Foreground = TitleBrush,
                    Margin     = new Thickness(14, 8, 0, 2)
                };
            }
            /// <summary>
            /// Styled with HeaderStyle and a fixed height of 28. The caller attaches the Click
            /// handler.
            /// </summary>
            internal Button BuildActionButton(string text)
            {
                return new Button
                {
                    Content         = text,
                    Style           = HeaderStyle,
                    Height          = 28,
                    Background      = new SolidColorBrush(Color.FromArgb(180, 55, 60, 80)),
                    Foreground      = new SolidColorBrush(Color.FromRgb(200, 205, 220)),
                    BorderThickness = new Thickness(0),
                    Margin          = new Thickness(0, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            /// <summary>
            /// Ignored while IsSearching is true or before FilterCombo exists. It also does nothing
            /// for SelectedIndex -1 (no selection) or for an index equal to ActiveOrderCount, so
            /// reselecting the current preset does not reapply it.
            /// </summary>
            internal void OnPresetSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                if (Owner.IsSearching || Owner.FilterCombo == null)
                {
                    return;
                }
                int selectedIndex = Owner.FilterCombo.SelectedIndex;
                if (selectedIndex >= 0 && selectedIndex != Owner.ActiveOrderCount)
                {
                    Owner.SelectPreset(selectedIndex);
                }
            }
            /// <summary>
            /// A horizontal row made of a 3×12 accent bar, the title and an optional detail, framed
            /// by a faint top rule.
            /// </summary>
            internal UIElement BuildInfoRow(string title, string detail, Color accent)
            {
                StackPanel main = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(14, 8, 0, 2)
                };
                Border bar = new Border
                {
                    Width = 3,
                    Height = 12,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(accent),
                    Margin = new Thickness(0, 0, 6, 0)
                };
                TextBlock titleText = new TextBlock
                {
                    Text = title,
                    FontFamily = LabelFont,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 180)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                main.Children.Add(bar);
                main.Children.Add(titleText);
                // A null or empty detail leaves the row with just the bar and the title. Otherwise
                // the detail follows after a middle-dot separator.
                if (!string.IsNullOrEmpty(detail))
                {
                    TextBlock detailText = new TextBlock
                    {
                        Text = " · " + detail,
                        FontFamily = LabelFont,
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(110, 114, 130)),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    main.Children.Add(detailText);
                }
                return new Border
                {
                    Child = main,
                    BorderBrush = new SolidColorBrush(Color.FromArgb(60, 85, 100, 160)),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Margin = new Thickness(0, 4, 0, 0)
                };
            }
            internal void OnScalperBuyClick(object sender, RoutedEventArgs e)
            {
                // These scalper handlers raise ClickEvent on another button, so that button's own
                // Click handlers run as if it had been clicked.
                BuyMarketButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            internal void OnScalperSellClick(object sender, RoutedEventArgs e)
            {
                SellMarketButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            /// <summary>
            /// The click-mode handlers forward to Owner.TabButtonA or TabButtonB. Nothing happens
            /// when that button is null.
            /// </summary>
            internal void OnScalperBuyClickModeClick(object sender, RoutedEventArgs e)
            {
                Owner.TabButtonA?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            internal void OnScalperSellClickModeClick(object sender, RoutedEventArgs e)
            {
                Owner.TabButtonB?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            /// <summary>
            /// true places a buy breakout entry, and false places a sell.
            /// </summary>
            internal void OnBreakoutBuyClick(object sender, RoutedEventArgs e)
            {
                Owner.PlaceBreakoutEntry(true);
            }
            internal void OnBreakoutSellClick(object sender, RoutedEventArgs e)
            {
                Owner.PlaceBreakoutEntry(false);
            }
            /// <summary>
            /// The offset is clamped to 0 through 100. Decreasing from 0 stays at 0, and increasing
            /// from 100 stays at 100. The display is rewritten in both cases.
            /// </summary>
            internal void OnPrevBarOffsetDecrease(object sender, RoutedEventArgs e)
            {
                Owner.PrevBarOffsetTicks = Math.Max(0, Owner.PrevBarOffsetTicks - 1);
                Owner.TotalText.Text = Owner.PrevBarOffsetTicks.ToString();
            }
            internal void OnPrevBarOffsetIncrease(object sender, RoutedEventArgs e)
            {
                Owner.PrevBarOffsetTicks = Math.Min(100, Owner.PrevBarOffsetTicks + 1);
                Owner.TotalText.Text = Owner.PrevBarOffsetTicks.ToString();
            }
            internal void OnScalperMaxLossClick(object sender, RoutedEventArgs e)
            {
                Owner.SetMaxLossStop();
            }
            /// <summary>
            /// The break-even action always uses the BE1 distance, not BE2 or BE3.
            /// </summary>
            internal void OnScalperBreakEvenClick(object sender, RoutedEventArgs e)
            {
                Owner.MoveStopToBreakEven(Owner.BE1);
            }
            internal void OnScalperCancelPendingClick(object sender, RoutedEventArgs e)
            {
                Owner.CancelAccountOrders();
            }
            /// <summary>
            /// Close-all forwards to QuickHundredButton, so its own Click handlers carry out the
            /// close.
            /// </summary>
            internal void OnScalperCloseAllClick(object sender, RoutedEventArgs e)
            {
                QuickHundredButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            /// <summary>
            /// Tab 0 is trade, 1 is scalper and 2 is settings. Any other value sets both tab flags
            /// false, gives every listed row zero height, collapses both panels and highlights no
            /// tab.
            /// </summary>
            internal void ApplyTabLayout(int tab)
            {
                bool settingsTab = tab == 2;
                bool scalperTab = tab == 1;
                Owner.SettingsTabActive = settingsTab;
                Owner.ScalperTabActive = scalperTab;
                // Together the two lists cover rows 1 through 43 except row 42. RowHeights is
                // indexed by row number, so it needs at least 29 entries.
                int[] rows = new int[25]
                {
                1, 2, 3, 4, 5, 6, 7, 10, 11, 12, 13, 14, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28
                };
                int[] hiddenRows = new int[17]
                {
                8, 9, 15, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 43
                };
                // Rows in hiddenRows get zero height on every tab.
                foreach (int row in hiddenRows)
                {
                    Owner.overlayGrid.RowDefinitions[row].Height = new GridLength(0.0);
                }

                // On tab 0 every listed row gets its RowHeights value. On the scalper tab rows
                // 1–4, 27 and 28 keep their heights and row 5 sizes to its content. Every other
                // case gets zero height.
                foreach (int row in rows)
                {
                    GridLength height;
                    if (tab == 0)
                        height = RowHeights[row];
                    else if (scalperTab && (row <= 4 || row == 27 || row == 28))
                        height = RowHeights[row];
                    else if (scalperTab && row == 5)
                        height = GridLength.Auto;
                    else
                        height = new GridLength(0.0);
                    Owner.overlayGrid.RowDefinitions[row].Height = height;
                }
                // The delegate is cached in OnHideRows on first use. If OnHideRows is
                // already set, that delegate is used instead of HideRowsInRange.
                Action<int, int> hideRows = OnHideRows ?? (OnHideRows = new Action<int, int>(HideRowsInRange));
                // Every element in overlayElements is made visible again and the list is emptied
                // before this tab's hideRows calls run.
                foreach (UIElement child in Owner.overlayElements)
                {
                    child.Visibility = Visibility.Visible;
                }
                Owner.overlayElements.Clear();
                if (settingsTab)
                {
                    hideRows(1, 28);
                }
                else if (scalperTab)
                {
                     hideRows(5, 26);
                     hideRows(29, 43);
                }
                else
                {
                    hideRows(29, 43);
                }
                // Rows 44 and 45 are zeroed on every tab.
                Owner.overlayGrid.RowDefinitions[44].Height = new GridLength(0.0);
                Owner.overlayGrid.RowDefinitions[45].Height = new GridLength(0.0);
                // The settings tab shows SettingsPanel and the scalper tab shows
                // ScalperPanel.
                SettingsPanel.Visibility = (settingsTab ? Visibility.Visible : Visibility.Collapsed);
                ScalperPanel.Visibility = (scalperTab ? Visibility.Visible : Visibility.Collapsed);
                // Collapse states are reapplied only for the sections that tab shows: trade gets
                // stop management and bar counter, scalper gets the bar counter only, and settings
                // gets none.
                if (tab == 0)
                {
                    OnRowsToggled.Invoke(Owner.StopMgmtCollapsed, StopMgmtRows);
                    OnRowsToggled.Invoke(Owner.BarCounterCollapsed, CounterRows);
                }
                else if (scalperTab)
                {
                    OnRowsToggled.Invoke(Owner.BarCounterCollapsed, CounterRows);
                }
                // Invoked only when set, so an open hover is closed on every tab switch.
                Owner.OnHoverClosed?.Invoke();
                Color color = Color.FromRgb(30, 40, 60);
                Color white = Colors.White;
                Color mutedColor = Color.FromRgb(107, 115, 134);
                // The highlighted tab gets the dark fill and white text, and the others get a
                // transparent fill and muted text. First is tab 0, Second is scalper, and
                // SettingsTabBorder with SettingsTabText is settings.
                TradeTabBorder.Background = ((tab == 0) ? new SolidColorBrush(color) : Brushes.Transparent);
                TradeTabText.Foreground = ((tab == 0) ? new SolidColorBrush(white) : new SolidColorBrush(mutedColor));
                ScalperTabBorder.Background = (scalperTab ? new SolidColorBrush(color) : Brushes.Transparent);
                ScalperTabText.Foreground = (scalperTab ? new SolidColorBrush(white) : new SolidColorBrush(mutedColor));
                SettingsTabBorder.Background = (settingsTab ? new SolidColorBrush(color) : Brushes.Transparent);
                SettingsTabText.Foreground = (settingsTab ? new SolidColorBrush(white) : new SolidColorBrush(mutedColor));
            }
        }
    }
}
