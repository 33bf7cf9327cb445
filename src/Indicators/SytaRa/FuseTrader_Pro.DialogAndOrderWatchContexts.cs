/*
 * Small nested helper classes that carry state for dialog buttons, timers, background work and
 * order tracking inside the indicator. Each class reads public fields that its creator must fill
 * before wiring its methods to an event, timer or task. The dialog helpers close an NTWindow,
 * mostly ignoring close errors, and some then call back into the indicator to refresh, activate or
 * reopen. The order contexts listen to account order and position updates. They keep one stop
 * order, or a pair of linked orders, sized to the instrument's position, cancel them when flat,
 * and report the end through OnDone. OrderCancelContext waits for a set of order ids to reach a
 * final state, or for a timeout, and then submits exit orders once.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using NinjaTrader.NinjaScript;
using NinjaTrader.Cbi;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        private sealed partial class ClipboardCopier
        {
            /// <summary>
            /// Being async void, this handler must catch everything itself, since an exception
            /// escaping it would be rethrown on the UI dispatcher. The label shows progress text
            /// while SendFeedbackAsync runs, then shows the returned message in a colour chosen by
            /// result.Key.
            /// </summary>
            internal async void OnValidateClick(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    // The button is disabled before the await, so a second click while the send is
                    // running cannot start another send.
                    Button.IsEnabled = false;
                    Label.Foreground = Brush;
                    Label.Text = UiStrings.WD();
                    KeyValuePair<bool, string> result = await FeedbackSender.SendFeedbackAsync(UiStrings.Wd(), Text, Input.Text);
                    // A true Key means success and shows HoverBrush. A false Key shows
                    // DefaultBrush, with result.Value as the text in both cases.
                    Label.Foreground = result.Key ? HoverBrush : DefaultBrush;
                    Label.Text = result.Value;
                    // The button is re-enabled only when the send reported failure, so after a
                    // success it stays disabled and the same feedback cannot be sent twice.
                    Button.IsEnabled = !result.Key;
                }
                catch
                {
                    // Resetting the UI can itself throw, for example if the controls are no longer
                    // usable, and there is nowhere left to report that, so it is swallowed.
                    try
                    {
                        Label.Foreground = DefaultBrush;
                        Label.Text = UiStrings.WE();
                        Button.IsEnabled = true;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Owner supplies the panel font and Chart becomes the owner window used for centering, so
        /// both fields must be set before ShowInfoWindow runs.
        /// </summary>
        private sealed class ChartRefreshState
        {
            public FuseTrader_Pro Owner;

            public NinjaTrader.Gui.Chart.Chart Chart;

            /// <summary>
            /// Builds a non-modal, fixed-size window centred on the chart, with a heading, a muted
            /// body, an accent label, a wrapped text block and a right-aligned button that closes
            /// it. Any exception is swallowed, so on failure no window appears and nothing is
            /// logged.
            /// </summary>
            internal void ShowInfoWindow()
            {
                try
                {
                    // The holder is created first so the button's click handler can reach the
                    // window, which is assigned to it just below.
                    FuseTrader_Pro.WindowHolder holder = new FuseTrader_Pro.WindowHolder();
                    System.Windows.Media.FontFamily fontFamily = this.Owner.GetPanelFontFamily();
                    System.Windows.Media.SolidColorBrush textBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230));
                    System.Windows.Media.SolidColorBrush mutedBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(174, 180, 186));
                    System.Windows.Media.SolidColorBrush accentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 180, 92));
                    // Freezing makes the brushes read-only, so one instance can be shared by
                    // several TextBlocks without change tracking.
                    textBrush.Freeze();
                    mutedBrush.Freeze();
                    accentBrush.Freeze();
                    holder.Window = new NinjaTrader.Gui.Tools.NTWindow
                    {
                        Caption = UiStrings.Or(),
                        Owner = this.Chart,
                        IsModal = false,
                        IsMaximizeEnabled = false,
                        IsMinimizeEnabled = false,
                        ResizeMode = System.Windows.ResizeMode.NoResize,
                        SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
                    };
                    // The width bounds set where the wrapped text breaks. With SizeToContent on
                    // both axes, the content area ends up between 452 and 492 pixels wide once the
                    // 16-pixel margin on each side is added.
                    System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel
                    {
                        Margin = new System.Windows.Thickness(16.0),
                        MinWidth = 420.0,
                        MaxWidth = 460.0
                    };
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = UiStrings.Vd(),
                        FontFamily = fontFamily,
                        FontSize = 15.0,
                        FontWeight = System.Windows.FontWeights.SemiBold,
                        Foreground = textBrush,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 8.0)
                    });
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = UiStrings.VE(),
                        FontFamily = fontFamily,
                        FontSize = 13.0,
                        Foreground = mutedBrush,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 12.0)
                    });
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = UiStrings.Ve(),
                        FontFamily = fontFamily,
                        FontSize = 12.0,
                        FontWeight = System.Windows.FontWeights.SemiBold,
                        Foreground = accentBrush,
                        Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 2.0)
                    });
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = UiStrings.VF(),
                        FontFamily = fontFamily,
                        FontSize = 12.0,
                        Foreground = textBrush,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 14.0)
                    });
                    System.Windows.Controls.Button okButton = new System.Windows.Controls.Button
                    {
                        Content = UiStrings.Ou(),
                        FontFamily = fontFamily,
                        MinWidth = 70.0,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                    };
                    // The click goes to the holder, which closes whatever window it holds at that
                    // moment.
                    okButton.Click += holder.OnCloseClick;
                    panel.Children.Add(okButton);
                    holder.Window.Content = panel;
                    // Show returns at once and leaves the chart usable; the window lives until the
                    // button or the title bar closes it.
                    holder.Window.Show();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Window must be assigned before the click can arrive. A failing Close is ignored, so
        /// clicking the button never raises an error.
        /// </summary>
        private sealed class WindowHolder
        {
            public NinjaTrader.Gui.Tools.NTWindow Window;

            internal void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    this.Window.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Bundles an account and a detail string so ShowLicenseNotice can run later through the
        /// parameterless Run. A failure is printed with a prefix and goes no further.
        /// </summary>
        private sealed class BackgroundRunner
        {
            public FuseTrader_Pro Indicator;

            public string Account;

            public string Detail;

            internal void Run()
            {
                try
                {
                    Indicator.ShowLicenseNotice(Account, Detail);
                }
                catch (System.Exception ex)
                {
                    Indicator.Print(UiStrings.Vf() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Confirm closes the dialog before calling RefreshAction, so the refresh runs with the
        /// dialog already gone, and a failing refresh is only printed. Cancel just closes.
        /// </summary>
        private sealed class ConfirmCloseHandler
        {
            public NinjaTrader.Gui.Tools.NTWindow Window;

            public FuseTrader_Pro Indicator;

            internal void OnConfirmClick(object sender, System.Windows.RoutedEventArgs e)
            {
                this.Window.Close();
                try
                {
                    Indicator.RefreshAction();
                }
                catch (System.Exception ex)
                {
                    Indicator.Print(UiStrings.VG() + ex.Message);
                }
            }

            internal void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
            {
                this.Window.Close();
            }
        }

        /// <summary>
        /// Makes the timer act as a one-shot that opens the license menu once per Start.
        /// </summary>
        private sealed class RefreshTimerHost
        {
            public System.Windows.Threading.DispatcherTimer Timer;

            public FuseTrader_Pro Indicator;

            internal void OnTimerTick(object sender, System.EventArgs e)
            {
                // The timer is stopped before the call, so a slow or throwing ShowLicenseMenu does
                // not lead to further ticks calling it again.
                this.Timer.Stop();
                try
                {
                    Indicator.ShowLicenseMenu();
                }
                catch (System.Exception ex)
                {
                    Indicator.Print(UiStrings.uw() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Handles the buttons and the Closed event of a license dialog. Indicator, Window and
        /// MessageBlock must all be set before any of its buttons can be clicked.
        /// </summary>
        private sealed class ValidationDialogHandler
        {
            public FuseTrader_Pro Indicator;

            public NinjaTrader.Gui.Tools.NTWindow Window;

            public System.Windows.Controls.TextBlock MessageBlock;

            /// <summary>
            /// On a successful TryActivateLicense the dialog closes and the out message is
            /// discarded. On failure the dialog stays open and the message is shown in
            /// MessageBlock, which is made visible in case it was collapsed.
            /// </summary>
            internal void OnRetryClick(object sender, System.Windows.RoutedEventArgs e)
            {
                string message;
                if (Indicator.TryActivateLicense(out message))
                {
                    try
                    {
                        Window.Close();
                    }
                    catch
                    {
                    }
                    return;
                }
                MessageBlock.Text = message;
                MessageBlock.Visibility = System.Windows.Visibility.Visible;
            }

            /// <summary>
            /// Closing and refreshing have separate try blocks, so RefreshAction still runs when
            /// Close throws, and a refresh error is printed.
            /// </summary>
            internal void OnOkClick(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    Window.Close();
                }
                catch
                {
                }
                try
                {
                    Indicator.RefreshAction();
                }
                catch (System.Exception ex)
                {
                    Indicator.Print(UiStrings.VG() + ex.Message);
                }
            }

            internal void OnDismissClick(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    Window.Close();
                }
                catch
                {
                }
            }

            /// <summary>
            /// The static sharedWindow is cleared only if it still points at this dialog. If a
            /// newer dialog has been stored there since, the newer one stays in place.
            /// </summary>
            internal void OnWindowClosed(object sender, System.EventArgs e)
            {
                if (NinjaTrader.NinjaScript.Indicators.SytaRa.FuseTrader_Pro.sharedWindow == Window)
                {
                    NinjaTrader.NinjaScript.Indicators.SytaRa.FuseTrader_Pro.sharedWindow = null;
                }
            }
        }

        /// <summary>
        /// Window and Timer must both be set. The timer handlers stop the timer before anything
        /// else, so each of them acts at most once per Start.
        /// </summary>
        private sealed class TrialWindowHost
        {
            public NinjaTrader.Gui.Tools.NTWindow Window;

            public System.Windows.Threading.DispatcherTimer Timer;

            internal void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    Window.Close();
                }
                catch
                {
                }
            }

            /// <summary>
            /// The timer auto-closes the window. Stopping first means a failing Close cannot lead
            /// to repeated close attempts on later ticks.
            /// </summary>
            internal void OnTimerCloseWindow(object sender, System.EventArgs e)
            {
                Timer.Stop();
                try
                {
                    Window.Close();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Stops the timer without touching the window.
            /// </summary>
            internal void OnTimerStop(object sender, System.EventArgs e)
            {
                Timer.Stop();
            }
        }

        /// <summary>
        /// Captures the four arguments of AddAlertCard so the call can run later as a parameterless
        /// delegate. Errors are printed rather than thrown.
        /// </summary>
        private sealed class AlertContext
        {
            public FuseTrader_Pro Indicator;

            public int AlertType;

            public string Title;

            public string Body;

            public string Detail;

            internal void Run()
            {
                try
                {
                    Indicator.AddAlertCard(AlertType, Title, Body, Detail);
                }
                catch (System.Exception ex)
                {
                    Indicator.Print(UiStrings.Vg() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Label works as a hover-highlighted close glyph on a borderless window that the user
        /// drags by any other spot. Indicator is needed for repositioning and for clearing its
        /// tool-window references on close.
        /// </summary>
        private sealed class AlertWindowHandler
        {
            public System.Windows.Controls.TextBlock Label;

            public System.Windows.Window Window;

            public FuseTrader_Pro Indicator;

            /// <summary>
            /// White on hover and Gray on leave gives the close glyph its highlight. Gray is the
            /// resting colour it returns to.
            /// </summary>
            internal void OnMouseEnterLabel(object sender, System.Windows.Input.MouseEventArgs e)
            {
                this.Label.Foreground = System.Windows.Media.Brushes.White;
            }

            internal void OnMouseLeaveLabel(object sender, System.Windows.Input.MouseEventArgs e)
            {
                this.Label.Foreground = System.Windows.Media.Brushes.Gray;
            }

            internal void OnWindowCloseClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                this.Window.Close();
            }

            /// <summary>
            /// Presses that start on the label are skipped so they reach the close handler instead
            /// of starting a drag. DragMove throws in WPF when the left button is not down, and
            /// that exception is ignored.
            /// </summary>
            internal void OnWindowDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (e.OriginalSource != this.Label)
                {
                    try
                    {
                        this.Window.DragMove();
                    }
                    catch
                    {
                    }
                }
            }

            internal void OnWindowCloseButton(object sender, System.Windows.RoutedEventArgs e)
            {
                this.Window.Close();
            }

            /// <summary>
            /// Every size change lets the indicator recompute where the window sits, so a growing
            /// window stays in its intended spot. Errors from that are ignored.
            /// </summary>
            internal void OnSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
            {
                try
                {
                    Indicator.PositionAlertWindow();
                }
                catch
                {
                }
            }

            /// <summary>
            /// The three tool references are cleared together, and only when this window is still
            /// the indicator's current ToolWindow, so a replacement window opened meanwhile keeps
            /// its references.
            /// </summary>
            internal void OnWindowClosed(object sender, System.EventArgs e)
            {
                if (Indicator.ToolWindow == Window)
                {
                    Indicator.ToolWindow = null;
                    Indicator.ToolPanel = null;
                    Indicator.ToolTitle = null;
                }
            }
        }

        /// <summary>
        /// IsConfirmed starts false and only Confirm sets it, before closing. Code that reads it
        /// after the window closes can therefore tell Confirm from Cancel or from closing by the
        /// title bar.
        /// </summary>
        private sealed class CancelFlagHandler
        {
            public bool IsConfirmed;

            public NinjaTrader.Gui.Tools.NTWindow Window;

            internal void OnConfirmClick(object sender, System.Windows.RoutedEventArgs e)
            {
                this.IsConfirmed = true;
                try
                {
                    this.Window.Close();
                }
                catch
                {
                }
            }

            internal void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    this.Window.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Confirm closes the window first and then calls RefreshAction, printing any refresh
        /// error. Cancel only closes, with no refresh.
        /// </summary>
        private sealed class ConfirmCloseInvokeHandler
        {
            public FuseTrader_Pro Indicator;

            public NinjaTrader.Gui.Tools.NTWindow Window;

            internal void OnConfirmClickAndInvoke(object sender, System.Windows.RoutedEventArgs e)
            {
                this.Window.Close();
                try
                {
                    Indicator.RefreshAction();
                }
                catch (System.Exception ex)
                {
                    Indicator.Print(UiStrings.VG() + ex.Message);
                }
            }

            internal void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
            {
                this.Window.Close();
            }
        }

        /// <summary>
        /// Formats with the captured Culture rather than the current thread culture. FormatNumber
        /// fits a Func&lt;int, string&gt;.
        /// </summary>
        private sealed class IntFormatter
        {
            public System.Globalization.CultureInfo Culture;

            internal string FormatNumber(int value)
            {
                return value.ToString(Culture);
            }
        }

        /// <summary>
        /// With Expected true the filter keeps names found in targetHaltedAccounts; with Expected
        /// false it keeps names not found there. For example, with the set holding "A", Expected
        /// false keeps "B" and drops "A".
        /// </summary>
        private sealed class AccountNameFilter
        {
            public bool Expected;

            internal bool MatchesSet(string name)
            {
                return targetHaltedAccounts.Contains(name) == Expected;
            }
        }

        /// <summary>
        /// Year must be set and Dates created before either method is used. Dates is a HashSet, so
        /// adding the same observed date twice has no effect.
        /// </summary>
        private sealed class HolidayCalendar
        {
            public int Year;

            public System.Collections.Generic.HashSet<DateTime> Dates;

            /// <summary>
            /// Shifts a fixed-date holiday that falls on a weekend to its observed weekday:
            /// Saturday moves to Friday and Sunday moves to Monday. For example, 4 July 2026 is a
            /// Saturday, so 3 July 2026 is stored. A Saturday 1 January is stored as 31 December of
            /// the previous year.
            /// </summary>
            internal void AddDate(int month, int day)
            {
                DateTime date = new DateTime(Year, month, day);
                if (date.DayOfWeek == DayOfWeek.Saturday)
                {
                    date = date.AddDays(-1.0);
                }
                else if (date.DayOfWeek == DayOfWeek.Sunday)
                {
                    date = date.AddDays(1.0);
                }
                Dates.Add(date);
            }

            /// <summary>
            /// The offset is the number of days from the 1st of the month to the first day with the
            /// requested weekday, and each further occurrence adds 7 days. For the third Monday of
            /// January 2026, the 1st is a Thursday (4), so the offset is (1 - 4 + 7) % 7 = 3,
            /// giving the 4th plus 14 days, which is 18 January. An occurrence past the month's
            /// last such weekday lands in the next month.
            /// </summary>
            internal DateTime GetNthWeekday(int month, DayOfWeek dayOfWeek, int occurrence)
            {
                DateTime first = new DateTime(Year, month, 1);
                int offset = ((int)dayOfWeek - (int)first.DayOfWeek + 7) % 7;
                return first.AddDays(offset + 7 * (occurrence - 1));
            }
        }

        /// <summary>
        /// RaiseAlert has the object-state signature of a timer or thread-pool callback, and it
        /// ignores the state. The alert is high priority, plays a sound file under the install
        /// folder, has a rearm time of 0 and shows white text on red.
        /// </summary>
        private sealed class AlertSender
        {
            public FuseTrader_Pro Indicator;

            public string AlertName;

            public string AlertMessage;

            internal void RaiseAlert(object state)
            {
                try
                {
                    Indicator.Alert(AlertName, NinjaTrader.NinjaScript.Priority.High, AlertMessage, NinjaTrader.Core.Globals.InstallDir + UiStrings.VH(), 0, System.Windows.Media.Brushes.Red, System.Windows.Media.Brushes.White);
                }
                catch (System.Exception ex)
                {
                    Indicator.Print(UiStrings.Vh() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sets the border fill and the element's opacity in one step, from values chosen
        /// beforehand, so the pair can be applied through a single parameterless dispatcher call.
        /// </summary>
        private sealed class FadeAnimator
        {
            public System.Windows.Controls.Border Border;

            public System.Windows.Media.Brush Fill;

            public System.Windows.FrameworkElement Element;

            public double TargetOpacity;

            internal void ApplyFade()
            {
                this.Border.Background = this.Fill;
                this.Element.Opacity = this.TargetOpacity;
            }
        }

        /// <summary>
        /// Indexes Values directly, so an index outside the array throws.
        /// </summary>
        private sealed class ArrayValueGetter
        {
            public double[] Values;

            internal double GetValue(int index)
            {
                return Values[index];
            }
        }

        /// <summary>
        /// Watches a set of order ids until each reaches a final state, or until the timer fires,
        /// and then ends the wait. All fields except IsCompleted must be set before the handler or
        /// the timer is attached.
        /// </summary>
        private sealed class OrderCancelContext
        {
            public object SyncRoot;

            public bool IsCompleted;

            public Account Account;

            public EventHandler<OrderEventArgs> OrderHandler;

            public Timer Timer;

            public FuseTrader_Pro Indicator;

            public double StopPrice;

            public List<double[]> Levels;

            public List<Order> Orders;

            public HashSet<string> PendingIds;

            public Action<bool> OnDone;

            /// <summary>
            /// IsCompleted is tested and set under SyncRoot, so when the last order update and the
            /// timeout race, only the first caller gets past this point. Exit orders are submitted
            /// only after unsubscribing and disposing the timer. Orders is passed only when
            /// timedOut is true; otherwise null is passed.
            /// </summary>
            internal void Complete(bool timedOut)
            {
                lock (this.SyncRoot)
                {
                    if (this.IsCompleted)
                    {
                        return;
                    }
                    this.IsCompleted = true;
                }
                try
                {
                    // Unsubscribing and disposing each have their own try, so a failure in one
                    // does not skip the other or the exit orders.
                    this.Account.OrderUpdate -= this.OrderHandler;
                }
                catch
                {
                }
                try
                {
                    this.Timer?.Dispose();
                }
                catch
                {
                }
                this.Indicator.SubmitExitOrders(this.Account, this.StopPrice, this.Levels, timedOut ? this.Orders : null);
            }

            /// <summary>
            /// An id leaves PendingIds once its order is Cancelled, Filled or Rejected, and
            /// OnDone(false) is called outside the lock once the set is empty. For example, with
            /// pending {A, B}, cancelling A leaves one, and B filling empties the set and ends the
            /// wait. Updates for other orders also re-check the count, so OnDone can be called more
            /// than once.
            /// </summary>
            internal void OnOrderUpdate(object sender, OrderEventArgs e)
            {
                Order order = e.Order;
                if (order == null)
                {
                    return;
                }
                bool allDone;
                lock (this.SyncRoot)
                {
                    if (this.PendingIds.Contains(order.OrderId))
                    {
                        if (order.OrderState == OrderState.Cancelled || order.OrderState == OrderState.Filled || order.OrderState == OrderState.Rejected)
                        {
                            this.PendingIds.Remove(order.OrderId);
                        }
                    }
                    allDone = this.PendingIds.Count == 0;
                }
                if (allDone)
                {
                    this.OnDone(false);
                }
            }

            /// <summary>
            /// Matches the timer callback signature. It prints how many ids are still pending and
            /// then calls OnDone with true to mark a timeout.
            /// </summary>
            internal void OnTimeout(object state)
            {
                int pendingCount;
                lock (this.SyncRoot)
                {
                    pendingCount = this.PendingIds.Count;
                }
                Indicator.Print(UiStrings.VI() + pendingCount + UiStrings.Vi());
                OnDone(true);
            }
        }

        /// <summary>
        /// FlattenPositions sends the lock notice and the popup on the calling thread, then runs
        /// the flatten on the thread pool. The delegate is cached in FlattenAction, so later calls
        /// reuse it, and a preset FlattenAction runs in place of RunFlatten.
        /// </summary>
        private sealed class PositionFlattener
        {
            public FuseTrader_Pro Indicator;

            public Account Account;

            public Action FlattenAction;

            internal bool MatchesInstrument(Position position)
            {
                return position.Instrument.FullName == this.Indicator.Instrument.FullName;
            }

            internal void FlattenPositions()
            {
                this.Indicator.NotifyLockChange(UiStrings.qR(), this.Account, UiStrings.qr());
                this.Indicator.ShowAlertPopup(0, UiStrings.qF(), UiStrings.qS(), this.Account);
                Task.Run(this.FlattenAction ?? (this.FlattenAction = this.RunFlatten));
            }

            internal void RunFlatten()
            {
                this.Indicator.FlattenInstrumentPosition(this.Account);
            }
        }

        /// <summary>
        /// Tracks one protective stop order. Its handlers share SyncRoot, and OnDone ends the
        /// watch; OnDone is also the delegate removed from pendingActions in Unsubscribe.
        /// </summary>
        private sealed class OrderWatchContext
        {
            public Account Account;

            public FuseTrader_Pro Indicator;

            public Order StopOrder;

            public Action OnDone;

            public object SyncRoot;

            public Action<string> AdjustToPosition;

            public Action OnRejected;

            public Action<Order> OnOrderFilled;

            public EventHandler<OrderEventArgs> OrderUpdateHandler;

            public EventHandler<PositionEventArgs> PositionUpdateHandler;

            public Func<Position, bool> PositionPredicate;

            public Func<Order, bool> OrderPredicate;

            /// <summary>
            /// Resizes only while the stop is live (PartFilled, Working or Accepted). A missing or
            /// flat position counts as 0, which cancels the stop and ends the watch. Otherwise a
            /// stop whose quantity differs from the position is changed, so a stop of 3 against a
            /// position of 2 becomes 2.
            /// </summary>
            internal void AdjustQuantity(string reason)
            {
                try
                {
                    // The predicate is built once and cached, so later calls reuse the same
                    // delegate.
                    Position position = System.Linq.Enumerable.FirstOrDefault(this.Account.Positions, this.PositionPredicate ?? (this.PositionPredicate = this.MatchesInstrument));
                    int quantity = ((position != null && position.MarketPosition != MarketPosition.Flat) ? position.Quantity : 0);
                    if (this.StopOrder.OrderState == OrderState.PartFilled || this.StopOrder.OrderState == OrderState.Working || this.StopOrder.OrderState == OrderState.Accepted)
                    {
                        if (quantity <= 0)
                        {
                            try
                            {
                                this.Account.Cancel(new Order[1] { this.StopOrder });
                            }
                            catch (Exception ex)
                            {
                                this.Indicator.Print(UiStrings.qI() + ex.Message);
                            }
                            this.OnDone();
                        }
                        else if (this.StopOrder.Quantity != quantity)
                        {
                            if (this.Indicator.VerboseLog)
                            {
                                this.Indicator.Print(UiStrings.VJ() + reason + UiStrings.Vj() + this.StopOrder.Quantity + UiStrings.VK() + quantity + UiStrings.Vk());
                            }
                            try
                            {
                                this.StopOrder.QuantityChanged = quantity;
                                this.Account.Change(new Order[1] { this.StopOrder });
                            }
                            catch (Exception ex2)
                            {
                                this.Indicator.Print(UiStrings.VL() + ex2.Message);
                            }
                        }
                    }
                }
                catch (Exception ex3)
                {
                    this.Indicator.Print(UiStrings.Vl() + ex3.Message);
                }
            }

            internal bool MatchesInstrument(Position position)
            {
                return position.Instrument.FullName == Indicator.Instrument.FullName;
            }

            /// <summary>
            /// The whole handler runs under SyncRoot. A fill of the tracked stop cancels the live
            /// orders matched by IsPendingOrder and ends the watch. If an exception is thrown, it
            /// is printed and OnDone is still attempted, so the watch does not stay open.
            /// </summary>
            internal void OnOrderStateChanged(Order order)
            {
                lock (this.SyncRoot)
                {
                    try
                    {
                        if (order == null)
                        {
                            return;
                        }
                        // Fills of the two named orders on this instrument only run AdjustQuantity. This
                        // check runs before the id check, so it applies to any order with those
                        // names, not just the tracked one.
                        if (order.Instrument?.FullName == this.Indicator.Instrument.FullName && order.OrderState == OrderState.Filled && (order.Name == UiStrings.qQ() || order.Name == UiStrings.qX()))
                        {
                            this.AdjustToPosition(string.Concat(order.Name.ToUpperInvariant(), UiStrings.VM()));
                            return;
                        }
                        if (order.OrderId != this.StopOrder.OrderId)
                        {
                            return;
                        }
                        if (order.OrderState == OrderState.Filled)
                        {
                            List<Order> orphans;
                            // Account.Orders is locked only while it is enumerated, and ToList
                            // takes a snapshot, so the cancels below run outside that lock on a
                            // stable list.
                            lock (this.Account.Orders)
                            {
                                orphans = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(this.Account.Orders, this.OrderPredicate ?? (this.OrderPredicate = this.IsPendingOrder)));
                            }
                            if (orphans.Count > 0)
                            {
                                if (this.Indicator.VerboseLog)
                                {
                                    this.Indicator.Print(UiStrings.Vm() + orphans.Count + UiStrings.VN());
                                }
                                foreach (Order item in orphans)
                                {
                                    try
                                    {
                                        // Each cancel has its own try, so one failing order does
                                        // not stop the others from being cancelled.
                                        this.Account.Cancel(new Order[1] { item });
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            this.OnDone();
                        }
                        else if (order.OrderState == OrderState.Cancelled || order.OrderState == OrderState.Rejected)
                        {
                            // A cancel or reject ends the watch just as a fill does. Only a reject
                            // also runs OnRejected, and only after OnDone.
                            this.OnDone();
                            if (order.OrderState == OrderState.Rejected && this.OnRejected != null)
                            {
                                this.OnRejected();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Indicator.Print(UiStrings.Vn() + ex.Message);
                        try
                        {
                            this.OnDone();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            /// <summary>
            /// Matches only live orders on this instrument whose name equals the first of the two
            /// names checked in the fill branch above.
            /// </summary>
            internal bool IsPendingOrder(Order order)
            {
                return order.Instrument.FullName == Indicator.Instrument.FullName && order.Name == UiStrings.qQ() && (order.OrderState == OrderState.Working || order.OrderState == OrderState.Accepted || order.OrderState == OrderState.PartFilled);
            }

            /// <summary>
            /// Forwards every order event to OnOrderFilled without checking the state; any
            /// filtering is left to that delegate.
            /// </summary>
            internal void OnOrderEvent(object sender, OrderEventArgs e)
            {
                this.OnOrderFilled(e.Order);
            }

            internal void OnPositionEvent(object sender, PositionEventArgs e)
            {
                // This takes the same lock as the order-state handler, so the resize on a
                // position change never interleaves with order handling.
                lock (this.SyncRoot)
                {
                    try
                    {
                        this.AdjustToPosition(UiStrings.VO());
                    }
                    catch (Exception ex)
                    {
                        this.Indicator.Print(UiStrings.Vo() + ex.Message);
                    }
                }
            }

            /// <summary>
            /// Each unsubscribe has its own try, so a failure removing one handler does not skip
            /// the other. Removal from pendingActions uses delegate equality, so OnDone must be
            /// equal to the delegate that was added there.
            /// </summary>
            internal void Unsubscribe()
            {
                try
                {
                    this.Account.OrderUpdate -= this.OrderUpdateHandler;
                }
                catch
                {
                }
                try
                {
                    this.Account.PositionUpdate -= this.PositionUpdateHandler;
                }
                catch
                {
                }
                lock (this.Indicator.ordersLock)
                {
                    this.Indicator.pendingActions.Remove(this.OnDone);
                }
            }
        }

        private sealed partial class LinkedOrderContext
        {
            public Account Account;

            public FuseTrader_Pro Indicator;

            public Order PrimaryOrder;

            public Order SecondaryOrder;

            public Action OnDone;

            public object SyncLock;

            public Action<string> AdjustToPosition;

            public EventHandler<OrderEventArgs> OrderHandler;

            public EventHandler<PositionEventArgs> PositionHandler;

            public string Label;

            public Func<Position, bool> PositionPredicate;

            /// <summary>
            /// Works like the single-stop version but for two orders, where a null order counts as
            /// not live. It returns early when neither order is live. A flat position cancels each
            /// live order and ends the watch. Otherwise each live order whose quantity differs is
            /// changed, so both orders at 2 against a position of 1 become 1, while a filled
            /// primary is left alone.
            /// </summary>
            internal void AdjustQuantities(string reason)
            {
                try
                {
                    Position position = System.Linq.Enumerable.FirstOrDefault(this.Account.Positions, this.PositionPredicate ?? (this.PositionPredicate = this.MatchesInstrument));
                    int quantity = ((position != null && position.MarketPosition != MarketPosition.Flat) ? position.Quantity : 0);
                    bool primaryActive = this.PrimaryOrder != null && (this.PrimaryOrder.OrderState == OrderState.PartFilled || this.PrimaryOrder.OrderState == OrderState.Working || this.PrimaryOrder.OrderState == OrderState.Accepted);
                    bool secondaryActive = this.SecondaryOrder != null && (this.SecondaryOrder.OrderState == OrderState.PartFilled || this.SecondaryOrder.OrderState == OrderState.Working || this.SecondaryOrder.OrderState == OrderState.Accepted);
                    if (!primaryActive && !secondaryActive)
                    {
                        return;
                    }
                    if (quantity <= 0)
                    {
                        if (primaryActive)
                        {
                            try
                            {
                                this.Account.Cancel(new Order[1] { this.PrimaryOrder });
                            }
                            catch (Exception ex)
                            {
                                this.Indicator.Print(UiStrings.VP() + ex.Message);
                            }
                        }
                        if (secondaryActive)
                        {
                            try
                            {
                                this.Account.Cancel(new Order[1] { this.SecondaryOrder });
                            }
                            catch (Exception ex2)
                            {
                                this.Indicator.Print(UiStrings.Vp() + ex2.Message);
                            }
                        }
                        this.OnDone();
                        return;
                    }
                    bool changePrimary = primaryActive && this.PrimaryOrder.Quantity != quantity;
                    bool changeSecondary = secondaryActive && this.SecondaryOrder.Quantity != quantity;
                    if (!changePrimary && !changeSecondary)
                    {
                        return;
                    }
                    if (this.Indicator.VerboseLog)
                    {
                        // An order that is not live shows a placeholder string in the log instead
                        // of its quantity.
                        this.Indicator.Print(UiStrings.VQ() + reason + UiStrings.Vq() + (primaryActive ? this.PrimaryOrder.Quantity.ToString() : UiStrings.mq()) + UiStrings.qw() + (secondaryActive ? this.SecondaryOrder.Quantity.ToString() : UiStrings.mq()) + UiStrings.VR() + quantity + UiStrings.Vk());
                    }
                    if (changePrimary)
                    {
                        try
                        {
                            this.PrimaryOrder.QuantityChanged = quantity;
                            this.Account.Change(new Order[1] { this.PrimaryOrder });
                        }
                        catch (Exception ex3)
                        {
                            this.Indicator.Print(UiStrings.Vr() + ex3.Message);
                        }
                    }
                    // Each Change has its own try, so a failure on the primary does not stop the
                    // secondary from being resized.
                    if (changeSecondary)
                    {
                        try
                        {
                            this.SecondaryOrder.QuantityChanged = quantity;
                            this.Account.Change(new Order[1] { this.SecondaryOrder });
                        }
                        catch (Exception ex4)
                        {
                            this.Indicator.Print(UiStrings.VS() + ex4.Message);
                        }
                    }
                    // This second log line is printed even when one of the Change calls above
                    // failed and was only printed.
                    if (this.Indicator.VerboseLog)
                    {
                        this.Indicator.Print(UiStrings.VQ() + reason + UiStrings.Vs() + quantity);
                    }
                }
                catch (Exception ex5)
                {
                    this.Indicator.Print(UiStrings.VT() + ex5.Message);
                }
            }

            internal bool MatchesInstrument(Position position)
            {
                return position.Instrument.FullName == this.Indicator.Instrument.FullName;
            }
        }
    }
}
