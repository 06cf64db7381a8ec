using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core
{
    /// <summary>
    /// What a player can still do after they fall. Pure rule logic.
    ///
    /// The call: the ghost names who they think goes next; the next fall settles it,
    /// <see cref="NextFallXp"/> experience if they were right. And: a side (or, in a
    /// free-for-all, a winner) named before the end is confirmed against the result
    /// once the game is over.
    /// </summary>
    public sealed class BootHill
    {
        /// <summary>15 per living player beyond two at the moment of the pick, capped at 100.</summary>
        public static int SideXp(int aliveAtPick) { return Math.Min(SideXpCap, SideXpPerAlive * Math.Max(0, aliveAtPick - 2)); }
        public const int NextFallXp = 15;
        public const int SideXpPerAlive = 15;
        public const int SideXpCap = 100;

        /// <summary>
        /// A single next-fall call is allowed between GameStarted events, so this is either 0 or
        /// 15.
        /// </summary>
        public int NextXp { get { return NextCalls * NextFallXp; } }
        /// <summary>
        /// SideCalled is only set when GameOver is fed, so this reads 0 until then.
        /// </summary>
        public int SideXpEarned { get { return SideCalled ? SideXp(SideAliveAtPick) : 0; } }   // only once the game has ended

        /// <summary>True once this local player has been eliminated and not revived.</summary>
        public bool IsGhost { get; private set; }
        /// <summary>
        /// -1 means no call has been made. The same holds for WinnerPick.
        /// </summary>
        public int NextPick { get; private set; } = -1;
        public bool NextSettled { get; private set; }
        /// <summary>The side named before the game's end. It is confirmed at the end
        /// against the result, not during.</summary>
        public Role? SidePick { get; private set; }
        public int SideAliveAtPick { get; private set; }
        /// <summary>
        /// Covers both kinds of end call, so a ghost gets one side or winner call per game, not
        /// both.
        /// </summary>
        public bool WinPicked { get { return SidePick.HasValue || WinnerPick >= 0; } }
        public int WinnerPick { get; private set; } = -1;
        public int NextCalls { get; private set; }
        public bool SideCalled { get; private set; }
        public bool Over { get; private set; }
        /// <summary>Fired the moment a calling comes true.</summary>
        public event System.Action<int> CalledFall;

        /// <summary>The sides a ghost may call: the two teams in a team duel, otherwise the
        /// Marshal and the Bandits, plus the Outlaw when the table size has one.</summary>
        public static IReadOnlyList<Role> Sides(int players, bool teamDuel = false)
        {
            if (teamDuel) return new List<Role> { Role.Red, Role.Blue };
            var sides = new List<Role> { Role.Marshal, Role.Bandit };
            if (Rules.RolesFor(players).Contains(Role.Drifter)) sides.Add(Role.Drifter);
            return sides;
        }

        private bool Open(PlayerView view)
        {
            // A ghost can call nothing once the view shows the game over, even before GameOver
            // reaches Feed.
            return IsGhost && !Over && view != null && view.Phase != Phase.GameOver;
        }

        public bool NextOpen(PlayerView view) { return Open(view) && NextPick < 0 && !NextSettled; }

        public bool CanPickNext(PlayerView view, int player)
        {
            // The call must name another player who is in range and still alive.
            return NextOpen(view) && player >= 0 && player < view.Players.Count
                && player != view.ViewerId && view.Players[player].IsAlive;
        }

        public bool PickNext(PlayerView view, int player)
        {
            if (!CanPickNext(view, player)) return false;
            NextPick = player;
            return true;
        }

        /// <summary>Not in free-for-all, and not once the game is practically over — two alive.</summary>
        public bool CanPickSide(PlayerView view)
        {
            // Closed once two or fewer players are alive, and closed once the viewer's Self
            // reports SawRoles.
            return Open(view) && !view.Config.FreeForAll && !WinPicked
                && Rules.AliveCount(view.Players) > 2
                && !view.Self.SawRoles;
        }

        public bool PickSide(PlayerView view, Role side)
        {
            if (!CanPickSide(view)) return false;
            // The side must be one this table offers, so Red or Blue is refused outside a team
            // duel and the Outlaw is refused where the table size has none.
            if (!Sides(view.Players.Count, view.Config.TeamDuel).Contains(side)) return false;
            SidePick = side;
            // The alive count at the moment of the pick sets the reward, not the count at game
            // end.
            SideAliveAtPick = Rules.AliveCount(view.Players);
            return true;
        }

        /// <summary>In a free-for-all there is no side — the call is who ends up on top.
        /// Same settle-at-game-over rule, looked up against the result's winners.</summary>
        public bool CanPickWinner(PlayerView view, int player)
        {
            return Open(view) && view.Config.FreeForAll && !WinPicked
                && Rules.AliveCount(view.Players) > 2
                && player >= 0 && player < view.Players.Count
                && player != view.ViewerId && view.Players[player].IsAlive;
        }

        public bool PickWinner(PlayerView view, int player)
        {
            if (!CanPickWinner(view, player)) return false;
            WinnerPick = player;
            SideAliveAtPick = Rules.AliveCount(view.Players);   // same as a side pick
            return true;
        }

        private void Reset()
        {
            // Clears every call and counter, so nothing carries over from one game to the next.
            IsGhost = Over = SideCalled = NextSettled = false;
            NextPick = WinnerPick = -1;
            SidePick = null; SideAliveAtPick = 0;
            NextCalls = 0;
        }

        /// <summary>Follows the event log.</summary>
        public void Feed(IEnumerable<GameEvent> events, PlayerView view)
        {
            if (view == null) return;
            int viewer = view.ViewerId;
            foreach (var e in events) switch (e.Type)
            {
                case GameEventType.GameStarted:
                    Reset();
                    break;
                case GameEventType.PlayerEliminated:
                    // The fallen player is Target when one is set, otherwise Actor.
                    int fell = e.Target >= 0 ? e.Target : e.Actor;
                    // The viewer's own fall makes them a ghost but never settles a call. A fall
                    // after game over is ignored.
                    if (fell == viewer) { if (!Over) IsGhost = true; break; }
                    // The next fall settles the call.
                    if (IsGhost && !Over && NextPick >= 0 && !NextSettled)
                    {
                        // The first fall after a call settles it whether it was right or wrong. No
                        // further call opens until the next GameStarted.
                        NextSettled = true;
                        if (NextPick == fell) { NextCalls++; CalledFall?.Invoke(fell); }
                    }
                    break;
                case GameEventType.Revived:
                    if (e.Target == viewer && !Over) IsGhost = false;
                    break;
                case GameEventType.GameOver:
                    // Only the first GameOver counts. A repeated one cannot grant the reward
                    // twice.
                    if (!Over)
                    {
                        Over = true;
                        // Side and winner calls both resolve against the result.
                        if (IsGhost && view.Result != null)
                        {
                            // Each kind of call is checked only in the mode it was made for.
                            if (SidePick.HasValue && !view.Config.FreeForAll
                                && view.Result.WinningRole == SidePick.Value) SideCalled = true;
                            if (WinnerPick >= 0 && view.Config.FreeForAll
                                && view.Result.WinnerIds.Contains(WinnerPick)) SideCalled = true;
                        }
                    }
                    break;
            }
        }
    }
}
