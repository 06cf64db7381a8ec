// A plain stand-in for the Steam client (Steamworks.NET API), no real Steam: achievements and stats
// are kept in memory for one Steam session (from InitEx on; there is no schema: any name is accepted)
// and can be read back.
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

        /// <summary>True, with pbAchieved telling whether SetAchievement was called for it.</summary>
        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            lock (gate) pbAchieved = pchName != null && achieved.Contains(pchName);
            return !string.IsNullOrEmpty(pchName);
        }

        public static bool SetStat(string pchName, int nData)
        {
            if (string.IsNullOrEmpty(pchName)) return false;
            lock (gate) ints[pchName] = nData;
            return true;
        }

        /// <summary>False (and 0) for a stat never set.</summary>
        public static bool GetStat(string pchName, out int pData)
        {
            lock (gate) { pData = 0; return pchName != null && ints.TryGetValue(pchName, out pData); }
        }

        /// <summary>Nothing to upload: what was set is already what reads back.</summary>
        public static bool StoreStats() => SteamAPI.Initialized;
    }
}
