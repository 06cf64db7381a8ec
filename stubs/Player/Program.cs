// Stand-in for Unity's player (not the real engine): starts the program the way Unity starts a built
// game. It runs the SubsystemRegistration methods, builds the scene in code (Scene.cs), runs the
// AfterSceneLoad methods of every game assembly, then the frame loop in real time until Application.Quit.
// What a person types on standard input reaches the screens through ScreenInput.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

namespace QuaviVex.Player
{
    public static class Program
    {
        /// <summary>The game's assemblies, in the order Unity would load them.</summary>
        static readonly Assembly[] GameAssemblies =
        {
            typeof(QuaviVex.Core.Game).Assembly,
            typeof(QuaviVex.Presentation.GameController).Assembly,
            typeof(QuaviVex.Networking.NetcodeOnlineService).Assembly,
            typeof(QuaviVex.Steam.SteamInvites).Assembly,
        };

        public static int Main()
        {
            var scene = Start();
            ScreenInput.Listen();
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!EngineLoop.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                ScreenInput.Apply(scene.Document.rootVisualElement);
                EngineLoop.Frame((float)(now - last));
                last = now;
                double wait = 1.0 / 60 - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            EngineLoop.Shutdown();
            return EngineLoop.ExitCode;
        }

        /// <summary>Everything Unity does before the first frame, in a fresh engine world; the scene it built.</summary>
        public static Scene Start()
        {
            EngineLoop.Reset();
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            var scene = Scene.Build();
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
            return scene;
        }

        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var method in GameAssemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(all)))
            {
                var mark = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (mark != null && mark.loadType == when) method.Invoke(null, null);
            }
        }
    }
}
