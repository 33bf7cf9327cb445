using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Storage for the two trial state slots.
/// </summary>
public interface IFTPTrialStore
{
    /// <summary>Return the trimmed contents of the file, or null if absent/error.</summary>
    string ReadFile();
    /// <summary>Write text to the file (creating its directory if needed).</summary>
    void WriteFile(string text);
    /// <summary>Return the raw registry REG_SZ value, or null if absent/error.</summary>
    string ReadReg();
    /// <summary>Write the raw registry REG_SZ value.</summary>
    void WriteReg(string text);
    /// <summary>True once the one-shot "trial ended" message has been shown.</summary>
    bool EndMessageDone();
    /// <summary>Record that the one-shot "trial ended" message has been shown.</summary>
    void MarkEndMessage();
    /// <summary>True once the start-of-trial welcome has been delivered.</summary>
    bool WelcomeShown();
    /// <summary>Record that the start-of-trial welcome has been delivered.</summary>
    void MarkWelcome();
}

/// <summary>
/// Production store: the state file plus the HKCU registry value.
/// </summary>
public sealed class FTPTrialStore : IFTPTrialStore
{
    private readonly string _path;
    private const string RegKey = @"Software\SytaRa\TraderPro";
    private const string RegValue = "T7";
    private const string RegEndValue = "T7end";
    private const string RegWelcomeValue = "Welcome";

    public FTPTrialStore(string path) { _path = path; }

    public string ReadFile()
    {
        try { return File.Exists(_path) ? File.ReadAllText(_path).Trim() : null; }
        catch { return null; }
    }

    public void WriteFile(string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text ?? "");
        }
        catch { /* best effort */ }
    }

    public string ReadReg()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                return k == null ? null : k.GetValue(RegValue) as string;
        }
        catch { return null; }
    }

    public void WriteReg(string text)
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                if (k != null) k.SetValue(RegValue, text ?? "");
        }
        catch { /* best effort */ }
    }

    public bool EndMessageDone()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                return k != null && k.GetValue(RegEndValue) != null;
        }
        catch { return false; }
    }

    public void MarkEndMessage()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                if (k != null) k.SetValue(RegEndValue, "1");
        }
        catch { /* best effort */ }
    }

    public bool WelcomeShown()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                return k != null && k.GetValue(RegWelcomeValue) != null;
        }
        catch { return false; }
    }

    public void MarkWelcome()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                if (k != null) k.SetValue(RegWelcomeValue, "1");
        }
        catch { /* best effort */ }
    }
}

/// <summary>
/// Outcome of a trial evaluation (all times UTC).
/// Started: a record exists. Expired: past its end. EndUtc: when it (would) end.
/// Reason: user-facing note (tampering, clock changes, expiry). Created:
/// this call started the trial. Auto: state came from the auto trial.
/// </summary>
public sealed class FTPTrialResult
{
    public bool Started;
    public bool Expired;
    public DateTime EndUtc;
    public string Reason;
    public bool Created;
    public bool Auto;
    public bool Active { get { return Started && !Expired; } }
}

/// <summary>
/// 7 day trial state, started automatically or from a license key date. First
/// use is recorded in two signed slots: a file and an HKCU registry REG_SZ.
/// A clock set back behind the last recorded activity ends the trial.
/// </summary>
public static class FTPTrial
{
    public const string ProductCode = "FUSETRADERPRO_T7";
    public const double TrialLengthDays = 7;
    public const string BuildTag = "FUSE_TRIAL_RELEASE";

    /// <summary>
    /// Any product folder not starting with this exact prefix (ordinal, case sensitive) counts as a
    /// test build.
    /// </summary>
    public static bool IsTest { get { return !FTP_Base.MyProductFolder.StartsWith("FuseTraderPro_T7", StringComparison.Ordinal); } }
    /// <summary>Embedded state signing salt.</summary>
    private const string StateSalt = "REPLACE_WITH_STATE_SALT";

    // ---------- time helpers ----------

    /// <summary>Clock can land at most this far behind the last recorded activity.</summary>
    private static readonly TimeSpan ActivityTolerance = TimeSpan.FromMinutes(5);

