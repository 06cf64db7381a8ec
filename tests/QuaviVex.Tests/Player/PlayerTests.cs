/*
 * Two end-to-end checks of the player: one drives an in-process running scene on autopilot through
 * a whole offline game, and the other starts the built player as its own process with command-line
 * switches and reads its standard output.
 */
using System.Diagnostics;
using QuaviVex.Core;
using Xunit;

namespace QuaviVex.Tests.Player
{
    public class PlayerTests
    {
        [Fact]
        public void AnOfflineGameRunsToGameOverOnItsOwn()
        {
            var run = Running.Start();
            run.Scene.AutoPilot.Active = true;
            run.Scene.Controller.BotDelay = 0.05f;
            run.Scene.Controller.StartOffline();
            // Advances the scene in 0.1 s steps until the session's view reaches GameOver; the
            // `?.` chain tolerates a session or view that does not exist yet.
            run.Until(() => run.Scene.Controller.Session?.View?.Phase == Phase.GameOver, 60000, 0.1f);
            Assert.NotNull(run.Scene.Controller.Session.View.Result);
            // The autopilot's games are not booked to the profile.
            Assert.Equal(0, QuaviVex.Presentation.PlayerProfile.Current.Games);
        }

        [Fact]
        public void LaunchArgumentsSetTheModeAndTheTable()
        {
            using var p = Kit.StartPlayer(Kit.NewFolder(), "-dcOffline", "-dcMode", "ffa", "-dcPlayers", "3", "-dcNoSteam");
            string seen = "";
            var clock = Stopwatch.StartNew();
            // ReadLine blocks, so the 60 s limit is only checked between lines; a null at end of
            // stream adds just "\n".
            while (!seen.Contains("at the table") && clock.Elapsed.TotalSeconds < 60)
                seen += p.StandardOutput.ReadLine() + "\n";
            // Kill(true) ends the player and its child processes, since the player keeps running
            // after the table line.
            p.Kill(true);
            Assert.Contains("Offline game from the command line (mode ffa, players 3)", seen);
            Assert.Contains("Game #1 at the table: 3 players", seen);
        }
    }
}
