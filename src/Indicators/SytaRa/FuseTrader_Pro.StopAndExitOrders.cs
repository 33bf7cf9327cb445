/*
 * Places and resizes the exit orders that protect the chart instrument's open position on the
 * selected account. SetMaxLossStop works out a stop price from the average entry price and hands
 * it to ProtectPosition. ProtectPosition either flattens, stops because of an existing stop, or
 * submits a new stop with restored limit targets through SubmitExitOrders. If managed orders must
 * go first, it cancels them and waits on cancel confirmations or a five-second timer.
 * SubscribeOrderUpdates and RegisterLinkedOrders attach context objects to account events and
 * queue their detach actions in pendingActions under ordersLock. ClosePartialPosition sends a
 * market close and then trims resting exits with TrimPositionOrders.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Http;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using Localization;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        /// <summary>
        /// Computes a stop MaxLossTicks away from the position's average price and protects the
        /// first enabled position with it. Example: long at 4500.00 with MaxLossTicks 8 and tick
        /// 0.25 gives 4498.00, and a short at the same price gives 4502.00.
        /// </summary>
        private void SetMaxLossStop()
        {
            // With no account, only a message is printed and nothing is submitted.
            Account acct = FindAccount();
            if (acct == null)
            {
                Print(UiStrings.S_NoAccount());
                return;
            }

            // Only the first position that passes IsInstrumentEnabled is used; a missing or flat
            // position leaves nothing to protect.
            Position pos = acct.Positions.FirstOrDefault(IsInstrumentEnabled);
            if (pos == null || pos.MarketPosition == MarketPosition.Flat)
                return;

            double stopPrice = pos.MarketPosition == MarketPosition.Long
                ? Instrument.MasterInstrument.RoundToTickSize(pos.AveragePrice - MaxLossTicks * TickSize)
                : Instrument.MasterInstrument.RoundToTickSize(pos.AveragePrice + MaxLossTicks * TickSize);

            ProtectPosition(acct, pos, stopPrice);
        }

        /// <summary>
        /// If the stop is not beyond the threshold, the position is flattened. Otherwise the
        /// remembered targets and active orders are captured under the account's order lock, and
        /// the exit orders are either submitted at once or after the managed orders are cancelled.
        /// </summary>
        private void ProtectPosition(Account acct, Position pos, double stopPrice)
        {
            if (pos == null || pos.MarketPosition == MarketPosition.Flat)
                return;
            // A stop on the wrong side of the market cannot protect the position, so the code
            // alerts the user and closes the position at market instead of placing it.
            if (!IsBeyondThreshold(pos.MarketPosition == MarketPosition.Long, stopPrice))
            {
                NotifyLockChange(UiStrings.S_StopFetchFailedTitle(), acct, UiStrings.S_StopFetchFailedBody() + stopPrice.ToString(UiStrings.S_StopFormat()) + UiStrings.S_StopLossClosed());
                ShowAlertPopup(0, UiStrings.S_StopFetchFailedActive(), UiStrings.S_StopFetchFailedDetail() + stopPrice.ToString(UiStrings.S_StopFormat()) + UiStrings.S_StopInvalidProceed(), acct);
                FlattenInstrumentPosition(acct);
                return;
            }

            List<double[]> existingTargets = new List<double[]>();
            List<Order> remaining;
            // Holding the account's order lock keeps both snapshots and the unmanaged-stop check
            // taken from one consistent view of the order list.
            lock (acct.Orders)
            {
                // The limit price and quantity of each order matching IsNamedEntryOrder are saved
                // as [price, quantity] pairs, so SubmitExitOrders can rebuild them later as
                // targets.
                foreach (Order t in acct.Orders.Where(IsNamedEntryOrder).ToList())
                    existingTargets.Add(new double[] { t.LimitPrice, t.Quantity });

                List<Order> activeStops = acct.Orders.Where(IsActiveOrder).ToList();
                Order existing = activeStops.FirstOrDefault(DelegateCache.Instance.IsUnmanagedStopOrder);
                // An active order matching IsUnmanagedStopOrder makes the method log its name and
                // return, so no second stop is placed next to it.
                if (existing != null)
                {
                    PrintMessage(UiStrings.S_ForeignSellAlreadyPresent() + (string.IsNullOrEmpty(existing.Name) ? UiStrings.S_UnnamedOrder() : existing.Name) + UiStrings.S_InsteadOfContract());
                    return;
                }
                remaining = activeStops.Where(DelegateCache.Instance.IsManagedEntryOrder).ToList();
            }

            // With no managed orders to clear, the new stop and targets go out at once, and no
            // adoption list is passed.
            if (remaining.Count == 0)
            {
                SubmitExitOrders(acct, stopPrice, existingTargets, null);
                return;
            }

            CancelOrdersAndConfirm(acct, remaining, stopPrice, existingTargets);
        }

        /// <summary>
        /// Cancels the given orders, tracks their ids until the cancels are confirmed, and then
        /// finishes through OrderCancelContext.Complete. Completion comes either at once, when
        /// every order is already cancelled, pending cancel or rejected, or by order updates or a
        /// one-shot timeout.
        /// </summary>
        private void CancelOrdersAndConfirm(
            Account acct,
            List<Order> remaining,
            double stopPrice,
            List<double[]> existingTargets)
        {
            var state = new OrderCancelContext
            {
                Account = acct,
                Indicator = this,
                StopPrice = stopPrice,
                Levels = existingTargets,
                Orders = remaining,
                SyncRoot = new object(),
            };
            // PendingIds starts with every order id to be cancelled; ids are removed as their
            // cancels are seen.
            state.PendingIds = new HashSet<string>(state.Orders.Select(o => o.OrderId));
            state.IsCompleted = false;
            state.OrderHandler = null;
            state.Timer = null;

            // Complete is bound as the finishing action; here it is invoked with false when no ids
            // remain pending.
            state.OnDone = new Action<bool>(state.Complete);
            state.OrderHandler = new EventHandler<OrderEventArgs>(state.OnOrderUpdate);

            // The order-update handler is attached before any cancel is sent, so updates that
            // arrive during the cancel loop are not missed.
            state.Account.OrderUpdate += state.OrderHandler;

            bool allDone;
            foreach (Order o in state.Orders)
            {
                // Each order is cancelled on its own, so one failing cancel is logged and the rest
                // are still attempted.
                try
                {
                    state.Account.Cancel(new Order[] { o });
                }
                catch (Exception ex)
                {
                    Print(UiStrings.S_CancelForeignFailed() + ex.Message);
                }
            }

            // The same SyncRoot handed to the context guards PendingIds while the states already
            // reached are checked.
            lock (state.SyncRoot)
            {
                foreach (Order o in state.Orders)
                {
                    // CancelPending counts as done along with Cancelled and Rejected, so an order
                    // whose cancel has only been accepted is not waited for.
                    if (o.OrderState == OrderState.Cancelled
                        || o.OrderState == OrderState.CancelPending
                        || o.OrderState == OrderState.Rejected)
                    {
                        state.PendingIds.Remove(o.OrderId);
                    }
                }

                allDone = state.PendingIds.Count == 0;
            }

            if (allDone)
            {
                state.OnDone(false);
                return;
            }

            // The timer fires OnTimeout once after 5000 ms; the Infinite period keeps it from
            // repeating.
            state.Timer = new System.Threading.Timer(state.OnTimeout, null, 5000, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Builds one full-size StopMarket exit and limit targets taken from existingTargets,
        /// submits them as one batch, and then starts watching the stop. A failed submit flattens
        /// the position, and any other exception is only logged.
        /// </summary>
        private void SubmitExitOrders(Account acct, double stopPrice, List<double[]> existingTargets, List<Order> preCapturedOcoAll = null)
        {
            var flattener = new PositionFlattener
            {
                Indicator = this,
                Account = acct,
            };
            try
            {
                Position pos = flattener.Account.Positions.FirstOrDefault(flattener.MatchesInstrument);
                // A missing or flat position gives a quantity of zero, and the method returns
                // without submitting anything.
                int positionQty = pos != null && pos.MarketPosition != MarketPosition.Flat ? pos.Quantity : 0;
                if (positionQty <= 0)
                {
                    return;
                }

                bool alreadyProtected = false;
                bool isLong = pos.MarketPosition == MarketPosition.Long;
                // Longs exit with Sell and shorts with BuyToCover, and the stop and every target
                // use that action.
                OrderAction stopAction = isLong ? OrderAction.Sell : OrderAction.BuyToCover;

                // When a list of previously captured orders is given, its active members decide
                // between adopting them and refusing to seed.
                if (preCapturedOcoAll != null)
                {
                    List<Order> adoption = preCapturedOcoAll.Where(DelegateCache.Instance.IsActiveOrder).ToList();

                    // Any active stop or limit among the captured orders would duplicate the new
                    // exits, so seeding is cancelled with an alert and nothing is sent.
                    if (adoption.Any(DelegateCache.Instance.IsStopOrLimit))
                    {
                        NotifyLockChange(UiStrings.S_CannotSeedAdopt(), flattener.Account, UiStrings.S_DuplicateTargets() + adoption.Count.ToString() + UiStrings.S_UnsafeMarket());
                        ShowAlertPopup(1, UiStrings.S_CannotSeedMarketCancelled(), UiStrings.S_CannotSeedMarketBody(), flattener.Account);
                        return;
                    }

                    // Active captured orders of other types still mark the position as protected,
                    // which makes the target loop below add no targets.
                    if (adoption.Count > 0)
                    {
                        alreadyProtected = true;
                        NotifyLockChange(UiStrings.S_CannotSeedBug(), flattener.Account, UiStrings.S_CannotSeedAdopted());
                        ShowAlertPopup(1, UiStrings.S_CannotAutoSeedActive(), UiStrings.S_CannotSeedAlreadyProtected(), flattener.Account);
                    }
                }

                // This check is repeated here because prices can move between ProtectPosition's
                // check and building the order, and this path moves the stop rather than
                // flattening.
                if (!IsBeyondThreshold(isLong, stopPrice))
                {
                    // The stopPrice is replaced by a stop one tick beyond the override price.
                    // Example: long with a price of 4500.25 and tick 0.25 gives 4500.00.
                    double ltp = isLong ? GetBidPrice() : GetAskPrice();
                    double stop = Instrument.MasterInstrument.RoundToTickSize(isLong ? ltp - TickSize : ltp + TickSize);
                    NotifyLockChange(UiStrings.S_StopRepositionedTitle(), flattener.Account, UiStrings.S_InvalidStopFallback() + stopPrice.ToString(UiStrings.S_StopFormat()) + UiStrings.S_BelowMarketReplace() + stop.ToString(UiStrings.S_StopFormat()) + UiStrings.S_BelowBid());
                    ShowAlertPopup(2, UiStrings.S_StopRepositioned() + stop.ToString(UiStrings.S_StopFormat()), UiStrings.S_InvalidStopReplaced() + stopPrice.ToString(UiStrings.S_StopFormat()) + UiStrings.S_BelowMarketNowSet(), flattener.Account);
                    stopPrice = stop;
                }

                // The stop covers the whole position quantity at the checked price, with a zero
                // limit price, since a StopMarket order uses only the stop price.
                Order stopOrder = flattener.Account.CreateOrder(
                    Instrument,
                    stopAction,
                    OrderType.StopMarket,
                    TimeInForce.Gtc,
                    positionQty,
                    0,
                    stopPrice,
                    UiStrings.S_Empty(),
                    UiStrings.S_InitialStopName(),
                    null);

                // Targets are filled in their saved order until the position quantity is used up.
                // Example: a position of 3 with saved targets of 2 and 2 gives targets of 2 and 1,
                // and any further saved levels are skipped.
                int remainingQty = positionQty;
                List<Order> targetOrders = new List<Order>();
                foreach (double[] item in existingTargets)
                {
                    if (alreadyProtected || remainingQty <= 0)
                        break;

                    // The saved quantity is stored as a double and is cast back to int here.
                    int allocatedQty = Math.Min((int)item[1], remainingQty);
                    if (allocatedQty > 0)
                    {
                        targetOrders.Add(flattener.Account.CreateOrder(
                            Instrument,
                            stopAction,
                            OrderType.Limit,
                            TimeInForce.Gtc,
                            allocatedQty,
                            item[0],
                            0,
                            UiStrings.S_Empty(),
                            UiStrings.S_RestoredTargetName(),
                            null));
                        remainingQty -= allocatedQty;
                    }
                }

                // The watcher is set up before submitting; its returned callback is invoked with
                // the stop only after the submit succeeds.
                Action<Order> onStopSubmitted = SubscribeOrderUpdates(flattener.Account, stopOrder, new Action(flattener.FlattenPositions));

                // The stop is placed first in the batch, ahead of the targets, and everything is
                // sent in a single Submit call.
                List<Order> batch = new List<Order> { stopOrder };
                batch.AddRange(targetOrders);
                try
                {
                    flattener.Account.Submit(batch.ToArray());
                }
                catch (Exception submitEx)
                {
                    Print(UiStrings.S_SubmitFailed() + submitEx.Message);
                    NotifyLockChange(UiStrings.S_StopSubmitFailedTitle(), flattener.Account, UiStrings.S_StopSubmitFailedExposed());
                    ShowAlertPopup(0, UiStrings.S_StopFetchFailedActive(), UiStrings.S_StopSubmitFailed(), flattener.Account);
                    FlattenInstrumentPosition(flattener.Account);
                    return;
                }

                if (VerboseLog)
                {
                    Print(UiStrings.S_SubmittedPrefix() + stopAction.ToString() + UiStrings.S_SubmittedStopMid() + stopPrice.ToString(UiStrings.S_StopFormat()) + UiStrings.S_SubmittedQtyMid() + positionQty.ToString() + UiStrings.S_SubmittedTargetsMid() + targetOrders.Count.ToString() + UiStrings.S_SubmittedReattachFollows());
                }

                // An exception from the callback is only logged, because the orders have already
                // been submitted.
                if (onStopSubmitted != null)
                {
                    try
                    {
                        onStopSubmitted(stopOrder);
                    }
                    catch (Exception reattachEx)
                    {
                        Print(UiStrings.S_ReattachFailed() + reattachEx.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Print(UiStrings.S_SeedStopFailed() + ex.Message);
            }
        }

        /// <summary>
        /// Creates an OrderWatchContext for the stop, binds its handlers, queues its Unsubscribe as
        /// a pending action, and attaches it to the account's order and position events. It returns
        /// the context's OnOrderStateChanged, which the caller runs on the stop once it has been
        /// submitted.
        /// </summary>
        private Action<Order> SubscribeOrderUpdates(Account acct, Order stopOrder, Action postAdoptionCheck = null)
        {
            var st = new OrderWatchContext
            {
                Account = acct,
                Indicator = this,
                StopOrder = stopOrder,
                OnRejected = postAdoptionCheck,
                SyncRoot = new object(),
                OnDone = null,
                OrderUpdateHandler = null,
                PositionUpdateHandler = null,
                OnOrderFilled = null,
                AdjustToPosition = null,
            };

            st.AdjustToPosition = new Action<string>(st.AdjustQuantity);
            st.OnOrderFilled = new Action<Order>(st.OnOrderStateChanged);
            st.OrderUpdateHandler = new EventHandler<OrderEventArgs>(st.OnOrderEvent);
            st.PositionUpdateHandler = new EventHandler<PositionEventArgs>(st.OnPositionEvent);
            st.OnDone = new Action(st.Unsubscribe);

            // pendingActions is shared with other watchers and is always changed under ordersLock.
            lock (ordersLock)
            {
                pendingActions.Add(st.OnDone);
            }

            st.Account.OrderUpdate += st.OrderUpdateHandler;
            st.Account.PositionUpdate += st.PositionUpdateHandler;

            return st.OnOrderFilled;
        }

        /// <summary>
        /// Registers a stop/target pair for joint tracking only once. The key joins the stop id, a
        /// separator and the target id, so the same two orders given in reverse order make a
        /// different key.
        /// </summary>
        private void LinkOrderPair(Account acct, Order stop, Order target)
        {
            string pairKey = stop.OrderId + UiStrings.S_IdSeparator() + target.OrderId;
            // The check and the add are done under one lock, so two callers cannot both register
            // the same pair.
            lock (ordersLock)
            {
                if (processedPairs.Contains(pairKey))
                    return;
                processedPairs.Add(pairKey);
            }

            RegisterLinkedOrders(acct, stop, target, pairKey);
        }

        /// <summary>
        /// Creates a LinkedOrderContext for the pair, queues its Detach action in pendingActions,
        /// and attaches its handlers to the account's order and position events.
        /// </summary>
        private void RegisterLinkedOrders(Account acct, Order stop, Order target, string pairKey)
        {
            var st = new LinkedOrderContext
            {
                Account = acct,
                Indicator = this,
                PrimaryOrder = stop,
                SecondaryOrder = target,
                Label = pairKey,
                SyncLock = new object(),
                OnDone = null,
                OrderHandler = null,
                PositionHandler = null,
                AdjustToPosition = null,
            };

            st.AdjustToPosition = new Action<string>(st.AdjustQuantities);
            st.OrderHandler = new EventHandler<OrderEventArgs>(st.OnOrderUpdate);
            st.PositionHandler = new EventHandler<PositionEventArgs>(st.OnPositionUpdate);
            st.OnDone = new Action(st.Detach);

            lock (ordersLock)
            {
                pendingActions.Add(st.OnDone);
            }

            st.Account.OrderUpdate += st.OrderHandler;
            st.Account.PositionUpdate += st.PositionHandler;
            if (VerboseLog)
                Print(UiStrings.S_ReattachWired() + st.PrimaryOrder.OrderId + UiStrings.S_ReattachWiredJoin() + st.SecondaryOrder.OrderId);
        }

        /// <summary>
        /// Cancels every order on the account that the context's IsCancellable accepts.
        /// </summary>
        private void CancelAccountOrders()
        {
            var context = new CancelAllContext();
            context.Owner = this;
            context.OrderAccount = FindAccount();
            if (context.OrderAccount == null)
            {
                Print(UiStrings.S_NoAccount());
                return;
            }

            lock (context.OrderAccount.Orders)
            {
                // The filtered orders are copied with ToList under the order lock before
                // CancelOrder runs on each, so cancelling does not change the sequence being
                // walked.
                context.OrderAccount.Orders.Where(context.IsCancellable).ToList().ForEach(context.CancelOrder);
            }
        }

        /// <summary>
        /// Closes a percentage of the position with a market order, or flattens it on the UI
        /// dispatcher when the rounded quantity reaches the full position.
        /// </summary>
        private void ClosePartialPosition(double pct)
        {
            var helper = new FlattenHelper();
            helper.Host = this;
            // Without a chart trader or chart control the method returns before looking up the
            // account.
            if (chartTrader == null || ChartControl == null)
                return;

            helper.FlattenAccount = FindAccount();
            if (helper.FlattenAccount == null)
            {
                Print(UiStrings.S_NoAccount());
                return;
            }

            helper.OpenPosition = helper.FlattenAccount.Positions.FirstOrDefault(helper.IsSameInstrument);
            if (helper.OpenPosition == null || helper.OpenPosition.MarketPosition == MarketPosition.Flat)
                return;

            // The quantity is rounded with midpoints going away from zero. Example: 5 contracts at
            // 50% gives 2.5, which rounds to 3; 1 contract at 30% gives 0.3, which rounds to 0 and
            // returns.
            int qty = (int)Math.Round(helper.OpenPosition.Quantity * (pct / 100.0), MidpointRounding.AwayFromZero);
            if (qty <= 0)
                return;

            // A rounded quantity equal to or above the position, or a percentage of 100 or more,
            // becomes a full flatten run on the chart's dispatcher.
            if (qty >= helper.OpenPosition.Quantity || pct >= 100)
            {
                ChartControl.Dispatcher.InvokeAsync(new Action(helper.FlattenOrClick));
                return;
            }

            bool isLong = helper.OpenPosition.MarketPosition == MarketPosition.Long;

            try
            {
                OrderAction action = isLong ? OrderAction.Sell : OrderAction.BuyToCover;
                helper.FlattenAccount.Submit(new Order[] { helper.FlattenAccount.CreateOrder(Instrument, action, OrderType.Market, TimeInForce.Gtc, qty, 0, 0, UiStrings.S_Empty(), UiStrings.S_AutoVolClosePartial(), null) });
                // Resting exits are shrunk once the market close is sent, so they are not left
                // larger than the remaining position, and a close that fails leaves them whole.
                TrimPositionOrders(helper.FlattenAccount, helper.OpenPosition, qty);
            }
            catch (Exception ex)
            {
                Print(UiStrings.S_ClosePartialFailed() + ex.Message);
            }
        }

        /// <summary>
        /// Shrinks or cancels working exit orders by qty contracts, working through them in price
        /// order, so the resting exits shrink along with a position that has been partly closed.
        /// </summary>
        private void TrimPositionOrders(Account acct, Position pos, int qty)
        {
            // Nothing is trimmed for a missing or flat position or for a quantity of zero or less.
            if (pos == null || pos.MarketPosition == MarketPosition.Flat || qty <= 0)
                return;

            bool isLong = pos.MarketPosition == MarketPosition.Long;

            List<Order> working;
            lock (acct.Orders)
            {
                // Working exit orders (sells for a long, buys for a short) are copied under the
                // lock, so resting entries are never trimmed. All later decisions use this copy.
                working = acct.Orders.Where(IsActiveOrder).Where(o => (o.OrderAction == OrderAction.Sell || o.OrderAction == OrderAction.SellShort) == isLong).ToList();
            }

            // A stop matching IsWholePositionStop switches to ReduceOrders, which is given that
            // stop and only the restored targets; the pairing below is skipped.
            Order special = working.FirstOrDefault(DelegateCache.Instance.IsWholePositionStop);
            if (special != null)
            {
                List<Order> exits = working.Where(DelegateCache.Instance.IsRestoredTargetOrder).ToList();
                ReduceOrders(acct, special, exits, isLong, qty);
                return;
            }

            List<Order> stops = working.Where(DelegateCache.Instance.IsStopOrder).ToList();
            List<Order> targets = working.Where(DelegateCache.Instance.IsLimitOrder).ToList();
            List<OrderPair> pairs = new List<OrderPair>();
            HashSet<Order> pairedTargets = new HashSet<Order>();

            // Each stop is paired with the first limit order sharing its non-empty OCO id. A stop
            // with no OCO id, or with no match, becomes a pair with no target.
            foreach (Order stop in stops)
            {
                var matcher = new OcoMatcher();
                matcher.AnchorOrder = stop;
                Order target = !string.IsNullOrEmpty(matcher.AnchorOrder.Oco) ? targets.FirstOrDefault(matcher.IsSameOco) : null;
                if (target != null)
                    pairedTargets.Add(target);

                // A paired entry takes the target's quantity and limit price, and a stop with no
                // target takes its own quantity and stop price.
                pairs.Add(new OrderPair
                {
                    StopOrder = matcher.AnchorOrder,
                    TargetOrder = target,
                    Quantity = target != null ? target.Quantity : matcher.AnchorOrder.Quantity,
                    Price = target != null ? target.LimitPrice : matcher.AnchorOrder.StopPrice,
                });
            }

            // Limit orders not matched to any stop are added as pairs with no stop.
            foreach (Order target in targets)
            {
                if (!pairedTargets.Contains(target))
                {
                    pairs.Add(new OrderPair
                    {
                        StopOrder = null,
                        TargetOrder = target,
                        Quantity = target.Quantity,
                        Price = target.LimitPrice,
                    });
                }
            }

            // Pairs are sorted by GetPairPrice, lowest first for a long and highest first for a
            // short, and are trimmed in that order.
            pairs = isLong
                ? pairs.OrderBy(DelegateCache.Instance.GetPairPrice).ToList()
                : pairs.OrderByDescending(DelegateCache.Instance.GetPairPrice).ToList();

            int reduced = 0;
            foreach (OrderPair pair in pairs)
            {
                // Trimming ends once the reduced total reaches the requested quantity.
                if (reduced >= qty)
                    return;

                int needed = qty - reduced;
                string label = (pair.StopOrder != null ? pair.StopOrder.Name : UiStrings.S_Empty())
                    + (pair.StopOrder != null && pair.TargetOrder != null ? UiStrings.S_PairJoin() : UiStrings.S_Empty())
                    + (pair.TargetOrder != null ? pair.TargetOrder.Name : UiStrings.S_Empty());

                // A pair that fits within the quantity still needed is removed whole. Example:
                // trimming 3 from pairs of 2 and 2 cancels the first, then resizes the second to
                // 1.
                if (pair.Quantity <= needed)
                {
                    // Only one order is cancelled here: the stop when the pair has one, and the
                    // target otherwise.
                    Order toCancel = pair.StopOrder ?? pair.TargetOrder;
                    try
                    {
                        acct.Cancel(new Order[] { toCancel });
                        if (VerboseLog)
                            Print(UiStrings.S_TrimPrefix() + label + UiStrings.S_SubmittedQtyMid() + pair.Quantity.ToString() + UiStrings.S_AtPriceMid() + pair.Price.ToString(UiStrings.S_StopFormat()) + UiStrings.S_CancelledSuffix());
                    }
                    catch (Exception ex)
                    {
                        Print(UiStrings.S_TrimCancelFailed() + ex.Message);
                    }
                    // The pair's quantity counts as reduced even when the cancel throws.
                    reduced += pair.Quantity;
                    continue;
                }

                // keepQty is what stays on this pair after the still-needed part is taken from it.
                int keepQty = pair.Quantity - needed;
                if (pair.StopOrder != null && pair.TargetOrder != null)
                {
                    // The old legs' prices and actions are copied first, because both orders are
                    // rebuilt rather than changed in place.
                    double stopPrice = pair.StopOrder.StopPrice;
                    // A limit price is carried over only when the old stop is a StopLimit; other
                    // stop types get zero.
                    double limitPrice = pair.StopOrder.OrderType == OrderType.StopLimit ? pair.StopOrder.LimitPrice : 0;
                    OrderType stopType = pair.StopOrder.OrderType;
                    OrderAction stopAction = pair.StopOrder.OrderAction;
                    double targetPrice = pair.TargetOrder.LimitPrice;
                    OrderAction targetAction = pair.TargetOrder.OrderAction;

                    try
                    {
                        // Both new legs share a fresh OCO id made from a prefix and the current
                        // UTC ticks, so they form a new OCO group of their own.
                        string oco = UiStrings.S_ResizeOcoPrefix() + DateTime.UtcNow.Ticks.ToString();
                        Order newStop = acct.CreateOrder(Instrument, stopAction, stopType, TimeInForce.Gtc, keepQty, limitPrice, stopPrice, oco, UiStrings.S_ResizedStopName(), null);
                        Order newTarget = acct.CreateOrder(Instrument, targetAction, OrderType.Limit, TimeInForce.Gtc, keepQty, targetPrice, 0, oco, UiStrings.S_RestoredTargetName(), null);
                        acct.Submit(new Order[] { newStop, newTarget });
                        if (VerboseLog)
                            Print(UiStrings.S_TrimPrefix() + label + UiStrings.S_SubmittedQtyMid() + pair.Quantity.ToString() + UiStrings.S_AtPriceMid() + pair.Price.ToString(UiStrings.S_StopFormat()) + UiStrings.S_ResizedToMid() + keepQty.ToString() + UiStrings.S_OcoMid() + oco + UiStrings.S_ResizeSuffix());
                    }
                    catch (Exception ex)
                    {
                        // The old legs are cancelled only once the resized pair is sent, so a
                        // failed submit leaves them protecting the position, and the quantity
                        // still needed is taken from the next pair.
                        Print(UiStrings.S_ResubmitPairFailed() + ex.Message);
                        continue;
                    }

                    // Each old leg is cancelled in its own try, so one failing cancel still lets
                    // the other leg be cancelled.
                    try
                    {
                        acct.Cancel(new Order[] { pair.StopOrder });
                    }
                    catch (Exception ex)
                    {
                        Print(UiStrings.S_CancelStopLegFailed() + ex.Message);
                    }

                    try
                    {
                        acct.Cancel(new Order[] { pair.TargetOrder });
                    }
                    catch (Exception ex)
                    {
                        Print(UiStrings.S_CancelTargetLegFailed() + ex.Message);
                    }
                }
                else
                {
                    // A pair with one order is resized in place by setting QuantityChanged and
                    // sending a Change.
                    Order single = pair.StopOrder ?? pair.TargetOrder;
                    try
                    {
                        single.QuantityChanged = keepQty;
                        acct.Change(new Order[] { single });
                        if (VerboseLog)
                            Print(UiStrings.S_TrimPrefix() + label + UiStrings.S_SubmittedQtyMid() + pair.Quantity.ToString() + UiStrings.S_AtPriceMid() + pair.Price.ToString(UiStrings.S_StopFormat()) + UiStrings.S_ChangedQtyMid() + keepQty.ToString());
                    }
                    catch (Exception ex)
                    {
                        Print(UiStrings.S_ChangeQtyFailed() + ex.Message);
                    }
                }
                // After a resize, the full quantity still needed counts as reduced, so the next
                // pass returns.
                reduced += needed;
            }
        }
    }
}