    /// <summary>Serialises trial state access within the process.</summary>
    private static readonly object ProcessLock = new object();

    /// <summary>
    /// Serialises the read, compare, write sequence across process
    /// instances via a named mutex. Best effort.
    /// </summary>
    private sealed class NamedMutexScope : IDisposable
    {
        private readonly Mutex _mutex;
        private readonly bool _owned;
        public NamedMutexScope()
        {
            try
            {
                // The Global prefix makes the name visible across user sessions, so every session
                // on the machine shares this lock.
                _mutex = new Mutex(false, "Global\\SytaRaTraderProT7");
                // After two seconds the scope proceeds without ownership, leaving only the
                // in-process lock in effect.
                try { _owned = _mutex.WaitOne(2000); }
                catch (AbandonedMutexException) { _owned = true; }
            }
            catch { /* mutex unavailable, fall back to in-process lock only */ }
        }
        public void Dispose()
        {
            try
            {
                if (_mutex != null)
                {
                    // Release only when owned, because releasing a mutex this thread does not hold
                    // throws.
                    if (_owned) _mutex.ReleaseMutex();
                    _mutex.Dispose();
                }
            }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Ticks are UTC. Mode is 'A' for the auto trial and 'K' for a key trial. NeedsRewrite is set
    /// only for legacy v0 records.
    /// </summary>
    private sealed class TrialRecord
    {
        public long StartTicks;
        public long LastSeenTicks;
        public bool IsExpired;
        public char Mode;
        public bool NeedsRewrite;
    }

    private sealed class TrialState
    {
        public TrialRecord FileRecord;
        public TrialRecord RegistryRecord;
        public TrialRecord EffectiveRecord;
        public bool IsTampered;
        /// <summary>
        /// A slot that failed verification counts even when nothing parsed, so a damaged slot
        /// blocks a fresh auto start.
        /// </summary>
        public bool HasAnyRecord { get { return EffectiveRecord != null || IsTampered; } }
    }

    private enum ParseResult { Missing, Valid, Tampered, Invalid }

    public static TimeZoneInfo Eastern()
    {
        // The Windows id is tried first and the IANA id is the fallback; if neither exists the
        // second lookup throws.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
        catch { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); }
    }

    /// <summary>UTC instant of 5:00 PM Eastern on the given ET calendar date (futures day boundary).</summary>
    public static DateTime EtDayEndUtc(DateTime etDate)
    {
        // Unspecified kind makes the conversion read the time as Eastern, so daylight saving
        // applies: 5 PM ET is 21:00 UTC in summer and 22:00 UTC in winter.
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(etDate.Date.AddHours(17), DateTimeKind.Unspecified), Eastern());
    }

