/*
 * End-to-end tests of bug reporting. Server starts the built ReportServer.dll through dotnet on a
 * free loopback port with a store folder where reports land as numbered JSON files. PlayerRun
 * starts the built player pointed at a report URL and drives it with text commands on standard
 * input, gathering its output on a background thread. Tests send reports through the menu and read
 * back what the server stored. Others check refused forms in-process, an unreachable server and an
 * error answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using QuaviVex.Player;
using UnityEngine.UIElements;
using Xunit;

namespace QuaviVex.Tests.Report
{
    /// <summary>The built report server (ReportServer.dll beside the tests) on a free loopback port.</summary>
    sealed class Server : IDisposable
    {
        public readonly string Store;
        /// <summary>
        /// Chosen once per instance; it is used both to start the server and to build Url.
        /// </summary>
        public readonly int Port = FreePort();
        readonly Process process;

        public Server(string store = null)
        {
            // A fresh folder by default, so each server numbers its reports from #1.
            Store = store ?? Kit.NewFolder();
            // Redirected output lets the constructor read the server's first line; redirection
            // requires UseShellExecute false.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ReportServer.dll"));
            info.ArgumentList.Add(Port.ToString());
            info.ArgumentList.Add(Store);
            process = Process.Start(info);
            // ReadLine blocks until the server prints its banner, so no test request goes out
            // before that point.
            Assert.StartsWith("Report server on", process.StandardOutput.ReadLine());
        }

        public string Url => $"http://127.0.0.1:{Port}/reports";

        /// <summary>Report number <paramref name="n"/> as the server stored it.</summary>
        public JsonElement Stored(int n) => JsonDocument.Parse(File.ReadAllText(Path.Combine(Store, n + ".json"))).RootElement;

        /// <summary>
        /// Binding port 0 makes the OS assign a free port; the port is read and the listener
        /// released so another process can bind it.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Kill(true) also ends child processes; the server does not stop on its own.
        /// </summary>
        public void Dispose() { process.Kill(true); process.Dispose(); }
    }

    /// <summary>The built player, driven through its standard input as a person would.</summary>
    sealed class PlayerRun : IDisposable
    {
        readonly Process process;
        readonly List<string> printed = new List<string>();

        public PlayerRun(string reportUrl)
        {
            process = Kit.StartPlayer(Kit.NewFolder(), "-dcNoSteam", "-dcReportUrl", reportUrl);
            // Reads output until the stream ends (null). The lock guards the list that Sees reads
            // and clears, and IsBackground keeps the thread from holding the test host open.
            new Thread(() => { string l; while ((l = process.StandardOutput.ReadLine()) != null) lock (printed) printed.Add(l); }) { IsBackground = true }.Start();
        }

        public void Do(params string[] actions)
        {
            // Each action goes to the player as one command line.
            foreach (var a in actions) process.StandardInput.WriteLine(a);
        }

        /// <summary>Looks at the screen until <paramref name="text"/> shows; fails after 60 s (a busy machine can take long to start the player).</summary>
        public void Sees(string text)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 60)
            {
                // Asks the player to print its screen each round, then waits 150 ms for the output
                // thread to collect it.
                Do("screen");
                Thread.Sleep(150);
                lock (printed)
                {
                    // A "[screen] nothing to do" line fails the test at once instead of waiting
                    // out the 60 s.
                    Assert.DoesNotContain(printed, l => l.StartsWith("[screen] nothing to do"));
                    // The text must appear between ": " and " @" in a screen line. Clearing on
                    // success stops the next Sees from matching stale output.
                    if (printed.Any(l => l.StartsWith("[screen] ") && l.Contains(": " + text + " @"))) { printed.Clear(); return; }
                }
            }
            Assert.Fail($"\"{text}\" never showed");
        }

        /// <summary>Menu → Report a bug / suggest, the form filled in and sent.</summary>
        public void Report(string title, string description, string kind = "Bug")
        {
            Do("click Report a bug / suggest");
            Sees("REPORT A BUG");
            // The button text "Send  ➤" has two spaces and must match exactly.
            Do("click " + kind, "set TITLE=" + title, "set DESCRIPTION=" + description, "click Send  ➤");
        }

        public void Dispose() { process.Kill(true); process.Dispose(); }
    }

    public class ReportTests
    {
        [Fact]
        public void ABugReportFromThePauseMenuArrivesWithTheContextAndTheLog()
        {
            using var server = new Server();
            using var player = new PlayerRun(server.Url);
            player.Do("click Single player");
            player.Sees("Play");
            player.Do("click Play");
            player.Sees("Leave game");
            player.Do("key escape");
            player.Sees("Paused");
            player.Report("Bang missed the bandit", "I played Bang on my left neighbour and nothing happened.");
            // The number is #1 because this server started with an empty store.
            player.Sees("Thanks! Bug report #1 was sent to the developers.");

            var report = server.Stored(1);
            Assert.Equal("bug", report.GetProperty("type").GetString());
            Assert.Equal("Bang missed the bandit", report.GetProperty("title").GetString());
            string description = report.GetProperty("description").GetString();
            // The user's text comes first, followed by a blank line and a "---" separator, and the
            // context lines are appended after it.
            Assert.StartsWith("I played Bang on my left neighbour and nothing happened.\n\n---\n", description);
            Assert.Contains("Mode: Offline · games this session: 0", description);
            Assert.Contains("players · phase ", description);
            // The player's log travels in its own field, apart from the description.
            Assert.Contains("[QuaviVex] Offline game", report.GetProperty("log").GetString());
        }

        [Fact]
        public void ASuggestionArrivesAsAnEnhancement()
        {
            using var server = new Server();
            using var player = new PlayerRun(server.Url);
            player.Report("Replay the duel", "After High Noon I'd like to watch the draw again.", "Suggestion");
            player.Sees("Thanks! Suggestion #1 was sent to the developers.");
            Assert.Equal("enhancement", server.Stored(1).GetProperty("type").GetString());
        }

        [Fact]
        public void ATooShortTitleOrAnEmptyDescriptionIsRefusedWithoutSending()
        {
            // Runs in-process with no server, since nothing may be sent.
            var run = Running.Start();
            run.Click("Report a bug / suggest");
            var send = (Button)ScreenInput.Find(run.Root, "Send  ➤");
            // One case has a two-character title and the other a description of spaces only.
            foreach (var (title, description) in new[] { ("ab", "The table froze."), ("Table froze", "   ") })
            {
                Assert.True(ScreenInput.Set(run.Root, "TITLE", title) && ScreenInput.Set(run.Root, "DESCRIPTION", description));
                run.Click("Send  ➤");
                // The Send button is disabled, and the form stays open without showing Sending….
                Assert.False(send.enabledInHierarchy);
                Assert.False(run.Shows("Sending…"));
                Assert.True(run.Shows("REPORT A BUG"));
            }
        }

        [Fact]
        public void WithTheServerDownTheWindowSaysNoAnswer()
        {
            // The port was free when checked and nothing is started on it, so the player gets no
            // answer.
            using var player = new PlayerRun($"http://127.0.0.1:{Server.FreePort()}/reports");
            player.Report("Cards vanish", "The hand was empty after reloading.");
            player.Sees("No answer from the report server – check your connection and try again later.");
        }

        [Fact]
        public void AnErrorAnswerFromTheServerShowsItsText()
        {
            // Every report the window lets through passes the server's checks, so the server's error
            // answer is reached by a -dcReportUrl with a path it doesn't serve.
            using var server = new Server();
            // The server is up, but the URL's path is not one it serves, and the player shows the
            // server's error text.
            using var player = new PlayerRun($"http://127.0.0.1:{server.Port}/api/wrong");
            player.Report("Cards vanish", "The hand was empty after reloading.");
            player.Sees("No such endpoint: /api/wrong");
        }
    }
}
