/*
 * Lets the user drag working stop, limit and entry orders on the chart, and places or cancels the
 * named long and short entry orders from buttons. Mouse and key events reach the indicator through
 * a ChartEventRelay whose handlers AttachChartHandlers stores in fields. The hit tests pick the
 * order whose price lies within 5 pixels of the cursor. While dragging, RefreshPriceLine draws a
 * price line and label on an overlay canvas, and SubmitDragOrder moves the order or creates a new
 * exit order. PanelHitTarget and SymbolName hold the drag state shared by these methods;
 * ResetDragState and DetachChartHandlers clear them. RefreshButtonStates restyles the buttons by
 * whether the named entry orders exist.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		#region Chart Drag & Repositioning
        /// <summary>
        /// Turns the mouse Y into a tick-rounded price, checks it against the drag target and the
        /// position side, then draws a line across the panel with one label centred on it. With no
        /// chart, no scale or no drag in progress it returns before drawing.
        /// </summary>
        private void RefreshPriceLine(double mouseX, double mouseY)
        {
            ChartControl chart = ChartControl;
            if (chart == null || chartScale == null || PanelHitTarget == ChartHitTarget.None) return;
            // RoundToTickSize snaps to the nearest tick. With a tick of 0.25, 4501.13 becomes
            // 4501.25, because it is 0.12 from that tick and 0.13 from 4501.00.
            double price = Instrument.MasterInstrument.RoundToTickSize(chartScale.GetValueByY((float)mouseY));
            // A price of zero or below hides the overlay and brings the crosshair back, instead of
            // showing a label.
            if (price <= 0) {
				HideDragOverlay();
				return;
			}
			bool isLongPosition = CurrentPosition == MarketPosition.Long;
			DragPriceValidity validity = ResolveDragPriceValidity(PanelHitTarget, isLongPosition, price);
			// IsFlat becomes true exactly when ResolveDragPriceValidity accepts the current drag price.
			IsFlat = (validity == DragPriceValidity.Valid);
            // EnsureOverlay may leave overlayCanvas null. Nothing is then drawn, although IsFlat
            // has already been set from the validity above.
            EnsureOverlay();
            if (overlayCanvas == null) return;
            bool useFirstLabel;
			bool isLimitSide;
			// For an entry drag the label and the limit/stop wording follow the IsLong and IsShort
			// flags. For exit drags the first label is used when the position is not long, and
			// only the Target handle counts as the limit side.
			if (PanelHitTarget == ChartHitTarget.Entry) { useFirstLabel = IsLong; isLimitSide = IsShort; }
			else { useFirstLabel = !isLongPosition; isLimitSide = (PanelHitTarget == ChartHitTarget.Target); }
            Border activeBorder = useFirstLabel ? CrosshairBorderA : CrosshairBorderB;
			TextBlock activeText = useFirstLabel ? CrosshairTextA : CrosshairTextB;
            Border otherBorder = useFirstLabel ? CrosshairBorderB : CrosshairBorderA;
            // The prefix holds ContractSize and the side and type words picked by useFirstLabel
            // and isLimitSide. Both the valid and the invalid label start with it.
            string prefix = ContractSize.ToString() + Localization.UiStrings.mu() + (useFirstLabel ? Localization.UiStrings.RM() : Localization.UiStrings.Rl()) + Localization.UiStrings.mu() + (isLimitSide ? Localization.UiStrings.RK() : Localization.UiStrings.Rj()) + Localization.UiStrings.Rk();
			string labelText;
            Color labelColor;
            if (validity == DragPriceValidity.Valid) {
                if (PanelHitTarget == ChartHitTarget.Entry) {
                    labelText = prefix + price.ToString(Localization.UiStrings.mN());
                    labelColor = GetLabelColor(useFirstLabel, isLimitSide);
                } else {
                    // Exit labels add the absolute distance from EntryPrice, passed with the
                    // contract size to FormatWithMoneyValue. An entry at 4500.00 dragged to
                    // 4490.50 gives a distance of 9.5 in price units.
                    double distance = Math.Abs(price - EntryPrice);
                    string unitLabel = (PanelHitTarget == ChartHitTarget.StopLoss) ? Localization.UiStrings.mq() : Localization.UiStrings.mR();
                    labelText = prefix + price.ToString(Localization.UiStrings.mN()) + Localization.UiStrings.mU() + FormatWithMoneyValue(distance, ContractSize, unitLabel);
                    SolidColorBrush handleBrush = (PanelHitTarget == ChartHitTarget.StopLoss ? ColorSLHandle : ColorPTHandle) as SolidColorBrush;
                    // If the handle brush is not a SolidColorBrush, the colour falls back to red
                    // for the stop and lime green for the target.
                    labelColor = handleBrush != null ? handleBrush.Color : (PanelHitTarget == ChartHitTarget.StopLoss ? Colors.Red : Colors.LimeGreen);
                }
            } else {
				// An invalid price shows the prefix and a fixed suffix instead of a price, drawn
				// in the invalid-drag colour or gray.
				labelText = prefix + Localization.UiStrings.Rm();
				labelColor = (ColorDragInvalid is SolidColorBrush invalidBrush) ? invalidBrush.Color : Colors.Gray;
			}
            activeText.Text = labelText;
            SolidColorBrush labelBrush = new SolidColorBrush(labelColor);
			activeText.Foreground = labelBrush;
            Color backgroundColor = DarkenColor(labelColor);
			// The background is the darkened label colour at alpha 224 of 255, so about 88%
			// opaque.
			activeBorder.Background = new SolidColorBrush(Color.FromArgb(224, backgroundColor.R, backgroundColor.G, backgroundColor.B));
            string fontName = string.IsNullOrEmpty(LabelFontName) ? Localization.UiStrings.md() : LabelFontName;
			activeText.FontFamily = new System.Windows.Media.FontFamily(fontName);
            activeText.FontSize = LabelFontSize;
			activeText.FontWeight = LabelFontBold ? FontWeights.Bold : FontWeights.Normal;
            double lineY = chartScale.GetYByValue(price);
            Point lineStart; Point lineEnd;
			// TranslatePoint maps chart coordinates onto the overlay canvas. It throws when the
			// two elements share no visual ancestor; the method then returns with the overlay as
			// it was.
			try {
				lineStart = chart.TranslatePoint(new Point(ChartPanel.X, lineY), overlayCanvas);
				lineEnd = chart.TranslatePoint(new Point(ChartPanel.X + ChartPanel.W, lineY), overlayCanvas);
				chart.TranslatePoint(new Point(mouseX, lineY), overlayCanvas);
			}
            catch { return; }
            CrosshairLine.X1 = lineStart.X; CrosshairLine.Y1 = lineStart.Y; CrosshairLine.X2 = lineEnd.X; CrosshairLine.Y2 = lineEnd.Y;
            CrosshairLine.Stroke = labelBrush;
            // Measuring with unbounded space makes DesiredSize the label's natural size, which the
            // centring below needs.
            Size unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
            activeBorder.Measure(unbounded);
            // The label is centred horizontally on the line's midpoint and vertically on the line
            // itself.
            System.Windows.Controls.Canvas.SetLeft(activeBorder, (lineStart.X + lineEnd.X) / 2.0 - activeBorder.DesiredSize.Width / 2.0);
            System.Windows.Controls.Canvas.SetTop(activeBorder, lineEnd.Y - activeBorder.DesiredSize.Height / 2.0);
            activeBorder.Visibility = Visibility.Visible;
			// Only the active label stays visible; the other two labels are collapsed so an
			// earlier drag direction leaves no label behind.
			otherBorder.Visibility = Visibility.Collapsed;
			CrosshairBorderC.Visibility = Visibility.Collapsed;
            overlayCanvas.Visibility = Visibility.Visible;
            // The normal crosshair is hidden while the drag line is shown; HideDragOverlay
            // restores it.
            SuppressCrosshair();
            try { base.ChartControl?.InvalidateVisual(); } catch { }
        }
        /// <summary>
        /// Collapses the overlay, ignoring any exception from the canvas, and always restores the
        /// crosshair afterwards.
        /// </summary>
        private void HideDragOverlay()
        {
            try { if (overlayCanvas != null) overlayCanvas.Visibility = Visibility.Collapsed; } catch { }
			RestoreCrosshair();
        }
        /// <summary>
        /// Looks for the position's exit orders: Sell for a long position, BuyToCover otherwise.
        /// Orders with managed names are left out. Stop orders are checked before limit orders, so
        /// when both lie within 5 pixels of the point the stop is returned.
        /// </summary>
        private bool HitTestProtectiveOrder(Point point, Account acct, Position position, out ChartHitTarget target, out Order order)
        {
			target = ChartHitTarget.None; order = null;
			if (chartScale == null || position == null || acct == null) return false;
			// The rightmost 110 pixels of the panel never hit. With ChartPanel.X 0 and W 800, any
			// point with X above 690 returns false.
			if (point.X < ChartPanel.X || point.X > ChartPanel.X + ChartPanel.W - 110) return false;
			OrderAction exitAction = (position.MarketPosition == MarketPosition.Long) ? OrderAction.Sell : OrderAction.BuyToCover;
			foreach (Order stopOrder in GetWorkingOrders(acct, exitAction, true, false)) {
				double stopY = chartScale.GetYByValue(stopOrder.StopPrice);
				// The tolerance is 5 pixels either way. For a stop drawn at Y 300, a click at 304
				// hits and a click at 306 misses.
				if (Math.Abs(point.Y - stopY) <= 5.0) {
					target = ChartHitTarget.StopLoss; order = stopOrder; return true;
				}
			}
			foreach (Order limitOrder in GetWorkingOrders(acct, exitAction, false, false)) {
				double limitY = chartScale.GetYByValue(limitOrder.LimitPrice);
				if (Math.Abs(point.Y - limitY) <= 5.0) {
					target = ChartHitTarget.Target; order = limitOrder; return true;
				}
			}
			return false;
		}
        /// <summary>
        /// Searches buy limit, buy stop, sell limit, then sell stop orders, including managed
        /// names, and returns the first within 5 pixels. Only Buy and Sell actions are scanned, so
        /// BuyToCover orders are never found here.
        /// </summary>
        private bool HitTestAnyOrder(Point point, Account acct, out bool isBuy, out bool isLimit, out Order order)
        {
            isBuy = false; isLimit = false; order = null;
            if (chartScale == null || acct == null) return false;
            if (point.X < ChartPanel.X || point.X > ChartPanel.X + ChartPanel.W - 110.0) return false;
            foreach (bool buySide in new bool[] { true, false })
            {
                OrderAction action = buySide ? OrderAction.Buy : OrderAction.Sell;
                foreach (bool limitType in new bool[] { true, false })
                {
                    // The stopOrders argument is !limitType, so the limit pass gets only Limit
                    // orders and the stop pass gets only stop orders.
                    foreach (Order candidate in GetWorkingOrders(acct, action, !limitType, true))
                    {
                        double orderPrice = limitType ? candidate.LimitPrice : candidate.StopPrice;
                        double orderY = chartScale.GetYByValue(orderPrice);
                        if (Math.Abs(point.Y - orderY) <= 5.0)
                        {
                            isBuy = buySide; isLimit = limitType; order = candidate;
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// With no drag in progress the target counts as valid. An entry drag needs SymbolName and
        /// a tracked working entry order. An exit drag needs a non-flat position on the same side
        /// as CurrentPosition. When SymbolName is null, that position check alone passes, because
        /// SubmitDragOrder then creates a new exit order instead of moving one.
        /// </summary>
        private bool IsDragTargetStillValid()
        {
            if (PanelHitTarget == ChartHitTarget.None) return true;
            Account acct = account; if (acct == null) return false;
            if (PanelHitTarget == ChartHitTarget.Entry)
            {
                OrderAction entryAction = IsLong ? OrderAction.Buy : OrderAction.Sell;
                // The entry side comes from IsLong. IsShort selects limit orders; otherwise stop
                // orders are searched.
                List<Order> entryOrders = GetWorkingOrders(acct, entryAction, !IsShort, true);
                return SymbolName != null && entryOrders.Any(IsTrackedOrder);
            }
            Position position = acct.Positions.FirstOrDefault(IsNonFlatInstrumentPosition);
            if (position == null || position.MarketPosition != CurrentPosition) return false;
            OrderAction exitAction = (CurrentPosition == MarketPosition.Long) ? OrderAction.Sell : OrderAction.BuyToCover;
            List<Order> exitOrders = GetWorkingOrders(acct, exitAction, PanelHitTarget == ChartHitTarget.StopLoss, false);
            return SymbolName == null || exitOrders.Any(IsTrackedOrderId);
        }
        /// <summary>
        /// Clears the drag target and symbol, hides the overlay, and returns the cursor to the
        /// chart default. UpdateRefreshTimer then runs with the drag already cleared.
        /// </summary>
        private void ResetDragState()
        {
            PanelHitTarget = ChartHitTarget.None; SymbolName = null;
            HideDragOverlay();
            ChartControl chart = base.ChartControl;
            if (chart != null) chart.Cursor = null;
            UpdateRefreshTimer();
        }
        /// <summary>
        /// IsSettingsOpen keeps the handlers from being attached twice. The delegates are kept in
        /// fields so DetachChartHandlers can remove the same instances. When ChartControl is null
        /// it returns before setting the flag, so a later call can try again.
        /// </summary>
        private void AttachChartHandlers()
        {
			ChartEventRelay relay = new ChartEventRelay();
			relay.Indicator = this;
            if (IsSettingsOpen) return;
			relay.ChartHost = base.ChartControl;
			if (relay.ChartHost == null) return;
			OnSettingsMouseDown = new MouseButtonEventHandler(relay.OnChartMouseDown);
			OnSettingsMouseMove = new MouseEventHandler(relay.OnChartMouseMove);
			OnSettingsMouseUp = new MouseButtonEventHandler(relay.OnChartMouseUp);
			OnSettingsKeyDown = new KeyEventHandler(relay.OnChartKeyDown);
			relay.ChartHost.PreviewMouseLeftButtonDown += OnSettingsMouseDown;
			relay.ChartHost.MouseMove += OnSettingsMouseMove;
			relay.ChartHost.PreviewMouseRightButtonDown += OnSettingsMouseUp;
			relay.ChartHost.KeyDown += OnSettingsKeyDown;
			IsSettingsOpen = true;
        }
        /// <summary>
        /// Removal sits in a try block so that a failing chart still leaves the handler fields,
        /// IsSettingsOpen and the drag state cleared. The overlay is not hidden here.
        /// </summary>
        private void DetachChartHandlers()
        {
            try
            {
                ChartControl chart = base.ChartControl;
                if (chart != null)
                {
                    if (OnSettingsMouseDown != null) chart.PreviewMouseLeftButtonDown -= OnSettingsMouseDown;
                    if (OnSettingsMouseMove != null) chart.MouseMove -= OnSettingsMouseMove;
                    if (OnSettingsMouseUp != null) chart.PreviewMouseRightButtonDown -= OnSettingsMouseUp;
                    if (OnSettingsKeyDown != null) chart.KeyDown -= OnSettingsKeyDown;
                }
            }
            catch { }
            OnSettingsMouseDown = null; OnSettingsMouseMove = null; OnSettingsMouseUp = null; OnSettingsKeyDown = null; IsSettingsOpen = false;
            PanelHitTarget = ChartHitTarget.None; SymbolName = null;
        }
        private void ModifyOrderPrice(Account acct, Order order, double newPrice)
        {
            try
            {
                // Sell orders are dropped without a message when the new price is at or below
                // GetAskPrice. Buy-to-cover orders are dropped when the new price is at
                // or above GetBidPrice. Either check is skipped when its reference price is
                // zero or negative.
                if (order.OrderAction == OrderAction.Sell)
                {
                    double askPrice = GetAskPrice();
                    if (askPrice > 0 && newPrice <= askPrice) return;
                }
                else if (order.OrderAction == OrderAction.BuyToCover)
                {
                    double bidPrice = GetBidPrice();
                    if (bidPrice > 0 && newPrice >= bidPrice) return;
                }
                // Only the limit price is written before Account.Change. Stop prices go through
                // TryChangeStopPrice in SubmitDragOrder.
                order.LimitPriceChanged = newPrice;
                acct.Change(new[] { order });
            }
            catch (Exception ex) { base.Print("Modify order price: " + order.Name + " " + ex.Message); }
        }
        /// <summary>
        /// Returns a new list of this instrument's orders with the given action that are Working,
        /// Submitted or Accepted. With stopOrders true it keeps StopMarket and StopLimit orders;
        /// with false, only Limit. Other order types are never returned. A null account yields an
        /// empty list.
        /// </summary>
        private List<Order> GetWorkingOrders(Account acct, OrderAction action, bool stopOrders, bool includeManaged = false)
        {
			List<Order> result = new List<Order>();
			if (acct == null) return result;
			// The orders are iterated under a lock on acct.Orders, the same object FindOrderByName
			// locks.
			lock (acct.Orders)
			{
				foreach (Order order in acct.Orders)
				{
					if (order.Instrument.FullName != base.Instrument.FullName) continue;
					if (order.OrderAction != action) continue;
					// Unless includeManaged is set, orders named as one of the three names in
					// IsManagedOrderName are skipped.
					if (!includeManaged && IsManagedOrderName(order.Name)) continue;
					bool isStop = (order.OrderType == OrderType.StopMarket || order.OrderType == OrderType.StopLimit);
					bool isLimit = (order.OrderType == OrderType.Limit);
					if (stopOrders && !isStop) continue;
					if (!stopOrders && !isLimit) continue;
					if (order.OrderState == OrderState.Working
						|| order.OrderState == OrderState.Submitted
						|| order.OrderState == OrderState.Accepted)
					{
						result.Add(order);
					}
				}
			}
			return result;
		}
        /// <summary>
        /// Checks the final drag price again, then does one of three things: moves the tracked
        /// entry order, moves the tracked exit order, or creates a new exit order. Exceptions are
        /// printed and not rethrown.
        /// </summary>
        private void SubmitDragOrder(ChartHitTarget target, double price)
        {
            try
            {
                if (target == ChartHitTarget.None) return;
                Account acct = account;
                if (acct == null) { base.Print(Localization.UiStrings.RN() + target.ToString() + Localization.UiStrings.Rn()); return; }
                bool isLongPosition = (CurrentPosition == MarketPosition.Long);
                OrderAction exitAction = isLongPosition ? OrderAction.Sell : OrderAction.BuyToCover;
                if (ResolveDragPriceValidity(target, isLongPosition, price) != DragPriceValidity.Valid)
                {
                    base.Print(Localization.UiStrings.RN() + target.ToString() + Localization.UiStrings.RO() + price.ToString(Localization.UiStrings.mN()) + Localization.UiStrings.Ro());
                    return;
                }
                if (target == ChartHitTarget.Entry)
				{
					// The entry path needs SymbolName. A short-flagged entry is moved as a limit
					// with ModifyOrderPrice, any other as a stop with TryChangeStopPrice. It
					// returns before the pairing step at the end.
					if (SymbolName == null) return;
					OrderAction entryAction = IsLong ? OrderAction.Buy : OrderAction.Sell;
					Order entryOrder = GetWorkingOrders(acct, entryAction, !IsShort, true).FirstOrDefault(IsTrackedOrderById);
					if (entryOrder == null)
					{
						base.Print(Localization.UiStrings.RP());
						return;
					}
					if (IsShort)
						ModifyOrderPrice(acct, entryOrder, price);
					else
						TryChangeStopPrice(acct, entryOrder, price);
					if (VerboseLog) base.Print(Localization.UiStrings.Rp() + price.ToString(Localization.UiStrings.mN()));
					return;
				}
				// With a tracked exit, a stop-loss drag changes the stop price and a target drag
				// changes the limit price.
				if (SymbolName != null)
				{
					Order exitOrder = GetWorkingOrders(acct, exitAction, target == ChartHitTarget.StopLoss, false).FirstOrDefault(IsTrackedOrderByKey);
					if (exitOrder == null)
					{
						base.Print(Localization.UiStrings.RN() + target.ToString() + Localization.UiStrings.RQ());
						return;
					}
					if (target == ChartHitTarget.StopLoss)
						TryChangeStopPrice(acct, exitOrder, price);
					else
						ModifyOrderPrice(acct, exitOrder, price);
					if (VerboseLog) base.Print(Localization.UiStrings.RN() + target.ToString() + Localization.UiStrings.Rq() + price.ToString(Localization.UiStrings.mN()));
				}
				else
				{
					// With no tracked order, a new order is refused while an unmanaged exit of the
					// same kind is already working.
					if (GetWorkingOrders(acct, exitAction, target == ChartHitTarget.StopLoss).Count > 0)
					{
						base.Print(Localization.UiStrings.RN() + target.ToString() + Localization.UiStrings.RR()
								   + (target == ChartHitTarget.StopLoss ? Localization.UiStrings.mQ() : Localization.UiStrings.mp()) + Localization.UiStrings.Rr());
						return;
					}
					// The new order joins the other kind's OCO group only when exactly one such
					// order exists and it has an OCO ID. With none, or with two, a new ID is built
					// from a prefix and the current UTC ticks.
					List<Order> existingPartner = GetWorkingOrders(acct, exitAction, target != ChartHitTarget.StopLoss);
					string oco = existingPartner.Count == 1 && !string.IsNullOrEmpty(existingPartner[0].Oco)
						             ? existingPartner[0].Oco
						             : Localization.UiStrings.RS() + DateTime.UtcNow.Ticks.ToString();
					// The stop is a StopMarket with a limit price of 0 and the target a Limit with
					// a stop price of 0. Both are GTC for PositionQuantity.
					Order newOrder = target == ChartHitTarget.StopLoss
						? acct.CreateOrder(base.Instrument, exitAction, OrderType.StopMarket, TimeInForce.Gtc, PositionQuantity, 0, price,
						                 oco, Localization.UiStrings.RT(), null)
						: acct.CreateOrder(base.Instrument, exitAction, OrderType.Limit, TimeInForce.Gtc, PositionQuantity, price, 0,
						                 oco, Localization.UiStrings.Rs(), null);
					acct.Submit(new[] { newOrder });
					if (VerboseLog) base.Print(Localization.UiStrings.RN() + target.ToString() + Localization.UiStrings.Rt()
					                           + PositionQuantity.ToString() + Localization.UiStrings.Rg() + price.ToString(Localization.UiStrings.mN())
					                           + Localization.UiStrings.RU() + oco);
				}
				// After either exit path, LinkOrderPair links exactly one unmanaged stop with
				// exactly one unmanaged limit. Any other count leaves the orders as they are.
				List<Order> stopOrders = GetWorkingOrders(acct, exitAction, true);
				List<Order> limitOrders = GetWorkingOrders(acct, exitAction, false);
				if (stopOrders.Count == 1 && limitOrders.Count == 1) LinkOrderPair(acct, stopOrders[0], limitOrders[0]);
			}
            catch (Exception ex) { base.Print(Localization.UiStrings.Ru() + ex.Message); }
        }
        /// <summary>
        /// The highlight runs asynchronously on the chart's dispatcher. Nothing is queued when
        /// ChartControl is null.
        /// </summary>
        private void HighlightQuickButton(int buttonIndex)
        {
			ButtonHighlighter highlighter = new ButtonHighlighter();
			highlighter.Owner = this;
			highlighter.SelectedIndex = buttonIndex;
            try
            {
				base.ChartControl?.Dispatcher.InvokeAsync(new Action(highlighter.HighlightSelectedButton));
			}
			catch { }
        }
        /// <summary>
        /// The bitmap is decoded once from the Base64 text returned by UiStrings.RV and kept in the
        /// static CachedLogoSource. OnLoad reads the whole stream during EndInit, and Freeze lets
        /// the shared bitmap be used from any thread. Any failure returns null, so callers must
        /// allow for a null element.
        /// </summary>
        private static FrameworkElement CreateIconImage(double height)
        {
            try
            {
				if (CachedLogoSource == null)
				{
					BitmapImage bitmap = new BitmapImage();
					bitmap.BeginInit();
					bitmap.CacheOption = BitmapCacheOption.OnLoad;
					bitmap.StreamSource = new MemoryStream(Convert.FromBase64String(Localization.UiStrings.RV()));
					bitmap.EndInit();
					bitmap.Freeze();
					CachedLogoSource = bitmap;
				}
				Image image = new Image
				{
					Source = CachedLogoSource,
					Height = height,
					Stretch = Stretch.Uniform,
					VerticalAlignment = VerticalAlignment.Center,
					IsHitTestVisible = false
				};
				RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
				return image;
			}
			catch { return null; }
		}

        /// <summary>
        /// Two of the three names are the long and short entry names that ReplaceEntryOrder submits
        /// under.
        /// </summary>
        private static bool IsManagedOrderName(string name)
        {
            return name == Localization.UiStrings.Rv() || name == Localization.UiStrings.RW() || name == Localization.UiStrings.Rw();
        }
        /// <summary>
        /// Returns the first order that the matcher's MatchesOpenOrder accepts, or null when there
        /// is none or the account is null.
        /// </summary>
        private Order FindOrderByName(Account acct, string name)
        {
			NamedOrderMatcher matcher = new NamedOrderMatcher();
			matcher.Owner = this;
			matcher.OrderName = name;
            if (acct == null) return null;
			lock (acct.Orders)
			{
				return acct.Orders.FirstOrDefault(matcher.MatchesOpenOrder);
			}
		}
        /// <summary>
        /// Acts as a toggle. If this side's entry order already exists, both entry orders are
        /// cancelled and nothing is placed. Otherwise it sets a stop entry beyond the previous bar
        /// by the offset and submits it, unless the market has already passed that price.
        /// </summary>
        private void PlaceBreakoutEntry(bool isLong)
        {
			DeferredApplier entry = new DeferredApplier();
			entry.Owner = this;
			entry.IsLong = isLong;
            try
            {
                Account acct = FindAccount();
                if (acct == null) { base.Print(Localization.UiStrings.Qu()); return; }
                string orderName = entry.IsLong ? Localization.UiStrings.RW() : Localization.UiStrings.Rw();
				if (FindOrderByName(acct, orderName) != null) { CancelEntryOrders(acct); return; }
                if (IsActionBlocked(entry.IsLong ? Localization.UiStrings.Rx() : Localization.UiStrings.RX())) return;
                if (!IsSymbolLocked) { ReportLicenseStatus(Localization.UiStrings.RY()); return; }
                BarSnapshot lastBar = PreviousBar;
                if (lastBar == null) { ShowConfirmDialog(Localization.UiStrings.Ry(), Localization.UiStrings.RZ(), null, null); return; }
                // Negative offsets are clamped to zero.
                int offsetTicks = Math.Max(0, PrevBarOffsetTicks);
                // Long example: a high of 4500.00, an offset of 2 ticks and a tick size of 0.25
                // give a trigger of 4500.50. Short entries use the low minus the offset.
                entry.TargetPrice = Instrument.MasterInstrument.RoundToTickSize(entry.IsLong ? lastBar.High + (offsetTicks * TickSize) : lastBar.Low - (offsetTicks * TickSize));
                double marketPrice = entry.IsLong ? GetAskPrice() : GetBidPrice();
                if (marketPrice <= 0 || entry.TargetPrice <= 0) { base.Print(Localization.UiStrings.Rz() + orderName + Localization.UiStrings.rA()); return; }
                // With a long trigger of 4500.50 and an ask of 4500.75 the price is already
                // crossed. A confirmation dialog opens, and entry.ApplyValue is its action.
                bool alreadyCrossed = entry.IsLong ? (marketPrice >= entry.TargetPrice) : (marketPrice <= entry.TargetPrice);
                if (alreadyCrossed)
                {
                    string formattedPrice = Instrument.MasterInstrument.FormatPrice(entry.TargetPrice, true);
                    ShowConfirmDialog(Localization.UiStrings.Ry(), (entry.IsLong ? Localization.UiStrings.rb() : Localization.UiStrings.ra()) + formattedPrice + Localization.UiStrings.rB(),
                           (entry.IsLong ? Localization.UiStrings.rc() : Localization.UiStrings.rC()) + formattedPrice, new Action(entry.ApplyValue));
					return;
				}
				ReplaceEntryOrder(acct, entry.IsLong, OrderType.StopMarket, entry.TargetPrice);
			}
            catch (Exception ex) { base.Print(Localization.UiStrings.rD() + ex.Message); }
        }
        /// <summary>
        /// Unlike the breakout entry, an existing same-side entry makes this return without
        /// cancelling anything. A long limit must lie below the ask and a short limit above the
        /// bid.
        /// </summary>
        private void PlaceLimitEntry(bool isLong, double price)
        {
            try
            {
                if (IsActionBlocked(isLong ? Localization.UiStrings.rE() : Localization.UiStrings.rd())) return;
                if (!IsSymbolLocked) { ReportLicenseStatus(Localization.UiStrings.RY()); return; }
                Account acct = FindAccount(); if (acct == null) { base.Print(Localization.UiStrings.Qu()); return; }
                if (FindOrderByName(acct, isLong ? Localization.UiStrings.RW() : Localization.UiStrings.Rw()) != null) return;
                double marketPrice = isLong ? GetAskPrice() : GetBidPrice();
                if (marketPrice <= 0) { base.Print(Localization.UiStrings.re()); return; }
                // Long example: a price of 4500.00 with the ask at 4499.75 gives marketPrice <=
                // price, so a dialog with no action is shown instead of an order.
                bool wrongSide = isLong ? (marketPrice <= price) : (marketPrice >= price);
                if (wrongSide)
                {
                    ShowConfirmDialog(Localization.UiStrings.Ry(), (isLong ? Localization.UiStrings.rG() : Localization.UiStrings.rF()) + Instrument.MasterInstrument.FormatPrice(price, true) + (isLong ? Localization.UiStrings.rg() : Localization.UiStrings.rf()), null, null);
					return;
				}
				ReplaceEntryOrder(acct, isLong, OrderType.Limit, price);
			}
            catch (Exception ex) { base.Print(Localization.UiStrings.rH() + ex.Message); }
        }
		/// <summary>
		/// The long and short entries share one OCO group. The opposite entry's OCO ID is reused
		/// when it has one; otherwise a new ID is made from a prefix and the UTC ticks. Quantity
		/// and time in force come from ReadOrderParameters.
		/// </summary>
		private void ReplaceEntryOrder(Account acct, bool isLong, OrderType orderType, double price)
		{
			string orderName = isLong ? Localization.UiStrings.RW() : Localization.UiStrings.Rw();
			string oppositeName = isLong ? Localization.UiStrings.Rw() : Localization.UiStrings.RW();
			ReadOrderParameters(out int quantity, out TimeInForce timeInForce);
			Order opposite = FindOrderByName(acct, oppositeName);
			string oco = (opposite != null && !string.IsNullOrEmpty(opposite.Oco)) ? opposite.Oco : (Localization.UiStrings.rh() + DateTime.UtcNow.Ticks.ToString());
			SubmitOrder(acct, isLong ? OrderAction.Buy : OrderAction.Sell, orderType, price, quantity, timeInForce, oco, orderName);
			RefreshButtonStates();
		}
		/// <summary>
		/// Collects whichever of the two named entry orders exist and cancels them in one call. It
		/// does nothing when neither exists.
		/// </summary>
		private void CancelEntryOrders(Account acct)
		{
			if (acct == null) return;
			List<Order> toCancel = new List<Order>();
			foreach (string name in new[] { Localization.UiStrings.RW(), Localization.UiStrings.Rw() })
			{
				Order order = FindOrderByName(acct, name);
				if (order != null) toCancel.Add(order);
			}
			if (toCancel.Count == 0) return;
			try { acct.Cancel(toCancel); }
			catch (Exception ex) { base.Print(Localization.UiStrings.rI() + ex.Message); }
			if (VerboseLog) base.Print(Localization.UiStrings.ri() + toCancel.Count + Localization.UiStrings.rJ());
		}
        /// <summary>
        /// Returns when both TabButtonE and TabButtonG are null. TabButtonE shows the long entry's
        /// state and TabButtonF the short's. Style, content and tooltip are assigned only when they
        /// change, while a new background brush is set on every call.
        /// </summary>
        private void RefreshButtonStates()
        {
            if (TabButtonE == null && TabButtonG == null) return;
			Account acct = account;
			bool longArmed = FindOrderByName(acct, Localization.UiStrings.RW()) != null;
			bool shortArmed = FindOrderByName(acct, Localization.UiStrings.Rw()) != null;
			if (TabButtonE != null)
			{
				Style longStyle = longArmed ? TextStyle : HeaderStyle;
				if (longStyle != null && TabButtonE.Style != longStyle) TabButtonE.Style = longStyle;
				string longContent = longArmed ? Localization.UiStrings.rK() : Localization.UiStrings.rj();
				if (!Equals(TabButtonE.Content, longContent)) TabButtonE.Content = longContent;
				TabButtonE.Background = longArmed
					? new SolidColorBrush(Color.FromRgb(0x12, 0x3A, 0x2A))
					: new SolidColorBrush(Color.FromArgb(0x38, 0x1B, 0x7F, 0x4B));
				SetButtonTooltip(TabButtonE, longArmed, Localization.UiStrings.rk());
			}
			if (TabButtonF != null)
			{
				Style shortStyle = shortArmed ? BorderStyle : ButtonStyle;
				if (shortStyle != null && TabButtonF.Style != shortStyle) TabButtonF.Style = shortStyle;
				string shortContent = shortArmed ? Localization.UiStrings.rl() : Localization.UiStrings.rL();
				if (!Equals(TabButtonF.Content, shortContent)) TabButtonF.Content = shortContent;
				TabButtonF.Background = shortArmed
					? new SolidColorBrush(Color.FromRgb(0x46, 0x14, 0x1A))
					: new SolidColorBrush(Color.FromArgb(0x38, 0xA8, 0x2A, 0x35));
				SetButtonTooltip(TabButtonF, shortArmed, Localization.UiStrings.rM());
			}
			if (TabButtonG != null)
			{
				bool hasPosition = false;
				// Any exception while reading Positions leaves hasPosition false, which disables
				// the buttons.
				try { hasPosition = acct != null && acct.Positions.Any(IsNonFlatPositionOnInstrument); } catch { }
				if (TabButtonG.IsEnabled != hasPosition) TabButtonG.IsEnabled = hasPosition;
				TabButtonG.Opacity = hasPosition ? 1.0 : 0.40;
				string breakEvenTip = BuildBreakEvenTooltip();
				if (!Equals(TabButtonG.ToolTip, breakEvenTip)) TabButtonG.ToolTip = breakEvenTip;
				// TabButtonH is updated only inside the TabButtonG block, so it stays as it is
				// while TabButtonG is null.
				if (TabButtonH != null)
				{
					if (TabButtonH.IsEnabled != hasPosition) TabButtonH.IsEnabled = hasPosition;
					TabButtonH.Opacity = hasPosition ? 1.0 : 0.40;
					string maxLossTip = BuildMaxLossTooltip();
					if (!Equals(TabButtonH.ToolTip, maxLossTip)) TabButtonH.ToolTip = maxLossTip;
				}
			}
		}

        /// <summary>
        /// Places MaxLossTicks between two fixed strings.
        /// </summary>
        private string BuildMaxLossTooltip()
        {
            return Localization.UiStrings.rm() + MaxLossTicks.ToString() + Localization.UiStrings.rN();
        }
        private string BuildBreakEvenTooltip()
        {
            // The label is UiStrings.PU when GetInstrumentFileKey returns that same value, and
            // UiStrings.Pu for any other key.
            string instrumentLabel = GetInstrumentFileKey() == Localization.UiStrings.PU() ? Localization.UiStrings.PU() : Localization.UiStrings.Pu();
            int offsetTicks = BE1;
            // An offset of 1 takes the singular suffix and every other count takes the plural.
            return Localization.UiStrings.rn() + offsetTicks.ToString() + (offsetTicks == 1 ? Localization.UiStrings.ro() : Localization.UiStrings.rO()) + Localization.UiStrings.rP() + instrumentLabel + Localization.UiStrings.mh();
        }
        /// <summary>
        /// A tooltip currently equal to UiStrings.ns is left untouched. Otherwise cancel mode shows
        /// UiStrings.rp and normal mode shows the default tip. The tooltip is only assigned when it
        /// changes.
        /// </summary>
        private static void SetButtonTooltip(Button button, bool cancelMode, string defaultTip)
        {
            if (button == null) return;
            string currentTip = button.ToolTip as string;
            if (currentTip == Localization.UiStrings.ns()) return;
            string newTip = cancelMode
                ? Localization.UiStrings.rp()
                : defaultTip;
            if (currentTip != newTip) button.ToolTip = newTip;
        }
        #endregion
    }
}
