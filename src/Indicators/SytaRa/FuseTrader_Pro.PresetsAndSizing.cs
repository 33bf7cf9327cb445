/*
 * Drives the chart panel's bracket presets, price-order entry and position sizing. Five presets
 * live in flat fields that GetBracketData and SetBracketData read and write as BracketData
 * snapshots. SelectPreset stores the choice in ActiveOrderCount, redraws the preset combo, buttons
 * and strip through RefreshPresetView, and then lets ApplyPositionSizing rewrite the quantity box.
 * The quantity box feeds ReadOrderParameters and ReadQuantity, whose values flow into order
 * submission, target splitting, risk text and break-even settings. UI work is posted to the chart
 * dispatcher, and most methods catch exceptions so that a failed control or account call leaves
 * the panel as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Localization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
using GuiPerformanceUnit = NinjaTrader.Cbi.PerformanceUnit;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : Indicator
	{
		#region SelectedItem Sync

		/// <summary>
		/// Keeps the preset combo at six entries: slot 0 holds a fixed UiStrings label and slots 1
		/// to 5 hold the preset names. The list is rebuilt only when its count differs; otherwise
		/// only the changed entries are replaced in place.
		/// </summary>
		private void RefreshPresetItems()
		{
			if (FilterCombo == null) return;
			// IsSearching is true for the whole update, and the finally block clears it even when
			// a control call throws.
			IsSearching = true;
			try
			{
				string[] items = { UiStrings.rQ(), GetBracketData(1).Name, GetBracketData(2).Name, GetBracketData(3).Name, GetBracketData(4).Name, GetBracketData(5).Name };
				if (FilterCombo.Items.Count != items.Length)
				{
					FilterCombo.Items.Clear();
					foreach (string name in items)
						FilterCombo.Items.Add(name);
				}
				else
				{
					for (int i = 0; i < items.Length; i++)
					{
						if (!object.Equals(FilterCombo.Items[i], items[i]))
							FilterCombo.Items[i] = items[i];
					}
				}

				// Clamps ActiveOrderCount into 0..5 so it can serve as a combo index. For example,
				// 7 becomes 5 and -1 becomes 0.
				int desiredIndex = Math.Max(0, Math.Min(items.Length - 1, ActiveOrderCount));
				if (FilterCombo.SelectedIndex != desiredIndex) FilterCombo.SelectedIndex = desiredIndex;
			}
			catch
			{
			}
			finally
			{
				IsSearching = false;
			}
		}

		/// <summary>Shows a confirmation dialog on the chart dispatcher without ever throwing.</summary>
		private void ShowConfirmDialog(string title, string message, string buttonText = null, System.Action onConfirm = null)
		{
			// The dialog is fully configured before the try, which guards only the dispatch
			// itself.
			ConfirmDialogBuilder dialog = new ConfirmDialogBuilder();
			dialog.Indicator = this;
			dialog.Title = title;
			dialog.Message = message;
			dialog.OnConfirm = onConfirm;
			dialog.ButtonText = buttonText;
			try
			{
				// Without a chart control no dialog is shown, so onConfirm never runs.
				if (ChartControl == null) return;
				// InvokeAsync queues ShowDialog on the UI thread and returns at once, so the
				// caller carries on before the user answers.
				ChartControl.Dispatcher.InvokeAsync(new System.Action(dialog.ShowDialog));
			}
			catch
			{
			}
		}

		#endregion
		#region Dispatcher / UI Refresh

		private void QueueDirectionButtonsUpdate()
		{
			try
			{
				// Queued asynchronously on the chart's UI thread; when ChartControl is null
				// nothing is queued.
				ChartControl?.Dispatcher.InvokeAsync(new System.Action(UpdateDirectionButtons));
			}
			catch
			{
			}
		}

		#endregion
		#region Button Handlers

		/// <summary>Places a buy or sell entry at the given price: a limit order on the favourable side of the reference price, a stop-market order otherwise.</summary>
		private void SubmitPriceOrder(double price, bool isBuy)
		{
			try
			{
				// Without an account nothing is submitted, and only a message is printed.
				Account orderAccount = FindAccount();
				if (orderAccount == null)
				{
					Print(UiStrings.Qu());
					return;
				}

				int qty; TimeInForce tif;
				// After this call qty is at least 1 and tif is either Day or Gtc.
				ReadOrderParameters(out qty, out tif);

				double referencePrice = 0;
				// The reference is the midpoint when both BidPrice and AskPrice are positive,
				// either one alone otherwise, and lastPrice as a last resort.
				if (BidPrice > 0 && AskPrice > 0)
					referencePrice = (BidPrice + AskPrice) / 2;
				else if (BidPrice > 0)
					referencePrice = BidPrice;
				else if (AskPrice > 0)
					referencePrice = AskPrice;
				else
					referencePrice = lastPrice;

				// The reference can still be zero when lastPrice is not positive, and in that case
				// no order is sent.
				if (referencePrice <= 0)
				{
					Print(UiStrings.rq());
					return;
				}

				OrderType orderType;
				OrderAction orderAction;
				// Example: bid 100.00 and ask 100.50 give a reference of 100.25. A buy at 100.00
				// becomes a Limit, while a buy at 100.25 becomes a StopMarket, because equality
				// falls to the stop side. A sell at 100.50 becomes a Limit.
				if (isBuy)
				{
					orderType = price < referencePrice ? OrderType.Limit : OrderType.StopMarket;
					orderAction = OrderAction.Buy;
				}
				else
				{
					orderType = price > referencePrice ? OrderType.Limit : OrderType.StopMarket;
					orderAction = OrderAction.Sell;
				}

				// ocoId keeps the UiStrings.C() value unless IsChartAttached is true.
				string ocoId = UiStrings.C();
				if (IsChartAttached)
				{
					List<Order> openOrders;
					// The open orders are copied while the account's Orders collection is locked,
					// and the OCO search then runs on the copy outside the lock.
					lock (orderAccount.Orders)
					{
						openOrders = orderAccount.Orders.Where(IsOpenOrder).ToList();
					}
					Order linked = openOrders.FirstOrDefault(o => !string.IsNullOrEmpty(o.Oco));
					// Joins the OCO group of the first open order that has one. Otherwise it
					// builds a new id from a UiStrings prefix plus the current UTC tick count.
					ocoId = linked != null ? linked.Oco : UiStrings.rR() + DateTime.UtcNow.Ticks.ToString();
				}

				SubmitOrder(orderAccount, orderAction, orderType, price, qty, tif, ocoId, UiStrings.Rv());
			}
			catch (Exception ex)
			{
				// Any failure in the chain is printed with its message instead of propagating.
				Print(UiStrings.rr() + ex.Message);
			}
		}

		private void ReadOrderParameters(out int qty, out TimeInForce tif)
		{
			// int.TryParse writes 0 when the text does not parse, so the check below turns empty
			// text, invalid text, zero and negatives into 1.
			qty = 1;
			try
			{
				if (quantityBox != null)
					int.TryParse(quantityBox.Text, out qty);
			}
			catch
			{
			}
			if (qty <= 0)
				qty = 1;

			tif = TimeInForce.Day;
			try
			{
				// Gtc is chosen only when the selected item's text equals the UiStrings.Qv()
				// value. A missing combo or selection leaves Day.
				if (TimeInForceCombo?.SelectedItem?.ToString() == UiStrings.Qv())
					tif = TimeInForce.Gtc;
			}
			catch
			{
			}
		}

		/// <summary>Target levels of the active preset as {stop ticks, target ticks, quantity}, nearest target first; contracts above the preset total are spread by target distance.</summary>
		private List<double[]> BuildTargetLevels(int quantity)
		{
			// Returns an empty list when ActiveOrderCount is outside 1..5, when no target has a
			// positive quantity, or when an exception is caught.
			List<double[]> result = new List<double[]>();
			try
			{
				int stopTicks;
				double[] targetTicks, targetQtys;
				switch (ActiveOrderCount)
				{
					case 1:
						stopTicks = BP1_StopTicks;
						targetTicks = new double[] { BP1_T1Ticks, BP1_T2Ticks, BP1_T3Ticks };
						targetQtys = new double[] { BP1_T1Qty, BP1_T2Qty, BP1_T3Qty };
						break;
					case 2:
						stopTicks = BP2_StopTicks;
						targetTicks = new double[] { BP2_T1Ticks, BP2_T2Ticks, BP2_T3Ticks };
						targetQtys = new double[] { BP2_T1Qty, BP2_T2Qty, BP2_T3Qty };
						break;
					case 3:
						stopTicks = BP3_StopTicks;
						targetTicks = new double[] { BP3_T1Ticks, BP3_T2Ticks, BP3_T3Ticks };
						targetQtys = new double[] { BP3_T1Qty, BP3_T2Qty, BP3_T3Qty };
						break;
					case 4:
						stopTicks = BP4_StopTicks;
						targetTicks = new double[] { BP4_T1Ticks, BP4_T2Ticks, BP4_T3Ticks };
						targetQtys = new double[] { BP4_T1Qty, BP4_T2Qty, BP4_T3Qty };
						break;
					case 5:
						stopTicks = BP5_StopTicks;
						targetTicks = new double[] { BP5_T1Ticks, BP5_T2Ticks, BP5_T3Ticks };
						targetQtys = new double[] { BP5_T1Qty, BP5_T2Qty, BP5_T3Qty };
						break;
					default:
						return result;
				}

				List<double[]> targets = new List<double[]>();
				// Targets with a quantity of zero or less are dropped entirely.
				for (int i = 0; i < 3; i++)
				{
					if (targetQtys[i] > 0)
						targets.Add(new double[] { targetTicks[i], targetQtys[i] });
				}
				if (targets.Count == 0)
					return result;

				// Sorting by tick distance puts the nearest target first. OrderBy is stable, so
				// equal distances keep their T1..T3 order.
				targets = targets.OrderBy(t => t[0]).ToList();
				int plannedQty = (int)targets.Sum(t => t[1]);
				int[] allocated = new int[targets.Count];
				int assigned = 0;
				for (int i = 0; i < targets.Count; i++)
				{
					// The first pass fills targets nearest-first up to each preset quantity until
					// quantity runs out. For example, targets (8 ticks, qty 2) and (16 ticks, qty
					// 1) with quantity 2 give [2, 0].
					int share = Math.Min((int)targets[i][1], quantity - assigned);
					allocated[i] = share;
					assigned += share;
				}

				// Contracts beyond the preset total are spread in proportion to tick distance,
				// rounded down, and the last target takes the remainder. For example, the same
				// targets with quantity 6 first get [2, 1]. The extra 3 then gives floor(3*8/24)=1
				// to the first and 3-1=2 to the last, for [3, 3].
				int extra = Math.Max(0, quantity - plannedQty);
				if (extra > 0)
				{
					double totalTicks = targets.Sum(t => t[0]);
					int distributed = 0;
					for (int i = 0; i < targets.Count; i++)
					{
						int share = i == targets.Count - 1 ? Math.Max(0, extra - distributed) : (int)Math.Floor(extra * targets[i][0] / totalTicks);
						allocated[i] += share;
						distributed += share;
					}
				}

				// Each row repeats stopTicks, so a caller can multiply every row by its own
				// quantity.
				for (int i = 0; i < targets.Count; i++)
					result.Add(new double[] { stopTicks, targets[i][0], allocated[i] });
			}
			catch (Exception ex)
			{
				Print(UiStrings.rS() + ex.Message);
			}
			return result;
		}

		#endregion
		#region Presets

		/// <summary>
		/// The stop part is always written; each target is appended only when its quantity is
		/// positive. All separators come from UiStrings.
		/// </summary>
		private static string FormatBracketDetail(BracketData data)
		{
			StringBuilder text = new StringBuilder(UiStrings.rs() + data.StopTicks.ToString() + UiStrings.nK());
			if (data.T1Qty > 0)
				text.Append(UiStrings.rT() + data.T1Ticks.ToString() + UiStrings.rt() + data.T1Qty.ToString());
			if (data.T2Qty > 0)
				text.Append(UiStrings.rU() + data.T2Ticks.ToString() + UiStrings.rt() + data.T2Qty.ToString());
			if (data.T3Qty > 0)
				text.Append(UiStrings.ru() + data.T3Ticks.ToString() + UiStrings.rt() + data.T3Qty.ToString());
			return text.ToString();
		}

		/// <summary>
		/// Returns a fresh object, so editing it changes no preset until it is passed to
		/// SetBracketData. Numbers outside 1..5 give null.
		/// </summary>
		private BracketData GetBracketData(int presetNum)
		{
			switch (presetNum)
			{
				case 1:
					return new BracketData { Name = BP1_Name, StopTicks = BP1_StopTicks, T1Ticks = BP1_T1Ticks, T1Qty = BP1_T1Qty, T2Ticks = BP1_T2Ticks, T2Qty = BP1_T2Qty, T3Ticks = BP1_T3Ticks, T3Qty = BP1_T3Qty };
				case 2:
					return new BracketData { Name = BP2_Name, StopTicks = BP2_StopTicks, T1Ticks = BP2_T1Ticks, T1Qty = BP2_T1Qty, T2Ticks = BP2_T2Ticks, T2Qty = BP2_T2Qty, T3Ticks = BP2_T3Ticks, T3Qty = BP2_T3Qty };
				case 3:
					return new BracketData { Name = BP3_Name, StopTicks = BP3_StopTicks, T1Ticks = BP3_T1Ticks, T1Qty = BP3_T1Qty, T2Ticks = BP3_T2Ticks, T2Qty = BP3_T2Qty, T3Ticks = BP3_T3Ticks, T3Qty = BP3_T3Qty };
				case 4:
					return new BracketData { Name = BP4_Name, StopTicks = BP4_StopTicks, T1Ticks = BP4_T1Ticks, T1Qty = BP4_T1Qty, T2Ticks = BP4_T2Ticks, T2Qty = BP4_T2Qty, T3Ticks = BP4_T3Ticks, T3Qty = BP4_T3Qty };
				case 5:
					return new BracketData { Name = BP5_Name, StopTicks = BP5_StopTicks, T1Ticks = BP5_T1Ticks, T1Qty = BP5_T1Qty, T2Ticks = BP5_T2Ticks, T2Qty = BP5_T2Qty, T3Ticks = BP5_T3Ticks, T3Qty = BP5_T3Qty };
				default:
					return null;
			}
		}

		/// <summary>
		/// Copies all eight values into the matching preset fields. Numbers outside 1..5 are
		/// ignored.
		/// </summary>
		private void SetBracketData(int presetNum, BracketData data)
		{
			switch (presetNum)
			{
				case 1:
					BP1_Name = data.Name;
					BP1_StopTicks = data.StopTicks;
					BP1_T1Ticks = data.T1Ticks;
					BP1_T1Qty = data.T1Qty;
					BP1_T2Ticks = data.T2Ticks;
					BP1_T2Qty = data.T2Qty;
					BP1_T3Ticks = data.T3Ticks;
					BP1_T3Qty = data.T3Qty;
					return;
				case 2:
					BP2_Name = data.Name;
					BP2_StopTicks = data.StopTicks;
					BP2_T1Ticks = data.T1Ticks;
					BP2_T1Qty = data.T1Qty;
					BP2_T2Ticks = data.T2Ticks;
					BP2_T2Qty = data.T2Qty;
					BP2_T3Ticks = data.T3Ticks;
					BP2_T3Qty = data.T3Qty;
					return;
				case 3:
					BP3_Name = data.Name;
					BP3_StopTicks = data.StopTicks;
					BP3_T1Ticks = data.T1Ticks;
					BP3_T1Qty = data.T1Qty;
					BP3_T2Ticks = data.T2Ticks;
					BP3_T2Qty = data.T2Qty;
					BP3_T3Ticks = data.T3Ticks;
					BP3_T3Qty = data.T3Qty;
					return;
				case 4:
					BP4_Name = data.Name;
					BP4_StopTicks = data.StopTicks;
					BP4_T1Ticks = data.T1Ticks;
					BP4_T1Qty = data.T1Qty;
					BP4_T2Ticks = data.T2Ticks;
					BP4_T2Qty = data.T2Qty;
					BP4_T3Ticks = data.T3Ticks;
					BP4_T3Qty = data.T3Qty;
					return;
				case 5:
					BP5_Name = data.Name;
					BP5_StopTicks = data.StopTicks;
					BP5_T1Ticks = data.T1Ticks;
					BP5_T1Qty = data.T1Qty;
					BP5_T2Ticks = data.T2Ticks;
					BP5_T2Qty = data.T2Qty;
					BP5_T3Ticks = data.T3Ticks;
					BP5_T3Qty = data.T3Qty;
					return;
				default:
					return;
			}
		}

		/// <summary>
		/// Returns the trimmed name, or the UiStrings.Mh() text when the name is null, empty or
		/// only whitespace.
		/// </summary>
		private string NameOrDefault(string name)
		{
			if (!string.IsNullOrWhiteSpace(name))
				return name.Trim();
			return UiStrings.Mh();
		}

		/// <summary>
		/// Centred text that is cut with an ellipsis when the button is too narrow.
		/// </summary>
		private static TextBlock CreateLabel(string content)
		{
			return new TextBlock
			{
				Text              = content,
				TextTrimming      = TextTrimming.CharacterEllipsis,
				TextAlignment     = TextAlignment.Center
			};
		}

		/// <summary>
		/// ActiveOrderCount must be set first, because both RefreshPresetView and
		/// ApplyPositionSizing read it. ActiveBracketPreset is cast from the same number.
		/// </summary>
		private void SelectPreset(int presetNum)
		{
			ActiveOrderCount = presetNum;
			ActiveBracketPreset = (FTPBracketPreset)presetNum;
			RefreshPresetView();
			ApplyPositionSizing();
		}

		/// <summary>Refreshes the preset buttons and the preset strip cells, highlighting the active preset.</summary>
		private void RefreshPresetView()
		{
			// The combo is synced even when the action buttons do not exist yet.
			RefreshPresetItems();

			if (ActionButtons == null)
				return;

			// Button index i matches ActiveOrderCount directly: index 0 is the no-preset label and
			// 1 to 5 are the presets.
			string[] labels = { UiStrings.rQ(), NameOrDefault(BP1_Name), NameOrDefault(BP2_Name), NameOrDefault(BP3_Name), NameOrDefault(BP4_Name), NameOrDefault(BP5_Name) };
			SolidColorBrush selectedBackground = new SolidColorBrush(Color.FromRgb(70, 90, 140));
			SolidColorBrush idleBackground = new SolidColorBrush(Color.FromRgb(42, 46, 62));

			for (int i = 0; i < ActionButtons.Length; i++)
			{
				if (ActionButtons[i] == null) continue;
				ActionButtons[i].Content    = CreateLabel(labels[i]);
				ActionButtons[i].Background = i == ActiveOrderCount ? selectedBackground : idleBackground;
			}

			if (LevelTexts != null)
			{
				SolidColorBrush activeTextBrush = accentBrush;

				// Strip cell i shows preset i+1, so its active test is shifted by one compared
				// with the buttons. The strip shows the stored name as is, while the buttons use
				// NameOrDefault.
				for (int i = 0; i < LevelTexts.Length; i++)
				{
					if (LevelTexts[i] == null) continue;
					BracketData level = GetBracketData(i + 1);
					LevelTexts[i].Text = level.Name;
					if (TickLabels != null && TickLabels[i] != null)
						TickLabels[i].Text = FormatBracketDetail(level);

					bool isActive = i + 1 == ActiveOrderCount;
					LevelTexts[i].Foreground = isActive ? activeTextBrush : System.Windows.Media.Brushes.White;
				}
			}

			if (LevelBorders != null)
			{
				for (int i = 0; i < LevelBorders.Length; i++)
				{
					if (LevelBorders[i] == null) continue;
					bool isActive = i + 1 == ActiveOrderCount;
					// The active cell gets the accent colour at alpha 30 of 255 as a faint
					// background, and the accent brush as its border.
					LevelBorders[i].Background = isActive
						? new SolidColorBrush(Color.FromArgb(30, accentBrush.Color.R, accentBrush.Color.G, accentBrush.Color.B))
						: System.Windows.Media.Brushes.Transparent;
					LevelBorders[i].BorderBrush = isActive
						? accentBrush
						: System.Windows.Media.Brushes.Transparent;
				}
			}
		}

		#endregion
		#region Display Units

		/// <summary>
		/// Points and Ticks have their own suffixes; every other unit, including Currency, gets the
		/// UiStrings.rV() text.
		/// </summary>
		private static string DisplayUnitSuffix(FTPDisplayUnit unit)
		{
			switch (unit)
			{
				case FTPDisplayUnit.Points: return UiStrings.mT();
				case FTPDisplayUnit.Ticks:  return UiStrings.ms();
			}
			return UiStrings.rV();
		}

		/// <summary>
		/// Any unit other than Points or Ticks maps to Currency.
		/// </summary>
		private static GuiPerformanceUnit ToPerformanceUnit(FTPDisplayUnit unit)
		{
			switch (unit)
			{
				case FTPDisplayUnit.Points: return GuiPerformanceUnit.Points;
				case FTPDisplayUnit.Ticks:  return GuiPerformanceUnit.Ticks;
			}
			return GuiPerformanceUnit.Currency;
		}

		/// <summary>
		/// Does nothing when no chart trader is attached, and a failed assignment is ignored.
		/// </summary>
		private void ApplyPnLDisplayUnit()
		{
			if (chartTrader == null)
				return;
			try
			{
				chartTrader.Properties.PnLDisplayUnit = ToPerformanceUnit(DisplayUnit);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Tick value is point value times TickSize. For example, a point value of 50 and a tick
		/// size of 0.25 give 12.5. Without an instrument the result is 0.
		/// </summary>
		private double GetTickValue()
		{
			double? pointValue = Instrument?.MasterInstrument?.PointValue;
			return pointValue.GetValueOrDefault() * TickSize;
		}

		private double GetPointValue()
		{
			double? pointValue = Instrument?.MasterInstrument?.PointValue;
			return pointValue.GetValueOrDefault();
		}

		/// <summary>A price distance in the display unit: tick count, points, or currency for the given contracts.</summary>
		private string FormatWithUnit(double distance, int contracts)
		{
			switch (DisplayUnit)
			{
				// Ticks mode divides by TickSize, so a distance of 1.25 at 0.25 shows 5. A
				// non-positive TickSize shows 0.
				case FTPDisplayUnit.Ticks:  return (TickSize > 0 ? distance / TickSize : 0).ToString(UiStrings.MI()) + DisplayUnitSuffix(DisplayUnit);
				case FTPDisplayUnit.Points: return distance.ToString(UiStrings.mN()) + DisplayUnitSuffix(DisplayUnit);
				default:
					// Currency mode converts to ticks, then multiplies by tick value and
					// contracts. For example, 1.25 at a tick value of 12.5 with 2 contracts gives
					// 5*12.5*2 = 125.
					double money = TickSize > 0 ? distance / TickSize * GetTickValue() * contracts : 0;
					return money.ToString(UiStrings.mN()) + DisplayUnitSuffix(DisplayUnit);
			}
		}

		/// <summary>
		/// In Currency mode the text already is money. Other units append the currency amount,
		/// wrapped in UiStrings text and repeating the label.
		/// </summary>
		private string FormatWithMoneyValue(double distance, int contracts, string label)
		{
			string text = label + FormatWithUnit(distance, contracts);
			if (DisplayUnit == FTPDisplayUnit.Currency) return text;
			double money = TickSize > 0 ? distance / TickSize * GetTickValue() * contracts : 0;
			return text + UiStrings.mV() + label + money.ToString(UiStrings.mN()) + UiStrings.rv();
		}

		/// <summary>Risk and reward in currency of the active preset for the current order quantity.</summary>
		private string BuildRiskSummary()
		{
			try
			{
				// The UiStrings.C() value is returned when the tick value is unknown, when there
				// are no target levels, or on any error.
				if (GetTickValue() <= 0) return UiStrings.C();

				int qty; TimeInForce tif;
				ReadOrderParameters(out qty, out tif);
				List<double[]> levels = BuildTargetLevels(qty);
				if (levels.Count == 0) return UiStrings.C();

				// Risk sums stop ticks times contracts per row, and reward sums target ticks times
				// contracts. For example, rows {10,8,3} and {10,16,3} at a tick value of 12.5 give
				// risk 60*12.5 = 750 and reward 72*12.5 = 900.
				double risk = levels.Sum(l => l[0] * l[2]) * GetTickValue();
				double reward = levels.Sum(l => l[1] * l[2]) * GetTickValue();
				return UiStrings.rW() + risk.ToString(UiStrings.mN()) + UiStrings.rw() + reward.ToString(UiStrings.mN()) + UiStrings.rV();
			}
			catch
			{
				return UiStrings.C();
			}
		}

		/// <summary>A currency amount in the display unit.</summary>
		private string FormatDisplayValue(double amount)
		{
			// Converts in the opposite direction to FormatWithUnit. For example, 250 at a tick
			// value of 12.5 shows 20 ticks. A zero tick or point value shows 0.
			switch (DisplayUnit)
			{
				case FTPDisplayUnit.Ticks:
					double tickValue = GetTickValue();
					return (tickValue != 0 ? amount / tickValue : 0).ToString(UiStrings.MI()) + DisplayUnitSuffix(DisplayUnit);
				case FTPDisplayUnit.Points:
					double pointValue = GetPointValue();
					return (pointValue != 0 ? amount / pointValue : 0).ToString(UiStrings.mN()) + DisplayUnitSuffix(DisplayUnit);
				default:
					return amount.ToString(UiStrings.MI()) + DisplayUnitSuffix(DisplayUnit);
			}
		}

		#endregion
		#region Sizing & AutoBE

		/// <summary>Splits a total quantity over up to three targets, nearest target first; surplus contracts are spread by target distance. Returns the quantity per target in T1..T3 order.</summary>
		private static int[] SplitContracts(int total, int t1Ticks, int t1Qty, int t2Ticks, int t2Qty, int t3Ticks, int t3Qty)
		{
			// Uses the same nearest-first and surplus rules as BuildTargetLevels. The third
			// element remembers each target's original slot, so the result maps back to T1..T3.
			// For example, T1 (16 ticks, qty 1) and T2 (8 ticks, qty 2) with total 3 give [1, 2,
			// 0].
			int[] split = new int[3];
			List<double[]> targets = new List<double[]>();
			if (t1Qty > 0) targets.Add(new double[] { t1Ticks, t1Qty, 0 });
			if (t2Qty > 0) targets.Add(new double[] { t2Ticks, t2Qty, 1 });
			if (t3Qty > 0) targets.Add(new double[] { t3Ticks, t3Qty, 2 });
			// When no target has a positive quantity, all three slots stay 0.
			if (targets.Count == 0)
				return split;

			targets = targets.OrderBy(t => t[0]).ToList();
			int plannedQty = (int)targets.Sum(t => t[1]);
			int[] allocated = new int[targets.Count];
			int assigned = 0;
			for (int i = 0; i < targets.Count; i++)
			{
				int share = Math.Min((int)targets[i][1], total - assigned);
				allocated[i] = share;
				assigned += share;
			}

			int extra = Math.Max(0, total - plannedQty);
			if (extra > 0)
			{
				double totalTicks = targets.Sum(t => t[0]);
				int distributed = 0;
				for (int i = 0; i < targets.Count; i++)
				{
					int share = i == targets.Count - 1 ? Math.Max(0, extra - distributed) : (int)Math.Floor(extra * targets[i][0] / totalTicks);
					allocated[i] += share;
					distributed += share;
				}
			}

			for (int i = 0; i < targets.Count; i++)
				split[(int)targets[i][2]] = allocated[i];
			return split;
		}

		/// <summary>
		/// Applies the same parsing rule as ReadOrderParameters: anything that is not a positive
		/// integer becomes 1.
		/// </summary>
		private int ReadQuantity()
		{
			int qty = 1;
			try
			{
				if (quantityBox != null)
					int.TryParse(quantityBox.Text, out qty);
			}
			catch
			{
			}
			if (qty > 0)
				return qty;
			return 1;
		}

		/// <summary>Break-even offset that covers the fee buffer after the first target's profit is spread over the remaining contracts, and the trigger distance in ticks.</summary>
		private bool TryGetBreakEven(int quantity, out int offsetTicks, out int triggerTicks)
		{
			offsetTicks = 0;
			triggerTicks = 0;
			// The micro buffer is used when GetInstrumentFileKey() equals the UiStrings.PU()
			// value; any other key uses the mini buffer.
			int feeBuffer = GetInstrumentFileKey() == UiStrings.PU() ? AutoBEFeeBufferMicro : AutoBEFeeBufferMini;

			if (ActiveOrderCount > 0)
			{
				BracketData preset = GetBracketData(ActiveOrderCount);
				// The preset path needs a preset whose first target has both a positive quantity
				// and a positive distance.
				if (preset != null && preset.T1Qty > 0 && preset.T1Ticks > 0 && quantity > 0)
				{
					int[] split = SplitContracts(quantity, preset.T1Ticks, preset.T1Qty, preset.T2Ticks, preset.T2Qty, preset.T3Ticks, preset.T3Qty);
					int firstQty = split[0];
					int remainingQty = split[1] + split[2];
					if (remainingQty > 0 && firstQty > 0)
					{
						// The first target's profit is shared over the remaining contracts. For
						// example, T1 at 8 ticks with a split of [2,2,0] locks 8*2/2 = 8 ticks,
						// and a fee buffer of 2 gives an offset of 2-8 = -6, so the offset can be
						// negative. Halves round away from zero, so 2.5 becomes 3.
						double lockedTicks = (double)(firstQty * preset.T1Ticks) / remainingQty;
						offsetTicks = feeBuffer - (int)Math.Round(lockedTicks, MidpointRounding.AwayFromZero);
						triggerTicks = preset.T1Ticks;
						return true;
					}
					// When every contract goes to T1, or T1 gets none, the offset is just the fee
					// buffer.
					triggerTicks = preset.T1Ticks;
					offsetTicks = feeBuffer;
					return true;
				}
			}

			// Without a usable preset target, a positive AutoBETicks supplies the trigger;
			// otherwise the method reports false.
			if (AutoBETicks > 0)
			{
				triggerTicks = AutoBETicks;
				offsetTicks = feeBuffer;
				return true;
			}
			return false;
		}

		private bool ResolveBreakEven(int quantity, out int triggerTicks, out int offsetTicks)
		{
			// TryGetBreakEven takes offset before trigger, which is the reverse of this method's
			// parameter order, so the outputs are passed here by name.
			if (AutoBEOffsetMode == FTPAutoBEOffsetMode.FeeCover && TryGetBreakEven(quantity, out offsetTicks, out triggerTicks))
				return true;
			// Without fee-cover mode, or when it finds no trigger, the values come from
			// panelAutoBETicks and ProgressIndex, and the method returns false.
			triggerTicks = panelAutoBETicks;
			offsetTicks = ProgressIndex;
			return false;
		}

		/// <summary>Contracts for the risk per trade at the active stop (manual stop or the preset's stop), capped at Max Contracts and at least 1.</summary>
		private bool TryComputeSizing(out int contracts, out bool belowMinimum, out bool aboveMaximum)
		{
			contracts = 0;
			belowMinimum = false;
			aboveMaximum = false;

			int stopTicks;
			// Zero or a negative ActiveOrderCount means no preset, so the manual stop is used.
			if (ActiveOrderCount <= 0)
			{
				stopTicks = ManualStopTicks;
			}
			else
			{
				BracketData preset = GetBracketData(ActiveOrderCount);
				stopTicks = preset == null ? 0 : preset.StopTicks;
			}
			// Returns false with contracts left at 0 when there is no stop or no tick value.
			if (stopTicks <= 0)
				return false;

			double tickValue = GetTickValue();
			if (tickValue <= 0)
				return false;

			double riskPerContract = stopTicks * tickValue;
			// For example, RiskUsd 500 with a 10-tick stop at 12.5 per tick gives 125 per
			// contract, so raw is 4. RiskUsd 100 gives raw 0, which sets belowMinimum and still
			// yields 1 contract. With MaxContracts 3, raw 4 sets aboveMaximum and yields 3.
			int raw = (int)Math.Floor(RiskUsd / riskPerContract);
			belowMinimum = raw < 1;
			aboveMaximum = raw > MaxContracts;
			// The outer Math.Max keeps the result at 1 or more even when MaxContracts is below 1.
			contracts = Math.Max(1, Math.Min(MaxContracts, raw));
			return true;
		}

		private void ApplyPositionSizing()
		{
			// RefreshRiskPanel runs on every path, whether or not sizing changes the quantity.
			if (!PositionSizingEnabled || quantityBox == null)
			{
				RefreshRiskPanel();
				return;
			}

			int contracts;
			bool belowMinimum, aboveMaximum;
			if (!TryComputeSizing(out contracts, out belowMinimum, out aboveMaximum))
			{
				RefreshRiskPanel();
				return;
			}

			// ApplyQuantityToChart is called only when the computed contracts differ from the box
			// text.
			if (quantityBox.Text != contracts.ToString())
			{
				quantityBox.Text = contracts.ToString();
				ApplyQuantityToChart();
			}
			RefreshRiskPanel();
		}

		#endregion
		#region Sizing Panel

		private void SetSizingButtonsState()
		{
			bool sizing = PositionSizingEnabled;
			// While sizing controls the quantity, the first four quick buttons are disabled and
			// dimmed to 0.4 opacity.
			for (int i = 0; i < 4; i++)
			{
				if (quickButtons[i] == null) continue;
				quickButtons[i].IsEnabled = !sizing;
				quickButtons[i].Opacity = sizing ? 0.4 : 1;
			}
		}

		private void UpdatePositionSizingVisibility()
		{
			if (BackdropBorder != null)
				BackdropBorder.Visibility = PositionSizingEnabled ? Visibility.Visible : Visibility.Collapsed;
		}

		private void UpdateHeaderState()
		{
			// Expanded state shows MinBorder, hides MidText and gives the header its expanded
			// brush.
			bool expanded = !PositionSizingCollapsed;
			if (MinBorder != null)
				MinBorder.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
			if (MidText != null)
				MidText.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
			if (MidBorder != null)
				MidBorder.Background = expanded ? expandedHeaderBrush : System.Windows.Media.Brushes.Transparent;
		}

		private void UpdatePositionGridVisibility()
		{
			if (CloseBorder != null)
				CloseBorder.Visibility = PositionSizingEnabled ? Visibility.Visible : Visibility.Collapsed;
			if (ChartOverlayGrid == null)
				return;

			// The overlay grid is visible only when the account has no position that passes
			// IsOpenPosition; a null account counts as having none. OverlayBorder follows the
			// grid's visibility.
			Account currentAccount = account;
			Position openPosition = currentAccount == null ? null : currentAccount.Positions.FirstOrDefault(IsOpenPosition);
			ChartOverlayGrid.Visibility = openPosition == null ? Visibility.Visible : Visibility.Collapsed;
			if (OverlayBorder != null)
				OverlayBorder.Visibility = ChartOverlayGrid.Visibility;
		}

		#endregion
	}
}
