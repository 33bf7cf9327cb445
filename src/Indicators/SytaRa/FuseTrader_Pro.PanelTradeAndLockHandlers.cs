/*
 * Connects the trading panel's controls to the state of the owning indicator. Most setting
 * handlers follow the same order: write the new value to an Owner property, persist it through a
 * Save call that takes the whole related group of values, then refresh the affected displays and
 * notify any listener. Plus/minus buttons and mouse-wheel handlers only forward a signed step. The
 * clamping and wrapping of values happen in the matching Changed(delta) methods. Order buttons
 * check IsActionBlocked, resolve an account, read quantity and time in force, pick a price and
 * submit. Chart-visual toggles store a flag and then redraw the chart, with failures swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		private sealed partial class PanelHandlers
		{
			/// <summary>
			/// The wheel direction alone picks the step: any positive delta is +1, anything else is
			/// -1, whatever its size. Setting Handled stops the routed wheel event from bubbling
			/// further up to ancestor elements.
			/// </summary>
			internal void OnDcaAddsWheel(object sender, MouseWheelEventArgs e)
			{
				OnDcaAddsStep(e.Delta > 0 ? 1 : -1);
				e.Handled = true;
			}

			/// <summary>
			/// Builds a stepper row with a minus button, a value label and a plus button in fixed
			/// columns of 20, 52 and 20, inside a rounded Border 28 high. The row keeps no state of
			/// its own. The min, max, current value and change callback live on the NumericRowState
			/// object, whose StepDown, StepUp and StepOnWheel handlers drive every interaction.
			/// </summary>
			internal Border MakeInput(string label, double value, double min, double max, Action<double> onChange)
			{
				NumericRowState state = new NumericRowState();
				state.MinValue = min;
				state.MaxValue = max;
				state.LabelPrefix = label;
				state.OnValueChanged = onChange;
				// The initial text is the label, a line break, then "$" and the value formatted
				// N0. For example, 1500 shows as "$1,500" under a culture that uses comma
				// grouping.
				state.ValueLabel = new TextBlock {
					Text = state.LabelPrefix + Environment.NewLine + "$" + value.ToString("N0"),
					FontFamily = LabelFont,
					FontSize = 11,
					Foreground = Brushes.White,
					TextAlignment = TextAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				};
				// The current value is held as a one-element array on the state. OnStep is pointed
				// at the state's own ApplyDelta.
				state.Values = new double[] { value };
				state.OnStep = state.ApplyDelta;

				Button bMinus = new Button {
					Content = "−",
					Style = ButtonStyle,
					Background = ButtonBackground,
					Foreground = ButtonForeground,
					BorderThickness = new Thickness(0),
					Margin = new Thickness(0)
				};
				bMinus.Click += state.StepDown;

				Button bPlus = new Button {
					Content = "+",
					Style = ButtonStyle,
					Background = ButtonBackground,
					Foreground = ButtonForeground,
					BorderThickness = new Thickness(0),
					Margin = new Thickness(0)
				};
				bPlus.Click += state.StepUp;

				Grid inputWrap = new Grid { Margin = new Thickness(0, 2, 0, 2) };
				inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
				inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
				inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

				Grid.SetColumn(bMinus, 0);
				inputWrap.Children.Add(bMinus);
				Grid.SetColumn(state.ValueLabel, 1);
				inputWrap.Children.Add(state.ValueLabel);
				Grid.SetColumn(bPlus, 2);
				inputWrap.Children.Add(bPlus);

				Border item = new Border {
					Background = new SolidColorBrush(Color.FromArgb(220, 18, 20, 32)),
					CornerRadius = new CornerRadius(4),
					Height = 28,
					Child = inputWrap
				};
				// The wheel handler is attached to the outer Border rather than to the label.
				// Because MouseWheel bubbles, scrolling anywhere over the row, including over
				// either button, reaches it.
				item.MouseWheel += state.StepOnWheel;

				return item;
			}

			/// <summary>
			/// The property is assigned before SaveAdminConfig runs because the save reads all six
			/// admin values back from Owner. Each change therefore rewrites the other five settings
			/// with their current values.
			/// </summary>
			internal void OnMaxDailyLossChanged(double value)
			{
				Owner.MaxDailyLossUsd = value;
				Owner.SaveAdminConfig(Owner.MaxDailyLossEnabled, Owner.MaxDailyLossUsd, Owner.DailyTargetEnabled, Owner.DailyTargetUsd, Owner.DcaProtectionEnabled, Owner.MaxDcaAddsPerTrade);
				Owner.RefreshDailyLossDisplay();
			}

			/// <summary>
			/// Only animates the highlight on the left border and grid pair. No state is changed
			/// and nothing is saved.
			/// </summary>
			internal void ApplyMaxLossEnabled(bool enabled)
			{
				Owner.AnimateLockHighlight(Owner.LeftBorder, Owner.LeftGrid, enabled);
			}

			/// <summary>
			/// The flag is stored and persisted before the summary refresh, so RefreshLockSummary
			/// reads the new value. The listener is notified last and receives the same enabled
			/// value.
			/// </summary>
			internal void OnMaxDailyLossToggled(bool enabled)
			{
				Owner.MaxDailyLossEnabled = enabled;
				Owner.SaveAdminConfig(Owner.MaxDailyLossEnabled, Owner.MaxDailyLossUsd, Owner.DailyTargetEnabled, Owner.DailyTargetUsd, Owner.DcaProtectionEnabled, Owner.MaxDcaAddsPerTrade);
				Owner.RefreshLockSummary();
				OnMaxLossEnabledChanged(enabled);
			}

			internal void OnDailyTargetChanged(double value)
			{
				Owner.DailyTargetUsd = value;
				Owner.SaveAdminConfig(Owner.MaxDailyLossEnabled, Owner.MaxDailyLossUsd, Owner.DailyTargetEnabled, Owner.DailyTargetUsd, Owner.DcaProtectionEnabled, Owner.MaxDcaAddsPerTrade);
				Owner.RefreshDailyTargetDisplay();
			}

			internal void ApplyDailyTargetEnabled(bool enabled)
			{
				Owner.AnimateLockHighlight(Owner.RightBorder, Owner.RightGrid, enabled);
			}

			internal void OnDailyTargetEnabledToggled(bool enabled)
			{
				Owner.DailyTargetEnabled = enabled;
				Owner.SaveAdminConfig(Owner.MaxDailyLossEnabled, Owner.MaxDailyLossUsd, Owner.DailyTargetEnabled, Owner.DailyTargetUsd, Owner.DcaProtectionEnabled, Owner.MaxDcaAddsPerTrade);
				Owner.RefreshLockSummary();
				OnDailyTargetEnabledChanged(enabled);
			}

			internal void OnMaxPositionChanged(int delta)
			{
				// The position cap is clamped to 0..1000, and 0 is allowed. The cap is saved
				// together with the per-trade loss settings because SaveRiskSettings persists all
				// three.
				Owner.MaxPositionContracts = Math.Max(0, Math.Min(1000, Owner.MaxPositionContracts + delta));
				// For example, an increment at 1000 stays at 1000 and a decrement at 0 stays at 0.
				// The save and both refreshes still run in either case.
				Owner.SaveRiskSettings(Owner.MaxPositionContracts, Owner.TradePerLossLimitEnabled, Owner.TradePerLossLimitUsd);
				Owner.RefreshPositionLimitDisplay();
				Owner.RefreshLockSummary();
			}

			/// <summary>
			/// Both buttons and the wheel handler move the position cap by exactly one contract per
			/// action.
			/// </summary>
			internal void OnPositionDecrement(object sender, RoutedEventArgs e)
			{
				OnMaxPositionStep(-1);
			}

			internal void OnPositionIncrement(object sender, RoutedEventArgs e)
			{
				OnMaxPositionStep(1);
			}

			internal void OnPositionWheel(object sender, MouseWheelEventArgs e)
			{
				OnMaxPositionStep(e.Delta > 0 ? 1 : -1);
				e.Handled = true;
			}

			/// <summary>
			/// The per-trade loss highlight uses the spread border and the price ladder grid as its
			/// pair.
			/// </summary>
			internal void ApplyTradeLossEnabled(bool enabled)
			{
				Owner.AnimateLockHighlight(Owner.SpreadBorder, Owner.PriceLadderGrid, enabled);
			}

			internal void OnTradeLossEnabledToggled(bool enabled)
			{
				Owner.TradePerLossLimitEnabled = enabled;
				Owner.SaveRiskSettings(Owner.MaxPositionContracts, Owner.TradePerLossLimitEnabled, Owner.TradePerLossLimitUsd);
				Owner.RefreshLockSummary();
				OnTradeLossEnabledChanged(enabled);
			}

			/// <summary>
			/// The limit is clamped to 1..100000. For example, 5 - 10 gives -5, which becomes 1,
			/// and 99995 + 10 gives 100005, which becomes 100000. Only the trade-loss display is
			/// refreshed, not the lock summary.
			/// </summary>
			internal void OnTradeLossStepChanged(int delta)
			{
				Owner.TradePerLossLimitUsd = Math.Max(1, Math.Min(100000, Owner.TradePerLossLimitUsd + delta));
				Owner.SaveRiskSettings(Owner.MaxPositionContracts, Owner.TradePerLossLimitEnabled, Owner.TradePerLossLimitUsd);
				Owner.RefreshTradeLossDisplay();
			}

			/// <summary>
			/// The per-trade loss limit moves in steps of 10 from the buttons and from the wheel
			/// alike.
			/// </summary>
			internal void OnTradeLossDecrement(object sender, RoutedEventArgs e)
			{
				OnTradeLossStep(-10);
			}

			internal void OnTradeLossIncrement(object sender, RoutedEventArgs e)
			{
				OnTradeLossStep(10);
			}

			internal void OnTradeLossWheel(object sender, MouseWheelEventArgs e)
			{
				OnTradeLossStep(e.Delta > 0 ? 10 : -10);
				e.Handled = true;
			}

			/// <summary>
			/// A null span comes from the "no time span" choice. The lock is applied first so both
			/// refreshes reflect the new lock state.
			/// </summary>
			internal void OnTimeSpanChanged(TimeSpan? span)
			{
				Owner.ApplyTradingLock(span);
				Owner.RefreshLockSummary();
				Owner.RefreshTimeSlotHighlight();
			}

			/// <summary>
			/// The four choices map index 0..3 to 15 minutes, 1 hour, 2 hours and none. The index
			/// is assigned before OnTimeChanged, so anything that reads it during the change
			/// already sees the new slot.
			/// </summary>
			internal void OnSelectFifteenMinutes(object sender, RoutedEventArgs e)
			{
				Owner.lockDurationIndex = 0;
				OnTimeChanged(TimeSpan.FromMinutes(15));
			}

			internal void OnSelectOneHour(object sender, RoutedEventArgs e)
			{
				Owner.lockDurationIndex = 1;
				OnTimeChanged(TimeSpan.FromHours(1));
			}

			internal void OnSelectTwoHours(object sender, RoutedEventArgs e)
			{
				Owner.lockDurationIndex = 2;
				OnTimeChanged(TimeSpan.FromHours(2));
			}

			internal void OnSelectNoTimeSpan(object sender, RoutedEventArgs e)
			{
				Owner.lockDurationIndex = 3;
				OnTimeChanged(null);
			}

			internal void ApplyTradingWindowEnabled(bool enabled)
			{
				Owner.AnimateLockHighlight(Owner.PanelBorderB, Owner.PanelGridB, enabled);
			}

			/// <summary>
			/// Unlike the other toggles, this one also updates window visibility between saving and
			/// refreshing the summary. The save carries the current from and to minutes unchanged.
			/// </summary>
			internal void OnTradingWindowEnabledToggled(bool enabled)
			{
				Owner.TradingWindowEnabled = enabled;
				Owner.SaveTradingWindow(Owner.TradingWindowEnabled, Owner.WindowFromMin, Owner.WindowToMin);
				Owner.UpdateWindowVisibility();
				Owner.RefreshLockSummary();
				OnTradingWindowEnabledChanged(enabled);
			}

			/// <summary>
			/// Minutes wrap within a 1440-minute day. The double modulo is needed because C#'s %
			/// keeps the sign of the dividend. For example, 0 - 15 gives -15 % 1440 = -15, then
			/// +1440 = 1425, which is 23:45. Going the other way, 1425 + 15 = 1440 wraps to 0.
			/// </summary>
			internal void OnWindowFromChanged(int delta)
			{
				int minutes = ((Owner.WindowFromMin + delta) % 1440 + 1440) % 1440;
				Owner.WindowFromMin = minutes;
				Owner.SectionTextA.Text = FormatMinutes(minutes);
				Owner.SaveTradingWindow(Owner.TradingWindowEnabled, Owner.WindowFromMin, Owner.WindowToMin);
				Owner.RefreshWindowLabel();
			}

			internal void OnWindowFromBack15(object sender, RoutedEventArgs e)
			{
				OnWindowFromStep(-15);
			}

			internal void OnWindowFromForward15(object sender, RoutedEventArgs e)
			{
				OnWindowFromStep(15);
			}

			/// <summary>
			/// The step only happens while the "from" section is enabled. The event is marked
			/// handled in either case, so a disabled row still swallows the wheel.
			/// </summary>
			internal void OnWindowFromWheel(object sender, MouseWheelEventArgs e)
			{
				if (Owner.SectionBorderA.IsEnabled)
					OnWindowFromStep(e.Delta > 0 ? 15 : -15);
				e.Handled = true;
			}

			/// <summary>
			/// The "to" bound wraps the same way as the "from" bound. No ordering between the two
			/// bounds is enforced here, so "to" may fall before "from".
			/// </summary>
			internal void OnWindowToChanged(int delta)
			{
				int minutes = ((Owner.WindowToMin + delta) % 1440 + 1440) % 1440;
				Owner.WindowToMin = minutes;
				Owner.SectionTextB.Text = FormatMinutes(minutes);
				Owner.SaveTradingWindow(Owner.TradingWindowEnabled, Owner.WindowFromMin, Owner.WindowToMin);
				Owner.RefreshWindowLabel();
			}

			internal void OnWindowToBack15(object sender, RoutedEventArgs e)
			{
				OnWindowToStep(-15);
			}

			internal void OnWindowToForward15(object sender, RoutedEventArgs e)
			{
				OnWindowToStep(15);
			}

			internal void OnWindowToWheel(object sender, MouseWheelEventArgs e)
			{
				if (Owner.SectionBorderB.IsEnabled)
					OnWindowToStep(e.Delta > 0 ? 15 : -15);
				e.Handled = true;
			}

			/// <summary>
			/// The US-open lock highlight animates the toolbar border and grid pair.
			/// </summary>
			internal void ApplyUsOpenLockEnabled(bool enabled)
			{
				Owner.AnimateLockHighlight(Owner.ToolbarBorder, Owner.ToolbarGrid, enabled);
			}

			/// <summary>
			/// The duration is clamped to 0..120 minutes. For example, 120 + 1 stays 120 and 0 - 1
			/// stays 0. The lock is logged again only while it is enabled, so changing the duration
			/// of a disabled lock is silent.
			/// </summary>
			internal void OnUsOpenLockDurationChanged(int delta)
			{
				int minutes = Math.Max(0, Math.Min(120, Owner.UsOpenLockDurationMin + delta));
				Owner.UsOpenLockDurationMin = minutes;
				Owner.SummaryText.Text = minutes.ToString();
				Owner.SaveUsOpenLock(Owner.UsOpenLockEnabled, Owner.UsOpenLockDurationMin);
				if (Owner.UsOpenLockEnabled)
					Owner.LogUsOpenLock();
			}

			internal void OnUsOpenLockDecrement(object sender, RoutedEventArgs e)
			{
				OnUsOpenLockStep(-1);
			}

			internal void OnUsOpenLockIncrement(object sender, RoutedEventArgs e)
			{
				OnUsOpenLockStep(1);
			}

			/// <summary>
			/// The same disabled-section guard is used here: no step while SummaryBorder is
			/// disabled, but the wheel is still consumed.
			/// </summary>
			internal void OnUsOpenLockWheel(object sender, MouseWheelEventArgs e)
			{
				if (Owner.SummaryBorder.IsEnabled)
					OnUsOpenLockStep(e.Delta > 0 ? 1 : -1);
				e.Handled = true;
			}

			/// <summary>
			/// Logging comes after the state is stored, saved and notified, and it happens only
			/// when switching on.
			/// </summary>
			internal void OnUsOpenLockToggled(bool enabled)
			{
				Owner.UsOpenLockEnabled = enabled;
				Owner.SaveUsOpenLock(Owner.UsOpenLockEnabled, Owner.UsOpenLockDurationMin);
				Owner.RefreshLockSummary();
				OnUsOpenLockEnabledChanged(enabled);
				if (enabled)
					Owner.LogUsOpenLock();
			}

			internal void ApplyNewsLockEnabled(bool enabled)
			{
				Owner.AnimateLockHighlight(Owner.ToolbarRightBorder, Owner.BodyGrid, enabled);
			}

			/// <summary>
			/// The news lock window is clamped to 1..60 minutes, so 1 - 1 stays 1. Unlike the
			/// US-open duration, this change neither logs nor refreshes the lock summary.
			/// </summary>
			internal void OnNewsLockWindowChanged(int delta)
			{
				int minutes = Math.Max(1, Math.Min(60, Owner.NewsAlertLockWindowMinutes + delta));
				Owner.NewsAlertLockWindowMinutes = minutes;
				Owner.HintText.Text = minutes.ToString();
				Owner.SaveNewsLock(Owner.NewsAlertLockEnabled, Owner.NewsAlertLockWindowMinutes);
			}

			internal void OnNewsLockDecrement(object sender, RoutedEventArgs e)
			{
				OnNewsLockStep(-1);
			}

			internal void OnNewsLockIncrement(object sender, RoutedEventArgs e)
			{
				OnNewsLockStep(1);
			}

			internal void OnNewsLockWheel(object sender, MouseWheelEventArgs e)
			{
				if (Owner.BodyRightBorder.IsEnabled)
					OnNewsLockStep(e.Delta > 0 ? 1 : -1);
				e.Handled = true;
			}

			/// <summary>
			/// UpdateNewsState runs only when the lock is switched on, before the summary refresh,
			/// so the summary can reflect the current news state. Switching off skips it.
			/// </summary>
			internal void OnNewsLockEnabledToggled(bool enabled)
			{
				Owner.NewsAlertLockEnabled = enabled;
				Owner.SaveNewsLock(Owner.NewsAlertLockEnabled, Owner.NewsAlertLockWindowMinutes);
				if (enabled)
					Owner.UpdateNewsState();
				Owner.RefreshLockSummary();
				OnNewsLockEnabledChanged(enabled);
			}

			/// <summary>
			/// Chooses the wine brush when active and Transparent otherwise. On the strip's own
			/// dispatcher thread the brush is applied immediately. From any other thread,
			/// Dispatcher.Invoke runs it on the UI thread and blocks the caller until it finishes.
			/// </summary>
			internal void ApplyLockAccent(bool active)
			{
				BackgroundApplier applier = new BackgroundApplier { Context = this };
				applier.TargetBrush = active ? wineBrush : Brushes.Transparent;
				Action apply = applier.ApplyBackground;
				if (LockAccentStrip.Dispatcher.CheckAccess())
				{
					apply();
					return;
				}
				LockAccentStrip.Dispatcher.Invoke(apply);
			}

			/// <summary>
			/// The new collapsed state is stored before the visuals change. The arrow turns -90
			/// degrees when collapsed. The listener receives the expanded state, which is the
			/// inverse of collapsed.
			/// </summary>
			internal void OnLockHeaderClicked(object sender, MouseButtonEventArgs e)
			{
				bool collapsed = !Owner.LockCollapsed;
				Owner.LockCollapsed = collapsed;
				CollapseArrow.RenderTransform = new RotateTransform(collapsed ? -90 : 0);
				CollapsibleBody.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
				OnLockExpandedChanged(!collapsed);
				e.Handled = true;
			}

			/// <summary>
			/// suppressSync blocks re-entry. It is set for the duration of the sync and cleared on
			/// both the normal and the exception path, and any call arriving while it is set
			/// returns immediately.
			/// </summary>
			internal void OnAccountSelectionChanged(object sender, SelectionChangedEventArgs e)
			{
				if (Owner.suppressSync)
					return;
				try
				{
					AccountNameMatcher matcher = new AccountNameMatcher();
					Owner.suppressSync = true;
					// The selected item's text becomes the name to match. A null selection falls
					// back to a fixed UiStrings value.
					matcher.AccountName = Owner.QuantityCombo.SelectedItem?.ToString() ?? Localization.UiStrings.C();
					Window window = Window.GetWindow(Owner.ChartControl.Parent);
					// If there is no window, nothing is found, or the element found is not an
					// AccountSelector, the chart's account selection is left as it is.
					DependencyObject found = window == null ? null : window.FindFirst(Localization.UiStrings.nN());
					AccountSelector selector = found as AccountSelector;
					if (selector != null)
					{
						Account account = null;
						// Account.All is enumerated while holding a lock on the collection itself.
						// The selector is assigned only after the lock is released.
						lock (Account.All)
						{
							account = Account.All.FirstOrDefault(matcher.MatchesAccount);
						}
						if (account != null)
							selector.SelectedAccount = account;
					}
					Owner.suppressSync = false;
				}
				catch
				{
					Owner.suppressSync = false;
				}
			}

			internal void OnMinusOneClicked(object sender, RoutedEventArgs e)
			{
				try
				{
					// The quantity never goes below 1: "3" becomes 2 and "1" stays 1. Non-numeric
					// text throws inside the try, and the box is left unchanged.
					int quantity = Math.Max(1, int.Parse(Owner.quantityBox.Text) - 1);
					Owner.quantityBox.Text = quantity.ToString();
				}
				catch
				{
				}
			}

			internal void OnPlusOneClicked(object sender, RoutedEventArgs e)
			{
				try
				{
					// The increment has no upper bound. Unparsable text leaves the box unchanged,
					// as it does for the decrement.
					int quantity = int.Parse(Owner.quantityBox.Text) + 1;
					Owner.quantityBox.Text = quantity.ToString();
				}
				catch
				{
				}
			}

			/// <summary>
			/// This runs on every text change, including typing and the +1/-1 buttons, since both
			/// set Text. The quantity is pushed to the chart before the risk panel is recalculated.
			/// </summary>
			internal void OnQuantityTextChanged(object sender, TextChangedEventArgs e)
			{
				Owner.ApplyQuantityToChart();
				Owner.RefreshRiskPanel();
			}

			internal void OnEditPresetsClicked(object sender, RoutedEventArgs e)
			{
				Owner.OpenBracketPresetEditor();
			}

			internal void ApplySizingArrowRotation()
			{
				SizingArrow.RenderTransform = new RotateTransform(!Owner.PositionSizingCollapsed ? 0 : -90);
			}

			internal void OnSizingHeaderClicked(object sender, MouseButtonEventArgs e)
			{
				// Only the collapsed flag is flipped here. The arrow and body follow through
				// OnSizingCollapsedChanged, then the header state is updated.
				Owner.PositionSizingCollapsed = !Owner.PositionSizingCollapsed;
				OnSizingCollapsedChanged();
				Owner.UpdateHeaderState();
				e.Handled = true;
			}

			/// <summary>
			/// Enabling sizing forces the section open. Disabling leaves the collapsed state as it
			/// was. The visibility and apply steps then run in a fixed order, with the header
			/// updated last.
			/// </summary>
			internal void OnPositionSizingToggled(bool enabled)
			{
				Owner.PositionSizingEnabled = enabled;
				if (enabled && Owner.PositionSizingCollapsed)
					Owner.PositionSizingCollapsed = false;
				OnSizingCollapsedChanged();
				Owner.SetSizingButtonsState();
				Owner.UpdatePositionSizingVisibility();
				Owner.UpdatePositionGridVisibility();
				Owner.ApplyPositionSizing();
				Owner.UpdateHeaderState();
			}

			/// <summary>
			/// Works like MakeInput but reads the current value through getValue instead of storing
			/// it. It also uses a configurable step, shows prefix + value in format + suffix (for
			/// example "$" and "N0" turn 250 into "$250"), and wraps the stepper in a titled card.
			/// The card is added to ContentGrid at the given column with a 3-pixel left margin,
			/// except in column 0. It comes back already parented.
			/// </summary>
			internal Border BuildSizingCard(string title, Func<double> getValue, Action<double> setValue, double step, double min, double max, string format, string prefix, string suffix, string tooltip, int column)
			{
				FormattedSliderBinding binding = new FormattedSliderBinding();
				binding.Context = this;
				binding.MinValue = min;
				binding.MaxValue = max;
				binding.ValueGetter = getValue;
				binding.OnValueChanged = setValue;
				binding.LabelPrefix = prefix;
				binding.ValueFormat = format;
				binding.LabelSuffix = suffix;
				binding.StepSize = step;

				TextBlock titleText = new TextBlock {
					Text = title,
					FontFamily = LabelFont,
					FontSize = 10,
					Foreground = LabelBrush,
					HorizontalAlignment = HorizontalAlignment.Center,
					Margin = new Thickness(0, 0, 0, 4)
				};
				// The getter is called once here to seed the label. Later label updates are
				// handled by the binding object.
				binding.ValueLabel = new TextBlock {
					Text = binding.LabelPrefix + binding.ValueGetter().ToString(binding.ValueFormat) + binding.LabelSuffix,
					FontFamily = LabelFont,
					FontSize = 12,
					FontWeight = FontWeights.SemiBold,
					Foreground = Brushes.White,
					TextAlignment = TextAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				};
				binding.OnStep = binding.ApplyDelta;

				Button bMinus = new Button {
					Content = "−",
					Style = SmallButtonStyle,
					Background = ActiveBrush,
					Foreground = InactiveBrush,
					BorderThickness = new Thickness(0),
					Margin = new Thickness(0)
				};
				Button bPlus = new Button {
					Content = "+",
					Style = SmallButtonStyle,
					Background = ActiveBrush,
					Foreground = InactiveBrush,
					BorderThickness = new Thickness(0),
					Margin = new Thickness(0)
				};
				bMinus.Click += binding.StepDown;
				bPlus.Click += binding.StepUp;

				Grid inputWrap = new Grid();
				inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
				inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });

				Grid.SetColumn(bMinus, 0);
				inputWrap.Children.Add(bMinus);
				Grid.SetColumn(binding.ValueLabel, 1);
				inputWrap.Children.Add(binding.ValueLabel);
				Grid.SetColumn(bPlus, 2);
				inputWrap.Children.Add(bPlus);

				Border input = new Border {
					Background = new SolidColorBrush(Color.FromArgb(220, 18, 20, 32)),
					CornerRadius = new CornerRadius(4),
					Height = 28,
					Child = inputWrap
				};
				// As in MakeInput, the wheel handler sits on the input Border, so scrolling over
				// the buttons also steps the value.
				input.MouseWheel += binding.StepOnWheel;

				StackPanel stack = new StackPanel();
				stack.Children.Add(titleText);
				stack.Children.Add(input);

				Border card = new Border {
					Child = stack,
					CornerRadius = new CornerRadius(6),
					Background = new SolidColorBrush(Color.FromArgb(14, 255, 255, 255)),
					BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
					BorderThickness = new Thickness(1),
					Padding = new Thickness(8, 8, 8, 8),
					Margin = new Thickness(column == 0 ? 0 : 3, 0, 0, 0),
					ToolTip = tooltip
				};
				Grid.SetColumn(card, column);
				ContentGrid.Children.Add(card);
				return card;
			}

			/// <summary>
			/// These getter and setter pairs are the delegates handed to BuildSizingCard for the
			/// risk and max-contract cards.
			/// </summary>
			internal double GetRiskUsd()
			{
				return Owner.RiskUsd;
			}

			internal void SetRiskUsd(double value)
			{
				Owner.RiskUsd = value;
			}

			internal double GetMaxContracts()
			{
				return Owner.MaxContracts;
			}

			internal void SetMaxContracts(double value)
			{
				// The cast truncates toward zero, so 2.9 becomes 2.
				Owner.MaxContracts = (int)value;
			}

			internal void OnLockStatusClicked(object sender, RoutedEventArgs e)
			{
				Owner.ToggleLock();
			}

			internal void OnBuyMarketClicked(object sender, RoutedEventArgs e)
			{
				// When IsActionBlocked returns true, the click ends here and no order is sent. The
				// same rule applies to the other order buttons.
				if (Owner.IsActionBlocked(Localization.UiStrings.nn()))
					return;
				// Without an account, a message is printed and no order is built.
				Account account = Owner.FindAccount();
				if (account == null)
				{
					Owner.Print(Localization.UiStrings.Qu());
					return;
				}
				int quantity;
				TimeInForce timeInForce;
				Owner.ReadOrderParameters(out quantity, out timeInForce);
				// A market buy is priced at the ask when the ask is positive, and otherwise falls
				// back to the last traded price. The price is passed even though the order type is
				// Market.
				double price = Owner.GetAskPrice() > 0 ? Owner.GetAskPrice() : Owner.lastPrice;
				Owner.SubmitOrder(account, OrderAction.Buy, OrderType.Market, price, quantity, timeInForce, Localization.UiStrings.C(), Localization.UiStrings.vN());
			}

			internal void OnSellMarketClicked(object sender, RoutedEventArgs e)
			{
				if (Owner.IsActionBlocked(Localization.UiStrings.uq()))
					return;
				Account account = Owner.FindAccount();
				if (account == null)
				{
					Owner.Print(Localization.UiStrings.Qu());
					return;
				}
				int quantity;
				TimeInForce timeInForce;
				Owner.ReadOrderParameters(out quantity, out timeInForce);
				// A market sell mirrors the buy: bid when positive, otherwise the last price.
				double price = Owner.GetBidPrice() > 0 ? Owner.GetBidPrice() : Owner.lastPrice;
				Owner.SubmitOrder(account, OrderAction.Sell, OrderType.Market, price, quantity, timeInForce, Localization.UiStrings.C(), Localization.UiStrings.vN());
			}

			internal void OnBuyLimitClicked(object sender, RoutedEventArgs e)
			{
				if (Owner.IsActionBlocked(Localization.UiStrings.uS()))
					return;
				Account account = Owner.FindAccount();
				if (account == null)
				{
					Owner.Print(Localization.UiStrings.Qu());
					return;
				}
				int quantity;
				TimeInForce timeInForce;
				Owner.ReadOrderParameters(out quantity, out timeInForce);
				// A buy limit is placed at the current bid with no last-price fallback. A bid that
				// is zero or negative prints a message and sends nothing.
				double price = Owner.GetBidPrice();
				if (price <= 0)
				{
					Owner.Print(Localization.UiStrings.vn());
					return;
				}
				Owner.SubmitOrder(account, OrderAction.Buy, OrderType.Limit, price, quantity, timeInForce, Localization.UiStrings.C(), Localization.UiStrings.vN());
			}

			internal void OnSellLimitClicked(object sender, RoutedEventArgs e)
			{
				if (Owner.IsActionBlocked(Localization.UiStrings.ur()))
					return;
				Account account = Owner.FindAccount();
				if (account == null)
				{
					Owner.Print(Localization.UiStrings.Qu());
					return;
				}
				int quantity;
				TimeInForce timeInForce;
				Owner.ReadOrderParameters(out quantity, out timeInForce);
				// A sell limit is placed at the current ask, with the same rule for a non-positive
				// price.
				double price = Owner.GetAskPrice();
				if (price <= 0)
				{
					Owner.Print(Localization.UiStrings.vO());
					return;
				}
				Owner.SubmitOrder(account, OrderAction.Sell, OrderType.Limit, price, quantity, timeInForce, Localization.UiStrings.C(), Localization.UiStrings.vN());
			}

			/// <summary>
			/// Click mode starts only when not blocked. The argument is true for buy and false for
			/// sell.
			/// </summary>
			internal void OnBuyClickModeClicked(object sender, RoutedEventArgs e)
			{
				if (!Owner.IsActionBlocked(Localization.UiStrings.vo()))
					Owner.BeginClickMode(true);
			}

			internal void OnSellClickModeClicked(object sender, RoutedEventArgs e)
			{
				if (!Owner.IsActionBlocked(Localization.UiStrings.vP()))
					Owner.BeginClickMode(false);
			}

			/// <summary>
			/// The same flag drives both the attachment setting and the visibility of ChartBorderB.
			/// </summary>
			internal void ApplyOcoEnabled(bool enabled)
			{
				Owner.IsChartAttached = enabled;
				Owner.ChartBorderB.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
			}

			/// <summary>
			/// The close time is stored in lastNewsFetch. The badge click handler compares against
			/// it.
			/// </summary>
			internal void OnNewsPopupClosed(object sender, EventArgs e)
			{
				Owner.lastNewsFetch = DateTime.Now;
			}

			internal void OnNewsBadgeClicked(object sender, MouseButtonEventArgs e)
			{
				// Clicks that arrive within 250 ms of the last stamp from OnNewsPopupClosed are
				// ignored. For example, a stamp at t followed by a click at t+200 ms does nothing,
				// while a click at t+300 ms toggles the popup.
				if ((DateTime.Now - Owner.lastNewsFetch).TotalMilliseconds < 250)
					return;
				if (Owner.NewsListPopup.IsOpen)
				{
					Owner.NewsListPopup.IsOpen = false;
					return;
				}
				// The popup width follows the content grid minus 6, with a floor of 240. For
				// example, ActualWidth 200 gives 240 and 300 gives 294.
				Owner.NewsListBorder.Width = Math.Max(240, Owner.ContentGrid.ActualWidth - 6);
				Owner.NewsListPopup.IsOpen = true;
			}

			internal bool GetStopMgmtCollapsed()
			{
				return Owner.StopMgmtCollapsed;
			}

			/// <summary>
			/// The collapsed flag is stored before the rows are toggled. The break-even panel is
			/// updated afterwards.
			/// </summary>
			internal void OnStopMgmtToggled(bool collapsed)
			{
				Owner.StopMgmtCollapsed = collapsed;
				OnRowsToggled(collapsed, StopMgmtRows);
				Owner.UpdateBreakEvenPanel();
			}

			/// <summary>
			/// Each stop-management button forwards one Owner value or action. The three break-even
			/// buttons differ only in the offset passed, and the two tick-trail buttons only in the
			/// target passed.
			/// </summary>
			internal void OnBreakEvenOneClicked()
			{
				Owner.MoveStopToBreakEven(Owner.BE1);
			}

			internal void OnBreakEvenTwoClicked()
			{
				Owner.MoveStopToBreakEven(Owner.BE2);
			}

			internal void OnBreakEvenThreeClicked()
			{
				Owner.MoveStopToBreakEven(Owner.BE3);
			}

			internal void OnMaxLossClicked()
			{
				Owner.SetMaxLossStop();
			}

			internal void OnTrailingOneClicked()
			{
				Owner.SelectTickTrail(Owner.Target1);
			}

			internal void OnTrailingTwoClicked()
			{
				Owner.SelectTickTrail(Owner.Target2);
			}

			internal void OnLookbackTrailClicked()
			{
				Owner.ArmBarTrail();
			}

			internal void OnTrailingOffClicked()
			{
				Owner.ClearSelection();
			}

			internal void OnAutoBETriggerBackClicked(object sender, RoutedEventArgs e)
			{
				Owner.AdjustBreakEvenTicks(-1);
			}

			internal void OnAutoBETriggerForwardClicked(object sender, RoutedEventArgs e)
			{
				Owner.AdjustBreakEvenTicks(1);
			}

			internal void OnAutoBEOffsetBackClicked(object sender, RoutedEventArgs e)
			{
				Owner.AdjustBreakEvenOffset(-1);
			}

			internal void OnAutoBEOffsetForwardClicked(object sender, RoutedEventArgs e)
			{
				Owner.AdjustBreakEvenOffset(1);
			}

			internal void OnAutoBreakEvenToggled(bool value)
			{
				// The passed value is ignored. ToggleStopManagement decides the new state on its
				// own.
				Owner.ToggleStopManagement();
			}

			internal void OnQuickHalfClicked(object sender, RoutedEventArgs e)
			{
				Owner.ClosePartialPosition(50);
			}

			/// <summary>
			/// Working account orders are cancelled before the whole position is closed. The
			/// half-close button does not cancel anything.
			/// </summary>
			internal void OnQuickHundredClicked(object sender, RoutedEventArgs e)
			{
				Owner.CancelAccountOrders();
				Owner.ClosePartialPosition(100);
			}

			internal void OnAddQuantityDecrement(object sender, RoutedEventArgs e)
			{
				Owner.AdjustOrderQuantity(-1);
			}

			internal void OnAddQuantityIncrement(object sender, RoutedEventArgs e)
			{
				Owner.AdjustOrderQuantity(1);
			}

			internal void OnBuyAddClicked(object sender, RoutedEventArgs e)
			{
				Owner.SubmitPositionOrder(true);
			}

			internal void OnSellAddClicked(object sender, RoutedEventArgs e)
			{
				Owner.SubmitPositionOrder(false);
			}

			internal void OnCancelPendingClicked(object sender, RoutedEventArgs e)
			{
				Owner.CancelAccountOrders();
			}

			/// <summary>
			/// This follows the same collapse pattern as the lock header, except the rows are
			/// hidden through OnRowsToggled instead of a single body element.
			/// </summary>
			internal void OnCounterHeaderClicked(object sender, MouseButtonEventArgs e)
			{
				bool collapsed = !Owner.BarCounterCollapsed;
				Owner.BarCounterCollapsed = collapsed;
				CounterArrow.RenderTransform = new RotateTransform(collapsed ? -90 : 0);
				OnRowsToggled(collapsed, CounterRows);
				e.Handled = true;
			}

			/// <summary>
			/// The fill width is the track width times CounterFill. For example, a 200-pixel track
			/// at 0.35 gives 70. Zero-width sizes are skipped, and Math.Max keeps a negative fill
			/// from producing a negative Width, which WPF rejects.
			/// </summary>
			internal void OnCounterTrackSizeChanged(object sender, SizeChangedEventArgs e)
			{
				if (Owner.CounterFillBar != null && e.NewSize.Width > 0)
					Owner.CounterFillBar.Width = Math.Max(0, e.NewSize.Width * Owner.CounterFill);
			}

			internal void OnPriceLabelsToggled(bool enabled)
			{
				Owner.showPriceLabels = enabled;
				if (enabled)
					Owner.priceLabelsKey = Localization.UiStrings.C();
				// The delegate is created once and cached in OnPriceLabelsRefresh, so repeated toggles
				// reuse the same instance. InvokeAsync only queues the refresh and returns without
				// waiting for it.
				Owner.ChartControl.Dispatcher.InvokeAsync(OnPriceLabelsRefresh ?? (OnPriceLabelsRefresh = RefreshPriceLabelsOnChart));
			}

			/// <summary>
			/// When labels are off, the list is replaced with an empty one. When on, the labels are
			/// rebuilt. Both paths end with InvalidateVisual, so the chart redraws either way.
			/// </summary>
			internal void RefreshPriceLabelsOnChart()
			{
				if (!Owner.showPriceLabels)
				{
					Owner.labelItems = new List<ColorLabel>();
				}
				else
				{
					try
					{
						Owner.RefreshPriceLabels();
					}
					catch (Exception ex)
					{
						// IsRefreshErrorPrinted serves here as a print-once flag. Only the first refresh
						// failure is printed, and later failures are swallowed silently until the
						// flag is reset elsewhere.
						if (!Owner.IsRefreshErrorPrinted)
						{
							Owner.IsRefreshErrorPrinted = true;
							try
							{
								// Printing has its own try, so a failure while reporting the error
								// cannot escape this handler.
								Owner.Print(Localization.UiStrings.vp() + ex);
							}
							catch
							{
							}
						}
					}
				}
				Owner.ChartControl.InvalidateVisual();
			}

			/// <summary>
			/// The flag is set first. The build and the redraw each sit in their own try, so a
			/// failed watermark build still lets the chart invalidate.
			/// </summary>
			internal void OnWmEnabledToggled(bool enabled)
			{
				Owner.WmEnabled = enabled;
				try
				{
					Owner.BuildWatermark();
				}
				catch
				{
				}
				try
				{
					Owner.ChartControl?.InvalidateVisual();
				}
				catch
				{
				}
			}

			/// <summary>
			/// The flag stays set even if refreshing the market bars throws, because the exception
			/// is swallowed.
			/// </summary>
			internal void OnMarketBarToggled(bool enabled)
			{
				Owner.MarketBarBySize = enabled;
				try
				{
					Owner.RefreshMarketBars();
				}
				catch
				{
				}
			}

			/// <summary>
			/// The three buttons act as a radio group. For every combination of the two flags
			/// exactly one is highlighted: None when disabled, On when enabled without full
			/// extension, Full when enabled with it.
			/// </summary>
			internal void ApplyPriceLineButtons()
			{
				PriceLineNoneButton.Background = !Owner.PriceLineEnabled ? PriceLineActiveBrush : PriceLineInactiveBrush;
				PriceLineOnButton.Background = Owner.PriceLineEnabled && !Owner.PriceLineExtendFull ? PriceLineActiveBrush : PriceLineInactiveBrush;
				PriceLineFullButton.Background = Owner.PriceLineEnabled && Owner.PriceLineExtendFull ? PriceLineActiveBrush : PriceLineInactiveBrush;
			}

			/// <summary>
			/// None clears only the enabled flag and leaves PriceLineExtendFull as it was. On and
			/// Full set both flags explicitly, so the leftover value never shows.
			/// </summary>
			internal void OnPriceLineNoneClicked(object sender, RoutedEventArgs e)
			{
				Owner.PriceLineEnabled = false;
				OnPriceLineChanged();
				try
				{
					Owner.ChartControl?.InvalidateVisual();
				}
				catch
				{
				}
			}

			internal void OnPriceLineOnClicked(object sender, RoutedEventArgs e)
			{
				Owner.PriceLineEnabled = true;
				Owner.PriceLineExtendFull = false;
				OnPriceLineChanged();
				try
				{
					Owner.ChartControl?.InvalidateVisual();
				}
				catch
				{
				}
			}

			internal void OnPriceLineFullClicked(object sender, RoutedEventArgs e)
			{
				Owner.PriceLineEnabled = true;
				Owner.PriceLineExtendFull = true;
				OnPriceLineChanged();
				try
				{
					Owner.ChartControl?.InvalidateVisual();
				}
				catch
				{
				}
			}
		}
	}
}
