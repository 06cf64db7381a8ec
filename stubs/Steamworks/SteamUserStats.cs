// A plain stand-in for the Steam client (Steamworks.NET API), no real Steam: achievements and stats
// are kept in memory for one Steam session (from InitEx on; there is no schema: any name is accepted),
// and each one that is set or changes is shown on standard output.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUserStats
    {
        static readonly object gate = new object();
        static readonly HashSet<string> achieved = new HashSet<string>();
        static readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        internal static void Clear()
        {
            lock (gate) { achieved.Clear(); ints.Clear(); }
        }

        public static bool SetAchievement(string pchName)
        {
            if (string.IsNullOrEmpty(pchName)) return false;
            bool added;
            lock (gate) added = achieved.Add(pchName);
            if (added) Console.WriteLine("[Steam stand-in] Achievement set: " + pchName);
            return true;
        }

        public static bool SetStat(string pchName, int nData)
        {
            if (string.IsNullOrEmpty(pchName)) return false;
            bool changed;
            lock (gate) { changed = (ints.TryGetValue(pchName, out int was) ? was : 0) != nData; ints[pchName] = nData; }
            if (changed) Console.WriteLine($"[Steam stand-in] Stat set: {pchName} = {nData}");
            return true;
        }

        /// <summary>Nothing to upload: what was set is already Steam's.</summary>
        public static bool StoreStats() => SteamAPI.Initialized;
    }
}
