/*
 * Builds the trading panel that sits in the chart trader's grid, and keeps a few of its values in
 * step with the chart. PrepareLayout creates one PanelHandlers object with shared brushes, styles
 * and cross-wired delegates, fills the 46-row overlay grid through the Prepare and Create methods,
 * and stacks it with the settings panel in a scroller. BuildPanel then adds the scroller and the
 * separately built header, position and news row, lock status button and footer as rows of that
 * grid. Teardown removes them and drops every built part, so PrepareLayout must run again before
 * the next BuildPanel. ApplyQuantityToChart pushes the panel quantity into Chart Trader, and
 * RefreshPriceLabels turns the open position's working stops and limits into chart labels.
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
using System.Windows.Shapes;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
using UiStrings = Localization.UiStrings;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		#region Panel build

		/// <summary>
		/// Builds the whole panel once: the 46-row overlay grid with its three tabs, the header,
		/// the news row, the status button and the bid/ask footer. Nothing is attached to the
		/// chart trader here; BuildPanel does that.
		/// </summary>
		private void PrepareLayout()
		{
			// Both rows are auto-sized, so each takes the height of the part BuildPanel puts in
			// it: the header for FifthRow and the bid/ask footer for FooterRow.
			FifthRow = new RowDefinition { Height = GridLength.Auto, MinHeight = 0.00123 };
			FooterRow = new RowDefinition { Height = GridLength.Auto, MinHeight = 0.00123 };

			// One font for every text the builders create; each of them receives it as a
			// parameter.
			FontFamily font = GetPanelFontFamily();
			// h is the single PanelHandlers object behind the whole panel. Its fields carry the
			// shared brushes and styles, the elements the handlers later update, and the delegates
			// through which one handler triggers another.
			PanelHandlers h = new PanelHandlers();
			h.Owner = this;
			h.LabelFont = font;
			h.TitleBrush = new SolidColorBrush(Color.FromRgb(170, 170, 180));
			h.ComboBackgroundBrush = new SolidColorBrush(Color.FromRgb(20, 26, 46));
			h.ComboBorderBrush = new SolidColorBrush(Color.FromRgb(58, 66, 102));
			h.SeparatorBrush = new SolidColorBrush(Color.FromArgb(60, 85, 100, 160));
			h.MutedBrush = mutedBrush;
			h.AccentBrush = onBrush;
			h.LabelBrush = new SolidColorBrush(Color.FromRgb(142, 147, 168));
			h.ButtonBackground = new SolidColorBrush(Color.FromArgb(60, 80, 90, 130));
			h.ButtonForeground = new SolidColorBrush(Color.FromRgb(200, 205, 220));
			h.ActiveBrush = new SolidColorBrush(Color.FromRgb(42, 46, 62));
			h.InactiveBrush = Brushes.White;
			h.PriceLineActiveBrush = new SolidColorBrush(Color.FromRgb(70, 90, 140));
			h.PriceLineInactiveBrush = new SolidColorBrush(Color.FromRgb(42, 46, 62));
			// The unit and offset-mode buttons get the very same brush objects as the price-line
			// buttons, so changing the Color of one of these two brushes recolours all three
			// button groups at once.
			h.UnitActiveBrush = h.PriceLineActiveBrush;
			h.UnitInactiveBrush = h.PriceLineInactiveBrush;
			h.OffsetModeActiveBrush = h.PriceLineActiveBrush;
			h.OffsetModeInactiveBrush = h.PriceLineInactiveBrush;
			// Copied once from LockIsHard; the hard-lock badge and switch built later start from
			// the same value.
			h.IsHardMode = LockIsHard;

			// ButtonStyle and HeaderStyle also go into h, so buttons that h builds match those
			// built through CreatePanelButton.
			ButtonStyle = GetButtonStyle();
			HeaderStyle = CreateDefaultButtonStyle();
			// Whatever their field names say, TextStyle and BorderStyle are button styles with a
			// green and a red accent.
			TextStyle = CreateAccentButtonStyle(new SolidColorBrush(Color.FromRgb(95, 192, 138)), new SolidColorBrush(Color.FromRgb(18, 58, 42)));
			BorderStyle = CreateAccentButtonStyle(new SolidColorBrush(Color.FromRgb(226, 138, 138)), new SolidColorBrush(Color.FromRgb(70, 20, 26)));
			h.ButtonStyle = ButtonStyle;
			h.HeaderStyle = HeaderStyle;
			h.SmallButtonStyle = CreateSizedButtonStyle(11);

			// The handlers call back into one another through these delegates.
			h.OnHardModeChanged = h.SetRiskLockVisible;
			h.OnDcaProtectionChanged = h.SetDcaLockVisible;
			h.OnDcaAddsStep = h.AdjustDcaAdds;
			h.OnMaxLossEnabledChanged = h.ApplyMaxLossEnabled;
			h.OnDailyTargetEnabledChanged = h.ApplyDailyTargetEnabled;
			h.OnMaxPositionStep = h.OnMaxPositionChanged;
			h.OnTradeLossEnabledChanged = h.ApplyTradeLossEnabled;
			h.OnTradeLossStep = h.OnTradeLossStepChanged;
			h.OnTimeChanged = h.OnTimeSpanChanged;
			h.OnTradingWindowEnabledChanged = h.ApplyTradingWindowEnabled;
			// FormatMinutes and ShowStepperValue point at methods of the indicator itself; the
			// other delegates all point back into h.
			h.FormatMinutes = FormatMinutesOfDay;
			h.OnWindowFromStep = h.OnWindowFromChanged;
			h.OnWindowToStep = h.OnWindowToChanged;
			h.OnUsOpenLockStep = h.OnUsOpenLockDurationChanged;
			h.OnUsOpenLockEnabledChanged = h.ApplyUsOpenLockEnabled;
			h.OnNewsLockStep = h.OnNewsLockWindowChanged;
			h.OnNewsLockEnabledChanged = h.ApplyNewsLockEnabled;
			h.OnLockExpandedChanged = h.ApplyLockAccent;
			h.OnSizingCollapsedChanged = h.ApplySizingArrowRotation;
			h.OnRowsToggled = h.SetRowsVisible;
			h.OnPriceLineChanged = h.ApplyPriceLineButtons;
			h.OnDisplayUnitApplied = h.RefreshDisplayUnitButtons;
			h.OnUnitChanged = h.ApplyDisplayUnit;
			h.CreateTextBlock = h.BuildSectionLabel;
			h.CreateBorder = h.CreateStatusBadge;
			h.OnOffsetModeChanged = h.UpdateOffsetModeButtons;
			h.ShowStepperValue = SetStepperValue;
			// Tab clicks reach ApplyTabLayout through this delegate; the starting tab below calls
			// it directly instead.
			h.OnTabSelected = h.ApplyTabLayout;

			// Four equal columns; rows 0..45 as ApplyTabLayout addresses them. Rows 8, 9, 15,
			// 19, 20 and 29..45 start at zero height (19 and 20 are sized by UpdateBreakEvenPanel).
			overlayGrid = new Grid { Margin = new Thickness(4, 2, 4, 2) };
			// PlaceInOverlay addresses these four star columns by index 0 to 3, and a span of 4
			// covers the full width.
			for (int i = 0; i < 4; i++)
				overlayGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			// Every row starts at height zero and only the listed rows become Auto, giving 24 Auto
			// rows and 22 zero-height rows, 46 in all. A part placed in a zero-height row stays
			// invisible until that row's height changes.
			h.RowHeights = new GridLength[46];
			for (int i = 0; i < 46; i++)
				h.RowHeights[i] = new GridLength(0);
			foreach (int row in new[] { 0, 1, 2, 3, 4, 5, 6, 7, 10, 11, 12, 13, 14, 16, 17, 18, 21, 22, 23, 24, 25, 26, 27, 28 })
				h.RowHeights[row] = GridLength.Auto;
			for (int i = 0; i < 46; i++)
				overlayGrid.RowDefinitions.Add(new RowDefinition { Height = h.RowHeights[i] });
			// These are the same rows PrepareStopRows passes to BuildDividerBands, so a row added
			// to the stop management block belongs in both lists.
			h.StopMgmtRows = new[] { 17, 18, 21, 22 };
			h.CounterRows = new[] { 28 };

			// Order matters. Every builder places elements into overlayGrid, which exists from
			// here on. PrepareSettingsPanel fills h.SettingsPanel, which is used just below.
			// PrepareHeaderParts creates HeaderBorder, ContentGrid, CollapseButton and
			// FooterBorder, which ApplyToolTipStyle and BuildPanel use.
			PrepareTabStrip(h, font);
			PrepareOrderSetup(h, font);
			PrepareScalperPanel(h, font);
			PrepareSizingRows(h, font);
			PrepareOrderRows(h, font);
			PrepareStopRows(h, font);
			PrepareGuardRows(h, font);
			PrepareCounterRows(h, font);
			PrepareSettingsPanel(h, font);
			PrepareHeaderParts(h, font);

			// The settings panel sits under the overlay grid in one stack, so the settings tab
			// scrolls in the same viewer as the other two tabs.
			StackPanel scrollContent = new StackPanel();
			scrollContent.Children.Add(overlayGrid);
			scrollContent.Children.Add(h.SettingsPanel);
			ContentScroller = new ScrollViewer
			{
				Content = scrollContent,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
			};
			// ApplyToolTipStyle receives the scroller and every other part that BuildPanel
			// attaches by itself.
			ApplyToolTipStyle(ContentScroller, HeaderBorder, ContentGrid, CollapseButton, FooterBorder);

			// Both delegates point into h; Teardown sets them back to null along with the rest of
			// the panel.
			OnHoverClosed = h.CollapseSpacerRow;
			OnToolClosed = h.RefreshAllValues;

			// Starting visuals; the refresh tick keeps the rest up to date.
			h.RefreshDisplayUnitButtons();
			h.ApplyPriceLineButtons();
			h.ApplySizingArrowRotation();
			h.SetRiskLockVisible(LockIsHard);
			h.SetDcaLockVisible(DcaProtectionEnabled);
			h.ApplyMaxLossEnabled(MaxDailyLossEnabled);
			h.ApplyDailyTargetEnabled(DailyTargetEnabled);
			h.ApplyTradeLossEnabled(TradePerLossLimitEnabled);
			h.ApplyTradingWindowEnabled(TradingWindowEnabled);
			h.ApplyUsOpenLockEnabled(UsOpenLockEnabled);
			h.ApplyNewsLockEnabled(NewsAlertLockEnabled);
			// ApplyLockAccent takes the expanded state, which is the inverse of LockCollapsed.
			h.ApplyLockAccent(!LockCollapsed);
			// OCO starts from IsChartAttached, the same flag the OCO toggle in the display
			// settings reads.
			h.ApplyOcoEnabled(IsChartAttached);
			h.RefreshAllValues();
			// The settings tab wins over the scalper tab. With SettingsTabActive and
			// ScalperTabActive both true the index is 2, with only ScalperTabActive it is 1, and
			// with neither it is 0 for the trade tab.
			h.ApplyTabLayout(SettingsTabActive ? 2 : ScalperTabActive ? 1 : 0);
			// These indicator-level updates run last because they write into elements the Prepare
			// methods have only just created.
			UpdateHeaderState();
			UpdatePositionSizingVisibility();
			SetSizingButtonsState();
			UpdateWindowVisibility();
			RefreshWindowLabel();
			UpdateTrailButtons();
			UpdateDirectionButtons();
		}

		/// <summary>
		/// Attaches the prepared panel to the chart trader's grid, below its own (collapsed) rows,
		/// and marks it running. Does nothing while it is attached or before PrepareLayout ran.
		/// </summary>
		private void BuildPanel()
		{
			// If any of the three is null, PrepareLayout has not run since the last Teardown. If
			// IsRunning is true, the parts are already attached, so a second call adds nothing.
			if (IsRunning || HeaderGrid == null || overlayGrid == null || ContentScroller == null)
				return;

			// Rows are appended in this order after the chart trader's own rows. Top to bottom,
			// the panel reads: header, scroller with the tabs, an empty row, position and news,
			// lock status button, bid/ask footer.
			AttachPanelPart(HeaderBorder, FifthRow);
			AttachPanelPart(ContentScroller, HeaderRow);
			// A null part makes NewsRowSecond a row with nothing in it.
			AttachPanelPart(null, NewsRowSecond);
			AttachPanelPart(ContentGrid, NewsRowThird);
			AttachPanelPart(CollapseButton, FourthRow);
			AttachPanelPart(FooterBorder, FooterRow);

			// Set only after every part is attached; from here on, BuildPanel's own guard stops a
			// repeat.
			IsRunning = true;
			lock (gridLock)
			{
				// activeContent is written under gridLock, so code that takes the same lock sees
				// either the previous value or this finished grid.
				activeContent = overlayGrid;
			}
			// Forces RefreshState to rewrite the entry buttons for the current lock state.
			IsAccountLinked = false;
			UpdateHardLockBackground();
			RefreshState(false);
			RefreshPresetView();
			RefreshLicenseStatus();
			RebuildNewsList();
		}

		/// <summary>
		/// Adds the row to HeaderGrid if it is not there yet, then places the part in it across
		/// every column, tagged and visible. Both checks make a repeat call harmless, because the
		/// row and the child are each added at most once.
		/// </summary>
		private void AttachPanelPart(FrameworkElement part, RowDefinition row)
		{
			// A null row leaves even a non-null part unplaced, since there is no row index to give
			// it.
			if (row == null)
				return;
			if (!HeaderGrid.RowDefinitions.Contains(row))
				HeaderGrid.RowDefinitions.Add(row);
			if (part == null)
				return;
			// The row index is taken after the row is added. With seven rows already in
			// HeaderGrid, the first new row becomes index 7 and the next one 8.
			Grid.SetRow(part, HeaderGrid.RowDefinitions.IndexOf(row));
			// A grid with no column definitions still has one implicit column, hence the floor of
			// 1; with four definitions, the part spans all four.
			Grid.SetColumnSpan(part, Math.Max(1, HeaderGrid.ColumnDefinitions.Count));
			// CollapseOtherRows leaves the parts with this tag alone.
			part.Tag = UiStrings.nm();
			// Made visible again on every attach, so a part collapsed earlier shows once it is
			// back in the grid.
			part.Visibility = Visibility.Visible;
			// WPF refuses to add an element that already has a parent, so the Contains check keeps
			// a repeat call from throwing.
			if (!HeaderGrid.Children.Contains(part))
				HeaderGrid.Children.Add(part);
		}

		/// <summary>
		/// Lays the chart trader's grid out again once the panel's parts and rows are gone.
		/// </summary>
		private void RefreshLayout()
		{
			if (HeaderGrid == null)
				return;
			// InvalidateMeasure marks the grid for measuring, and UpdateLayout runs measure and
			// arrange at once instead of waiting for the next layout pass.
			HeaderGrid.InvalidateMeasure();
			HeaderGrid.UpdateLayout();
		}

		/// <summary>
		/// Removes every part and row of the panel from the chart trader's grid, whether it is
		/// running or not, and drops the built panel so the next CreateWPFControls builds anew.
		/// </summary>
		private void Teardown()
		{
			// Cleared first, so BuildPanel can attach again once PrepareLayout has rebuilt the
			// parts.
			IsRunning = false;
			lock (gridLock)
			{
				// ReferenceEquals limits the reset to this panel's grid; content that something
				// else has set stays in place.
				if (ReferenceEquals(activeContent, overlayGrid))
					activeContent = null;
			}
			if (HeaderGrid != null)
			{
				// Parts are removed before their rows. Remove does nothing for an element or row
				// that is not there, so a second Teardown finds nothing left to remove.
				foreach (FrameworkElement part in new FrameworkElement[] { ContentScroller, CollapseButton, ContentGrid, HeaderBorder, FooterBorder })
					if (part != null)
						HeaderGrid.Children.Remove(part);
				foreach (RowDefinition row in new[] { FifthRow, HeaderRow, NewsRowSecond, NewsRowThird, FourthRow, FooterRow })
					if (row != null)
						HeaderGrid.RowDefinitions.Remove(row);
				RefreshLayout();
			}
			// The popup is closed because its placement target, ContentGrid, is dropped below.
			if (NewsListPopup != null)
				NewsListPopup.IsOpen = false;
			OnHoverClosed = null;
			OnToolClosed = null;
			// Both lists are emptied so the next build does not keep elements and buttons of the
			// discarded panel next to the new ones.
			overlayElements.Clear();
			actionButtons.Clear();
			// With these fields null, BuildPanel's guard returns until PrepareLayout runs again,
			// and nothing of the old panel stays reachable through them.
			overlayGrid = null;
			ContentScroller = null;
			ContentGrid = null;
			HeaderBorder = null;
			FooterBorder = null;
			CollapseButton = null;
			FifthRow = null;
			HeaderRow = null;
			NewsRowSecond = null;
			NewsRowThird = null;
			FourthRow = null;
			FooterRow = null;
		}

		#endregion

		#region Panel parts

		/// <summary>Row 0: the three tab headers (trade, scalper, settings).</summary>
		private void PrepareTabStrip(PanelHandlers h, FontFamily font)
		{
			// The tabs get a grid of their own with three star columns, so they split the width in
			// three while the whole strip spans the overlay's four columns.
			Grid tabs = new Grid { Margin = new Thickness(0, 2, 0, 4) };
			for (int i = 0; i < 3; i++)
				tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			// The out parameter hands each tab's label to h, so the tab handlers can restyle the
			// text as well as the border.
			h.TradeTabBorder = CreatePanelTab("Trade", font, 0, out h.TradeTabText);
			h.ScalperTabBorder = CreatePanelTab("Scalper", font, 1, out h.ScalperTabText);
			h.SettingsTabBorder = CreatePanelTab("Settings", font, 2, out h.SettingsTabText);
			// Each tab border gets its own click handler. CreatePanelTab gives the border a
			// Transparent background, so a click anywhere on it counts.
			h.TradeTabBorder.MouseLeftButtonDown += h.SelectFirstTab;
			h.ScalperTabBorder.MouseLeftButtonDown += h.SelectSecondTab;
			h.SettingsTabBorder.MouseLeftButtonDown += h.SelectThirdTab;
			tabs.Children.Add(h.TradeTabBorder);
			tabs.Children.Add(h.ScalperTabBorder);
			tabs.Children.Add(h.SettingsTabBorder);
			PlaceInOverlay(tabs, 0, 0, 4);
		}

		/// <summary>
		/// Rows 1..4, shown on the trade and scalper tabs: quantity with time in force, the quick
		/// quantity chips, the preset choice and the risk lines. Row 5 holds the account combo.
		/// </summary>
		private void PrepareOrderSetup(PanelHandlers h, FontFamily font)
		{
			// The panel's own quantity input. It starts at 1, and ApplyQuantityToChart reads it as
			// the quantity to push to Chart Trader.
			quantityBox = new TextBox
			{
				Text = "1",
				FontFamily = font,
				FontSize = 13,
				Height = 26,
				Margin = new Thickness(2),
				TextAlignment = TextAlignment.Center,
				VerticalContentAlignment = VerticalAlignment.Center,
				Background = h.ComboBackgroundBrush,
				BorderBrush = h.ComboBorderBrush,
				Foreground = Brushes.White
			};
			// TextChanged fires on every edit, including text set from code.
			quantityBox.TextChanged += h.OnQuantityTextChanged;
			Button minus = CreatePanelButton("−", ButtonStyle, h.ActiveBrush, h.OnMinusOneClicked);
			Button plus = CreatePanelButton("+", ButtonStyle, h.ActiveBrush, h.OnPlusOneClicked);
			minus.Width = 26;
			plus.Width = 26;
			Grid qtyGrid = new Grid();
			// Auto, star, Auto: the two 26-pixel buttons keep their width and the text box takes
			// the rest.
			qtyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			qtyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			qtyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			Grid.SetColumn(minus, 0);
			qtyGrid.Children.Add(minus);
			Grid.SetColumn(quantityBox, 1);
			qtyGrid.Children.Add(quantityBox);
			Grid.SetColumn(plus, 2);
			qtyGrid.Children.Add(plus);
			// Spans columns 0 to 2, leaving column 3 of row 1 to the time-in-force combo.
			PlaceInOverlay(qtyGrid, 1, 0, 3);

			// ReadOrderParameters reads Gtc only from an item equal to UiStrings.Qv().
			TimeInForceCombo = h.CreatePanelCombo();
			TimeInForceCombo.Items.Add(TimeInForce.Day.ToString());
			TimeInForceCombo.Items.Add(UiStrings.Qv());
			// Index 0 is the Day item, so a fresh panel starts with Day.
			TimeInForceCombo.SelectedIndex = 0;
			PlaceInOverlay(TimeInForceCombo, 1, 3, 1);

			for (int i = 0; i < 4; i++)
			{
				// Each chip gets its own QuickSizeApplier holding its quantity and index. A lambda
				// capturing the for variable i would see its final value 4 in every chip.
				QuickSizeApplier applier = new QuickSizeApplier();
				applier.Context = h;
				applier.Quantity = quickSizes[i];
				applier.ButtonIndex = i;
				// The caption is the quantity as it was at build time; a quickSizes entry of 5
				// gives a chip reading 5. quickSizes needs at least four entries.
				Button chip = CreatePanelButton(applier.Quantity.ToString(), ButtonStyle, h.ButtonBackground, applier.ApplyQuickSize);
				chip.Height = 24;
				quickButtons[i] = chip;
				PlaceInOverlay(chip, 2, i, 1);
			}

			// FilterCombo holds the preset choice in row 3, with the edit button beside it in
			// column 3.
			FilterCombo = h.CreatePanelCombo();
			FilterCombo.SelectionChanged += h.OnPresetSelectionChanged;
			PlaceInOverlay(FilterCombo, 3, 0, 3);
			Button editPresets = CreatePanelButton(UiStrings.Sr(), ButtonStyle, h.ActiveBrush, h.OnEditPresetsClicked);
			PlaceInOverlay(editPresets, 3, 3, 1);

			// MinText and MaxText start as dashes; together they form the risk lines in row 4.
			MinText = CreatePanelText(UiStrings.Dash(), font, 10, mutedBrush);
			MaxText = CreatePanelText(UiStrings.Dash(), font, 10, mutedBrush);
			StackPanel riskLines = new StackPanel { Margin = new Thickness(6, 2, 6, 4) };
			riskLines.Children.Add(MinText);
			riskLines.Children.Add(MaxText);
			PlaceInOverlay(riskLines, 4, 0, 4);

			// QuantityCombo holds the account choice, and its SelectionChanged goes to
			// OnAccountSelectionChanged. It shares row 5 with the scalper panel, which starts
			// collapsed.
			QuantityCombo = h.CreatePanelCombo();
			QuantityCombo.SelectionChanged += h.OnAccountSelectionChanged;
			PlaceInOverlay(QuantityCombo, 5, 0, 4);
		}

		/// <summary>
		/// The scalper tab's own panel in row 5 (ApplyTabLayout sizes row 5 to it and
		/// HideRowsInRange leaves it alone). Its proxy buttons raise the trade tab's buttons.
		/// </summary>
		private void PrepareScalperPanel(PanelHandlers h, FontFamily font)
		{
			// Collapsed at build, so the trade tab shows only the account combo in row 5.
			StackPanel panel = new StackPanel { Margin = new Thickness(0, 2, 0, 2), Visibility = Visibility.Collapsed };
			h.ScalperPanel = panel;

			CountText = CreatePanelText(UiStrings.Dash(), font, 11, Brushes.White);
			SortCombo = h.CreatePanelCombo();
			panel.Children.Add(CreatePanelColumns(CountText, SortCombo));

			// TabButtonC and TabButtonD carry the same captions as the trade tab's click-mode
			// buttons TabButtonA and TabButtonB, but they have their own scalper handlers.
			TabButtonC = CreatePanelButton(UiStrings.Tq(), ButtonStyle, h.ButtonBackground, h.OnScalperBuyClickModeClick);
			TabButtonD = CreatePanelButton(UiStrings.TR(), ButtonStyle, h.ButtonBackground, h.OnScalperSellClickModeClick);
			panel.Children.Add(CreatePanelColumns(TabButtonC, TabButtonD));

			// These use the same captions and base colours as the trade tab's market buttons, but
			// are wired to the scalper handlers.
			Button buyProxy = CreatePanelButton(UiStrings.nn(), ButtonStyle, new SolidColorBrush(Color.FromRgb(18, 115, 72)), h.OnScalperBuyClick);
			Button sellProxy = CreatePanelButton(UiStrings.uq(), ButtonStyle, new SolidColorBrush(Color.FromRgb(155, 32, 42)), h.OnScalperSellClick);
			panel.Children.Add(CreatePanelColumns(buyProxy, sellProxy));

			// TabButtonE uses HeaderStyle and TabButtonF uses ButtonStyle; both backgrounds are
			// the buy and sell colours at alpha 0x38.
			TabButtonE = CreatePanelButton(UiStrings.rj(), HeaderStyle, new SolidColorBrush(Color.FromArgb(0x38, 0x1B, 0x7F, 0x4B)), h.OnBreakoutBuyClick);
			TabButtonF = CreatePanelButton(UiStrings.rL(), ButtonStyle, new SolidColorBrush(Color.FromArgb(0x38, 0xA8, 0x2A, 0x35)), h.OnBreakoutSellClick);
			TotalText = CreatePanelText(PrevBarOffsetTicks.ToString(), font, 12, Brushes.White);
			TotalText.TextAlignment = TextAlignment.Center;
			// The pill between the two breakout buttons shows PrevBarOffsetTicks in TotalText and
			// steps it through the two handlers; it has no wheel handler.
			Border breakoutOffset = CreatePanelPill(h, TotalText, h.OnPrevBarOffsetDecrease, h.OnPrevBarOffsetIncrease, null);
			panel.Children.Add(CreatePanelColumns(TabButtonE, breakoutOffset, TabButtonF));

			TabButtonG = CreatePanelButton("BE1", ButtonStyle, h.ActiveBrush, h.OnScalperBreakEvenClick);
			TabButtonH = CreatePanelButton("Max Loss", ButtonStyle, h.ActiveBrush, h.OnScalperMaxLossClick);
			// A null CancelPendingBrush falls back to h.ActiveBrush.
			Button cancel = CreatePanelButton("Cancel Pending", ButtonStyle, CancelPendingBrush ?? h.ActiveBrush, h.OnScalperCancelPendingClick);
			panel.Children.Add(CreatePanelColumns(TabButtonG, TabButtonH, cancel));

			Button flattenProxy = CreatePanelButton("100%", ButtonStyle, new SolidColorBrush(Color.FromRgb(148, 33, 52)), h.OnScalperCloseAllClick);
			panel.Children.Add(flattenProxy);

			// These six entry buttons join actionButtons; the break-even, max-loss, cancel and
			// flatten buttons of this panel stay out of it.
			foreach (Button b in new[] { TabButtonC, TabButtonD, buyProxy, sellProxy, TabButtonE, TabButtonF })
				actionButtons.Add(b);
			PlaceInOverlay(panel, 5, 0, 4);
		}

		/// <summary>
		/// Rows 6 and 7: the position sizing header (MidBorder) and its body (MinBorder) with the
		/// enable switch and the risk and max-contracts cards.
		/// </summary>
		private void PrepareSizingRows(PanelHandlers h, FontFamily font)
		{
			// BuildAccentStrips returns strips for rows 6 and 7, and both take
			// expandedHeaderBrush.
			foreach (Border strip in BuildAccentStrips(new[] { 6, 7 }))
				strip.Background = expandedHeaderBrush;
			// With RenderTransformOrigin at the centre, a later rotation turns the arrow in place
			// instead of around its corner.
			h.SizingArrow = new TextBlock
			{
				Text = "\u25bc",
				Foreground = h.TitleBrush,
				FontSize = 10,
				FontFamily = new FontFamily("Segoe UI Symbol"),
				Margin = new Thickness(4, 0, 6, 0),
				VerticalAlignment = VerticalAlignment.Center,
				RenderTransformOrigin = new Point(0.5, 0.5)
			};
			MidText = CreatePanelText(UiStrings.SizingDisabled(), font, 10, mutedBrush);
			MidText.HorizontalAlignment = HorizontalAlignment.Right;
			Grid header = new Grid();
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			TextBlock title = CreatePanelText("Auto Position Size", font, 11, h.TitleBrush);
			Grid.SetColumn(h.SizingArrow, 0);
			header.Children.Add(h.SizingArrow);
			Grid.SetColumn(title, 1);
			header.Children.Add(title);
			Grid.SetColumn(MidText, 2);
			header.Children.Add(MidText);
			// A Transparent background takes mouse hits everywhere inside the border, where a null
			// background would not, so the whole header row answers the click.
			MidBorder = new Border { Child = header, Padding = new Thickness(4, 6, 6, 6), Margin = new Thickness(0, 4, 0, 0), CornerRadius = new CornerRadius(3), Background = Brushes.Transparent, Cursor = Cursors.Hand };
			MidBorder.MouseLeftButtonUp += h.OnSizingHeaderClicked;
			PlaceInOverlay(MidBorder, 6, 0, 4);

			// This h.ContentGrid is the grid inside the sizing cards. It is not the indicator's
			// ContentGrid field, which PrepareHeaderParts builds for the position and news row.
			h.ContentGrid = new Grid { Margin = new Thickness(2, 4, 2, 2) };
			h.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			h.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			// The risk card steps by RiskUsdStep as it is read at this moment; the max-contracts
			// card steps by 1.
			h.BuildSizingCard("Risk ($)", h.GetRiskUsd, h.SetRiskUsd, RiskUsdStep, 1, 100000, "0.##", "$", UiStrings.C(), null, 0);
			h.BuildSizingCard("Max Contracts", h.GetMaxContracts, h.SetMaxContracts, 1, 1, 999, "0", UiStrings.C(), UiStrings.C(), null, 1);

			// The cards only size new entries, so they hide while a position is open.
			ChartOverlayGrid = new Grid();
			ChartOverlayGrid.Children.Add(h.ContentGrid);
			// OverlayBorder holds the section label above the cards, and BackdropBorder wraps the
			// label and cards together, so hiding BackdropBorder hides both.
			OverlayBorder = new Border { Child = h.BuildSectionLabel("Risk ($) / Max Contracts") };
			StackPanel cards = new StackPanel();
			cards.Children.Add(OverlayBorder);
			cards.Children.Add(ChartOverlayGrid);
			BackdropBorder = new Border { Child = cards };
			// CloseBorder is the separator under the cards.
			CloseBorder = h.CreateSeparator();

			StackPanel body = new StackPanel();
			// The switch starts from PositionSizingEnabled as it is at build time.
			body.Children.Add(CreateToggleRow("Enable", font, PositionSizingEnabled, h.OnPositionSizingToggled));
			body.Children.Add(BackdropBorder);
			body.Children.Add(CloseBorder);
			MinBorder = new Border { Child = body, Margin = new Thickness(0, 0, 0, 4) };
			PlaceInOverlay(MinBorder, 7, 0, 4);
		}

		/// <summary>
		/// Rows 10..14: market and limit orders with the bid and ask, click-to-trade, add to
		/// position, and the closing buttons.
		/// </summary>
		private void PrepareOrderRows(PanelHandlers h, FontFamily font)
		{
			// Row 10 holds the section label; rows 11 to 14 get divider runs behind the buttons.
			overlayGrid.Children.Add(CreateSectionLabel("Orders", 10));
			AddDividerRowRuns(new[] { 11, 12, 13, 14 });

			Style buyStyle = CreateAccentButtonStyle(new SolidColorBrush(Color.FromRgb(18, 115, 72)), new SolidColorBrush(Color.FromRgb(22, 160, 80)));
			Style sellStyle = CreateAccentButtonStyle(new SolidColorBrush(Color.FromRgb(155, 32, 42)), new SolidColorBrush(Color.FromRgb(200, 40, 55)));
			// The button backgrounds are the style colours at alpha 90 of 255.
			SolidColorBrush buyBack = new SolidColorBrush(Color.FromArgb(90, 18, 115, 72));
			SolidColorBrush sellBack = new SolidColorBrush(Color.FromArgb(90, 155, 32, 42));
			// EquityText and DrawdownText are the price lines under the market buy and sell
			// captions; both start as price dashes.
			EquityText = CreatePanelText(UiStrings.PriceDash(), font, 10, Brushes.White);
			DrawdownText = CreatePanelText(UiStrings.PriceDash(), font, 10, Brushes.White);
			h.BuyMarketButton = CreatePanelButton(CreatePanelCaption(UiStrings.nn(), EquityText, font), buyStyle, buyBack, h.OnBuyMarketClicked);
			Button buyLimit = CreatePanelButton(UiStrings.uS(), buyStyle, buyBack, h.OnBuyLimitClicked);
			Button sellLimit = CreatePanelButton(UiStrings.ur(), sellStyle, sellBack, h.OnSellLimitClicked);
			h.SellMarketButton = CreatePanelButton(CreatePanelCaption(UiStrings.uq(), DrawdownText, font), sellStyle, sellBack, h.OnSellMarketClicked);
			Button[] orderButtons = { h.BuyMarketButton, buyLimit, sellLimit, h.SellMarketButton };
			// Row 11, columns 0 to 3, holds market buy, limit buy, limit sell and market sell.
			// MinHeight 36 makes these taller than the 26 that CreatePanelButton sets.
			for (int i = 0; i < 4; i++)
			{
				orderButtons[i].MinHeight = 36;
				PlaceInOverlay(orderButtons[i], 11, i, 1);
			}

			TabButtonA = CreatePanelButton(UiStrings.Tq(), ButtonStyle, h.ButtonBackground, h.OnBuyClickModeClicked);
			TabButtonB = CreatePanelButton(UiStrings.TR(), ButtonStyle, h.ButtonBackground, h.OnSellClickModeClicked);
			// Row 12 holds the two click-mode buttons, each spanning half the width.
			PlaceInOverlay(TabButtonA, 12, 0, 2);
			PlaceInOverlay(TabButtonB, 12, 2, 2);

			// Shows panelAddQty, stepped by the pill's increment and decrement handlers.
			PnlLabelText = CreatePanelText(panelAddQty.ToString(), font, 12, Brushes.White);
			PnlLabelText.TextAlignment = TextAlignment.Center;
			PlaceInOverlay(CreatePanelPill(h, PnlLabelText, h.OnAddQuantityDecrement, h.OnAddQuantityIncrement, null), 13, 0, 1);
			// A null AddBuyBrush or AddSellBrush falls back to the translucent buy or sell
			// background.
			Button buyAdd = CreatePanelButton("Buy+", ButtonStyle, AddBuyBrush ?? buyBack, h.OnBuyAddClicked);
			Button sellAdd = CreatePanelButton("Sell+", ButtonStyle, AddSellBrush ?? sellBack, h.OnSellAddClicked);
			Button cancelPending = CreatePanelButton("Cancel Pending", ButtonStyle, CancelPendingBrush ?? h.ActiveBrush, h.OnCancelPendingClicked);
			PlaceInOverlay(buyAdd, 13, 1, 1);
			PlaceInOverlay(sellAdd, 13, 2, 1);
			PlaceInOverlay(cancelPending, 13, 3, 1);

			// Row 14 holds the 50% and 100% closing buttons, each across two columns; only the
			// 100% button is kept in h.
			Button closeHalf = CreatePanelButton("50%", ButtonStyle, h.ActiveBrush, h.OnQuickHalfClicked);
			h.QuickHundredButton = CreatePanelButton("100%", ButtonStyle, new SolidColorBrush(Color.FromRgb(148, 33, 52)), h.OnQuickHundredClicked);
			PlaceInOverlay(closeHalf, 14, 0, 2);
			PlaceInOverlay(h.QuickHundredButton, 14, 2, 2);

			// The closing buttons and Cancel Pending are left out of actionButtons.
			foreach (Button b in new[] { h.BuyMarketButton, buyLimit, sellLimit, h.SellMarketButton, TabButtonA, TabButtonB, buyAdd, sellAdd })
				actionButtons.Add(b);
		}

		/// <summary>
		/// Rows 16..22: the collapsible stop management block: break-even and max-loss buttons,
		/// the trailing choices, the two auto break-even rows and the auto break-even switch.
		/// </summary>
		private void PrepareStopRows(PanelHandlers h, FontFamily font)
		{
			// The row 16 header collapses through the getter and toggle handler passed here.
			overlayGrid.Children.Add(CreateCollapsibleHeader("Breakeven · Trailing", 16, h.GetStopMgmtCollapsed, h.OnStopMgmtToggled));
			BuildDividerBands(new[] { 17, 18, 21, 22 });

			SolidColorBrush idle = new SolidColorBrush(Color.FromRgb(42, 46, 62));
			// Captions are fixed at build time from the current values: BE1 = 4 gives "BE1  +4",
			// and MaxLossTicks = 20 gives "Max Loss  20". A later change shows only where code
			// rewrites the content.
			h.BreakEven1Button = AddPanelButton("BE1  +" + BE1.ToString(), idle, 17, 0, ButtonStyle, h.OnBreakEvenOneClicked);
			h.BreakEven2Button = AddPanelButton("BE2  +" + BE2.ToString(), idle, 17, 1, ButtonStyle, h.OnBreakEvenTwoClicked);
			h.BreakEven3Button = AddPanelButton("BE3  +" + BE3.ToString(), idle, 17, 2, ButtonStyle, h.OnBreakEvenThreeClicked);
			h.MaxLossButton = AddPanelButton("Max Loss  " + MaxLossTicks.ToString(), idle, 17, 3, ButtonStyle, h.OnMaxLossClicked);
			Trail1Button = AddPanelButton("TR1  " + Target1.ToString(), idle, 18, 0, ButtonStyle, h.OnTrailingOneClicked);
			Trail2Button = AddPanelButton("TR2  " + Target2.ToString(), idle, 18, 1, ButtonStyle, h.OnTrailingTwoClicked);
			// With SmartCandlesBack = 3, the caption reads "Lookback 3 candles".
			BarTrailButton = AddPanelButton(string.Format("Lookback {0} candles", SmartCandlesBack), idle, 18, 2, ButtonStyle, h.OnLookbackTrailClicked);
			TrailOffButton = AddPanelButton("Off", idle, 18, 3, ButtonStyle, h.OnTrailingOffClicked);

			// Rows 19 and 20: trigger and offset of the automatic break-even.
			NoteText = CreatePanelText(UiStrings.Qx(), font, 10, mutedBrush);
			WarningText = CreatePanelText(UiStrings.Qy(), font, 10, mutedBrush);
			// Row 19 shows panelAutoBETicks and row 20 shows ProgressIndex. Each value is followed
			// by the same UiStrings.ms() suffix and flanked by its − and + buttons.
			ProgressText = CreatePanelText(panelAutoBETicks.ToString() + UiStrings.ms(), font, 12, Brushes.White);
			ProgressLabel = CreatePanelText(ProgressIndex.ToString() + UiStrings.ms(), font, 12, Brushes.White);
			ProgressText.HorizontalAlignment = HorizontalAlignment.Center;
			ProgressLabel.HorizontalAlignment = HorizontalAlignment.Center;
			FirstActionButton = CreatePanelButton("−", ButtonStyle, idle, h.OnAutoBETriggerBackClicked);
			SecondActionButton = CreatePanelButton("+", ButtonStyle, idle, h.OnAutoBETriggerForwardClicked);
			ThirdActionButton = CreatePanelButton("−", ButtonStyle, idle, h.OnAutoBEOffsetBackClicked);
			FourthActionButton = CreatePanelButton("+", ButtonStyle, idle, h.OnAutoBEOffsetForwardClicked);
			PlaceInOverlay(NoteText, 19, 0, 1);
			PlaceInOverlay(FirstActionButton, 19, 1, 1);
			PlaceInOverlay(ProgressText, 19, 2, 1);
			PlaceInOverlay(SecondActionButton, 19, 3, 1);
			PlaceInOverlay(WarningText, 20, 0, 1);
			PlaceInOverlay(ThirdActionButton, 20, 1, 1);
			PlaceInOverlay(ProgressLabel, 20, 2, 1);
			PlaceInOverlay(FourthActionButton, 20, 3, 1);

			// Row 21: the auto break-even switch with its state and mode badges.
			ValueText = CreatePanelText(UiStrings.pT(), font, 11, mutedBrush);
			ValueBorder = new Border { Child = ValueText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
			TrackText = CreatePanelText(UiStrings.qA(), font, 9, mutedBrush);
			TrackBorder = new Border { Child = TrackText, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center };
			// Star, Auto, Auto: the switch takes the remaining width and the two badges keep their
			// own size at the right.
			Grid autoBe = new Grid();
			autoBe.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			autoBe.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			autoBe.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			FrameworkElement autoBeToggle = CreateToggleRow("Auto-BE", font, IsAutoBreakEvenOn, h.OnAutoBreakEvenToggled);
			Grid.SetColumn(autoBeToggle, 0);
			autoBe.Children.Add(autoBeToggle);
			Grid.SetColumn(ValueBorder, 1);
			autoBe.Children.Add(ValueBorder);
			Grid.SetColumn(TrackBorder, 2);
			autoBe.Children.Add(TrackBorder);
			PlaceInOverlay(autoBe, 21, 0, 4);

			// Row 22: what the automatic break-even will do, with a strip that shows it is armed.
			GhostText = CreatePanelText(UiStrings.qa(), font, 10, mutedBrush);
			GhostText.Margin = new Thickness(6, 3, 4, 3);
			GhostText.TextWrapping = TextWrapping.Wrap;
			Border ghostStrip;
			// WrapWithAccentBar returns the wrapping grid and hands out the strip. GhostBorder
			// keeps the strip so its colour can be changed later.
			Grid ghost = WrapWithAccentBar(GhostText, out ghostStrip);
			GhostBorder = ghostStrip;
			PlaceInOverlay(ghost, 22, 0, 4);
		}

		/// <summary>
		/// Rows 23..26: the lock section label, its collapsible header and body with every guard,
		/// and the lock status button.
		/// </summary>
		private void PrepareGuardRows(PanelHandlers h, FontFamily font)
		{
			// Row 23 carries the section label across all four columns.
			h.AddSectionLabel("Locks and Risk Protection", 23, 0, 4);

			// The arrow starts at -90 degrees when the locks are collapsed and at 0 when they are
			// expanded, turning about its centre.
			h.CollapseArrow = new TextBlock
			{
				Text = "\u25bc",
				Foreground = h.TitleBrush,
				FontSize = 10,
				FontFamily = new FontFamily("Segoe UI Symbol"),
				Margin = new Thickness(6, 0, 6, 0),
				VerticalAlignment = VerticalAlignment.Center,
				RenderTransformOrigin = new Point(0.5, 0.5),
				RenderTransform = new RotateTransform(LockCollapsed ? -90 : 0)
			};
			HighText = CreatePanelText(UiStrings.C(), font, 11, h.TitleBrush);
			// The HARD badge shows only when LockIsHard is true at build time. SetRiskLockVisible
			// runs at the end of PrepareLayout with the same value.
			OpenBorder = new Border
			{
				Child = CreatePanelText("HARD", font, 9, Brushes.White),
				Background = new SolidColorBrush(Color.FromRgb(120, 10, 55)),
				CornerRadius = new CornerRadius(3),
				Padding = new Thickness(6, 1, 6, 1),
				Margin = new Thickness(6, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center,
				Visibility = LockIsHard ? Visibility.Visible : Visibility.Collapsed
			};
			// The Transparent background lets clicks anywhere on the line reach
			// OnLockHeaderClicked.
			StackPanel headerLine = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent, Cursor = Cursors.Hand, Margin = new Thickness(0, 4, 0, 4) };
			headerLine.Children.Add(h.CollapseArrow);
			headerLine.Children.Add(HighText);
			headerLine.Children.Add(OpenBorder);
			headerLine.MouseLeftButtonUp += h.OnLockHeaderClicked;
			Border accent;
			Grid lockHeader = WrapWithAccentBar(headerLine, out accent);
			// h keeps the header's accent strip for the lock expand handlers.
			h.LockAccentStrip = accent;
			PlaceInOverlay(lockHeader, 24, 0, 4);

			// Ten guards in a fixed order, with a separator between each pair and none after the
			// last.
			StackPanel guards = new StackPanel();
			guards.Children.Add(CreateTimedLockGuard(h, font));
			guards.Children.Add(h.CreateSeparator());
			guards.Children.Add(CreateHardModeGuard(h, font));
			guards.Children.Add(h.CreateSeparator());
			guards.Children.Add(CreateDailyLossGuard(h, font));
			guards.Children.Add(h.CreateSeparator());
			guards.Children.Add(CreateDailyTargetGuard(h, font));
			guards.Children.Add(h.CreateSeparator());
			guards.Children.Add(CreateDcaGuard(h, font));
			guards.Children.Add(h.CreateSeparator());
			guards.Children.Add(CreateMaxPositionGuard(h, font));
			guards.Children.Add(h.CreateSeparator());
			guards.Children.Add(CreateTradeLossGuard(h, font));
			guards.Children.Add(h.CreateSeparator());
			guards.Children.Add(CreateTradingWindowGuard(h, font));
			guards.Children.Add(h.CreateSeparator());
			guards.Children.Add(CreateUsOpenGuard(h, font));
			guards.Children.Add(h.CreateSeparator());
			guards.Children.Add(CreateNewsLockGuard(h, font));
			// Starts collapsed or visible to match LockCollapsed, just as the arrow does.
			h.CollapsibleBody = new Grid { Visibility = LockCollapsed ? Visibility.Collapsed : Visibility.Visible };
			h.CollapsibleBody.Children.Add(guards);
			PlaceInOverlay(h.CollapsibleBody, 25, 0, 4);

			// The status button toggles the lock; UpdateStatusButton writes its text and colour.
			MoveStopButton = CreatePanelButton(UiStrings.C(), HeaderStyle, h.ActiveBrush, h.OnLockStatusClicked);
			MoveStopButton.MinHeight = 30;
			PlaceInOverlay(MoveStopButton, 26, 0, 4);
		}

		/// <summary>
		/// Timed lock choices for 15 minutes, 1 hour, 2 hours and the session, side by side.
		/// ShortButton, LongButton, ExitButton and ReverseAllButton hold them in that order, and
		/// MarkerBorder receives the accent strip.
		/// </summary>
		private UIElement CreateTimedLockGuard(PanelHandlers h, FontFamily font)
		{
			SolidColorBrush normal = new SolidColorBrush(Color.FromRgb(42, 46, 62));
			ShortButton = CreatePanelButton("15m", ButtonStyle, normal, h.OnSelectFifteenMinutes);
			LongButton = CreatePanelButton("1h", ButtonStyle, normal, h.OnSelectOneHour);
			ExitButton = CreatePanelButton("2h", ButtonStyle, normal, h.OnSelectTwoHours);
			ReverseAllButton = CreatePanelButton("Session", ButtonStyle, normal, h.OnSelectNoTimeSpan);
			Grid buttons = CreatePanelColumns(ShortButton, LongButton, ExitButton, ReverseAllButton);
			buttons.Margin = new Thickness(14, 4, 14, 4);
			MarkerElement = buttons;
			return WrapWithAccentBar(buttons, out MarkerBorder);
		}

		/// <summary>
		/// Hard lock row: the switch starts from LockIsHard and is stored in SectionElement;
		/// PanelBorderA receives the accent strip.
		/// </summary>
		private UIElement CreateHardModeGuard(PanelHandlers h, FontFamily font)
		{
			SectionElement = CreateToggleSwitch(LockIsHard, h.OnHardModeToggled);
			PanelGridA = h.CreateSettingRow("Hard Lock", null, null, SectionElement, h.CreateStatusBadge());
			return WrapWithAccentBar(PanelGridA, out PanelBorderA);
		}

		/// <summary>
		/// Daily loss guard: a switch row, the amount input and the trip path label. TickText shows
		/// the amount with format "0", so 500.4 reads "$ 500"; LeftBorder receives the strip.
		/// </summary>
		private UIElement CreateDailyLossGuard(PanelHandlers h, FontFamily font)
		{
			TickText = CreatePanelText("$ " + MaxDailyLossUsd.ToString("0"), font, 11, mutedBrush);
			RangeBorder = CreateToggleSwitch(MaxDailyLossEnabled, h.OnMaxDailyLossToggled);
			LeftGrid = h.CreateSettingRow("Max daily loss protection enabled", null, TickText, RangeBorder, null);
			StackPanel stack = new StackPanel();
			stack.Children.Add(LeftGrid);
			stack.Children.Add(h.CreateLabeledRow("Max daily loss (USD)", h.MakeInput("USD", MaxDailyLossUsd, 25, 100000, h.OnMaxDailyLossChanged)));
			StackPanel tripPath = h.BuildLabelWithInfoIcon("Trip path");
			tripPath.Margin = new Thickness(28, 0, 0, 2);
			stack.Children.Add(tripPath);
			return WrapWithAccentBar(stack, out LeftBorder);
		}

		/// <summary>
		/// Daily target guard, shaped like the daily loss guard but without the trip path label;
		/// SessionText shows the amount and RightBorder receives the strip.
		/// </summary>
		private UIElement CreateDailyTargetGuard(PanelHandlers h, FontFamily font)
		{
			SessionText = CreatePanelText("$ " + DailyTargetUsd.ToString("0"), font, 11, mutedBrush);
			TickBorder = CreateToggleSwitch(DailyTargetEnabled, h.OnDailyTargetEnabledToggled);
			RightGrid = h.CreateSettingRow("Daily target protection enabled", null, SessionText, TickBorder, null);
			StackPanel stack = new StackPanel();
			stack.Children.Add(RightGrid);
			stack.Children.Add(h.CreateLabeledRow("Daily target (USD)", h.MakeInput("USD", DailyTargetUsd, 25, 100000, h.OnDailyTargetChanged)));
			return WrapWithAccentBar(stack, out RightBorder);
		}

		/// <summary>
		/// DCA guard: a switch row plus a pill for the max adds per trade, with step buttons and
		/// the wheel. BidText shows the count, BidBorder is the pill and CenterBorder the strip.
		/// </summary>
		private UIElement CreateDcaGuard(PanelHandlers h, FontFamily font)
		{
			PnlText = CreatePanelText(UiStrings.C(), font, 11, mutedBrush);
			PnlBorder = CreateToggleSwitch(DcaProtectionEnabled, h.OnDcaToggled);
			CenterGrid = h.CreateSettingRow("DCA protection (block adding into a loss)", null, PnlText, PnlBorder, null);
			BidText = CreatePanelText(MaxDcaAddsPerTrade.ToString(), font, 12, Brushes.White);
			BidText.TextAlignment = TextAlignment.Center;
			BidBorder = CreatePanelPill(h, BidText, h.OnDcaAddsDecrement, h.OnDcaAddsIncrement, h.OnDcaAddsWheel);
			StackPanel stack = new StackPanel();
			stack.Children.Add(CenterGrid);
			stack.Children.Add(h.CreateLabeledRow("Max adds into a loss per trade", BidBorder));
			return WrapWithAccentBar(stack, out CenterBorder);
		}

		/// <summary>
		/// Max position guard: one row whose pill shows MaxPositionContracts in RightLabel;
		/// DividerBorder receives the strip.
		/// </summary>
		private UIElement CreateMaxPositionGuard(PanelHandlers h, FontFamily font)
		{
			LeftLabel = CreatePanelText(UiStrings.C(), font, 11, mutedBrush);
			RightLabel = CreatePanelText(MaxPositionContracts.ToString(), font, 12, Brushes.White);
			RightLabel.TextAlignment = TextAlignment.Center;
			Border pill = CreatePanelPill(h, RightLabel, h.OnPositionDecrement, h.OnPositionIncrement, h.OnPositionWheel);
			DividerGrid = h.CreateSettingRow("Max position contracts (0 = disabled)", null, LeftLabel, pill, null);
			return WrapWithAccentBar(DividerGrid, out DividerBorder);
		}

		/// <summary>
		/// Trade loss guard: AskText in the switch row shows the amount after "$ ", and VolumeText
		/// in the pill shows the bare amount, both with format "0". SpreadBorder receives the
		/// strip.
		/// </summary>
		private UIElement CreateTradeLossGuard(PanelHandlers h, FontFamily font)
		{
			AskText = CreatePanelText("$ " + TradePerLossLimitUsd.ToString("0"), font, 11, mutedBrush);
			AskBorder = CreateToggleSwitch(TradePerLossLimitEnabled, h.OnTradeLossEnabledToggled);
			PriceLadderGrid = h.CreateSettingRow("Trade loss limit enabled", null, AskText, AskBorder, null);
			VolumeText = CreatePanelText(TradePerLossLimitUsd.ToString("0"), font, 12, Brushes.White);
			VolumeText.TextAlignment = TextAlignment.Center;
			StackPanel stack = new StackPanel();
			stack.Children.Add(PriceLadderGrid);
			stack.Children.Add(h.CreateLabeledRow("Trade loss limit (USD)", CreatePanelPill(h, VolumeText, h.OnTradeLossDecrement, h.OnTradeLossIncrement, h.OnTradeLossWheel)));
			return WrapWithAccentBar(stack, out SpreadBorder);
		}

		/// <summary>
		/// Trading window guard: a switch row, From and To pills around step buttons created here,
		/// and PopupBorder below them. FormatMinutesOfDay turns WindowFromMin and WindowToMin into
		/// the shown text; PanelBorderB receives the strip.
		/// </summary>
		private UIElement CreateTradingWindowGuard(PanelHandlers h, FontFamily font)
		{
			HintElement = CreateToggleSwitch(TradingWindowEnabled, h.OnTradingWindowEnabledToggled);
			PanelGridB = h.CreateSettingRow("Trading Window", null, null, HintElement, null);

			SectionTextA = CreatePanelText(FormatMinutesOfDay(WindowFromMin), font, 12, Brushes.White);
			SectionTextA.TextAlignment = TextAlignment.Center;
			ModeButtonA = CreatePanelButton("−", ButtonStyle, h.ButtonBackground, h.OnWindowFromBack15);
			ModeButtonB = CreatePanelButton("+", ButtonStyle, h.ButtonBackground, h.OnWindowFromForward15);
			// The four-argument CreatePanelPill reuses the buttons made above and resets their
			// Margin and MinHeight so they fit the pill.
			SectionBorderA = CreatePanelPill(SectionTextA, ModeButtonA, ModeButtonB, h.OnWindowFromWheel);

			SectionTextB = CreatePanelText(FormatMinutesOfDay(WindowToMin), font, 12, Brushes.White);
			SectionTextB.TextAlignment = TextAlignment.Center;
			ModeButtonC = CreatePanelButton("−", ButtonStyle, h.ButtonBackground, h.OnWindowToBack15);
			ModeButtonD = CreatePanelButton("+", ButtonStyle, h.ButtonBackground, h.OnWindowToForward15);
			SectionBorderB = CreatePanelPill(SectionTextB, ModeButtonC, ModeButtonD, h.OnWindowToWheel);

			PopupText = CreatePanelText(UiStrings.C(), font, 10, mutedBrush);
			PopupBorder = new Border { Child = PopupText, Padding = new Thickness(28, 2, 14, 4) };

			StackPanel stack = new StackPanel();
			stack.Children.Add(PanelGridB);
			stack.Children.Add(h.CreateLabeledRow("From", SectionBorderA));
			stack.Children.Add(h.CreateLabeledRow("To", SectionBorderB));
			stack.Children.Add(PopupBorder);
			return WrapWithAccentBar(stack, out PanelBorderB);
		}

		/// <summary>
		/// US open lock: SaveButton and CloseButton are the − and + of the duration pill and
		/// SummaryText its value; ToolbarBorder receives the strip.
		/// </summary>
		private UIElement CreateUsOpenGuard(PanelHandlers h, FontFamily font)
		{
			ToolbarLeftBorder = CreateToggleSwitch(UsOpenLockEnabled, h.OnUsOpenLockToggled);
			ToolbarGrid = h.CreateSettingRow("US Open Lock", null, null, ToolbarLeftBorder, null);
			SummaryText = CreatePanelText(UsOpenLockDurationMin.ToString(), font, 12, Brushes.White);
			SummaryText.TextAlignment = TextAlignment.Center;
			SaveButton = CreatePanelButton("−", ButtonStyle, h.ButtonBackground, h.OnUsOpenLockDecrement);
			CloseButton = CreatePanelButton("+", ButtonStyle, h.ButtonBackground, h.OnUsOpenLockIncrement);
			SummaryBorder = CreatePanelPill(SummaryText, SaveButton, CloseButton, h.OnUsOpenLockWheel);
			StackPanel stack = new StackPanel();
			stack.Children.Add(ToolbarGrid);
			stack.Children.Add(h.CreateLabeledRow("min", SummaryBorder));
			return WrapWithAccentBar(stack, out ToolbarBorder);
		}

		/// <summary>
		/// News alert lock: DecreaseButton and IncreaseButton step the value shown in HintText,
		/// which starts at NewsAlertLockWindowMinutes; ToolbarRightBorder receives the strip.
		/// </summary>
		private UIElement CreateNewsLockGuard(PanelHandlers h, FontFamily font)
		{
			BodyLeftBorder = CreateToggleSwitch(NewsAlertLockEnabled, h.OnNewsLockEnabledToggled);
			BodyGrid = h.CreateSettingRow("News Alert Lock", null, null, BodyLeftBorder, null);
			HintText = CreatePanelText(NewsAlertLockWindowMinutes.ToString(), font, 12, Brushes.White);
			HintText.TextAlignment = TextAlignment.Center;
			DecreaseButton = CreatePanelButton("−", ButtonStyle, h.ButtonBackground, h.OnNewsLockDecrement);
			IncreaseButton = CreatePanelButton("+", ButtonStyle, h.ButtonBackground, h.OnNewsLockIncrement);
			BodyRightBorder = CreatePanelPill(HintText, DecreaseButton, IncreaseButton, h.OnNewsLockWheel);
			StackPanel stack = new StackPanel();
			stack.Children.Add(BodyGrid);
			stack.Children.Add(h.CreateLabeledRow("min", BodyRightBorder));
			return WrapWithAccentBar(stack, out ToolbarRightBorder);
		}

		/// <summary>
		/// Rows 27 and 28: the bar counter header and the counter itself (label over a progress
		/// track). Row 28 is the one the header collapses.
		/// </summary>
		private void PrepareCounterRows(PanelHandlers h, FontFamily font)
		{
			// Like the lock arrow, this one starts at -90 degrees when BarCounterCollapsed is
			// true.
			h.CounterArrow = new TextBlock
			{
				Text = "\u25bc",
				Foreground = h.TitleBrush,
				FontSize = 10,
				FontFamily = new FontFamily("Segoe UI Symbol"),
				Margin = new Thickness(4, 0, 6, 0),
				VerticalAlignment = VerticalAlignment.Center,
				RenderTransformOrigin = new Point(0.5, 0.5),
				RenderTransform = new RotateTransform(BarCounterCollapsed ? -90 : 0)
			};
			// The Transparent background makes the whole header line clickable for
			// OnCounterHeaderClicked.
			StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent, Cursor = Cursors.Hand, Margin = new Thickness(0, 6, 0, 2) };
			header.Children.Add(h.CounterArrow);
			header.Children.Add(CreatePanelText("Bar Counter", font, 11, h.TitleBrush));
			// The bar size (titleText, set with the counter mode when data loads) beside the title.
			if (CounterShowBarSizeLabel)
				header.Children.Add(new TextBlock { Text = titleText, FontFamily = font, FontSize = 11, Foreground = h.TitleBrush, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
			header.MouseLeftButtonUp += h.OnCounterHeaderClicked;
			PlaceInOverlay(header, 27, 0, 4);

			// A CounterFontSize of 0 or less falls back to 14.
			CaptionText = new TextBlock
			{
				Text = counterLabel,
				FontFamily = font,
				FontSize = CounterFontSize > 0 ? CounterFontSize : 14,
				FontWeight = FontWeights.SemiBold,
				Foreground = defaultTextBrush,
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0, 2, 0, 2)
			};
			// A CounterProgressHeight of 0 or less falls back to 4 pixels, used for both the track
			// and the fill.
			double barHeight = CounterProgressHeight > 0 ? CounterProgressHeight : 4;
			TopRule = new Rectangle { Height = barHeight, Fill = defaultFillBrush };
			// The fill starts at width 0, left-aligned over TopRule in the same grid cell, so it
			// grows from the left over the track.
			CounterFillBar = new Rectangle { Height = barHeight, Width = 0, HorizontalAlignment = HorizontalAlignment.Left, Fill = defaultBarBrush };
			CaptionGrid = new Grid { Margin = new Thickness(6, 0, 6, 4) };
			CaptionGrid.Children.Add(TopRule);
			CaptionGrid.Children.Add(CounterFillBar);
			// OnCounterTrackSizeChanged runs whenever the track grid is resized, for example when
			// the panel width changes.
			CaptionGrid.SizeChanged += h.OnCounterTrackSizeChanged;
			StackPanel counter = new StackPanel();
			counter.Children.Add(CaptionText);
			counter.Children.Add(CaptionGrid);
			CaptionBorder = new Border { Child = counter, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), Margin = new Thickness(2, 0, 2, 4) };
			PlaceInOverlay(CaptionBorder, 28, 0, 4);
		}

		/// <summary>
		/// The settings tab (SettingsPanel, below the overlay grid in the scroller): stop
		/// management steppers, bracket presets, display options and the license.
		/// </summary>
		private void PrepareSettingsPanel(PanelHandlers h, FontFamily font)
		{
			// Collapsed until the settings tab is chosen; PrepareLayout stacks it under the
			// overlay grid.
			h.SettingsPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(4, 0, 4, 4) };
			// Each section gets its content, a getter and a setter for its expanded state, and its
			// accent brush.
			h.SettingsPanel.Children.Add(h.BuildToggleSection("Breakeven · Trailing", CreateStopSettings(h, font), h.GetStopSettingsExpanded, h.SetStopSettingsExpanded, tealBrush));
			h.SettingsPanel.Children.Add(h.BuildToggleSection("Bracket Presets", CreatePresetSettings(h, font), h.GetPresetsExpanded, h.SetPresetsExpanded, sageBrush));
			h.SettingsPanel.Children.Add(h.BuildToggleSection("Display", CreateDisplaySettings(h, font), h.IsDisplayExpanded, h.SetDisplayExpanded, expandedHeaderBrush));
			// SelectAndFocus opens this section through commandMap under NoteCommandKey.
			h.SettingsPanel.Children.Add(h.BuildToggleSection(UiStrings.NoteCommandKey(), CreateLicenseSettings(h, font), h.GetLicenseExpanded, h.SetLicenseExpanded, roseBrush));
		}

		/// <summary>
		/// Content of the stop management settings: break-even and max-loss steppers, trailing
		/// steppers, then the auto break-even offset mode with its two panels. The rows are kept in
		/// h, where ShowStepperValue, which is SetStepperValue, can write a new value into their
		/// pill.
		/// </summary>
		private UIElement CreateStopSettings(PanelHandlers h, FontFamily font)
		{
			StackPanel stack = new StackPanel { Margin = new Thickness(14, 0, 10, 6) };
			stack.Children.Add(h.BuildSubheader("Breakeven"));
			h.BreakEven1Row = h.BuildStepperRow("BE 1", h.GetBreakEven1, h.SetBreakEven1, 1, 0, 999);
			h.BreakEven2Row = h.BuildStepperRow("BE 2", h.GetBreakEven2, h.SetBreakEven2, 1, 0, 999);
			h.BreakEven3Row = h.BuildStepperRow("BE 3", h.GetBreakEven3, h.SetBreakEven3, 1, 0, 999);
			h.MaxLossRow = h.BuildStepperRow("SL button: distance from entry (ticks)", h.GetMaxLossTicks, h.SetMaxLossTicks, 1, 1, 999);
			stack.Children.Add(h.BreakEven1Row);
			stack.Children.Add(h.BreakEven2Row);
			stack.Children.Add(h.BreakEven3Row);
			stack.Children.Add(h.MaxLossRow);

			stack.Children.Add(h.BuildSubheader("Trailing"));
			h.Trail1Row = h.BuildStepperRow("Tick: Trail 1", h.GetTrailing1, h.SetTrailing1, 1, 1, 999);
			h.Trail2Row = h.BuildStepperRow("Tick: Trail 2", h.GetTrailing2, h.SetTrailing2, 1, 1, 999);
			h.CandlesBackRow = h.BuildStepperRow("Bar: Candles Back", h.GetSmartCandlesBack, h.SetSmartCandlesBack, 1, 1, 50);
			h.SmartOffsetRow = h.BuildStepperRow("Bar: Offset (Ticks)", h.GetSmartOffsetTicks, h.SetSmartOffsetTicks, 1, 0, 100);
			stack.Children.Add(h.Trail1Row);
			stack.Children.Add(h.Trail2Row);
			stack.Children.Add(h.CandlesBackRow);
			stack.Children.Add(h.SmartOffsetRow);

			stack.Children.Add(h.BuildSubheader("Auto-BE: Offset Mode"));
			// The captions are the enum names of FTPAutoBEOffsetMode.Manual and FeeCover.
			h.ManualOffsetButton = h.BuildActionButton(FTPAutoBEOffsetMode.Manual.ToString());
			h.FeeCoverOffsetButton = h.BuildActionButton(FTPAutoBEOffsetMode.FeeCover.ToString());
			h.ManualOffsetButton.Click += h.OnManualOffsetClick;
			h.FeeCoverOffsetButton.Click += h.OnFeeCoverOffsetClick;
			stack.Children.Add(CreatePanelColumns(h.ManualOffsetButton, h.FeeCoverOffsetButton));
			h.AutoBETriggerRow = h.BuildStepperRow("Auto-BE: Trigger (Profit in Ticks)", h.GetAutoBETrigger, h.SetAutoBETrigger, 1, 1, 999);
			h.AutoBEOffsetRow = h.BuildStepperRow("Auto-BE: Stop Offset From Entry (Ticks)", h.GetAutoBEOffset, h.SetAutoBEOffset, 1, -100, 100);
			// Both panels are added here. ManualOffsetPanel holds the trigger and offset rows, and
			// FeeCoverPanel the mini and micro fee buffers.
			h.ManualOffsetPanel = new StackPanel();
			h.ManualOffsetPanel.Children.Add(h.AutoBETriggerRow);
			h.ManualOffsetPanel.Children.Add(h.AutoBEOffsetRow);
			h.FeeCoverPanel = new StackPanel();
			h.FeeCoverPanel.Children.Add(h.BuildStepperRow("Auto-BE: Fee Buffer — Mini (ticks)", h.GetFeeBufferMini, h.SetFeeBufferMini, 1, 0, 100));
			h.FeeCoverPanel.Children.Add(h.BuildStepperRow("Auto-BE: Fee Buffer — Micro (ticks)", h.GetFeeBufferMicro, h.SetFeeBufferMicro, 1, 0, 100));
			stack.Children.Add(h.ManualOffsetPanel);
			stack.Children.Add(h.FeeCoverPanel);
			return stack;
		}

		/// <summary>
		/// Content of the presets section: a row of six preset buttons, five level cards and the
		/// edit button.
		/// </summary>
		private UIElement CreatePresetSettings(PanelHandlers h, FontFamily font)
		{
			StackPanel stack = new StackPanel { Margin = new Thickness(14, 0, 10, 6) };
			// Button 0 is the no-preset entry and button n preset n, as RefreshPresetView labels them.
			ActionButtons = new Button[6];
			Grid presetButtons = new Grid { Margin = new Thickness(0, 2, 0, 4) };
			// One star column per button is added inside the loop, so the grid always has as many
			// equal columns as ActionButtons has entries.
			for (int i = 0; i < ActionButtons.Length; i++)
			{
				presetButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				// Each button gets its own handler object holding its index, 0 to 5.
				PresetButtonHandler presetHandler = new PresetButtonHandler();
				presetHandler.Context = h;
				presetHandler.PresetIndex = i;
				// Content starts null, and a new style is created for each button.
				ActionButtons[i] = CreatePanelButton(null, CreateSizedButtonStyle(10), h.ActiveBrush, presetHandler.SelectPresetOnClick);
				ActionButtons[i].Height = 24;
				Grid.SetColumn(ActionButtons[i], i);
				presetButtons.Children.Add(ActionButtons[i]);
			}
			stack.Children.Add(presetButtons);

			h.LevelCardPanel = new StackPanel();
			LevelBorders = new Border[5];
			// Levels run from 1 to 5 and land at index level - 1, so LevelBorders[0] is level 1.
			for (int level = 1; level <= LevelBorders.Length; level++)
				LevelBorders[level - 1] = h.BuildLevelCard(level);
			stack.Children.Add(h.LevelCardPanel);

			// Uses the same caption, UiStrings.Sr(), as the edit button beside the preset combo in
			// row 3, but with its own handler.
			Button edit = h.BuildActionButton(UiStrings.Sr());
			edit.Click += h.OnPresetSectionEditClick;
			edit.Margin = new Thickness(0, 4, 0, 0);
			stack.Children.Add(edit);
			return stack;
		}

		/// <summary>
		/// Content of the display section: unit choice, price line mode, order label options with
		/// two percent pills, chart toggles and news toggles.
		/// </summary>
		private UIElement CreateDisplaySettings(PanelHandlers h, FontFamily font)
		{
			StackPanel stack = new StackPanel { Margin = new Thickness(4, 0, 4, 6) };
			stack.Children.Add(h.BuildSubheader("Unit ($ / Ticks / Points)"));
			// The button captions come from DisplayUnitSuffix, the same suffixes
			// RefreshPriceLabels appends to the label values.
			h.CurrencyUnitButton = CreatePanelButton(DisplayUnitSuffix(FTPDisplayUnit.Currency), ButtonStyle, h.UnitInactiveBrush, h.OnCurrencyUnitClick);
			h.TicksUnitButton = CreatePanelButton(DisplayUnitSuffix(FTPDisplayUnit.Ticks), ButtonStyle, h.UnitInactiveBrush, h.OnTicksUnitClick);
			h.PointsUnitButton = CreatePanelButton(DisplayUnitSuffix(FTPDisplayUnit.Points), ButtonStyle, h.UnitInactiveBrush, h.OnPointsUnitClick);
			stack.Children.Add(CreatePanelColumns(h.CurrencyUnitButton, h.TicksUnitButton, h.PointsUnitButton));

			stack.Children.Add(h.BuildSubheader("Price Line"));
			// All three price line buttons start with the inactive brush; ApplyPriceLineButtons
			// runs at the end of PrepareLayout.
			h.PriceLineNoneButton = CreatePanelButton("Off", ButtonStyle, h.PriceLineInactiveBrush, h.OnPriceLineNoneClicked);
			h.PriceLineOnButton = CreatePanelButton("On", ButtonStyle, h.PriceLineInactiveBrush, h.OnPriceLineOnClicked);
			h.PriceLineFullButton = CreatePanelButton("Full Chart Width", ButtonStyle, h.PriceLineInactiveBrush, h.OnPriceLineFullClicked);
			stack.Children.Add(CreatePanelColumns(h.PriceLineNoneButton, h.PriceLineOnButton, h.PriceLineFullButton));

			stack.Children.Add(h.BuildSubheader("Order Labels"));
			stack.Children.Add(CreateToggleRow("Price Labels", font, showPriceLabels, h.OnPriceLabelsToggled));
			// Both percent labels show the current value formatted with UiStrings.MI() and
			// followed by UiStrings.Qn().
			TitleLabel = CreatePanelText(panelLabelOffsetRightPct.ToString(UiStrings.MI()) + UiStrings.Qn(), font, 12, Brushes.White);
			TitleLabel.TextAlignment = TextAlignment.Center;
			Button labelLeft = CreatePanelButton("−", ButtonStyle, h.ButtonBackground, null);
			Button labelRight = CreatePanelButton("+", ButtonStyle, h.ButtonBackground, null);
			// Each click steps the offset by 5 in the given direction. These lambdas call the
			// indicator directly instead of a handler in h.
			labelLeft.Click += (s, e) => AdjustLabelOffsetRight(-5);
			labelRight.Click += (s, e) => AdjustLabelOffsetRight(5);
			stack.Children.Add(h.CreateLabeledRow("Offset From Right (%)", CreatePanelPill(TitleLabel, labelLeft, labelRight, null)));
			SubtitleLabel = CreatePanelText(panelDragHandleOffsetPct.ToString(UiStrings.MI()) + UiStrings.Qn(), font, 12, Brushes.White);
			SubtitleLabel.TextAlignment = TextAlignment.Center;
			Button handleLeft = CreatePanelButton("−", ButtonStyle, h.ButtonBackground, null);
			Button handleRight = CreatePanelButton("+", ButtonStyle, h.ButtonBackground, null);
			handleLeft.Click += (s, e) => AdjustDragHandleOffset(-5);
			handleRight.Click += (s, e) => AdjustDragHandleOffset(5);
			stack.Children.Add(h.CreateLabeledRow("SL/TP handle offset from right edge (%)", CreatePanelPill(SubtitleLabel, handleLeft, handleRight, null)));

			stack.Children.Add(h.BuildSubheader("Chart"));
			stack.Children.Add(CreateToggleRow("Watermark", font, WmEnabled, h.OnWmEnabledToggled));
			stack.Children.Add(CreateToggleRow("Bar length by size", font, MarketBarBySize, h.OnMarketBarToggled));
			stack.Children.Add(CreateToggleRow("Count Up", font, CounterCountUp, h.SetCounterCountUp));
			// The OCO toggle starts from IsChartAttached and calls ApplyOcoEnabled, the same
			// method PrepareLayout calls once with that flag.
			stack.Children.Add(CreateToggleRow("OCO", font, IsChartAttached, h.ApplyOcoEnabled));
			ChartBorderB = new Border { Child = h.BuildInfoRow("OCO", UiStrings.C(), Color.FromRgb(64, 158, 172)) };
			stack.Children.Add(ChartBorderB);

			stack.Children.Add(h.BuildSubheader("News"));
			// The three news toggles start from the current property values and call setters on h.
			stack.Children.Add(CreateToggleRow("News Alerts", font, NewsAlertsEnabled, h.SetNewsAlerts));
			stack.Children.Add(CreateToggleRow("News Lines", font, NewsLinesEnabled, h.SetNewsLines));
			stack.Children.Add(CreateToggleRow("Red News List", font, RedNewsListEnabled, h.SetRedNewsList));
			return stack;
		}

		/// <summary>
		/// Content of the license section: the key input with its placeholder, Activate, an info
		/// line, copy-ID and a second button, the trial button and the deactivate badge.
		/// </summary>
		private UIElement CreateLicenseSettings(PanelHandlers h, FontFamily font)
		{
			StackPanel stack = new StackPanel { Margin = new Thickness(14, 0, 10, 6) };

			NoteInput = new TextBox
			{
				FontFamily = font,
				FontSize = 12,
				Height = 26,
				VerticalContentAlignment = VerticalAlignment.Center,
				Background = h.ComboBackgroundBrush,
				BorderBrush = h.ComboBorderBrush,
				Foreground = Brushes.White,
				Padding = new Thickness(4, 0, 4, 0)
			};
			NoteInput.TextChanged += h.OnPlaceholderTextChanged;
			NoteInput.KeyDown += h.OnInputKeyDown;
			// Shown over the empty input as its placeholder.
			ErrorText = CreatePanelText("License Key", font, 12, mutedBrush);
			ErrorText.Margin = new Thickness(8, 0, 0, 0);
			// Not hit-testable, so clicks on the placeholder fall through to the text box under it
			// in the same grid cell.
			ErrorText.IsHitTestVisible = false;
			Grid keyInput = new Grid { Margin = new Thickness(0, 2, 0, 4) };
			keyInput.Children.Add(NoteInput);
			keyInput.Children.Add(ErrorText);
			stack.Children.Add(keyInput);

			Button activate = h.BuildActionButton("Activate");
			activate.Click += h.OnSubmitClick;
			stack.Children.Add(activate);

			InfoText = CreatePanelText(UiStrings.C(), font, 10, mutedBrush);
			InfoText.TextWrapping = TextWrapping.Wrap;
			// The info line wraps and starts collapsed.
			InfoText.Visibility = Visibility.Collapsed;
			stack.Children.Add(InfoText);

			// Handler names differ from captions: Copy Machine ID calls OnCopySettingsClick,
			// ResetButton calls OnApplyClick, Trial calls OnSaveClick, and the deactivate button
			// calls OnRefreshClick.
			Button copyId = h.BuildActionButton("Copy Machine ID");
			copyId.Click += h.OnCopySettingsClick;
			ResetButton = h.BuildActionButton(UiStrings.OR());
			ResetButton.Click += h.OnApplyClick;
			stack.Children.Add(CreatePanelColumns(copyId, ResetButton));

			// Offered while no trial record exists (RefreshLicenseStatus).
			HelpLinkButton = h.BuildActionButton("Trial");
			HelpLinkButton.Click += h.OnSaveClick;
			HelpLinkButton.Visibility = Visibility.Collapsed;
			stack.Children.Add(HelpLinkButton);

			// Shown while a license or trial is active, with the button that removes it.
			Button deactivate = h.BuildActionButton(UiStrings.Pm());
			deactivate.Click += h.OnRefreshClick;
			// The badge hides the deactivate button, margin included, until it is shown.
			LicenseActiveBadge = new Border { Child = deactivate, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
			stack.Children.Add(LicenseActiveBadge);
			return stack;
		}

		/// <summary>
		/// The parts attached straight to the chart trader's grid: the header, the thin rule, the
		/// position and news row (ContentGrid, which also anchors the news popup), the lock status
		/// button and the bid/ask footer.
		/// </summary>
		private void PrepareHeaderParts(PanelHandlers h, FontFamily font)
		{
			// StatusText heads the top line, after the optional logo.
			StatusText = CreatePanelText(UiStrings.Dash(), font, 12, Brushes.White);
			StatusText.FontWeight = FontWeights.SemiBold;
			StatusText.Margin = new Thickness(6, 0, 6, 0);
			LowText = CreatePanelText("Locks", font, 9, h.TitleBrush);
			OpenText = CreatePanelText(UiStrings.C(), font, 10, Brushes.White);
			OpenText.Margin = new Thickness(4, 0, 0, 0);
			StackPanel guardCount = new StackPanel { Orientation = Orientation.Horizontal };
			guardCount.Children.Add(LowText);
			guardCount.Children.Add(OpenText);
			// HighBorder, the lock count badge holding LowText and OpenText, starts collapsed.
			HighBorder = new Border { Child = guardCount, Background = new SolidColorBrush(Color.FromArgb(40, 70, 158, 96)), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
			StatusDot = new Ellipse { Width = 8, Height = 8, Fill = mutedBrush, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
			StatusLabel = CreatePanelText(UiStrings.DisconnectedText(), font, 10, mutedBrush);
			LatencyText = CreatePanelText(UiStrings.PriceDash(), font, 10, mutedBrush);
			// ConnectionBorder with LatencyText, and the separate JitterText, both start
			// collapsed.
			ConnectionBorder = new Border { Child = LatencyText, CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(6, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
			JitterText = CreatePanelText(UiStrings.PriceDash(), font, 10, mutedBrush);
			JitterText.Visibility = Visibility.Collapsed;

			StackPanel topLine = new StackPanel { Orientation = Orientation.Horizontal };
			// CreateIconImage may return null; the top line then starts directly with StatusText.
			FrameworkElement logo = CreateIconImage(16);
			if (logo != null)
				topLine.Children.Add(logo);
			topLine.Children.Add(StatusText);
			topLine.Children.Add(HighBorder);
			topLine.Children.Add(StatusDot);
			topLine.Children.Add(StatusLabel);
			topLine.Children.Add(ConnectionBorder);
			topLine.Children.Add(JitterText);

			// ClockText starts with nameKey; FooterLinkText beside it starts collapsed with a hand
			// cursor.
			ClockText = CreatePanelText(nameKey, font, 10, mutedBrush);
			FooterLinkText = CreatePanelText(UiStrings.C(), font, 10, mutedBrush);
			FooterLinkText.Margin = new Thickness(8, 0, 0, 0);
			FooterLinkText.Cursor = Cursors.Hand;
			FooterLinkText.Visibility = Visibility.Collapsed;
			// The trial line leads to the license section of the settings tab.
			ActionInvoker toLicense = new ActionInvoker();
			// ActionInvoker turns the mouse-up on the link into a call of h.SelectAndFocus.
			toLicense.OnInvoke = h.SelectAndFocus;
			FooterLinkText.MouseLeftButtonUp += toLicense.InvokeOnClick;
			StackPanel licenseLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
			licenseLine.Children.Add(ClockText);
			licenseLine.Children.Add(FooterLinkText);

			StackPanel header = new StackPanel();
			header.Children.Add(topLine);
			header.Children.Add(licenseLine);
			HeaderBorder = new Border { Child = header, Padding = new Thickness(6, 4, 6, 4) };

			// Position and today's result on the left, the red news badge on the right.
			PositionText = CreatePanelText(UiStrings.FlatLabel(), font, 12, mutedBrush);
			PositionText.FontWeight = FontWeights.SemiBold;
			AverageText = CreatePanelText(UiStrings.Dash(), font, 12, mutedBrush);
			AverageText.Margin = new Thickness(8, 0, 0, 0);
			// TargetText starts with the no-account text; StopText sits beside it on the result
			// line.
			TargetText = CreatePanelText(UiStrings.NoAccountText(), font, 10, mutedBrush);
			StopText = CreatePanelText(UiStrings.C(), font, 10, mutedBrush);
			StopText.Margin = new Thickness(6, 0, 0, 0);
			StackPanel positionLine = new StackPanel { Orientation = Orientation.Horizontal };
			positionLine.Children.Add(PositionText);
			positionLine.Children.Add(AverageText);
			StackPanel resultLine = new StackPanel { Orientation = Orientation.Horizontal };
			resultLine.Children.Add(TargetText);
			resultLine.Children.Add(StopText);
			StackPanel position = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
			position.Children.Add(positionLine);
			position.Children.Add(resultLine);

			// HoverTextA starts as PL_NO_NEWS_TEXT; HoverTextB sits in the red rounded bubble
			// beside it.
			HoverTextA = CreatePanelText(PL_NO_NEWS_TEXT, font, 11, mutedBrush);
			HoverBorderC = new Border { Child = HoverTextA, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 1) };
			HoverTextB = CreatePanelText(UiStrings.C(), font, 9, Brushes.White);
			HoverBorderD = new Border { Child = HoverTextB, Background = new SolidColorBrush(Color.FromRgb(192, 57, 43)), CornerRadius = new CornerRadius(6), Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
			StackPanel badge = new StackPanel { Orientation = Orientation.Horizontal };
			badge.Children.Add(HoverBorderC);
			badge.Children.Add(HoverBorderD);
			// The whole badge starts collapsed and takes clicks anywhere because of its
			// Transparent background; OnNewsBadgeClicked handles them.
			HoverBorderB = new Border { Child = badge, Cursor = Cursors.Hand, Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0), Visibility = Visibility.Collapsed };
			HoverBorderB.MouseLeftButtonUp += h.OnNewsBadgeClicked;

			// Star, then Auto: the position block takes whatever width the news badge leaves.
			ContentGrid = new Grid();
			ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			Grid.SetColumn(position, 0);
			ContentGrid.Children.Add(position);
			Grid.SetColumn(HoverBorderB, 1);
			ContentGrid.Children.Add(HoverBorderB);

			// Today's red news, filled by RebuildNewsList and opened from the badge.
			NewsListPanel = new StackPanel();
			// The list scrolls once its content passes 260 pixels of height.
			NewsListBorder = new Border
			{
				Child = new ScrollViewer { Content = NewsListPanel, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
				Background = new SolidColorBrush(Color.FromRgb(12, 14, 22)),
				BorderBrush = new SolidColorBrush(Color.FromRgb(122, 44, 44)),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(4),
				Padding = new Thickness(4)
			};
			// Placement Top opens the list above ContentGrid. StaysOpen false closes it on a click
			// outside, and AllowsTransparency lets the rounded border corners show.
			NewsListPopup = new Popup { Child = NewsListBorder, PlacementTarget = ContentGrid, Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true };
			NewsListPopup.Closed += h.OnNewsPopupClosed;
			// The popup is added to ContentGrid's children, so it comes and goes with that grid in
			// the element tree.
			ContentGrid.Children.Add(NewsListPopup);

			// The lock status button calls the indicator's OnLockButtonClick, not a handler in h.
			CollapseButton = CreatePanelButton(UiStrings.C(), HeaderStyle, h.ActiveBrush, OnLockButtonClick);
			CollapseButton.MinHeight = 34;

			// BuildMetricBorder hands out two text blocks for each box: TitleText and SubtitleText
			// for the bid, VersionText and FooterText for the ask.
			TopBorder = BuildMetricBorder(UiStrings.BidLabel(), Color.FromRgb(224, 90, 90), bidBrush, out TitleText, out SubtitleText);
			BottomBorder = BuildMetricBorder("ASK", Color.FromRgb(90, 190, 120), askBrush, out VersionText, out FooterText);
			CopyrightText = CreatePanelText(UiStrings.SpreadUnavailable(), font, 10, mutedBrush);
			CopyrightText.HorizontalAlignment = HorizontalAlignment.Center;
			Grid market = CreatePanelColumns(TopBorder, BottomBorder);
			StackPanel footer = new StackPanel();
			footer.Children.Add(market);
			footer.Children.Add(CopyrightText);
			FooterBorder = new Border { Child = footer, Padding = new Thickness(2, 2, 2, 2) };
		}

		#endregion

		#region Panel helpers

		/// <summary>
		/// Needs overlayGrid to exist; every Prepare method runs after PrepareLayout creates it.
		/// </summary>
		private void PlaceInOverlay(UIElement element, int row, int column, int columnSpan)
		{
			Grid.SetRow(element, row);
			Grid.SetColumn(element, column);
			Grid.SetColumnSpan(element, columnSpan);
			overlayGrid.Children.Add(element);
		}

		/// <summary>
		/// The tab is a Border with a Transparent background and a hand cursor, so the whole
		/// rounded area takes the click; its label starts in mutedBrush.
		/// </summary>
		private Border CreatePanelTab(string text, FontFamily font, int column, out TextBlock label)
		{
			label = new TextBlock { Text = text, FontFamily = font, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = mutedBrush };
			Border tab = new Border { Child = label, CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 5, 4, 5), Margin = new Thickness(1, 0, 1, 0), Background = Brushes.Transparent, Cursor = Cursors.Hand };
			Grid.SetColumn(tab, column);
			return tab;
		}

		/// <summary>
		/// Every panel text is vertically centred, which keeps mixed font sizes lined up in one
		/// row.
		/// </summary>
		private TextBlock CreatePanelText(string text, FontFamily font, double size, Brush foreground)
		{
			return new TextBlock { Text = text, FontFamily = font, FontSize = size, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center };
		}

		/// <summary>A two-line button caption: the action and a live price under it.</summary>
		private StackPanel CreatePanelCaption(string text, TextBlock price, FontFamily font)
		{
			StackPanel caption = new StackPanel();
			caption.Children.Add(new TextBlock { Text = text, FontFamily = font, HorizontalAlignment = HorizontalAlignment.Center });
			price.HorizontalAlignment = HorizontalAlignment.Center;
			caption.Children.Add(price);
			return caption;
		}

		/// <summary>
		/// Every panel button gets white text, no border, a margin of 2 and MinHeight 26. Content
		/// may be a string or an element, such as the two-line caption. A null click leaves the
		/// button without a Click handler.
		/// </summary>
		private Button CreatePanelButton(object content, Style style, Brush background, RoutedEventHandler click)
		{
			Button button = new Button
			{
				Content = content,
				Style = style,
				Background = background,
				Foreground = Brushes.White,
				BorderThickness = new Thickness(0),
				Margin = new Thickness(2),
				MinHeight = 26
			};
			if (click != null)
				button.Click += click;
			return button;
		}

		/// <summary>Lays the elements side by side in equal columns.</summary>
		private Grid CreatePanelColumns(params UIElement[] elements)
		{
			// Each element gets its own equal star column, so three elements take a third of the
			// width each. An element that already has a parent cannot be added here.
			Grid grid = new Grid();
			for (int i = 0; i < elements.Length; i++)
			{
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				Grid.SetColumn(elements[i], i);
				grid.Children.Add(elements[i]);
			}
			return grid;
		}

		/// <summary>A "− value +" pill with new step buttons, as PanelHandlers.MakeInput draws it.</summary>
		private Border CreatePanelPill(PanelHandlers h, TextBlock value, RoutedEventHandler down, RoutedEventHandler up, MouseWheelEventHandler wheel)
		{
			// These step buttons use h.ButtonForeground, not the white that CreatePanelButton
			// sets.
			Button minus = new Button { Content = "−", Style = h.ButtonStyle, Background = h.ButtonBackground, Foreground = h.ButtonForeground, BorderThickness = new Thickness(0), Margin = new Thickness(0) };
			Button plus = new Button { Content = "+", Style = h.ButtonStyle, Background = h.ButtonBackground, Foreground = h.ButtonForeground, BorderThickness = new Thickness(0), Margin = new Thickness(0) };
			minus.Click += down;
			plus.Click += up;
			return CreatePanelPill(value, minus, plus, wheel);
		}

		/// <summary>A "− value +" pill around the given buttons; the wheel handler sits on the whole pill.</summary>
		private Border CreatePanelPill(TextBlock value, Button minus, Button plus, MouseWheelEventHandler wheel)
		{
			// Margins and MinHeight are reset so that buttons made by CreatePanelButton, which
			// sets 2 and 26, fit inside the 28-pixel pill.
			minus.Margin = new Thickness(0);
			plus.Margin = new Thickness(0);
			minus.MinHeight = 0;
			plus.MinHeight = 0;
			Grid inputWrap = new Grid { Margin = new Thickness(0, 2, 0, 2) };
			// Fixed 20-pixel columns for − and +, with the value between them at least 40 pixels
			// wide.
			inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
			inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 40 });
			inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
			Grid.SetColumn(minus, 0);
			inputWrap.Children.Add(minus);
			Grid.SetColumn(value, 1);
			inputWrap.Children.Add(value);
			Grid.SetColumn(plus, 2);
			inputWrap.Children.Add(plus);
			Border pill = new Border
			{
				Background = new SolidColorBrush(Color.FromArgb(220, 18, 20, 32)),
				CornerRadius = new CornerRadius(4),
				Height = 28,
				Margin = new Thickness(2),
				Child = inputWrap
			};
			// The wheel handler sits on the whole pill, so scrolling over the buttons or over the
			// value both step it.
			if (wheel != null)
				pill.MouseWheel += wheel;
			return pill;
		}

		/// <summary>
		/// Writes a value into a row built by PanelHandlers.BuildStepperRow: its pill is the
		/// row's Border and the value label the pill's TextBlock.
		/// </summary>
		private static void SetStepperValue(Grid row, int value)
		{
			// Each step may yield null; a missing pill, grid or label leaves the row unchanged
			// without an error. OfType<TextBlock> skips the − and + buttons, so the first
			// TextBlock is the value.
			Border pill = row == null ? null : row.Children.OfType<Border>().FirstOrDefault();
			Grid inputWrap = pill == null ? null : pill.Child as Grid;
			TextBlock label = inputWrap == null ? null : inputWrap.Children.OfType<TextBlock>().FirstOrDefault();
			if (label != null)
				label.Text = value.ToString();
		}

		/// <summary>
		/// A combo in the panel's colours. The drop-down's borders take the background each time
		/// it is opened or clicked (ComboBoxStyler), and its selected row takes the separator colour.
		/// </summary>
		private ComboBox CreateStyledComboBox(FontFamily font, SolidColorBrush background, SolidColorBrush border, SolidColorBrush separator)
		{
			ComboBox combo = new ComboBox
			{
				FontFamily = font,
				FontSize = 11,
				Height = 26,
				Margin = new Thickness(2),
				Background = background,
				BorderBrush = border,
				BorderThickness = new Thickness(1),
				Foreground = Brushes.White,
				VerticalContentAlignment = VerticalAlignment.Center
			};
			// Overriding SystemColors.HighlightBrushKey in the combo's resources changes the
			// highlight colour only for this combo and its items.
			combo.Resources[SystemColors.HighlightBrushKey] = separator;
			// One styler per combo holds the combo and its item background; both opening the
			// drop-down and a left click run the styling.
			ComboBoxStyler styler = new ComboBoxStyler();
			styler.ComboBox = combo;
			styler.ItemBackground = background;
			styler.OnClick = styler.StyleDropDown;
			combo.DropDownOpened += styler.HandleOpened;
			combo.PreviewMouseLeftButtonDown += styler.HandleClick;
			return combo;
		}

		#endregion

		#region Chart trader sync

		/// <summary>
		/// Pushes the panel's quantity to Chart Trader: the native quantity spinner, or the first
		/// chart-trader text box holding a whole number. The reverse of SyncChartControls; it does
		/// nothing while that sync is writing the box.
		/// </summary>
		private void ApplyQuantityToChart()
		{
			// suppressSync true means a sync is already writing, and writing here would start
			// another round.
			if (quantityBox == null || chartTrader == null || suppressSync)
				return;
			int qty;
			// Only a positive whole number is pushed; "", "abc", "1.5", "0" and "-2" all return
			// here.
			if (!int.TryParse(quantityBox.Text, out qty) || qty <= 0)
				return;
			IntegerInputValidator inputValidator = new IntegerInputValidator();
			inputValidator.Owner = this;
			try
			{
				// Set before the first write, so change events raised by the native control do not
				// feed back into this method. The finally block resets it even when a write
				// throws.
				suppressSync = true;
				// Chart Trader's QuantityUpDown is preferred, and the first one found in the tree
				// is used.
				QuantityUpDown nativeQuantity = AllOfType<QuantityUpDown>(chartTrader).FirstOrDefault();
				if (nativeQuantity != null)
				{
					// Written only when the value differs, so an equal value raises no change
					// event.
					if (nativeQuantity.Value != qty)
						nativeQuantity.Value = qty;
				}
				else
				{
					// Fallback: the first text box in Chart Trader that holds a whole number and
					// is not the panel's own quantityBox.
					TextBox nativeBox = AllOfType<TextBox>(chartTrader).FirstOrDefault(inputValidator.IsValidIntegerInput);
					if (nativeBox != null && nativeBox.Text != qty.ToString())
						nativeBox.Text = qty.ToString();
				}
			}
			catch { }
			finally
			{
				suppressSync = false;
			}
		}

		#endregion

		#region Price labels

		/// <summary>
		/// Rebuilds labelItems, the on-chart labels of this instrument's working stop and limit
		/// orders, measured from the open position's average price. priceLabelsKey keys the last
		/// build: nothing is rebuilt while the position and its orders are unchanged, and with no
		/// open position the labels are emptied once and the key holds UiStrings.mP().
		/// </summary>
		private void RefreshPriceLabels()
		{
			// Uses the account field when it is set, otherwise FindAccount; with no account or no
			// instrument there is no position.
			Account acct = account ?? FindAccount();
			// The first position that IsOpenPositionSafe accepts is used.
			Position position = acct == null || Instrument == null ? null : acct.Positions.FirstOrDefault(IsOpenPositionSafe);
			if (position == null)
			{
				// The reset happens only once: while there is no position, later calls find the
				// key already at UiStrings.mP() and allocate nothing.
				if (priceLabelsKey != UiStrings.mP())
				{
					priceLabelsKey = UiStrings.mP();
					labelItems = new List<ColorLabel>();
				}
				return;
			}

			List<Order> orders;
			// The order collection is locked while it is filtered. ToList copies the matches, so
			// the loops below work on a snapshot outside the lock.
			lock (acct.Orders)
			{
				// Keeps active stop and limit orders on this chart's instrument, matched by
				// FullName.
				orders = acct.Orders.Where(o => o.Instrument != null && o.Instrument.FullName == Instrument.FullName
					&& DelegateCache.Instance.IsActiveOrder(o) && DelegateCache.Instance.IsStopOrLimit(o)).ToList();
			}

			// The key joins side, quantity and average price, then each order's id, quantity,
			// limit price and stop price, for example "Long|2|4500.25|A1:2:4510:0". A change in
			// any of these makes the key differ and forces a rebuild.
			string key = position.MarketPosition.ToString() + "|" + position.Quantity.ToString() + "|" + position.AveragePrice.ToString();
			foreach (Order o in orders)
				key += "|" + o.OrderId + ":" + o.Quantity.ToString() + ":" + o.LimitPrice.ToString() + ":" + o.StopPrice.ToString();
			if (key == priceLabelsKey)
				return;
			// Stored before building, so each change leads to exactly one rebuild.
			priceLabelsKey = key;

			bool isLong = position.MarketPosition == MarketPosition.Long;
			double tickValue = GetTickValue();
			List<ColorLabel> labels = new List<ColorLabel>();
			foreach (Order o in orders)
			{
				bool isStop = o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit;
				// Stops are measured at their stop price, limits at their limit price.
				double price = isStop ? o.StopPrice : o.LimitPrice;
				// An order on the side opposite the position closes it: its stop is the SL and
				// its limit the PT. Any other order is a generic stop or limit.
				bool isExit = isLong ? o.OrderAction == OrderAction.Sell : o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover;
				// The distance is signed so that profit is positive on either side. A long at
				// 4500.00 with a sell stop at 4495.00 gives -5.00; a short at 4500.00 with a buy
				// limit at 4490.00 gives +10.00. isExit above reads as isLong ? Sell : (Buy or
				// BuyToCover).
				double distance = isLong ? price - position.AveragePrice : position.AveragePrice - price;
				// With a TickSize of 0 or less, the tick count is 0 instead of a division by zero.
				double ticks = TickSize > 0 ? distance / TickSize : 0;
				// A zero distance counts as plus.
				string sign = distance >= 0 ? UiStrings.PlusSign() : UiStrings.MinusSign();

				List<string> parts = new List<string>();
				if (PriceLabelShowPrice)
					parts.Add(Instrument.MasterInstrument.FormatPrice(price));
				// The money value is ticks times tick value times quantity, shown unsigned after
				// the sign chosen above. For example, -20 ticks at 12.5 per tick on 2 contracts
				// gives the minus sign and 500.
				if (PriceLabelShowCurrency)
					parts.Add(sign + Math.Abs(ticks * tickValue * o.Quantity).ToString(UiStrings.PriceFormat()) + DisplayUnitSuffix(FTPDisplayUnit.Currency));
				if (PriceLabelShowTicks)
					parts.Add(sign + Math.Abs(ticks).ToString(UiStrings.TicksFormat()) + DisplayUnitSuffix(FTPDisplayUnit.Ticks));
				if (PriceLabelShowPoints)
					parts.Add(sign + Math.Abs(distance).ToString(UiStrings.PriceFormat()) + DisplayUnitSuffix(FTPDisplayUnit.Points));
				if (PriceLabelShowQty)
					parts.Add(o.Quantity.ToString() + UiStrings.ContractsSuffix());

				// Only exit orders get a prefix: a stop on the closing side reads "SL: " and a
				// limit "PT: ". Other orders get no SL or PT prefix.
				string prefix = !isExit ? UiStrings.C() : isStop ? "SL: " : "PT: ";
				// The tint follows the same two choices: the SL or PT colour for exits, the
				// generic stop or limit colour otherwise.
				labels.Add(new ColorLabel
				{
					Price = price,
					Caption = prefix + string.Join(" ", parts),
					Tint = isExit ? (isStop ? colorSLColor : colorPTColor) : (isStop ? colorStopColor : colorLimitColor)
				});
			}
			// The finished list replaces labelItems in one assignment. The previous list is left
			// untouched, so code still holding it never sees a half-built list.
			labelItems = labels;
		}

		#endregion
	}
}
