using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuaviVex.Core;
using QuaviVex.Player;
using QuaviVex.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace QuaviVex.Tests.Hud
{
    /// <summary>A seeded offline game started from the menu, played by pointer and keys as a person would.</summary>
    internal static class HudKit
    {
        public const float Dt = 0.1f;

        /// <summary>Starts the player, deals a seeded game from the Single player menu; the local seat is human.</summary>
        public static Running Deal(int seed, string mode = null, int players = 0, string data = null, bool scenes = false, bool tips = false)
        {
            var run = Running.Start(data);
            PlayerPrefs.SetInt("dc.tempo", 4);                    // Veterans: short captions
            // Tips stay off unless the test is about them.
            PlayerPrefs.SetInt("dc.tips", tips ? 1 : 0);
            ActionDirector.ScenesEnabled = scenes;
            Set(run.Scene.Controller, "seed", seed);
            GameController.ModeOverride = mode;
            GameController.PlayersOverride = players;
            run.Click("Single player");
            run.Click("Play");
            run.Scene.Controller.BotDelay = 0.1f;
            run.Until(() => View(run) != null, 50, Dt);
            run.Run(20);                                          // the camera glides to the table
            return run;
        }

        public static object Get(object target, string field) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        public static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

        public static LocalGameSession Session(Running run) => (LocalGameSession)run.Scene.Controller.Session;
        public static Game Game(Running run) => Session(run).Game;
        public static PlayerView View(Running run) => run.Scene.Controller.Session?.View;
        public static int Me(Running run) => Session(run).LocalPlayerId;

        /// <summary>Other living players the pointer can reach on the table right now (a seat under a HUD panel is
        /// out of reach), the one across the table first.</summary>
        public static int[] InView(Running run)
        {
            var reach = new HashSet<int>(Grid(Vector2.zero, new Vector2(Screen.width, Screen.height)).Select(p => Under(run, p).Player));
            var table = run.Scene.Table;
            return View(run).Players.Where(p => p.Id != Me(run) && p.IsAlive && reach.Contains(p.Id))
                .OrderBy(p => Math.Abs(table.SeatOf(p.Id) - 3)).Select(p => p.Id).ToArray();
        }

        /// <summary>Calls one of Game's internal Test* seams, only to set a situation up.</summary>
        public static object Seam(this Game game, string name, params object[] args)
        {
            var m = typeof(Game).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
            try { return m.Invoke(game, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static void Run(this Running run, int frames) => run.Frames(frames, Dt);
        public static void Wait(this Running run, Func<bool> done, int maxFrames = 3000) => run.Until(done, maxFrames, Dt);

        /// <summary>Plays on until it is the local player's turn with nothing asked of anyone; meanwhile answers what
        /// the local seat is asked with "take it" (or drops the first card).</summary>
        public static void MyTurn(Running run, int maxFrames = 3000)
        {
            run.Wait(() =>
            {
                var v = View(run);
                if (v.MustRespond && v.RequestKind != RequestKind.Draw)
                    Game(run).Respond(Me(run), v.RequestKind == RequestKind.Discard ? v.OwnHand[0].Uid : null);
                return v.Phase == Phase.Playing && v.IsMyTurn && !v.MustRespond || v.Phase == Phase.GameOver;
            }, maxFrames);
        }

        /// <summary>Space ends the turn; a hand over the limit is cut down by clicking cards.</summary>
        public static void EndTurn(Running run)
        {
            run.Key("space");
            while (View(run).MustRespond && View(run).RequestKind == RequestKind.Discard) ClickHand(run, View(run).OwnHand[0].Uid);
        }

        /// <summary>The topmost shown element whose text starts with this.</summary>
        public static TextElement Text(Running run, string prefix) =>
            ScreenInput.Visible(run.Root).OfType<TextElement>().LastOrDefault(t => t.text != null && t.text.StartsWith(prefix));

        public static bool ShowsPrefix(Running run, string prefix) => Text(run, prefix) != null;

        public static string Toast(Running run) =>
            All(run.Root).OfType<Label>().First(l => l.ClassListContains("dc-toast")).text;

        /// <summary>Every element of the tree, shown or not.</summary>
        public static IEnumerable<VisualElement> All(VisualElement e) => new[] { e }.Concat(e.Children().SelectMany(All));

        /// <summary>What TableInput makes of the pointer at this screen spot (bottom-left origin):
        /// the card under it and the player it names, the same order of checks it uses.</summary>
        public static (CardView Card, int Player) Under(Running run, Vector2 p)
        {
            var input = run.Scene.Input;
            var table = run.Scene.Table;
            var ui = new Vector2(p.x, Screen.height - p.y);
            if (OverHud(run, p)) return (null, -1);
            int plate = input.PlateUnderPointer?.Invoke(ui) ?? -1;
            if (plate >= 0) return (null, plate);
            CardView card = null;
            SeatTarget seat = null;
            if (Physics.Raycast(Camera.main.ScreenPointToRay(p), out var hit, 20f))
            {
                card = hit.collider.GetComponentInParent<CardView>();
                seat = hit.collider.GetComponentInParent<SeatTarget>();
            }
            var docked = table.IsInOwnHand(card) ? null : input.HotbarUnderPointer?.Invoke(ui);
            if (docked != null) { card = docked; seat = null; }
            int owner = table.EquipmentOwnerOf(card);
            int player = seat != null ? table.Layout.PlayerAtSeat(seat.SeatIndex, table.LocalId, table.PlayerCount)
                : owner >= 0 && owner != table.LocalId ? owner : card != null ? table.OpponentOwnerOf(card) : -1;
            return (card, player);
        }

        /// <summary>Moves the pointer to a spot where <paramref name="wanted"/> holds, checks it still holds
        /// there a few frames later (the camera drifts, hovered cards rise), then clicks the left button for a frame.</summary>
        public static void ClickWhere(Running run, Func<Vector2, bool> wanted, Vector2 near, bool click = true)
        {
            for (int tries = 0; tries < 8; tries++)
            {
                var spot = Grid(Vector2.zero, new Vector2(Screen.width, Screen.height)).OrderBy(q => (q - near).sqrMagnitude).FirstOrDefault(wanted);
                if (spot.Equals(default(Vector2)))
                {
                    // a hovered card may stand in the way: point off the table and let it settle
                    Mouse.current.StandInMoveTo(new Vector2(Screen.width - 2, Screen.height / 2f));
                    run.Run(8);
                    continue;
                }
                Mouse.current.StandInMoveTo(spot);
                run.Run(4);                                       // hovered cards rise, the rest settle
                near = spot;
                if (!wanted(spot)) continue;
                if (!click) return;
                Mouse.current.leftButton.StandInPress();
                run.Run(1);
                Mouse.current.leftButton.StandInRelease();
                run.Run(1);
                return;
            }
            Assert.Fail("nothing to click there");
        }

        /// <summary>Clicks on the table where the pointer names this player (their seat, their cards or nameplate).</summary>
        public static void ClickSeat(Running run, int playerId)
        {
            var table = run.Scene.Table;
            var seat = run.Scene.Seats.First(s => table.Layout.PlayerAtSeat(s.SeatIndex, table.LocalId, table.PlayerCount) == playerId);
            ClickWhere(run, p => Under(run, p).Player == playerId, OnScreen(seat.GetComponent<Collider>().bounds.center));
        }

        /// <summary>Where a point of the world shows on the screen, in pixels (bottom-left origin).</summary>
        public static Vector2 OnScreen(Vector3 world)
        {
            Vector3 v = Camera.main.WorldToViewportPoint(world);
            return new Vector2(v.x * Screen.width, v.y * Screen.height);
        }

        /// <summary>Clicks this card of the own hand (the card itself or its hotbar slot).</summary>
        public static void ClickHand(Running run, int uid) =>
            ClickWhere(run, p => Under(run, p).Card?.Card?.Uid == uid, new Vector2(Screen.width / 2f, 100f));

        static bool OverHud(Running run, Vector2 screen) =>
            run.Scene.Input.IsOverHud?.Invoke(new Vector2(screen.x, Screen.height - screen.y)) ?? false;

        static IEnumerable<Vector2> Grid(Vector2 from, Vector2 to)
        {
            for (float y = from.y + 4; y < to.y; y += 12)
                for (float x = from.x + 4; x < to.x; x += 12)
                    yield return new Vector2(x, y);
        }

        /// <summary>Collects exceptions the frame loop logs, so a job that throws fails its test.</summary>
        public sealed class Errors : IDisposable
        {
            public readonly List<string> Lines = new();
            public Errors() => Application.logMessageReceived += On;
            void On(string text, string stack, LogType type) { if (type == LogType.Exception) Lines.Add(text + "\n" + stack); }
            public void Dispose()
            {
                Application.logMessageReceived -= On;
                Assert.True(Lines.Count == 0, string.Join("\n", Lines));
            }
        }
    }
}
