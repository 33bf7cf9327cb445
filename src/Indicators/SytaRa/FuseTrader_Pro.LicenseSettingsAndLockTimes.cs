/*
 * Manages the panel's license state, its trial countdown, the saved risk and panel settings, and
 * the time-based trading locks. Activation puts a typed key in place, runs ApplyStoredLicense and
 * restores a snapshot of every license field if IsSymbolLocked ends up false. Deactivation removes
 * the stored key file and lets ApplyAutoTrialState decide whether a trial follows. CheckTrialState
 * limits its own work with timestamps and moves TrialActive to TrialClosing, then to TrialEnded
 * with ShutdownResources once HasOpenExposure finds nothing open on the instrument. Settings are
 * pipe-separated files written to a temporary path and moved into place, with reads and writes
 * under fileLock.
 */
#region Using declarations
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using UiStrings = global::Localization.UiStrings;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
	public partial class FuseTrader_Pro : NinjaTrader.NinjaScript.Indicators.Indicator
	{
		// Show the license activation dialog anchored next to the chart window.
		private void ShowLicenseWindow() {
			// The handler holds both the indicator and the window so its click methods can act on
			// them. IsSessionActive is set here and never cleared in this method, so later calls
			// return at once until something else resets it.
			ConfirmCloseInvokeHandler handler = new ConfirmCloseInvokeHandler();
			handler.Indicator = this;
			if (IsSessionActive) { return; }
			IsSessionActive = true;
			try {
				// With no chart control there is no chart window to own the dialog, so nothing is
				// built.
				if (ChartControl == null) { return; }

				FontFamily dlgFont = null;
				// A font lookup failure only leaves dlgFont null; it doesn't abort the dialog.
				try { dlgFont = GetPanelFontFamily(); } catch { }

				SolidColorBrush dlgPrimary   = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));
				SolidColorBrush dlgSecondary = new SolidColorBrush(Color.FromRgb(0xAE, 0xB4, 0xBA));
				// Frozen brushes are immutable, so the same two instances can be shared by every
				// text block below.
				dlgPrimary.Freeze(); dlgSecondary.Freeze();

				// The as-cast yields null when the chart parent's window isn't a Chart, which is
				// the case the Owner check below handles.
				handler.Window = new NinjaTrader.Gui.Tools.NTWindow
				{
					Caption = UiStrings.PC(),
					Owner = System.Windows.Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart,
					IsModal = false,
					IsMaximizeEnabled = false,
					IsMinimizeEnabled = false,
					ResizeMode = System.Windows.ResizeMode.NoResize,
					SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
					WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
				};

				// The chart Parent may not be a WPF Window, so Owner/CenterOwner can't
				// center the dialog — fall back to centering it on screen.
				if (handler.Window.Owner == null) {
					handler.Window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
				}

				System.Windows.Controls.StackPanel content = new System.Windows.Controls.StackPanel
				{
					Margin = new System.Windows.Thickness(16),
					MaxWidth = 460
				};

				content.Children.Add(new System.Windows.Controls.TextBlock
				{
					Text       = UiStrings.Pc(),
					FontFamily = dlgFont,
					FontSize   = 15,
					FontWeight = System.Windows.FontWeights.SemiBold,
					Foreground = dlgPrimary,
					TextWrapping = System.Windows.TextWrapping.Wrap,
					Margin     = new System.Windows.Thickness(0, 0, 0, 8)
				});
				// nameKey is the current license status text, the same string RefreshLicenseStatus
				// writes into ClockText.
				content.Children.Add(new System.Windows.Controls.TextBlock
				{
					Text       = nameKey,
					FontFamily = dlgFont,
					FontSize   = 13,
					Foreground = dlgPrimary,
					TextWrapping = System.Windows.TextWrapping.Wrap,
					Margin     = new System.Windows.Thickness(0, 0, 0, 8)
				});
				content.Children.Add(new System.Windows.Controls.TextBlock
				{
					Text = UiStrings.PD(),
					FontFamily = dlgFont,
					FontSize = 13,
					Foreground = dlgSecondary,
					TextWrapping = System.Windows.TextWrapping.Wrap,
					Margin = new System.Windows.Thickness(0, 0, 0, 14)
				});

				System.Windows.Controls.StackPanel buttons = new System.Windows.Controls.StackPanel
				{
					Orientation = System.Windows.Controls.Orientation.Horizontal,
					HorizontalAlignment = System.Windows.HorizontalAlignment.Right
				};
				// The extra button appears only when a RefreshAction exists and IsTrialActive is
				// false. It goes to OnConfirmClickAndInvoke, while the button that is always added
				// goes to OnCancelClick.
				if (RefreshAction != null && !IsTrialActive) {
					System.Windows.Controls.Button demoBtn = new System.Windows.Controls.Button
					{
						Content = UiStrings.oR(), FontFamily = dlgFont, MinWidth = 130, Margin = new System.Windows.Thickness(0, 0, 8, 0)
					};
					demoBtn.Click += handler.OnConfirmClickAndInvoke;
					buttons.Children.Add(demoBtn);
				}
				System.Windows.Controls.Button okBtn = new System.Windows.Controls.Button { Content = UiStrings.Pa(), FontFamily = dlgFont, MinWidth = 70 };
				okBtn.Click += handler.OnCancelClick;
				buttons.Children.Add(okBtn);

				content.Children.Add(buttons);
				handler.Window.Content = content;
				// Show is used rather than ShowDialog, so this method returns while the dialog
				// stays open.
				handler.Window.Show();
			} catch (Exception ex) {
				// A failure while building the window is only printed, and IsSessionActive stays
				// set.
				Print(UiStrings.Pd() + ex);
			}
		}

		/// <summary>
		/// Each widget is skipped when it is null, so this can run whether or not the panel
		/// controls exist yet. The clock text turns green when IsSymbolLocked is true and red
		/// otherwise.
		/// </summary>
		private void RefreshLicenseStatus() {
			if (ClockText != null) {
				ClockText.Text = nameKey;
				ClockText.Foreground = IsSymbolLocked
					? new SolidColorBrush(Color.FromRgb(0x5A, 0xC8, 0x82))
					: new SolidColorBrush(Color.FromRgb(0xE0, 0x5A, 0x5A));
			}
			// A trial counts as licensed only once lastCheckTime has left MinValue. Until then it
			// shows the reset button and hides the badge, the same test DeactivateLicense uses to
			// refuse.
			bool isLicensed = LicenseMode == FTPLicMode.Paid
				|| (LicenseMode == FTPLicMode.TrialActive && lastCheckTime != DateTime.MinValue);
			if (LicenseActiveBadge != null)
				LicenseActiveBadge.Visibility = isLicensed ? Visibility.Visible : Visibility.Collapsed;
			if (ResetButton != null)
				ResetButton.Visibility = isLicensed ? Visibility.Collapsed : Visibility.Visible;
			if (HelpLinkButton != null)
				HelpLinkButton.Visibility = ShouldOfferTrial() ? Visibility.Visible : Visibility.Collapsed;

			// Everything below concerns only the footer, so a missing footer ends the refresh
			// here.
			if (FooterLinkText == null) { return; }
			bool trialUi = LicenseMode == FTPLicMode.TrialActive
				|| LicenseMode == FTPLicMode.TrialClosing
				|| LicenseMode == FTPLicMode.TrialEnded;
			FooterLinkText.Visibility = trialUi ? Visibility.Visible : Visibility.Collapsed;
			if (!trialUi) { return; }

			string suffix = UiStrings.C();
			if (LicenseMode == FTPLicMode.TrialActive) {
				// Worked example: with 2 days 5 hours left, the footer shows floor 2 plus the Pf
				// suffix. With 5 hours 10 minutes left, it shows ceiling 6 plus the PF suffix.
				// With under an hour left, or trialEndTime already passed, it shows the fixed Pe
				// text.
				TimeSpan left = trialEndTime - DateTime.UtcNow;
				string remaining = left.TotalDays >= 1
					? ((int)Math.Floor(left.TotalDays)).ToString() + UiStrings.Pf()
					: left.TotalHours >= 1
						? ((int)Math.Ceiling(left.TotalHours)).ToString() + UiStrings.PF()
						: UiStrings.Pe();
				FooterLinkText.Text = UiStrings.PE() + suffix + UiStrings.nU() + remaining;
				FooterLinkText.Foreground = new SolidColorBrush(Color.FromRgb(0x5A, 0xC8, 0x82));
				return;
			}
			// Closing grace window.
			FooterLinkText.Text = UiStrings.PG() + suffix;
			FooterLinkText.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x5A, 0x5A));
		}

		/// <summary>
		/// Null is stored as UiStrings.C() so Text is never null, and both null and empty text hide
		/// the line.
		/// </summary>
		private void SetStatusMessage(string text, bool good) {
			if (InfoText == null) { return; }
			InfoText.Text = text ?? UiStrings.C();
			InfoText.Foreground = good
				? new SolidColorBrush(Color.FromRgb(0x5A, 0xC8, 0x82))
				: new SolidColorBrush(Color.FromRgb(0xE0, 0x5A, 0x5A));
			InfoText.Visibility = string.IsNullOrEmpty(text)
				? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// The key is checked with VerifyLicenseKey before anything is changed. Only then is it
		/// applied, and it is kept only if ApplyStoredLicense leaves IsSymbolLocked true.
		/// </summary>
		private void ActivateLicenseKey() {
			try {
				string typed = NoteInput != null ? NoteInput.Text : null;
				if (string.IsNullOrWhiteSpace(typed)) {
					SetStatusMessage(UiStrings.Pg(), false);
					return;
				}
				string normalizedKey = NormalizeLicenseKey(typed);
				string checkResult;
				DateTime keyExpiry;
				bool isTrialKey;
				if (!VerifyLicenseKey(normalizedKey, out checkResult, out keyExpiry, out isTrialKey)) {
					SetStatusMessage(UiStrings.PH() + checkResult, false);
					return;
				}
				// A valid trial key is refused while a paid, valid license is in force, so a trial
				// can't replace it.
				if (isTrialKey && LicenseMode == FTPLicMode.Paid && IsSymbolLocked) {
					SetStatusMessage(UiStrings.Ph(), false);
					return;
				}

				// Snapshot the current license state so a rejected key can be rolled back.
				string previousKey = LicenseKey;
				string previousMessage = nameKey;
				string previousKey2 = LicenseKey2;
				bool previousValid = IsSymbolLocked;
				bool previousLicensed = IsLicensed;
				FTPLicMode previousMode = LicenseMode;
				DateTime previousTrialEnd = trialEndTime;
				DateTime previousCheck = lastCheckTime;
				DateTime previousAck = lastAckTime;

				// LicenseKey must be set before ApplyStoredLicense runs, because IsSymbolLocked
				// afterwards is the only test of whether the new key stays.
				LicenseKey = normalizedKey;
				ApplyStoredLicense();
				if (!IsSymbolLocked) {
					// The failure text is captured first, because the rollback below overwrites
					// nameKey.
					string failure = nameKey;
					LicenseKey = previousKey;
					nameKey = previousMessage;
					IsSymbolLocked = previousValid;
					LicenseMode = previousMode;
					IsLicensed = previousLicensed;
					trialEndTime = previousTrialEnd;
					lastCheckTime = previousCheck;
					lastAckTime = previousAck;
					LicenseKey2 = previousKey2;
					RefreshLicenseStatus();
					SetStatusMessage(UiStrings.PH() + failure, false);
					return;
				}

				RefreshLicenseStatus();
				// IsAccountLinked is cleared before RefreshState(true) runs with the new license
				// in place.
				IsAccountLinked = false;
				RefreshState(true);
				// Only tooltips that are strings equal to the ns text are removed; other tooltips
				// are left alone.
				foreach (System.Windows.Controls.Button button in actionButtons) {
					if (button != null && button.ToolTip is string && (string)button.ToolTip == UiStrings.ns()) {
						button.ToolTip = null;
					}
				}
				if (NoteInput != null) {
					NoteInput.Text = UiStrings.C();
				}
				if (IsTrialActive) {
					SetStatusMessage(UiStrings.PI(), true);
				} else {
					SetStatusMessage(LicenseMode == FTPLicMode.Paid ? UiStrings.Pi() : nameKey, true);
				}
				// The Pj text is appended only when this activation moved the mode from
				// TrialClosing to Paid.
				PrintMessage(UiStrings.PJ() + nameKey
					+ (previousMode == FTPLicMode.TrialClosing && LicenseMode == FTPLicMode.Paid ? UiStrings.Pj() : UiStrings.C()));
			} catch (Exception ex) {
				Print(UiStrings.PK() + ex);
				SetStatusMessage(UiStrings.Pk(), false);
			}
		}

		/// <summary>
		/// Only a paid license, or a trial whose lastCheckTime is set, can be deactivated, and only
		/// after ConfirmActivationCode returns true.
		/// </summary>
		private void DeactivateLicense() {
			try {
				if (LicenseMode != FTPLicMode.Paid && LicenseMode != FTPLicMode.TrialActive) {
					return;
				}
				if (LicenseMode == FTPLicMode.TrialActive && lastCheckTime == DateTime.MinValue) {
					return;
				}
				bool wasTrial = LicenseMode == FTPLicMode.TrialActive;
				string message = (wasTrial ? UiStrings.Pl() : UiStrings.PL()) + UiStrings.PM();
				if (!ConfirmActivationCode(UiStrings.Pm(), wasTrial ? UiStrings.Pn() : UiStrings.PN(), message, UiStrings.Pm())) {
					return;
				}

				string deleteError = null;
				// If deleting the key file throws, the code tries to overwrite it with
				// UiStrings.C() instead. deleteError stays non-null only when both the delete and
				// the overwrite fail.
				try {
					if (File.Exists(GetTextFilePath())) {
						File.Delete(GetTextFilePath());
					}
				} catch (Exception ex) {
					deleteError = ex.Message;
					try {
						File.WriteAllText(GetTextFilePath(), UiStrings.C());
						deleteError = null;
					} catch (Exception writeEx) {
						deleteError = writeEx.Message;
					}
					if (deleteError != null) {
						Print(UiStrings.PO() + deleteError);
					}
				}

				// License fields are reset even if the file could not be removed. lastCheckTime
				// goes back to MinValue, so a later trial doesn't count as licensed until it is
				// checked again.
				LicenseKey = UiStrings.C();
				IsSymbolLocked = false;
				LicenseMode = FTPLicMode.Invalid;
				nameKey = UiStrings.OV();
				IsLicensed = false;
				LicenseKey2 = null;
				lastCheckTime = DateTime.MinValue;
				// ApplyAutoTrialState(false) may move the mode into a trial; its result selects
				// the status message below.
				bool trialStarted = ApplyAutoTrialState(false);
				RefreshLicenseStatus();
				IsAccountLinked = false;
				RefreshState(true);
				if (NoteInput != null) {
					NoteInput.Text = UiStrings.C();
				}
				// A file error takes priority over the trial-started message; the plain success
				// text is shown otherwise.
				if (deleteError != null) {
					SetStatusMessage(UiStrings.Po() + deleteError, false);
				} else if (trialStarted && LicenseMode == FTPLicMode.TrialActive) {
					SetStatusMessage(UiStrings.PP() + nameKey, true);
				} else {
					SetStatusMessage(UiStrings.Pp(), true);
				}
				PrintMessage(UiStrings.PQ() + (wasTrial ? UiStrings.PR() : UiStrings.Pq()) + UiStrings.mh()
					+ (deleteError != null ? UiStrings.Pr() + deleteError : UiStrings.MV()));
			} catch (Exception ex) {
				Print(UiStrings.PS() + ex);
				SetStatusMessage(UiStrings.Ps() + ex.Message, false);
			}
		}

		/// <summary>
		/// While LicenseMode is at its default value, the only work is retrying
		/// ApplyAutoTrialState. That retry happens once each time activeCount differs from the last
		/// value stored in StartupIndex.
		/// </summary>
		private void CheckTrialState() {
			if (LicenseMode == default(FTPLicMode)) {
				int current = activeCount;
				if (StartupIndex != current) {
					StartupIndex = current;
					if (ApplyAutoTrialState(false)) {
						ClearTrialWarnings();
					}
				}
				return;
			}

			if (LicenseMode != FTPLicMode.TrialActive && LicenseMode != FTPLicMode.TrialClosing) {
				return;
			}

			DateTime nowUtcT = DateTime.UtcNow;
			if (LicenseMode == FTPLicMode.TrialActive) {
				// Re-evaluation against the options store runs at most once every 60 seconds,
				// tracked by lastAckTime. Errors are swallowed, so the local countdown continues.
				if ((nowUtcT - lastAckTime).TotalSeconds >= 60) {
					lastAckTime = nowUtcT;
					try {
						// 7d is passed to FTPTrial.Evaluate as the trial length. An Expired result
						// moves the trial to closing with the evaluator's reason.
						FTPTrialResult tResult = FTPTrial.Evaluate(
							new FTPTrialStore(GetOptionsFilePath()),
							ReadRegistryValue(),
							GetTrialStartDate(),
							nowUtcT,
							null,
							7d
						);
						if (tResult.Expired) {
							SetTrialClosing(tResult.Reason);
							RefreshLicenseStatus();
							return;
						}
					} catch {
					}
				}
				// Reaching trialEndTime closes the trial even when evaluation throws or gives no
				// reason; UiStrings.k() then serves as the reason.
				if (nowUtcT >= trialEndTime) {
					FTPTrialResult expireResult = null;
					try {
						expireResult = FTPTrial.Evaluate(
							new FTPTrialStore(GetOptionsFilePath()),
							ReadRegistryValue(),
							GetTrialStartDate(),
							nowUtcT,
							null,
							7d
						);
					} catch {
					}
					SetTrialClosing(expireResult != null && expireResult.Reason != null
						? expireResult.Reason : UiStrings.k());
					RefreshLicenseStatus();
					return;
				}
				// Refresh the remaining-time line once a minute.
				if ((nowUtcT - lastSentTime).TotalSeconds >= 60) {
					lastSentTime = nowUtcT;
					nameKey = FTPTrial.StatusText(trialEndTime, nowUtcT);
					RefreshLicenseStatus();
				}
				return;
			}

			// Closing state: re-check once per second.
			if ((nowUtcT - lastPingTime).TotalMilliseconds < 1000) {
				return;
			}
			lastPingTime = nowUtcT;
			// Once nothing is left open on this instrument, the trial ends and the panel shuts down.
			bool hasExposure;
			// Only a completed check that found nothing open ends the trial. A false return,
			// meaning the check couldn't be made, keeps the closing state and its dialog.
			if (HasOpenExposure(out hasExposure) && !hasExposure) {
				LicenseMode = FTPLicMode.TrialEnded;
				ShutdownResources();
				return;
			}
			RefreshLicenseStatus();
			// The closing dialog is requested on each one-second pass unless IsOfflineMode is set.
			if (!IsOfflineMode) {
				ShowTrialClosingWindow();
			}
		}

		/// <summary>
		/// The return value says whether the check could be made, and the out value says whether
		/// anything is open. False means unknown: no account, no instrument, not connected, or an
		/// exception. True with hasExposure false means the account was scanned and is flat with no
		/// live order on this instrument.
		/// </summary>
		private bool HasOpenExposure(out bool hasExposure) {
			hasExposure = false;
			Account account = this.account;
			if (account == null || Instrument == null) { return false; }

			try {
				if (account.Connection == null || account.Connection.Status != ConnectionStatus.Connected) {
					return false;
				}

				string instrumentName = Instrument.FullName;

				// ToList copies the positions first, so the scan runs over a snapshot.
				foreach (Position position in account.Positions.ToList()) {
					if (position.Instrument != null
						&& position.Instrument.FullName == instrumentName
						&& position.MarketPosition != MarketPosition.Flat) {
						hasExposure = true;
						return true;
					}
				}

				// Only the listed working or pending states count as exposure, so filled,
				// cancelled or rejected orders are ignored.
				lock (account.Orders) {
					foreach (Order order in account.Orders) {
						if (order.Instrument == null || order.Instrument.FullName != instrumentName) { continue; }
						switch (order.OrderState) {
							case OrderState.Accepted:
							case OrderState.ChangePending:
							case OrderState.ChangeSubmitted:
							case OrderState.CancelPending:
							case OrderState.PartFilled:
							case OrderState.Submitted:
							case OrderState.TriggerPending:
							case OrderState.Working:
								hasExposure = true;
								return true;
						}
					}
				}
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Each teardown step has its own try block, so one failing step doesn't stop the rest.
		/// </summary>
		private void ShutdownResources() {
			IsTrialActive = true;
			try {
				if (ChartControl?.Parent != null) {
					Chart chartWindow = System.Windows.Window.GetWindow(ChartControl.Parent) as Chart;
					if (chartWindow?.MainTabControl != null) {
						chartWindow.MainTabControl.SelectionChanged
							-= OnChartTabSelectionChanged;
					}
				}
			} catch {
			}
			// Trailing and auto break-even are switched off before the execution handler is
			// unhooked.
			IsTickTrailOn = false;
			IsBarTrailOn = false;
			TickTrailDistance = 0;
			IsAutoBreakEvenOn = false;
			try {
				if (ActiveAccount != null) {
					ActiveAccount.ExecutionUpdate -= OnExecutionUpdate;
				}
			} catch {
			}
			ActiveAccount = null;
			try {
				RemovePanel();
			} catch (Exception ex) {
				Print(UiStrings.PT() + ex.Message);
			}
			IsRunning = false;
			// activeContent is cleared only if it still points at overlayGrid, and only under
			// gridLock.
			lock (gridLock) {
				if (ReferenceEquals(activeContent, overlayGrid)) {
					activeContent = null;
				}
			}
			// Stop the timers before unhooking.
			try {
				if (refreshTimer != null) {
					refreshTimer.Stop();
					refreshTimer.Tick -= OnRefreshTick;
				}
			} catch {
			}
			refreshTimer = null;
			try {
				if (NewsAlertTimer != null) {
					NewsAlertTimer.Stop();
					NewsAlertTimer.Tick -= OnAlertTimerTick;
				}
			} catch {
			}
			NewsAlertTimer = null;
			Print(UiStrings.Pt());
		}

		/// <summary>
		/// A master instrument name of two or more characters starting with 'M' selects the PU key;
		/// every other case selects Pu, including a missing instrument or an exception. For
		/// example, "MNQ" and "NQ" map to different files.
		/// </summary>
		private string GetInstrumentFileKey() {
			try {
				string symbol = Instrument != null && Instrument.MasterInstrument != null
					? Instrument.MasterInstrument.Name : UiStrings.C();
				if (!string.IsNullOrEmpty(symbol) && symbol.Length > 1 && symbol[0] == 'M' && char.IsUpper(symbol[0])) {
					return UiStrings.PU();
				}
			} catch {
			}
			return UiStrings.Pu();
		}

		/// <summary>
		/// The risk file and the settings file share the instrument key and the Pv ending but use
		/// different leading parts, PV here and Px there.
		/// </summary>
		private string BuildRiskSettingsFilePath() {
			return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, UiStrings.PV() + GetInstrumentFileKey() + UiStrings.Pv());
		}

		/// <summary>
		/// ReadRiskSettings splits on '|', so the E separator has to produce that character for the
		/// file to read back. A partial write is left only at the temporary path, never at the real
		/// one.
		/// </summary>
		private void SaveRiskSettings(int maxContracts, bool lossLimitEnabled, double lossLimitUsd) {
			lock (fileLock) {
				try {
					string path = BuildRiskSettingsFilePath();
					string tempPath = path + UiStrings.MW();
					File.WriteAllText(tempPath,
						maxContracts.ToString(CultureInfo.InvariantCulture) + UiStrings.E()
						+ (lossLimitEnabled ? UiStrings.F() : UiStrings.e()) + UiStrings.E()
						+ lossLimitUsd.ToString(CultureInfo.InvariantCulture));
					if (File.Exists(path)) {
						File.Delete(path);
					}
					File.Move(tempPath, path);
				} catch (Exception ex) {
					Print(UiStrings.PW() + ex);
				}
			}
		}

		/// <summary>
		/// The file must have exactly three fields with a parsable integer and double, or it is
		/// deleted and false is returned. The flag is true only when the middle field equals
		/// UiStrings.F(). For example, "5", the F text and "250.5" give 5, true and 250.5.
		/// </summary>
		private bool ReadRiskSettings(out int maxContracts, out bool lossLimitEnabled, out double lossLimitUsd) {
			maxContracts = 0;
			lossLimitEnabled = false;
			lossLimitUsd = 0;
			lock (fileLock) {
				string path = BuildRiskSettingsFilePath();
				try {
					if (!File.Exists(path)) {
						return false;
					}
					string[] parts = File.ReadAllText(path).Trim().Split('|');
					int parsedContracts;
					double parsedUsd;
					if (parts.Length != 3
						|| !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedContracts)
						|| !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedUsd)) {
						Print(UiStrings.Pw() + path + UiStrings.OH());
						try {
							File.Delete(path);
						} catch {
						}
						return false;
					}
					maxContracts = parsedContracts;
					lossLimitEnabled = parts[1] == UiStrings.F();
					lossLimitUsd = parsedUsd;
					return true;
				} catch (Exception ex) {
					Print(UiStrings.PX() + path + UiStrings.Oc() + ex);
					try {
						File.Delete(path);
					} catch {
					}
					maxContracts = 0;
					lossLimitEnabled = false;
					lossLimitUsd = 0;
					return false;
				}
			}
		}

		/// <summary>
		/// When no valid file exists, the current properties are left untouched.
		/// </summary>
		private void LoadRiskSettings() {
			try {
				int maxContracts;
				bool lossLimitEnabled;
				double lossLimitUsd;
				if (ReadRiskSettings(out maxContracts, out lossLimitEnabled, out lossLimitUsd)) {
					MaxPositionContracts = maxContracts;
					TradePerLossLimitEnabled = lossLimitEnabled;
					TradePerLossLimitUsd = lossLimitUsd;
				}
			} catch (Exception ex) {
				Print(UiStrings.mK() + BuildLogPrefix() + UiStrings.Mo() + ex);
			}
		}

		private string BuildSettingsFilePath() {
			return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, UiStrings.Px() + GetInstrumentFileKey() + UiStrings.Pv());
		}

		/// <summary>
		/// This order is the file layout, and ApplyLoadedSettings reads values by these positions.
		/// Index 10 stores FeeCover as 1 and any other mode as 0.
		/// </summary>
		private int[] GetSettingsValues() {
			return new int[] {
				BE1, BE2, BE3, MaxLossTicks, Target1, Target2, SmartCandlesBack, SmartOffsetTicks,
				panelAutoBETicks, ProgressIndex, AutoBEOffsetMode == FTPAutoBEOffsetMode.FeeCover ? 1 : 0
			};
		}

		private void SaveSettingsValues() {
			lock (fileLock) {
				try {
					IntFormatter formatter = new IntFormatter();
					formatter.Culture = CultureInfo.InvariantCulture;
					string path = BuildSettingsFilePath();
					string tempPath = path + UiStrings.MW();
					File.WriteAllText(tempPath, string.Join(UiStrings.E(),
						GetSettingsValues().Select(new Func<int, string>(formatter.FormatNumber))));
					if (File.Exists(path)) {
						File.Delete(path);
					}
					File.Move(tempPath, path);
				} catch (Exception ex) {
					Print(UiStrings.PY() + ex);
				}
			}
		}

		/// <summary>
		/// Eleven fields is the current layout and four is the legacy one. Parsing starts from
		/// GetSettingsValues, so a four-field file replaces only the first four entries and keeps
		/// current values for the rest. Unlike the risk file, a read exception here doesn't delete
		/// the file.
		/// </summary>
		private bool LoadSettingsValues(out int[] values, out bool isLegacyFormat) {
			values = null;
			isLegacyFormat = false;
			lock (fileLock) {
				string path = BuildSettingsFilePath();
				try {
					if (!File.Exists(path)) {
						return false;
					}
					string[] parts = File.ReadAllText(path).Trim().Split('|');
					CultureInfo culture = CultureInfo.InvariantCulture;
					NumberStyles style = NumberStyles.Integer;
					int[] parsed = GetSettingsValues();
					bool ok = parts.Length == 11 || parts.Length == 4;
					for (int i = 0; ok && i < parts.Length; i++) {
						ok = int.TryParse(parts[i], style, culture, out parsed[i]);
					}
					if (!ok) {
						Print(UiStrings.Py() + path + UiStrings.OH());
						try {
							File.Delete(path);
						} catch {
						}
						return false;
					}
					isLegacyFormat = parts.Length == 4;
					values = parsed;
					return true;
				} catch (Exception ex) {
					Print(UiStrings.PZ() + path + UiStrings.Oc() + ex);
					return false;
				}
			}
		}

		/// <summary>
		/// changed is computed from the raw file values before any assignment. Clamps are applied
		/// afterwards: SmartCandlesBack is at least 1, SmartOffsetTicks at least 0,
		/// panelAutoBETicks 1 to 999, and ProgressIndex -100 to 100. For example, a stored 1500
		/// becomes 999.
		/// </summary>
		private bool ApplyLoadedSettings() {
			int[] values;
			bool isLegacyFormat;
			if (!LoadSettingsValues(out values, out isLegacyFormat)) {
				return false;
			}
			bool changed = !values.SequenceEqual(GetSettingsValues());
			BE1 = values[0];
			BE2 = values[1];
			BE3 = values[2];
			MaxLossTicks = values[3];
			Target1 = values[4];
			Target2 = values[5];
			SmartCandlesBack = Math.Max(1, values[6]);
			SmartOffsetTicks = Math.Max(0, values[7]);
			panelAutoBETicks = Math.Max(1, Math.Min(999, values[8]));
			ProgressIndex = Math.Max(-100, Math.Min(100, values[9]));
			AutoBETicks = panelAutoBETicks;
			AutoBEOffset = ProgressIndex;
			AutoBEOffsetMode = values[10] == 1 ? FTPAutoBEOffsetMode.FeeCover : default(FTPAutoBEOffsetMode);
			// A legacy four-field file is rewritten at once in the eleven-field layout.
			if (isLegacyFormat) {
				SaveSettingsValues();
			}
			return changed;
		}

		/// <summary>
		/// Nothing happens unless the loaded values differ. Then OnToolClosed is invoked and the
		/// stop panel is refreshed, with any failure of the refresh ignored.
		/// </summary>
		private void ReloadSettings() {
			if (!ApplyLoadedSettings()) {
				return;
			}
			if (OnToolClosed != null) {
				OnToolClosed();
			}
			try {
				RefreshStopPanel();
			} catch {
			}
		}

		/// <summary>
		/// Each line has the form name|ticks|hard|breakEven. The first line with four fields, a
		/// case-insensitive name match and parsable ticks wins; ticks are parsed with the current
		/// culture. A read exception deletes the whole lock file.
		/// </summary>
		private bool ReadLockRecord(Account lockAccount, out DateTime lockUntil, out bool isHardLock, out bool isBreakEven) {
			lockUntil = DateTime.MinValue;
			isHardLock = false;
			isBreakEven = false;
			if (lockAccount == null || string.IsNullOrEmpty(lockAccount.Name)) {
				return false;
			}
			lock (fileLock) {
				string path = GetLockFilePath();
				try {
					if (!File.Exists(path)) {
						return false;
					}
					foreach (string rawLine in File.ReadAllLines(path)) {
						string line = rawLine.Trim();
						if (line.Length == 0) { continue; }
						string[] parts = line.Split('|');
						long ticks;
						if (parts.Length == 4
							&& string.Equals(parts[0], lockAccount.Name, StringComparison.OrdinalIgnoreCase)
							&& long.TryParse(parts[1], out ticks)) {
							lockUntil = new DateTime(ticks);
							isHardLock = parts[2] == UiStrings.F();
							isBreakEven = parts[3] == UiStrings.F();
							return true;
						}
					}
					return false;
				} catch (Exception ex) {
					Print(UiStrings.Pz() + path + UiStrings.Oc() + ex);
					try {
						File.Delete(path);
					} catch {
					}
					lockUntil = DateTime.MinValue;
					isHardLock = false;
					isBreakEven = false;
					return false;
				}
			}
		}

		/// <summary>
		/// A hard lock already in force, or a playback connection, leaves LockUntil unchanged.
		/// Otherwise the lock runs for duration, or to session end when duration is null, and is
		/// saved as not hard while keeping the current IsBreakEven.
		/// </summary>
		private void ApplyTradingLock(TimeSpan? duration) {
			RefreshState(true);
			if (IsHardLockEngaged()) {
				if (VerboseLog) {
					Print(UiStrings.pA() + LockUntil.ToString(UiStrings.oY()) + UiStrings.pa() + BuildLogPrefix());
				}
				return;
			}
			if (IsPlaybackConnected()) {
				Print(UiStrings.pB());
				return;
			}
			LockUntil = duration.HasValue ? GetCurrentTime().Add(duration.Value) : GetSessionEndTime();
			SaveAccountLock(account, LockUntil, false, IsBreakEven);
			RefreshState(false);
		}

		/// <summary>
		/// If the session lookup throws, the end falls back to eight hours after GetCurrentTime.
		/// </summary>
		private DateTime GetSessionEndTime() {
			try {
				SessionIterator sessionIterator = new SessionIterator(Bars);
				sessionIterator.GetNextSession(GetCurrentTime(), true);
				return sessionIterator.ActualSessionEnd;
			} catch {
				return GetCurrentTime().AddHours(8);
			}
		}

		/// <summary>
		/// The resolved zone is cached in ExchangeTimeZone and keyed by TimeZoneId. An unknown id
		/// falls back to the B() id and then to the local zone. The fallback is stored under the
		/// requested id, so the failing lookup isn't retried on every call.
		/// </summary>
		private TimeZoneInfo ResolveWindowTimeZone() {
			string zoneId = string.IsNullOrEmpty(WindowExchangeTzId) ? UiStrings.B() : WindowExchangeTzId;
			if (ExchangeTimeZone != null && TimeZoneId == zoneId) {
				return ExchangeTimeZone;
			}
			try {
				ExchangeTimeZone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
			} catch (Exception ex) {
				Print(UiStrings.pb() + zoneId + UiStrings.pC() + ex + UiStrings.pc());
				try {
					ExchangeTimeZone = TimeZoneInfo.FindSystemTimeZoneById(UiStrings.B());
				} catch {
					ExchangeTimeZone = TimeZoneInfo.Local;
				}
			}
			TimeZoneId = zoneId;
			return ExchangeTimeZone;
		}

		/// <summary>
		/// from == to means the whole day, and from &gt; to wraps past midnight; the end minute is
		/// always excluded. Example: from 1320 to 120 accepts 1380 and 60 but rejects 600 and 120.
		/// </summary>
		private bool IsMinuteInWindow(int minuteOfDay) {
			int from = WindowFromMin;
			int to = WindowToMin;
			if (from == to) {
				return true;
			}
			if (from < to) {
				return minuteOfDay >= from && minuteOfDay < to;
			}
			return minuteOfDay >= from || minuteOfDay < to;
		}

		private bool IsOutsideTradingWindow() {
			if (!TradingWindowEnabled) {
				return false;
			}
			// The window's minutes are read on the clock of the zone from ResolveWindowTimeZone.
			DateTime windowNow = TimeZoneInfo.ConvertTime(DateTime.Now, ResolveWindowTimeZone());
			int minuteOfDay = windowNow.Hour * 60 + windowNow.Minute;
			return !IsMinuteInWindow(minuteOfDay);
		}

		/// <summary>
		/// WindowFromMin is split into hours and minutes, so 570 gives 9 and 30.
		/// </summary>
		private string FormatWindowRange() {
			return string.Format(UiStrings.pD(), WindowFromMin / 60, WindowFromMin % 60);
		}

		/// <summary>
		/// The zone is resolved once and kept in the static UtcZone, which all instances share; an
		/// unknown id falls back to the local zone.
		/// </summary>
		private static TimeZoneInfo GetExchangeTimeZone() {
			if (UtcZone == null) {
				try {
					UtcZone = TimeZoneInfo.FindSystemTimeZoneById(UiStrings.B());
				} catch {
					UtcZone = TimeZoneInfo.Local;
				}
			}
			return UtcZone;
		}

		/// <summary>
		/// Weekends and days IsUsMarketHoliday flags are judged on the date in the
		/// GetExchangeTimeZone zone. The result is 9:30 on that date in that zone, converted back
		/// to local time.
		/// </summary>
		private bool TryGetUsOpenTime(DateTime localTime, out DateTime openLocal) {
			openLocal = DateTime.MinValue;
			DateTime exchangeTime = TimeZoneInfo.ConvertTime(localTime, TimeZoneInfo.Local, GetExchangeTimeZone());
			DateTime exchangeDate = exchangeTime.Date;
			if (exchangeDate.DayOfWeek == DayOfWeek.Saturday || exchangeDate.DayOfWeek == DayOfWeek.Sunday) {
				return false;
			}
			if (IsUsMarketHoliday(exchangeDate)) {
				return false;
			}
			DateTime openExchange = DateTime.SpecifyKind(exchangeDate.AddHours(9).AddMinutes(30), DateTimeKind.Unspecified);
			openLocal = TimeZoneInfo.ConvertTime(openExchange, GetExchangeTimeZone(), TimeZoneInfo.Local);
			return true;
		}

		/// <summary>
		/// The lock covers the span from the open up to, but not including, open plus
		/// UsOpenLockDurationMin. For example, 30 minutes after a 9:30 open covers 9:30:00 through
		/// 9:59:59.
		/// </summary>
		private bool IsUsOpenLockActive() {
			if (!UsOpenLockEnabled || UsOpenLockDurationMin <= 0) {
				return false;
			}
			DateTime openLocal;
			if (!TryGetUsOpenTime(DateTime.Now, out openLocal)) {
				return false;
			}
			DateTime lockEnd = openLocal.AddMinutes(UsOpenLockDurationMin);
			DateTime now = DateTime.Now;
			return now >= openLocal && now < lockEnd;
		}

		/// <summary>
		/// Past the lock end, or on a non-trading day, this returns zero. Before the open, the
		/// result also includes the time still left until the open.
		/// </summary>
		private TimeSpan GetUsOpenLockRemaining() {
			DateTime openLocal;
			if (!TryGetUsOpenTime(DateTime.Now, out openLocal)) {
				return TimeSpan.Zero;
			}
			TimeSpan remaining = openLocal.AddMinutes(UsOpenLockDurationMin) - DateTime.Now;
			if (remaining.Ticks >= 0) {
				return remaining;
			}
			return TimeSpan.Zero;
		}

		/// <summary>
		/// On a non-trading day only the pd message is printed. Otherwise the line shows the open,
		/// the lock end, the duration and whether the lock is active now.
		/// </summary>
		private void LogUsOpenLock() {
			DateTime openLocal;
			if (!TryGetUsOpenTime(DateTime.Now, out openLocal)) {
				Print(UiStrings.pd());
				return;
			}
			DateTime lockEnd = openLocal.AddMinutes(UsOpenLockDurationMin);
			Print(UiStrings.pE() + openLocal.ToString(UiStrings.pe()) + UiStrings.pF() + lockEnd.ToString(UiStrings.oY())
				+ UiStrings.pf() + UsOpenLockDurationMin.ToString() + UiStrings.pG() + IsUsOpenLockActive().ToString());
		}
	}
}
