/*
 * Part of the indicator class. It defines small private holders for bar snapshots, color levels
 * and labels, order pairs and bracket settings, plus a web client with a per-request timeout. A
 * feedback sender checks an email and posts form fields through one shared HttpClient. Panel
 * helpers recolor the direction and trail buttons from click-mode and trail state, and add divider
 * bands to the overlay grid. Other helpers match orders and positions to the chart instrument and
 * filter news items by impact, country and user flags. The remaining wrappers rebuild the WPF
 * controls or queue a chart refresh on the chart's dispatcher.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using Localization;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
	{
		#region Custom types

		/// <summary>
		/// Price, Volume and Time are fixed by the constructor; High and Low stay writable and
		/// start at 0 until set.
		/// </summary>
		private sealed class BarSnapshot
		{
			public readonly double Price;
			public readonly double Volume;
			public readonly DateTime Time;
			public double High;
			public double Low;

			public BarSnapshot(double price, double volume, DateTime time)
			{
				Price  = price;
				Volume = volume;
				Time   = time;
			}
		}

		private class ColorLevel
		{
			public int                Index;
			public SharpDX.Color4     Color;
			public bool               IsActive;
			public string             Label;
			public ColorLevel() { }
		}

		private class ColorLabel
		{
			public double          Price;
			public string          Caption;
			public SharpDX.Color4  Tint;
			public ColorLabel() { }
		}

		private class OrderPair
		{
			public Order  StopOrder;
			public Order  TargetOrder;
			public int    Quantity;
			public double Price;
			public OrderPair() { }
		}

		/// <summary>
		/// A named bracket: a stop value plus three target values, each target with its own
		/// quantity.
		/// </summary>
		private class BracketData
		{
			public string Name;
			public int    StopTicks;
			public int    T1Ticks;
			public int    T1Qty;
			public int    T2Ticks;
			public int    T2Qty;
			public int    T3Ticks;
			public int    T3Qty;
			public BracketData() { }
		}

		// WebClient with a configurable request timeout in milliseconds
		private sealed class TimeoutWebClient : WebClient
		{
			/// <summary>
			/// Applied to each request this client creates, in milliseconds.
			/// </summary>
			private readonly int timeoutMs;

			public TimeoutWebClient(int timeoutMs)
			{
				this.timeoutMs = timeoutMs;
			}

			protected override WebRequest GetWebRequest(Uri address)
			{
				// Only HttpWebRequest instances get the timeout; any other WebRequest type is
				// returned unchanged.
				WebRequest request = base.GetWebRequest(address);
				HttpWebRequest httpRequest = request as HttpWebRequest;
				if (httpRequest != null)
					httpRequest.Timeout = timeoutMs;
				return request;
			}
		}

		private static class FeedbackSender
		{
			/// <summary>
			/// Built once when the class is first used and then shared by every feedback send.
			/// </summary>
			private static readonly HttpClient httpClient = CreateHttpClient();

			private static HttpClient CreateHttpClient()
			{
				// The |= adds TLS 1.2 to the protocols already enabled rather than replacing them,
				// and the setting applies to the whole process.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
				// A request that runs past 15 seconds throws in PostAsync, and the catch below
				// turns it into the failure result.
				HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
				client.DefaultRequestHeaders.UserAgent.ParseAdd(UiStrings.VB());
				client.DefaultRequestHeaders.Accept.ParseAdd(UiStrings.Vb());
				return client;
			}

			private static bool IsValidEmail(string email)
			{
				if (string.IsNullOrWhiteSpace(email))
					return false;
				email = email.Trim();
				int at = email.IndexOf('@');
				return at > 0 && email.IndexOf('.', at) > at + 1 && !email.Contains(UiStrings.mu());
			}

			public static async Task<KeyValuePair<bool, string>> SendFeedbackAsync(string message, string appName, string email)
			{
				// An invalid address returns before any network call is made.
				if (!IsValidEmail(email))
					return new KeyValuePair<bool, string>(false, UiStrings.vw());

				try
				{
					email = email.Trim();
					// Indexer assignment, so a repeated key would overwrite the earlier value
					// instead of throwing.
					Dictionary<string, string> fields = new Dictionary<string, string>();
					fields[UiStrings.vX()] = UiStrings.vx();
					fields[UiStrings.vY()] = email;
					fields[UiStrings.vy()] = UiStrings.Or();
					fields[UiStrings.vZ()] = message;
					fields[UiStrings.vz()] = UiStrings.WA();
					fields[UiStrings.Wa()] = appName;
					fields[UiStrings.WB()] = UiStrings.C();

					using (FormUrlEncodedContent content = new FormUrlEncodedContent(fields))
					using (HttpResponseMessage response = await httpClient.PostAsync(UiStrings.Wb(), content).ConfigureAwait(false))
					{
						// A non-success status leaves the using blocks and falls through to the
						// failure result.
						if (response.IsSuccessStatusCode)
							return new KeyValuePair<bool, string>(true, UiStrings.WC() + email + UiStrings.MV());
					}
				}
				catch { }

				// Shared failure result for a non-success status and for any exception during the
				// post.
				return new KeyValuePair<bool, string>(false, UiStrings.Wc());
			}
		}

		#endregion
		#region Pro trade helpers

		/// <summary>
		/// A and C show the buy side, B and D the sell side. A button is highlighted only while
		/// click mode is active in its direction; otherwise it gets a translucent white. Null
		/// buttons are skipped.
		/// </summary>
		private void UpdateDirectionButtons()
		{
			foreach (Button eb in new[] { TabButtonA, TabButtonC })
			{
				if (eb == null) continue;
				bool has  = IsClickModeActive && IsClickModeBuy;
				eb.Background = has
					? new SolidColorBrush(Color.FromRgb(22, 160, 80))
					: new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
				eb.Content    = has ? UiStrings.uZ() : UiStrings.Tq();
			}

			foreach (Button sb in new[] { TabButtonB, TabButtonD })
			{
				if (sb == null) continue;
				bool has = IsClickModeActive && !IsClickModeBuy;
				sb.Background = has
					? new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(200, 40, 55))
					: new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
				sb.Content    = has ? UiStrings.uz() : UiStrings.TR();
			}
		}

		/// <summary>
		/// Trail1 and Trail2 light up when tick trailing is on and the distance equals Target1 or
		/// Target2, so both light up if the targets are equal. The off button turns red only when
		/// both trail modes are off.
		/// </summary>
		private void UpdateTrailButtons()
		{
			try
			{
				if (Trail1Button != null)
				{
					Trail1Button.Background = IsTickTrailOn && TickTrailDistance == Target1
						? new SolidColorBrush(Color.FromRgb(22, 112, 185))
						: new SolidColorBrush(Color.FromRgb(42, 46, 62));
					Trail1Button.Foreground = Brushes.White;
				}
				if (Trail2Button != null)
				{
					Trail2Button.Background = IsTickTrailOn && TickTrailDistance == Target2
						? new SolidColorBrush(Color.FromRgb(22, 112, 185))
						: new SolidColorBrush(Color.FromRgb(42, 46, 62));
					Trail2Button.Foreground = Brushes.White;
				}
				if (BarTrailButton != null)
				{
					BarTrailButton.Background = IsBarTrailOn
						? new SolidColorBrush(Color.FromRgb(22, 112, 185))
						: new SolidColorBrush(Color.FromRgb(42, 46, 62));
					BarTrailButton.Foreground = Brushes.White;
				}
				if (TrailOffButton != null)
				{
					TrailOffButton.Background = !IsTickTrailOn && !IsBarTrailOn
						? new SolidColorBrush(Color.FromRgb(148, 33, 52))
						: new SolidColorBrush(Color.FromRgb(42, 46, 62));
					TrailOffButton.Foreground = Brushes.White;
				}
			}
			catch { }
		}

		// Adds a divider band spanning the given rows of the overlay grid
		private void AddDividerRows(int firstRow, int lastRow)
		{
			// Not hit-test visible, so clicks reach the controls beneath the band.
			Border divider = new Border
			{
				Background       = dividerBackground,
				BorderBrush      = dividerBorderBrush,
				BorderThickness  = new Thickness(0, 1, 0, 1),
				IsHitTestVisible = false
			};
			Grid.SetRow(divider, firstRow);
			// The range is inclusive: rows 2 to 4 give a span of 3.
			Grid.SetRowSpan(divider, lastRow - firstRow + 1);
			Grid.SetColumnSpan(divider, 4);
			overlayGrid.Children.Add(divider);
		}

		/// <summary>
		/// Matches the chart instrument by full name, a fixed order name, and the Accepted, Working
		/// or PartFilled state.
		/// </summary>
		private bool IsOpenOrder(Order o)
		{
			return o.Instrument.FullName == Instrument.FullName
				&& o.Name == UiStrings.Rv()
				&& (o.OrderState == OrderState.Accepted
				 || o.OrderState == OrderState.Working
				 || o.OrderState == OrderState.PartFilled);
		}

		private bool IsOpenPosition(Position pos)
		{
			return pos.Instrument.FullName == Instrument.FullName
				&& pos.MarketPosition != MarketPosition.Flat;
		}

		private bool IsOpenPositionSafe(Position pos)
		{
			// Unlike IsOpenPosition, a null Instrument yields a null name that compares unequal
			// and returns false instead of throwing.
			return pos.Instrument?.FullName == Instrument.FullName
				&& pos.MarketPosition != MarketPosition.Flat;
		}

		private bool IsSameInstrumentPosition(Position pos)
		{
			return pos.Instrument.FullName == Instrument.FullName;
		}

		#endregion
		#region News filters

		/// <summary>
		/// Only items with one impact value pass. Each of the two named countries follows its own
		/// flag, and every other country follows NewsAlertShowOther.
		/// </summary>
		private bool ShouldAlertNews(FTPNewsEventItem item)
		{
			if (item.Impact != UiStrings.nF())
				return false;
			if (item.Country == UiStrings.uD() && NewsAlertShowEur)
				return true;
			if (item.Country == UiStrings.ub() && NewsAlertShowUsd)
				return true;
			return item.Country != UiStrings.uD() && item.Country != UiStrings.ub() && NewsAlertShowOther;
		}

		/// <summary>
		/// Uses the same country rules as ShouldAlertNews but has no impact check and reads the
		/// NewsLines flags.
		/// </summary>
		private bool ShouldDrawNewsLine(FTPNewsEventItem item)
		{
			if (item.Country == UiStrings.uD() && NewsLinesShowEur)
				return true;
			if (item.Country == UiStrings.ub() && NewsLinesShowUsd)
				return true;
			return item.Country != UiStrings.uD() && item.Country != UiStrings.ub() && NewsLinesShowOther;
		}

		#endregion
		#region WPF controls

		/// <summary>
		/// This and the next four wrappers all rebuild the controls through CreateWPFControls.
		/// </summary>
		private void RefreshWpfControls()
		{
			CreateWPFControls();
		}

		private void ReloadWpfControls()
		{
			CreateWPFControls();
		}

		private void RebuildWpfLayout()
		{
			CreateWPFControls();
		}

		private void ResetWpfControls()
		{
			CreateWPFControls();
		}

		private void SyncWpfControls()
		{
			CreateWPFControls();
		}

		/// <summary>
		/// The news refresh runs first, and its exceptions are swallowed. The finally block still
		/// queues the chart redraw on the chart's UI thread, and skips it when there is no
		/// ChartControl.
		/// </summary>
		private void RefreshChartSafely()
		{
			try
			{
				RefreshNews();
			}
			catch { }
			finally
			{
				try
				{
					ChartRefresher refresher = new ChartRefresher();
					refresher.Owner = this;
					refresher.Chart = ChartControl;
					if (refresher.Chart != null)
						refresher.Chart.Dispatcher.InvokeAsync(new Action(refresher.RefreshChart));
				}
				catch { }
			}
		}

		#endregion
		#region WPF Button Handlers

		/// <summary>
		/// Forwards the click to ToggleLock.
		/// </summary>
		private void OnLockButtonClick(object sender, RoutedEventArgs e)
		{
			ToggleLock();
		}

		#endregion
	}
}
