// Stand-in for NinjaTrader 8's API (NinjaTrader.Cbi): accounts, orders, positions and instruments.
// NinjaTrader is the host program that loads the indicator; this holds only the members the code calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace NinjaTrader.Cbi
{
	public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
	public enum OrderType { Limit, Market, MIT, StopLimit, StopMarket }
	public enum OrderState { Accepted, CancelPending, Cancelled, ChangePending, ChangeSubmitted, Filled, Initialized, PartFilled, Rejected, Submitted, TriggerPending, Unknown, Working }
	public enum TimeInForce { Day, Gtc }
	public enum MarketPosition { Flat, Long, Short }
	public enum ConnectionStatus { Connected, Connecting, ConnectionLost, Disconnected, Disconnecting }
	public enum AccountItem { CashValue, GrossRealizedProfitLoss, NetLiquidation, RealizedProfitLoss, UnrealizedProfitLoss }
	public enum Currency { UsDollar }
	public enum LogLevel { Alert, Error, Information, Warning }
	public enum PerformanceUnit { Currency, Percent, Pips, Points, Ticks }

	public class MasterInstrument
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public double TickSize { get; set; }
		public double PointValue { get; set; }

		public double RoundToTickSize(double price)
		{
			return TickSize > 0 ? Math.Round(price / TickSize) * TickSize : price;
		}

		public string FormatPrice(double price, bool useTickSize = true)
		{
			return RoundToTickSize(price).ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	public class Instrument
	{
		public string FullName { get; set; }
		public MasterInstrument MasterInstrument { get; set; }
	}

	public class Order
	{
		public Instrument Instrument { get; set; }
		public OrderAction OrderAction { get; set; }
		public OrderType OrderType { get; set; }
		public OrderState OrderState { get; set; }
		public int Quantity { get; set; }
		public int QuantityChanged { get; set; }
		public int Filled { get; set; }
		public double LimitPrice { get; set; }
		public double LimitPriceChanged { get; set; }
		public double StopPrice { get; set; }
		public double StopPriceChanged { get; set; }
		public double AverageFillPrice { get; set; }
		public string Oco { get; set; }
		public string Name { get; set; }
		public string OrderId { get; set; }
	}

	public class Position
	{
		public Instrument Instrument { get; set; }
		public MarketPosition MarketPosition { get; set; }
		public int Quantity { get; set; }
		public double AveragePrice { get; set; }

		public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
		{
			// Percent and Pips fall through to the currency amount in this stub, unlike
			// NinjaTrader, which returns a figure in each of those units.
			double points = (price - AveragePrice) * (MarketPosition == MarketPosition.Short ? -1 : MarketPosition == MarketPosition.Long ? 1 : 0) * Quantity;
			MasterInstrument mi = Instrument.MasterInstrument;
			if (unit == PerformanceUnit.Ticks) return mi.TickSize > 0 ? points / mi.TickSize : 0;
			if (unit == PerformanceUnit.Points) return points;
			return points * mi.PointValue;
		}
	}

	public class OrderEventArgs : EventArgs
	{
		public Order Order { get; set; }
	}

	public class PositionEventArgs : EventArgs
	{
	}

	public class ExecutionEventArgs : EventArgs
	{
	}

	public class Connection
	{
		public static Connection PlaybackConnection { get; set; }
		public ConnectionStatus Status { get; set; }
		public DateTime Now { get; set; }
	}

	public class Account
	{
		private static int nextOrderId;

		public static List<Account> All { get; } = new List<Account>();

		public string Name { get; set; }
		public string DisplayName { get; set; }
		public Connection Connection { get; set; }
		public List<Order> Orders { get; } = new List<Order>();
		public List<Position> Positions { get; } = new List<Position>();
		public Dictionary<AccountItem, double> Values { get; } = new Dictionary<AccountItem, double>();

		/// <summary>
		/// Only OrderUpdate is ever raised in this stub; NinjaTrader also raises PositionUpdate and
		/// ExecutionUpdate as orders fill and positions change.
		/// </summary>
		public event EventHandler<OrderEventArgs> OrderUpdate;
		public event EventHandler<PositionEventArgs> PositionUpdate;
		public event EventHandler<ExecutionEventArgs> ExecutionUpdate;

		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name, object customOrder)
		{
			return new Order
			{
				Instrument = instrument, OrderAction = action, OrderType = orderType,
				Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice, Oco = oco, Name = name,
				OrderState = OrderState.Initialized, OrderId = System.Threading.Interlocked.Increment(ref nextOrderId).ToString()
			};
		}

		public void Submit(IEnumerable<Order> orders)
		{
			// Each order turns Working at once, with one synchronous OrderUpdate; in NinjaTrader
			// the Submitted, Accepted and Working states arrive later from the connection.
			foreach (Order o in orders)
			{
				if (!Orders.Contains(o)) Orders.Add(o);
				SetState(o, OrderState.Working);
			}
		}

		public void Cancel(IEnumerable<Order> orders)
		{
			// Cancelled is set at once, with no CancelPending step before it as in NinjaTrader.
			foreach (Order o in orders) SetState(o, OrderState.Cancelled);
		}

		public void Change(IEnumerable<Order> orders)
		{
			foreach (Order o in orders)
			{
				if (o.QuantityChanged > 0) o.Quantity = o.QuantityChanged;
				if (o.LimitPriceChanged > 0) o.LimitPrice = o.LimitPriceChanged;
				if (o.StopPriceChanged > 0) o.StopPrice = o.StopPriceChanged;
				SetState(o, OrderState.Working);
			}
		}

		/// <summary>Cancels the working orders of the instruments and leaves their positions flat.</summary>
		public void Flatten(ICollection<Instrument> instruments)
		{
			foreach (Order o in Orders.ToArray())
				if (instruments.Contains(o.Instrument) && (o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted)) SetState(o, OrderState.Cancelled);
			// Positions are only marked flat here; NinjaTrader closes them by submitting market
			// orders, so no order or fill appears in this stub.
			foreach (Position p in Positions)
				if (instruments.Contains(p.Instrument))
				{
					p.MarketPosition = MarketPosition.Flat;
					p.Quantity = 0;
				}
		}

		public double Get(AccountItem item, Currency currency)
		{
			double value;
			return Values.TryGetValue(item, out value) ? value : 0;
		}

		private void SetState(Order o, OrderState state)
		{
			o.OrderState = state;
			OrderUpdate?.Invoke(this, new OrderEventArgs { Order = o });
		}
	}
}
