/*
 * Tests the Steam layer end to end: each test drives a running game through menu clicks or
 * controller calls, pumps frames, then checks the captured console log and Steam lobby data. The
 * constructor points QUAVIVEX_SHARED at a fresh folder, clears the static invite and achievement
 * hooks, and redirects Console output into a buffer. Dispose shuts the engine loop and restores
 * each of these, plus the Steam init result. Helpers pump frames until a condition holds, host
 * through the menu and read the lobby id from the log, or read a separate player process's output
 * until a given text appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using QuaviVex.Core;
using QuaviVex.Presentation;
using QuaviVex.Steam;
using Steamworks;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace QuaviVex.Tests.Steam
{
    /// <summary>The Steam jobs, each in a shared folder of its own (lobbies and relay codes start empty).</summary>
    public sealed class SteamTests : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can put back the variable the constructor overwrites.
        /// </summary>
        readonly string sharedBefore = Environment.GetEnvironmentVariable("QUAVIVEX_SHARED");
        readonly TextWriter outBefore = Console.Out;
        /// <summary>
        /// Printed reads this buffer whole, so assertions see everything logged since the test
        /// began.
        /// </summary>
        readonly StringWriter printed = new StringWriter();

        public SteamTests()
        {
            Environment.SetEnvironmentVariable("QUAVIVEX_SHARED", Kit.NewFolder());
            // What a new process starts without: no invites, no sink.
            FriendInvites.Current = null;
            PlayerProfile.Sink = null;
            // Synchronized serializes writes, since output can arrive from threads other than the
            // test's.
            Console.SetOut(TextWriter.Synchronized(printed));
        }

        public void Dispose()
        {
            EngineLoop.Shutdown();
            Console.SetOut(outBefore);
            Environment.SetEnvironmentVariable("QUAVIVEX_SHARED", sharedBefore);
            // Static and changed by WithoutSteamOnlyJoinCodesRemain, so later tests would
            // otherwise start without a Steam client.
            SteamAPI.StandInInitResult = ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
            FriendInvites.Current = null;
            PlayerProfile.Sink = null;
        }

        string Printed => printed.ToString();

        /// <summary>Frames in real time, for what other threads or processes answer.</summary>
        static void Pump(Running run, Func<bool> done, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            // The condition is tested before each frame; each pass advances one 0.1 s frame, then
            // sleeps 5 ms so other threads and processes get time to answer.
            while (!done() && clock.Elapsed.TotalSeconds < seconds) { run.Frames(1, 0.1f); Thread.Sleep(5); }
            // done() is checked once more so a timeout fails with a message, e.g. "not reached in
            // 20 s".
            Assert.True(done(), "not reached in " + seconds + " s");
        }

        /// <summary>Multiplayer → Host a game, as a person does; the lobby id the log names.</summary>
        ulong HostThroughTheMenu(Running run)
        {
            run.Click("Multiplayer");
            run.Click("Host a game");
            // Both the log line and the invite button must be present before the id is read.
            Pump(run, () => Printed.Contains("Steam lobby") && run.Shows("Invite Steam friends"));
            // Group 1 is the digits, so "Steam lobby 42 ready" yields 42; with no match the empty
            // string makes ulong.Parse throw.
            return ulong.Parse(Regex.Match(Printed, @"Steam lobby (\d+) ready").Groups[1].Value);
        }

        /// <summary>What a player started with these arguments prints until <paramref name="text"/> shows (30 s at most).</summary>
        static string PrintedUntil(string text, params string[] args)
        {
            using var p = Kit.StartPlayer(Kit.NewFolder(), args);
            string seen = "";
            var clock = Stopwatch.StartNew();
            while (!seen.Contains(text) && clock.Elapsed.TotalSeconds < 30) seen += p.StandardOutput.ReadLine() + "\n";
            // Kill(true) also ends the player's child processes.
            p.Kill(true);
            return seen;
        }

        [Fact]
        public void AHostWithACodeGetsALobbyFriendsAreInvitedTo()
        {
            var run = Running.Start();
            ulong id = HostThroughTheMenu(run);
            var lobby = new CSteamID(id);
            // The lobby carries the relay join code under bb_code and the game version under
            // bb_version, which is what a joining friend reads.
            Assert.Equal(run.Scene.Online.JoinCode, SteamMatchmaking.GetLobbyData(lobby, "bb_code"));
            Assert.Equal(Application.version, SteamMatchmaking.GetLobbyData(lobby, "bb_version"));
            Assert.Contains("Rich presence connect: +connect_lobby " + id, Printed);
            run.Click("Invite Steam friends");
            Assert.Contains("invite dialog for lobby " + id, Printed);
        }

        [Theory]
        [InlineData(true)]      // started with +connect_lobby ID
        [InlineData(false)]     // already in its main menu: "Join game" on the host in the friends list
        public void AFriendJoinsTheHostsLobbyByTheCodeAndTheGameRuns(bool launched)
        {
            var run = Running.Start();
            run.Scene.Controller.HostWithCode("Ann");
            Pump(run, () => Printed.Contains("Steam lobby"));
            string id = Regex.Match(Printed, @"Steam lobby (\d+) ready").Groups[1].Value;

            // Launched, the guest gets +connect_lobby as if Steam started it from an invite;
            // otherwise it starts plain and is told to join later on stdin.
            using var guest = launched ? Kit.StartPlayer(Kit.NewFolder(), "+connect_lobby", id) : Kit.StartPlayer(Kit.NewFolder());
            var seen = new StringBuilder();
            // Lines arrive on a reader thread, so both appending and reading lock the builder.
            guest.OutputDataReceived += (s, e) => { lock (seen) seen.AppendLine(e.Data); };
            guest.BeginOutputReadLine();
            string Seen() { lock (seen) return seen.ToString(); }
            // The finally kills the guest even when a Pump assertion fails.
            try
            {
                Pump(run, () => Seen().Contains("Steam ready"));
                // Sent only after the guest reports Steam ready, so the command is not issued
                // before its Steam layer exists.
                if (!launched) guest.StandardInput.WriteLine("steam join");
                // Two members means the host plus the guest.
                Pump(run, () => run.Scene.Online.Host.Members.Count == 2, 30);
                Assert.Contains("Joining code " + run.Scene.Online.JoinCode + " from Steam", Seen());
                // The test expects null here from a started game.
                Assert.Null(run.Scene.Controller.HostStartGame(4));
                Pump(run, () => Seen().Contains("Game #1 at the table"), 30);
            }
            finally { guest.Kill(true); }
        }

        [Fact]
        public void JoiningALobbyWithoutACodeSaysSo()
        {
            // A friend's invite for a lobby that holds no code.
            string seen = PrintedUntil("no game code", "+connect_lobby", "109775240917123073");
            Assert.Contains("The friend's Steam lobby has no game code", seen);
            Assert.DoesNotContain("Joining code", seen);
        }

        [Fact]
        public void BackToTheMenuLeavesTheLobbyAndClearsThePresence()
        {
            var run = Running.Start();
            var lobby = new CSteamID(HostThroughTheMenu(run));
            run.Click("Back to menu");
            run.Frames(2, 0.1f);
            // After leaving, reading the lobby's code yields an empty string.
            Assert.Equal("", SteamMatchmaking.GetLobbyData(lobby, "bb_code"));
            // The clear must follow the last connect line; a missing clear gives -1 and fails.
            Assert.True(Printed.LastIndexOf("Rich presence cleared") > Printed.LastIndexOf("Rich presence connect"));
            Assert.False(FriendInvites.Current.CanInvite);
        }

        [Fact]
        public void WithoutSteamOnlyJoinCodesRemain()
        {
            SteamAPI.StandInInitResult = ESteamAPIInitResult.k_ESteamAPIInitResult_NoSteamClient;
            var run = Running.Start();
            Assert.Contains("join codes only", Printed);
            Assert.Null(FriendInvites.Current);
            Assert.Null(PlayerProfile.Sink);
            run.Click("Multiplayer");
            run.Click("Host a game");
            // The fallback keeps Shows from getting null until the code exists.
            Pump(run, () => run.Shows(run.Scene.Online.JoinCode ?? "?"));
            Assert.False(run.Shows("Invite Steam friends"));

            // -dcNoSteam: the Steam layer is not even started, the code is still handed out.
            string seen = PrintedUntil("join code", "-dcNoSteam", "-dcHostCode");
            Assert.Contains("Relay host ready, join code", seen);
            Assert.DoesNotContain("Steam", seen);
        }

        [Fact]
        public void AnAchievementEarnedInAGameReachesSteam()
        {
            var run = Running.Start();
            Assert.IsType<SteamAchievementSink>(PlayerProfile.Sink);
            // What the game's tracker hands the profile when a gagged player sends a quip.
            var match = new MatchAchievements();
            match.Said(true);
            // Drain hands over the progress the tracker collected, which the profile then forwards
            // to the Steam sink.
            PlayerProfile.Current.ApplyProgress(match.Drain());
            Assert.Contains("Achievement set: GAGGED_QUIP", Printed);
            Assert.Contains($"Stat set: {Achievements.StatQuips} = 1", Printed);
            // A booked match sets the progress stats it changed.
            PlayerProfile.Current.BookMatch(new MatchSummary { Won = true, Survived = true, TablePlayers = 4, Takedowns = 2 });
            Assert.Contains($"Stat set: {Achievements.StatGames} = 1", Printed);
            Assert.Contains($"Stat set: {Achievements.StatTakedowns} = 2", Printed);
        }
    }
}
