using System;
using System.Globalization;
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Settings for a numbered tester copy, loaded from Resources.
    /// </summary>
    [CreateAssetMenu(menuName = "QuaviVex/Tester edition info")]
    public class TesterEditionInfo : ScriptableObject
    {
        public bool Enabled;
        public int CopyNumber;
        /// <summary>Display only.</summary>
        public string TesterName = "";
        public string ValidUntil = "2026-12-01";

        public DateTime ValidUntilUtc
        {
            get
            {
                // An unparseable date yields MinValue, which makes Check report Expired.
                if (!DateTime.TryParseExact(ValidUntil, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
                    return DateTime.MinValue;
                // For day D, parsing gives midnight UTC at the start of D, and adding one day
                // moves expiry to the end of D.
                return d.AddDays(1); // inclusive: valid for the whole of that day
            }
        }
    }

    /// <summary>
    /// Expiry check for tester copies. The latest time seen is stored, so a
    /// clock turned back can be noticed.
    /// </summary>
    public static class TesterEdition
    {
        public enum State { Running, Expired, ClockTurnedBack }

        const string SeenKey = "dc.tester.seen";
        /// <summary>Slack for travel, for rollover, and for an honest OS
        /// correction of a few hours; a clock moved back by more than this is
        /// what the rule is for.</summary>
        static readonly TimeSpan Tolerance = TimeSpan.FromDays(2);

        static TesterEditionInfo info;
        static bool loaded;

        public static TesterEditionInfo Info
        {
            get
            {
                // The flag ensures a missing asset is looked up only once.
                if (!loaded) { info = Resources.Load<TesterEditionInfo>("TesterEdition"); loaded = true; }
                return info != null && info.Enabled ? info : null;
            }
        }

        public static bool IsTester => Info != null;

        /// <summary>
        /// Call once, from startup, before the main menu. Returns Expired when
        /// the copy must stop; the caller decides what that looks like.
        /// </summary>
        public static State Check()
        {
            var i = Info;
            if (i == null) return State.Running;

            DateTime now = DateTime.UtcNow;
            // A missing or unparseable value counts as 0 ticks.
            long seenTicks = long.TryParse(PlayerPrefs.GetString(SeenKey, "0"), out var s) ? s : 0;
            // A bad stored value is clamped rather than swapped for today's date:
            // it would otherwise move the high-water mark backwards, and a single
            // bad value would be permanent from then on.
            var seen = new DateTime(
                Math.Max(0, Math.Min(seenTicks, DateTime.MaxValue.Ticks)),
                DateTimeKind.Utc);

            // Only ever moves forward.
            if (now > seen)
            {
                PlayerPrefs.SetString(SeenKey, now.Ticks.ToString(CultureInfo.InvariantCulture));
                PlayerPrefs.Save();
            }

            // Expiry is judged against the later of the two times, so turning the clock back
            // cannot undo it.
            var reference = now > seen ? now : seen;
            // Expired is checked first and wins over ClockTurnedBack.
            if (reference >= i.ValidUntilUtc) return State.Expired;
            // A stored time 3 days ahead of now reports ClockTurnedBack; 1 day ahead still runs.
            if (seen - now > Tolerance) return State.ClockTurnedBack;
            return State.Running;
        }

        /// <summary>The last valid day, for display.</summary>
        public static string ValidUntilText => Info == null
            ? "" : Info.ValidUntilUtc.AddDays(-1).ToString("d MMM yyyy", CultureInfo.InvariantCulture);

        /// <summary>Marks the log too, so a bug report already tells whether
        /// the person was a tester or not.</summary>
        public static void LogStartup()
        {
            var i = Info;
            if (i != null)
                Debug.Log($"[QuaviVex] Tester edition No. {i.CopyNumber:000} for {i.TesterName}, valid until {ValidUntilText}");
        }
    }
}
