/*
 * Builds a floating editor for five bracket presets, submits entry orders with optional per-level
 * bracket handling, and builds the indicator's panel inside the chart's ChartTrader, retrying when
 * that fails. SubmitOrder runs three checks in order before it creates the entry order: the symbol
 * lock, a DCA rule and a position limit. When BuildTargetLevels returns levels, CreateFillHandler
 * subscribes a FillHandlerContext to OrderUpdate and queues its detach action. CreateWPFControls
 * reposts itself to a dispatcher while the chart, ChartTrader or its grid is unreachable.
 * HandleError and ScheduleRetry bound the retries with ColumnIndex and RowIndex.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using UiStrings = Localization.UiStrings;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
		private void OpenBracketPresetEditor()
		{
			var form = new DialogContext();
			form.Indicator = this;

			// Only one editor is open at a time. If the window stored in OwnerWindow is still
			// loaded, it is brought forward and the new context is dropped.
			if (OwnerWindow != null && OwnerWindow.IsLoaded)
			{
				OwnerWindow.Activate();
				return;
			}

			// Opens on the slot matching ActiveOrderCount when that is 1 to 5, otherwise on slot
			// 1. For example, ActiveOrderCount 0 or 7 gives slot 1.
			form.SelectedSlot = ActiveOrderCount >= 1 && ActiveOrderCount <= 5 ? ActiveOrderCount : 1;

			// A null preset for the chosen slot aborts before any window is built.
			BracketData settings = GetBracketData(form.SelectedSlot);
			if (settings == null)
				return;

			// -- Theme --
			var bgDark = new SolidColorBrush(Color.FromRgb(12, 14, 22));
			var bgCard = new SolidColorBrush(Color.FromRgb(20, 26, 46));
			form.InputBackgroundBrush = new SolidColorBrush(Color.FromRgb(22, 27, 46));
			form.ActiveBrush = new SolidColorBrush(Color.FromRgb(58, 66, 102));
			form.LabelBrush = new SolidColorBrush(Color.FromRgb(142, 147, 168));
			form.InvalidLabelBrush = new SolidColorBrush(Color.FromRgb(110, 115, 134));
			var accentGreen = new SolidColorBrush(Color.FromRgb(18, 112, 60));
			var activeRowBg = new SolidColorBrush(Color.FromRgb(26, 30, 48));
			form.AccentBrush = new SolidColorBrush(Color.FromRgb(36, 58, 92));
			form.SlotButtonBrush = new SolidColorBrush(Color.FromRgb(26, 30, 48));

			form.DialogWindow = new Window
			{
				Title = UiStrings.Sr(),
				Width = 300,
				SizeToContent = SizeToContent.Height,
				Topmost = true,
				ResizeMode = ResizeMode.NoResize,
				WindowStyle = WindowStyle.None,
				Background = bgDark,
				BorderBrush = form.ActiveBrush,
				BorderThickness = new Thickness(1)
			};

			// With a chart window as owner, the borderless Topmost dialog is centred on the chart.
			// Without ChartControl it is centred on the screen.
			Window ownerWindow = ChartControl != null ? Window.GetWindow(ChartControl) : null;
			if (ownerWindow != null)
			{
				form.DialogWindow.Owner = ownerWindow;
				form.DialogWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			else
			{
				form.DialogWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}

			System.Func<string, TextBlock> fnlabel = form.CreateLabel;
			System.Func<string, TextBox> fnbox = form.CreateTextBox;

			// -- Build grid rows --
			form.RootGrid = new Grid();
			// Nine auto-height rows: 0 slot buttons, 1 header, 2 name, 3 first value, 4 column
			// captions, 5 to 7 paired value rows, 8 Cancel and Save.
			for (int i = 0; i < 9; i++)
				form.RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			// -- ID button grid (5 equal columns) --
			var idGrid = new Grid { Margin = new Thickness(4, 4, 4, 0) };
			for (int i = 0; i < 5; i++)
				idGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			form.Buttons = new Button[5];
			Grid.SetRow(idGrid, 0);
			Grid.SetColumnSpan(idGrid, 3);
			form.RootGrid.Children.Add(idGrid);

			// -- Header area --
			var headerBorder = new Border
			{
				Background = bgCard,
				Height = 30
			};
			form.TitleBlock = new TextBlock
			{
				Text = UiStrings.SS() + form.SelectedSlot,
				Foreground = Brushes.White,
				FontSize = 12,
				FontWeight = FontWeights.SemiBold,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(8, 0, 0, 0)
			};
			headerBorder.Child = form.TitleBlock;
			Grid.SetRow(headerBorder, 1);
			Grid.SetColumnSpan(headerBorder, 3);
			form.RootGrid.Children.Add(headerBorder);

			// The boxes are seeded from the starting slot's BracketData. Later slot switches go
			// through form.ShowSlot, which is assigned to OnSlotSelected below.
			form.NameBox = fnbox(settings.Name);
			form.StopTicksBox = fnbox(settings.StopTicks.ToString());
			form.T1TicksBox = fnbox(settings.T1Ticks.ToString());
			form.T1QtyBox = fnbox(settings.T1Qty.ToString());
			form.T2TicksBox = fnbox(settings.T2Ticks.ToString());
			form.T2QtyBox = fnbox(settings.T2Qty.ToString());
			form.T3TicksBox = fnbox(settings.T3Ticks.ToString());
			form.T3QtyBox = fnbox(settings.T3Qty.ToString());

			// -- Name row --
			var nameGrid = new Grid();
			// The label column is a fixed 100 px, the same first column used by the first-value
			// row and the captions row.
			nameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
			nameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			var nameLabel = fnlabel(UiStrings.Mf());
			Grid.SetColumn(nameLabel, 0);
			nameGrid.Children.Add(nameLabel);
			Grid.SetColumn(form.NameBox, 1);
			nameGrid.Children.Add(form.NameBox);
			Grid.SetRow(nameGrid, 2);
			Grid.SetColumnSpan(nameGrid, 3);
			form.RootGrid.Children.Add(nameGrid);

			// -- First value row --
			var stopGrid = new Grid();
			stopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
			stopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			var stopLabel = fnlabel(UiStrings.Ss());
			Grid.SetColumn(stopLabel, 0);
			stopGrid.Children.Add(stopLabel);
			Grid.SetColumn(form.StopTicksBox, 1);
			stopGrid.Children.Add(form.StopTicksBox);
			Grid.SetRow(stopGrid, 3);
			Grid.SetColumnSpan(stopGrid, 3);
			form.RootGrid.Children.Add(stopGrid);

			// -- Labels row --
			var labelsGrid = new Grid();
			// After the 100 px label column come two equal star columns, so the two captions share
			// the remaining width evenly.
			labelsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
			labelsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			labelsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			var ptLabel = new TextBlock
			{
				Text = UiStrings.ST(),
				Foreground = form.LabelBrush,
				FontSize = 10,
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(2)
			};
			var slLabel = new TextBlock
			{
				Text = UiStrings.St(),
				Foreground = form.LabelBrush,
				FontSize = 10,
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(2)
			};
			Grid.SetColumn(ptLabel, 1);
			labelsGrid.Children.Add(ptLabel);
			Grid.SetColumn(slLabel, 2);
			labelsGrid.Children.Add(slLabel);
			Grid.SetRow(labelsGrid, 4);
			Grid.SetColumnSpan(labelsGrid, 3);
			form.RootGrid.Children.Add(labelsGrid);

			// -- Paired value rows --
			System.Action<TextBlock, TextBox, TextBox, int> addRow = form.AddRow;

			var firstRowLabel = fnlabel(UiStrings.SU());
			// The last argument is the root grid row; the three pairs go into rows 5, 6 and 7.
			addRow(firstRowLabel, form.T1TicksBox, form.T1QtyBox, 5);

			var secondRowLabel = fnlabel(UiStrings.Su());
			addRow(secondRowLabel, form.T2TicksBox, form.T2QtyBox, 6);

			var thirdRowLabel = fnlabel(UiStrings.SV());
			addRow(thirdRowLabel, form.T3TicksBox, form.T3QtyBox, 7);

			System.Action<TextBox, TextBlock, TextBox> bindValidation = form.BindValidation;
			// Validation is bound only for the second and third pairs; the first pair gets none.
			bindValidation(form.T2QtyBox, secondRowLabel, form.T2TicksBox);
			bindValidation(form.T3QtyBox, thirdRowLabel, form.T3TicksBox);

			form.OnSlotSelected = form.ShowSlot;

			// Slot numbers are 1-based while form.Buttons is 0-based. The button for slot 3 is
			// stored at index 2 and placed in column 2.
			for (int id = 0; id < 5; id++)
			{
				var slot = new SlotButtonContext();
				slot.Form = form;
				// Each button gets its own SlotButtonContext, so its click handler knows which
				// slot it stands for.
				slot.SlotIndex = id + 1;
				var btn = new Button
				{
					Content = slot.SlotIndex.ToString(),
					Style = CreateSizedButtonStyle(11),
					Height = 22,
					Background = (slot.SlotIndex == slot.Form.SelectedSlot) ? slot.Form.AccentBrush : slot.Form.SlotButtonBrush,
					Foreground = Brushes.White,
					BorderThickness = new Thickness(0),
					Margin = new Thickness(slot.SlotIndex == 1 ? 0 : 2, 0, 0, 0),
					Cursor = System.Windows.Input.Cursors.Hand
				};
				btn.Click += slot.OnClick;
				Grid.SetColumn(btn, id);
				idGrid.Children.Add(btn);
				slot.Form.Buttons[id] = btn;
			}

			// -- Button row --
			var buttonPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(6)
			};
			var cancelButton = new Button
			{
				Content = UiStrings.PB(),
				Width = 80,
				Height = 26,
				Background = activeRowBg,
				Foreground = Brushes.White,
				BorderThickness = new Thickness(0),
				Margin = new Thickness(4, 0, 0, 0),
				Cursor = System.Windows.Input.Cursors.Hand
			};
			var saveButton = new Button
			{
				Content = UiStrings.Sv(),
				Width = 80,
				Height = 26,
				Background = accentGreen,
				Foreground = Brushes.White,
				BorderThickness = new Thickness(0),
				Margin = new Thickness(4, 0, 0, 0),
				Cursor = System.Windows.Input.Cursors.Hand
			};
			buttonPanel.Children.Add(cancelButton);
			buttonPanel.Children.Add(saveButton);
			Grid.SetRow(buttonPanel, 8);
			Grid.SetColumnSpan(buttonPanel, 3);
			form.RootGrid.Children.Add(buttonPanel);

			cancelButton.Click += form.OnCancelClick;
			saveButton.Click += form.OnSaveClick;

			form.DialogWindow.Content = form.RootGrid;
			form.DialogWindow.Closed += form.OnClosed;
			// Storing the window here lets the next call to this method find the open editor.
			// form.OnClosed is hooked to the window's Closed event.
			OwnerWindow = form.DialogWindow;
			// Show is non-modal, so the chart stays usable while the editor is open.
			form.DialogWindow.Show();
		}

		private void SubmitOrder(
			Account account,
			OrderAction orderAction,
			OrderType orderType,
			double requestedPrice,
			int quantity,
			TimeInForce timeInForce,
			string oco,
			string name)
		{

			// Without the symbol lock, nothing is sent; only the license status is reported.
			if (!IsSymbolLocked)
			{
				ReportLicenseStatus(UiStrings.RY());
				return;
			}

			// Only Buy maps to Long for the two block checks; every other action maps to Short.
			MarketPosition requestedPosition = orderAction == OrderAction.Buy
				? MarketPosition.Long
				: MarketPosition.Short;

			// Each block prints its reason, shows it as a message and starts its own flash, then
			// returns without sending.
			if (TryGetDcaBlock(requestedPosition, out string dcaBlockReason))
			{
				Print(dcaBlockReason);
				PrintMessage(dcaBlockReason);
				StartDcaFlash();
				return;
			}
			if (TryGetPositionLimitBlock(requestedPosition, quantity, out string positionBlockReason))
			{
				Print(positionBlockReason);
				PrintMessage(positionBlockReason);
				StartPositionFlash();
				return;
			}

			// Only the price field that the order type uses receives requestedPrice. A Limit at
			// 4500.25 sends limit 4500.25 and stop 0, while a Market order sends 0 for both.
			double effectiveLimitPrice = orderType == OrderType.Limit ? requestedPrice : 0;
			double effectiveStopPrice = orderType == OrderType.StopMarket ? requestedPrice : 0;
			// The list is built from quantity. An empty list skips bracket handling and only
			// prints the order details.
			List<double[]> extraLevels = BuildTargetLevels(quantity);

			Order mainOrder = account.CreateOrder(
				Instrument,
				orderAction,
				orderType,
				timeInForce,
				quantity,
				effectiveLimitPrice,
				effectiveStopPrice,
				oco ?? UiStrings.C(),
				name,
				null);

			Action<Order> bracketHandler = null;
			// Unlike the block checks above, BuyToCover counts as the buy side when choosing the
			// bracket direction.
			bool isBuy = orderAction == OrderAction.Buy
				|| orderAction == OrderAction.BuyToCover;
			if (extraLevels.Count > 0)
			{
				// CreateFillHandler subscribes to OrderUpdate before Submit below, so updates that
				// arrive right after submission reach the handler.
				bracketHandler = CreateFillHandler(
					account,
					mainOrder,
					requestedPrice,
					isBuy,
					extraLevels);
			}
			else
			{
				Print(UiStrings.SW()
					+ orderAction + UiStrings.mu() + orderType
					+ UiStrings.qt() + quantity + UiStrings.Sw());
			}

			account.Submit(new[] { mainOrder });

			if (VerboseLog)
				Print(
					UiStrings.Rz() + name
					+ UiStrings.Mo() + orderAction + UiStrings.mu() + orderType
					+ UiStrings.Rg() + requestedPrice.ToString(UiStrings.mN()) + UiStrings.qt() + quantity
					+ UiStrings.SX() + extraLevels.Count
					+ (string.IsNullOrEmpty(oco) ? UiStrings.C() : UiStrings.RU() + oco));

			if (bracketHandler != null)
			{
				try
				{
					// Called once with the just-submitted order. An exception is only printed and
					// does not cancel the order already sent.
					bracketHandler(mainOrder);
				}
				catch (Exception bracketEx)
				{
					Print(UiStrings.Sx() + bracketEx.Message);
				}
			}
		}

		/// <summary>
		/// Packs the parent order, levels, account and direction into a FillHandlerContext that
		/// outlives this call through its delegates and the OrderUpdate subscription.
		/// </summary>
		private Action<Order> CreateFillHandler(
			Account account,
			Order mainOrder,
			double requestedRefPrice,
			bool isBuy,
			List<double[]> levels)
		{
			var handler = new FillHandlerContext();
			handler.ParentOrder = mainOrder;
			// requestedRefPrice is kept as the fallback reference price for the levels.
			handler.FallbackPrice = requestedRefPrice;
			handler.Strategy = this;
			handler.Levels = levels;
			handler.IsLong = isBuy;
			handler.Account = account;
			handler.LevelCount = handler.Levels.Count;
			// Each target level gets one slot in StopOrders and one in TargetOrders, so all three
			// sizes match.
			handler.StopOrders = new Order[handler.LevelCount];
			handler.TargetOrders = new Order[handler.LevelCount];
			handler.LastFilledQuantity = 0;
			// Each handler gets its own lock object, separate from ordersLock.
			handler.SyncRoot = new object();

			handler.OnOrderFilled = new Action<Order>(handler.HandleOrderFill);
			handler.OrderUpdatedHandler = new EventHandler<OrderEventArgs>(handler.OnOrderUpdated);
			handler.OnDone = new Action(handler.Detach);

			// handler.Detach is queued in pendingActions under ordersLock before the OrderUpdate
			// subscription is added.
			lock (ordersLock)
			{
				pendingActions.Add(handler.OnDone);
			}
			handler.Account.OrderUpdate += handler.OrderUpdatedHandler;

			// The returned delegate is HandleOrderFill bound to this context.
			return handler.OnOrderFilled;
		}

		/// <summary>
		/// Tries three sources in order, each inside its own try so a failure falls through: the
		/// chart window's AccountSelector, the account named by QuantityCombo's selected item, and
		/// then the first account whose connection is Connected. Returns null if none of them
		/// yields an account.
		/// </summary>
		private Account FindAccount()
		{
			if (ChartControl == null)
				return null;

			try
			{
				Window chartWindow = Window.GetWindow(ChartControl.Parent);
				AccountSelector selector = (chartWindow == null
					? null
					: NinjaTrader.NinjaScript.Extensions.FindFirst(chartWindow, UiStrings.nN())) as AccountSelector;
				if (selector?.SelectedAccount != null)
					return selector.SelectedAccount;
			}
			catch { }

			try
			{
				if (QuantityCombo?.SelectedItem != null)
				{
					string selectedAccountId = QuantityCombo.SelectedItem.ToString();
					Account selectedAccount = null;
					// Account.All is locked while it is enumerated, here and in the fallback
					// below.
					lock (Account.All)
					{
						selectedAccount = Account.All.FirstOrDefault(new AccountMatcher { AccountName = selectedAccountId }.Matches);
					}
					if (selectedAccount != null)
						return selectedAccount;
				}
			}
			catch { }

			try
			{
				lock (Account.All)
				{
					return Account.All.FirstOrDefault(a => a.Connection != null && a.Connection.Status == ConnectionStatus.Connected);
				}
			}
			catch { }

			return null;
		}

		private double GetBidPrice()
		{
			// !(BidPrice > 0) catches NaN as well as zero and negative values. It falls back to
			// the last close, or to 0 when no bars are loaded. For example, BidPrice 0 with
			// Close[0] 101.5 returns 101.5.
			if (!(BidPrice > 0))
			{
				if (Bars == null || Bars.Count <= 0)
					return 0;
				return Close[0];
			}
			return BidPrice;
		}

		private double GetAskPrice()
		{
			// This uses the same rule as GetBidPrice, applied to AskPrice.
			if (!(AskPrice > 0))
			{
				if (Bars == null || Bars.Count <= 0)
					return 0;
				return Close[0];
			}
			return AskPrice;
		}

		protected void CreateWPFControls()
		{
			if (IsTrialActive)
				return;

			// Chart handlers and mouse hooks are attached only after the chart lock succeeds.
			if (!TryLockChart())
				return;

			AttachChartHandlers();
			HookChartMouse();
			HookMouseMove();

		// If the chart window isn't reachable yet, RefreshWpfControls is queued at Background
		// priority and this pass ends.
		var chart = System.Windows.Window.GetWindow(ChartControl.Parent) as Chart;
		if (chart == null)
		{
			ChartControl.Dispatcher.InvokeAsync(new Action(RefreshWpfControls), DispatcherPriority.Background);
			return;
		}

		// IsRunning or an existing overlayGrid ends the call, so the panel is not built twice.
		if (IsRunning)
			return;

		if (overlayGrid != null)
			return;

		chartTrader = NinjaTrader.NinjaScript.Extensions.FindFirst(chart, UiStrings.SY()) as ChartTrader;
		if (chartTrader == null)
		{
			ChartControl.Dispatcher.InvokeAsync(new Action(ReloadWpfControls), DispatcherPriority.Background);
			return;
		}

		// WPF elements may only be touched on their owning thread. On a mismatch, both thread ids
		// are logged and RebuildWpfLayout is posted to ChartTrader's dispatcher.
		if (chartTrader.Dispatcher != null && !chartTrader.Dispatcher.CheckAccess())
		{
			Print(UiStrings.Sy()
				+ (chartTrader.Dispatcher.Thread?.ManagedThreadId ?? -1)
				+ UiStrings.SZ()
				+ System.Threading.Thread.CurrentThread.ManagedThreadId + UiStrings.Sz());
			chartTrader.Dispatcher.InvokeAsync(new Action(RebuildWpfLayout));
			return;
		}

		HeaderGrid = chartTrader.Content as Grid;
		if (HeaderGrid == null)
		{
			ChartControl.Dispatcher.InvokeAsync(new Action(ResetWpfControls), DispatcherPriority.Background);
			return;
		}

		// The same thread check is repeated for ChartTrader's content grid, which hands the work
		// to SyncWpfControls.
		if (HeaderGrid.Dispatcher != null && !HeaderGrid.Dispatcher.CheckAccess())
		{
			Print(UiStrings.sA()
				+ (HeaderGrid.Dispatcher.Thread?.ManagedThreadId ?? -1)
				+ UiStrings.SZ()
				+ System.Threading.Thread.CurrentThread.ManagedThreadId + UiStrings.Sz());
			HeaderGrid.Dispatcher.InvokeAsync(new Action(SyncWpfControls));
			return;
		}

		HeaderGrid.Background = backdropBrush;
		ApplyPnLDisplayUnit();
		try { HideChartButtons(); } catch { }
		try { CollapseOtherRows(); } catch { }
		FreezeBrushes();

		// Only when IsPaused is false does it flip to true and collapse the sizing and display
		// sections; otherwise these values are left as they are.
		if (!IsPaused)
		{
			IsPaused = true;
			PositionSizingEnabled = false;
			PositionSizingCollapsed = true;
			DisplayCollapsed = true;
		}

		PrepareLayout();

		NewsRowSecond = new RowDefinition { Height = new GridLength(3), MinHeight = 0.00123 };
		HeaderRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 0.00123 };
		NewsRowThird = new RowDefinition { Height = new GridLength(38), MinHeight = 0.00123 };
		FourthRow = new RowDefinition { Height = GridLength.Auto, MinHeight = 0.00123 };

		// Any earlier timer is stopped and unhooked first, so repeated builds don't leave several
		// 250 ms timers calling OnRefreshTick.
		if (refreshTimer != null)
		{
			refreshTimer.Stop();
			refreshTimer.Tick -= new EventHandler(this.OnRefreshTick);
			refreshTimer = null;
		}

		refreshTimer = new DispatcherTimer();
		refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
		refreshTimer.Tick += new EventHandler(this.OnRefreshTick);
		refreshTimer.Start();

		if (AnyNewsFeatureEnabled())
		{
			StartNewsMonitoring();
		}

		// BuildPanel runs here only when this chart tab is selected, there is no tab control, or
		// there is at most one tab.
		if (IsOwnChartSelected(chart) || chart.MainTabControl == null || chart.MainTabControl.Items.Count <= 1)
		{
			BuildPanel();
		}

		if (chart.MainTabControl != null)
		{
			// Removing the handler before adding it keeps a single subscription across rebuilds.
			chart.MainTabControl.SelectionChanged -= new System.Windows.Controls.SelectionChangedEventHandler(this.OnChartTabSelectionChanged);
			chart.MainTabControl.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnChartTabSelectionChanged);
		}

		UpdateHardLockBackground();
		// Resets the attempt counter that HandleError uses to cap retries.
		ColumnIndex = 0;
	}

	/// <summary>
	/// brushNames and brushes are parallel arrays of 21 entries. brushNames[i] is only used in log
	/// text about brushes[i], so both must keep the same order.
	/// </summary>
	private void FreezeBrushes()
		{
			int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string[] brushNames = new[]
			{
				UiStrings.sa(), UiStrings.sB(), UiStrings.sb(), UiStrings.sC(), UiStrings.sc(),
				UiStrings.sD(), UiStrings.sd(), UiStrings.sE(), UiStrings.se(), UiStrings.sF(),
				UiStrings.sf(), UiStrings.sG(), UiStrings.sg(), UiStrings.sH(), UiStrings.sh(),
				UiStrings.sI(), UiStrings.si(), UiStrings.sJ(), UiStrings.sj(), UiStrings.sK(),
				UiStrings.sk()
			};
			Brush[] brushes = new[]
			{
				AddBuyBrush, AddSellBrush, PriceLineBrush, CounterNormalColor, CounterNormalBackColor,
				CounterNormalBarColor, CounterAlertTextColor, CounterUrgentTextColor, ColorPT, ColorSL,
				ColorStop, ColorLimit, WmBrush, ColorSLHandle, ColorPTHandle, ColorDragInvalid,
				CancelPendingBrush, HardLockBackgroundBrush, NewsLinesHighImpactColor, NewsLinesMediumImpactColor, NewsLinesLowImpactColor
			};

			for (int i = 0; i < brushes.Length; i++)
			{
				// A fresh context per brush lets the dispatcher delegate act on that brush alone.
				var freezer = new BrushFreezeContext();
				freezer.Brush = brushes[i];
				if (freezer.Brush == null)
					continue;

				System.Windows.Threading.Dispatcher dispatcher = freezer.Brush.Dispatcher;
				// A brush owned by another thread can only be frozen on that thread. FreezeBrush
				// is therefore invoked through that thread's dispatcher with a one-second timeout,
				// and any failure is printed.
				if (dispatcher != null && !dispatcher.CheckAccess())
				{
					int brushThreadId = dispatcher.Thread?.ManagedThreadId ?? -1;
					Print(UiStrings.sL()
						+ brushNames[i] + UiStrings.sl()
						+ brushThreadId + UiStrings.SZ()
						+ threadId + UiStrings.sM());
					try
					{
						dispatcher.Invoke(new Action(freezer.FreezeBrush), TimeSpan.FromMilliseconds(1000));
					}
					catch (Exception invokeEx)
					{
						Print(UiStrings.sm()
							+ brushNames[i] + UiStrings.Oc() + invokeEx?.ToString());
					}
				}
				else
				{
					try
					{
						// CanFreeze skips brushes that cannot be frozen, and IsFrozen skips
						// brushes that are already frozen.
						if (freezer.Brush.CanFreeze && !freezer.Brush.IsFrozen)
							freezer.Brush.Freeze();
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Logs the error, tears down, then retries through ScheduleRetry. ColumnIndex counts
		/// failures: failures 1 to 5 are retried, and the sixth, with the counter at 6, stops
		/// retrying.
		/// </summary>
		private void HandleError(Exception ex, string starterName)
		{
			if (IsTrialActive)
				return;

			Print(UiStrings.sN()
				+ starterName + UiStrings.sn()
				+ BuildLogPrefix() + UiStrings.Mo()
				+ ex?.ToString());

			try
			{
				Teardown();
			}
			catch { }

			ColumnIndex++;
			if (ColumnIndex > 5)
			{
				Print(UiStrings.sO()
					+ ColumnIndex + UiStrings.so()
					+ starterName + UiStrings.sP());
				return;
			}

			// With ChartControl gone there is no dispatcher for the timer, so ScheduleRetry is
			// called directly and handles the wait itself.
			if (base.ChartControl == null)
			{
				ScheduleRetry(starterName);
				return;
			}

			// The retry waits 500 ms on the chart dispatcher. The timer stops on its first tick,
			// so it fires only once.
			var timer = new DispatcherTimer(DispatcherPriority.Background, base.ChartControl.Dispatcher);
			timer.Interval = TimeSpan.FromMilliseconds(500);
			timer.Tick += delegate(object sender, EventArgs args)
			{
				timer.Stop();
				try
				{
					ScheduleRetry(starterName);
				}
				catch { }
			};
			timer.Start();
		}

		private void ScheduleRetry(string reason)
		{
			if (IsTrialActive)
				return;

			// Without ChartControl, a one-shot 200 ms threading timer re-runs this method, counted
			// in RowIndex. The 41st miss, after about 8 s of waiting, prints and gives up.
			if (base.ChartControl == null)
			{
				RowIndex++;
				if (RowIndex > 40)
				{
					Print(UiStrings.sp()
						+ reason + UiStrings.sQ());
					return;
				}

				try
				{
					// The previous timer is disposed before a new one replaces it, so only one
					// poll is pending at a time.
					RefreshTimer?.Dispose();
				}
				catch { }

				RefreshTimer = new System.Threading.Timer(delegate(object state)
				{
					try
					{
						ScheduleRetry(reason);
					}
					catch { }
				}, null, 200, System.Threading.Timeout.Infinite);
				return;
			}

			// Once ChartControl is available, the poll counter resets, the timer is dropped and
			// the build is posted to the chart's UI thread.
			RowIndex = 0;
			try
			{
				RefreshTimer?.Dispose();
			}
			catch { }
			RefreshTimer = null;

			// A failed build goes to HandleError, which tears down and retries.
			base.ChartControl.Dispatcher.InvokeAsync(new Action(new ControlCreator { Owner = this, Key = reason }.CreateControlsSafely));
		}
	}
}