    /// <summary>
    /// A multi day trial (lengthDays >= 1) ends 5 PM Eastern on the calendar day
    /// that is lengthDays whole days after the START day, whatever time of day the
    /// start happens. Hours remain exact for sub day lengths. The license key date
    /// is an additional ceiling.
    /// </summary>
    public static DateTime ComputeEndUtc(DateTime? keyDate, DateTime firstUseUtc, double lengthDays)
    {
        DateTime fromStart;
        // A start at Monday 11 PM ET with 7 days ends the next Monday at 5 PM ET, as does a start
        // at Monday 6 AM ET. Fractional lengths of one or more round to a whole day, with
        // midpoints going to even.
        if (lengthDays >= 1.0)
        {
            // Derive the start DAY in ET, then step whole days by date.
            DateTime firstEt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(firstUseUtc, DateTimeKind.Utc), Eastern());
            fromStart = EtDayEndUtc(firstEt.Date.AddDays(Math.Round(lengthDays)));
        }
        else
            fromStart = firstUseUtc + TimeSpan.FromDays(lengthDays);
        if (!keyDate.HasValue) return fromStart;
        DateTime fromKey = EtDayEndUtc(keyDate.Value);
        // The earlier limit wins.
        return fromStart < fromKey ? fromStart : fromKey;
    }

    // ---------- signing / formatting ----------

    private static byte[] DeriveKey(string key)
    {
        using (SHA256 h = SHA256.Create())
            return h.ComputeHash(Encoding.UTF8.GetBytes((key ?? "").ToUpperInvariant() + StateSalt));
    }

    private static string Hmac(string text, string key)
    {
        using (HMACSHA256 m = new HMACSHA256(DeriveKey(key)))
            return Convert.ToBase64String(m.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    private static string KeyTag(string key)
    {
        using (SHA256 h = SHA256.Create())
        {
            byte[] d = h.ComputeHash(Encoding.UTF8.GetBytes((key ?? "").ToUpperInvariant()));
            StringBuilder sb = new StringBuilder(8);
            // The first four hash bytes become 8 uppercase hex characters, the form HexTag
            // accepts.
            for (int i = 0; i < 4; i++) sb.Append(d[i].ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    private static bool HexTag(string s)
    {
        if (s == null || s.Length != 8) return false;
        for (int i = 0; i < 8; i++)
        {
            char ch = s[i];
            if (!((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'F'))) return false;
        }
        return true;
    }

    private static string Format(TrialRecord r, string key)
    {
        // Field order is version, start ticks, last-seen ticks, expired flag, mode and key tag.
        // The HMAC covers these six joined with '|'.
        string body = "v2" + "|" + r.StartTicks.ToString() + "|" + r.LastSeenTicks.ToString() + "|" + (r.IsExpired ? "1" : "0") + "|" + r.Mode.ToString() + "|" + KeyTag(key);
        return body + "|" + Hmac(body, key);
    }

    private static ParseResult TryParse(string text, string key, out TrialRecord r)
    {
        r = null;
        if (string.IsNullOrWhiteSpace(text)) return ParseResult.Missing;
        string[] f = text.Trim().Split('|');
        if (f.Length == 5 && f[0] == "v0")
        {
            // Legacy record, the hmac covers the first four fields. v0 records
            // are key trials and are rewritten in the current format.
            string bodyV0 = f[0] + "|" + f[1] + "|" + f[2] + "|" + f[3];
            if (!string.Equals(Hmac(bodyV0, key), f[4], StringComparison.Ordinal)) return ParseResult.Invalid;
            long s0, g0;
            if (!long.TryParse(f[1], out s0) || !long.TryParse(f[2], out g0) ||
                (f[3] != "0" && f[3] != "1")) return ParseResult.Invalid;
            // Forcing 'K' and NeedsRewrite makes Evaluate write the record back in v2 form.
            r = new TrialRecord { StartTicks = s0, LastSeenTicks = g0, IsExpired = f[3] == "1", Mode = 'K', NeedsRewrite = true };
            return ParseResult.Valid;
        }
        if (f.Length != 7 || f[0] != "v2") return ParseResult.Invalid;
        string body = f[0] + "|" + f[1] + "|" + f[2] + "|" + f[3] + "|" + f[4] + "|" + f[5];
        string tag = KeyTag(key);
        // A failed signature yields Tampered only when the tag is well formed but differs from
        // this key's tag. Every other failure is Invalid.
        if (!string.Equals(Hmac(body, key), f[6], StringComparison.Ordinal))
            return HexTag(f[5]) && !string.Equals(f[5], tag, StringComparison.Ordinal) ? ParseResult.Tampered : ParseResult.Invalid;
        long start, last;
        if (!long.TryParse(f[1], out start) || !long.TryParse(f[2], out last) ||
            (f[3] != "0" && f[3] != "1") || (f[4] != "A" && f[4] != "K") || !string.Equals(f[5], tag, StringComparison.Ordinal))
            return ParseResult.Invalid;
        r = new TrialRecord { StartTicks = start, LastSeenTicks = last, IsExpired = f[3] == "1", Mode = f[4][0] };
        return ParseResult.Valid;
    }

    /// <summary>Write a record into BOTH slots.</summary>
    private static void Seed(IFTPTrialStore store, TrialRecord r, string key)
    {
        string text = Format(r, key);
        // The file is written first and then the registry. Both writes are best effort, so a
        // failure can leave the slots differing, and the next Parse2 merges them.
        store.WriteFile(text);
        store.WriteReg(text);
    }

    private static TrialState Parse2(IFTPTrialStore store, string key)
    {
        TrialState c = new TrialState();
        ParseResult pf = TryParse(store.ReadFile(), key, out c.FileRecord);
        ParseResult pg = TryParse(store.ReadReg(), key, out c.RegistryRecord);
        // A missing slot is not tampering; only an unreadable or badly signed one is.
        c.IsTampered = pf == ParseResult.Invalid || pg == ParseResult.Invalid || pf == ParseResult.Tampered || pg == ParseResult.Tampered;
        TrialRecord f = c.FileRecord;
        TrialRecord g = c.RegistryRecord;
        // A start or mode mismatch flags tampering, but the merge below still runs.
        if (f != null && g != null) { if (f.StartTicks != g.StartTicks || f.Mode != g.Mode) c.IsTampered = true; }
        TrialRecord pick = f;
        if (g != null)
        {
            TrialRecord m;
            if (pick != null)
            {
                m = new TrialRecord();
                // The merge keeps the most restrictive view: earliest start, latest activity, and
                // expired if either slot says so. Mode comes from the file.
                m.StartTicks = Math.Min(pick.StartTicks, g.StartTicks);
                m.LastSeenTicks = Math.Max(pick.LastSeenTicks, g.LastSeenTicks);
                m.IsExpired = pick.IsExpired || g.IsExpired;
                m.Mode = pick.Mode;
            }
            else
                m = g;
            pick = m;
        }
        c.EffectiveRecord = pick;
        return c;
    }

    private static bool IsEmptyText(string s) { return string.IsNullOrWhiteSpace(s) || string.Equals(s.Trim(), "", StringComparison.OrdinalIgnoreCase); }

    // ---------- public API ----------

    /// <summary>
    /// Evaluate or start the trial from the stored record and an optional license
    /// key date. A clock more than 5 minutes behind the last recorded activity, or
    /// bar evidence ahead of the clock, ends the trial. Every evaluation records
    /// the latest activity time.
    /// </summary>
    public static FTPTrialResult Evaluate(IFTPTrialStore store, string machineId, DateTime? keyDate, DateTime nowUtc, DateTime? barEvidenceUtc, double lengthDays)
    {
        // The in-process lock is taken before the named mutex. Both are re-entrant on one thread,
        // which lets TryStartAuto call Evaluate while holding them.
        lock (ProcessLock)
        using (new NamedMutexScope())
        {
            TrialState read = Parse2(store, machineId);
            TrialRecord rec = read.EffectiveRecord;
            bool bad = read.IsTampered;

            if (rec == null)
            {
                if (bad)
                {
                    // With no readable record but a damaged slot, an already expired record is
                    // written so later calls find an expired trial rather than none.
                    TrialRecord anchor = new TrialRecord { StartTicks = nowUtc.Ticks, LastSeenTicks = nowUtc.Ticks, IsExpired = true, Mode = (keyDate.HasValue ? 'K' : 'A') };
                    rec = anchor;
                    Seed(store, rec, machineId);
                    return new FTPTrialResult { Started = true, Expired = true, EndUtc = nowUtc, Reason = "Trial record verification failed. Contact support.", Auto = rec.Mode == 'A' };
                }
                if (!keyDate.HasValue)
                    return new FTPTrialResult { Started = false, Expired = false, EndUtc = nowUtc, Reason = "No trial period" };
                DateTime keyEnd = EtDayEndUtc(keyDate.Value);
                // A key date already past on first run reports expiry without writing anything.
                if (nowUtc >= keyEnd)
                    return new FTPTrialResult { Started = false, Expired = true, EndUtc = keyEnd, Reason = "License expired on " + keyDate.Value.ToString("yyyy-MM-dd") };
                rec = new TrialRecord { StartTicks = nowUtc.Ticks, LastSeenTicks = nowUtc.Ticks, IsExpired = false, Mode = 'K' };
                Seed(store, rec, machineId);
                return new FTPTrialResult { Started = true, Expired = false, EndUtc = ComputeEndUtc(keyDate, nowUtc, lengthDays) };
            }

            DateTime firstUse = new DateTime(rec.StartTicks, DateTimeKind.Utc);
            DateTime lastUtc = new DateTime(rec.LastSeenTicks, DateTimeKind.Utc);
            DateTime endUtc = ComputeEndUtc(keyDate, firstUse, lengthDays);
            bool auto = rec.Mode == 'A';
            // A key trial without a key date is expired, and nothing is written.
            if (rec.Mode == 'K' && !keyDate.HasValue)
                return new FTPTrialResult { Started = true, Expired = true, EndUtc = endUtc, Reason = "No license key found for this trial." };

            // With last activity at 12:00, a clock reading 11:56 passes and one reading 11:54
            // counts as rollback.
            bool rollback = nowUtc < lastUtc - ActivityTolerance;
            // Bar timestamps ahead of the clock keep the trial locked.
            bool barAheadNow = barEvidenceUtc.HasValue && barEvidenceUtc.Value > nowUtc;
            // Work out the end rule before the Last watermark is moved forward.
            DateTime effLast = nowUtc > lastUtc ? nowUtc : lastUtc;
            // Bar data past the end expires the trial even when the clock has been set back.
            if (barEvidenceUtc.HasValue && barEvidenceUtc.Value > effLast) effLast = barEvidenceUtc.Value;
            string endAnnounce = null;
            if (rec.IsExpired) endAnnounce = "Trial ended.";
            else if (bad) endAnnounce = "Trial record verification failed. Contact support.";
            else if (rollback) endAnnounce = "Trial ended, system clock changes were detected.";
            else if (barAheadNow) endAnnounce = "Trial ended, system clock changes were detected.";
            else if (effLast >= endUtc) endAnnounce = "Trial ended.";
            bool expired = endAnnounce != null;
            // Bar evidence ahead of the clock expires this result but is not stored as expired, so
            // it clears once the clock catches up. Rollback, tampering and a reached end are
            // stored.
            bool latch = !rec.IsExpired && (bad || rollback || (effLast >= endUtc && !barAheadNow));
            if (latch) rec.IsExpired = true;
            // Last activity only moves forward, so a rolled-back clock never lowers it.
            if (nowUtc.Ticks > rec.LastSeenTicks) rec.LastSeenTicks = nowUtc.Ticks;
            // Both slots are rewritten only when one is missing, legacy or out of step, or state
            // changed. This restores a lost slot and skips needless writes.
            if (latch || bad || read.FileRecord == null || read.RegistryRecord == null || read.FileRecord.NeedsRewrite || read.RegistryRecord.NeedsRewrite
                || read.FileRecord.LastSeenTicks != rec.LastSeenTicks || read.RegistryRecord.LastSeenTicks != rec.LastSeenTicks
                || read.FileRecord.IsExpired != rec.IsExpired || read.RegistryRecord.IsExpired != rec.IsExpired) Seed(store, rec, machineId);
            return new FTPTrialResult { Started = true, Expired = expired, EndUtc = endUtc, Reason = endAnnounce, Auto = auto };
        }
    }

    /// <summary>Evaluates the trial without a license key date.</summary>
    public static FTPTrialResult AutoState(IFTPTrialStore store, string machineId, DateTime nowUtc, DateTime? barEvidenceUtc, double lengthDays)
    {
        return Evaluate(store, machineId, null, nowUtc, barEvidenceUtc, lengthDays);
    }

    /// <summary>
    /// The auto trial: no key date, the clock governs.
    /// Refuses if any trial state already exists.
    /// </summary>
    public static FTPTrialResult TryStartAuto(IFTPTrialStore store, string machineId, DateTime nowUtc)
    {
        // This check runs before any lock, so an empty id never touches storage.
        if (IsEmptyText(machineId))
            return new FTPTrialResult { Started = false, Expired = false, EndUtc = nowUtc, Reason = "Machine ID is unavailable. This computer user profile does not look fully signed in. Sign out and back in, or reboot once, then try again." };

        lock (ProcessLock)
        using (new NamedMutexScope())
        {
            TrialState c = Parse2(store, machineId);
            if (c.HasAnyRecord)
            {
                // This call uses no bar evidence and the default length, whatever the caller uses
                // elsewhere.
                FTPTrialResult existing = Evaluate(store, machineId, null, nowUtc, null, TrialLengthDays);
                if (existing.Active) existing.Reason = "Your trial is active";
                else if (existing.Reason != "Trial record verification failed. Contact support.") existing.Reason = "DENIED";
                return existing;
            }
            TrialRecord rec = new TrialRecord { StartTicks = nowUtc.Ticks, LastSeenTicks = nowUtc.Ticks, IsExpired = false, Mode = 'A' };
            Seed(store, rec, machineId);
            // The re-read confirms at least one slot took the write; if both failed the trial is
            // reported as not started.
            TrialState cc = Parse2(store, machineId);
            if (cc.EffectiveRecord == null) return new FTPTrialResult { Started = false, Expired = false, EndUtc = nowUtc, Reason = "Trial could not be started." };
            return new FTPTrialResult { Started = true, Expired = false, EndUtc = ComputeEndUtc(null, nowUtc, TrialLengthDays), Created = true, Auto = true };
        }
    }

    /// <summary>Record that the product is still in use.</summary>
    public static void Touch(IFTPTrialStore store, string machineId, DateTime nowUtc)
    {
        lock (ProcessLock)
        using (new NamedMutexScope())
        {
            TrialState c = Parse2(store, machineId);
            // Touch never sets expiry. It does nothing on tampering, on a missing record, or when
            // the clock is not ahead of the last activity.
            if (c.IsTampered) return;
            TrialRecord rec = c.EffectiveRecord;
            if (rec == null) return;
            if (nowUtc.Ticks <= rec.LastSeenTicks) return;
            rec.LastSeenTicks = nowUtc.Ticks;
            Seed(store, rec, machineId);
        }
    }

    /// <summary>True if either slot holds a trial record for this computer user (any format).</summary>
    public static bool HasRecord(IFTPTrialStore store, string machineId = null)
    {
        try
        {
            // Without a machine id any non-blank text counts, signed or not.
            if (machineId == null) return !string.IsNullOrWhiteSpace(store.ReadFile()) || !string.IsNullOrWhiteSpace(store.ReadReg());
            lock (ProcessLock)
            using (new NamedMutexScope()) { return Parse2(store, machineId).HasAnyRecord; }
        }
        catch { return false; }
    }

    /// <summary>
    /// The stored trial end, or the last recorded activity if that is earlier;
    /// null when no record exists.
    /// </summary>
    public static DateTime? EndedUtc(IFTPTrialStore store, string machineId, DateTime? keyDate, double lengthDays)
    {
        lock (ProcessLock)
        using (new NamedMutexScope())
        {
            TrialState c = Parse2(store, machineId);
            if (c.EffectiveRecord == null) return null;
            DateTime f = new DateTime(c.EffectiveRecord.StartTicks, DateTimeKind.Utc);
            DateTime g = new DateTime(c.EffectiveRecord.LastSeenTicks, DateTimeKind.Utc);
            // Auto records ignore the key date.
            DateTime e = ComputeEndUtc(c.EffectiveRecord.Mode == 'A' ? (DateTime?)null : keyDate, f, lengthDays);
            // The earlier of the computed end and the last recorded activity is returned.
            return e < g ? e : g;
        }
    }

    /// <summary>Whole days left, else whole hours left, or a short text when less than an hour remains.</summary>
    public static string DaysLeftText(DateTime endUtc, DateTime nowUtc)
    {
        TimeSpan left = endUtc - nowUtc;
        if (left.TotalDays >= 1.0)
        {
            // Rounds down, so 1.9 days shows "1 day left".
            int days = (int)Math.Floor(left.TotalDays);
            return days.ToString() + (days == 1 ? " day" : " days") + " left";
        }
        if (left.TotalHours >= 1.0)
        {
            int hours = (int)Math.Floor(left.TotalHours);
            return hours.ToString() + (hours == 1 ? " hour" : " hours") + " left";
        }
        return "Under 1 hour left";
    }

    public static string EtText(DateTime utc, string format)
    {
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Eastern()).ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>License tile line: days left and the end time in ET.</summary>
    public static string StatusText(DateTime endUtc, DateTime nowUtc)
    {
        return "" + DaysLeftText(endUtc, nowUtc) + " ·" + EtText(endUtc, "h:mm tt") + "#";
    }
}
