/*
 * Exercises the seven-day trial end to end through FTPTrialStore, which keeps the same record text
 * in a state file and in the HKCU slot. Each test gets a fresh temp directory, and the registry
 * slot is cleared before and after the test. Most calls go through the At helper, which runs
 * FTPTrial.AutoState with the standard trial length. Together the tests pin down when the trial
 * ends in Eastern time, the clock-rollback tolerance, how tampered records are handled,
 * key-limited trials, repair of a lost copy, and the remaining-time texts.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FuseTrader_Pro.Tests
{
    /// <summary>
    /// The 7 day trial through FTPTrialStore, as the indicator joins it: a state file and the HKCU slot.
    /// </summary>
    public class TrialTests : IDisposable
    {
        /// <summary>
        /// Machine id bound into every record; records made under another id read as tampered.
        /// </summary>
        private const string Id = "MACHINE-1";
        private readonly string _dir;
        private readonly FTPTrialStore _store;

        public TrialTests()
        {
            // The registry slot is shared by all tests, so it is wiped first and tests run one at
            // a time; passing false means a missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SytaRa\TraderPro", false);
            _dir = Path.Combine(Path.GetTempPath(), "ftp-trial-" + Guid.NewGuid().ToString("N"));
            _store = new FTPTrialStore(Path.Combine(_dir, "state.txt"));
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SytaRa\TraderPro", false);
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private static DateTime Utc(int y, int mo, int d, int h, int mi) { return new DateTime(y, mo, d, h, mi, 0, DateTimeKind.Utc); }

        /// <summary>
        /// Optional bar is a chart bar time checked against now; every auto check uses the standard
        /// trial length.
        /// </summary>
        private FTPTrialResult At(DateTime now, DateTime? bar = null) { return FTPTrial.AutoState(_store, Id, now, bar, FTPTrial.TrialLengthDays); }

        [Fact]
        public void AutoTrialStartsOnceAndReadsActive()
        {
            DateTime t0 = Utc(2026, 3, 2, 15, 0);
            // A blank machine id is refused and leaves no record behind.
            Assert.False(FTPTrial.TryStartAuto(_store, "  ", t0).Started);
            Assert.False(FTPTrial.HasRecord(_store));

            FTPTrialResult first = FTPTrial.TryStartAuto(_store, Id, t0);
            Assert.True(first.Created && first.Active && first.Auto);

            FTPTrialResult now = At(t0.AddDays(2));
            Assert.True(now.Active);
            // From Mar 4 15:00 UTC to an end of Mar 9 21:00 UTC is 5 days 6 hours, and whole days
            // are counted.
            Assert.Equal("5 days left", FTPTrial.DaysLeftText(now.EndUtc, t0.AddDays(2)));

            FTPTrialResult second = FTPTrial.TryStartAuto(_store, Id, t0.AddDays(3));
            Assert.False(second.Created);
            Assert.Equal("Your trial is active", second.Reason);
            Assert.Equal(first.EndUtc, second.EndUtc);
        }

        [Theory]
        [InlineData(2026, 1, 5, 15, 0, 2026, 1, 12, 22)]  // Monday 10 AM EST: the next Monday, 5 PM EST
        [InlineData(2026, 7, 6, 3, 30, 2026, 7, 12, 21)]  // Sunday 11:30 PM EDT: the next Sunday, 5 PM EDT
        public void TrialEndsAtFivePmEasternSevenDaysAfterTheStartDay(int y, int mo, int d, int h, int mi, int ey, int emo, int ed, int eh)
        {
            DateTime t0 = Utc(y, mo, d, h, mi);
            DateTime end = Utc(ey, emo, ed, eh, 0);
            Assert.Equal(end, FTPTrial.TryStartAuto(_store, Id, t0).EndUtc);

            Assert.True(At(end.AddMinutes(-1)).Active);
            FTPTrialResult past = At(end);
            Assert.True(past.Expired);
            Assert.Equal("Trial ended.", past.Reason);
            // Expiry sticks: one minute before the end, which was Active earlier, now reads
            // expired.
            Assert.True(At(end.AddMinutes(-1)).Expired);
            Assert.Equal("DENIED", FTPTrial.TryStartAuto(_store, Id, end.AddDays(1)).Reason);
        }

        [Fact]
        public void ClockSetBackPastTheToleranceEndsTheTrial()
        {
            DateTime t0 = Utc(2026, 3, 2, 15, 0);
            FTPTrial.TryStartAuto(_store, Id, t0);
            DateTime last = t0.AddHours(1);
            Assert.True(At(last).Active);

            // Going back 4 minutes is within tolerance, while 6 minutes trips it, so the limit
            // lies between them; the failure also sticks an hour later.
            Assert.True(At(last.AddMinutes(-4)).Active);
            FTPTrialResult back = At(last.AddMinutes(-6));
            Assert.True(back.Expired);
            Assert.Equal("Trial ended, system clock changes were detected.", back.Reason);
            Assert.True(At(last.AddHours(1)).Expired);
        }

        [Fact]
        public void BarTimeAheadOfTheClockEndsOnlyThatResult()
        {
            DateTime t0 = Utc(2026, 3, 2, 15, 0);
            FTPTrial.TryStartAuto(_store, Id, t0);
            DateTime bar = t0.AddHours(2);

            FTPTrialResult ahead = At(t0.AddHours(1), bar);
            Assert.True(ahead.Expired);
            Assert.Equal("Trial ended, system clock changes were detected.", ahead.Reason);
            Assert.True(At(t0.AddHours(3), bar).Active);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ForeignOrBrokenRecordReadsTamperedAndBlocksAFreshStart(bool foreign)
        {
            DateTime t0 = Utc(2026, 3, 2, 15, 0);
            if (foreign) FTPTrial.TryStartAuto(_store, "OTHER-MACHINE", t0);
            else _store.WriteReg("v2|broken");

            // A foreign or unparsable record still counts as a record, so no fresh trial can be
            // started over it.
            Assert.True(FTPTrial.HasRecord(_store, Id));
            FTPTrialResult start = FTPTrial.TryStartAuto(_store, Id, t0.AddHours(1));
            Assert.False(start.Created);
            Assert.True(start.Expired);
            Assert.Equal("Trial record verification failed. Contact support.", start.Reason);
        }

        [Fact]
        public void KeyTrialEndsAtTheEarlierOfItsEndAndTheKeyDate()
        {
            DateTime t0 = Utc(2026, 3, 2, 15, 0);
            // The key date ends the trial at 5 PM Eastern on that day, which is 22:00 UTC on Mar 4
            // under EST.
            FTPTrialResult key = FTPTrial.Evaluate(_store, Id, new DateTime(2026, 3, 4), t0, null, FTPTrial.TrialLengthDays);
            Assert.True(key.Active);
            Assert.Equal(Utc(2026, 3, 4, 22, 0), key.EndUtc);
            // With a later key date, the trial's own end of Mar 9 at 5 PM EDT applies; DST began
            // Mar 8, hence 21:00 UTC.
            Assert.Equal(Utc(2026, 3, 9, 21, 0), FTPTrial.Evaluate(_store, Id, new DateTime(2026, 4, 1), t0.AddHours(1), null, FTPTrial.TrialLengthDays).EndUtc);

            // A record begun with a key reads expired when checked without one.
            FTPTrialResult noKey = At(t0.AddHours(2));
            Assert.True(noKey.Expired);
            Assert.Equal("No license key found for this trial.", noKey.Reason);
        }

        [Fact]
        public void KeyDateAlreadyPastReportsExpiryAndWritesNothing()
        {
            // A key date before today is rejected up front and no record is written.
            FTPTrialResult r = FTPTrial.Evaluate(_store, Id, new DateTime(2026, 3, 1), Utc(2026, 3, 2, 15, 0), null, FTPTrial.TrialLengthDays);
            Assert.True(r.Expired);
            Assert.False(r.Started);
            Assert.Equal("License expired on 2026-03-01", r.Reason);
            Assert.False(FTPTrial.HasRecord(_store));
        }

        [Fact]
        public void LostSlotIsWrittenBackAndTouchMovesActivityForwardOnly()
        {
            DateTime t0 = Utc(2026, 3, 2, 15, 0);
            // With no record there is no activity time.
            Assert.Null(FTPTrial.EndedUtc(_store, Id, null, FTPTrial.TrialLengthDays));
            FTPTrial.TryStartAuto(_store, Id, t0);
            Assert.True(FTPTrial.HasRecord(_store, Id));
            string text = _store.ReadFile();

            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SytaRa\TraderPro", false);
            // Each copy restores the other: the registry is rewritten from the file, then the file
            // from the registry.
            Assert.True(At(t0).Active);
            Assert.Equal(text, _store.ReadReg());
            File.Delete(Path.Combine(_dir, "state.txt"));
            Assert.True(At(t0).Active);
            Assert.Equal(text, _store.ReadFile());

            // EndedUtc reports the last activity time, here the start.
            Assert.Equal(t0, FTPTrial.EndedUtc(_store, Id, null, FTPTrial.TrialLengthDays));
            FTPTrial.Touch(_store, Id, t0.AddHours(2));
            // An earlier touch does not move activity back.
            FTPTrial.Touch(_store, Id, t0.AddHours(1));
            Assert.Equal(t0.AddHours(2), FTPTrial.EndedUtc(_store, Id, null, FTPTrial.TrialLengthDays));
            FTPTrial.Touch(_store, Id, t0.AddDays(30));
            // Activity past the end is clamped to the trial end.
            Assert.Equal(Utc(2026, 3, 9, 21, 0), FTPTrial.EndedUtc(_store, Id, null, FTPTrial.TrialLengthDays));
        }

        [Fact]
        public void RemainingTimeTexts()
        {
            DateTime end = Utc(2026, 3, 9, 21, 0);
            // Days are floored: 49 hours gives 2 days and 47 hours gives 1 day.
            Assert.Equal("2 days left", FTPTrial.DaysLeftText(end, end.AddHours(-49)));
            Assert.Equal("1 day left", FTPTrial.DaysLeftText(end, end.AddHours(-47)));
            Assert.Equal("5 hours left", FTPTrial.DaysLeftText(end, end.AddHours(-5.5)));
            Assert.Equal("Under 1 hour left", FTPTrial.DaysLeftText(end, end.AddMinutes(-30)));
            string status = FTPTrial.StatusText(end, end.AddHours(-5.5));
            Assert.StartsWith("5 hours left", status);
            // Mar 9 at 21:00 UTC shows as 5 PM Eastern.
            Assert.Contains("5:00 PM", status);
        }
    }
}
