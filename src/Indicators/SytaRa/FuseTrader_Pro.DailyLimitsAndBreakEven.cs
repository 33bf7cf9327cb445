/*
 * Enforces account-level risk rules for a NinjaTrader chart indicator and drives the order and
 * break-even controls of its overlay panel. Daily loss or target hits, and realized-PnL checks run
 * on the chart dispatcher after each execution, end in HaltAccount. HaltAccount cancels working
 * orders, flattens positions, records the account in the halted sets and saves them to a dated
 * file that LoadHaltedAccounts reads back only on the same day. Panel buttons size and submit
 * market orders; after adding to a position, existing stop and limit orders are rescaled to the
 * new size. Break-even settings feed UpdateBreakEvenPanel and ApplyAutoBreakEven, which moves the
 * stop once per open position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NinjaTrader.Cbi;
using WThickness = System.Windows.Thickness;
using WColor = System.Windows.Media.Color;
using WBrushes = System.Windows.Media.Brushes;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using WCornerRadius = System.Windows.CornerRadius;
using WGridLength = System.Windows.GridLength;
using WFontWeights = System.Windows.FontWeights;
using UiStrings = Localization.UiStrings;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        private void HaltAccount(Account acc, string reason, bool targetReached)
        {
            // IsExchangeOpen serves as a re-entry flag here. It is set on entry and cleared in the
            // finally block, so a call made while a halt is running returns at once. An account
            // already halted is not halted a second time.
            if (IsExchangeOpen || IsCurrentAccountHalted())
                return;
            IsExchangeOpen = true;
            
            try
            {
            if (acc != null)
            {
                // Cancel all working orders for this account
                List<Order> workingOrders;
                // The matching orders are copied into a list while the lock on acc.Orders is held,
                // so the cancels below run on that copy and outside the lock.
                lock (acc.Orders)
                {
                    workingOrders = acc.Orders.Where(o => 
                        o.OrderState == OrderState.Working || 
                        o.OrderState == OrderState.PartFilled || 
                        o.OrderState == OrderState.Accepted).ToList();
                }
                foreach (var o in workingOrders)
                {
                    // Each cancel has its own try, so one failed cancel does not stop the rest.
                    try { acc.Cancel(new[] { o }); } catch { }
                }

                // Flatten every instrument with an open position
                try {
                    // Distinct collapses several position entries on one instrument into a single
                    // flatten target. Flatten is only called when at least one non-flat position
                    // exists.
                    var instruments = acc.Positions.Where(p => p.MarketPosition != MarketPosition.Flat).Select(p => p.Instrument).Distinct().ToArray();
                    if (instruments.Length > 0) acc.Flatten(instruments);
                } catch (Exception ex) { Print(UiStrings.Qe() + ex); }

                // An account with no name is still cancelled and flattened but is not recorded, so
                // the halt is not persisted.
                if (!string.IsNullOrEmpty(acc.Name))
                {
                    // fileLock guards both halted sets, which SaveHaltedAccounts and
                    // LoadHaltedAccounts also read and clear under the same lock.
                    lock (fileLock)
                    {
                    haltedAccounts.Add(acc.Name);
                    // A target halt (targetReached true) marks the name in targetHaltedAccounts. A loss halt
                    // removes that mark, so a later loss replaces an earlier target mark.
                    // SaveHaltedAccounts writes the QM suffix only for marked names.
                    if (targetReached) targetHaltedAccounts.Add(acc.Name);
                    else targetHaltedAccounts.Remove(acc.Name);
                    }
                }
            }

            // State is refreshed and the sets saved before the displays are redrawn, so the panels
            // read the new halted state.
            RefreshState(false);
            SaveHaltedAccounts();
            RefreshDailyLossDisplay();
            RefreshDailyTargetDisplay();
            RefreshLockSummary();
            
            Print(reason);
            PrintMessage(reason);
            }
            finally { IsExchangeOpen = false; }
        }

        private void ReportDailyLoss(Account acc, double pnl)
        {
            // A null account is shown as UiStrings.mH(); otherwise DisplayName is used, falling
            // back to Name when it is null.
            string accountName = acc == null ? UiStrings.mH() : acc.DisplayName ?? acc.Name;
            string reason = UiStrings.QF() + accountName + UiStrings.Qf() + pnl.ToString(UiStrings.mN()) + UiStrings.QG() + MaxDailyLossUsd.ToString(UiStrings.mN()) + UiStrings.Qg() + accountName + UiStrings.QH();
            // Loss halts pass targetReached false; ReportDailyTarget passes true.
            HaltAccount(acc, reason, false);
        }

        private void ReportDailyTarget(Account acc, double pnl)
        {
            string accountName = acc == null ? UiStrings.mH() : acc.DisplayName ?? acc.Name;
            string reason = UiStrings.Qh() + accountName + UiStrings.QI() + pnl.ToString(UiStrings.mN()) + UiStrings.Qi() + DailyTargetUsd.ToString(UiStrings.mN()) + UiStrings.Qg() + accountName + UiStrings.QH();
            HaltAccount(acc, reason, true);
        }

        /// <summary>
        /// Moves the OnExecutionUpdate handler from the previously subscribed account to the
        /// current one. The early return when they already match keeps the handler from being
        /// attached twice.
        /// </summary>
        private void SubscribeExecutionUpdates()
        {
            if (account == ActiveAccount) return;
            if (ActiveAccount != null)
            {
                try { ActiveAccount.ExecutionUpdate -= OnExecutionUpdate; } catch { }
            }
            ActiveAccount = account;
            if (ActiveAccount != null)
            {
                try { ActiveAccount.ExecutionUpdate += OnExecutionUpdate; } catch { }
            }
        }

        /// <summary>
        /// Runs CheckDailyTarget on the chart's dispatcher thread, directly when already on it and
        /// queued through InvokeAsync otherwise. With no chart or a dispatcher that is shutting
        /// down, the event is dropped.
        /// </summary>
        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            try
            {
                var dispatcher = ChartControl?.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted) return;
                if (dispatcher.CheckAccess())
                    CheckDailyTarget();
                else
                    dispatcher.InvokeAsync(new Action(CheckDailyTarget));
            }
            catch { }
        }

        /// <summary>
        /// Guards run in order: no check during playback, with the target disabled or not positive,
        /// or once the account is already halted. Realized PnL is then compared inclusively; with a
        /// target of 500, a PnL of exactly 500.00 halts the account.
        /// </summary>
        private void CheckDailyTarget()
        {
            if (IsPlaybackConnected()) return;
            if (!DailyTargetEnabled || DailyTargetUsd <= 0) return;
            if (IsCurrentAccountHalted()) return;

            var acc = account;
            if (acc == null) return;

            double freshPnL = ReadRealizedPnl(acc);
            if (freshPnL >= DailyTargetUsd)
            {
                ReportDailyTarget(acc, freshPnL);
            }
        }

        private void EnforceTradeLossLimit(Account acc)
        {
            // Each call values the open position of the selected instrument at the current side
            // price. When the loss reaches the per-trade limit, it cancels orders and flattens the
            // chart instrument.
            if (!TradePerLossLimitEnabled || TradePerLossLimitUsd <= 0) return;
            
            // Debounce repeated flattens
            if (DateTime.Now < tradeLossFlattenUntil) return;
            
            if (acc == null) return;
            
            var pos = acc.Positions.FirstOrDefault(IsInstrumentSelected);
            if (pos == null || pos.MarketPosition == MarketPosition.Flat) return;

            double avgPrice = pos.AveragePrice;
            if (avgPrice <= 0) return;

            // Longs are valued at BidPrice and shorts at AskPrice. When that value is not
            // positive, lastPrice is used, and the check is skipped if no positive price exists.
            double closeOnSide = pos.MarketPosition == MarketPosition.Long ? BidPrice : AskPrice;
            double ltp = closeOnSide > 0 ? closeOnSide : lastPrice;
            if (ltp <= 0) return;

            // The check is inclusive. With a limit of 200, an unrealized result of -200.00
            // triggers, but -199.99 does not.
            double profit = pos.GetUnrealizedProfitLoss(PerformanceUnit.Currency, ltp);
            
            if (profit <= -TradePerLossLimitUsd)
            {
                // The debounce time is set before any cancel or flatten, so calls in the next 3
                // seconds return early while those requests are still being processed.
                tradeLossFlattenUntil = DateTime.Now.AddSeconds(3);
                
                // Cancel all working orders for this chart
                try 
                {
                    List<Order> workingOrders;
                    lock(acc.Orders) 
                    {
                        workingOrders = acc.Orders.Where(IsActiveOrder).ToList();
                    }
                    foreach (var o in workingOrders)
                    {
                        try { acc.Cancel(new[] { o }); } catch {} 
                    }
                } catch (Exception ex) 
                { 
                    Print(UiStrings.QJ() + ex); 
                }

                try
                {
                    // Only the chart's Instrument is flattened, not every instrument on the
                    // account.
                    acc.Flatten(new[] { Instrument });
                }
                catch (Exception ex) { Print(UiStrings.Qj() + ex); }

                string triggerReason = UiStrings.QK() + profit.ToString(UiStrings.mN()) + UiStrings.QG() + TradePerLossLimitUsd.ToString(UiStrings.mN()) + UiStrings.Qk() + Instrument.FullName + UiStrings.QL();
                Print(triggerReason);
                PrintMessage(triggerReason);
            }
        }

        #region Daily State Helpers
        /// <summary>
        /// The file sits in NinjaTrader's user data directory, so it persists across sessions for
        /// this user.
        /// </summary>
        private static string GetHaltedAccountsFilePath()
        {
            return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, UiStrings.Ql());
        }

        /// <summary>
        /// File layout: the first line is today's date in format j, then one blocked name per line,
        /// with the QM suffix on names also in targetHaltedAccounts. Nothing is written while playback is
        /// connected.
        /// </summary>
        private void SaveHaltedAccounts()
        {
            // The content is written to a temporary file first, and the target is then replaced by
            // deleting it and moving the temporary file into its place. Any failure is printed,
            // and the in-memory sets are left as they are.
            if (IsPlaybackConnected()) return;
            lock (fileLock)
            {
                try
                {
                    string target = GetHaltedAccountsFilePath();
                    string temp = target + UiStrings.MW();
                    var sb = new System.Text.StringBuilder();
                    // This date format must match the comparison in LoadHaltedAccounts, or a
                    // same-day file will be treated as stale and deleted.
                    sb.AppendLine(DateTime.Now.ToString(UiStrings.j()));
                    foreach (var n in haltedAccounts)
                        sb.AppendLine(targetHaltedAccounts.Contains(n) ? n + UiStrings.QM() : n);
                    File.WriteAllText(temp, sb.ToString());
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(temp, target);
                }
                catch (Exception ex) { Print(UiStrings.Qm() + ex); }
            }
        }

        /// <summary>
        /// The sets are cleared before the playback check, so during playback no account starts out
        /// halted.
        /// </summary>
        private void LoadHaltedAccounts()
        {
            lock (fileLock)
            {
                haltedAccounts.Clear();
                targetHaltedAccounts.Clear();
            }
            if (IsPlaybackConnected()) return;
            lock (fileLock)
            {
            string target = GetHaltedAccountsFilePath();
            try
            {
                if (!File.Exists(target)) return;
                var lines = File.ReadAllLines(target);
                // The file is deleted and nothing is loaded when it is empty, when its first line
                // contains UiStrings.E(), or when its date is not today. For example, a file
                // written yesterday is removed, and halts end with the day they were written.
                if (lines.Length == 0) { try { File.Delete(target); } catch { } return; }
                string d = lines[0].Trim();
                if (d.Contains(UiStrings.E())) { try { File.Delete(target); } catch { } return; }
                if (d != DateTime.Now.ToString(UiStrings.j())) { try { File.Delete(target); } catch { } return; }
                
                for (int i = 1; i < lines.Length; i++)
                {
                    string name = lines[i].Trim();
                    // isNormal is true when the line ends with the QM suffix, compared without
                    // regard to case. The suffix is stripped, and the name goes into both sets.
                    // Lines that are blank after trimming are skipped.
                    bool isNormal = name.EndsWith(UiStrings.QM(), StringComparison.OrdinalIgnoreCase);
                    if (isNormal)
                        name = name.Substring(0, name.Length - UiStrings.QM().Length).Trim();
                    if (name.Length > 0)
                    {
                        haltedAccounts.Add(name);
                        if (isNormal) targetHaltedAccounts.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read error deletes the file and clears both sets, so a damaged file leaves
                // no account halted.
                Print(UiStrings.QN() + target + UiStrings.Oc() + ex);
                try { File.Delete(target); } catch { }
                haltedAccounts.Clear();
                targetHaltedAccounts.Clear();
            }
            }
        }
        #endregion

        #region Panel Helpers

        private void AdjustLabelOffsetRight(double deltaPct)
        {
            // The offset is clamped to the range 0 to 95; for example, 93 plus 5 gives 95. The
            // value is mirrored to LabelOffsetRightPct and then shown in TitleLabel.
            panelLabelOffsetRightPct = Math.Max(0, Math.Min(95, panelLabelOffsetRightPct + deltaPct));
            LabelOffsetRightPct = panelLabelOffsetRightPct;
            if (TitleLabel != null)
                TitleLabel.Text = panelLabelOffsetRightPct.ToString(UiStrings.MI()) + UiStrings.Qn();
        }

        private void AdjustDragHandleOffset(double deltaPct)
        {
            panelDragHandleOffsetPct = Math.Max(0, Math.Min(95, panelDragHandleOffsetPct + deltaPct));
            DragHandleOffsetPct = panelDragHandleOffsetPct;
            if (SubtitleLabel != null)
                SubtitleLabel.Text = panelDragHandleOffsetPct.ToString(UiStrings.MI()) + UiStrings.Qn();
        }

        private void AdjustOrderQuantity(int delta)
        {
            // The order quantity is clamped to the range 1 to 999, so the panel never submits a
            // zero or negative size.
            panelAddQty = Math.Max(1, Math.Min(999, panelAddQty + delta));
            if (PnlLabelText != null)
                PnlLabelText.Text = panelAddQty.ToString();
        }

        #endregion

        #region Order Handling

        /// <summary>
        /// Reports only the first block that applies, checked in this order: halt, timed lock,
        /// window 1 (from GetUsOpenLockRemaining), window 2 (from GetNewsLockRemaining), then
        /// window 0. Remaining minutes are rounded up with a minimum of 1, so 0.2 minutes shows as
        /// 1.
        /// </summary>
        private void PrintStatus(string action)
        {
            if (IsCurrentAccountHalted())
            {
                Print(UiStrings.QO() + action + UiStrings.Qo() + (IsCurrentAccountTargetHalted() ? UiStrings.Qp() : UiStrings.QP()) + UiStrings.QQ());
                return;
            }
            if (IsTimedLockActive())
            {
                Print(UiStrings.QO() + action + UiStrings.Qq() + FormatDuration(LockUntil - GetCurrentTime()) + UiStrings.QR());
                return;
            }
            if (IsWindowLocked(1))
            {
                Print(UiStrings.QO() + action + UiStrings.Qr() + Math.Max(1, (int)Math.Ceiling(GetUsOpenLockRemaining().TotalMinutes)).ToString() + UiStrings.QS());
                return;
            }
            if (IsWindowLocked(2))
            {
                Print(UiStrings.QO() + action + UiStrings.Qs() + Math.Max(1, (int)Math.Ceiling(GetNewsLockRemaining().TotalMinutes)).ToString() + UiStrings.QS());
                return;
            }
            if (IsWindowLocked(0))
            {
                Print(UiStrings.QO() + action + UiStrings.QT() + FormatWindowRange() + UiStrings.od());
                return;
            }
            Print(UiStrings.QO() + action + UiStrings.Qt());
        }

        /// <summary>
        /// Returns when IsActionBlocked returns true. The DCA and position-limit checks run before
        /// anything is submitted.
        /// </summary>
        private void SubmitPositionOrder(bool isBuy)
        {
            if (IsActionBlocked(UiStrings.QU())) return;
            Account acc = FindAccount();
            if (acc == null)
            {
                Print(UiStrings.Qu());
                return;
            }
            MarketPosition side = isBuy ? MarketPosition.Long : MarketPosition.Short;
            string dcaBlock;
            if (TryGetDcaBlock(side, out dcaBlock))
            {
                Print(dcaBlock);
                PrintMessage(dcaBlock);
                StartDcaFlash();
                return;
            }
            string limitBlock;
            if (TryGetPositionLimitBlock(side, panelAddQty, out limitBlock))
            {
                Print(limitBlock);
                PrintMessage(limitBlock);
                StartPositionFlash();
                return;
            }
            // The new size is worked out from the current position. With a long of 3 and
            // panelAddQty 2, a buy is adding (newQty 5) and a sell is reducing (newQty 1). A sell
            // of 5 against the same long gives Math.Max(0, -2) = 0. When flat, newQty equals
            // panelAddQty.
            Position pos = acc.Positions.FirstOrDefault(IsInstrumentActive);
            int posQty = pos != null ? pos.Quantity : 0;
            bool isLong = pos != null && pos.MarketPosition == MarketPosition.Long;
            bool isShort = pos != null && pos.MarketPosition == MarketPosition.Short;
            bool adding = isBuy && isLong || !isBuy && isShort;
            bool reducing = !isBuy && isLong || isBuy && isShort;
            int newQty = adding ? posQty + panelAddQty : reducing ? Math.Max(0, posQty - panelAddQty) : panelAddQty;
            // Opening or adding requires IsSymbolLocked to be true, while reducing orders go
            // through regardless.
            if (!reducing && !IsSymbolLocked)
            {
                ReportLicenseStatus(UiStrings.QV());
                return;
            }
            try
            {
                OrderAction orderAction = isBuy ? OrderAction.Buy : OrderAction.Sell;
                TimeInForce tif = TimeInForce.Day;
                // The order is Day by default and becomes Gtc only when the combo's selected text
                // equals UiStrings.Qv().
                if (TimeInForceCombo?.SelectedItem?.ToString() == UiStrings.Qv())
                    tif = TimeInForce.Gtc;
                acc.Submit(new[] { acc.CreateOrder(Instrument, orderAction, OrderType.Market, tif, panelAddQty, 0, 0, UiStrings.C(), UiStrings.QW(), null) });
                // Existing orders are adjusted only when a position existed and some of it
                // remains. A reduce trims by the order size, and an add rescales stops and limits
                // to the new total.
                if (posQty > 0 && newQty > 0)
                {
                    if (reducing)
                        TrimPositionOrders(acc, pos, panelAddQty);
                    else
                        ResizeWorkingOrders(acc, newQty);
                }
            }
            catch (Exception ex)
            {
                Print(UiStrings.Qw() + ex.Message);
            }
        }

        /// <summary>
        /// Only same-instrument orders that are Working, Accepted or PartFilled and not matched by
        /// IsManagedOrderName are included. Stops and limits are distributed separately, so each
        /// group is scaled to the full targetQty. Other order types are not touched.
        /// </summary>
        private void ResizeWorkingOrders(Account acc, int targetQty)
        {
            List<Order> stopOrders = new List<Order>();
            List<Order> limitOrders = new List<Order>();
            lock (acc.Orders)
            {
                foreach (Order o in acc.Orders)
                {
                    if (o.Instrument.FullName != Instrument.FullName) continue;
                    if (o.OrderState != OrderState.Working && o.OrderState != OrderState.Accepted && o.OrderState != OrderState.PartFilled) continue;
                    if (IsManagedOrderName(o.Name)) continue;
                    if (o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit)
                        stopOrders.Add(o);
                    else if (o.OrderType == OrderType.Limit)
                        limitOrders.Add(o);
                }
            }

            DistributeOrderQuantity(acc, stopOrders, targetQty);
            DistributeOrderQuantity(acc, limitOrders, targetQty);
        }

        /// <summary>
        /// Splits targetQty across the orders in proportion to their current sizes using largest
        /// remainders. Orders of 2 and 1 with a target of 4 give exact shares of 2.667 and 1.333.
        /// The floors are 2 and 1, and the leftover 1 goes to the larger remainder, giving 3 and 1.
        /// </summary>
        private void DistributeOrderQuantity(Account acc, List<Order> orders, int targetQty)
        {
            if (orders.Count == 0) return;
            int total = orders.Sum(o => o.Quantity);
            if (total <= 0) return;
            int count = orders.Count;
            int[] shares = new int[count];
            double[] remainders = new double[count];
            int assigned = 0;
            for (int i = 0; i < count; i++)
            {
                double exact = (double)orders[i].Quantity / total * targetQty;
                shares[i] = (int)Math.Floor(exact);
                remainders[i] = exact - shares[i];
                assigned += shares[i];
            }
            int leftover = targetQty - assigned;
            // OrderByDescending is stable, so on equal remainders the earlier order gets the extra
            // unit. Three orders of 1 with a target of 1 all have a floor of 0, and index 0 gets
            // the unit.
            int[] ranking = Enumerable.Range(0, count).OrderByDescending(i => remainders[i]).ToArray();
            for (int i = 0; i < leftover && i < count; i++)
                shares[ranking[i]]++;
            for (int i = 0; i < count; i++)
            {
                int qty = Math.Max(0, shares[i]);
                // An order whose share is 0 is cancelled, as happens to the other two in the
                // three-order example. An order whose share equals its current size is left
                // unchanged.
                if (qty <= 0)
                {
                    try { acc.Cancel(new[] { orders[i] }); } catch { }
                }
                else if (qty != orders[i].Quantity)
                {
                    try
                    {
                        orders[i].QuantityChanged = qty;
                        acc.Change(new[] { orders[i] });
                    }
                    catch { }
                }
            }
        }

        #endregion

        #region Stop Management

        private void AdjustBreakEvenTicks(int delta)
        {
            // The value is clamped to the range 1 to 999 and stored in AutoBETicks. Settings are
            // saved, OnToolClosed is invoked and the stop panel is redrawn.
            panelAutoBETicks = Math.Max(1, Math.Min(999, panelAutoBETicks + delta));
            if (ProgressText != null)
                ProgressText.Text = panelAutoBETicks.ToString() + UiStrings.ms();
            AutoBETicks = panelAutoBETicks;
            SaveSettingsValues();
            OnToolClosed?.Invoke();
            RefreshStopPanel();
        }

        private void AdjustBreakEvenOffset(int delta)
        {
            // The offset may be negative and is clamped to the range -100 to 100 before it is
            // stored in AutoBEOffset.
            ProgressIndex = Math.Max(-100, Math.Min(100, ProgressIndex + delta));
            if (ProgressLabel != null)
                ProgressLabel.Text = ProgressIndex.ToString() + UiStrings.ms();
            AutoBEOffset = ProgressIndex;
            SaveSettingsValues();
            OnToolClosed?.Invoke();
            RefreshStopPanel();
        }

        /// <summary>
        /// Turning off also resets IsAutoBreakEvenMoved and AutoBreakEvenStopPrice, so re-enabling starts from a clean
        /// state.
        /// </summary>
        private void ToggleStopManagement()
        {
            IsAutoBreakEvenOn = !IsAutoBreakEvenOn;
            if (!IsAutoBreakEvenOn)
            {
                IsAutoBreakEvenMoved = false;
                AutoBreakEvenStopPrice = 0;
            }
            RefreshStopPanel();
        }

        /// <summary>
        /// Three looks: IsAutoBreakEvenMoved with IsAutoBreakEvenOn is highlighted, IsAutoBreakEvenOn alone is green, and off is
        /// grey.
        /// </summary>
        private void RefreshStopPanel()
        {
            // The break-even panel is updated first, even when ValueText is missing and the rest
            // of the method returns early.
            UpdateBreakEvenPanel();
            if (ValueText == null) return;
            if (IsAutoBreakEvenMoved && IsAutoBreakEvenOn)
            {
                ValueText.Text = UiStrings.QX();
                ValueText.FontSize = 9;
                ValueText.FontWeight = WFontWeights.Bold;
                ValueText.Foreground = new SolidColorBrush(WColor.FromRgb(224, 170, 90));
                if (ValueBorder != null)
                {
                    ValueBorder.Background = new SolidColorBrush(WColor.FromArgb(40, 224, 170, 90));
                    ValueBorder.BorderBrush = new SolidColorBrush(WColor.FromArgb(120, 224, 170, 90));
                    ValueBorder.BorderThickness = new WThickness(1);
                    ValueBorder.CornerRadius = new WCornerRadius(3);
                    ValueBorder.Padding = new WThickness(6, 1, 6, 1);
                }
            }
            else if (IsAutoBreakEvenOn)
            {
                ValueText.Text = UiStrings.pt();
                ValueText.FontSize = 11;
                ValueText.FontWeight = WFontWeights.Normal;
                ValueText.Foreground = new SolidColorBrush(WColor.FromRgb(90, 190, 120));
                ClearStopPanelHighlight();
            }
            else
            {
                ValueText.Text = UiStrings.pT();
                ValueText.FontSize = 11;
                ValueText.FontWeight = WFontWeights.Normal;
                ValueText.Foreground = new SolidColorBrush(WColor.FromRgb(150, 154, 172));
                ClearStopPanelHighlight();
            }
        }

        private void ClearStopPanelHighlight()
        {
            if (ValueBorder == null) return;
            ValueBorder.Background = WBrushes.Transparent;
            ValueBorder.BorderThickness = new WThickness(0);
            ValueBorder.Padding = new WThickness(0);
        }

        private void UpdateBreakEvenPanel()
        {
            // Rows 19 and 20 are indexed below, so the grid must have more than 20 rows.
            if (overlayGrid == null || overlayGrid.RowDefinitions.Count <= 20) return;
            Account acc = account;
            Position pos = acc == null ? null : acc.Positions.FirstOrDefault(IsActiveInstrumentPosition);
            bool hasPosition = pos != null;
            // The two stop rows are 28 high only when auto-BE is on, the section is expanded,
            // there is no position and neither the settings nor the scalper tab is active.
            // Otherwise they collapse to 0.
            WGridLength stopRowHeight = IsAutoBreakEvenOn && !StopMgmtCollapsed && !hasPosition && !SettingsTabActive && !ScalperTabActive
                ? new WGridLength(28)
                : new WGridLength(0);
            overlayGrid.RowDefinitions[19].Height = stopRowHeight;
            overlayGrid.RowDefinitions[20].Height = stopRowHeight;
            if (GhostBorder != null)
                GhostBorder.Background = IsAutoBreakEvenOn ? wineBrush : WBrushes.Transparent;

            int beTicks, beOffset;
            // With no position, the panel's entered quantity is used to resolve break-even values.
            int qty = pos != null ? pos.Quantity : ReadQuantity();
            bool resolved = ResolveBreakEven(qty, out beTicks, out beOffset);
            bool feeCoverFallback = AutoBEOffsetMode == global::FTPAutoBEOffsetMode.FeeCover && !resolved;
            SolidColorBrush green = new SolidColorBrush(WColor.FromRgb(95, 192, 138));
            SolidColorBrush white = WBrushes.White;

            // When ResolveBreakEven succeeds, its tick and offset values are shown in green and
            // the four manual adjust buttons are disabled. Otherwise the panel's own values are
            // shown in white and the buttons stay enabled.
            if (NoteText != null)
                NoteText.Text = resolved ? UiStrings.QY() : UiStrings.Qx();
            if (ProgressText != null)
            {
                ProgressText.Text = (resolved ? beTicks : panelAutoBETicks).ToString() + UiStrings.ms();
                ProgressText.Foreground = resolved ? green : white;
            }
            if (WarningText != null)
                WarningText.Text = resolved ? UiStrings.QZ() : UiStrings.Qy();
            if (ProgressLabel != null)
            {
                ProgressLabel.Text = (resolved ? beOffset : ProgressIndex).ToString() + UiStrings.ms();
                ProgressLabel.Foreground = resolved ? green : white;
            }
            if (FirstActionButton != null) FirstActionButton.IsEnabled = !resolved;
            if (SecondActionButton != null) SecondActionButton.IsEnabled = !resolved;
            if (ThirdActionButton != null) ThirdActionButton.IsEnabled = !resolved;
            if (FourthActionButton != null) FourthActionButton.IsEnabled = !resolved;

            if (TrackBorder != null && TrackText != null)
            {
                if (resolved)
                {
                    TrackText.Text = UiStrings.Qz();
                    TrackText.Foreground = new SolidColorBrush(WColor.FromRgb(95, 192, 138));
                    TrackBorder.Background = new SolidColorBrush(WColor.FromArgb(36, 95, 192, 138));
                    TrackBorder.BorderBrush = new SolidColorBrush(WColor.FromArgb(102, 95, 192, 138));
                }
                else
                {
                    TrackText.Text = UiStrings.qA();
                    TrackText.Foreground = new SolidColorBrush(WColor.FromRgb(150, 154, 172));
                    TrackBorder.Background = new SolidColorBrush(WColor.FromArgb(28, 150, 154, 172));
                    TrackBorder.BorderBrush = new SolidColorBrush(WColor.FromArgb(90, 150, 154, 172));
                }
            }

            if (GhostText != null)
            {
                SolidColorBrush grey = new SolidColorBrush(WColor.FromRgb(150, 154, 172));
                // Priority: disabled or flat first, then a synced AutoBreakEvenStopPrice, then resolved values,
                // then the fee-cover fallback.
                if (!IsAutoBreakEvenOn || !hasPosition)
                {
                    GhostText.Text = UiStrings.qa();
                    GhostText.Foreground = grey;
                    return;
                }
                if (IsAutoBreakEvenMoved && AutoBreakEvenStopPrice > 0)
                {
                    GhostText.Text = UiStrings.qB() + AutoBreakEvenStopPrice.ToString(UiStrings.mN());
                    GhostText.Foreground = new SolidColorBrush(WColor.FromRgb(224, 170, 90));
                    return;
                }
                if (resolved)
                {
                    GhostText.Text = UiStrings.qb() + beTicks.ToString() + UiStrings.qC() + beOffset.ToString() + UiStrings.nK();
                    GhostText.Foreground = green;
                    return;
                }
                if (feeCoverFallback)
                {
                    GhostText.Text = UiStrings.qb() + panelAutoBETicks.ToString() + UiStrings.qc() + ProgressIndex.ToString() + UiStrings.qD();
                    GhostText.Foreground = new SolidColorBrush(WColor.FromRgb(200, 138, 74));
                    return;
                }
                GhostText.Text = UiStrings.qb() + panelAutoBETicks.ToString() + UiStrings.qc() + ProgressIndex.ToString() + UiStrings.nK();
                GhostText.Foreground = grey;
            }
        }

        /// <summary>Returns the stop price it set, or 0 when it set none.</summary>
        private double MoveStopToBreakEven(int ticks)
        {
            Account acc = FindAccount();
            if (acc == null)
            {
                Print(UiStrings.Qu());
                return 0;
            }
            Position pos = acc.Positions.FirstOrDefault(IsInstrumentMonitored);
            if (pos == null || pos.MarketPosition == MarketPosition.Flat) return 0;
            // The stop is the average price shifted by ticks times TickSize, rounded to the tick.
            // A long at 100.00 with a tick of 0.25 and 2 ticks gives 100.50; a short gives 99.50.
            // A negative ticks value puts the stop on the opposite side of entry.
            double stopPrice = pos.MarketPosition == MarketPosition.Long
                ? Instrument.MasterInstrument.RoundToTickSize(pos.AveragePrice + ticks * TickSize)
                : Instrument.MasterInstrument.RoundToTickSize(pos.AveragePrice - ticks * TickSize);
            // No stop is placed when the bid (for a long) or ask (for a short) reads 0, and 0 is
            // returned.
            if ((pos.MarketPosition == MarketPosition.Long ? GetBidPrice() : GetAskPrice()) == 0) return 0;
            ProtectPosition(acc, pos, stopPrice);
            return stopPrice;
        }

        /// <summary>
        /// Auto-BE: once the open position is the trigger's ticks in profit, the stop moves to
        /// entry plus the offset, once a trade. Going flat arms it again for the next trade.
        /// </summary>
        private void ApplyAutoBreakEven()
        {
            // With no position, the moved flag and stored stop are reset, which arms auto-BE for
            // the next trade.
            Position pos = account == null ? null : account.Positions.FirstOrDefault(IsActiveInstrumentPosition);
            if (pos == null)
            {
                IsAutoBreakEvenMoved = false;
                AutoBreakEvenStopPrice = 0;
                return;
            }
            if (!IsAutoBreakEvenOn || IsAutoBreakEvenMoved || TickSize <= 0)
                return;
            bool isLong = pos.MarketPosition == MarketPosition.Long;
            double price = ResolveMarkPrice(isLong);
            int triggerTicks, offsetTicks;
            ResolveBreakEven(pos.Quantity, out triggerTicks, out offsetTicks);
            // The trigger needs the mark price to be at least triggerTicks times TickSize beyond
            // the average price. A long at 100.00 with a tick of 0.25 and a trigger of 8 needs a
            // mark of 102.00 or higher.
            if (price <= 0 || (isLong ? price - pos.AveragePrice : pos.AveragePrice - price) < triggerTicks * TickSize)
                return;
            AutoBreakEvenStopPrice = MoveStopToBreakEven(offsetTicks);
            // The moved flag is set only when a stop price was returned, so a move that returned 0
            // is tried again on the next call.
            IsAutoBreakEvenMoved = AutoBreakEvenStopPrice > 0;
        }

        #endregion
    }
}
