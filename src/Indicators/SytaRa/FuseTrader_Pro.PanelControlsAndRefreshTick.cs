/*
 * Builds the controls of an overlay panel on the chart trader and runs the timer handler that
 * keeps the panel current. The range builders take row indexes in ascending order, split them into
 * runs of consecutive rows and pass each run to a divider, accent-strip or band creator. Toggle
 * switches and collapsible headers keep their state in small holder objects wired to mouse-up
 * handlers. OnRefreshTick stops early when the chart, chart trader or overlay grid is missing or a
 * trial is active. Otherwise it refreshes the account, finds and hides the order-type combo once,
 * applies settings, updates the displays, checks loss limits and rebuilds the panel when it is not
 * running. The button styles share one template: a rounded border that shows the button's
 * Background, with centred content and opacity triggers for hover and press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.FuseShared;
using Brush    = System.Windows.Media.Brush;
using Brushes  = System.Windows.Media.Brushes;
using Button   = System.Windows.Controls.Button;
using Color    = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid     = System.Windows.Controls.Grid;
using Point    = System.Windows.Point;
using TextBox  = System.Windows.Controls.TextBox;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator {

		/// <summary>
		/// A frozen brush cannot be changed afterwards and can be used from threads other than the
		/// one that created it.
		/// </summary>
		static SolidColorBrush CreateFrozenBrush(Color c)
		{
			SolidColorBrush b = new SolidColorBrush(c);
			b.Freeze();
			return b;
		}

		/// <summary>
		/// Splits the row indexes into runs of consecutive values and calls AddDividerRows once per
		/// run. For example, {3,4,5,9,10} gives (3,5) and (9,10). The input must be in ascending
		/// order. A repeated value breaks the run, so {3,3} calls AddDividerRows(3,3) twice.
		/// </summary>
		void AddDividerRowRuns(int[] v)
		{
			if (overlayGrid == null || v == null || v.Length == 0) return;

			int start = v[0], prev = v[0];
			Action<int, int> close = AddDividerRows;
			for (int i = 1; i < v.Length; i++)
			{
				if (v[i] != prev + 1) { close(start, prev); start = v[i]; }
				prev = v[i];
			}
			// The loop closes a run only when the run breaks, so the last run is closed here.
			close(start, prev);
		}

		/// <summary>
		/// Groups rows like AddDividerRowRuns, but a run also breaks where the auto-row status
		/// changes. For example, {2,3,4} with only row 4 an auto row gives strips (2,3) and (4,4).
		/// With no grid or no rows it returns an empty list, never null.
		/// </summary>
		List<Border> BuildAccentStrips(int[] v)
		{
			RangeBorderContext context = new RangeBorderContext();
			context.Owner = this;
			context.AccentStrips = new List<Border>();
			if (overlayGrid == null || v == null || v.Length == 0) return context.AccentStrips;

			// IsAutoRow is checked on both neighbours, so a run never mixes auto rows and other
			// rows.
			Func<int, bool> isAutoRow = context.IsAutoRow;
			Action<int, int> addAccentStrip = context.AddAccentStrip;

			int start = v[0], end = v[0];
			for (int i = 1; i < v.Length; i++)
			{
				bool sameBlock = v[i] == end + 1 && isAutoRow(v[i]) == isAutoRow(end);
				if (!sameBlock) { addAccentStrip(start, end); start = v[i]; }
				end = v[i];
			}
			addAccentStrip(start, end);
			return context.AccentStrips;
		}

		/// <summary>
		/// Uses the same grouping rule as BuildAccentStrips, but sends each run to AddBand on a
		/// RangeBorderSetContext and returns the bands it collects.
		/// </summary>
		List<Border> BuildDividerBands(int[] v)
		{
			RangeBorderSetContext context = new RangeBorderSetContext();
			context.Owner = this;
			context.Bands = new List<Border>();
			if (overlayGrid == null || v == null || v.Length == 0) return context.Bands;

			Func<int, bool> isAutoRow = context.IsAutoRow;
			Action<int, int> addBand = context.AddBand;

			int start = v[0], end = v[0];
			for (int i = 1; i < v.Length; i++)
			{
				bool sameBlock = v[i] == end + 1 && isAutoRow(v[i]) == isAutoRow(end);
				if (!sameBlock) { addBand(start, end); start = v[i]; }
				end = v[i];
			}
			addBand(start, end);
			return context.Bands;
		}

		/// <summary>
		/// The knob sits on the right and the track uses onBrush when the switch starts on.
		/// Otherwise the knob sits on the left and the track uses offBrush.
		/// </summary>
		Border CreateToggleSwitch(bool on, Action<bool> toggled)
		{
			Border knob = new Border
			{
				Width = 14,
				Height = 14,
				CornerRadius = new CornerRadius(7),
				Background = Brushes.White,
				Margin = new Thickness(2, 0, 2, 0),
				HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
			};
			Border track = new Border
			{
				Width = 34,
				Height = 18,
				CornerRadius = new CornerRadius(9),
				Background = on ? onBrush : offBrush,
				VerticalAlignment = VerticalAlignment.Center,
				Cursor = System.Windows.Input.Cursors.Hand,
				Child = knob,
			};
			// The caller gets back only the track. The current value, the knob and the callback
			// live in this holder, which the track reaches through its MouseLeftButtonUp
			// subscription.
			ToggleSwitchState toggle = new ToggleSwitchState();
			toggle.OnToggled = toggled;
			toggle.Knob = knob;
			toggle.Track = track;
			toggle.IsToggled = on;
			track.MouseLeftButtonUp += toggle.ToggleOnClick;
			return track;
		}

		/// <summary>
		/// Lays out a two-column card: the label fills the star column and the switch sits in the
		/// auto-width column on the right.
		/// </summary>
		FrameworkElement CreateToggleRow(string label, FontFamily ff, bool on, Action<bool> toggled, string description = null)
		{
			Grid row = new Grid { Margin = new Thickness(10, 0, 10, 0) };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			// Without a description the row is a single label. With one, a smaller, dimmer,
			// wrapping line is stacked under the label.
			if (string.IsNullOrEmpty(description))
			{
				TextBlock t = new TextBlock
				{
					Text = label,
					Foreground = new SolidColorBrush(Color.FromArgb(210, 195, 198, 215)),
					FontSize = 12,
					FontFamily = ff,
					VerticalAlignment = VerticalAlignment.Center,
				};
				Grid.SetColumn(t, 0);
				row.Children.Add(t);
			}
			else
			{
				StackPanel stack = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
				stack.Children.Add(new TextBlock
				{
					Text = label,
					Foreground = new SolidColorBrush(Color.FromArgb(210, 195, 198, 215)),
					FontSize = 12,
					FontFamily = ff,
				});
				stack.Children.Add(new TextBlock
				{
					Text = description,
					Foreground = new SolidColorBrush(Color.FromArgb(150, 155, 155, 172)),
					FontSize = 10,
					FontFamily = ff,
					Margin = new Thickness(0, 1, 0, 0),
					TextWrapping = TextWrapping.Wrap,
				});
				Grid.SetColumn(stack, 0);
				row.Children.Add(stack);
			}

			Border pill = CreateToggleSwitch(on, toggled);
			Grid.SetColumn(pill, 1);
			row.Children.Add(pill);
			// Vertical padding of 4 is added only when there is a description, so the two-line
			// card gets extra space.
			return new Border
			{
				Child = row,
				Background = cardBrush,
				CornerRadius = new CornerRadius(4),
				Margin = new Thickness(2, 2, 2, 2),
				Padding = string.IsNullOrEmpty(description) ? new Thickness(0, 0, 0, 0) : new Thickness(0, 4, 0, 4),
			};
		}

		/// <summary>
		/// ArrowToggle holds the caller's get and set delegates, so the caller's own flag stays the
		/// source of the expanded state. The host is placed in the given grid row and spans four
		/// columns.
		/// </summary>
		UIElement CreateCollapsibleHeader(string label, int row, Func<bool> expanded, Action<bool> toggled, double left = 0, bool divider = true, double size = 11)
		{
			ArrowToggle arrow = new ArrowToggle();
			arrow.GetState = expanded;
			arrow.SetState = toggled;
			SolidColorBrush dim = new SolidColorBrush(Color.FromRgb(170, 170, 180));
			// The starting rotation is read once from GetState: -90 degrees when expanded, 0 when
			// collapsed.
			TextBlock chevron = new TextBlock
			{
				Text = Localization.UiStrings.Tf(),
				Foreground = dim,
				FontSize = 10,
				FontFamily = new FontFamily(Localization.UiStrings.TG()),
				FontWeight = FontWeights.Normal,
				Margin = divider ? new Thickness(14, 8, 6, 2) : new Thickness(4, 0, 6, 0),
				VerticalAlignment = VerticalAlignment.Center,
				RenderTransformOrigin = new Point(0.5, 0.5),
				RenderTransform = new RotateTransform(arrow.GetState() ? -90 : 0),
			};
			arrow.ArrowIcon = chevron;
			// A size above 11 makes the label SemiBold. With the default of 11 it stays Normal,
			// and 12 turns SemiBold.
			TextBlock label_block = new TextBlock
			{
				Text = label,
				Foreground = dim,
				FontSize = size,
				Margin = divider ? new Thickness(0, 8, 0, 2) : new Thickness(0, 0, 0, 0),
				FontWeight = size > 11 ? FontWeights.SemiBold : FontWeights.Normal,
				FontFamily = GetPanelFontFamily(),
				VerticalAlignment = VerticalAlignment.Center,
			};
			Grid headerGrid = new Grid();
			headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			Grid.SetColumn(chevron, 0);
			headerGrid.Children.Add(chevron);
			Grid.SetColumn(label_block, 1);
			headerGrid.Children.Add(label_block);
			// The Transparent background makes the empty parts of the header respond to clicks, so
			// the whole strip acts as the click target. With divider set, a thin top line
			// separates the header from the content above it.
			Border host = new Border
			{
				Child = headerGrid,
				Background = Brushes.Transparent,
				BorderBrush = divider ? new SolidColorBrush(Color.FromArgb(60, 85, 100, 160)) : null,
				BorderThickness = divider ? new Thickness(0, 1, 0, 0) : new Thickness(0),
				Margin = divider ? new Thickness(left, 4, 0, 0) : new Thickness(left, 8, 0, 0),
				Cursor = System.Windows.Input.Cursors.Hand,
			};
			host.MouseLeftButtonUp += arrow.ToggleOnClick;
			Grid.SetRow(host, row);
			Grid.SetColumnSpan(host, 4);
			return host;
		}

		/// <summary>
		/// Timer handler. The outer catch-all means any exception that is not caught inside ends
		/// this tick silently, and the next tick starts again from the top.
		/// HideOverlayIfChartHidden runs before the null checks.
		/// </summary>
		void OnRefreshTick(object sender, EventArgs e)
		{
			try
			{
				HideOverlayIfChartHidden();
				if (ChartControl == null || chartTrader == null || overlayGrid == null) return;

				try
				{
					// On failure, IsTrialExpired is set and the message is printed only the first
					// time, because later failures find the flag already set.
					CheckTrialState();
				}
				catch (Exception ex)
				{
					if (!IsTrialExpired)
					{
						IsTrialExpired = true;
						Print(Localization.UiStrings.UG() + ex.Message);
					}
				}
				// While a trial is active, nothing after this line runs on this tick.
				if (IsTrialActive) return;

				if (NewsAlertsEnabled || NewsAlertLockEnabled)
				{
					// Monitoring starts only while NewsAlertTimer is null, so later ticks do not start
					// it again.
					if (NewsAlertTimer == null)
						StartNewsMonitoring();
				}

				// Each call is wrapped on its own so that one failure does not skip the others. If
				// FindAccount throws, account keeps its previous value.
				try { account = FindAccount(); } catch { }
				try { RefreshButtonStates(); } catch { }
				try { SubscribeExecutionUpdates(); } catch { }

				// The search runs only while no combo has been found, so once it succeeds later
				// ticks skip it. A combo matches by its name or type name, or by the joined text
				// of up to its first three items. For example, a combo with five items is tested
				// on items 0 to 2. Null items add nothing to the joined text.
				if (OrderTypeCombo == null)
				{
					foreach (ComboBox combo in FindVisualChildren<ComboBox>(chartTrader))
					{
						if (combo.Name == Localization.UiStrings.Ug() || combo.GetType().Name.Contains(Localization.UiStrings.UH()))
						{
							OrderTypeCombo = combo;
							break;
						}
						if (combo.Items.Count > 0)
						{
							string items = Localization.UiStrings.C();
							for (int i = 0; i < Math.Min(3, combo.Items.Count); i++)
							{
								object item = combo.Items[i];
								items += item != null ? item.ToString() : null;
							}
							if (items.Contains(Localization.UiStrings.rQ()) || items.Contains(Localization.UiStrings.Uh()) || items.Contains(Localization.UiStrings.UH()))
							{
								OrderTypeCombo = combo;
								break;
							}
						}
					}
					// The matched combo is collapsed and stops receiving mouse input, so it stays
					// hidden on later ticks without being searched for again.
					if (OrderTypeCombo != null)
					{
						try
						{
							OrderTypeCombo.Visibility = Visibility.Collapsed;
							OrderTypeCombo.IsHitTestVisible = false;
						}
						catch { }
					}
				}

				// The time counter is updated only when CounterMode is 3, but the counter visuals
				// are applied on every tick that gets this far.
				if (CounterMode == 3)
					UpdateTimeCounter();
				ApplyCounterVisuals();

				// A failure here is logged with the full exception, and the rest of the tick still
				// runs.
				try
				{
					ApplySettingChanges();
				}
				catch (Exception ex)
				{
					Print(Localization.UiStrings.UI() + BuildLogPrefix() + Localization.UiStrings.Mo() + ex.ToString());
				}

				// These refresh calls have no guards of their own. If one throws, the outer catch
				// ends the tick and every later step is skipped.
				RefreshState(false);
				UpdateLockControlStates();
				UpdateUsOpenLockControls();
				UpdateNewsLockControls();
				UpdateHardLockBackground();
				RefreshDcaStatus();
				RefreshDailyLossDisplay();
				RefreshDailyTargetDisplay();
				RefreshPositionLimitDisplay();
				RefreshTradeLossDisplay();
				RefreshTimeSlotHighlight();
				RefreshLockSummary();

				// The daily-loss check runs only outside playback, when it is enabled with a
				// positive limit, the account is not halted and no position is open. Equity is
				// compared with the negated limit, and the bound is inclusive: with a limit of
				// 500, equities of -500 and -520 are both reported, while -499 is not.
				if (!IsPlaybackConnected() && MaxDailyLossEnabled && MaxDailyLossUsd > 0 && !IsCurrentAccountHalted() && !HasOpenPositions(account))
				{
					double equity = GetAccountEquity(account);
					if (equity <= -MaxDailyLossUsd)
						ReportDailyLoss(account, equity);
				}
				if (!IsPlaybackConnected())
					EnforceTradeLossLimit(account);

				// HideChartButtons runs once per tick while running, until ChartSlotIndex reaches
				// 8. Starting from 0, that is eight ticks.
				if (IsRunning && ChartSlotIndex < 8)
				{
					HideChartButtons();
					ChartSlotIndex++;
				}
				if (IsRunning && HeaderGrid != null && overlayGrid != null)
					CollapseOtherRows();

				RefreshPositionPanel();
				ApplyPositionSizing();
				UpdatePositionGridVisibility();
				try { ApplyAutoBreakEven(); } catch { }
				RefreshStopPanel();

				// The labels are redrawn through RefreshPriceLabels, which follows priceLabelsKey.
				if (showPriceLabels)
				{
					Account current = account;
					Position position = current == null ? null : current.Positions.FirstOrDefault(IsOpenPositionSafe);
					// With no open position, priceLabelsKey is reset unless it already holds the mP
					// value.
					if (position == null && priceLabelsKey != Localization.UiStrings.mP())
						priceLabelsKey = Localization.UiStrings.C();
					// Keyed by priceLabelsKey, so a tick with nothing changed costs nothing.
					RefreshPriceLabels();
				}

				// If the content scroller is no longer a child of HeaderGrid, the panel is marked
				// as not running. activeContent is cleared under gridLock if it points to this
				// overlay, which lets the block below rebuild the panel.
				if (HeaderGrid != null && overlayGrid != null)
				{
					bool attached = ContentScroller != null && HeaderGrid.Children.Contains(ContentScroller);
					if (IsRunning && !attached)
					{
						IsRunning = false;
						lock (gridLock)
						{
							if (activeContent == overlayGrid)
								activeContent = null;
						}
					}
				}

				// With several chart tabs, the panel is rebuilt only while this chart's tab is
				// selected. With no window found, no tab control or only one tab, it is rebuilt
				// directly.
				if (!IsRunning && overlayGrid != null && HeaderGrid != null)
				{
					Chart chart = Window.GetWindow(ChartControl.Parent) as Chart;
					if (chart == null || chart.MainTabControl == null || chart.MainTabControl.Items.Count <= 1 || IsOwnChartSelected(chart))
						BuildPanel();
				}
			}
			catch { }
		}

		/// <summary>
		/// Queues UpdateTrailButtons on the chart's dispatcher and returns at once. The update runs
		/// later on the chart's UI thread, and errors raised while queuing are ignored.
		/// </summary>
		void QueueUiRefresh()
		{
			if (ChartControl == null) return;
			try
			{
				ChartControl.Dispatcher.InvokeAsync(new Action(UpdateTrailButtons));
			}
			catch { }
		}

		/// <summary>
		/// Replaces the button chrome with a rounded Border whose background is template-bound, so
		/// each button's own Background shows. The font size is BtnFontSize + 1: for example, 11
		/// gives 12. When the mouse is over a pressed button, the later pressed trigger wins and
		/// opacity is 0.58.
		/// </summary>
		Style CreateDefaultButtonStyle()
		{
			ControlTemplate template = new ControlTemplate(typeof(Button));
			System.Windows.FrameworkElementFactory root = new System.Windows.FrameworkElementFactory(typeof(Border));
			root.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
			root.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
			System.Windows.FrameworkElementFactory presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
			presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			root.AppendChild(presenter);
			template.VisualTree = root;

			Style style = new Style(typeof(Button));
			style.Setters.Add(new Setter(Button.TemplateProperty, template));
			style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
			// The font family is read when the style is created, so a later change to the font
			// settings needs a new style.
			style.Setters.Add(new Setter(Control.FontFamilyProperty, GetPanelFontFamily()));
			style.Setters.Add(new Setter(Control.FontSizeProperty, (double)(BtnFontSize + 1)));
			style.Setters.Add(new Setter(Control.FontWeightProperty, BtnBold ? FontWeights.SemiBold : FontWeights.Normal));
			style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
			System.Windows.Trigger hover = new System.Windows.Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
			hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78));
			System.Windows.Trigger pressed = new System.Windows.Trigger { Property = Button.IsPressedProperty, Value = true };
			pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.58));
			style.Triggers.Add(hover);
			style.Triggers.Add(pressed);
			return style;
		}

		/// <summary>
		/// OverlayStyle is built once, based on the application's ToolTip style when one exists,
		/// with the panel font added. It is then stored under the ToolTip type in each root's
		/// resources, so tooltips inside each root pick it up implicitly. Null roots are skipped
		/// and errors are ignored.
		/// </summary>
		void ApplyToolTipStyle(params FrameworkElement[] roots)
		{
			try
			{
				if (OverlayStyle == null)
				{
					Style resource = Application.Current != null
						? Application.Current.TryFindResource(typeof(ToolTip)) as Style
						: null;
					Style style = resource != null ? new Style(typeof(ToolTip), resource) : new Style(typeof(ToolTip));
					style.Setters.Add(new Setter(Control.FontFamilyProperty,
						FuseFonts.GetWpfFontFamily()));
					OverlayStyle = style;
				}
				foreach (FrameworkElement root in roots)
				{
					if (root != null)
						root.Resources[typeof(ToolTip)] = OverlayStyle;
				}
			}
			catch { }
		}

		/// <summary>
		/// When PanelNativeFont is set and the chart trader exists, its inherited font is used.
		/// Otherwise the code uses BtnFontName, or a fallback name when BtnFontName is empty.
		/// </summary>
		FontFamily GetPanelFontFamily()
		{
			try
			{
				if (PanelNativeFont && chartTrader != null)
				{
					FontFamily inherited = TextElement.GetFontFamily(chartTrader);
					if (inherited != null) return inherited;
				}
			}
			catch { }
			return new FontFamily(string.IsNullOrEmpty(BtnFontName) ? Localization.UiStrings.MP() : BtnFontName);
		}

		/// <summary>
		/// Uses BtnFontSize exactly, one point smaller than CreateDefaultButtonStyle.
		/// </summary>
		Style GetButtonStyle()
		{
			return CreateSizedButtonStyle(BtnFontSize);
		}

		/// <summary>
		/// Same template and triggers as CreateDefaultButtonStyle, but with the font size given by
		/// the caller.
		/// </summary>
		Style CreateSizedButtonStyle(int fontSize)
		{
			Style style = new Style(typeof(Button));
			ControlTemplate template = new ControlTemplate(typeof(Button));
			System.Windows.FrameworkElementFactory root = new System.Windows.FrameworkElementFactory(typeof(Border));
			root.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
			root.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
			System.Windows.FrameworkElementFactory presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
			presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			root.AppendChild(presenter);
			template.VisualTree = root;

			style.Setters.Add(new Setter(Button.TemplateProperty, template));
			style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
			style.Setters.Add(new Setter(Control.FontFamilyProperty, GetPanelFontFamily()));
			style.Setters.Add(new Setter(Control.FontSizeProperty, (double)fontSize));
			style.Setters.Add(new Setter(Control.FontWeightProperty, BtnBold ? FontWeights.SemiBold : FontWeights.Normal));
			style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
			System.Windows.Trigger hover = new System.Windows.Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
			hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78));
			System.Windows.Trigger pressed = new System.Windows.Trigger { Property = Button.IsPressedProperty, Value = true };
			pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.58));
			style.Triggers.Add(hover);
			style.Triggers.Add(pressed);
			return style;
		}

		/// <summary>
		/// Adds a border of the given brush and width to the shared template. The semi-transparent
		/// white background setter applies only when a button sets no Background locally. A
		/// fontSize of 0 falls back to BtnFontSize + 1: for example, 10 gives 11. Hover and press
		/// opacities are 0.82 and 0.6.
		/// </summary>
		Style CreateAccentButtonStyle(SolidColorBrush border, SolidColorBrush hover, double width = 1.5, int fontSize = 0)
		{
			Style style = new Style(typeof(Button));
			ControlTemplate template = new ControlTemplate(typeof(Button));
			System.Windows.FrameworkElementFactory root = new System.Windows.FrameworkElementFactory(typeof(Border));
			root.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
			root.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
			root.SetValue(Border.BorderBrushProperty, border);
			root.SetValue(Border.BorderThicknessProperty, new Thickness(width));
			System.Windows.FrameworkElementFactory presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
			presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			root.AppendChild(presenter);
			template.VisualTree = root;

			style.Setters.Add(new Setter(Button.TemplateProperty, template));
			style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(30, 255, 255, 255))));
			style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
			style.Setters.Add(new Setter(Control.FontFamilyProperty, GetPanelFontFamily()));
			style.Setters.Add(new Setter(Control.FontSizeProperty, (double)(fontSize > 0 ? fontSize : BtnFontSize + 1)));
			style.Setters.Add(new Setter(Control.FontWeightProperty, BtnBold ? FontWeights.SemiBold : FontWeights.Normal));
			style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
			System.Windows.Trigger hoverTrigger = new System.Windows.Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
			hoverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.82));
			System.Windows.Trigger pressed = new System.Windows.Trigger { Property = Button.IsPressedProperty, Value = true };
			pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.6));
			style.Triggers.Add(hoverTrigger);
			style.Triggers.Add(pressed);
			return style;
		}

		/// <summary>
		/// Without a divider, the TextBlock itself is placed in the grid. With one, it is wrapped
		/// in a Border with a thin top line. In both cases the element is placed in the given row
		/// and spans four columns.
		/// </summary>
		UIElement CreateSectionLabel(string label, int row, bool divider = true, double left = 4)
		{
			TextBlock text = new TextBlock
			{
				Text = label,
				Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 180)),
				FontSize = 11,
				Margin = new Thickness(left, 8, 0, 2),
				FontWeight = FontWeights.Normal,
				FontFamily = GetPanelFontFamily(),
			};
			FrameworkElement host;
			if (!divider)
			{
				host = text;
			}
			else
			{
				Border border = new Border();
				border.Child = text;
				border.BorderBrush = new SolidColorBrush(Color.FromArgb(60, 85, 100, 160));
				border.BorderThickness = new Thickness(0, 1, 0, 0);
				border.Margin = new Thickness(0, 4, 0, 0);
				host = border;
			}
			Grid.SetRow(host, row);
			Grid.SetColumnSpan(host, 4);
			return host;
		}

		/// <summary>
		/// Adds the button straight to overlayGrid, so overlayGrid must already exist. Each click
		/// runs the given action.
		/// </summary>
		Button AddPanelButton(string text, Brush bg, int row, int col, Style style, Action action)
		{
			Button b = new Button
			{
				Content = text,
				Style = style,
				Background = bg,
				Margin = new Thickness(2),
			};
			b.Click += (s, e) => action();
			Grid.SetRow(b, row);
			Grid.SetColumn(b, col);
			overlayGrid.Children.Add(b);
			return b;
		}
	}
}
