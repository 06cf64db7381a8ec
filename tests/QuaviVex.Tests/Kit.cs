using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using QuaviVex.Presentation;
using QuaviVex.Player;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

// The engine stand-in is one process-wide world: tests that run it take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaviVex.Tests
{
    /// <summary>The game as the player starts it, in a data folder of its own, run frame by frame.</summary>
    public sealed class Running
    {
        public Scene Scene;
        public string DataFolder;
        public VisualElement Root => Scene.Document.rootVisualElement;

        /// <summary>A fresh start: empty world, new data folder (or <paramref name="data"/> to start again on it).</summary>
        public static Running Start(string data = null)
        {
            data ??= Kit.NewFolder();
            Environment.SetEnvironmentVariable("QUAVIVEX_DATA", data);
            // What a new process starts without: the loaded profile and language, and the command line's table.
            typeof(PlayerProfile).GetField("current", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(Localization).GetField("ready", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            GameController.ModeOverride = null;
            GameController.PlayersOverride = 0;
            var run = new Running { DataFolder = data, Scene = Program.Start() };
            run.Frames(2);
            return run;
        }

        public void Frames(int count, float dt = 1f / 30)
        {
            for (int i = 0; i < count; i++) EngineLoop.Frame(dt);
        }

        /// <summary>Runs frames until <paramref name="done"/> holds; fails after <paramref name="maxFrames"/>.</summary>
        public void Until(Func<bool> done, int maxFrames = 20000, float dt = 1f / 30)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return;
                EngineLoop.Frame(dt);
            }
            Assert.True(done(), $"not reached in {maxFrames} frames");
        }

        /// <summary>Clicks the topmost shown element with this text, then runs a frame.</summary>
        public void Click(string text)
        {
            Assert.True(ScreenInput.Click(Root, text), $"no \"{text}\" on screen");
            Frames(1);
        }

        /// <summary>Presses a key for one frame.</summary>
        public void Key(string name)
        {
            KeyControl key = ScreenInput.Key(name);
            key.StandInPress();
            Frames(1);
            key.StandInRelease();
            Frames(1);
        }

        public bool Shows(string text) => ScreenInput.Find(Root, text) != null;

        /// <summary>Ends the run as quitting would, so PlayerPrefs and the profile are written.</summary>
        public void Stop() => EngineLoop.Shutdown();
    }

    public static class Kit
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qv-test-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts the built player (QuaviVex.dll beside the tests) with its own data folder.</summary>
        public static Process StartPlayer(string data, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "QuaviVex.dll"));
            foreach (var a in args) info.ArgumentList.Add(a);
            info.Environment["QUAVIVEX_DATA"] = data;
            return Process.Start(info);
        }

        /// <summary>Runs the player to its exit and gives what it printed.</summary>
        public static string RunPlayer(int timeoutSeconds, params string[] args)
        {
            using var p = StartPlayer(NewFolder(), args);
            var output = p.StandardOutput.ReadToEndAsync();
            bool exited = p.WaitForExit(timeoutSeconds * 1000);
            if (!exited) p.Kill(true);
            Assert.True(exited, "the player did not quit: " + output.Result);
            Assert.Equal(0, p.ExitCode);
            return output.Result;
        }
    }
}
