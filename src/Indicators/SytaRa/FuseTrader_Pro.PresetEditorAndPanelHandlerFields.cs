/*
 * Holds nested helper classes of FuseTrader_Pro that build and run a bracket preset editor dialog,
 * keep per-handler state for WPF events and account order updates, and build and drive the
 * settings panel. In the dialog, ShowSlot copies a slot's BracketData into the text boxes,
 * FieldValidator instances recolor labels as the user types, and OnSaveClick parses, clamps and
 * stores the values back through the indicator. FillHandlerContext follows one parent order: as
 * its filled quantity grows, it splits that quantity across bracket levels and submits or enlarges
 * stop and target orders, and it calls OnDone once the parent is filled, cancelled or rejected.
 * PanelHandlers builds panel rows and badges, toggles row heights on the shared overlayGrid, and
 * writes lock and DCA settings back to the owner before refreshing its displays.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using UiStrings = global::Localization.UiStrings;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        private sealed partial class DialogContext
        {
            /// <summary>
            /// Builds the label used in AddRow's first column. It is centered vertically against
            /// the 24-pixel text boxes from CreateTextBox.
            /// </summary>
            internal TextBlock CreateLabel(string text)
            {
                return new TextBlock { Text = text, Foreground = LabelBrush, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 2, 4, 2) };
            }

            /// <summary>
            /// Builds an input box with a fixed height of 24 pixels, white text and a one-pixel
            /// ActiveBrush border, sized to sit in AddRow's star columns.
            /// </summary>
            internal TextBox CreateTextBox(string text)
            {
                return new TextBox { Text = text, Background = InputBackgroundBrush, Foreground = Brushes.White, BorderBrush = ActiveBrush, BorderThickness = new Thickness(1), Padding = new Thickness(4, 2, 4, 2), Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(2) };
            }

            /// <summary>
            /// Puts one label and two inputs into a three-column sub-grid: a fixed 100-pixel label
            /// column and two equal star columns. The sub-grid is then placed in the given RootGrid
            /// row and spans three columns, so RootGrid needs a row definition for each row index
            /// passed in.
            /// </summary>
            internal void AddRow(TextBlock label, TextBox first, TextBox second, int row)
            {
                var rowGrid = new Grid();
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(label, 0);
                rowGrid.Children.Add(label);
                Grid.SetColumn(first, 1);
                rowGrid.Children.Add(first);
                Grid.SetColumn(second, 2);
                rowGrid.Children.Add(second);
                Grid.SetRow(rowGrid, row);
                Grid.SetColumnSpan(rowGrid, 3);
                RootGrid.Children.Add(rowGrid);
            }

            /// <summary>
            /// Ties one FieldValidator to an input. The TextChanged subscription is the only
            /// reference that keeps the validator alive. The dependent box is the one that dims
            /// while the input is invalid.
            /// </summary>
            internal void BindValidation(TextBox input, TextBlock label, TextBox dependent)
            {
                var validator = new FieldValidator();
                validator.Dialog = this;
                validator.InputBox = input;
                validator.LabelBlock = label;
                validator.DependentBox = dependent;
                // OnTextChanged calls through ValidateAction, so the first run here and every
                // later edit use the same Validate method.
                validator.ValidateAction = validator.Validate;
                validator.InputBox.TextChanged += validator.OnTextChanged;
                // Runs once right away so a field that starts empty or invalid is shown that way
                // before any edit.
                validator.ValidateAction();
            }

            /// <summary>
            /// SelectedSlot is set before the lookup, so with no data the slot still counts as selected
            /// while the fields keep their old contents.
            /// </summary>
            internal void ShowSlot(int slot)
            {
                SelectedSlot = slot;
                BracketData data = Indicator.GetBracketData(SelectedSlot);
                if (data == null)
                    return;
                TitleBlock.Text = UiStrings.SS() + SelectedSlot.ToString();
                NameBox.Text = data.Name;
                StopTicksBox.Text = data.StopTicks.ToString();
                T1TicksBox.Text = data.T1Ticks.ToString();
                T1QtyBox.Text = data.T1Qty.ToString();
                T2TicksBox.Text = data.T2Ticks.ToString();
                T2QtyBox.Text = data.T2Qty.ToString();
                T3TicksBox.Text = data.T3Ticks.ToString();
                T3QtyBox.Text = data.T3Qty.ToString();
                // Slots are 1-based: button i is highlighted when i + 1 equals SelectedSlot, for five
                // buttons.
                for (int i = 0; i < 5; i++)
                    Buttons[i].Background = i + 1 == SelectedSlot ? AccentBrush : SlotButtonBrush;
            }

            /// <summary>
            /// Closes without writing anything back, so the stored slot data stays as it was.
            /// </summary>
            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                DialogWindow.Close();
            }

            /// <summary>
            /// Text that does not parse becomes 0, then is clamped. Stop ticks, T1 ticks and T1 qty
            /// are at least 1. T2 and T3 ticks and qty are at least 0. Example: "abc" or "-3" in
            /// the stop ticks box stores 1.
            /// </summary>
            internal void OnSaveClick(object sender, RoutedEventArgs e)
            {
                // Any exception from storing or refreshing is printed, and the window still closes
                // afterwards, so a failed save does not leave the dialog open.
                try
                {
                    int stopTicks;
                    // On failure int.TryParse sets the out value to 0, and the clamps below then
                    // raise that to the minimum.
                    int.TryParse(StopTicksBox.Text, out stopTicks);
                    int t1Ticks;
                    int.TryParse(T1TicksBox.Text, out t1Ticks);
                    int t1Qty;
                    int.TryParse(T1QtyBox.Text, out t1Qty);
                    int t2Ticks;
                    int.TryParse(T2TicksBox.Text, out t2Ticks);
                    int t2Qty;
                    int.TryParse(T2QtyBox.Text, out t2Qty);
                    int t3Ticks;
                    int.TryParse(T3TicksBox.Text, out t3Ticks);
                    int t3Qty;
                    int.TryParse(T3QtyBox.Text, out t3Qty);
                    // A blank or whitespace-only name becomes the slot prefix followed by the slot
                    // number, for example the prefix plus "3" for slot 3. Any other name is stored
                    // trimmed.
                    var data = new BracketData
                    {
                        Name = string.IsNullOrWhiteSpace(NameBox.Text) ? UiStrings.SS() + SelectedSlot.ToString() : NameBox.Text.Trim(),
                        StopTicks = Math.Max(1, stopTicks),
                        T1Ticks = Math.Max(1, t1Ticks),
                        T1Qty = Math.Max(1, t1Qty),
                        T2Ticks = Math.Max(0, t2Ticks),
                        T2Qty = Math.Max(0, t2Qty),
                        T3Ticks = Math.Max(0, t3Ticks),
                        T3Qty = Math.Max(0, t3Qty)
                    };
                    // Stores the slot first, then runs EnsureDefaultTicks, RefreshPresetView and
                    // ApplyPositionSizing in that order.
                    Indicator.SetBracketData(SelectedSlot, data);
                    Indicator.EnsureDefaultTicks();
                    Indicator.RefreshPresetView();
                    Indicator.ApplyPositionSizing();
                }
                catch (Exception ex)
                {
                    Indicator.Print(UiStrings.vD() + ex.Message);
                }
                // Reached after both success and a caught exception.
                DialogWindow.Close();
            }

            /// <summary>
            /// Clears the indicator's OwnerWindow reference when the dialog window closes.
            /// </summary>
            internal void OnClosed(object sender, EventArgs e)
            {
                Indicator.OwnerWindow = null;
            }
        }

        /// <summary>
        /// Holds the references for one validated input. A value counts as valid only when it
        /// parses as an integer greater than 0, so "5" is valid while "0", "-2" and "abc" are not.
        /// Invalid input changes only colors and opacity: the label turns InvalidLabelBrush and the
        /// dependent box drops to half opacity but stays editable.
        /// </summary>
        private sealed class FieldValidator
        {
            public TextBox InputBox;
            public TextBlock LabelBlock;
            public TextBox DependentBox;
            public Action ValidateAction;
            public DialogContext Dialog;

            internal void Validate()
            {
                int value;
                bool valid = int.TryParse(InputBox.Text, out value) && value > 0;
                LabelBlock.Foreground = valid ? Dialog.LabelBrush : Dialog.InvalidLabelBrush;
                DependentBox.Opacity = valid ? 1 : 0.5;
            }

            /// <summary>
            /// Raised on every text change, including programmatic ones such as ShowSlot filling
            /// the boxes, so loaded values are checked too.
            /// </summary>
            internal void OnTextChanged(object sender, TextChangedEventArgs e)
            {
                ValidateAction();
            }
        }

        /// <summary>
        /// Carries one slot index per slot button, so a shared click handler can tell which slot
        /// was chosen and pass it to the form.
        /// </summary>
        private sealed class SlotButtonContext
        {
            public int SlotIndex;
            public DialogContext Form;

            internal void OnClick(object sender, RoutedEventArgs e)
            {
                Form.OnSlotSelected(SlotIndex);
            }
        }

        /// <summary>
        /// Holds the state for protecting one parent order. Levels[i] holds stop ticks, target
        /// ticks and quantity at indexes 0, 1 and 2. StopOrders and TargetOrders keep the orders
        /// already placed for each level, and LastFilledQuantity is the part of the fill that
        /// already has protective orders.
        /// </summary>
        private sealed class FillHandlerContext
        {
            /// <summary>
            /// Lock object used by HandleOrderFill for the whole update.
            /// </summary>
            public object SyncRoot;
            public Order ParentOrder;
            /// <summary>
            /// Rises only after a successful submit, so a failed submit leaves the same fill to be
            /// handled on the next update.
            /// </summary>
            public int LastFilledQuantity;
            public double FallbackPrice;
            public FuseTrader_Pro Strategy;
            public List<double[]> Levels;
            public int LevelCount;
            public Order[] StopOrders;
            public Order[] TargetOrders;
            public bool IsLong;
            public Account Account;
            /// <summary>
            /// Called when the parent reaches a terminal state or handling fails; Detach removes
            /// this same delegate from Strategy.pendingActions.
            /// </summary>
            public Action OnDone;
            public Action<Order> OnOrderFilled;
            public EventHandler<OrderEventArgs> OrderUpdatedHandler;

            internal void HandleOrderFill(Order order)
            {
                // Serializes updates so two order events cannot interleave while they change the
                // order arrays and LastFilledQuantity.
                lock (SyncRoot)
                {
                    try
                    {
                        // Updates for any other order are ignored. ParentOrder must be set before
                        // the first update arrives.
                        if (order == null || order.OrderId != ParentOrder.OrderId)
                            return;
                        int filled = order.Filled;
                        // Work runs only when the cumulative fill grows, so a repeated update with
                        // the same Filled value reaches only the terminal-state check.
                        if (filled > LastFilledQuantity)
                        {
                            // Uses FallbackPrice when the broker reports no average fill price (0
                            // or less).
                            double fillPrice = order.AverageFillPrice > 0 ? order.AverageFillPrice : FallbackPrice;
                            if (Strategy.VerboseLog)
                                Strategy.Print(UiStrings.vd() + LastFilledQuantity.ToString() + UiStrings.RF() + filled.ToString() + UiStrings.Rg() + fillPrice.ToString(UiStrings.mN()));
                            var newOrders = new List<Order>();
                            int assigned = 0;
                            // Splits the cumulative fill, not just the new part, across the
                            // levels. Each level except the last takes its rounded quantity, at
                            // least 1, capped at what remains, and the last takes the rest.
                            // Example with quantities 2 and 2 and three levels: a fill of 5 gives
                            // 2, 2, 1; a fill of 3 gives 2, 1, 0; a fill of 1 gives 1, 0, 0.
                            for (int i = 0; i < LevelCount; i++)
                            {
                                double stopTicks = Levels[i][0];
                                double targetTicks = Levels[i][1];
                                int qty = i == LevelCount - 1
                                    ? Math.Max(0, filled - assigned)
                                    : Math.Min(Math.Max(1, (int)Math.Round(Levels[i][2])), filled - assigned);
                                // Keeps qty between 0 and the unassigned remainder in both
                                // branches.
                                qty = Math.Max(0, Math.Min(qty, filled - assigned));
                                assigned += qty;
                                // A level whose share is 0 gets no orders on this pass; a later,
                                // larger fill can give it some.
                                if (qty <= 0)
                                    continue;

                                // Orders are created only for a level that has neither order yet.
                                // Otherwise the existing ones are enlarged below.
                                if (StopOrders[i] == null && TargetOrders[i] == null)
                                {
                                    if (stopTicks > 0)
                                    {
                                        // Example: a long fill at 100.00 with 8 stop ticks and a
                                        // tick size of 0.25 gives a stop at 98.00; a short fill
                                        // gives 102.00. RoundToTickSize snaps the result to a
                                        // valid price.
                                        double stopPrice = IsLong
                                            ? Strategy.Instrument.MasterInstrument.RoundToTickSize(fillPrice - stopTicks * Strategy.TickSize)
                                            : Strategy.Instrument.MasterInstrument.RoundToTickSize(fillPrice + stopTicks * Strategy.TickSize);
                                        OrderAction stopAction = IsLong ? OrderAction.Sell : OrderAction.BuyToCover;
                                        // The stop and target of one level share this OCO id, and
                                        // the level index plus the current UTC tick count sets it
                                        // apart from other levels and other updates.
                                        string oco = UiStrings.vE() + i.ToString() + UiStrings.mO() + DateTime.UtcNow.Ticks.ToString();
                                        // For a StopMarket order the limit price is passed as 0
                                        // and the trigger goes in the stop price. The order is
                                        // only created here and is sent later in the single Submit
                                        // call.
                                        Order stopOrder = Account.CreateOrder(Strategy.Instrument, stopAction, OrderType.StopMarket, TimeInForce.Gtc, qty, 0, stopPrice, oco, UiStrings.Rb(), null);
                                        StopOrders[i] = stopOrder;
                                        newOrders.Add(stopOrder);
                                        if (Strategy.VerboseLog)
                                            Strategy.Print(UiStrings.ve() + stopAction.ToString() + UiStrings.qT() + stopPrice.ToString(UiStrings.mN()) + UiStrings.qt() + qty.ToString() + UiStrings.RU() + oco);
                                        // A target placed together with a stop joins that stop's
                                        // OCO group.
                                        if (targetTicks > 0)
                                        {
                                            // Example: a long fill at 100.00 with 12 target ticks
                                            // and a tick size of 0.25 gives 103.00; a short fill
                                            // gives 97.00.
                                            double targetPrice = IsLong
                                                ? Strategy.Instrument.MasterInstrument.RoundToTickSize(fillPrice + targetTicks * Strategy.TickSize)
                                                : Strategy.Instrument.MasterInstrument.RoundToTickSize(fillPrice - targetTicks * Strategy.TickSize);
                                            OrderAction targetAction = IsLong ? OrderAction.Sell : OrderAction.BuyToCover;
                                            Order targetOrder = Account.CreateOrder(Strategy.Instrument, targetAction, OrderType.Limit, TimeInForce.Gtc, qty, targetPrice, 0, oco, UiStrings.qQ(), null);
                                            TargetOrders[i] = targetOrder;
                                            newOrders.Add(targetOrder);
                                            if (Strategy.VerboseLog)
                                                Strategy.Print(UiStrings.vF() + targetAction.ToString() + UiStrings.vf() + targetPrice.ToString(UiStrings.mN()) + UiStrings.qt() + qty.ToString() + UiStrings.RU() + oco);
                                        }
                                    }
                                    else if (targetTicks > 0)
                                    {
                                        // Target with no stop: it gets the OCO value from
                                        // UiStrings.C() instead of a per-level id.
                                        double targetPrice = IsLong
                                            ? Strategy.Instrument.MasterInstrument.RoundToTickSize(fillPrice + targetTicks * Strategy.TickSize)
                                            : Strategy.Instrument.MasterInstrument.RoundToTickSize(fillPrice - targetTicks * Strategy.TickSize);
                                        OrderAction targetAction = IsLong ? OrderAction.Sell : OrderAction.BuyToCover;
                                        Order targetOrder = Account.CreateOrder(Strategy.Instrument, targetAction, OrderType.Limit, TimeInForce.Gtc, qty, targetPrice, 0, UiStrings.C(), UiStrings.qQ(), null);
                                        TargetOrders[i] = targetOrder;
                                        newOrders.Add(targetOrder);
                                        if (Strategy.VerboseLog)
                                            Strategy.Print(UiStrings.vF() + targetAction.ToString() + UiStrings.vf() + targetPrice.ToString(UiStrings.mN()) + UiStrings.qt() + qty.ToString());
                                    }
                                }
                                else
                                {
                                    // Existing orders only grow, when a larger cumulative fill
                                    // raises the level's share; they are never shrunk here. Each
                                    // change has its own try, so a failed stop change does not
                                    // block the target change.
                                    if (StopOrders[i] != null && qty > StopOrders[i].Quantity)
                                    {
                                        try
                                        {
                                            // Setting QuantityChanged and then calling
                                            // Account.Change is how the new size is sent for an
                                            // order that already exists.
                                            StopOrders[i].QuantityChanged = qty;
                                            Account.Change(new[] { StopOrders[i] });
                                            if (Strategy.VerboseLog)
                                                Strategy.Print(UiStrings.vG() + StopOrders[i].Quantity.ToString() + UiStrings.RF() + qty.ToString());
                                        }
                                        catch (Exception ex)
                                        {
                                            Strategy.Print(UiStrings.vg() + ex.Message);
                                        }
                                    }
                                    if (TargetOrders[i] != null && qty > TargetOrders[i].Quantity)
                                    {
                                        try
                                        {
                                            TargetOrders[i].QuantityChanged = qty;
                                            Account.Change(new[] { TargetOrders[i] });
                                            if (Strategy.VerboseLog)
                                                Strategy.Print(UiStrings.vH() + TargetOrders[i].Quantity.ToString() + UiStrings.RF() + qty.ToString());
                                        }
                                        catch (Exception ex)
                                        {
                                            Strategy.Print(UiStrings.vh() + ex.Message);
                                        }
                                    }
                                }
                            }
                            // New orders from this update go out in one Submit call. If it throws,
                            // the error is logged, the unsent orders leave their levels and the
                            // filled quantity is not taken as handled, so the next update creates
                            // them again.
                            bool sent = true;
                            if (newOrders.Count > 0)
                            {
                                try
                                {
                                    Account.Submit(newOrders.ToArray());
                                }
                                catch (Exception ex)
                                {
                                    Strategy.Print(UiStrings.vI() + ex.Message);
                                    sent = false;
                                    for (int i = 0; i < LevelCount; i++)
                                    {
                                        // Contains compares references, so only the exact order
                                        // objects from this failed batch are removed from their
                                        // levels.
                                        if (newOrders.Contains(StopOrders[i])) StopOrders[i] = null;
                                        if (newOrders.Contains(TargetOrders[i])) TargetOrders[i] = null;
                                    }
                                }
                            }
                            if (sent)
                                LastFilledQuantity = filled;
                        }
                        // Checked after the fill work, so the final fill still gets its protective
                        // orders before OnDone ends the handling.
                        if (order.OrderState == OrderState.Filled || order.OrderState == OrderState.Cancelled || order.OrderState == OrderState.Rejected)
                            OnDone();
                    }
                    catch (Exception ex)
                    {
                        // Any unexpected error also ends handling through OnDone; an exception
                        // thrown by OnDone itself is swallowed so it cannot escape the lock.
                        Strategy.Print(UiStrings.vi() + ex.Message);
                        try
                        {
                            OnDone();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            /// <summary>
            /// Forwards the updated order to the OnOrderFilled delegate. OrderUpdatedHandler is the
            /// stored delegate instance, and it must be the same instance that was subscribed so
            /// Detach can remove it.
            /// </summary>
            internal void OnOrderUpdated(object sender, OrderEventArgs e)
            {
                OnOrderFilled(e.Order);
            }

            /// <summary>
            /// Unsubscribes from account updates, then removes OnDone from the strategy's pending
            /// actions under ordersLock. Errors from unsubscribing are ignored so the removal still
            /// runs.
            /// </summary>
            internal void Detach()
            {
                try
                {
                    Account.OrderUpdate -= OrderUpdatedHandler;
                }
                catch
                {
                }
                lock (Strategy.ordersLock)
                {
                    Strategy.pendingActions.Remove(OnDone);
                }
            }
        }

        /// <summary>
        /// Matches an account by DisplayName, or by Name when DisplayName is null, and accepts it
        /// only if its connection exists and is Connected.
        /// </summary>
        private sealed class AccountMatcher
        {
            public string AccountName;

            internal bool Matches(Account account)
            {
                if ((account.DisplayName ?? account.Name) == AccountName)
                {
                    Connection connection = account.Connection;
                    if (connection == null)
                        return false;
                    return connection.Status == ConnectionStatus.Connected;
                }
                return false;
            }
        }

        /// <summary>
        /// Freezes the brush when WPF allows it. A frozen brush is read-only and can be used from
        /// threads other than the one that created it. Any failure is ignored and the brush stays
        /// as it is.
        /// </summary>
        private sealed class BrushFreezeContext
        {
            public Brush Brush;

            internal void FreezeBrush()
            {
                try
                {
                    if (Brush.CanFreeze && !Brush.IsFrozen)
                        Brush.Freeze();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// One-shot timer callback: the timer is stopped on its first tick before ScheduleRetry
        /// runs with the stored key, so the retry is requested once per start.
        /// </summary>
        private sealed class DelayedInvoker
        {
            public DispatcherTimer Timer;
            public FuseTrader_Pro Owner;
            public string Key;

            internal void OnTick(object sender, EventArgs e)
            {
                Timer.Stop();
                Owner.ScheduleRetry(Key);
            }
        }

        /// <summary>
        /// Carries an owner and key into callbacks. OnInvoke takes an object-state parameter and
        /// ignores it, forwarding only the key to ScheduleRetry.
        /// </summary>
        private sealed class ControlCreator
        {
            public FuseTrader_Pro Owner;
            public string Key;

            internal void OnInvoke(object state)
            {
                Owner.ScheduleRetry(Key);
            }

            /// <summary>
            /// Logs the current thread id and whether that thread owns the chart dispatcher, then
            /// builds the WPF controls. Failures are passed to HandleError with the key instead of
            /// being rethrown.
            /// </summary>
            internal void CreateControlsSafely()
            {
                Owner.Print(UiStrings.vJ() + Key + UiStrings.sn() + Owner.BuildLogPrefix() + UiStrings.vj() + Thread.CurrentThread.ManagedThreadId.ToString() + UiStrings.vK() + Owner.ChartControl.Dispatcher.CheckAccess().ToString() + UiStrings.vk());
                try
                {
                    Owner.CreateWPFControls();
                }
                catch (Exception ex)
                {
                    Owner.HandleError(ex, Key);
                }
            }
        }

        private sealed partial class PanelHandlers
        {
            public FuseTrader_Pro Owner;
            /// <summary>
            /// Original height for each overlayGrid row, indexed by row number; SetRowsVisible
            /// restores these values when it shows rows again.
            /// </summary>
            public GridLength[] RowHeights;
            public FontFamily LabelFont;
            public SolidColorBrush TitleBrush;
            public SolidColorBrush ComboBackgroundBrush;
            public SolidColorBrush ComboBorderBrush;
            public SolidColorBrush SeparatorBrush;
            public SolidColorBrush MutedBrush;
            public bool IsHardMode;
            public Action<bool> OnHardModeChanged;
            public Action<bool> OnDcaProtectionChanged;
            public SolidColorBrush AccentBrush;
            public Action<int> OnDcaAddsStep;
            public Style ButtonStyle;
            public SolidColorBrush ButtonBackground;
            public SolidColorBrush ButtonForeground;
            public Action<bool> OnMaxLossEnabledChanged;
            public Action<bool> OnDailyTargetEnabledChanged;
            public Action<int> OnMaxPositionStep;
            public Action<bool> OnTradeLossEnabledChanged;
            public Action<int> OnTradeLossStep;
            public Action<TimeSpan?> OnTimeChanged;
            public Action<bool> OnTradingWindowEnabledChanged;
            public Func<int, string> FormatMinutes;
            public Action<int> OnWindowFromStep;
            public Action<int> OnWindowToStep;
            public Action<int> OnUsOpenLockStep;
            public Action<bool> OnUsOpenLockEnabledChanged;
            public Action<int> OnNewsLockStep;
            public Action<bool> OnNewsLockEnabledChanged;
            public Border LockAccentStrip;
            public TextBlock CollapseArrow;
            public Grid CollapsibleBody;
            public Action<bool> OnLockExpandedChanged;
            public TextBlock SizingArrow;
            public Action OnSizingCollapsedChanged;
            public SolidColorBrush LabelBrush;
            public Style SmallButtonStyle;
            public SolidColorBrush ActiveBrush;
            public SolidColorBrush InactiveBrush;
            public Grid ContentGrid;
            public Action<bool, int[]> OnRowsToggled;
            public int[] StopMgmtRows;
            public TextBlock CounterArrow;
            public int[] CounterRows;
            public Button PriceLineNoneButton;
            public SolidColorBrush PriceLineActiveBrush;
            public SolidColorBrush PriceLineInactiveBrush;
            public Button PriceLineOnButton;
            public Button PriceLineFullButton;
            public Action OnPriceLineChanged;
            public Button CurrencyUnitButton;
            public SolidColorBrush UnitActiveBrush;
            public SolidColorBrush UnitInactiveBrush;
            public Button TicksUnitButton;
            public Button PointsUnitButton;
            public Action OnDisplayUnitApplied;
            public Action<FTPDisplayUnit> OnUnitChanged;
            public Func<string, TextBlock> CreateTextBlock;
            public Func<Border> CreateBorder;
            public Button BreakEven1Button;
            public Button BreakEven2Button;
            public Button BreakEven3Button;
            public Button MaxLossButton;
            public Button ManualOffsetButton;
            public SolidColorBrush OffsetModeInactiveBrush;
            public SolidColorBrush OffsetModeActiveBrush;
            public Button FeeCoverOffsetButton;
            public StackPanel ManualOffsetPanel;
            public StackPanel FeeCoverPanel;
            public Action OnOffsetModeChanged;
            public Action<Grid, int> ShowStepperValue;
            public Grid BreakEven1Row;
            public Grid BreakEven2Row;
            public Grid BreakEven3Row;
            public Grid MaxLossRow;
            public Grid Trail1Row;
            public Grid Trail2Row;
            public Grid CandlesBackRow;
            public Grid SmartOffsetRow;
            public Grid AutoBETriggerRow;
            public Grid AutoBEOffsetRow;
            public bool IsStopSettingsExpanded;
            public StackPanel LevelCardPanel;
            public bool IsPresetsExpanded;
            public bool IsLicenseExpanded;
            public Style HeaderStyle;
            public Button BuyMarketButton;
            public Button SellMarketButton;
            public Button QuickHundredButton;
            public StackPanel ScalperPanel;
            public StackPanel SettingsPanel;
            public Border TradeTabBorder;
            public TextBlock TradeTabText;
            public Border ScalperTabBorder;
            public TextBlock ScalperTabText;
            public Border SettingsTabBorder;
            public TextBlock SettingsTabText;
            public Action<int> OnTabSelected;
            public Action OnPriceLabelsRefresh;
            public Action<int, int> OnHideRows;
            public Action FocusAction;

            /// <summary>
            /// When hidden is true, each listed row is collapsed to height 0; otherwise its height
            /// from RowHeights is restored. Every index must be valid in both
            /// overlayGrid.RowDefinitions and RowHeights.
            /// </summary>
            internal void SetRowsVisible(bool hidden, int[] rows)
            {
                foreach (int row in rows)
                    Owner.overlayGrid.RowDefinitions[row].Height = hidden ? new GridLength(0) : RowHeights[row];
            }

            /// <summary>
            /// Adds a bottom-aligned section title straight onto the shared overlayGrid at the
            /// given cell and span.
            /// </summary>
            internal void AddSectionLabel(string text, int row, int column, int columnSpan)
            {
                var label = new TextBlock { Text = text, FontFamily = LabelFont, FontSize = 11, Foreground = TitleBrush, Margin = new Thickness(14, 8, 0, 2), VerticalAlignment = VerticalAlignment.Bottom };
                Grid.SetRow(label, row);
                Grid.SetColumn(label, column);
                Grid.SetColumnSpan(label, columnSpan);
                Owner.overlayGrid.Children.Add(label);
            }

            internal ComboBox CreatePanelCombo()
            {
                return Owner.CreateStyledComboBox(LabelFont, ComboBackgroundBrush, ComboBorderBrush, SeparatorBrush);
            }

            /// <summary>
            /// Builds a 46-pixel setting row with a star text column (title, optional badge,
            /// optional subtitle), an auto column for the control and an auto column for the
            /// trailing element. A null control, trailing element or badge is left out. A badge
            /// must be a FrameworkElement or the cast throws.
            /// </summary>
            internal Grid CreateSettingRow(string title, string subtitle, UIElement control, FrameworkElement trailing, UIElement badge)
            {
                var row = new Grid { Height = 46, Margin = new Thickness(14, 0, 14, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var textStack = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
                var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
                titleLine.Children.Add(new TextBlock { Text = title, FontFamily = LabelFont, FontSize = 12, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
                if (badge != null)
                {
                    ((FrameworkElement)badge).Margin = new Thickness(6, 0, 0, 0);
                    ((FrameworkElement)badge).VerticalAlignment = VerticalAlignment.Center;
                    titleLine.Children.Add(badge);
                }
                textStack.Children.Add(titleLine);
                if (!string.IsNullOrEmpty(subtitle))
                    textStack.Children.Add(new TextBlock { Text = subtitle, FontFamily = LabelFont, FontSize = 10, Foreground = MutedBrush, Margin = new Thickness(0, 1, 0, 0) });
                Grid.SetColumn(textStack, 0);
                row.Children.Add(textStack);

                if (control != null)
                {
                    Grid.SetColumn(control, 1);
                    row.Children.Add(control);
                }
                if (trailing != null)
                {
                    trailing.Margin = new Thickness(10, 0, 0, 0);
                    trailing.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(trailing, 2);
                    row.Children.Add(trailing);
                }
                return row;
            }

            internal Border CreateSeparator()
            {
                return new Border { BorderBrush = SeparatorBrush, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(14, 0, 14, 0) };
            }

            /// <summary>
            /// Uses a purple-toned accent when IsHardMode is set and a blue one otherwise. The fill
            /// uses that accent at alpha 40 and the border at alpha 120. New brushes are made on
            /// each call, so the badge reflects IsHardMode only at creation time.
            /// </summary>
            internal Border CreateStatusBadge()
            {
                Color accent = IsHardMode ? Color.FromRgb(200, 130, 230) : Color.FromRgb(90, 170, 224);
                return new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(40, accent.R, accent.G, accent.B)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(120, accent.R, accent.G, accent.B)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 1),
                    Child = new TextBlock
                    {
                        Text = IsHardMode ? UiStrings.vl() : UiStrings.vL(),
                        FontFamily = LabelFont,
                        FontSize = 9,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(accent)
                    },
                    ToolTip = IsHardMode ? UiStrings.vm() : UiStrings.vM()
                };
            }

            /// <summary>
            /// Runs the lock highlight animation on panel A's border and grid.
            /// </summary>
            internal void SetRiskLockVisible(bool visible)
            {
                Owner.AnimateLockHighlight(Owner.PanelBorderA, Owner.PanelGridA, visible);
            }

            /// <summary>
            /// Sets and saves the flag first, so the refresh and update calls that follow see the
            /// new mode; the OnHardModeChanged callback runs last.
            /// </summary>
            internal void OnHardModeToggled(bool isHard)
            {
                Owner.LockIsHard = isHard;
                Owner.SaveHardLockFlag(Owner.LockIsHard);
                Owner.RefreshState(false);
                Owner.UpdateLockControlStates();
                Owner.UpdateUsOpenLockControls();
                Owner.UpdateNewsLockControls();
                Owner.UpdateHardLockBackground();
                Owner.UpdateStatusButton();
                Owner.RefreshLockSummary();
                OnHardModeChanged(isHard);
            }

            /// <summary>
            /// Same highlight animation as SetRiskLockVisible, applied to the center border and
            /// grid.
            /// </summary>
            internal void SetDcaLockVisible(bool visible)
            {
                Owner.AnimateLockHighlight(Owner.CenterBorder, Owner.CenterGrid, visible);
            }

            /// <summary>
            /// SaveAdminConfig writes all six lock settings together, so every call passes the current
            /// values of the ones not being changed.
            /// </summary>
            internal void OnDcaToggled(bool enabled)
            {
                Owner.DcaProtectionEnabled = enabled;
                Owner.SaveAdminConfig(Owner.MaxDailyLossEnabled, Owner.MaxDailyLossUsd, Owner.DailyTargetEnabled, Owner.DailyTargetUsd, Owner.DcaProtectionEnabled, Owner.MaxDcaAddsPerTrade);
                Owner.RefreshDcaStatus();
                Owner.RefreshDcaAddsDisplay();
                Owner.RefreshLockSummary();
                // Passes the owner's value after the save instead of the raw argument.
                OnDcaProtectionChanged(Owner.DcaProtectionEnabled);
            }

            /// <summary>
            /// Builds an indented sub-row: a muted label on the left and the control on the right,
            /// shifted 28 pixels in and marked with a 2-pixel AccentBrush left border.
            /// </summary>
            internal Border CreateLabeledRow(string text, UIElement control)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var label = new TextBlock { Text = text, FontFamily = LabelFont, FontSize = 10, Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(label, 0);
                grid.Children.Add(label);
                Grid.SetColumn(control, 1);
                grid.Children.Add(control);
                return new Border { Child = grid, Padding = new Thickness(10, 6, 14, 6), Margin = new Thickness(28, 0, 0, 0), BorderBrush = AccentBrush, BorderThickness = new Thickness(2, 0, 0, 0) };
            }

            /// <summary>
            /// Clamps the DCA add limit to 1 through 1000. Example: at 1 a step of -1 stays 1, at
            /// 1000 a step of +1 stays 1000, and 5 + 1 gives 6. The new value is saved and then
            /// shown.
            /// </summary>
            internal void AdjustDcaAdds(int delta)
            {
                Owner.MaxDcaAddsPerTrade = Math.Max(1, Math.Min(1000, Owner.MaxDcaAddsPerTrade + delta));
                Owner.SaveAdminConfig(Owner.MaxDailyLossEnabled, Owner.MaxDailyLossUsd, Owner.DailyTargetEnabled, Owner.DailyTargetUsd, Owner.DcaProtectionEnabled, Owner.MaxDcaAddsPerTrade);
                Owner.RefreshDcaAddsDisplay();
            }

            /// <summary>
            /// The stepper buttons call the OnDcaAddsStep delegate with -1 or +1 instead of calling
            /// AdjustDcaAdds directly.
            /// </summary>
            internal void OnDcaAddsDecrement(object sender, RoutedEventArgs e)
            {
                OnDcaAddsStep(-1);
            }

            internal void OnDcaAddsIncrement(object sender, RoutedEventArgs e)
            {
                OnDcaAddsStep(1);
            }
        }
    }
}
