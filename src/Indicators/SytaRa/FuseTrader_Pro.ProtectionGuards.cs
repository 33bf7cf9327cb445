/*
 * Enforces and displays the indicator's trading protection guards. These are time-based locks (a
 * trading window, a US-open lock, a blackout around high-impact news events and a timed account
 * lock), position-size and averaging-down limits, and the panel controls that reflect them.
 * ApplySettingChanges snapshots the current guard settings, reloads them through LoadSettings and
 * the other loaders, then repaints only the panel rows whose values changed. When LockIsHard is
 * set, the Update*Controls methods disable and dim controls while the matching lock is in force,
 * including the guard toggles themselves. TryGetPositionLimitBlock and TryGetDcaBlock decide
 * whether an order is refused, and TryGetDcaBlock shares DcaAddCount and DcaLastSignedQuantity
 * with RefreshDcaStatus, which keeps that count in step with the live position.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
#endregion

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        #region Methods

        // Returns true when the current moment is inside the news blackout window for any loaded high-impact event.
        private bool HasActiveNewsLock()
        {
            // Guard: feature disabled or window size is zero (never active).
            if (!NewsAlertLockEnabled || NewsAlertLockWindowMinutes <= 0)
                return false;

            // Also bail if no events loaded yet.
            if (!IsNewsDataReady || newsEvents == null)
                return false;

            // Event times are in NinjaTrader's zone (ParseNewsXml), so the clock is read there too.
            DateTime now = NinjaTrader.Core.Globals.Now;
            // Only high-impact events are checked, and the first event whose window contains the
            // current time ends the scan.
            foreach (FTPNewsEventItem ev in newsEvents)
            {
                if (ev.Impact != IMPACT_HIGH) continue;
                // The window is symmetric around the event and both ends are inclusive. With a
                // 15-minute setting and an event at 14:30, the lock holds from 14:15 through
                // 14:45.
                var windowStart = ev.Time.AddMinutes(-NewsAlertLockWindowMinutes);
                var windowEnd   = ev.Time.AddMinutes( NewsAlertLockWindowMinutes);
                if (now >= windowStart && now <= windowEnd)
                    return true;
            }
            return false;
        }

        // Returns remaining time until the end of the latest active high-impact blackout window.
        private TimeSpan GetNewsLockRemaining()
        {
            // Unlike HasActiveNewsLock, this does not test NewsAlertLockEnabled or the window
            // size. A window of zero matches only the exact event instant, and a negative window
            // makes the start fall after the end, so nothing matches.
            if (!IsNewsDataReady || newsEvents == null)
                return TimeSpan.Zero;

            DateTime now       = NinjaTrader.Core.Globals.Now;
            // MinValue marks "no active window found", and the check after the loop relies on it.
            DateTime latestEnd = DateTime.MinValue;

            foreach (FTPNewsEventItem ev in newsEvents)
            {
                if (ev.Impact != IMPACT_HIGH) continue;
                var windowStart = ev.Time.AddMinutes(-NewsAlertLockWindowMinutes);
                var windowEnd   = ev.Time.AddMinutes( NewsAlertLockWindowMinutes);
                // When windows overlap, the latest end wins. For example, with a 15-minute window,
                // events at 14:30 and 14:40 and a current time of 14:35, latestEnd becomes 14:55,
                // so 20 minutes remain.
                if (now >= windowStart && now <= windowEnd && windowEnd > latestEnd)
                    latestEnd = windowEnd;
            }

            if (latestEnd == DateTime.MinValue)
                return TimeSpan.Zero;

            // The clock is read once above, and every matched window end is at or after it, so the
            // clamp below only matters if that ever stops holding.
            TimeSpan remaining = latestEnd - now;
            return remaining.Ticks < 0 ? TimeSpan.Zero : remaining;
        }

        // Determines whether the given calendar date is a US market holiday.
        private static bool IsUsMarketHoliday(DateTime day)
        {
            // The time of day is dropped so that the set lookup at the end compares midnight dates
            // only.
            day = day.Date;
            int y = day.Year;

            // The holiday set is rebuilt for the given year on every call, and nothing is cached
            // between calls.
            var fixedHolidays = new HashSet<DateTime>();
            var calendar = new HolidayCalendar { Year = y, Dates = fixedHolidays };

            // Through this delegate, each addFixed(month, day) call adds that year's date to
            // fixedHolidays via the calendar's Dates reference.
            Action<int, int> addFixed = calendar.AddDate;

            // A fixed holiday on a weekend is observed on the nearest weekday (see AddDate).
            addFixed(1, 1);    // New Year's Day
            addFixed(6, 19);   // Juneteenth
            addFixed(7, 4);    // Independence Day
            addFixed(12, 25);  // Christmas

            // Floating holidays -----------------------------------------
            Func<int, DayOfWeek, int, DateTime> nthWeekday = calendar.GetNthWeekday;

            // This copies the fixed (and observed) dates, then adds the floating holidays to the
            // copy.
            var holidays = new HashSet<DateTime>(fixedHolidays);
            // Each call yields one date computed for year y; the trailing comment names the
            // holiday it stands for.
            holidays.Add(nthWeekday(1, DayOfWeek.Monday, 3));   // MLK Day
            holidays.Add(nthWeekday(2, DayOfWeek.Monday, 3));   // Presidents' Day
            holidays.Add(nthWeekday(9, DayOfWeek.Monday, 1));   // Labor Day
            holidays.Add(nthWeekday(11, DayOfWeek.Thursday, 4)); // Thanksgiving

            // Memorial Day = last Monday in May
            var memorial = new DateTime(y, 5, 31);
            while (memorial.DayOfWeek != DayOfWeek.Monday) memorial = memorial.AddDays(-1);
            // Starting from the last day of May and stepping back reaches the final Monday in at
            // most six steps.
            holidays.Add(memorial);

            // Easter Sunday (Gauss algorithm) -> Good Friday (2 days earlier)
            holidays.Add(GetEasterSunday(y).AddDays(-2));

            // A weekend day is returned as a holiday only if it is in the set.
            return holidays.Contains(day);
        }

        // Gauss algorithm: returns Easter Sunday for the given year
        private static DateTime GetEasterSunday(int y)
        {
            // Integer arithmetic throughout; every division truncates, and each step feeds the
            // month and day below.
            int a = y % 19;
            int b = y / 100;
            int c = y % 100;
            int d = b / 4;
            int e = b % 4;
            int f = (b + 8) / 25;
            int g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4;
            int k = c % 4;
            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m2 = (a + 11 * h + 22 * l) / 451;
            // The sum h + l - 7*m2 + 114 encodes the result. For example, a sum of 123 gives month
            // 123/31 = 3 and day (123 % 31) + 1 = 31; a sum of 124 gives month 4, day 1.
            int month = (h + l - 7 * m2 + 114) / 31;
            int day = ((h + l - 7 * m2 + 114) % 31) + 1;
            return new DateTime(y, month, day);
        }

        /// <summary>
        /// Builds the window label: the stored minutes as HH:mm, plus the same two moments shown in
        /// the machine's local zone.
        /// </summary>
        private string FormatTradingWindow()
        {
            try
            {
                // Any failure here, such as an unresolved zone or an invalid conversion, is caught
                // below and the label falls back to a placeholder.
                TimeZoneInfo windowZone = ResolveWindowTimeZone();
                // The window's minutes are on the window zone's clock, so today's date is taken there
                // and both ends are converted to the local zone.
                DateTime windowToday = TimeZoneInfo.ConvertTime(DateTime.Now, windowZone).Date;
                // ConvertTime with an explicit source zone treats the unspecified-kind value as a
                // wall-clock time in windowZone.
                DateTime localFrom = TimeZoneInfo.ConvertTime(windowToday.AddMinutes(WindowFromMin), windowZone, TimeZoneInfo.Local);
                DateTime localTo = TimeZoneInfo.ConvertTime(windowToday.AddMinutes(WindowToMin), windowZone, TimeZoneInfo.Local);
                // The minutes are split into hours and minutes, so WindowFromMin = 570 prints
                // 09:30. Values of 1440 or more are not wrapped here, unlike FormatMinutesOfDay.
                return string.Format(
                    "{0:00}:{1:00} - {2:00}:{3:00} ET  (you: {4} \u2013 {5})",
                    WindowFromMin / 60,
                    WindowFromMin % 60,
                    WindowToMin / 60,
                    WindowToMin % 60,
                    localFrom.ToString("h:mm tt"),
                    localTo.ToString("h:mm tt"));
            }
            catch (Exception ex)
            {
                // A failure produces the placeholder text instead of propagating to the UI caller.
                Print("BuildWindowSummaryText error: " + ex);
                return "-- n/a --";
            }
        }

        // Updates the UI indicator with the current active window
        private void RefreshWindowLabel()
        {
            // Before the popup is built the text element is null, and the call does nothing.
            if (PopupText != null)
                PopupText.Text = FormatTradingWindow();
        }

        /// <summary>
        /// The popup border shows only while the trading window guard is enabled.
        /// </summary>
        private void UpdateWindowVisibility()
        {
            if (PopupBorder != null)
                PopupBorder.Visibility = TradingWindowEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Requires both the hard-lock setting and a running timed lock.
        /// </summary>
        private bool IsHardLockEngaged()
        {
            return LockIsHard && IsTimedLockActive();
        }

        /// <summary>
        /// Drives the header tint that UpdateHardLockBackground applies.
        /// </summary>
        private bool ShouldShowHardLockBackground()
        {
            return IsTrailing && IsHardLockActive();
        }

        // Dims the trade-creation controls while a hard lock applies outside the trading window.
        private void UpdateLockControlStates()
        {
            // This group locks only when the hard-lock setting is on and the current time is
            // outside the trading window.
            bool locked = LockIsHard && IsOutsideTradingWindow();

            // HintElement is also the trading-window toggle (see ApplySettingChanges), so that
            // switch cannot be turned off while the lock holds.
            SetControlLocked(HintElement, locked);
            SetControlLocked(SectionBorderA, locked);
            SetControlLocked(ModeButtonA, locked);
            SetControlLocked(ModeButtonB, locked);
            SetControlLocked(SectionBorderB, locked);
            SetControlLocked(ModeButtonC, locked);
            SetControlLocked(ModeButtonD, locked);

            // SectionElement is the hard-lock toggle itself. It stays disabled while a timed lock
            // or any of the three window locks applies, so the hard lock cannot be switched off
            // during that time.
            bool lockedAccountBlock =
                LockIsHard && (IsTimedLockActive() || IsWindowLocked(0) || IsWindowLocked(1) || IsWindowLocked(2));
            SetControlLocked(SectionElement, lockedAccountBlock);
        }

        private void UpdateUsOpenLockControls()
        {
            // Recomputed from the current state on each call, so the same call also unlocks the
            // controls once the US-open lock ends.
            bool locked = LockIsHard && IsUsOpenLockActive();
            // The switch locks too, so a hard lock can't be left by turning the lock off.
            SetControlLocked(ToolbarLeftBorder, locked);
            // The summary border, save button and close button lock together with the switch.
            SetControlLocked(SummaryBorder, locked);
            SetControlLocked(SaveButton, locked);
            SetControlLocked(CloseButton, locked);
        }

        /// <summary>
        /// The controls lock only under a hard lock during an active news blackout, as decided by
        /// HasActiveNewsLock.
        /// </summary>
        private void UpdateNewsLockControls()
        {
            bool locked = LockIsHard && HasActiveNewsLock();
            // BodyLeftBorder is the news-lock toggle (see ApplySettingChanges), so the news lock
            // cannot be switched off during a blackout.
            SetControlLocked(BodyLeftBorder, locked);
            SetControlLocked(BodyRightBorder, locked);
            SetControlLocked(DecreaseButton, locked);
            SetControlLocked(IncreaseButton, locked);
        }

        /// <summary>
        /// Null elements are skipped. Locking disables input and dims the element to 45% opacity;
        /// unlocking restores both.
        /// </summary>
        private void SetControlLocked(FrameworkElement element, bool locked)
        {
            // Callers pass panel fields that may not exist yet, so a missing element is silently
            // ignored.
            if (element == null) return;
            element.IsEnabled = !locked;
            element.Opacity = locked ? 0.45 : 1.0;
        }

        // Repaints the header background: the hard-lock brush while the hard lock shows, the backdrop otherwise.
        private void UpdateHardLockBackground()
        {
            // Nothing is repainted until the header exists and the indicator is running.
            if (HeaderGrid == null || !IsRunning) return;
            // If no hard-lock brush is set, the backdrop is used even while the lock shows.
            HeaderGrid.Background = ShouldShowHardLockBackground() ? (HardLockBackgroundBrush ?? backdropBrush) : backdropBrush;
        }

        // Reads the persisted guard settings and the account's lock state.
        private void LoadSettings()
        {
            // Each guard's stored values replace the current ones only when its loader reports
            // success, so unsaved guards keep their current or default values.
            try
            {
                bool enabled;
                int startMin;
                int endMin;
                // The trading window is applied as a unit: enabled flag, start and end minute of
                // day.
                if (LoadTradingWindow(out enabled, out startMin, out endMin))
                {
                    TradingWindowEnabled = enabled;
                    WindowFromMin = startMin;
                    WindowToMin = endMin;
                }

                bool usOpenEnabled;
                int usOpenDur;
                // The US-open lock's enabled flag and duration in minutes are taken together.
                if (LoadUsOpenLock(out usOpenEnabled, out usOpenDur))
                {
                    UsOpenLockEnabled = usOpenEnabled;
                    UsOpenLockDurationMin = usOpenDur;
                }

                bool newsEnabled;
                int newsWindowMin;
                // Unlike the other guards, a missing news-lock record is written back with the
                // current values, so later loads find one.
                if (LoadNewsLock(out newsEnabled, out newsWindowMin))
                {
                    NewsAlertLockEnabled = newsEnabled;
                    NewsAlertLockWindowMinutes = newsWindowMin;
                }
                else
                {
                    // Sync back to defaults if no saved state found
                    SaveNewsLock(NewsAlertLockEnabled, NewsAlertLockWindowMinutes);
                }

                bool hard;
                // If no hard-lock flag is stored, LockIsHard keeps its current value.
                if (LoadHardLockFlag(out hard))
                    LockIsHard = hard;

                // In playback the guard settings above still apply, but the timed lock is cleared
                // and the account record is not read.
                if (IsPlaybackConnected())
                {
                    LockUntil = DateTime.MinValue;
                    return;
                }

                // The rest depends on the account field; with no account, the timed lock, override
                // flag and remembered account name are all cleared.
                Account target = account;
                if (target == null)
                {
                    LockUntil = DateTime.MinValue;
                    IsBreakEven = false;
                    ActiveSymbol = null;
                    return;
                }

                // Reset override state if the account changed
                if (!string.Equals(target.Name, ActiveSymbol, StringComparison.OrdinalIgnoreCase))
                {
                    // ActiveSymbol holds the name of the last account loaded. The names are
                    // compared case-insensitively, and switching accounts clears that account's
                    // lock and override before the new record is read.
                    ActiveSymbol = target.Name;
                    IsBreakEven = false;
                    LockUntil = DateTime.MinValue;
                }

                DateTime restored;
                bool activeDca;
                bool overriddenFlag;
                // The record yields the lock end time, a DCA flag and the override flag; only the
                // end time and override flag are used here.
                if (ReadLockRecord(target, out restored, out activeDca, out overriddenFlag))
                {
                    // A persisted lock that has since expired is treated as cleared.
                    if (restored > DateTime.MinValue && GetCurrentTime() >= restored)
                    {
                        // The expired lock is rewritten as cleared with the DCA flag off, while
                        // the override flag is preserved.
                        SaveAccountLock(target, DateTime.MinValue, false, overriddenFlag);
                        restored = DateTime.MinValue;
                    }

                    // MinValue means no timed lock; RefreshTimeSlotHighlight and the timed-lock
                    // checks compare against it.
                    LockUntil = restored;
                    IsBreakEven = overriddenFlag;
                }
                else
                {
                    LockUntil = DateTime.MinValue;
                    IsBreakEven = false;
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves whatever fields were already assigned above in place.
                Print("EnsureLoaded/LoadAll error" + BuildLogPrefix() + " | " + ex);
            }
        }

        /// <summary>
        /// Formats a minute count as HH:mm after wrapping it into one day.
        /// </summary>
        private static string FormatMinutesOfDay(int minutes)
        {
            // Adding 1440 before the second modulo folds negatives into range: -30 becomes 1410
            // (23:30), and 1500 becomes 60 (01:00).
            int normalized = (minutes % 1440 + 1440) % 1440;
            return string.Format("{0:00}:{1:00}", normalized / 60, normalized % 60);
        }

        /// <summary>
        /// Draws a toggle as a bordered track whose child border is the knob. Elements that are not
        /// Borders are ignored.
        /// </summary>
        private void SetToggleVisual(FrameworkElement element, bool on)
        {
            Border track = element as Border;
            if (track == null) return;
            // On means the on brush with the knob to the right; off means the off brush with the
            // knob to the left.
            track.Background = on ? onBrush : offBrush;
            Border knob = track.Child as Border;
            if (knob != null)
                knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        /// <summary>
        /// Reloads all guard settings and updates only the UI pieces whose values differ from
        /// before the reload.
        /// </summary>
        private void ApplySettingChanges()
        {
            // Nothing runs in playback or before the panel has been built, since HintElement is
            // one of its controls.
            if (IsPlaybackConnected() || HintElement == null) return;

            // Snapshot saved settings to detect changes and avoid unnecessary redraws
            bool oldTradingWindowEnabled = TradingWindowEnabled;
            // These copies are compared against the reloaded values below; every setting that
            // drives a panel row needs a copy here to be detected.
            int oldWindowFromMin = WindowFromMin;
            int oldWindowToMin = WindowToMin;
            bool oldLockIsHard = LockIsHard;
            bool oldUsOpenLockEnabled = UsOpenLockEnabled;
            int oldUsOpenLockDurationMin = UsOpenLockDurationMin;
            bool oldNewsAlertLockEnabled = NewsAlertLockEnabled;
            int oldNewsAlertLockWindowMinutes = NewsAlertLockWindowMinutes;
            bool oldMaxDailyLossEnabled = MaxDailyLossEnabled;
            double oldMaxDailyLossUsd = MaxDailyLossUsd;
            bool oldDailyTargetEnabled = DailyTargetEnabled;
            double oldDailyTargetUsd = DailyTargetUsd;
            bool oldDcaProtectionEnabled = DcaProtectionEnabled;
            int oldMaxPositionContracts = MaxPositionContracts;
            int oldMaxDcaAddsPerTrade = MaxDcaAddsPerTrade;
            bool oldTradePerLossLimitEnabled = TradePerLossLimitEnabled;
            double oldTradePerLossLimitUsd = TradePerLossLimitUsd;

            try
            {
                // If LoadSettings throws, the method stops here with no UI updates. The other
                // loaders below each log their failure and let the refresh continue.
                LoadSettings();
            }
            catch (Exception ex)
            {
                Print("LoadTradingWindowState error" + BuildLogPrefix() + " | " + ex);
                return;
            }

            try
            {
                // Later loaders may overwrite values set by earlier ones, so their order decides
                // which value wins.
                ApplyAdminConfig();
            }
            catch (Exception ex)
            {
                Print("LoadProtectionGuardsState error" + BuildLogPrefix() + " | " + ex);
            }

            try
            {
                LoadRiskSettings();
            }
            catch (Exception ex)
            {
                Print("LoadSessionGuardsState error" + BuildLogPrefix() + " | " + ex);
            }

            try
            {
                ReloadSettings();
            }
            catch (Exception ex)
            {
                Print("LoadStrategyEngineState error" + BuildLogPrefix() + " | " + ex);
            }

            // The doubles below are compared with exact equality, so any change to a stored amount
            // counts as a change.
            bool tradingWindowChanged = TradingWindowEnabled != oldTradingWindowEnabled ||
                                        WindowFromMin != oldWindowFromMin ||
                                        WindowToMin != oldWindowToMin;
            if (tradingWindowChanged)
            {
                // Updates the toggle, both time labels, popup visibility, window label and row
                // highlight together.
                SetToggleVisual(HintElement, TradingWindowEnabled);
                if (SectionTextA != null)
                    SectionTextA.Text = FormatMinutesOfDay(WindowFromMin);
                if (SectionTextB != null)
                    SectionTextB.Text = FormatMinutesOfDay(WindowToMin);
                UpdateWindowVisibility();
                RefreshWindowLabel();
                // The row is highlighted while the trading window guard is enabled.
                AnimateLockHighlight(PanelBorderB, PanelGridB, TradingWindowEnabled);
            }

            bool hardLockChanged = LockIsHard != oldLockIsHard;
            if (hardLockChanged)
            {
                // The hard-lock toggle, its row and the header background follow LockIsHard.
                SetToggleVisual(SectionElement, LockIsHard);
                AnimateLockHighlight(PanelBorderA, PanelGridA, LockIsHard);
                UpdateHardLockBackground();
            }

            bool usOpenChanged = UsOpenLockEnabled != oldUsOpenLockEnabled ||
                                 UsOpenLockDurationMin != oldUsOpenLockDurationMin;
            if (usOpenChanged)
            {
                // The toggle and the minute count shown for the US-open lock.
                SetToggleVisual(ToolbarLeftBorder, UsOpenLockEnabled);
                if (SummaryText != null)
                    SummaryText.Text = UsOpenLockDurationMin.ToString();
                AnimateLockHighlight(ToolbarBorder, ToolbarGrid, UsOpenLockEnabled);
            }

            bool newsAlertChanged = NewsAlertLockEnabled != oldNewsAlertLockEnabled ||
                                    NewsAlertLockWindowMinutes != oldNewsAlertLockWindowMinutes;
            if (newsAlertChanged)
            {
                // The news toggle and its window size in minutes.
                SetToggleVisual(BodyLeftBorder, NewsAlertLockEnabled);
                if (HintText != null)
                    HintText.Text = NewsAlertLockWindowMinutes.ToString();
                AnimateLockHighlight(ToolbarRightBorder, BodyGrid, NewsAlertLockEnabled);

                // News state is refreshed only when the lock ends up enabled; disabling it does
                // not reload news.
                if (NewsAlertLockEnabled)
                    UpdateNewsState();
            }

            // Trade-creation locking depends on both the window and LockIsHard, so either change
            // needs it recomputed.
            if (tradingWindowChanged || hardLockChanged)
            {
                UpdateLockControlStates();
            }

            // The US-open and news control locks both include LockIsHard, so they are recomputed
            // when it flips.
            if (hardLockChanged)
            {
                UpdateUsOpenLockControls();
                UpdateNewsLockControls();
            }

            bool maxDailyLossChanged = MaxDailyLossEnabled != oldMaxDailyLossEnabled ||
                                       MaxDailyLossUsd != oldMaxDailyLossUsd;
            if (maxDailyLossChanged)
            {
                // Each risk guard gets its toggle, value display and row highlight refreshed only
                // when it changed.
                SetToggleVisual(RangeBorder, MaxDailyLossEnabled);
                RefreshDailyLossDisplay();
                AnimateLockHighlight(LeftBorder, LeftGrid, MaxDailyLossEnabled);
            }

            bool dailyTargetChanged = DailyTargetEnabled != oldDailyTargetEnabled ||
                                      DailyTargetUsd != oldDailyTargetUsd;
            if (dailyTargetChanged)
            {
                SetToggleVisual(TickBorder, DailyTargetEnabled);
                RefreshDailyTargetDisplay();
                AnimateLockHighlight(RightBorder, RightGrid, DailyTargetEnabled);
            }

            // Only the enabled flag is tracked for DCA protection; the status badge and the adds
            // display both depend on it.
            bool dcaProtectionChanged = DcaProtectionEnabled != oldDcaProtectionEnabled;
            if (dcaProtectionChanged)
            {
                SetToggleVisual(PnlBorder, DcaProtectionEnabled);
                RefreshDcaStatus();
                RefreshDcaAddsDisplay();
                AnimateLockHighlight(CenterBorder, CenterGrid, DcaProtectionEnabled);
            }

            // A limit of zero or less means the Max Position guard is off (see
            // TryGetPositionLimitBlock).
            bool maxPositionChanged = MaxPositionContracts != oldMaxPositionContracts;
            if (maxPositionChanged)
            {
                RefreshPositionLimitDisplay();
            }

            bool maxDcaAddsChanged = MaxDcaAddsPerTrade != oldMaxDcaAddsPerTrade;
            if (maxDcaAddsChanged)
            {
                RefreshDcaAddsDisplay();
            }

            bool tradePerLossLimitChanged = TradePerLossLimitEnabled != oldTradePerLossLimitEnabled ||
                                            TradePerLossLimitUsd != oldTradePerLossLimitUsd;
            if (tradePerLossLimitChanged)
            {
                SetToggleVisual(AskBorder, TradePerLossLimitEnabled);
                RefreshTradeLossDisplay();
            }

            // The active-guards badge counts every guard, so any change above triggers its
            // rebuild.
            bool anyGuardChanged = tradingWindowChanged || hardLockChanged || usOpenChanged || newsAlertChanged ||
                                   maxDailyLossChanged || dailyTargetChanged || dcaProtectionChanged ||
                                   maxPositionChanged || maxDcaAddsChanged || tradePerLossLimitChanged;
            if (anyGuardChanged)
            {
                RefreshLockSummary();
            }

            if (VerboseLog && anyGuardChanged)
            {
                // Logged only with VerboseLog on and only when something changed.
                Print($"TwoGuard/Panel{BuildLogPrefix()}: ApplyBufferState diff applied pos=[{tradingWindowChanged}] rul=[{hardLockChanged}] usOpen=[{usOpenChanged}] news={newsAlertChanged}");
            }
        }

        /// <summary>
        /// Prefixes the message and never lets a Print failure escape to the caller.
        /// </summary>
        private void PrintMessage(string message)
        {
            try
            {
                Print("[HARD_LOCK] " + message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs a lock change to the output window and the NinjaScript log. When a key is given, it
        /// also appends a line to the persisted log store under that key.
        /// </summary>
        private void NotifyLockChange(string key, Account account, string message)
        {
            // Log to NinjaTrader Output window
            PrintMessage(message);

            // Also log to NinjaScript log for system-wide visibility
            try
            {
                // Failures in this log call are swallowed, so the persisted log below is still
                // attempted.
                NinjaTrader.NinjaScript.NinjaScript.Log(
                    "[HARD_LOCK] " + message,
                    NinjaTrader.Cbi.LogLevel.Information
                );
            }
            catch
            {
                // Silently ignore if logging fails
            }

            // With a null or empty key, only the two log outputs above happen.
            if (string.IsNullOrEmpty(key))
                return;

            // The stored line reads "instrument | account=name | message", with "unknown" when no
            // account is passed.
            string entry = Instrument.FullName
                         + " | account=" + (account != null ? account.Name : "unknown")
                         + " | " + message;
            try
            {
                // The append runs inside TriggerCustomEvent, that is, in the script's event
                // context rather than directly on the calling thread.
                TriggerCustomEvent(_ => HardLockPersistLogStore.AppendLine(key, entry), null);
            }
            catch (Exception ex)
            {
                Print("[HARD_LOCK] TriggerCustomEvent exception: " + ex.Message);
            }
        }

        // Compares a value with the override threshold; a threshold of zero or less always counts as beyond.
        private bool IsBeyondThreshold(bool isProfit, double equity)
        {
            // Profit checks compare against the bid value and loss checks against the ask value.
            double threshold = isProfit ? GetBidPrice() : GetAskPrice();
            // For example, with isProfit true and a bid value of 100, an equity of 90 counts as
            // beyond and 110 does not.
            if (threshold <= 0.0) return true;
            return isProfit ? equity < threshold : equity > threshold;
        }

        // Flattens the account's position on this instrument, if there is one.
        private void FlattenInstrumentPosition(Account account)
        {
            // Any error while reading positions or flattening is logged and swallowed.
            try
            {
                // Only this instrument's position matters, and a flat one means no order is sent.
                Position position = account.Positions.FirstOrDefault(IsPositionOnInstrument);
                if (position == null || position.MarketPosition == MarketPosition.Flat)
                    return;

                // Flattens this chart's instrument on the given account only.
                account.Flatten(new[] { Instrument });
            }
            catch (Exception ex)
            {
                Print("[HARD_LOCK] FlattenActiveOrders error: " + ex.Message);
            }
        }

        // Checks if a DCA add into a losing position should be blocked
        private bool TryGetDcaBlock(MarketPosition side, out string blockReason)
        {
            // Returns true with a reason when the add is refused. A false result with a null
            // reason lets the order through.
            blockReason = null;

            // With no account, no position, a flat position or an order on the opposite side, the
            // order is not an add and passes.
            Account acct = FindAccount();
            if (acct == null)
                return false;

            Position position = acct.Positions.FirstOrDefault(IsPositionOnInstrument);
            if (position == null || position.MarketPosition == MarketPosition.Flat)
                return false;

            // Only orders on the same side as the open position count as averaging.
            if (position.MarketPosition != side)
                return false;

            // Without a usable price the loss cannot be measured, so the add is allowed.
            double currentPrice = ResolveMarkPrice(position.MarketPosition == MarketPosition.Long);
            if (currentPrice <= 0)
                return false;

            double unrealizedPnL = position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, currentPrice);
            // Adds to a break-even or winning position always pass and are not counted.
            if (unrealizedPnL >= 0)
                return false;

            string sideText = position.MarketPosition == MarketPosition.Long ? "Long" : "Short";
            // With protection on, every losing add is refused, whatever the add count.
            if (DcaProtectionEnabled)
            {
                blockReason = "Averaging down blocked: " + sideText + " position is in loss ($" + unrealizedPnL.ToString("0.00") + ")";
                return true;
            }

            // With protection off, losing adds are capped. For MaxDcaAddsPerTrade = 2, the first
            // two pass (count 0 to 1, then 1 to 2) and the third is refused. A cap of zero or less
            // refuses every losing add.
            if (DcaAddCount >= MaxDcaAddsPerTrade)
            {
                blockReason = "Max DCA adds reached: " + DcaAddCount + " / " + MaxDcaAddsPerTrade + "\n" + sideText + " position is in loss ($" + unrealizedPnL.ToString("0.00") + ")";
                return true;
            }

            // Each call that passes a losing add counts it, so this must run once per real order
            // attempt.
            DcaAddCount++;
            return false;
        }

        // Shows the "Edited!" flash on the DCA badge for two seconds.
        private void StartDcaFlash()
        {
            // RefreshDcaStatus shows the flash while dcaFlashUntil is in the future. Nothing here
            // redraws it when the two seconds pass; a later refresh does.
            dcaFlashUntil = DateTime.Now.AddSeconds(2);
            RefreshDcaStatus();
        }

        private void RefreshDcaStatus()
        {
            if (PnlText == null)
                return;

            // The flash takes precedence over the normal enabled or disabled text.
            if (dcaFlashUntil > DateTime.Now)
            {
                PnlText.Text = "✏️ Edited!";
                PnlText.Foreground = new SolidColorBrush(Color.FromRgb(224, 90, 90));
            }
            else
            {
                PnlText.Text = DcaProtectionEnabled ? "[empty]" : "Disabled";
                PnlText.Foreground = new SolidColorBrush(Color.FromRgb(150, 154, 172));
            }

            // Uses the account field, falling back to FindAccount when it is not set.
            Account acct = account ?? FindAccount();
            Position position = acct == null ? null : acct.Positions.FirstOrDefault(IsPositionOnInstrument);
            bool flat = position == null || position.MarketPosition == MarketPosition.Flat;
            // PnlBorder is the DCA protection toggle, so it cannot be changed while a position is
            // open.
            SetControlLocked(PnlBorder, !flat);

            // Track the signed position size to reset or reduce the add counter.
            if (flat && !wasFlat)
                DcaAddCount = 0;
            // wasFlat carries this call's flatness into the next call. The reset above therefore
            // happens once, on the first refresh that finds the position flat.
            wasFlat = flat;

            // Long positions are positive and short ones negative, so a reversal shows up as a
            // sign change.
            int signedQuantity = flat ? 0 : (position.MarketPosition == MarketPosition.Long ? position.Quantity : -position.Quantity);
            // A sign change against the previous signed size restarts the add count. This covers a
            // reversal, or a new position after DcaLastSignedQuantity was 0. Going flat is left to the
            // flat check above.
            if (signedQuantity == 0 || Math.Sign(signedQuantity) != Math.Sign(DcaLastSignedQuantity))
            {
                if (signedQuantity != 0)
                    DcaAddCount = 0;
            }
            else if (Math.Abs(signedQuantity) < Math.Abs(DcaLastSignedQuantity))
            {
                DcaAddCount = Math.Max(0, DcaAddCount - (Math.Abs(DcaLastSignedQuantity) - Math.Abs(signedQuantity)));
            }
            // Stored so the next refresh can compare against this size.
            DcaLastSignedQuantity = signedQuantity;

            RefreshDcaAddsDisplay();
        }

        private void RefreshDcaAddsDisplay()
        {
            // Shows the configured cap of DCA adds per trade.
            if (BidText != null) BidText.Text = MaxDcaAddsPerTrade.ToString();
            // While DCA protection is on, TryGetDcaBlock refuses losing adds before the cap is
            // checked, so the cap control is locked.
            SetControlLocked(BidBorder, DcaProtectionEnabled);
        }

        private void RefreshTradeLossDisplay()
        {
            // If the main text element is missing, nothing is updated, including the highlight.
            if (AskText == null)
                return;

            // Amounts are rounded to whole dollars for display.
            AskText.Text = "$ " + TradePerLossLimitUsd.ToString("0");
            if (VolumeText != null)
                VolumeText.Text = TradePerLossLimitUsd.ToString("0");

            AnimateLockHighlight(SpreadBorder, PriceLadderGrid, TradePerLossLimitEnabled);
        }

        // Checks if an order would push the position beyond the Max Position Guard
        private bool TryGetPositionLimitBlock(MarketPosition side, int quantity, out string blockReason)
        {
            // Returns true with a reason when the order would leave the position above the cap.
            blockReason = null;
            // A cap of zero or less, or a non-positive quantity, never blocks.
            if (MaxPositionContracts <= 0)
                return false;
            if (quantity <= 0)
                return false;

            Account acct = FindAccount();
            if (acct == null)
                return false;

            // A missing or flat position counts as zero; long is positive and short negative.
            Position position = acct.Positions.FirstOrDefault(IsPositionOnInstrument);
            int current = 0;
            if (position != null && position.MarketPosition == MarketPosition.Long)
                current = position.Quantity;
            if (position != null && position.MarketPosition == MarketPosition.Short)
                current = -position.Quantity;

            // Buys add and sells subtract. For example, short 3 with a buy of 5 gives |-3 + 5| =
            // 2, and long 4 with a buy of 2 under a cap of 5 gives 6, which is blocked.
            int delta = side == MarketPosition.Long ? quantity : -quantity;
            int resulting = Math.Abs(current + delta);
            // Any order whose result still exceeds the cap is blocked, including one that shrinks
            // the position.
            if (resulting > MaxPositionContracts)
            {
                blockReason = "Max position guard: " + resulting + " / " + MaxPositionContracts + " Ct";
                return true;
            }
            return false;
        }

        // Shows the "Edited!" flash on the Max Position badge for two seconds.
        private void StartPositionFlash()
        {
            // The flash lasts until positionFlashUntil passes and is cleared by the next refresh
            // after that.
            positionFlashUntil = DateTime.Now.AddSeconds(2);
            RefreshPositionLimitDisplay();
        }

        // Updates the Max Position Guard indicator UI
        private void RefreshPositionLimitDisplay()
        {
            // The right label always shows the raw cap, including zero or negatives.
            if (RightLabel != null)
                RightLabel.Text = MaxPositionContracts.ToString();

            if (LeftLabel == null)
                return;

            // The flash takes priority; otherwise the label reads "Limit: N" for a positive cap or
            // "Disabled".
            if (positionFlashUntil > DateTime.Now)
            {
                LeftLabel.Text = "✏️ Edited!";
                LeftLabel.Foreground = new SolidColorBrush(Color.FromRgb(224, 90, 90));
                LeftLabel.FontWeight = FontWeights.Bold;
            }
            else if (MaxPositionContracts > 0)
            {
                LeftLabel.Text = "Limit: " + MaxPositionContracts;
                LeftLabel.Foreground = new SolidColorBrush(Color.FromRgb(150, 154, 172));
                LeftLabel.FontWeight = FontWeights.Normal;
            }
            else
            {
                LeftLabel.Text = "Disabled";
                LeftLabel.Foreground = new SolidColorBrush(Color.FromRgb(150, 154, 172));
                LeftLabel.FontWeight = FontWeights.Normal;
            }

            // The row is highlighted only while the cap is active, that is, greater than zero.
            AnimateLockHighlight(DividerBorder, DividerGrid, MaxPositionContracts > 0);
        }

        // Builds the Max-Daily-Loss threshold badge; the trigger breakdown lives in its ToolTip.
        private void RefreshDailyLossDisplay()
        {
            // Nothing updates until the badge text exists.
            if (TickText == null)
                return;

            TickText.Text = "$ " + MaxDailyLossUsd.ToString("0");
            // Red while the current account is halted by a loss (halted, not by target), muted otherwise.
            TickText.Foreground = IsCurrentAccountHalted() && !IsCurrentAccountTargetHalted()
                ? new SolidColorBrush(Color.FromRgb(224, 90, 90))
                : new SolidColorBrush(Color.FromRgb(150, 154, 172));

            // Each non-empty name is placed on its own line in the tooltip; an empty list removes
            // the tooltip.
            string[] parts = FilterAccountNames(false);
            TickText.ToolTip = parts.Length != 0 ? "Trip path\n" + string.Join("\n", parts) : null;
        }

        // Builds the Daily-Target badge; the trigger breakdown lives in its ToolTip.
        private void RefreshDailyTargetDisplay()
        {
            // Same layout as the daily-loss badge, coloured by the target halt.
            if (SessionText == null)
                return;

            SessionText.Text = "$ " + DailyTargetUsd.ToString("0");
            SessionText.Foreground = IsCurrentAccountTargetHalted() ? coralBrush : mutedBrush;

            // FilterAccountNames is called with true here and false for the loss badge; the result
            // becomes the tooltip lines.
            string[] parts = FilterAccountNames(true);
            SessionText.ToolTip = parts.Length != 0 ? "Trip path\n" + string.Join("\n", parts) : null;
        }

        // Tints a panel row and fades its control on the row's dispatcher.
        private void AnimateLockHighlight(Border border, FrameworkElement element, bool highlighted)
        {
            // Both the row border and its control must exist, or nothing changes.
            if (border == null || element == null)
                return;

            // A highlighted row gets the meadow brush at full opacity; otherwise it is transparent
            // and its control fades to 55%.
            Brush fill = highlighted ? meadowBrush : Brushes.Transparent;
            double opacity = highlighted ? 1.0 : 0.55;
            Action apply = () =>
            {
                border.Background = fill;
                element.Opacity = opacity;
            };

            // On the border's own UI thread the change applies at once; from any other thread
            // Invoke runs it there and waits for it to finish.
            if (border.Dispatcher.CheckAccess())
            {
                apply();
                return;
            }
            border.Dispatcher.Invoke(apply);
        }

        // Returns a grid holding a 4px accent strip on the left and the card on the right.
        private Grid WrapWithAccentBar(UIElement card, out Border leftBorder)
        {
            // The strip starts transparent; the caller receives it through leftBorder so it can be
            // tinted later.
            leftBorder = new Border()
            {
                Width               = 4,
                Background          = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Stretch
            };
            // The Auto column sizes to the 4px strip, and the star column gives the card the
            // remaining width.
            Grid wrapper = new Grid()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition() { Width = GridLength.Auto },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            // The strip goes into column 0 and the card into column 1.
            Grid.SetColumn(leftBorder, 0);
            wrapper.Children.Add(leftBorder);
            Grid.SetColumn(card, 1);
            wrapper.Children.Add(card);
            return wrapper;
        }

        // Builds the active-guards count badge and its tooltip listing each active guard.
        private void RefreshLockSummary()
        {
            // Every guard in effect adds one line to the list, and the count shown is the number
            // of lines.
            if (HighText == null) return;
            List<string> parts = new List<string>();
            // IsBreakEven is the per-account override flag restored by LoadSettings.
            if (IsBreakEven) parts.Add("Session override");
            if (DcaProtectionEnabled) parts.Add("DCA protection");
            if (MaxDailyLossEnabled) parts.Add("Max Daily Loss");
            if (DailyTargetEnabled) parts.Add("Daily Target");
            if (MaxPositionContracts > 0) parts.Add("Max Position");
            if (TradePerLossLimitEnabled) parts.Add("Max Charge Per Trade");
            if (TradingWindowEnabled) parts.Add("Trading Window");
            if (UsOpenLockEnabled) parts.Add("US Open Lock");
            if (NewsAlertLockEnabled) parts.Add("News Alert Lock");
            // A running timed lock adds a line with the time left until LockUntil.
            if (IsTimedLockActive()) parts.Add("Locked (" + FormatDuration(LockUntil - GetCurrentTime()) + " left)");
            int active = parts.Count;
            HighText.Text = active + " active";
            // "Active: " precedes the first entry, and the following entries each start on a new
            // line.
            HighText.ToolTip = active > 0
                ? "Active: " + string.Join("\n", parts)
                : "No protection guards active";
            // The compact badge shows the same count and tooltip, and hides its border when
            // nothing is active.
            if (LowText != null)
            {
                bool any = active > 0;
                if (OpenText != null) OpenText.Text = active.ToString();
                if (HighBorder != null)
                    HighBorder.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
                LowText.ToolTip = HighText.ToolTip;
            }
            // This border shows whenever the hard-lock setting is on, whether or not a lock is
            // currently running.
            if (OpenBorder != null)
            {
                OpenBorder.Visibility = LockIsHard ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // Highlights the selected lock-duration button while a lock is running.
        private void RefreshTimeSlotHighlight()
        {
            // The duration buttons are assumed to exist together, so only the first is tested.
            if (ShortButton == null) return;

            // A lock is running only while LockUntil is set and still in the future.
            bool locked = LockUntil > DateTime.MinValue && GetCurrentTime() < LockUntil;
            // With no running lock the selection resets to -1, so no button stays highlighted
            // after the lock ends.
            if (!locked)
                lockDurationIndex = -1;

            SolidColorBrush selectedBrush = new SolidColorBrush(Color.FromRgb(70, 90, 140));
            SolidColorBrush normalBrush = new SolidColorBrush(Color.FromRgb(42, 46, 62));
            // Indexes 0 to 3 map to the four duration buttons in order.
            ShortButton.Background = lockDurationIndex == 0 ? selectedBrush : normalBrush;
            LongButton.Background = lockDurationIndex == 1 ? selectedBrush : normalBrush;
            ExitButton.Background = lockDurationIndex == 2 ? selectedBrush : normalBrush;
            ReverseAllButton.Background = lockDurationIndex == 3 ? selectedBrush : normalBrush;
            AnimateLockHighlight(MarkerBorder, MarkerElement, locked);
        }

        /// <summary>
        /// Returns the account's realized P&amp;L as read by ReadRealizedPnl, or 0 when there is no
        /// account or the read fails.
        /// </summary>
        private double GetAccountEquity(Account acct)
        {
            if (acct == null)
                return 0;

            try
            {
                return ReadRealizedPnl(acct);
            }
            catch (Exception ex)
            {
                Print("GetAccountEquity error: " + ex);
                return 0;
            }
        }

        /// <summary>
        /// True if any of the account's positions is not flat. No account, or any exception while
        /// reading, gives false.
        /// </summary>
        private bool HasOpenPositions(Account acct)
        {
            if (acct == null)
                return false;

            try
            {
                return acct.Positions.Any(DelegateCache.Instance.IsNotFlat);
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
