/*
 * Trims a working parent order and its child orders by a lot count, and runs a click-to-trade mode
 * that draws a dashed price line with buy and sell labels on a transparent canvas above the chart.
 * BeginClickMode and EndClickMode attach and detach chart mouse and key handlers, storing the
 * delegates in fields so the same instances can be removed later. UpdateRefreshTimer starts or
 * stops a 40 ms DispatcherTimer whenever ShouldTrackClicks changes. HookChartMouse and
 * HookChartKeys attach hotkey and context-menu handlers once each, and UnhookChartEvents reverses
 * both and tears the overlay down. EnsureOverlay builds the canvas lazily, ShowPriceLines and
 * ShowClickPreview position and fill it, and ResolveDragPriceValidity checks a dragged price
 * against the bid-ask midpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		/// <summary>
		/// Subtracts lots from the parent quantity, floored at zero. Example: parent
		/// 5, lots 2 gives 3. The same lots are then taken off the children.
		/// </summary>
		private void ReduceOrders(Account account, Order parentOrder, List<Order> existingChildren, bool isLong, int lots)
		{
			int desired = Math.Max(0, parentOrder.Quantity - lots);

			// A failed parent change is only printed. The children below are still trimmed by the
			// full lots, because nothing after this reads whether this step succeeded.
			try
			{
				if (VerboseLog)
					Print(Localization.UiStrings.Re() + parentOrder.Quantity + Localization.UiStrings.RF() + desired);
				parentOrder.QuantityChanged = desired;
				account.Change(new[] { parentOrder });
			}
			catch (Exception ex)
			{
				Print(Localization.UiStrings.Rf() + ex.Message);
			}

			List<Order> ordered;
			// For a long the children are trimmed from the lowest limit price up, and for a short
			// from the highest down.
			if (!isLong)
				ordered = existingChildren.OrderByDescending(o => o.LimitPrice).ToList();
			else
				ordered = existingChildren.OrderBy(o => o.LimitPrice).ToList();

			// toDistribute stays at lots, and distributed counts the lots already taken off
			// children. Their difference is what the next child must absorb.
			int toDistribute = lots;
			int distributed = 0;

			// Children are cancelled whole while they fit in what is left, and the first one that
			// does not fit is reduced by the rest. Example: lots 3 with children of 2 and 4
			// lots cancels the 2 and changes the 4 to 3.
			foreach (Order child in ordered)
			{
				// Stops once lots are covered. With fewer child lots than that, every
				// child is cancelled.
				if (distributed >= toDistribute) break;
				int childLots = child.Quantity;
				int remaining = toDistribute - distributed;

				if (childLots <= remaining)
				{
					try
					{
						account.Cancel(new[] { child });
						if (VerboseLog)
							Print(Localization.UiStrings.RG() + child.Name + Localization.UiStrings.qt() + child.Quantity + Localization.UiStrings.Rg() + child.LimitPrice.ToString(Localization.UiStrings.mN()) + Localization.UiStrings.RH());
					}
					catch (Exception ex)
					{
						Print(Localization.UiStrings.Rh() + ex.Message);
					}
					// The add sits outside the try, so the child's lots are counted whether or not
					// Cancel succeeded.
					distributed += child.Quantity;
				}
				else
				{
					// Example: a child of 5 with 2 lots remaining is changed to 3.
					int newQty = childLots - remaining;
					try
					{
						child.QuantityChanged = newQty;
						account.Change(new[] { child });
						if (VerboseLog)
							Print(Localization.UiStrings.RG() + child.Name + Localization.UiStrings.qt() + child.Quantity + Localization.UiStrings.Rg() + child.LimitPrice.ToString(Localization.UiStrings.mN()) + Localization.UiStrings.RI() + newQty);
					}
					catch (Exception ex)
					{
						Print(Localization.UiStrings.Ri() + ex.Message);
					}
					// Adding remaining makes distributed equal toDistribute, so the loop breaks at
					// the next child and at most one child is partly reduced.
					distributed += remaining;
				}
			}
		}

		#region Clickable line next-to-bid/ask

		private void BeginClickMode(bool isBuy)
		{
			if (PanelHitTarget != ChartHitTarget.None)
				return;

			// Asking for the side that is already active turns the mode off instead of restarting
			// it.
			if (IsClickModeActive && IsClickModeBuy == isBuy)
			{
				EndClickMode();
				return;
			}
			// Switching sides first unhooks the other side's handlers, so none is left attached.
			if (IsClickModeActive)
				EndClickMode();

			// IsClickModeBuy records the side, and the previews and labels read it to choose buy or sell.
			IsClickModeActive = true;
			IsClickModeBuy = isBuy;
			// -1 marks that no preview position is recorded yet, and a ClickModePrice of 0 marks
			// that no price has been previewed.
			lastPreviewX = -1;
			lastPreviewY = -1;
			ClickModePrice = 0;
			QueueDirectionButtonsUpdate();
			// This must come after IsClickModeActive is set, because ShouldTrackClicks reads it;
			// with the flag on, the refresh timer starts.
			UpdateRefreshTimer();

			try
			{
				ChartMouseHandlers handlers = new ChartMouseHandlers();
				handlers.Indicator = this;
				handlers.ChartHost = ChartControl;
				// A return inside the try exits the method, so without a chart control the flags
				// set above stay on while no handler is attached.
				if (handlers.ChartHost == null)
					return;

				// The delegates are kept in fields because removing an event handler needs the
				// same delegate instances, and EndClickMode unhooks with them.
				OnChartMouseMove = handlers.OnMouseMoveTrack;
				OnChartMouseDown = handlers.OnMouseDownTrack;
				OnChartKeyDown = OnEscapeKeyDown;

				handlers.ChartHost.MouseMove += OnChartMouseMove;
				handlers.ChartHost.MouseDown += OnChartMouseDown;
				handlers.ChartHost.KeyDown   += OnChartKeyDown;

				// Focus moves to the chart control so its KeyDown event, which carries the Escape
				// handler, receives key presses.
				handlers.ChartHost.Focus();
			}
			catch {}
		}

		private void EndClickMode()
		{
			// The flags are cleared before UpdateRefreshTimer, so the timer stops unless the
			// hotkey or a panel hit target still keeps ShouldTrackClicks true.
			IsClickModeActive = false;
			lastPreviewX = -1;
			lastPreviewY = -1;
			ClickModePrice = 0;
			HitRect = default(Rect);
			QueueDirectionButtonsUpdate();
			UpdateRefreshTimer();

			try
			{
				var chartControl = ChartControl;
				// This return leaves the method, so it also skips clearing the delegate fields at
				// the end.
				if (chartControl == null)
					return;

				if (OnChartMouseMove != null)
					chartControl.MouseMove -= OnChartMouseMove;
				if (OnChartMouseDown != null)
					chartControl.MouseDown -= OnChartMouseDown;
				if (OnChartKeyDown != null)
					chartControl.KeyDown -= OnChartKeyDown;

				HideOverlay();
			}
			catch {}

			// These fields are still cleared when an unhook step threw, so the next BeginClickMode
			// stores fresh delegates.
			OnChartMouseMove = null;
			OnChartMouseDown = null;
			OnChartKeyDown = null;
		}

		private bool IsClickModifierDown()
		{
			ModifierKeys m = Keyboard.Modifiers;
			// The test uses a bit mask, so extra modifiers held at the same time still count.
			// Example: with the Shift setting, Ctrl+Shift returns true.
			switch (ClickOrderModifier)
			{
				case FTPClickOrderModifier.Shift: return (m & ModifierKeys.Shift) == ModifierKeys.Shift;
				case FTPClickOrderModifier.Ctrl:  return (m & ModifierKeys.Control) == ModifierKeys.Control;
				case FTPClickOrderModifier.Alt:   return (m & ModifierKeys.Alt) == ModifierKeys.Alt;
				// None accepts any keyboard state, and an enum value not listed falls through to
				// false.
				case FTPClickOrderModifier.None:  return true;
			}
			return false;
		}

		private bool ShouldTrackClicks()
		{
			// UpdateRefreshTimer runs the timer exactly when one of these three conditions holds.
			return IsClickModeActive
				|| (EnableClickOrderHotkey && isHotkeyArmed && IsClickModifierDown())
				|| PanelHitTarget != ChartHitTarget.None;
		}

		private void EnsureRefreshTimer()
		{
			// The timer is created once and reused. It is not started here.
			if (CrosshairTimer != null)
				return;

			CrosshairTimer = new DispatcherTimer();
			// 40 ms gives 25 ticks a second. A DispatcherTimer raises Tick on the dispatcher of
			// the thread that creates it.
			CrosshairTimer.Interval = TimeSpan.FromMilliseconds(40);
			CrosshairTimer.Tick += OnRefreshTick2;
		}

		private void UpdateRefreshTimer()
		{
			try
			{
				// Callers invoke this after changing any flag that ShouldTrackClicks reads.
				if (ShouldTrackClicks())
				{
					EnsureRefreshTimer();
					if (!CrosshairTimer.IsEnabled) CrosshairTimer.Start();
				}
				else
				{
					StopRefreshTimer();
				}
			}
			catch {}
		}

		private void StopRefreshTimer()
		{
			try
			{
				// This only stops the timer. The object is kept for reuse and is discarded only in
				// UnhookChartEvents.
				if (CrosshairTimer != null && CrosshairTimer.IsEnabled)
					CrosshairTimer.Stop();
			}
			catch {}
		}

		private void HookChartMouse()
		{
			ContextMenuHandlers handlers = new ContextMenuHandlers();
			handlers.Indicator = this;

			// IsScaleLinked marks the handlers as attached, so a second call returns before adding
			// duplicates.
			if (IsScaleLinked)
				return;

			handlers.ChartHost = ChartControl;
			if (handlers.ChartHost == null)
				return;

			OnPanelMouseDown2 = handlers.OnHotkeyMouseDown;
			OnTabMouseDown = handlers.OnHotkeyMouseUp;
			OnButtonMouseDown = handlers.OnRightMouseUp;
			OnContextMenu = handlers.OnContextMenu;
			OnPanelMouseMove = handlers.OnHotkeyMouseMove;
			OnTrackMouseMove = handlers.OnHotkeyMouseLeave;

			// Preview events tunnel, so these run before bubbling button handlers on the chart
			// control or its children.
			handlers.ChartHost.PreviewMouseLeftButtonDown += OnPanelMouseDown2;
			handlers.ChartHost.PreviewMouseRightButtonDown += OnTabMouseDown;
			handlers.ChartHost.PreviewMouseRightButtonUp += OnButtonMouseDown;
			// Passing true for handledEventsToo makes this handler run even after another handler
			// marked the event handled.
			handlers.ChartHost.AddHandler(FrameworkElement.ContextMenuOpeningEvent, OnContextMenu, true);
			handlers.ChartHost.MouseMove += OnPanelMouseMove;
			handlers.ChartHost.MouseLeave += OnTrackMouseMove;

			// The flag is set only after every handler is attached. An early return above leaves
			// it false, so a later call tries again.
			IsScaleLinked = true;

			HookChartKeys();
		}

		private void HookChartKeys()
		{
			// A non-null OnChartKeyUp marks the window key handlers as attached.
			if (OnChartKeyUp != null)
				return;

			var chartControl = ChartControl;
			if (chartControl == null)
				return;

			// The key handlers go on the enclosing Chart window, whose Preview key events tunnel
			// from the window to whichever element has focus.
			var w = Window.GetWindow(chartControl.Parent) as Chart;
			if (w == null)
			{
				// When no Chart window is found yet, the method queues itself at Background
				// priority and retries until one is found.
				try { chartControl.Dispatcher.InvokeAsync(new Action(HookChartKeys), DispatcherPriority.Background); } catch {}
				return;
			}

			ParentChart = w;
			// OnChartKeyUp is attached to PreviewKeyDown and OnPanelKeyUp to PreviewKeyUp, and
			// UnhookChartEvents removes them in the same pairing.
			OnChartKeyUp = OnHotkeyKeyDown;
			OnPanelKeyUp = OnHotkeyKeyUp;
			w.PreviewKeyDown += OnChartKeyUp;
			w.PreviewKeyUp += OnPanelKeyUp;
		}

		private void UnhookChartEvents()
		{
			try
			{
				var chartControl = ChartControl;
				if (chartControl != null)
				{
					if (OnPanelMouseDown2 != null)
						chartControl.PreviewMouseLeftButtonDown -= OnPanelMouseDown2;
					if (OnTabMouseDown != null)
						chartControl.PreviewMouseRightButtonDown -= OnTabMouseDown;
					if (OnButtonMouseDown != null)
						chartControl.PreviewMouseRightButtonUp -= OnButtonMouseDown;
					if (OnContextMenu != null)
						chartControl.RemoveHandler(FrameworkElement.ContextMenuOpeningEvent, OnContextMenu);
					if (OnPanelMouseMove != null)
						chartControl.MouseMove -= OnPanelMouseMove;
					if (OnTrackMouseMove != null)
						chartControl.MouseLeave -= OnTrackMouseMove;
				}

				// ParentChart is the window the key handlers were attached to, so they are removed
				// from that window rather than looked up again.
				if (ParentChart != null)
				{
					if (OnChartKeyUp != null)
						ParentChart.PreviewKeyDown -= OnChartKeyUp;
					if (OnPanelKeyUp != null)
						ParentChart.PreviewKeyUp -= OnPanelKeyUp;
				}
			}
			catch {}

			// The fields are cleared even when a removal threw, so HookChartMouse and
			// HookChartKeys pass their guards and attach again.
			OnPanelMouseDown2 = null;
			OnTabMouseDown = null;
			OnButtonMouseDown = null;
			OnContextMenu = null;
			OnPanelMouseMove = null;
			OnTrackMouseMove = null;
			ParentChart = null;
			OnChartKeyUp = null;
			OnPanelKeyUp = null;

			isHotkeyArmed = false;
			IsScaleLinked = false;

			HideOverlay();

			try
			{
				// The canvas is detached from whichever Panel holds it.
				Panel parent = overlayCanvas != null ? overlayCanvas.Parent as Panel : null;
				if (parent != null)
					parent.Children.Remove(overlayCanvas);
			}
			catch {}

			RemoveOverlay();

			// Nulling the canvas and its parts makes the next EnsureOverlay build a fresh set.
			overlayCanvas = null;
			CrosshairLine = null;
			CrosshairBorderA = null;
			CrosshairBorderB = null;
			CrosshairTextA = null;
			CrosshairTextB = null;

			try
			{
				if (CrosshairTimer != null)
				{
					// The timer is stopped and dropped, and EnsureRefreshTimer makes a new one
					// when tracking resumes.
					CrosshairTimer.Stop();
					CrosshairTimer = null;
				}
			}
			catch {}
		}

		private static Color GetLabelColor(bool green, bool bright)
		{
			// green selects the buy color and bright the stronger shade. The channels are
			// fractions scaled to 0 to 255 with alpha 230. Example: red bright gives 242, 64, 64.
			double r, g, b;
			if (green)
			{
				if (bright)
				{
					r = 0.1; g = 0.85; b = 0.35;
				}
				else
				{
					r = 0.1; g = 0.55; b = 0.2;
				}
			}
			else if (bright)
			{
				r = 0.95; g = 0.25; b = 0.25;
			}
			else
			{
				r = 0.65; g = 0.1; b = 0.1;
			}
			return Color.FromArgb(230, (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
		}

		private static Color DarkenColor(Color c)
		{
			// Integer division halves each channel, so 242 becomes 121 and 64 becomes 32. FromRgb
			// makes the result opaque, and callers apply their own alpha of 224.
			return Color.FromRgb((byte)(c.R / 2), (byte)(c.G / 2), (byte)(c.B / 2));
		}

		private bool IsOverlayInUse()
		{
			return IsClickModeActive
				|| (overlayCanvas != null && overlayCanvas.Visibility == Visibility.Visible)
				|| PanelHitTarget != ChartHitTarget.None;
		}

		private void SuppressCrosshair()
		{
			// The lock keeps a second call from overwriting the saved style with Local.
			if (IsCrosshairLocked)
				return;

			var chartControl = ChartControl;
			if (chartControl == null)
				return;

			try
			{
				CrosshairStyle = chartControl.CrosshairType;
				chartControl.CrosshairType = CrosshairType.Local;
				IsCrosshairLocked = true;
			}
			catch {}
		}

		private void RestoreCrosshair()
		{
			if (!IsCrosshairLocked)
				return;
			// The crosshair stays changed while the overlay is in use, and a later call restores
			// it.
			if (IsOverlayInUse())
				return;

			// The lock is released before the chart control is checked, so with no chart control
			// the saved style is not applied but the lock is gone anyway.
			IsCrosshairLocked = false;

			var chartControl = ChartControl;
			if (chartControl == null)
				return;

			try
			{
				chartControl.CrosshairType = CrosshairStyle;
			}
			catch {}
		}

		private void EnsureOverlay()
		{
			if (overlayCanvas != null)
				return;

			var chartControl = ChartControl;
			if (chartControl == null)
				return;

			if (ParentChart == null)
				ParentChart = Window.GetWindow(chartControl.Parent) as Chart;
			if (ParentChart == null)
				return;

			// The canvas must sit in a Grid. If the window content is not a Grid, a breadth-first
			// walk takes the first Grid it meets, which is the one nearest the root.
			Grid chartHost = ParentChart.Content as Grid;
			if (chartHost == null)
			{
				Queue<DependencyObject> queue = new Queue<DependencyObject>();
				DependencyObject root = ParentChart.Content as DependencyObject;
				if (root != null)
					queue.Enqueue(root);

				while (queue.Count > 0)
				{
					DependencyObject cur = queue.Dequeue();

					chartHost = cur as Grid;
					if (chartHost != null)
						break;

					int childCount = VisualTreeHelper.GetChildrenCount(cur);
					for (int i = 0; i < childCount; i++)
						queue.Enqueue(VisualTreeHelper.GetChild(cur, i));
				}
			}

			// When no Grid is found, overlayCanvas stays null, and callers check for that after
			// calling this.
			if (chartHost == null)
				return;

			// Reference line
			CrosshairLine = new Line();
			CrosshairLine.Stroke          = new SolidColorBrush(Color.FromArgb(180, 205, 209, 224));
			CrosshairLine.StrokeThickness = 1;
			// Each dash is 4 units drawn and 3 units blank, measured in multiples of the stroke
			// thickness.
			CrosshairLine.StrokeDashArray  = new DoubleCollection { 4, 3 };
			CrosshairLine.IsHitTestVisible = false;

			CrosshairTextA = new TextBlock();
			CrosshairTextA.TextAlignment = TextAlignment.Center;
			CrosshairTextB = new TextBlock();
			CrosshairTextB.TextAlignment = TextAlignment.Center;

			CrosshairBorderA = new Border();
			CrosshairBorderA.Child             = CrosshairTextA;
			CrosshairBorderA.Padding           = new Thickness(5, 1, 5, 1);
			CrosshairBorderA.CornerRadius      = new CornerRadius(2);
			CrosshairBorderA.IsHitTestVisible  = false;

			CrosshairBorderB = new Border();
			CrosshairBorderB.Child             = CrosshairTextB;
			CrosshairBorderB.Padding           = new Thickness(5, 1, 5, 1);
			CrosshairBorderB.CornerRadius      = new CornerRadius(2);
			CrosshairBorderB.IsHitTestVisible  = false;

			// C is a square marker that ShowClickPreview places at the line's right end. It starts
			// collapsed.
			CrosshairTextC = new TextBlock();
			CrosshairTextC.Text = Localization.UiStrings.PA();
			CrosshairTextC.HorizontalAlignment = HorizontalAlignment.Center;
			CrosshairTextC.VerticalAlignment   = VerticalAlignment.Center;
			CrosshairBorderC = new Border();
			CrosshairBorderC.Child            = CrosshairTextC;
			CrosshairBorderC.CornerRadius     = new CornerRadius(2);
			CrosshairBorderC.IsHitTestVisible = false;
			CrosshairBorderC.Visibility       = Visibility.Collapsed;

			// Overlay Canvas (transparent, no hit testing)
			overlayCanvas = new Canvas();
			// With hit testing off, mouse input passes through the canvas to the chart below.
			overlayCanvas.IsHitTestVisible = false;
			overlayCanvas.Visibility = Visibility.Collapsed;

			overlayCanvas.Children.Add(CrosshairLine);
			overlayCanvas.Children.Add(CrosshairBorderA);
			overlayCanvas.Children.Add(CrosshairBorderB);
			overlayCanvas.Children.Add(CrosshairBorderC);

			// Span the whole chart host with the overlay
			if (chartHost.RowDefinitions.Count > 1)
				Grid.SetRowSpan(overlayCanvas, chartHost.RowDefinitions.Count);
			if (chartHost.ColumnDefinitions.Count > 1)
				Grid.SetColumnSpan(overlayCanvas, chartHost.ColumnDefinitions.Count);

			// Paint above the chart
			Panel.SetZIndex(overlayCanvas, 9999);
			chartHost.Children.Add(overlayCanvas);

			// This forces a layout pass so the new canvas has a place in the grid before callers
			// translate points into it.
			try { chartHost.UpdateLayout(); } catch {}
		}

		private void ShowPriceLines(double mouseXInChartControlCoords, double mouseYInChartControlCoords)
		{
			var chartControl = ChartControl;
			if (chartControl == null || chartScale == null)
				return;

			// Convert vertical position into a chart price rounded to tick size
			double clickedPrice = Instrument.MasterInstrument.RoundToTickSize(chartScale.GetValueByY((float)mouseYInChartControlCoords));

			// The reference is the bid-ask midpoint, otherwise whichever side is positive,
			// otherwise the last price. Example: bid 100.00 and ask 100.50 give 100.25.
			double refPrice = 0;
			if (BidPrice > 0 && AskPrice > 0) refPrice = (BidPrice + AskPrice) / 2;
			else if (BidPrice > 0)            refPrice = BidPrice;
			else if (AskPrice > 0)            refPrice = AskPrice;
			else                              refPrice = lastPrice;

			if (clickedPrice <= 0 || refPrice <= 0)
			{
				HideOverlay();
				return;
			}

			EnsureOverlay();
			if (overlayCanvas == null)
				return;

			// Price → Y position on chart control
			double lineY = chartScale.GetYByValue(clickedPrice);

			Point refStart;
			Point refEnd;
			try
			{
				// The line runs from the chart control's left edge to the panel's right edge,
				// converted into canvas coordinates.
				refStart = chartControl.TranslatePoint(new Point(0.0, lineY), overlayCanvas);
				refEnd   = chartControl.TranslatePoint(new Point(ChartPanel.X + ChartPanel.W, lineY), overlayCanvas);
				chartControl.TranslatePoint(new Point(mouseXInChartControlCoords, lineY), overlayCanvas);
			}
			catch { return; }

			CrosshairLine.X1 = refStart.X; CrosshairLine.Y1 = refStart.Y;
			CrosshairLine.X2 = refEnd.X;   CrosshairLine.Y2 = refEnd.Y;

			CrosshairBorderA.Visibility = Visibility.Visible;
			CrosshairBorderB.Visibility = Visibility.Visible;
			CrosshairBorderC.Visibility = Visibility.Collapsed;

			// At exactly the reference price both flags are false, so both labels take the dim
			// shade.
			bool belowRef = clickedPrice < refPrice;
			bool aboveRef = clickedPrice > refPrice;

			int lots = 1;
			// TryParse sets lots to 0 when the text is not a number, and the check below turns
			// that into 1.
			try { if (quantityBox != null) int.TryParse(quantityBox.Text, out lots); }
			catch {}
			if (lots <= 0) lots = 1;

			string priceText = clickedPrice.ToString(Localization.UiStrings.mN());
			string riskText = BuildRiskSummary();

			CrosshairTextA.Text = lots + Localization.UiStrings.RJ() + (belowRef ? Localization.UiStrings.RK() : Localization.UiStrings.Rj()) + Localization.UiStrings.Rk() + priceText + riskText;
			CrosshairTextB.Text = lots + Localization.UiStrings.RL() + (aboveRef ? Localization.UiStrings.RK() : Localization.UiStrings.Rj()) + Localization.UiStrings.Rk() + priceText + riskText;

			// The buy label is bright below the reference and the sell label is bright above it.
			// The line takes the buy color.
			Color colorA = GetLabelColor(true,  belowRef);
			Color colorB = GetLabelColor(false, aboveRef);
			CrosshairTextA.Foreground = new SolidColorBrush(colorA);
			CrosshairTextB.Foreground = new SolidColorBrush(colorB);
			CrosshairLine.Stroke      = new SolidColorBrush(colorA);

			Color darkA = DarkenColor(colorA);
			Color darkB = DarkenColor(colorB);
			CrosshairBorderA.Background = new SolidColorBrush(Color.FromArgb(224, darkA.R, darkA.G, darkA.B));
			CrosshairBorderB.Background = new SolidColorBrush(Color.FromArgb(224, darkB.R, darkB.G, darkB.B));

			string fontName = string.IsNullOrEmpty(LabelFontName) ? Localization.UiStrings.md() : LabelFontName;
			CrosshairTextA.FontFamily   = CrosshairTextB.FontFamily   = new FontFamily(fontName);
			CrosshairTextA.FontSize     = CrosshairTextB.FontSize     = LabelFontSize;
			CrosshairTextA.FontWeight   = CrosshairTextB.FontWeight   = LabelFontBold ? FontWeights.Bold : FontWeights.Normal;

			// Resetting Width to auto before measuring keeps the fixed width from the previous
			// call from limiting the new size.
			CrosshairBorderA.Width = double.NaN;
			CrosshairBorderB.Width = double.NaN;

			Size measureSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
			CrosshairBorderA.Measure(measureSize);
			CrosshairBorderB.Measure(measureSize);
			// Both labels get the wider of the two widths so they line up in one column.
			double maxW = Math.Max(CrosshairBorderA.DesiredSize.Width, CrosshairBorderB.DesiredSize.Width);
			CrosshairBorderA.Width = maxW;
			CrosshairBorderB.Width = maxW;

			// The labels are centered on the line horizontally, with A 4 px above the line and B 4
			// px below it.
			double labelX = (refStart.X + refEnd.X) / 2 - maxW / 2;
			Canvas.SetLeft(CrosshairBorderA, labelX);
			Canvas.SetTop(CrosshairBorderA,  refEnd.Y - 4 - CrosshairBorderA.DesiredSize.Height);
			Canvas.SetLeft(CrosshairBorderB, labelX);
			Canvas.SetTop(CrosshairBorderB,  refEnd.Y + 4);

			overlayCanvas.Visibility = Visibility.Visible;
		}

		private void HideOverlay()
		{
			try
			{
				if (overlayCanvas != null)
					overlayCanvas.Visibility = Visibility.Collapsed;
			}
			catch {}
		}

		private void ShowClickPreview(double cursorX, double cursorY)
		{
			var chartControl = ChartControl;
			if (chartControl == null || chartScale == null || cursorX < 0 || cursorY < 0)
				return;

			double clickedPrice = Instrument.MasterInstrument.RoundToTickSize(chartScale.GetValueByY((float)cursorY));
			double refPrice = 0;
			if (BidPrice > 0 && AskPrice > 0) refPrice = (BidPrice + AskPrice) / 2;
			else if (BidPrice > 0)            refPrice = BidPrice;
			else if (AskPrice > 0)            refPrice = AskPrice;
			else                              refPrice = lastPrice;
			if (clickedPrice <= 0 || refPrice <= 0)
				return;

			// ClickModePrice holds the last previewed price.
			ClickModePrice = clickedPrice;

			// ClickModePrice is already stored at this point, so it holds the price even when no
			// overlay can be built.
			EnsureOverlay();
			if (overlayCanvas == null)
				return;

			// For a buy, bright means below the reference, and for a sell it means above.
			bool bright = IsClickModeBuy ? clickedPrice < refPrice : clickedPrice > refPrice;

			int lots = 1;
			try { if (quantityBox != null) int.TryParse(quantityBox.Text, out lots); }
			catch {}
			if (lots <= 0) lots = 1;

			// Only the label for the current side is used, and the other label is collapsed at the
			// end.
			Border label = IsClickModeBuy ? CrosshairBorderA : CrosshairBorderB;
			TextBlock labelText = IsClickModeBuy ? CrosshairTextA : CrosshairTextB;
			Border otherLabel = IsClickModeBuy ? CrosshairBorderB : CrosshairBorderA;

			labelText.Text = lots + Localization.UiStrings.mu() + (IsClickModeBuy ? Localization.UiStrings.RM() : Localization.UiStrings.Rl()) + Localization.UiStrings.mu() + (bright ? Localization.UiStrings.RK() : Localization.UiStrings.Rj()) + Localization.UiStrings.Rk() + clickedPrice.ToString(Localization.UiStrings.mN()) + BuildRiskSummary();

			Color pillColor = GetLabelColor(IsClickModeBuy, bright);
			SolidColorBrush pillBrush = new SolidColorBrush(pillColor);
			labelText.Foreground = pillBrush;
			Color darkColor = DarkenColor(pillColor);
			SolidColorBrush backBrush = new SolidColorBrush(Color.FromArgb(224, darkColor.R, darkColor.G, darkColor.B));
			label.Background = backBrush;
			CrosshairTextC.Foreground = pillBrush;
			CrosshairBorderC.Background = backBrush;

			string fontName = string.IsNullOrEmpty(LabelFontName) ? Localization.UiStrings.md() : LabelFontName;
			labelText.FontFamily = CrosshairTextC.FontFamily = new FontFamily(fontName);
			labelText.FontSize   = CrosshairTextC.FontSize   = LabelFontSize;
			labelText.FontWeight = LabelFontBold ? FontWeights.Bold : FontWeights.Normal;

			double lineY = chartScale.GetYByValue(clickedPrice);
			Point lineStartP, lineEndP;
			try
			{
				// Unlike ShowPriceLines, this line starts at the panel's left edge, ChartPanel.X,
				// rather than at x 0.
				lineStartP = chartControl.TranslatePoint(new Point(ChartPanel.X, lineY), overlayCanvas);
				lineEndP   = chartControl.TranslatePoint(new Point(ChartPanel.X + ChartPanel.W, lineY), overlayCanvas);
				chartControl.TranslatePoint(new Point(cursorX, lineY), overlayCanvas);
			}
			catch { return; }

			CrosshairLine.X1 = lineStartP.X; CrosshairLine.Y1 = lineStartP.Y;
			CrosshairLine.X2 = lineEndP.X;   CrosshairLine.Y2 = lineEndP.Y;
			CrosshairLine.Stroke = pillBrush;

			Size measureSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
			label.Measure(measureSize);
			double labelH = label.DesiredSize.Height;
			Canvas.SetLeft(label, (lineStartP.X + lineEndP.X) / 2 - label.DesiredSize.Width / 2);
			// This single label is centered on the line vertically.
			Canvas.SetTop(label, lineEndP.Y - label.DesiredSize.Height / 2);

			CrosshairBorderC.Width  = labelH;
			CrosshairBorderC.Height = labelH;
			// HitRect is the same square as marker C but in chart control coordinates. Example:
			// panel X 0, width 800, label height 20 and lineY 300 give a rect at 780, 290, sized
			// 20 by 20.
			HitRect = new Rect(ChartPanel.X + ChartPanel.W - labelH, lineY - labelH / 2, labelH, labelH);
			Canvas.SetLeft(CrosshairBorderC, lineEndP.X - labelH);
			Canvas.SetTop(CrosshairBorderC, lineEndP.Y - labelH / 2);

			label.Visibility = Visibility.Visible;
			otherLabel.Visibility = Visibility.Collapsed;
			CrosshairBorderC.Visibility = Visibility.Visible;
			overlayCanvas.Visibility = Visibility.Visible;
		}

		private DragPriceValidity ResolveDragPriceValidity(ChartHitTarget target, bool isLongPosition, double price)
		{
			// Unlike the Show methods, there is no last-price fallback here.
			double refPrice = 0;
			double bid = GetBidPrice();
			double ask = GetAskPrice();
			if (bid > 0 && ask > 0) refPrice = (bid + ask) / 2;
			else if (bid > 0)       refPrice = bid;
			else if (ask > 0)       refPrice = ask;

			// With no quote at all, any price is accepted.
			if (refPrice <= 0)
				return DragPriceValidity.Valid;

			// crossed is true when the price lies on the required side of the reference. Entry
			// reads the IsLong and IsShort fields rather than isLongPosition. StopLoss needs a
			// long below and a short above, and other targets need the reverse. Example: long with
			// reference 100.25 and a stop at 99.75 gives Valid.
			bool crossed;
			// When IsLong equals IsLong, the Entry target uses the below-reference test.
			if (target == ChartHitTarget.Entry)
				crossed = IsLong == IsShort ? price < refPrice : price > refPrice;
			else if (target == ChartHitTarget.StopLoss)
				crossed = isLongPosition ? price < refPrice : price > refPrice;
			else
				crossed = isLongPosition ? price > refPrice : price < refPrice;

			// Every comparison is strict, so a price equal to the reference returns Invalid.
			if (!crossed)
				return DragPriceValidity.Invalid;
			return DragPriceValidity.Valid;
		}

		#endregion
	}
}
