/*
 * Supplies the handlers and small state holders that the indicator attaches to NinjaTrader account
 * events and to chart mouse, keyboard and context-menu events. LinkedOrderContext watches a
 * stop/target pair under its own SyncLock. When one side fills it cancels the partner if that
 * partner is still live. A fill, cancel or reject ends tracking. Chart handlers turn a one-shot
 * click mode and modifier clicks into price orders, and run a drag flow: a left click hit-tests
 * badges and orders and stores PanelHitTarget, and a second left click submits at the tick-rounded
 * price under the cursor, while Escape resets it. Single-purpose classes hold captured values for
 * LINQ predicates and deferred calls, and ConfirmDialogBuilder shows a non-modal confirmation
 * window that closes itself after 12 seconds.
 */
#region Using declarations
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
#endregion

//This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        #region Linked orders, cancel and flatten helpers
        private sealed partial class LinkedOrderContext
        {
            /// <summary>
            /// Handles order events for the pair. Events for another instrument, or for orders
            /// whose OrderId matches neither PrimaryOrder nor SecondaryOrder, return at once. A
            /// fill cancels a live partner and calls OnDone. A cancel or reject calls OnDone. Any
            /// other state changes nothing.
            /// </summary>
            internal void OnOrderUpdate(object sender, NinjaTrader.Cbi.OrderEventArgs e)
            {
                // Taking SyncLock keeps this handler and OnPositionUpdate from running for the
                // same pair at the same time on different event threads.
                lock (SyncLock)
                {
                    try
                    {
                        var order = e.Order;

                        // Instruments are compared by FullName, so an order on a different
                        // contract of the same master instrument is treated as foreign and
                        // ignored.
                        if (order == null || order.Instrument?.FullName != Indicator.Instrument.FullName)
                            return;

                        // Verify this is one of our orders
                        Order pairedOrder;
                        // Orders are matched by OrderId, not by reference. When the other side was
                        // never set, pairedOrder is null, and a fill then skips the cancel but
                        // still ends tracking.
                        if (PrimaryOrder != null && order.OrderId == PrimaryOrder.OrderId)
                        {
                            pairedOrder = SecondaryOrder;
                        }
                        else if (SecondaryOrder != null && order.OrderId == SecondaryOrder.OrderId)
                        {
                            pairedOrder = PrimaryOrder;
                        }
                        else
                        {
                            return; // Not our order
                        }

                        // SL OR TP triggered (filled)
                        if (order.OrderState == OrderState.Filled)
                        {
                            // Cancel the paired order if it is still live
                            if (pairedOrder != null && (
                                pairedOrder.OrderState == OrderState.Working ||
                                pairedOrder.OrderState == OrderState.Accepted ||
                                pairedOrder.OrderState == OrderState.PartFilled ||
                                pairedOrder.OrderState == OrderState.TriggerPending ||
                                pairedOrder.OrderState == OrderState.ChangeSubmitted ||
                                pairedOrder.OrderState == OrderState.Submitted))
                            {
                                try
                                {
                                    // Only live partners (Working, Accepted, PartFilled,
                                    // TriggerPending, ChangeSubmitted, Submitted) are cancelled. A
                                    // partner in any other state is left alone, but tracking still
                                    // ends below.
                                    Account.Cancel(new[] { pairedOrder });
                                    if (Indicator.VerboseLog)
                                        Indicator.Print(Localization.UiStrings.Vt() + order.Name + Localization.UiStrings.VU() + pairedOrder.Name);
                                }
                                catch (Exception exCancel)
                                {
                                    Indicator.Print(Localization.UiStrings.Vu() + exCancel.Message);
                                }
                            }

                            // Remove from tracking
                            OnDone();
                        }
                        else if (
                            order.OrderState == OrderState.Cancelled ||
                            order.OrderState == OrderState.Rejected)
                        {
                            // Order was cancelled/rejected → remove from tracking
                            OnDone();
                        }

                        // States other than Filled, Cancelled and Rejected fall through with no
                        // change. For example, a PartFilled update on one side leaves the partner
                        // working and the pair still tracked.
                        return;
                    }
                    catch (Exception exOrderUpdate)
                    {
                        // Any exception also ends tracking. The empty catch around OnDone keeps a
                        // second failure from escaping the event handler.
                        Indicator.Print(Localization.UiStrings.VV() + exOrderUpdate.Message);
                        try { OnDone(); } catch { }
                        return;
                    }
                }
            }
            /// <summary>
            /// Resizes the pair to the position through AdjustQuantities, which also cancels the
            /// pair and ends tracking once the position is flat.
            /// </summary>
            internal void OnPositionUpdate(object sender, NinjaTrader.Cbi.PositionEventArgs e)
            {
                // Uses the same SyncLock as OnOrderUpdate, so a resize never interleaves with a
                // fill being processed.
                lock (SyncLock)
                {
                    try
                    {
                        AdjustToPosition(Localization.UiStrings.VO());
                        return;
                    }
                    catch (Exception exPositionUpdate)
                    {
                        // A failure here is only printed. Unlike OnOrderUpdate, an exception in
                        // this handler does not call OnDone, so the pair stays tracked.
                        Indicator.Print(Localization.UiStrings.Vv() + exPositionUpdate.Message);
                        return;
                    }
                }
            }
            /// <summary>
            /// Unhooks the context from the account and from the indicator's tracking collections.
            /// Each unsubscribe sits in its own try, so a failure removing OrderHandler still lets
            /// PositionHandler and the tracking entries be removed.
            /// </summary>
            internal void Detach()
            {
                // Unsubscribe from NinjaTrader events
                try
                {
                    Account.OrderUpdate -= OrderHandler;
                }
                catch { }

                try
                {
                    Account.PositionUpdate -= PositionHandler;
                }
                catch { }

                // Remove from tracking collections
                lock (Indicator.ordersLock)
                {
                    // Takes the indicator's ordersLock rather than SyncLock because pendingActions
                    // and processedPairs belong to the indicator. The pair is removed from both by
                    // its OnDone callback and its Label.
                    Indicator.pendingActions.Remove(OnDone);
                    Indicator.processedPairs.Remove(Label);
                }
            }
        }

        /// <summary>
        /// Holds the indicator and account for a cancel-all pass. IsCancellable serves as the
        /// filter over the account's orders, and CancelOrder is called once per order that passes.
        /// </summary>
        private sealed class CancelAllContext
        {
            public FuseTrader_Pro Owner;
            public NinjaTrader.Cbi.Account OrderAccount;
            /// <summary>
            /// Live means Working, Accepted, PartFilled, TriggerPending, ChangeSubmitted or Submitted
            /// on this chart's instrument.
            /// </summary>
            internal bool IsCancellable(NinjaTrader.Cbi.Order order)
            {
                // Both conditions must hold. A Filled or Cancelled order on this instrument
                // returns false, and so does a Working order on another instrument.
                return
                        order.Instrument.FullName == Owner.Instrument.FullName &&
                        (
                            order.OrderState == OrderState.Working ||
                            order.OrderState == OrderState.Accepted ||
                            order.OrderState == OrderState.PartFilled ||
                            order.OrderState == OrderState.TriggerPending ||
                            order.OrderState == OrderState.ChangeSubmitted ||
                            order.OrderState == OrderState.Submitted
                        );
            }
            /// <summary>
            /// Each order is sent as its own one-element array, so a cancel that throws for one
            /// order does not affect the cancel calls for the others.
            /// </summary>
            internal void CancelOrder(NinjaTrader.Cbi.Order order)
            {
                // A failed cancel is printed and does not reach the caller, so the other orders are
                // still cancelled.
                try { OrderAccount.Cancel(new[] { order }); } catch (Exception ex) { Owner.Print("Cancel all: " + order.Name + " " + ex.Message); }
            }
        }

        /// <summary>
        /// Closes this chart's position, preferring the close button in the chart's trading panel
        /// and falling back to a direct account flatten when that button cannot be found.
        /// </summary>
        private sealed class FlattenHelper
        {
            public FuseTrader_Pro Host;
            public NinjaTrader.Cbi.Account FlattenAccount;
            public NinjaTrader.Cbi.Position OpenPosition;
            /// <summary>
            /// Matches positions on the chart's instrument by FullName only. It does not look at
            /// MarketPosition, so a flat position entry for the instrument also matches.
            /// </summary>
            internal bool IsSameInstrument(NinjaTrader.Cbi.Position position)
            {
                return position.Instrument.FullName == Host.Instrument.FullName;
            }
            internal void FlattenOrClick()
            {
                // FindDescendants searches the visual tree under chartTrader. The button filter
                // delegate is created on first use and stored in DelegateCache.CloseButtonFilter,
                // so later calls reuse the same instance.
                var closeBtn = FindDescendants<Button>(Host.chartTrader)
                                      .FirstOrDefault(DelegateCache.CloseButtonFilter ?? (DelegateCache.CloseButtonFilter = new Func<Button, bool>(DelegateCache.Instance.IsCloseButton)));
                if (closeBtn != null)
                {
                    // Raising ClickEvent runs the handlers attached to the button's Click event,
                    // so the close goes through the same code a real click would reach.
                    closeBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
                else
                {
                    // Used only when no matching button was found. OpenPosition must be set before
                    // this call, because its Instrument is what gets flattened.
                    FlattenAccount.Flatten(new[] { OpenPosition.Instrument });
                }
            }
        }

        /// <summary>
        /// Predicate state for picking out the orders that share AnchorOrder's OCO id. Because the
        /// comparison is plain string equality, the anchor itself also matches if it appears in the
        /// list being filtered.
        /// </summary>
        private sealed class OcoMatcher
        {
            public NinjaTrader.Cbi.Order AnchorOrder;
            internal bool IsSameOco(NinjaTrader.Cbi.Order order)
            {
                return order.Oco == AnchorOrder.Oco;
            }
        }
        #endregion

        #region Chart mouse and keyboard handlers
        /// <summary>
        /// Handlers for click mode, in which a preset ClickModePrice and side are placed by the
        /// next left click. Mouse movement draws a preview while the mode is active.
        /// </summary>
        private sealed class ChartMouseHandlers
        {
            public NinjaTrader.Gui.Chart.ChartControl ChartHost;
            public FuseTrader_Pro Indicator;
            internal void OnMouseMoveTrack(object sender, MouseEventArgs e)
            {
                try
                {
                    // Outside click mode this handler does nothing, so ordinary mouse movement
                    // never redraws the preview.
                    if (!Indicator.IsClickModeActive)
                        return;
                    var p = e.GetPosition(ChartHost);
                    // Moves of less than one pixel on both axes are skipped. For example, going
                    // from (100, 50) to (100.4, 50.7) does not redraw, but going to (101.2, 50)
                    // does.
                    if (Math.Abs(Indicator.lastPreviewX - p.X) < 1 && Math.Abs(Indicator.lastPreviewY - p.Y) < 1)
                        return;
                    Indicator.lastPreviewX = p.X;
                    Indicator.lastPreviewY = p.Y;
                    Indicator.ShowClickPreview(p.X, p.Y);
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
            /// <summary>
            /// This handler does not check IsClickModeActive. Any right press it receives sets
            /// IsMenuOpen, ends click mode and is swallowed. OnRightMouseUp and OnContextMenu read
            /// IsMenuOpen to swallow the matching release and the chart's menu.
            /// </summary>
            internal void OnMouseDownTrack(object sender, MouseButtonEventArgs e)
            {
                try
                {
                    if (e.ChangedButton == MouseButton.Right)
                    {
                        Indicator.IsMenuOpen = true;
                        Indicator.EndClickMode();
                        e.Handled = true;
                        return;
                    }
                    if (e.ChangedButton != MouseButton.Left)
                        return;

                    // If click is inside the info panel, dismiss it and swallow the click
                    var clickPos = e.GetPosition(ChartHost);
                    // A zero-width HitRect means no info panel is shown. A left click inside the
                    // panel ends click mode and is swallowed without placing an order.
                    if (Indicator.HitRect.Width > 0 && Indicator.HitRect.Contains(new Point(clickPos.X, clickPos.Y)))
                    {
                        Indicator.EndClickMode();
                        e.Handled = true;
                        return;
                    }

                    // With ClickModePrice at zero or below, the click passes through and click mode
                    // stays active. Otherwise the value goes straight to SubmitPriceOrder.
                    if (Indicator.ClickModePrice <= 0)
                        return;

                    // When IsActionBlocked takes the click, no order is submitted, but click mode
                    // still ends.
                    if (Indicator.IsActionBlocked(Localization.UiStrings.VW()))
                    {
                        Indicator.EndClickMode();
                        e.Handled = true;
                        return;
                    }
                    // The order price is the stored ClickModePrice, not the price under the
                    // cursor, and the side comes from IsClickModeBuy. Ending click mode right
                    // after means each activation places at most one order.
                    Indicator.SubmitPriceOrder(Indicator.ClickModePrice, Indicator.IsClickModeBuy);
                    Indicator.EndClickMode();
                    e.Handled = true;
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
        }

        /// <summary>
        /// Handlers for modifier-key click trading and for right-click ownership. A modifier plus
        /// left press buys at the clicked price, a modifier plus right release sells, and
        /// IsMenuOpen makes sure a right-click owned here never opens the chart's menu.
        /// </summary>
        private sealed class ContextMenuHandlers
        {
            public FuseTrader_Pro Indicator;
            public NinjaTrader.Gui.Chart.ChartControl ChartHost;
            internal void OnHotkeyMouseDown(object sender, MouseButtonEventArgs e)
            {
                try
                {
                    if (!Indicator.EnableClickOrderHotkey)
                        return;               // feature killed — no behavior at all
                    // Click mode and an active drag target each take priority, so a modifier click
                    // during either one is left to those handlers.
                    if (Indicator.IsClickModeActive || Indicator.PanelHitTarget != ChartHitTarget.None)
                        return;
                    if (e.ChangedButton != MouseButton.Left)
                        return;

                    if (!Indicator.IsClickModifierDown())
                        return;

                    // The click is marked handled before IsActionBlocked and the price checks, so the
                    // chart never sees a modifier+left click even when no order results.
                    e.Handled = true;
                    Indicator.HideOverlay();
                    Indicator.UpdateRefreshTimer();

                    if (Indicator.IsActionBlocked(Localization.UiStrings.Vw()))
                        return;

                    if (Indicator.chartScale == null)
                        return;
                    var p = e.GetPosition(ChartHost);
                    // The cursor Y is converted to a price through chartScale and then rounded to
                    // the nearest tick. For example, with a tick size of 0.25, a raw 4501.13
                    // becomes 4501.25.
                    double clickPrice = Indicator.Instrument.MasterInstrument.RoundToTickSize(Indicator.chartScale.GetValueByY((float)p.Y));
                    // Non-positive prices, such as a click below zero on the price scale, produce
                    // no order even though the click was already swallowed.
                    if (clickPrice <= 0)
                        return;

                    // true selects the buy side. Unlike OnMouseDownTrack, the price here comes
                    // from the mouse position rather than from a stored value.
                    Indicator.SubmitPriceOrder(clickPrice, true);
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
            /// <summary>
            /// Handles the sell side on the right button's release, with the same gates and price
            /// conversion as OnHotkeyMouseDown.
            /// </summary>
            internal void OnHotkeyMouseUp(object sender, MouseButtonEventArgs e)
            {
                try
                {
                    if (!Indicator.EnableClickOrderHotkey)
                        return;               // feature killed — no behavior at all

                    if (Indicator.IsClickModeActive || Indicator.PanelHitTarget != ChartHitTarget.None)
                        return;

                    if (e.ChangedButton != MouseButton.Right)
                        return;

                    if (!Indicator.IsClickModifierDown())
                        return;

                    // Debug: show what canvas state is when right-click fires
                    if (Indicator.VerboseLog)
                        Indicator.Print(Localization.UiStrings.VX()
                            + (Mouse.Captured?.GetType().Name ?? Localization.UiStrings.Np())
                            + Localization.UiStrings.Vx() + e.Handled);

                    // As with the left click, the event is marked handled before the blocked and
                    // price checks, so the chart never sees a modifier plus right release.
                    e.Handled = true;
                    Indicator.HideOverlay();
                    Indicator.UpdateRefreshTimer();

                    if (Indicator.IsActionBlocked(Localization.UiStrings.VY()))
                        return;

                    if (Indicator.chartScale == null)
                        return;
                    var p = e.GetPosition(ChartHost);
                    double clickPrice = Indicator.Instrument.MasterInstrument.RoundToTickSize(Indicator.chartScale.GetValueByY((float)p.Y));
                    if (clickPrice <= 0)
                        return;

                    // false selects the sell side. Mouse capture is released only on this path,
                    // because blocked or unpriced clicks return before reaching the release.
                    Indicator.SubmitPriceOrder(clickPrice, false);

                    // Release mouse capture so canvas goes back to normal
                    if (Mouse.Captured != null)
                        Mouse.Capture(null);
                    // Logged after the release, so the printed capture type shows whether
                    // Mouse.Capture(null) cleared it.
                    if (Indicator.VerboseLog)
                        Indicator.Print(Localization.UiStrings.Vy()
                            + (Mouse.Captured?.GetType().Name ?? Localization.UiStrings.Np()));
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
            /// <summary>
            /// Consumes the IsMenuOpen flag set by OnMouseDownTrack or OnChartMouseUp. The first
            /// right release after the flag is set clears it and is swallowed. This check runs
            /// before the hotkey gate, so the flag is cleared even when EnableClickOrderHotkey is
            /// off.
            /// </summary>
            internal void OnRightMouseUp(object sender, MouseButtonEventArgs e)
            {
                try
                {
                    if (e.ChangedButton != MouseButton.Right)
                        return;

                    if (Indicator.VerboseLog)
                        Indicator.Print(Localization.UiStrings.VZ()
                            + Indicator.IsMenuOpen + Localization.UiStrings.Vx() + e.Handled);

                    if (Indicator.IsMenuOpen)
                    {
                        Indicator.IsMenuOpen = false;
                        e.Handled = true;
                        if (Mouse.Captured != null)
                            Mouse.Capture(null);
                        return;
                    }

                    // Only the flag handling above runs when the hotkey feature is off. A right
                    // release with the modifier held is then left to the chart.
                    if (!Indicator.EnableClickOrderHotkey)
                        return;               // feature killed — no behavior at all

                    if (!Indicator.IsClickModifierDown())
                        return;

                    if (Indicator.VerboseLog)
                        Indicator.Print(Localization.UiStrings.Vz()
                            + (Mouse.Captured?.GetType().Name ?? Localization.UiStrings.Np())
                            + Localization.UiStrings.Vx() + e.Handled);

                    // Swallow the MouseUp while in click-trading entry mode so the
                    // default right-click handling does not run afterwards.
                    e.Handled = true;

                    // Clear mouse capture so crosshair tracking resumes
                    if (Mouse.Captured != null)
                        Mouse.Capture(null);
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
            internal void OnContextMenu(object sender, ContextMenuEventArgs e)
            {
                try
                {
                    // Suppress the chart's context menu only while a right-click is owned
                    // here (menu flag set, or click-trading hotkey held). Any other
                    // right-click still gets the default menu.
                    if (Indicator.IsMenuOpen ||
                        (Indicator.EnableClickOrderHotkey && Indicator.IsClickModifierDown()))
                    {
                        if (Indicator.VerboseLog)
                            Indicator.Print(Localization.UiStrings.vA());
                        // Marking ContextMenuEventArgs handled stops WPF from opening the chart's
                        // context menu for this right-click.
                        e.Handled = true;
                    }
                    else if (Indicator.VerboseLog)
                    {
                        Indicator.Print(Localization.UiStrings.va()
                            + Indicator.IsMenuOpen);
                    }
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
            /// <summary>
            /// Always records the crosshair position and arms the hotkey flag. UpdateRefreshTimer
            /// is called only on the first move after a leave: after OnHotkeyMouseLeave, the next
            /// move calls it once, and later moves do not.
            /// </summary>
            internal void OnHotkeyMouseMove(object sender, MouseEventArgs e)
            {
                try
                {
                    var p = e.GetPosition(ChartHost);
                    bool wasFree = !Indicator.isHotkeyArmed;
                    Indicator.isHotkeyArmed = true;
                    Indicator.CrosshairX = p.X;
                    Indicator.CrosshairY = p.Y;

                    if (wasFree)
                        Indicator.UpdateRefreshTimer();

                    if (Indicator.PanelHitTarget != ChartHitTarget.None)
                        return;   // a drag is in progress

                    // The preview is cleared when the feature is off, when click mode is drawing
                    // its own preview, or when the modifier is no longer held. Otherwise the price
                    // lines follow the cursor.
                    if (!Indicator.EnableClickOrderHotkey || Indicator.IsClickModeActive || !Indicator.IsClickModifierDown())
                    {
                        Indicator.HideOverlay();  // Clear click preview when hotkey released
                        return;
                    }

                    Indicator.ShowPriceLines(p.X, p.Y);   // Update click preview
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
            /// <summary>
            /// Disarms the flag so the next move into the chart counts as the first one again and
            /// restarts the refresh timer.
            /// </summary>
            internal void OnHotkeyMouseLeave(object sender, MouseEventArgs e)
            {
                try
                {
                    Indicator.isHotkeyArmed = false;
                    Indicator.HideOverlay();
                    Indicator.UpdateRefreshTimer();
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
        }

        /// <summary>
        /// Runs the drag flow for stop, target and entry orders: hit testing on press, cursor
        /// feedback on move, a second click to confirm, and Escape to cancel. The two Func fields
        /// cache the position filters so that one delegate instance is built per filter.
        /// </summary>
        private sealed class ChartEventRelay
        {
            public NinjaTrader.Gui.Chart.ChartControl ChartHost;
            public FuseTrader_Pro Indicator;
            public Func<NinjaTrader.Cbi.Position, bool> FindOpenPosition;
            public Func<NinjaTrader.Cbi.Position, bool> FindOpenPositionForCursor;
            internal void OnChartMouseDown(object sender, MouseButtonEventArgs e)
            {
                try
                {
                    if (e.ChangedButton != MouseButton.Left)
                        return;
                    if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        return;   // Ctrl+LClick belongs to click-trading, not SL/PT drag

                    var p = e.GetPosition(ChartHost);

                    // If already dragging, second click confirms the order at current Y
                    if (Indicator.PanelHitTarget != ChartHitTarget.None)
                    {
                        // The target is copied into dragging before PanelHitTarget is cleared, and
                        // clearing it stops OnChartMouseMove from updating the drag. A null
                        // chartScale or a non-positive price ends the drag without an order.
                        var dragging = Indicator.PanelHitTarget;
                        Indicator.PanelHitTarget = ChartHitTarget.None;
                        e.Handled = true;
                        Indicator.HideDragOverlay();
                        ChartHost.Cursor = null;
                        Indicator.UpdateRefreshTimer();

                        if (Indicator.chartScale != null)
                        {
                            double targetPrice = Indicator.Instrument.MasterInstrument.RoundToTickSize(
                                Indicator.chartScale.GetValueByY((float)p.Y));
                            if (targetPrice > 0)
                                Indicator.SubmitDragOrder(dragging, targetPrice);
                        }
                        return;
                    }

                    // The feature and trial gates apply only to starting a new drag. The confirm
                    // branch above runs before them, so a drag already in progress can still be
                    // confirmed.
                    if (!Indicator.EnableDragSLPT || Indicator.IsTrialActive)
                        return;

                    if (Indicator.IsClickModeActive)
                        return;

                    // Status-indicator click takes priority over SL/PT drag.
                    if (Indicator.IsEntryBadgeShown && Indicator.EntryBadgeBounds.Contains(p))
                    {
                        e.Handled = true;
                        // The entry badge calls MoveStopToBreakEvenOffset instead of starting a
                        // drag. Its exception is printed here, whereas the outer catch would drop
                        // it without a message.
                        try { Indicator.MoveStopToBreakEvenOffset(); }
                        catch (Exception exClose)
                        {
                            Indicator.Print(Localization.UiStrings.uW() + exClose.Message);
                        }
                        return;
                    }

                    var account = Indicator.account;
                    if (account == null)
                        return;

                    // Picks the first non-flat position on this chart's instrument. The filter
                    // delegate is built on first use and kept in FindOpenPosition.
                    var activePosition = account.Positions.FirstOrDefault(
                        FindOpenPosition ?? (FindOpenPosition = new Func<NinjaTrader.Cbi.Position, bool>(this.IsTradablePosition)));

                    // Hit-test priority is: StopLoss (StopBadgeBounds while shown), then Target
                    // (TargetBadgeBounds while shown), then a protective order of the open
                    // position, and only then any order (Entry). Non-Entry states can only
                    // come from inside the activePosition != null branch, so the position fields
                    // below are read only when a position exists.
                    ChartHitTarget newState = ChartHitTarget.None;
                    Order targetOrder = null;
                    bool isBuyOrder = false;
                    bool isLimitOrder = false;

                    if (activePosition != null)
                    {
                        // Exit orders take the side opposite to the position: Sell for a long
                        // position and BuyToCover for any other non-flat position.
                        var exitAction = activePosition.MarketPosition == MarketPosition.Long
                            ? OrderAction.Sell : OrderAction.BuyToCover;

                        if (Indicator.IsStopBadgeShown && Indicator.StopBadgeBounds.Contains(p))
                        {
                            newState = ChartHitTarget.StopLoss;
                            var exitSLs = Indicator.GetWorkingOrders(account, exitAction, true, false);
                            // A single matching order becomes the target. With two or more,
                            // targetOrder stays null, yet the StopLoss state is still set and the
                            // drag starts.
                            targetOrder = exitSLs.Count == 1 ? exitSLs[0] : null;
                        }
                        else if (Indicator.IsTargetBadgeShown && Indicator.TargetBadgeBounds.Contains(p))
                        {
                            newState = ChartHitTarget.Target;
                            var exitTPs = Indicator.GetWorkingOrders(account, exitAction, false, false);
                            // Uses the same single-match rule as the stop badge, here applied to
                            // the exit target orders.
                            targetOrder = exitTPs.Count == 1 ? exitTPs[0] : null;
                        }
                        else
                        {
                            // When neither badge was hit, HitTestProtectiveOrder fills in both
                            // newState and targetOrder through its out parameters.
                            Indicator.HitTestProtectiveOrder(p, account, activePosition, out newState, out targetOrder);
                        }
                    }

                    // Also runs when a position exists but none of its handles were hit. In that
                    // case the out parameter replaces targetOrder with the order found here.
                    if (newState == ChartHitTarget.None &&
                        Indicator.HitTestAnyOrder(p, account, out isBuyOrder, out isLimitOrder, out targetOrder))
                    {
                        newState = ChartHitTarget.Entry;
                    }

                    if (newState == ChartHitTarget.None)
                        return;

                    // From here on a target was hit: the click is swallowed and the drag state is
                    // stored for OnChartMouseMove and for the confirming click.
                    e.Handled = true;
                    Indicator.PanelHitTarget = newState;
                    // SymbolName receives the target order's OrderId, or null when no single order
                    // matched.
                    Indicator.SymbolName = targetOrder?.OrderId;
                    // The quantity falls back from the order to the position to zero. For example,
                    // with two stop orders, targetOrder is null, so a 3-lot position gives 3.
                    Indicator.ContractSize = targetOrder?.Quantity ?? activePosition?.Quantity ?? 0;

                    // Entry comes from an arbitrary order hit, which may have no position, so
                    // only the hit flags are stored for it.
                    if (newState == ChartHitTarget.Entry)
                    {
                        Indicator.IsLong = isBuyOrder;
                        Indicator.IsShort = isLimitOrder;
                    }
                    else
                    {
                        Indicator.CurrentPosition = activePosition.MarketPosition;
                        Indicator.PositionQuantity = activePosition.Quantity;
                        Indicator.EntryPrice = activePosition.AveragePrice;
                    }

                    Indicator.IsFlat = true;
                    // The press point seeds dragX and dragY, which OnChartMouseMove then updates
                    // on each move.
                    Indicator.dragX = p.X;
                    Indicator.dragY = p.Y;

                    ChartHost.Cursor = Cursors.Arrow;
                    // Focusing the chart control lets it receive key presses such as Escape while
                    // the drag is pending.
                    ChartHost.Focus();
                    Indicator.UpdateRefreshTimer();
                    Indicator.RefreshPriceLine(p.X, p.Y);
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
            /// <summary>
            /// A position qualifies when it is on this chart's instrument and is not flat, so a
            /// flat entry for the same instrument never starts a drag.
            /// </summary>
            internal bool IsTradablePosition(NinjaTrader.Cbi.Position position)
            {
                return position.Instrument.FullName == Indicator.Instrument.FullName
                    && position.MarketPosition != MarketPosition.Flat;
            }
            /// <summary>
            /// While a drag target is set, this handler moves the drag line. Otherwise it switches
            /// to the arrow cursor only when the pointer is over something that can be dragged.
            /// </summary>
            internal void OnChartMouseMove(object sender, MouseEventArgs e)
            {
                try
                {
                    var p = e.GetPosition(ChartHost);

                    // While dragging, keep arrow cursor and update drag indicator
                    if (Indicator.PanelHitTarget != ChartHitTarget.None)
                    {
                        ChartHost.Cursor = Cursors.Arrow;
                        Indicator.dragX = p.X;
                        Indicator.dragY = p.Y;
                        Indicator.RefreshPriceLine(p.X, p.Y);
                        return;
                    }

                    if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        return;   // Ctrl held → click-trading preview, don't show drag cursor

                    if (!Indicator.EnableDragSLPT || Indicator.IsTrialActive)
                    {
                        // Feature off → reset the cursor and skip handle detection entirely.
                        if (ChartHost.Cursor != null)
                            ChartHost.Cursor = null;
                        return;
                    }

                    // Only show the Arrow cursor when hovering over a draggable target.
                    bool overHandle = (Indicator.IsStopBadgeShown && Indicator.StopBadgeBounds.Contains(p))
                        || (Indicator.IsTargetBadgeShown && Indicator.TargetBadgeBounds.Contains(p))
                        || (Indicator.IsEntryBadgeShown && Indicator.EntryBadgeBounds.Contains(p));
                    // When no badge is under the pointer, it falls back to the order hit tests and
                    // discards their out values, because only the yes or no answer is needed for
                    // the cursor.
                    if (!overHandle)
                    {
                        var account = Indicator.account;
                        var pos = account?.Positions.FirstOrDefault(FindOpenPositionForCursor ?? (FindOpenPositionForCursor = new Func<NinjaTrader.Cbi.Position, bool>(IsTradablePositionForCursor)));
                        overHandle = Indicator.HitTestProtectiveOrder(p, account, pos, out _, out _);
                        if (!overHandle && account != null)
                            overHandle = Indicator.HitTestAnyOrder(p, account, out _, out _, out _);
                    }
                    // Setting the cursor to null clears the local value, so the chart returns to
                    // its default cursor.
                    ChartHost.Cursor = overHandle ? Cursors.Arrow : null;
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
            /// <summary>
            /// Same rule as IsTradablePosition, cached in its own field, FindOpenPositionForCursor.
            /// </summary>
            internal bool IsTradablePositionForCursor(NinjaTrader.Cbi.Position position)
            {
                return position.Instrument.FullName == Indicator.Instrument.FullName
                    && position.MarketPosition != MarketPosition.Flat;
            }
            /// <summary>
            /// Has no button check, so any release while a target is set is swallowed. IsMenuOpen
            /// is set so that OnRightMouseUp and OnContextMenu swallow the next right release and
            /// the chart's menu.
            /// </summary>
            internal void OnChartMouseUp(object sender, MouseButtonEventArgs e)
            {
                try
                {
                    if (Indicator.VerboseLog)
                        Indicator.Print(Localization.UiStrings.vB() + Indicator.PanelHitTarget
                            + Localization.UiStrings.Vx() + e.Handled);

                    if (Indicator.PanelHitTarget == ChartHitTarget.None) return;

                    e.Handled = true;
                    Indicator.IsMenuOpen = true;
                    Indicator.ResetDragState();

                    if (Indicator.VerboseLog)
                        Indicator.Print(Localization.UiStrings.vb() + Indicator.IsMenuOpen);
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
            /// <summary>
            /// Escape resets the drag only while a target is set. e.Handled is not set, so the key
            /// still reaches other handlers.
            /// </summary>
            internal void OnChartKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
            {
                try
                {
                    if (Indicator.PanelHitTarget == ChartHitTarget.None) return;   // not dragging
                    if (e.Key != Key.Escape) return;   // only Escape cancels

                    Indicator.ResetDragState();
                }
                catch { /* cosmetic — never throw out of an event handler */ }
            }
        }

        /// <summary>
        /// Colors the quick buttons so that the one at SelectedIndex stands out. The loop assumes
        /// quickButtons has at least four entries and skips null ones. A SelectedIndex outside 0 to
        /// 3 leaves all four in the unselected style.
        /// </summary>
        private sealed class ButtonHighlighter
        {
            public FuseTrader_Pro Owner;
            public int SelectedIndex;
            internal void HighlightSelectedButton()
            {
                for (int i = 0; i < 4; i++)
                {
                    if (Owner.quickButtons[i] != null)
                    {
                        bool isSelected = (i == SelectedIndex);
                        // An alpha of 220 makes the selected background nearly opaque, against 60
                        // for the others. New brushes are created on every call.
                        Owner.quickButtons[i].Background = isSelected
                            ? new SolidColorBrush(Color.FromArgb(220, 50, 80, 160))
                            : new SolidColorBrush(Color.FromArgb(60, 80, 90, 130));
                        Owner.quickButtons[i].Foreground = isSelected
                            ? Brushes.White
                            : new SolidColorBrush(Color.FromRgb(200, 205, 220));
                    }
                }
            }
        }

        #endregion
        #region Order filters and deferred actions
        /// <summary>
        /// Predicate state for finding live orders on this chart's instrument that carry OrderName.
        /// </summary>
        private sealed class NamedOrderMatcher
        {
            public FuseTrader_Pro Owner;
            public string OrderName;
            /// <summary>
            /// The name match is exact and case-sensitive. The live states are the same as in
            /// CancelAllContext.
            /// </summary>
            internal bool MatchesOpenOrder(NinjaTrader.Cbi.Order order)
            {
                return order.Instrument.FullName == Owner.Instrument.FullName
                    && order.Name == OrderName
                    && (order.OrderState == OrderState.Working
                        || order.OrderState == OrderState.Accepted
                        || order.OrderState == OrderState.PartFilled
                        || order.OrderState == OrderState.TriggerPending
                        || order.OrderState == OrderState.ChangeSubmitted
                        || order.OrderState == OrderState.Submitted);
            }
        }

        private sealed class DeferredApplier
        {
            public FuseTrader_Pro Owner;
            public bool IsLong;
            public double TargetPrice;
            /// <summary>
            /// Holds IsLong and TargetPrice so PlaceLimitEntry can run later with the values captured
            /// now.
            /// </summary>
            internal void ApplyValue()
            {
                // IsLong and TargetPrice are read from the public fields at call time, so any
                // change made to them before this runs changes the order that is placed.
                Owner.PlaceLimitEntry(IsLong, TargetPrice);
            }
        }
        #endregion
        #region Confirmation dialog
        /// <summary>
        /// Builds and shows a non-modal confirmation window. Title, Message, OnConfirm and
        /// ButtonText must be set before ShowDialog. A ConfirmDialogHandlers instance links back to
        /// this builder and holds the window and timer that its handlers need.
        /// </summary>
        private sealed class ConfirmDialogBuilder
        {
            public FuseTrader_Pro Indicator;
            public string Title;
            public string Message;

            public Action OnConfirm;
            public string ButtonText;
            internal void ShowDialog()
            {
                try
                {
                    var handlers = new ConfirmDialogHandlers();
                    handlers.Parent = this;

                    // Close any existing popup before showing a new one
                    try
                    {
                        // SettingsWindow holds at most one popup. Closing the old one runs its own
                        // Closed handler, which clears the slot only while the slot still points
                        // to that window.
                        if (Indicator.SettingsWindow != null)
                        {
                            Indicator.SettingsWindow.Close();
                        }
                    }
                    catch { }

                    FontFamily modalFont = null;
                    try { modalFont = Indicator.GetPanelFontFamily(); } catch { }

                    // The owner is null when the parent window is not a Chart, and the check below
                    // then centers the window on the screen instead.
                    var window = new NinjaTrader.Gui.Tools.NTWindow
                    {
                        Caption = Title,
                        Owner = System.Windows.Window.GetWindow(Indicator.ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart,
                        IsModal = false,
                        IsMaximizeEnabled = false,
                        IsMinimizeEnabled = false,
                        ResizeMode = System.Windows.ResizeMode.NoResize,
                        SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                        ShowActivated = false  // don't steal focus on open
                    };
                    handlers.Window = window;

                    // When no owner chart window, center on screen instead
                    if (window.Owner == null)
                        window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

                    // ── Content ──
                    var stack = new System.Windows.Controls.StackPanel
                    {
                        Margin = new System.Windows.Thickness(16),
                        MaxWidth = 460
                    };

                    var msgText = new System.Windows.Controls.TextBlock
                    {
                        Text = Message,
                        FontFamily = modalFont,
                        FontSize = 13,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Color.FromRgb(174, 180, 186)),
                        Margin = new System.Windows.Thickness(0, 0, 0, 12)
                    };
                    stack.Children.Add(msgText);

                    // ── Buttons: optional action + OK ──
                    var buttonPanel = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                    };

                    // Theme the action button in the modal's accent color
                    if (OnConfirm != null && !string.IsNullOrEmpty(ButtonText))
                    {
                        var actionAccent = Color.FromRgb(51, 209, 122);          // signal-long green
                        // The action button appears only when both OnConfirm and a non-empty
                        // ButtonText are set. Otherwise the window shows just the second button.
                        var actionBtn = new Button
                        {
                            Content = ButtonText,
                            FontFamily = modalFont,
                            FontSize = 12.5,
                            Height = 30,
                            MinWidth = 170,
                            Padding = new System.Windows.Thickness(12, 0, 12, 0),
                            Template = MakePillButtonTemplate(actionAccent),
                            FocusVisualStyle = null,
                            Cursor = System.Windows.Input.Cursors.Hand,
                            Background = new SolidColorBrush(Color.FromArgb(36, actionAccent.R, actionAccent.G, actionAccent.B)),
                            Foreground = new SolidColorBrush(Color.FromRgb(123, 227, 168)),
                            Margin = new System.Windows.Thickness(0, 0, 8, 0)
                        };
                        // The action button closes the window first and then runs OnConfirm
                        // through the handler object.
                        actionBtn.Click += handlers.OnConfirmClick;
                        buttonPanel.Children.Add(actionBtn);
                    }

                    var okBtn = new Button
                    {
                        Content = OnConfirm != null ? Localization.UiStrings.Ou() : Localization.UiStrings.Pa(),
                        FontFamily = modalFont,
                        MinWidth = 70,
                        Height = 30
                    };
                    okBtn.Click += handlers.OnCancelClick;
                    buttonPanel.Children.Add(okBtn);
                    stack.Children.Add(buttonPanel);

                    window.Content = stack;
                    // The window is registered as the current popup before Show, so a later
                    // ShowDialog call can close it.
                    Indicator.SettingsWindow = window;
                    window.Closed += handlers.OnWindowClosed;

                    window.Show();

                    // ── Auto-dismiss on 12-second safety timer ──
                    var autoDismissTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = System.TimeSpan.FromSeconds(12)
                    };
                    // The timer starts only after Show. The Closed handler stops it, so a window
                    // closed early through a button does not leave a timer running.
                    handlers.CloseTimer = autoDismissTimer;
                    autoDismissTimer.Tick += handlers.OnTimerTick;
                    window.Closed += handlers.OnWindowClosedStopTimer;
                    autoDismissTimer.Start();
                }
                catch (Exception ex)
                {
                    // Any failure while building or showing the window is printed and goes no
                    // further.
                    Indicator.Print(Localization.UiStrings.vC() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Event targets for one confirmation window. They share that window, its auto-dismiss
        /// timer and the builder that holds the callback.
        /// </summary>
        private sealed class ConfirmDialogHandlers
        {
            public NinjaTrader.Gui.Tools.NTWindow Window;
            public System.Windows.Threading.DispatcherTimer CloseTimer;
            public FuseTrader_Pro.ConfirmDialogBuilder Parent;
            /// <summary>
            /// The window closes before OnConfirm runs, so the callback runs with the popup slot
            /// already cleared. An exception from the callback is printed.
            /// </summary>
            internal void OnConfirmClick(object sender, RoutedEventArgs e)
            {
                try { Window.Close(); } catch { }
                try { Parent.OnConfirm(); }
                catch (Exception ex)
                {
                    Parent.Indicator.Print(Localization.UiStrings.vc() + ex.Message);
                }
            }
            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                try { Window.Close(); } catch { }
            }
            internal void OnWindowClosed(object sender, EventArgs e)
            {
                // The equality check keeps a newer popup that took the slot after this one from
                // being cleared.
                if (Parent.Indicator.SettingsWindow == Window) Parent.Indicator.SettingsWindow = null;
            }
            internal void OnTimerTick(object sender, EventArgs e)
            {
                // Stopping first makes the timer fire only once. The Close then also triggers
                // OnWindowClosedStopTimer, which stops the already stopped timer again without
                // effect.
                CloseTimer.Stop();
                try { Window.Close(); } catch { }
            }
            internal void OnWindowClosedStopTimer(object sender, EventArgs e)
            {
                CloseTimer.Stop();
            }
        }
        #endregion
        #region Edit dialog state
        private sealed partial class DialogContext
        {
            public SolidColorBrush LabelBrush;
            public SolidColorBrush InputBackgroundBrush;
            public SolidColorBrush ActiveBrush;
            public System.Windows.Controls.Grid RootGrid;
            public SolidColorBrush InvalidLabelBrush;
            /// <summary>
            /// Index of the slot currently chosen in the edit dialog, passed to OnSlotSelected when
            /// the selection changes.
            /// </summary>
            public int SelectedSlot;
            public FuseTrader_Pro Indicator;
            public System.Windows.Controls.TextBlock TitleBlock;
            public System.Windows.Controls.TextBox NameBox;
            public System.Windows.Controls.TextBox StopTicksBox;
            /// <summary>
            /// The three target rows each pair a tick-distance box with a quantity box, alongside
            /// the single stop box above.
            /// </summary>
            public System.Windows.Controls.TextBox T1TicksBox;
            public System.Windows.Controls.TextBox T1QtyBox;
            public System.Windows.Controls.TextBox T2TicksBox;
            public System.Windows.Controls.TextBox T2QtyBox;
            public System.Windows.Controls.TextBox T3TicksBox;
            public System.Windows.Controls.TextBox T3QtyBox;
            /// <summary>
            /// Slot buttons of the edit dialog, recolored with ActiveBrush or SlotButtonBrush
            /// according to the selection.
            /// </summary>
            public System.Windows.Controls.Button[] Buttons;
            public SolidColorBrush AccentBrush;
            public SolidColorBrush SlotButtonBrush;
            /// <summary>
            /// Callback that receives the index of the slot the user picks.
            /// </summary>
            public Action<int> OnSlotSelected;
            public System.Windows.Window DialogWindow;
        }
        #endregion
    }
}
