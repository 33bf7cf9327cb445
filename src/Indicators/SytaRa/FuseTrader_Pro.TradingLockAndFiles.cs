/*
 * Decides whether the chart's order buttons can be used, and keeps the settings behind that
 * decision in small pipe-separated text files under the platform's user data folder. RefreshState
 * is the hub. It can reload the account and settings, then asks ShouldBlockTrading for the lock
 * verdict, stores it in IsTrailing, enables or disables actionButtons and repaints the status
 * buttons through UpdateStatusButton. ToggleLock turns a manual lock on or off and saves it per
 * account. On unlock it also stamps the active time-window locks through RecordLockTimes, so soft
 * window locks can be traded through until the stamps expire. The Save and Load helpers defined
 * here, apart from SaveText and LoadText, take the shared fileLock, and their writers go through a
 * ".tmp" file that is then moved into place, while SyncChartControls and HideChartButtons adapt
 * the docked chart trader panel around these controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.Indicators.SytaRa
{
    public partial class FuseTrader_Pro : Indicator
    {
        /// <summary>
        /// Copies values from the native chart trader controls into this indicator's own controls,
        /// and never writes the other way. Each block runs only when its target control exists and
        /// suppressSync is clear. Each block swallows its own exceptions, so one failed lookup does
        /// not stop the rest.
        /// </summary>
        private void SyncChartControls()
        {
            // Keep our custom combos loosely synced with the docked account
            // selector and sizing box.
            var inputValidator = new IntegerInputValidator();
            // The validator's IsValidIntegerInput is the predicate used further down to pick the
            // native quantity text box when no QuantityUpDown is found.
            inputValidator.Owner = this;
            try
            {
                if (StatusText != null)
                {
                    // StatusText and CountText both show the instrument's full name, or "--" when
                    // no instrument is set.
                    try { StatusText.Text = Instrument?.FullName ?? "--"; } catch { }
                }
                if (CountText != null)
                {
                    try { CountText.Text = Instrument?.FullName ?? "--"; } catch { }
                }

                if (TimeInForceCombo != null && !suppressSync) {
                    try {
                        // The native time-in-force combo is found by the predicate on
                        // DelegateCache.Instance and matched by index, not by item text, so both
                        // combos must list the same choices in the same order. The count check
                        // keeps the copied index inside this combo's items.
                        var nativeCombo = AllOfType<ComboBox>(chartTrader).FirstOrDefault(DelegateCache.Instance.IsTimeInForceCombo);
                        if (nativeCombo != null && TimeInForceCombo.SelectedIndex != nativeCombo.SelectedIndex && nativeCombo.SelectedIndex < TimeInForceCombo.Items.Count) {
                            // suppressSync is raised around each programmatic change, so any code
                            // that reads it while the change runs, including the checks at the top
                            // of each block here, can tell that the change came from this sync.
                            suppressSync = true;
                            TimeInForceCombo.SelectedIndex = nativeCombo.SelectedIndex;
                            suppressSync = false;
                        }
                    } catch { }
                }

                if (QuantityCombo != null && !suppressSync) {
                    try {
                        Window win = Window.GetWindow(ChartControl.Parent);
                        // The chart's account comes from the window's account selector, looked up
                        // by element name. When the window or selector is missing, chartAccount
                        // stays null and only the list refresh below happens.
                        var accSel = (win == null ? null : win.FindFirst("ChartWindowLevelUserControlAccount")) as AccountSelector;
                        Account chartAccount = accSel == null ? null : accSel.SelectedAccount;

                        List<string> discovered = new List<string>();
                        // Account.All is locked while it is enumerated. Only connected accounts
                        // are listed, each display name once, with Name used when DisplayName is
                        // null, so two accounts sharing a display name become a single entry.
                        lock (Account.All) {
                            var seen = new HashSet<string>();
                            foreach (Account a in Account.All) {
                                if (a.Connection == null || a.Connection.Status != ConnectionStatus.Connected) continue;
                                string nm = a.DisplayName ?? a.Name;
                                if (seen.Add(nm)) discovered.Add(nm);
                            }
                        }
                        // Sorting makes the item order independent of the order of Account.All.
                        discovered.Sort();

                        // The list is rebuilt only when the number of connected accounts differs
                        // from the current item count, and an empty result leaves the existing
                        // items in place. Example: items A and B with connected accounts A, B and
                        // C rebuilds to three entries.
                        if (discovered.Count > 0 && QuantityCombo.Items.Count != discovered.Count) {
                            QuantityCombo.Items.Clear();
                            foreach (string nm in discovered) QuantityCombo.Items.Add(nm);
                        }

                        if (chartAccount != null && !suppressSync) {
                            string chartAccountName = chartAccount.DisplayName ?? chartAccount.Name;
                            // Selection follows the chart's account by name. If that name is not
                            // among the items, the current selection is kept.
                            int idx = QuantityCombo.Items.IndexOf(chartAccountName);
                            if (idx >= 0 && QuantityCombo.SelectedIndex != idx) {
                                suppressSync = true;
                                QuantityCombo.SelectedIndex = idx;
                                suppressSync = false;
                            }
                        }
                    } catch { }

                    if (SortCombo != null && !suppressSync) {
                        try {
                            // SortCombo is kept as a copy of QuantityCombo. Items are compared one
                            // by one with object.Equals and replaced only on a difference, then
                            // the selected index is copied, which can be -1 when nothing is
                            // selected.
                            bool sameItems = SortCombo.Items.Count == QuantityCombo.Items.Count;
                            for (int i = 0; sameItems && i < QuantityCombo.Items.Count; i++)
                                sameItems = object.Equals(SortCombo.Items[i], QuantityCombo.Items[i]);
                            suppressSync = true;
                            try {
                                if (!sameItems) {
                                    SortCombo.Items.Clear();
                                    foreach (object nm in QuantityCombo.Items) SortCombo.Items.Add(nm);
                                }
                                if (SortCombo.SelectedIndex != QuantityCombo.SelectedIndex)
                                    SortCombo.SelectedIndex = QuantityCombo.SelectedIndex;
                            } finally { suppressSync = false; }
                        } catch { suppressSync = false; }
                    }
                }

                if (quantityBox != null && !suppressSync)
                {
                    try
                    {
                        // The first QuantityUpDown under the chart trader wins, and its Value is
                        // copied as text. Without one, the first text box whose text passes
                        // IsValidIntegerInput is used instead.
                        var syncedQuantity = AllOfType<QuantityUpDown>(chartTrader).FirstOrDefault();
                        if (syncedQuantity != null)
                        {
                            string nt8Quantity = syncedQuantity.Value.ToString();
                            if (quantityBox.Text != nt8Quantity)
                            {
                                // If this assignment throws, the catch below clears suppressSync
                                // again. A flag left set would skip every later sync block,
                                // because each one checks it first.
                                suppressSync = true;
                                quantityBox.Text = nt8Quantity;
                                suppressSync = false;
                            }
                        }
                        else
                        {
                            var syncedTextBox = AllOfType<TextBox>(chartTrader).FirstOrDefault(inputValidator.IsValidIntegerInput);
                            if (syncedTextBox != null && quantityBox.Text != syncedTextBox.Text)
                            {
                                suppressSync = true;
                                quantityBox.Text = syncedTextBox.Text;
                                suppressSync = false;
                            }
                        }
                    }
                    catch { suppressSync = false; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Hides chart trader buttons whose content text exactly matches an entry in
        /// hiddenButtonLabels. Buttons with empty content are ignored. When two buttons share a
        /// label, only the last one found stays in the map and is collapsed.
        /// </summary>
        private void HideChartButtons()
        {
            if (chartTrader == null)
                return;

            var buttonsByLabel = new Dictionary<string, Button>();
            foreach (Button button in AllOfType<Button>(chartTrader))
            {
                string text = button.Content?.ToString() ?? "";
                if (!string.IsNullOrEmpty(text))
                    buttonsByLabel[text] = button;
            }

            foreach (string label in hiddenButtonLabels)
            {
                if (buttonsByLabel.ContainsKey(label))
                    buttonsByLabel[label].Visibility = Visibility.Collapsed;
            }

            // The "Exit in" button serves as an anchor. Every row of its nearest Grid ancestor is
            // set to Auto, so rows whose buttons were collapsed shrink. HeaderGrid is excluded, so
            // its own row sizes are left alone.
            if (buttonsByLabel.ContainsKey("Exit in"))
            {
                DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(buttonsByLabel["Exit in"]);
                // Walks up the visual tree until a Grid is found. If the root is passed without
                // one, g is null and nothing is changed.
                while (parent != null && !(parent is Grid))
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);

                Grid g = parent as Grid;
                if (g != null && g != HeaderGrid) {
                    foreach (RowDefinition rd in g.RowDefinitions)
                        rd.Height = GridLength.Auto;
                }
            }
        }

        /// <summary>
        /// Tags log lines with this instance's hash code as eight upper-case hex digits, followed
        /// by the instrument name. Example: a hash code of 255 gives "000000FF|" and then the name.
        /// </summary>
        private string BuildLogPrefix()
        {
            return GetHashCode().ToString("X8") + "|" +
                   (Instrument?.FullName ?? "(no instrument)");
        }

        private void ToggleLock()
        {
            // Presses within 400 ms of the last completed toggle are ignored. lastRunUtc is only
            // set after the hard-lock check, so a refused press does not restart this window.
            if ((DateTime.UtcNow - lastRunUtc).TotalMilliseconds < 400)
            {
                if (VerboseLog) Print("FuseTrader Pro: stamp debounce skip (chart=" + BuildLogPrefix());
                return;
            }

            // Reloads the account and settings first so IsTrailing reflects the current verdict,
            // which decides the direction of the toggle. The account is captured so the save and
            // the stamp below use the same one.
            RefreshState(true);
            var curAcct = account;
            // A lock that counts as hard, or an account halt, cannot be released here. The press
            // is refused and nothing is saved.
            if (IsTrailing && IsHardLockActive()) {
                Print("FuseTrader Pro: stamp blocked (locked-to-lockout) for chart=" + BuildLogPrefix());
                return; // keep stamp intact while locked out
            }

            lastRunUtc = DateTime.UtcNow;

            // Unlocking clears the manual flag and the timed lock. It then removes the account's
            // line from the lock file, since MinValue with both flags false is the removal case in
            // SaveAccountLock. Last, it stamps the window locks active right now, so
            // IsWindowLocked lets each soft window lock be traded through until its stamp runs
            // out.
            if (IsTrailing) {
                IsBreakEven = false;
                LockUntil = DateTime.MinValue;
                SaveAccountLock(curAcct, DateTime.MinValue, false, false);
                RecordLockTimes(curAcct);
            } else {
                // Locking sets the manual flag and saves it with the current LockUntil. With no
                // timed lock, LockUntil is MinValue, whose Ticks are 0, so the saved record reads
                // like "NAME|0|0|1".
                IsBreakEven = true;
                SaveAccountLock(curAcct, LockUntil, false, true);
            }

            // Recomputes without reloading, so the buttons and status text pick up the flags just
            // changed.
            RefreshState(false);
            if (VerboseLog) Print("FuseTrader Pro: stamp complete chart=" + BuildLogPrefix() + " account=" + (curAcct != null ? curAcct.Name : "(none)") + " enabled=" + IsTrailing + " mirror=" + IsBreakEven);
        }

        /// <summary>
        /// Slots in the per-account array follow the index used by IsWindowLocked: 0 is the trading
        /// window, 1 the lock tested by IsUsOpenLockActive, 2 the lock tested by HasActiveNewsLock.
        /// Only the slots whose lock is active now are written. The others keep their older value
        /// or DateTime.MinValue, which is never in the future. lockTimes is keyed by account Name
        /// and shared by every instance in the process under fileLock.
        /// </summary>
        private void RecordLockTimes(Account acct) {
            if (acct == null || string.IsNullOrEmpty(acct.Name)) return;

            var now = DateTime.Now;
            lock (fileLock) {
                DateTime[] arr;
                if (!lockTimes.TryGetValue(acct.Name, out arr)) {
                    arr = new DateTime[3];
                    lockTimes[acct.Name] = arr;
                }

                // The trading-window stamp lasts until the next window start from NextResetTime,
                // so trading outside the window stays allowed up to the next opening.
                if (IsOutsideTradingWindow())
                    arr[0] = NextResetTime(now);

                // The other two stamps last for the remaining time each lock reports at this
                // moment. Local DateTime.Now is used here, matching the comparison in
                // HasTradeThroughStamp.
                if (IsUsOpenLockActive())
                    arr[1] = now + GetUsOpenLockRemaining();

                if (HasActiveNewsLock())
                    arr[2] = now + GetNewsLockRemaining();
            }
        }

        /// <summary>
        /// True while the stamp at index for this account lies in the future. False when there is
        /// no account, no name, or no array recorded yet.
        /// </summary>
        private static bool HasTradeThroughStamp(Account acct, int index) {
            if (acct == null || string.IsNullOrEmpty(acct.Name))
                return false;

            lock (fileLock) {
                DateTime[] arr;
                return lockTimes.TryGetValue(acct.Name, out arr) && DateTime.Now < arr[index];
            }
        }

        /// <summary>
        /// Index 1 maps to the lock tested by IsUsOpenLockActive, index 0 to the trading window,
        /// and any other index to the lock tested by HasActiveNewsLock. A playback connection turns
        /// all three off. The check always uses the account field, not a parameter.
        /// </summary>
        private bool IsWindowLocked(int index) {
            if (IsPlaybackConnected())
                return false;

            bool active;
            if (index == 1)
                active = IsUsOpenLockActive();
            else if (index == 0)
                active = IsOutsideTradingWindow();
            else
                active = HasActiveNewsLock();

            if (!active)
                return false;

            // A hard lock ignores stamps. A soft lock is lifted for as long as ToggleLock's stamp
            // for this slot is still in the future.
            return LockIsHard || !HasTradeThroughStamp(account, index);
        }

        /// <summary>
        /// A timed lock is one with LockUntil above MinValue and GetCurrentTime before it. It never
        /// applies on a playback connection.
        /// </summary>
        private bool IsTimedLockActive() {
            return !IsPlaybackConnected() && LockUntil > DateTime.MinValue && GetCurrentTime() < LockUntil;
        }

        /// <summary>
        /// Full verdict used by RefreshState. After the halt check come the manual flag
        /// IsBreakEven, then the timed lock, then the three window locks in index order. Soft and
        /// hard locks both count here.
        /// </summary>
        private bool ShouldBlockTrading()
        {
            // A true result from IsCurrentAccountHalted blocks trading before any other check
            // runs.
            if (IsCurrentAccountHalted())
                return true;

            if (IsBreakEven)
                return true;

            if (IsTimedLockActive())
                return true;

            return IsWindowLocked(0) || IsWindowLocked(1) || IsWindowLocked(2);
        }

        /// <summary>
        /// Narrower verdict used by ToggleLock to refuse an unlock. A halt always counts. Otherwise
        /// the lock counts only when LockIsHard is set and a timed or window lock is active.
        /// IsBreakEven alone never makes this true, so a manual lock can always be released.
        /// </summary>
        private bool IsHardLockActive()
        {
            if (IsCurrentAccountHalted())
                return true;

            if (!LockIsHard)
                return false;

            return IsTimedLockActive()
                || IsWindowLocked(0)
                || IsWindowLocked(1)
                || IsWindowLocked(2);
        }

        private DateTime NextResetTime(DateTime fromTime)
        {
            // The start minute is on the clock of the window's zone, as in IsOutsideTradingWindow,
            // and the result is turned back into local time.
            TimeZoneInfo zone = ResolveWindowTimeZone();
            DateTime zoneTime = TimeZoneInfo.ConvertTime(fromTime, zone);
            // The double modulo folds WindowFromMin into 0 to 1439 even when it is negative or
            // over a day. Examples: 570 gives 09:30, -30 gives 1410 (23:30), and 1500 gives 60
            // (01:00).
            var target = zoneTime.Date.AddMinutes((WindowFromMin % 1440 + 1440) % 1440);
            // A start at or before now moves to the next day. At 10:00 with a 09:30 start the
            // result is 09:30 tomorrow; at 09:00 it is 09:30 today.
            if (target <= zoneTime) target = target.AddDays(1);
            return TimeZoneInfo.ConvertTime(target, zone, TimeZoneInfo.Local);
        }

        private void RefreshState(bool refreshAccount)
        {
            if (refreshAccount) {
                // If FindAccount throws, the previous account is kept.
                try { account = FindAccount(); } catch { }
                try {
                    // Outside playback, and with HintElement present, ApplySettingChanges is used;
                    // otherwise LoadSettings runs. Errors are logged, and the lock check below
                    // still runs.
                    if (!IsPlaybackConnected() && HintElement != null)
                        ApplySettingChanges();
                    else
                        LoadSettings();
                } catch (Exception e) { Print("FuseTrader Pro: overlay mirror error " + BuildLogPrefix() + ": " + e); }
            }

            bool nowLocked = ShouldBlockTrading();

            // Buttons are touched only when the verdict changes, or on the first pass while
            // IsAccountLinked is still false; that flag then stays true.
            if (nowLocked != IsTrailing || !IsAccountLinked) {
                IsTrailing = nowLocked;
                IsAccountLinked = true;
                foreach (var b in actionButtons) {
                    if (b != null) {
                        // A button is enabled only when trading is not blocked and IsLicensed is
                        // false. With IsLicensed set, the tooltip is replaced; otherwise the
                        // existing tooltip is kept.
                        b.IsEnabled = !IsTrailing && !IsLicensed;
                        b.ToolTip = IsLicensed ? "Trading is disabled by admin lock-to-admin" : b.ToolTip;
                    }
                }
            }

            // The status button is repainted on every call, because its countdown text changes
            // even when the verdict does not.
            UpdateStatusButton();
        }

        /// <summary>
        /// Reloads state before each checked action. When blocked, it reports through PrintStatus
        /// with the action name and returns true; otherwise it returns false without printing.
        /// </summary>
        private bool IsActionBlocked(string action)
        {
            RefreshState(true);
            if (!IsTrailing)
                return false;

            PrintStatus(action);
            return true;
        }

        /// <summary>
        /// The first matching case wins, in this order: account halt, timed lock, window index 1,
        /// index 2, index 0, any other block, then unblocked. Apart from the halt, each lock case
        /// also needs IsTrailing, the verdict stored by RefreshState. A new brush is created on
        /// each call.
        /// </summary>
        private void UpdateStatusButton()
        {
            if (MoveStopButton == null)
                return;

            string content;
            System.Windows.Media.Brush brush;

            if (IsCurrentAccountHalted())
            {
                string disabledAcc;
                if (account == null) {
                    disabledAcc = "--";
                } else {
                    disabledAcc = account.DisplayName ?? account.Name;
                }

                // A halt is labelled as an admin lock when IsCurrentAccountTargetHalted is true,
                // and as disabled trading otherwise.
                string adminOrDisabledLabel = IsCurrentAccountTargetHalted() ? "ADMIN LOCK-TO" : "TRADING DISABLED";

                // "--" stands in when there is no account. The separator and name are left out
                // only when the account's name is an empty string.
                content = adminOrDisabledLabel + (disabledAcc.Length > 0 ? " - " + disabledAcc : string.Empty);
                brush = new SolidColorBrush(Color.FromRgb(90, 8, 8));
            }
            else if (IsTrailing && IsTimedLockActive())
            {
                TimeSpan remaining = LockUntil - GetCurrentTime();
                // Clamps to zero in case LockUntil passes between the check above and this
                // subtraction.
                if (remaining.Ticks < 0) remaining = TimeSpan.Zero;
                content = (LockIsHard ? "HARD LOCKED - " : "LOCKED OUT - ") + FormatDuration(remaining);
                brush = LockIsHard
                    ? new SolidColorBrush(Color.FromRgb(120, 10, 55))
                    : new SolidColorBrush(Color.FromRgb(150, 20, 20));
            }
            else if (IsTrailing && IsWindowLocked(1))
            {
                TimeSpan remaining = GetUsOpenLockRemaining();
                // Minutes are rounded up, with a floor of 1. Examples: 90 s remaining shows "2m",
                // 10 s shows "1m", and zero or negative shows "1m". The same rule applies to the
                // index 2 case below.
                content = (LockIsHard ? "HARD LOCKED - " : "LOCKED OUT - ") + "TRADE ALLOWANCE " + Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes)) + "m";
                brush = new SolidColorBrush(Color.FromRgb(120, 10, 55));
            }
            else if (IsTrailing && IsWindowLocked(2))
            {
                TimeSpan remaining = GetNewsLockRemaining();
                content = (LockIsHard ? "HARD LOCKED - " : "LOCKED OUT - ") + "DAY WIN " + Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes)) + "m";
                brush = new SolidColorBrush(Color.FromRgb(120, 10, 55));
            }
            else if (IsTrailing && IsWindowLocked(0))
            {
                // The trading-window case shows the configured range from FormatWindowRange
                // instead of a countdown.
                content = "LOCKED OUT: " + FormatWindowRange();
                brush = new SolidColorBrush(Color.FromRgb(120, 10, 55));
            }
            else if (IsTrailing)
            {
                // Blocked with no timed or window lock to show, for example by the manual lock
                // that ToggleLock sets.
                content = "LOCKED OUT";
                brush = new SolidColorBrush(Color.FromRgb(150, 20, 20));
            }
            else
            {
                content = "BUTTONS ACTIVE";
                brush = new SolidColorBrush(Color.FromRgb(20, 110, 60));
            }

            // CollapseButton, when present, gets the same brush and text, so both always show the
            // same state.
            MoveStopButton.Background = brush;
            MoveStopButton.Content = content;
            if (CollapseButton != null) {
                CollapseButton.Background = brush;
                CollapseButton.Content = content;
            }
        }

        /// <summary>
        /// One records file holds the per-account locks for every chart in this installation.
        /// </summary>
        private static string GetLockFilePath()
        {
            return System.IO.Path.Combine(Globals.UserDataDir, "fuse_lockout.txt");
        }

        /// <summary>
        /// Each record has the form name|ticks|hard|mirror. Nothing is written on a playback
        /// connection or without an account name.
        /// </summary>
        private void SaveAccountLock(Account acct, DateTime until, bool hard, bool mirror)
        {
            if (IsPlaybackConnected())
                return;

            if (acct == null || string.IsNullOrEmpty(acct.Name))
            {
                if (VerboseLog)
                    Print("FuseTrader Pro: lockout persist skipped - no account for chart=" + BuildLogPrefix());
                return;
            }

            lock (fileLock)
            {
                try {
                    string path = GetLockFilePath();
                    var records = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (File.Exists(path))
                    {
                        string[] lines = File.ReadAllLines(path);
                        foreach (string rawLine in lines)
                        {
                            string trimmed = rawLine.Trim();
                            if (trimmed.Length == 0)
                                continue;

                            string[] fields = trimmed.Split('|');
                            if (fields.Length != 4)
                                continue;

                            // Existing lines are keyed by their first field, ignoring case, and a
                            // later duplicate replaces an earlier one. Lines that do not split
                            // into exactly four fields are not kept, so they disappear on this
                            // rewrite.
                            records[fields[0]] = trimmed;
                        }
                    }

                    // MinValue with both flags false means no lock at all, so the account's line
                    // is removed instead of being written.
                    if (until == DateTime.MinValue && !hard && !mirror)
                    {
                        records.Remove(acct.Name);
                    }
                    else
                    {
                        records[acct.Name] = acct.Name + "|" + until.Ticks + "|" + (hard ? "1" : "0") + "|" + (mirror ? "1" : "0");
                    }

                    // The full set is written to a temporary file first. If that write fails, the
                    // previous file is still in place.
                    string tmp = path + ".tmp";
                    File.WriteAllLines(tmp, records.Values);
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tmp, path);
                } catch (Exception e) { Print("FuseTrader Pro: lockout persist error: " + e); }
            }
        }

        private static string GetTradingWindowFilePath()
        {
            return System.IO.Path.Combine(Globals.UserDataDir, "fuse_state.txt");
        }

        /// <summary>
        /// Format is enabled|fromMinute|toMinute, for example "1|3|10".
        /// </summary>
        private void SaveTradingWindow(bool enabled, int fromMinute, int toMinute)
        {
            // Unlike SaveAccountLock, this writes even on a playback connection.
            lock (fileLock)
            {
                try {
                    string path = GetTradingWindowFilePath();
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, (enabled ? "1" : "0") + "|" + fromMinute + "|" + toMinute);
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tmp, path);
                } catch (Exception e) { Print("FuseTrader Pro: state persist error: " + e); }
            }
        }

        /// <summary>
        /// Returns false with all zeros when the file is missing. A file that does not hold three
        /// fields with integer minutes is deleted and also returns false. enabled is true only for
        /// exactly "1"; any other first field reads as off rather than as malformed. Example:
        /// "1|570|960" gives on, 570, 960.
        /// </summary>
        private bool LoadTradingWindow(out bool enabled, out int fromMinute, out int toMinute)
        {
            enabled = false;
            fromMinute = 0;
            toMinute = 0;
            lock (fileLock)
            {
                string path = GetTradingWindowFilePath();
                try
                {
                    if (!File.Exists(path)) return false;
                    string[] parts = File.ReadAllText(path).Trim().Split(new char[] { '|' });
                    int readFrom, readTo;
                    if (parts.Length != 3 || !int.TryParse(parts[1], out readFrom) || !int.TryParse(parts[2], out readTo))
                    {
                        Print("FuseTrader Pro: state file malformed '" + path + "' - ignoring and resetting.");
                        try { File.Delete(path); } catch { }
                        return false;
                    }
                    enabled = parts[0] == "1";
                    fromMinute = readFrom;
                    toMinute = readTo;
                    return true;
                }
                catch (Exception e)
                {
                    Print("FuseTrader Pro: state file parse error '" + path + "' - resetting: " + e);
                    try { File.Delete(path); } catch { }
                    enabled = false;
                    fromMinute = 0;
                    toMinute = 0;
                    return false;
                }
            }
        }

        private static string GetUsOpenLockFilePath()
        {
            return System.IO.Path.Combine(Globals.UserDataDir, "fuse_adminoff.txt");
        }

        /// <summary>
        /// Stored as enabled|minutes, for example "1|15".
        /// </summary>
        private void SaveUsOpenLock(bool enabled, int durationMinutes)
        {
            lock (fileLock)
            {
                try {
                    string path = GetUsOpenLockFilePath();
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, (enabled ? "1" : "0") + "|" + durationMinutes);
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tmp, path);
                } catch (Exception e) { Print("FuseTrader Pro: adminOff persist error: " + e); }
            }
        }

        /// <summary>
        /// Returns false with the 15-minute default when the file is missing, malformed or
        /// unreadable. A malformed or unreadable file is deleted.
        /// </summary>
        private bool LoadUsOpenLock(out bool enabled, out int durationMinutes)
        {
            enabled = false;
            durationMinutes = 15;
            lock (fileLock)
            {
                string path = GetUsOpenLockFilePath();
                try
                {
                    if (!File.Exists(path)) return false;
                    string content = File.ReadAllText(path).Trim();
                    string[] parts = content.Split(new char[] { '|' });
                    int readDuration;
                    if (parts.Length != 2 || !int.TryParse(parts[1], out readDuration))
                    {
                        Print("FuseTrader Pro: adminOff file malformed '" + path + "' - ignoring and resetting.");
                        try { File.Delete(path); } catch { }
                        return false;
                    }
                    enabled = parts[0] == "1";
                    durationMinutes = readDuration;
                    return true;
                }
                catch (Exception e)
                {
                    Print("FuseTrader Pro: adminOff file parse error '" + path + "' - resetting: " + e);
                    try { File.Delete(path); } catch { }
                    enabled = false;
                    durationMinutes = 15;
                    return false;
                }
            }
        }

        private static string GetNewsLockFilePath()
        {
            return System.IO.Path.Combine(Globals.UserDataDir, "fuse_secondary.txt");
        }

        /// <summary>
        /// Stored as enabled|value, with the same temporary-file write as the other settings.
        /// </summary>
        private void SaveNewsLock(bool enabled, int value)
        {
            lock (fileLock)
            {
                try {
                    string path = GetNewsLockFilePath();
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, (enabled ? "1" : "0") + "|" + value);
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tmp, path);
                } catch (Exception e) { Print("FuseTrader Pro: secondary persist error: " + e); }
            }
        }

        /// <summary>
        /// Defaults to off with value 5. A malformed file is deleted. A read exception only logs
        /// and resets the outputs to these defaults.
        /// </summary>
        private bool LoadNewsLock(out bool enabled, out int value)
        {
            enabled = false;
            value = 5;
            lock (fileLock)
            {
                string path = GetNewsLockFilePath();
                try
                {
                    if (!File.Exists(path)) return false;
                    string[] parts = File.ReadAllText(path).Trim().Split(new char[] { '|' });
                    int readValue;
                    if (parts.Length != 2 || !int.TryParse(parts[1], out readValue))
                    {
                        Print("FuseTrader Pro: secondary file malformed '" + path + "' - ignoring and resetting.");
                        try { File.Delete(path); } catch { }
                        return false;
                    }
                    enabled = parts[0] == "1";
                    value = readValue;
                    return true;
                }
                catch (Exception e)
                {
                    Print("FuseTrader Pro: secondary file parse error '" + path + "' - resetting: " + e);
                    enabled = false;
                    value = 5;
                    return false;
                }
            }
        }

        private static string GetHardLockFilePath()
        {
            return System.IO.Path.Combine(Globals.UserDataDir, "fuse_lockdown.txt");
        }

        /// <summary>
        /// A single "1" or "0" for the whole installation. Nothing is written on a playback
        /// connection.
        /// </summary>
        private void SaveHardLockFlag(bool on)
        {
            if (IsPlaybackConnected())
                return;

            lock (fileLock)
            {
                try {
                    string path = GetHardLockFilePath();
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, on ? "1" : "0");
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tmp, path);
                } catch (Exception e) { Print("FuseTrader Pro: lockdown persist error: " + e); }
            }
        }

        private bool LoadHardLockFlag(out bool on)
        {
            on = false;
            bool migrate = false;
            lock (fileLock)
            {
                try {
                    string path = GetHardLockFilePath();
                    if (File.Exists(path))
                    {
                        // When the flag file exists, only its exact trimmed text "1" means on, and
                        // no fallback scan is done.
                        on = File.ReadAllText(path).Trim() == "1";
                        return true;
                    }

                    // Legacy fallback: honor any per-account hard lockout for one boot, then
                    // let this machine's first account save the installation-wide file.
                    string recordsPath = GetLockFilePath();
                    if (File.Exists(recordsPath))
                    {
                        string[] lines = File.ReadAllLines(recordsPath);
                        foreach (string rawLine in lines)
                        {
                            string[] fields = rawLine.Trim().Split(new char[] { '|' });
                            if (fields.Length == 4 && fields[2] == "1")
                            {
                                on = true;
                                break;
                            }
                        }
                    }
                    migrate = true;
                }
                catch (Exception e)
                {
                    Print("FuseTrader Pro: lockdown file parse/migration error: " + e);
                    return false;
                }
            }

            // The flag file is written after fileLock is released, and SaveHardLockFlag takes the
            // lock itself. On playback nothing is written, so the fallback scan repeats on every
            // load there.
            if (migrate && !IsPlaybackConnected())
            {
                SaveHardLockFlag(on);
                Print("FuseTrader Pro: machine-wide admin lock migrated - active=" +
                    (on ? "YES" : "NO"));
            }

            return true;
        }

        private static string GetAdminConfigFilePath()
        {
            return System.IO.Path.Combine(Globals.UserDataDir, "fuse_admincfg.txt");
        }

        /// <summary>
        /// Six fields in a fixed order, read back by position in LoadAdminConfig.
        /// </summary>
        private void SaveAdminConfig(bool maxDdEn, double maxDdUsd, bool dayWinEn, double dayWinUsd,
                                  bool dcaProtect, int dcaAdds)
        {
            lock (fileLock)
            {
                try {
                    string path = GetAdminConfigFilePath();
                    string tmp = path + ".tmp";
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // Invariant culture keeps '.' as the decimal separator in any locale, matching
                    // LoadAdminConfig. Example: enabled, 1500.5, off, 0, on, 3 gives
                    // "1|1500.5|0|0|1|3".
                    sb.Append(maxDdEn ? "1" : "0").Append('|').Append(maxDdUsd.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
                    sb.Append(dayWinEn ? "1" : "0").Append('|').Append(dayWinUsd.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
                    sb.Append(dcaProtect ? "1" : "0").Append('|');
                    sb.Append(dcaAdds.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    File.WriteAllText(tmp, sb.ToString());
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(tmp, path);
                } catch (Exception e) { Print("FuseTrader Pro: adminCfg persist error: " + e); }
            }
        }

        private bool LoadAdminConfig(out bool maxDdEn, out double maxDdUsd, out bool dayWinEn, out double dayWinUsd,
                                  out bool dcaProtect, out int dcaAdds) {
            maxDdEn = false; maxDdUsd = 0; dayWinEn = false; dayWinUsd = 0; dcaProtect = false; dcaAdds = 0;
            lock (fileLock)
            {
                string path = GetAdminConfigFilePath();
                try
                {
                    if (!File.Exists(path)) return false;
                    string content = File.ReadAllText(path).Trim();
                    string[] parts = content.Split(new char[] { '|' });
                    double maxDdUsdParsed, dayWinUsdParsed;
                    int dcaAddsParsed;
                    // Exactly six fields are required. The two amounts and the add count must
                    // parse under the invariant culture, or the file is deleted and every output
                    // stays zero. The three flags read as on only for exactly "1".
                    if (parts.Length != 6 ||
                        !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out maxDdUsdParsed) ||
                        !double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dayWinUsdParsed) ||
                        !int.TryParse(parts[5], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out dcaAddsParsed))
                    {
                        Print("FuseTrader Pro: adminCfg file malformed '" + path + "' - ignoring and resetting.");
                        try { File.Delete(path); } catch { }
                        return false;
                    }
                    maxDdEn = parts[0] == "1";
                    maxDdUsd = maxDdUsdParsed;
                    dayWinEn = parts[2] == "1";
                    dayWinUsd = dayWinUsdParsed;
                    dcaProtect = parts[4] == "1";
                    dcaAdds = dcaAddsParsed;
                    return true;
                }
                catch (Exception e)
                {
                    Print("FuseTrader Pro: adminCfg file parse error '" + path + "' - resetting: " + e);
                    try { File.Delete(path); } catch { }
                    maxDdEn = false; maxDdUsd = 0; dayWinEn = false; dayWinUsd = 0; dcaProtect = false; dcaAdds = 0;
                    return false;
                }
            }
        }

        /// <summary>
        /// Creates only the files that are missing, each one from the current property values, and
        /// leaves existing files untouched.
        /// </summary>
        private void EnsureSettingsFiles()
        {
            if (!File.Exists(GetAdminConfigFilePath()))
                SaveAdminConfig(MaxDailyLossEnabled, MaxDailyLossUsd, DailyTargetEnabled, DailyTargetUsd,
                    DcaProtectionEnabled, MaxDcaAddsPerTrade);
            if (!File.Exists(BuildRiskSettingsFilePath()))
                SaveRiskSettings(MaxPositionContracts, TradePerLossLimitEnabled, TradePerLossLimitUsd);
            if (!File.Exists(BuildSettingsFilePath()))
                SaveSettingsValues();
        }

        /// <summary>
        /// Copies the stored admin values onto the properties only when LoadAdminConfig succeeds. A
        /// missing or malformed file leaves every property as it was.
        /// </summary>
        private void ApplyAdminConfig()
        {
            try {
                bool maxDdEn, dayWinEn, dcaProtect;
                double maxDdUsd, dayWinUsd;
                int dcaAdds;
                if (LoadAdminConfig(out maxDdEn, out maxDdUsd, out dayWinEn, out dayWinUsd, out dcaProtect, out dcaAdds)) {
                    MaxDailyLossEnabled = maxDdEn;
                    MaxDailyLossUsd = maxDdUsd;
                    DailyTargetEnabled = dayWinEn;
                    DailyTargetUsd = dayWinUsd;
                    DcaProtectionEnabled = dcaProtect;
                    // A stored add count of zero or less keeps the current value. Example: stored
                    // 0 with current 3 stays 3, while stored 2 becomes 2.
                    MaxDcaAddsPerTrade = dcaAdds > 0 ? dcaAdds : MaxDcaAddsPerTrade;
                }
            } catch (Exception e) { Print("FuseTrader Pro: refreshAdminCfg error: " + BuildLogPrefix() + ": " + e); }
        }

        private static string GetOptionsFilePath()
        {
            return System.IO.Path.Combine(Globals.UserDataDir, "fuse_adminmode.txt");
        }

        private static string GetTextFilePath()
        {
            return System.IO.Path.Combine(Globals.UserDataDir, "fuse_activated_by.txt");
        }

        /// <summary>
        /// Writes directly, with no temporary file and no fileLock. A null text is stored as an
        /// empty file.
        /// </summary>
        private void SaveText(string text)
        {
            try {
                File.WriteAllText(GetTextFilePath(), text ?? "");
            } catch (Exception ex) { Print("FuseTrader Pro: saveActivatedBy error: " + ex); }
        }

        /// <summary>
        /// Returns the trimmed file content, so an empty file gives an empty string. Returns null
        /// when the file is missing or cannot be read.
        /// </summary>
        private string LoadText()
        {
            try {
                string path = GetTextFilePath();
                return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim() : null;
            } catch (Exception ex) { Print("FuseTrader Pro: readActivatedBy error: " + ex); }
            return null;
        }

        /// <summary>
        /// Reads the string value "Version" under the local-machine key and upper-cases it.
        /// "UNKNOWN" is returned when the key or value is absent, not a string, empty, or the read
        /// throws.
        /// </summary>
        private string ReadRegistryValue()
        {
            try {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FuseTraderPro"))
                {
                    string v = key == null ? null : key.GetValue("Version") as string;
                    return string.IsNullOrEmpty(v) ? "UNKNOWN" : v.ToUpperInvariant();
                }
            } catch (Exception ex) { Print("FuseTrader Pro: readMachineFuseVersion error: " + ex); }
            return "UNKNOWN";
        }
    }
}
