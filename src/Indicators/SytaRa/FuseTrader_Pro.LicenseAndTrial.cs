/*
 * Decides the indicator's license state from a typed-in key or a saved key, checking RSA-signed
 * keys against the machine value that ReadRegistryValue returns, and otherwise falls back to a
 * per-machine automatic trial kept in the options file through FTPTrial. ApplyStoredLicense is the
 * entry point: it normalizes the candidate keys, runs them through VerifyLicenseKey, and hands off
 * to ActivatePaidLicense, StartTrial or ApplyAutoTrialState. Each of these writes the shared
 * fields LicenseMode, nameKey, IsSymbolLocked, IsLicensed, LicenseKey2 and the trial times.
 * TryStartTrialWithStatus lets the user start a trial on demand, and ReportLicenseStatus chooses
 * which window to show. TryLockChart and ReleaseChartLock share a per-chart pair of counters
 * stored in AppDomain data, so instances on the same chart see each other's state.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using System.Windows.Controls;
using UiStrings = Localization.UiStrings;
#endregion
namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
		/// <summary>
		/// Builds a modal window with two rows: the machine value with a copy button, and a key box
		/// with a validate button and a result label. Any exception while building or showing the
		/// window is swallowed, so in that case no window appears and nothing is reported.
		/// </summary>
		private void ShowLicenseKeyWindow()
		{
			try
			{
                // The copier holds the brushes, key box, validate button and label, so its click
                // handlers can reach them while the dialog is open.
                FuseTrader_Pro.ClipboardCopier copier = new FuseTrader_Pro.ClipboardCopier();
                System.Windows.Media.FontFamily font = GetPanelFontFamily();
                System.Windows.Media.SolidColorBrush textBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)230, (byte)230, (byte)230));
                copier.Brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)174, (byte)180, (byte)186));
                System.Windows.Media.SolidColorBrush inputBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)20, (byte)23, (byte)25));
                System.Windows.Media.SolidColorBrush inputBorder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)74, (byte)82, (byte)88));
                copier.HoverBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)90, (byte)200, (byte)130));
                copier.DefaultBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)224, (byte)90, (byte)90));
                // Frozen brushes become read-only and can be shared across threads; any later
                // change to them would throw.
                textBrush.Freeze(); copier.Brush.Freeze(); inputBackground.Freeze(); inputBorder.Freeze(); copier.HoverBrush.Freeze(); copier.DefaultBrush.Freeze();
                // The same machine value also fills the read-only idBox further down.
                copier.Text = ReadRegistryValue();
				NinjaTrader.Gui.Tools.NTWindow window = new NinjaTrader.Gui.Tools.NTWindow();
				window.Caption = UiStrings.OR();
				// Without a chart control the window gets no owner.
				window.Owner = ChartControl != null ? System.Windows.Window.GetWindow(ChartControl) : null;
				window.IsModal = true;
				window.IsMaximizeEnabled = false;
				window.IsMinimizeEnabled = false;
				window.ResizeMode = System.Windows.ResizeMode.NoResize;
				window.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
				window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
				System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel();
				panel.Margin = new System.Windows.Thickness(16);
				panel.MinWidth = 420;
				panel.MaxWidth = 460;
				panel.Children.Add(new System.Windows.Controls.TextBlock() { Text = UiStrings.Or(), FontFamily = font, FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = textBrush, Margin = new System.Windows.Thickness(0, 0, 0, 10) });
				panel.Children.Add(new System.Windows.Controls.TextBlock() { Text = UiStrings.OS(), FontFamily = font, FontSize = 12, Foreground = copier.Brush });
				System.Windows.Controls.Grid idGrid = new System.Windows.Controls.Grid();
				idGrid.Margin = new System.Windows.Thickness(0, 2, 0, 10);
				// The star column gives the text box all remaining width, and the Auto column
				// sizes to the button.
				idGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
				idGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = System.Windows.GridLength.Auto });
				System.Windows.Controls.TextBox idBox = new System.Windows.Controls.TextBox();
				idBox.Text = copier.Text;
				idBox.FontFamily = font;
				idBox.FontSize = 13;
				idBox.Foreground = textBrush;
				idBox.Background = inputBackground;
				idBox.BorderBrush = inputBorder;
				idBox.IsReadOnly = true;
				idBox.Padding = new System.Windows.Thickness(4, 3, 4, 3);
				System.Windows.Controls.Button copyButton = new System.Windows.Controls.Button();
				copyButton.Content = UiStrings.Os();
				copyButton.FontFamily = font;
				copyButton.MinWidth = 120;
				copyButton.Margin = new System.Windows.Thickness(8, 0, 0, 0);
				copyButton.Click += new System.Windows.RoutedEventHandler(copier.CopyToClipboard);
				System.Windows.Controls.Grid.SetColumn(copyButton, 1);
				idGrid.Children.Add(idBox);
				idGrid.Children.Add(copyButton);
				panel.Children.Add(idGrid);
				System.Windows.Controls.StackPanel keyPanel = new System.Windows.Controls.StackPanel();
				keyPanel.Margin = new System.Windows.Thickness(0, 0, 0, 10);
				keyPanel.Children.Add(new System.Windows.Controls.TextBlock() { Text = UiStrings.OT(), FontFamily = font, FontSize = 12, Foreground = copier.Brush });
				System.Windows.Controls.Grid keyGrid = new System.Windows.Controls.Grid();
				keyGrid.Margin = new System.Windows.Thickness(0, 2, 0, 4);
				keyGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
				keyGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = System.Windows.GridLength.Auto });
				copier.Input = new System.Windows.Controls.TextBox();
				copier.Input.FontFamily = font;
				copier.Input.FontSize = 13;
				copier.Input.Foreground = textBrush;
				copier.Input.Background = inputBackground;
				copier.Input.BorderBrush = inputBorder;
				copier.Input.Padding = new System.Windows.Thickness(4, 3, 4, 3);
				copier.Input.CaretBrush = textBrush;
				copier.Button = new System.Windows.Controls.Button();
				copier.Button.Content = UiStrings.Ot();
				copier.Button.FontFamily = font;
				copier.Button.MinWidth = 120;
				copier.Button.Margin = new System.Windows.Thickness(8, 0, 0, 0);
				System.Windows.Controls.Grid.SetColumn(copier.Button, 1);
				keyGrid.Children.Add(copier.Input);
				keyGrid.Children.Add(copier.Button);
				keyPanel.Children.Add(keyGrid);
				copier.Label = new System.Windows.Controls.TextBlock();
				copier.Label.FontFamily = font;
				copier.Label.FontSize = 12;
				copier.Label.TextWrapping = System.Windows.TextWrapping.Wrap;
				copier.Label.Margin = new System.Windows.Thickness(0, 0, 0, 2);
				keyPanel.Children.Add(copier.Label);
				keyPanel.Children.Add(new System.Windows.Controls.TextBlock() { Text = UiStrings.OU(), FontFamily = font, FontSize = 11, Foreground = copier.Brush, TextWrapping = System.Windows.TextWrapping.Wrap });
				panel.Children.Add(keyPanel);
				// The validate handler is attached only after the input box, button and label have
				// all been assigned to the copier.
				copier.Button.Click += new System.Windows.RoutedEventHandler(copier.OnValidateClick);
				System.Windows.Controls.Button closeButton = new System.Windows.Controls.Button();
				closeButton.Content = UiStrings.Ou();
				closeButton.FontFamily = font;
				closeButton.MinWidth = 80;
				// IsCancel lets Escape trigger this button, and in a window shown with ShowDialog
				// it closes the dialog.
				closeButton.IsCancel = true;
				closeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
				panel.Children.Add(closeButton);
				window.Content = panel;
                // ShowDialog blocks until the window closes.
                window.ShowDialog();
			}
			catch { }
		}
		/// <summary>
		/// Resets to Invalid, unlocked and unlicensed before doing anything else, so an early
		/// return or an exception leaves that state in place unless a later step overwrites it. The
		/// entered key (LicenseKey) is tried before the saved one (LoadText).
		/// </summary>
		private void ApplyStoredLicense()
		{
			IsSymbolLocked = false;
			nameKey = UiStrings.OV();
			LicenseMode = FTPLicMode.Invalid;
			IsLicensed = false;
			try
			{
				string enteredKey = string.IsNullOrWhiteSpace(LicenseKey) ? null : NormalizeLicenseKey(LicenseKey);
				string storedText = LoadText();
				string storedKey = string.IsNullOrWhiteSpace(storedText) ? null : NormalizeLicenseKey(storedText);
				List<string> candidates = new List<string>();
				if (enteredKey != null) candidates.Add(enteredKey);
				// The saved key is added only when it differs from the entered one, so a key
				// present in both places is verified once.
				if (storedKey != null && !string.Equals(storedKey, enteredKey, StringComparison.Ordinal)) candidates.Add(storedKey);
				if (candidates.Count == 0)
				{
					// The return value is ignored here, so if no automatic trial applies, nameKey
					// keeps the UiStrings.OV() text set above.
					ApplyAutoTrialState(true);
					return;
				}
				string trialKey = null;
				DateTime trialStart = DateTime.MinValue;
				string enteredError = null;
				string storedError = null;
				// A valid paid key wins at once. Only the first valid trial key is kept. Failure
				// messages are recorded separately for the entered and the saved key.
				for (int i = 0; i < candidates.Count; i++)
				{
					string error;
					DateTime keyDate;
					bool isTrialKey;
					bool isEntered = string.Equals(candidates[i], enteredKey, StringComparison.Ordinal);
					if (VerifyLicenseKey(candidates[i], out error, out keyDate, out isTrialKey))
					{
						if (!isTrialKey)
						{
							// Prints a notice when a paid key overrides an earlier trial key, or
							// when a failing entered key loses to a valid saved one. For example,
							// if the entered key fails the machine check and the saved key is paid
							// and valid, the entered key's error is printed and the saved key is
							// activated.
							if (trialKey != null) Print(UiStrings.Ov());
							else if (enteredKey != null && !isEntered) Print(UiStrings.OW() + enteredError + UiStrings.Ow());
							ActivatePaidLicense(candidates[i], keyDate);
							return;
						}
						if (trialKey == null)
						{
							trialKey = candidates[i];
							trialStart = keyDate;
						}
					}
					else if (isEntered) enteredError = error;
					else storedError = error;
				}
				// Reached only when no candidate was a valid paid key.
				if (trialKey != null)
				{
					StartTrial(trialKey, trialStart);
					return;
				}
				// When no automatic trial applies, the shown reason is the entered key's error,
				// then the saved key's error, then the default text.
				if (!ApplyAutoTrialState(true)) nameKey = enteredError ?? storedError ?? nameKey;
				// Writes the normalized form back to LicenseKey, even though the key failed.
				if (enteredKey != null && LicenseKey != enteredKey) LicenseKey = enteredKey;
			}
			catch (Exception ex)
			{
				Print(UiStrings.OX() + ex);
				// After an exception the Invalid state set at the top remains.
				nameKey = UiStrings.Ox();
			}
		}
		/// <summary>
		/// Paid mode uses the same flag combination as an active trial (IsSymbolLocked true,
		/// IsLicensed false). Only SetTrialClosing sets the reverse. The status text is built from
		/// the key's date.
		/// </summary>
		private void ActivatePaidLicense(string key, DateTime expiry)
		{
			if (LicenseKey != key) LicenseKey = key;
			IsSymbolLocked = true;
			nameKey = UiStrings.OY() + expiry.ToString(UiStrings.j());
			LicenseMode = FTPLicMode.Paid;
			IsLicensed = false;
			IsSessionActive = false;
			// Saves the key only when the stored text differs, which avoids a redundant write.
			if (!string.Equals(LoadText(), key, StringComparison.Ordinal)) SaveText(key);
		}
		/// <summary>
		/// Returns the latest bar's time in UTC minus a margin. It returns null in playback, with
		/// no bars, or for any bar type other than minute, second, tick, volume or range. For
		/// example, on a 5-minute chart whose last bar is 10:00 in a UTC-5 platform zone: 15:00 UTC
		/// minus (5 + 5) minutes gives 14:50 UTC.
		/// </summary>
		private DateTime? GetTrialCutoffUtc()
		{
			try
			{
				if (IsPlaybackConnected() || Bars == null || Bars.Count == 0) return null;
				BarsPeriodType periodType = BarsPeriod.BarsPeriodType;
				TimeSpan margin = TimeSpan.FromMinutes(5);
				// Math.Max keeps a zero or negative period value from shrinking the margin below
				// the base 5 minutes plus one unit. Tick, volume and range bars keep the plain
				// 5-minute margin.
				if (periodType == BarsPeriodType.Minute) margin += TimeSpan.FromMinutes(Math.Max(1, BarsPeriod.Value));
				else if (periodType == BarsPeriodType.Second) margin += TimeSpan.FromSeconds(Math.Max(1, BarsPeriod.Value));
				else if (periodType != BarsPeriodType.Tick && periodType != BarsPeriodType.Volume && periodType != BarsPeriodType.Range) return null;
				DateTime lastBarTime = Bars.GetTime(Bars.Count - 1);
				// Falls back to the machine's local zone when the platform's zone is null.
				TimeZoneInfo zone = NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo ?? TimeZoneInfo.Local;
				// Marking the time Unspecified avoids the exception ConvertTimeToUtc throws when
				// the Kind disagrees with the source zone. A time that is invalid in that zone
				// still throws and ends up as null.
				return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(lastBarTime, DateTimeKind.Unspecified), zone) - margin;
			}
			catch { return null; }
		}
		/// <summary>
		/// Evaluates a signed trial key, whose date is the trial start, against the trial store
		/// with a 7-day length. If the store refuses, only nameKey changes, to the store's reason,
		/// and LicenseMode stays as the caller left it.
		/// </summary>
		private void StartTrial(string key, DateTime startDate)
		{
			DateTime now = DateTime.UtcNow;
			FTPTrialResult result = FTPTrial.Evaluate(new FTPTrialStore(GetOptionsFilePath()), ReadRegistryValue(), startDate, now, GetTrialCutoffUtc(), 7d);
			if (!result.Started)
			{
				nameKey = result.Reason;
				return;
			}
			if (LicenseKey != key) LicenseKey = key;
			if (!string.Equals(LoadText(), key, StringComparison.Ordinal)) SaveText(key);
			trialEndTime = result.EndUtc;
			// Keeps the key's start date. Automatic trials store DateTime.MinValue instead, which
			// GetTrialStartDate turns into null.
			lastCheckTime = startDate;
			// A trial that starts already expired still records its key and end time before moving
			// to the closing state.
			lastAckTime = now;
			if (!result.Expired)
			{
				LicenseMode = FTPLicMode.TrialActive;
				IsSymbolLocked = true;
				nameKey = FTPTrial.StatusText(trialEndTime, now);
				IsSessionActive = false;
				return;
			}
			SetTrialClosing(result.Reason);
		}
		/// <summary>
		/// DateTime.MinValue is the marker for "no keyed trial start".
		/// </summary>
		private DateTime? GetTrialStartDate()
		{
			return lastCheckTime == DateTime.MinValue ? (DateTime?)null : lastCheckTime;
		}
		/// <summary>
		/// Returns true only when the store reports a started automatic trial, whether still
		/// running or expired. It returns false for the refused machine value, for no automatic
		/// trial, and on any exception. useCutoff false skips the bar-time cutoff.
		/// </summary>
		private bool ApplyAutoTrialState(bool useCutoff)
		{
			try
			{
				string hardwareId = ReadRegistryValue();
				// A machine value equal to UiStrings.h() is refused here, in ShouldOfferTrial and
				// in TryStartTrialWithStatus.
				if (hardwareId == UiStrings.h()) return false;
				DateTime now = DateTime.UtcNow;
				FTPTrialResult result = FTPTrial.AutoState(new FTPTrialStore(GetOptionsFilePath()), hardwareId, now,
					useCutoff ? GetTrialCutoffUtc() : null, 7d);
				if (!(result.Started && result.Auto)) return false;
				trialEndTime = result.EndUtc;
				lastCheckTime = DateTime.MinValue;
				lastAckTime = now;
				// An active trial clears LicenseKey2, which SetTrialClosing uses to hold the
				// closing reason.
				if (!result.Expired) { LicenseMode = FTPLicMode.TrialActive; IsSymbolLocked = true; IsLicensed = false; LicenseKey2 = null; nameKey = FTPTrial.StatusText(trialEndTime, now); IsSessionActive = false; }
				else { SetTrialClosing(result.Reason); }
				return true;
			}
			catch (Exception ex) { Print(UiStrings.Oy() + ex.Message); return false; }
		}
		/// <summary>
		/// Offers a trial only in Invalid mode, with a chart attached, and when the store has no
		/// trial record for this machine. Any error means no offer.
		/// </summary>
		private bool ShouldOfferTrial()
		{
			try
			{
				if (LicenseMode != FTPLicMode.Invalid || ChartControl == null) return false;
				string hardwareId = ReadRegistryValue();
				if (hardwareId == UiStrings.h()) return false;
				return !FTPTrial.HasRecord(new FTPTrialStore(GetOptionsFilePath()), hardwareId);
			}
			catch { return false; }
		}
		/// <summary>
		/// The mode checks come before any store access, so Paid, running, closing or ended states
		/// each get their own refusal message without touching the file. The message is set on
		/// every path.
		/// </summary>
		private bool TryStartTrialWithStatus(out string message)
		{
			message = null;
			try
			{
				if (LicenseMode == FTPLicMode.Paid) { message = UiStrings.OZ(); return false; }
				if (LicenseMode == FTPLicMode.TrialActive) { message = UiStrings.Oz() + FTPTrial.EtText(trialEndTime, UiStrings.R()) + UiStrings.oA(); return false; }
				if (LicenseMode == FTPLicMode.TrialClosing || LicenseMode == FTPLicMode.TrialEnded) { message = UiStrings.oa(); return false; }
				string hardwareId = ReadRegistryValue();
				if (hardwareId == UiStrings.h()) { message = UiStrings.oB(); return false; }
				DateTime now = DateTime.UtcNow;
				FTPTrialResult result = FTPTrial.TryStartAuto(new FTPTrialStore(GetOptionsFilePath()), hardwareId, now);
				if (!result.Created)
				{
					if (result.Reason == UiStrings.l()) { message = UiStrings.oB(); }
					else if (result.Reason == UiStrings.M()) { message = UiStrings.Oz() + FTPTrial.EtText(result.EndUtc, UiStrings.R()) + UiStrings.oA(); if (ApplyAutoTrialState(false)) ClearTrialWarnings(); }
					else if (result.Reason == UiStrings.I()) { message = UiStrings.ob(); }
					else if (result.Reason == UiStrings.N()) { message = UiStrings.oC(); }
					else { message = UiStrings.oa(); }
					return false;
				}
				trialEndTime = result.EndUtc;
				lastCheckTime = DateTime.MinValue;
				lastAckTime = now;
				lastSentTime = now;
				IsLicensed = false;
				LicenseKey2 = null;
				LicenseMode = FTPLicMode.TrialActive;
				IsSymbolLocked = true;
				nameKey = FTPTrial.StatusText(trialEndTime, now);
				IsSessionActive = false;
				// Interlocked makes the increment atomic, so callers that start at the same time
				// each get a distinct StartupIndex.
				StartupIndex = System.Threading.Interlocked.Increment(ref activeCount);
				message = UiStrings.oc() + FTPTrial.DaysLeftText(trialEndTime, now) + UiStrings.q() + FTPTrial.EtText(trialEndTime, UiStrings.R()) + UiStrings.r();
				return true;
			}
			catch (Exception ex) { message = UiStrings.oD() + ex.Message + UiStrings.od(); return false; }
		}
		/// <summary>
		/// The table lives in AppDomain data under the UiStrings.oE() key, so all code in the
		/// domain that uses that key shares it. It is created lazily. Both callers hold
		/// lock(AppDomain.CurrentDomain) around its use, which keeps the create step from racing.
		/// </summary>
		private static System.Collections.Hashtable GetChartLockTable()
		{
			AppDomain domain = AppDomain.CurrentDomain;
			System.Collections.Hashtable table = domain.GetData(UiStrings.oE()) as System.Collections.Hashtable;
			if (table == null)
			{
				table = new System.Collections.Hashtable();
				domain.SetData(UiStrings.oE(), table);
			}
			return table;
		}
		/// <summary>
		/// Each chart maps to an int[2]. A positive counts[0] blocks the chart; otherwise counts[1]
		/// is incremented and this instance records the chart in DataContextObject. Returns true
		/// (allowed) when already holding a chart, when no chart window is found, or on any
		/// exception. For example, the first call for a new chart creates {0,0}, raises counts[1]
		/// to 1 and returns true.
		/// </summary>
		private bool TryLockChart()
		{
			try
			{
				if (IsWindowOpen) return true;
				if (ChartControl == null || ChartControl.Parent == null) return true;
				NinjaTrader.Gui.Chart.Chart chart = System.Windows.Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
				if (chart == null) return true;
				bool blocked = false;
				bool newlyBlocked = false;
				lock (AppDomain.CurrentDomain)
				{
					System.Collections.Hashtable table = GetChartLockTable();
					int[] counts = table[chart] as int[];
					if (counts == null) { counts = new int[2]; table[chart] = counts; }
					if (counts[0] > 0)
					{
						blocked = true;
						// lockedCharts makes each instance schedule the info window only once per
						// blocked chart.
						if (!lockedCharts.Contains(chart)) { lockedCharts.Add(chart); newlyBlocked = true; }
					}
					else
					{
						counts[1]++;
						IsWindowOpen = true;
						DataContextObject = chart;
					}
				}
				// Dispatches outside the domain-wide lock, so UI work never runs while other
				// instances wait on it.
				if (newlyBlocked) ScheduleChartRefresh(chart);
				return !blocked;
			}
			catch { return true; }
		}
		/// <summary>
		/// Decrements the holder count and removes the chart's entry once both counters reach zero,
		/// so the table stops referencing that chart. The instance's own fields are cleared even
		/// when no entry exists.
		/// </summary>
		private void ReleaseChartLock()
		{
			try
			{
				if (!IsWindowOpen || DataContextObject == null) return;
				lock (AppDomain.CurrentDomain)
				{
					System.Collections.Hashtable table = GetChartLockTable();
					int[] counts = table[DataContextObject] as int[];
					if (counts != null)
					{
						if (counts[1] > 0) counts[1]--;
						if (counts[0] == 0 && counts[1] == 0) table.Remove(DataContextObject);
					}
					IsWindowOpen = false;
					DataContextObject = null;
				}
			}
			catch { }
		}
		/// <summary>
		/// Queues state.ShowInfoWindow on the chart control's dispatcher at Background priority.
		/// The state object carries this instance and the chart to the callback. Nothing is queued
		/// without a control or dispatcher.
		/// </summary>
		private void ScheduleChartRefresh(NinjaTrader.Gui.Chart.Chart chart)
		{
			FuseTrader_Pro.ChartRefreshState state = new FuseTrader_Pro.ChartRefreshState();
			state.Owner = this;
			state.Chart = chart;
			try
			{
				NinjaTrader.Gui.Chart.ChartControl control = ChartControl;
				if (control == null || control.Dispatcher == null) return;
				control.Dispatcher.BeginInvoke(new System.Action(state.ShowInfoWindow), System.Windows.Threading.DispatcherPriority.Background);
			}
			catch { }
		}
		/// <summary>
		/// On success, refreshes the status display and prints the new status text. Either way,
		/// message comes from TryStartTrialWithStatus.
		/// </summary>
		private bool TryActivateLicense(out string message)
		{
			bool started = TryStartTrialWithStatus(out message);
			if (started)
			{
				ClearTrialWarnings();
				ShowLicenseStatus();
				PrintMessage(UiStrings.oe() + nameKey);
			}
			return started;
		}
		/// <summary>
		/// Refreshes status and state, then removes any action-button tooltip equal to
		/// UiStrings.ns(), the fallback text that SetTrialClosing also uses. Errors are printed,
		/// not thrown.
		/// </summary>
		private void ClearTrialWarnings()
		{
			try
			{
				RefreshLicenseStatus();
				IsAccountLinked = false;
				RefreshState(true);
				if (actionButtons != null)
				{
					foreach (System.Windows.Controls.Button button in actionButtons)
					{
						if (button != null && button.ToolTip is string && (string)button.ToolTip == UiStrings.ns())
							button.ToolTip = null;
					}
				}
			}
			catch (Exception ex) { Print(UiStrings.oF() + ex.Message); }
		}
        /// <summary>
        /// Stores the reason in LicenseKey2 so that ShowTrialClosingWindow can choose its detail
        /// text. Reasons equal to UiStrings.L() or UiStrings.I() get their own status text; any
        /// other reason gets UiStrings.ns().
        /// </summary>
        private void SetTrialClosing(string reason)
        {
            LicenseMode = FTPLicMode.TrialClosing;
            LicenseKey2 = reason;
            IsSymbolLocked = false;
            IsLicensed = true;
            nameKey = reason == UiStrings.L() ? UiStrings.oG() : (reason == UiStrings.I() ? UiStrings.of() : UiStrings.ns());
            IsAccountLinked = false;
        }
        /// <summary>
        /// Expects "payload.signature", both in Base64. The signature is checked with RSA PKCS#1
        /// v1.5 over SHA-256 using the embedded modulus and exponent. The payload must split on '|'
        /// into two fields (paid key) or three fields (trial key, whose third field must equal
        /// UiStrings.oI()). The date is the expiry for paid keys and the start for trial keys.
        /// Every return sets error.
        /// </summary>
        private bool VerifyLicenseKey(string key, out string error, out DateTime date, out bool isTrialKey)
        {
            isTrialKey = false;
            date = DateTime.MinValue;
            string[] parts = key.Split('.');
            // A key with two dots splits into three parts and fails here.
            if (parts.Length != 2) { error = UiStrings.og(); return false; }
            byte[] payload; byte[] signature;
            try
            {
                payload = System.Convert.FromBase64String(parts[0]);
                signature = System.Convert.FromBase64String(parts[1]);
            }
            catch { error = UiStrings.oH(); return false; }
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = encodedBlobA, Exponent = encodedBlobB });
                // Fields are read only from payloads whose signature verifies.
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) { error = UiStrings.oh(); return false; }
            }
            string[] fields = Encoding.UTF8.GetString(payload).Split('|');
            if (fields.Length == 3)
            {
                if (fields[2] != UiStrings.oI()) { error = UiStrings.oi() + fields[2] + UiStrings.mh(); return false; }
                isTrialKey = true;
            }
            else if (fields.Length != 2) { error = UiStrings.oJ(); return false; }
            // The date must match the UiStrings.oj() format exactly, parsed with the invariant
            // culture.
            if (!DateTime.TryParseExact(fields[1], UiStrings.oj(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date)) { error = UiStrings.oK(); return false; }
            string hardwareId = ReadRegistryValue();
            // The machine comparison ignores case. On a mismatch, both values and their lengths
            // are printed.
            if (!string.Equals(fields[0], hardwareId, StringComparison.OrdinalIgnoreCase))
            {
                Print(UiStrings.ok() + fields[0] + UiStrings.oL() + fields[0].Length + UiStrings.ol() + hardwareId + UiStrings.oL() + hardwareId.Length + UiStrings.mh());
                error = UiStrings.oM(); return false;
            }
            // Uses the local date. A paid key dated day D still passes on D and fails from D+1.
            // Trial keys skip this check; StartTrial handles their timing.
            if (!isTrialKey && DateTime.Now.Date > date.Date) { error = UiStrings.om() + date.ToString(UiStrings.j()); return false; }
            error = null; return true;
        }
        /// <summary>
        /// Pulls a key out of pasted text. It tries each whitespace-separated token, then the whole
        /// text filtered by DelegateCache.Instance.IsVisibleChar. Around each dot, the text after
        /// it must decode to exactly the modulus length, and a Base64 suffix before it must decode
        /// to text matching keyPattern. Empty or whitespace input returns UiStrings.C(). If nothing
        /// matches, the trimmed input is returned.
        /// </summary>
        private static string NormalizeLicenseKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return UiStrings.C();
            List<string> tokens = new List<string>(key.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            tokens.Add(new string(key.Where(DelegateCache.Instance.IsVisibleChar).ToArray()));
            foreach (string t in tokens)
            {
                int dot = t.IndexOf('.');
                while (dot >= 0)
                {
                    int q = dot + 1;
                    while (q < t.Length && IsBase64Char(t[q]) && t[q] != '=') q++;
                    while (q < t.Length && t[q] == '=') q++;
                    string sig = t.Substring(dot + 1, q - dot - 1);
                    byte[] sigBytes = TryDecodeBase64(sig);
                    // An RSA signature is as long as the modulus, which filters out dots that are
                    // not followed by a signature.
                    if (sigBytes != null && sigBytes.Length == encodedBlobA.Length)
                    {
                        // Walks left over Base64 characters to find the longest possible payload
                        // run.
                        int st = dot; while (st > 0 && IsBase64Char(t[st - 1])) st--;
                        string pay = t.Substring(st, dot - st);
                        for (int i = 0; i < pay.Length; i++)
                        {
                            // Only suffixes whose length is a multiple of 4 are tried, longest
                            // first, and FromBase64String needs that. For example, the run
                            // "xxAAAA" skips offsets 0 and 1 (lengths 6 and 5) and tries "AAAA" at
                            // offset 2, so stray leading characters are dropped.
                            if ((pay.Length - i) % 4 != 0) continue;
                            byte[] fieldBytes = TryDecodeBase64(pay.Substring(i));
                            if (fieldBytes != null && keyPattern.IsMatch(Encoding.UTF8.GetString(fieldBytes)))
                                return pay.Substring(i) + UiStrings.MV() + sig;
                        }
                    }
                    dot = t.IndexOf('.', dot + 1);
                }
            }
            return key.Trim();
        }
        /// <summary>
        /// Accepts the standard Base64 alphabet plus '='. The URL-safe '-' and '_' are not
        /// accepted.
        /// </summary>
        private static bool IsBase64Char(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=';
        }
        /// <summary>
        /// Maps malformed Base64 to null. An empty string decodes to an empty array, which the
        /// length check above rejects.
        /// </summary>
        private static byte[] TryDecodeBase64(string s)
        {
            try { return System.Convert.FromBase64String(s); } catch (FormatException) { return null; }
        }
        /// <summary>
        /// Closing and ended states show only the closing window, without printing. Otherwise the
        /// status is printed, followed by the trial menu when a trial can be offered, or else the
        /// license window.
        /// </summary>
        private void ReportLicenseStatus(string prefix)
        {
            if (LicenseMode == FTPLicMode.TrialClosing || LicenseMode == FTPLicMode.TrialEnded)
            {
                ShowTrialClosingWindow();
                return;
            }
            PrintMessage(prefix + UiStrings.oN() + nameKey + UiStrings.on());
            if (ShouldOfferTrial())
            {
                ShowLicenseMenu();
                return;
            }
            ShowLicenseWindow();
        }
        /// <summary>
        /// The flags are set before the ChartControl check, so without a chart the flag still stays
        /// set and later calls return at the first test. The runner is queued with InvokeAsync and
        /// picks its detail text from LicenseKey2.
        /// </summary>
        private void ShowTrialClosingWindow()
        {
            FuseTrader_Pro.BackgroundRunner runner = new FuseTrader_Pro.BackgroundRunner();
            runner.Indicator = this;
            try
            {
                if (isClosingWindowOpen)
                    return;
                isClosingWindowOpen = true;
                IsOfflineMode = true;
                if (ChartControl == null) return;
                runner.Detail = LicenseKey2 == UiStrings.L() ? UiStrings.oo() : (LicenseKey2 == UiStrings.I() ? UiStrings.oO() : null);
                runner.Account = UiStrings.oP();
                ChartControl.Dispatcher.InvokeAsync(new System.Action(runner.Run));
            }
            catch { }
        }
        /// <summary>
        /// Shows a non-modal notice with a title, optional detail, the reference and a fixed line.
        /// It has a link button, a confirm button that appears only when RefreshAction is set and
        /// no trial is active, and a close button. A failure to get the font is swallowed, leaving
        /// the font null.
        /// </summary>
        private void ShowLicenseNotice(string reference, string detail)
        {
            FuseTrader_Pro.ConfirmCloseHandler handler = new FuseTrader_Pro.ConfirmCloseHandler();
            handler.Indicator = this;
            System.Windows.Media.FontFamily font = null;
            try { font = GetPanelFontFamily(); } catch { }
            System.Windows.Media.SolidColorBrush titleBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230));
            System.Windows.Media.SolidColorBrush textBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(174, 180, 186));
            titleBrush.Freeze(); textBrush.Freeze();
            handler.Window = new NinjaTrader.Gui.Tools.NTWindow();
            handler.Window.Caption = UiStrings.ns();
            handler.Window.Owner = System.Windows.Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
            handler.Window.IsModal = false;
            handler.Window.IsMaximizeEnabled = false;
            handler.Window.IsMinimizeEnabled = false;
            handler.Window.ResizeMode = System.Windows.ResizeMode.NoResize;
            handler.Window.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            handler.Window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // With no chart window as owner, the notice is centred on the screen instead.
            if (handler.Window.Owner == null) handler.Window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel();
            panel.Margin = new System.Windows.Thickness(16);
            panel.MaxWidth = 460;
            panel.Children.Add(new System.Windows.Controls.TextBlock() { Text = UiStrings.op(), FontFamily = font, FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = titleBrush, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
            if (detail != null)
                panel.Children.Add(new System.Windows.Controls.TextBlock() { Text = detail, FontFamily = font, FontSize = 12, Foreground = textBrush, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
            panel.Children.Add(new System.Windows.Controls.TextBlock() { Text = reference, FontFamily = font, FontSize = 13, Foreground = textBrush, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 4) });
            panel.Children.Add(new System.Windows.Controls.TextBlock() { Text = UiStrings.oQ(), FontFamily = font, FontSize = 13, Foreground = textBrush, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 14) });
            System.Windows.Controls.StackPanel buttonRow = new System.Windows.Controls.StackPanel();
            buttonRow.Orientation = System.Windows.Controls.Orientation.Horizontal;
            buttonRow.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            System.Windows.Controls.Button linkButton = new System.Windows.Controls.Button();
            linkButton.Content = UiStrings.oq();
            linkButton.FontFamily = font;
            linkButton.MinWidth = 140;
            linkButton.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            linkButton.Click += new System.Windows.RoutedEventHandler(DelegateCache.Instance.OpenLink);
            buttonRow.Children.Add(linkButton);
            if (RefreshAction != null && !IsTrialActive)
            {
                System.Windows.Controls.Button confirmButton = new System.Windows.Controls.Button();
                confirmButton.Content = UiStrings.oR();
                confirmButton.FontFamily = font;
                confirmButton.MinWidth = 120;
                confirmButton.Margin = new System.Windows.Thickness(0, 0, 8, 0);
                confirmButton.Click += new System.Windows.RoutedEventHandler(handler.OnConfirmClick);
                buttonRow.Children.Add(confirmButton);
            }
            System.Windows.Controls.Button closeButton = new System.Windows.Controls.Button();
            closeButton.Content = UiStrings.Ou();
            closeButton.FontFamily = font;
            closeButton.MinWidth = 70;
            closeButton.Click += new System.Windows.RoutedEventHandler(handler.OnCancelClick);
            buttonRow.Children.Add(closeButton);
            panel.Children.Add(buttonRow);
            handler.Window.Content = panel;
            // Show returns immediately. The handler keeps the window so its click handlers can act
            // on it.
            handler.Window.Show();
        }
    }
}
