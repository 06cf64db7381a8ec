using QuaviVex.Core;
using Steamworks;

namespace QuaviVex.Steam
{
    /// <summary>
    /// Mirrors the profile's earned achievements and progress stats to Steam's user stats.
    /// Set as PlayerProfile.Sink by SteamInvites once Steam is ready.
    /// </summary>
    public sealed class SteamAchievementSink : IAchievementSink
    {
        public void Unlock(string achievementId)
        {
            if (SteamUserStats.SetAchievement(achievementId)) SteamUserStats.StoreStats();
        }

        public void SetStat(string stat, int value)
        {
            if (SteamUserStats.SetStat(stat, value)) SteamUserStats.StoreStats();
        }
    }
}
