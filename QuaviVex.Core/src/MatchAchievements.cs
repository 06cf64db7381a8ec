/*
 * Works out one player's achievements by running the match's events through that player's view.
 * Feed hands each event, together with the view from before it applies, to Handle. Handle updates
 * per-match flags and counters and records earned ids, stat increments and seen keys into a
 * pending AchievementProgress. Drain returns that batch and starts a fresh one. GameStarted clears
 * the per-match state, GameOver runs the end-of-match checks once, and some checks compare against
 * the event that came just before.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core
{
    // Facts about the match that the game view does not carry.
    public sealed class MatchContext
    {
        public bool Online;
        public bool Host;
        public bool Rematch;
        public bool MetCarrier;
        /// <summary>
        /// The online end checks need at least 3 or 4 humans, so the default of 1 passes neither.
        /// </summary>
        public int Humans = 1;
    }

    // One player's match, read through what that player could have seen. It changes no game
    // decision.
    public sealed class AchievementProgress
    {
        // Earned this game, first occurrences only.
        public readonly List<string> Earned = new List<string>();
        // Stat increments to add to the stored totals.
        public readonly Dictionary<string, int> Added = new Dictionary<string, int>();
        // Keys this player saw in use, for the collection pages.
        public readonly List<string> Seen = new List<string>();

        /// <summary>
        /// True when a drained batch has nothing to store.
        /// </summary>
        public bool IsEmpty { get { return Earned.Count == 0 && Added.Count == 0 && Seen.Count == 0; } }
    }

    public sealed class MatchAchievements
    {
        /// <summary>
        /// Reset does not touch this batch, so progress that was not drained carries into the next
        /// game until Drain is called.
        /// </summary>
        AchievementProgress pending = new AchievementProgress();
        /// <summary>
        /// Earn checks this set, so each id is reported at most once per game even across several
        /// Drain calls. GameStarted clears it through Reset.
        /// </summary>
        readonly HashSet<string> earnedThisGame = new HashSet<string>();

        public IReadOnlyCollection<string> EarnedThisGame { get { return earnedThisGame; } }

        public AchievementProgress Drain()
        {
            // Swapping in a new object hands the caller the full batch, and later events go only
            // into the fresh one.
            AchievementProgress done = pending;
            pending = new AchievementProgress();
            return done;
        }

        void Earn(string id)
        {
            // HashSet.Add returns false for an id that is already present, so duplicates never
            // reach Earned.
            if (earnedThisGame.Add(id)) pending.Earned.Add(id);
        }

        void Count(string stat, int n = 1)
        {
            int current;
            // TryGetValue leaves current at 0 for a new stat. Example: two calls with the default
            // n give the stat 2.
            pending.Added.TryGetValue(stat, out current);
            pending.Added[stat] = current + n;
        }

        void Saw(string key)
        {
            // Keeps keys in order of first sight with no duplicates; the check is a linear scan of
            // the list.
            if (!pending.Seen.Contains(key)) pending.Seen.Add(key);
        }

        void Reset()
        {
            earnedThisGame.Clear();
            // Resetting at GameStarted keeps flags from one match from leaking into the next. The
            // hit counters go back to -1, meaning not counting.
            over = hurt = firedAimed = noon = caught = false;
            sleeves = hogtied = turnTakedowns = 0;
            weaponId = null;
            wanted.Clear();
            fanHits = brawlHits = -1;
            ammoEmpty = coinSpent = false;
            shotTarget = -1;
            shotWasLast = lastHitWasLastShot = false;
            accuseHit = -1;
            previous = null;
        }

        // Private state of one read.
        bool over, hurt, firedAimed, noon, caught;
        int sleeves, hogtied, turnTakedowns;
        string weaponId;
        /// <summary>
        /// Holds players with a Wanted card equipped: an equip adds its target and a discard
        /// removes its actor.
        /// </summary>
        readonly HashSet<int> wanted = new HashSet<int>();
        int fanHits = -1;     // volley hit count; -1 = not counting
        int brawlHits = -1;   // stampede hit count; -1 = not counting
        bool ammoEmpty, coinSpent, shotWasLast, lastHitWasLastShot;
        int shotTarget = -1, accuseHit = -1;
        /// <summary>
        /// Damaged reads this to tell whether the hit came right after the viewer's successful
        /// accusation of the same player.
        /// </summary>
        GameEvent previous;

        public void Said(bool gagged)
        {
            Count(Achievements.StatQuips);
            if (gagged) Earn("GAGGED_QUIP");
        }
        public void Haunted() { Count(Achievements.StatHaunts); }

        // Boot Hill: who they called, and whether they called it.
        public void BootHillDone(BootHill hill)
        {
            if (hill == null) return;
            if (hill.SideCalled) Earn("CALLED_IT");
            // A called side together with NextCalls above zero earns ORACLE in addition to
            // CALLED_IT.
            if (hill.NextCalls > 0 && hill.SideCalled) Earn("ORACLE");
        }

        // Call RIGHT BEFORE applying each engine event, with the view as it was then.
        public void Feed(IEnumerable<GameEvent> events, PlayerView view, MatchContext context)
        {
            // A null view is ignored. A null context is replaced by a default MatchContext for
            // each event, so the online checks all fail.
            if (view == null) return;
            foreach (GameEvent e in events)
            {
                Handle(e, view, context ?? new MatchContext());
                // This is set after Handle, so while an event is handled, previous still holds the
                // event before it.
                previous = e;
            }
        }

        void Handle(GameEvent e, PlayerView view, MatchContext ctx)
        {
            // Every check compares event actors and targets with this viewer id.
            int me = view.ViewerId;
            switch (e.Type)
            {
                case GameEventType.GameStarted:
                    Reset();
                    break;
                case GameEventType.TurnStarted:
                    // Takedowns and volley or stampede counts are per turn and are cleared at each
                    // turn start.
                    turnTakedowns = 0;
                    brawlHits = fanHits = -1;
                    shotTarget = -1;
                    break;

                case GameEventType.CardPlayed:
                    if (e.Actor != me || e.Card == null) break;
                    Saw("item:" + e.Card.Def.Id);
                    // Playing a volley counts as aimed fire for NO_SHOT_WIN even before any Fired
                    // event.
                    if (e.Card.Def.Effect == CardEffect.Volley) firedAimed = true;
                    // A volley or a stampede starts a fresh hit count; any other card stops it.
                    fanHits = e.Card.Def.Effect == CardEffect.Volley ? 0 : -1;
                    brawlHits = e.Card.Def.Effect == CardEffect.Stampede ? 0 : -1;
                    break;
                case GameEventType.CardEquipped:
                    if (e.Card == null) break;
                    if (e.Actor == me)
                    {
                        Saw("item:" + e.Card.Def.Id);
                        if (IsWeapon(e.Card) && e.Target == me)
                        { Saw("weapon:" + e.Card.Def.Id); weaponId = e.Card.Def.Id; }
                    }
                    // This is tracked for every player, not only the viewer, so WANTED_COLLECT
                    // works on whoever is taken down.
                    if (e.Card.Def.Effect == CardEffect.Wanted) wanted.Add(e.Target);
                    // Short-circuiting means hogtied rises only on a Jail equipped on the viewer;
                    // the second such card reaches 2 and earns HOGTIED_TWICE.
                    if (e.Card.Def.Effect == CardEffect.Jail && e.Target == me && ++hogtied >= 2)
                        Earn("HOGTIED_TWICE");
                    break;
                case GameEventType.Responded:
                    if (e.Actor != me || e.Card == null || e.Card.Def.Effect != CardEffect.Dodge) break;
                    Count(Achievements.StatDucks);
                    Saw("item:" + e.Card.Def.Id);
                    break;
                case GameEventType.CardStolen:
                    if (e.Actor == me && IsWeapon(e.Card)) Earn("LASSO_WEAPON");
                    // Losing the tracked weapon to a steal clears weaponId, so DERRINGER_KILL no
                    // longer applies.
                    if (e.Target == me && IsWeapon(e.Card) && e.Card.Def.Id == weaponId) weaponId = null;
                    break;
                case GameEventType.CardDiscarded:
                    if (e.Card == null) break;
                    // Removal is keyed by the discarding player, whoever that is.
                    if (e.Card.Def.Effect == CardEffect.Wanted) wanted.Remove(e.Actor);
                    if (e.Actor != me) break;
                    if (IsWeapon(e.Card) && e.Card.Def.Id == weaponId) weaponId = null;
                    if (e.Card.Def.Effect == CardEffect.Lucky) coinSpent = true;
                    break;
                case GameEventType.CardFlipped:
                    if (e.Actor != me) break;
                    // The next flip by the viewer after discarding Lucky always uses up coinSpent,
                    // whatever it was for.
                    if (coinSpent) { coinSpent = false; if (e.Flag) Earn("LUCKY_COIN"); }
                    if (e.Flag && e.Text == "dynamite") Earn("ROULETTE_SURVIVE");
                    if (e.Flag && e.Text == "jail") Earn("WRIGGLE_FREE");
                    break;
                case GameEventType.AmmoChanged:
                    // Only an exact 0 counts as empty; the viewer's own events carry the real
                    // amount.
                    if (e.Actor == me) ammoEmpty = e.Amount == 0;
                    break;
                case GameEventType.Fired:
                    if (e.Actor != me) break;
                    // A flagged Fired event with Amount 1 only marks aimed fire; it leaves the hit
                    // counts and the shot target alone.
                    if (e.Flag) { if (e.Amount == 1) firedAimed = true; break; }
                    firedAimed = true;
                    brawlHits = fanHits = -1;
                    shotTarget = e.Target;
                    // Records whether the viewer's most recent AmmoChanged before this shot
                    // reported 0.
                    shotWasLast = ammoEmpty;
                    break;
                case GameEventType.Damaged:
                    if (e.Target == me) hurt = true;
                    // accuseHit keeps the target only when the event just before was the viewer's
                    // flagged accusation of that same player; any other Damaged event sets it back
                    // to -1.
                    accuseHit = previous != null && previous.Type == GameEventType.Accused && previous.Flag
                        && previous.Actor == me && previous.Target == e.Target ? e.Target : -1;
                    // This is recalculated on every Damaged event, so a later hit by anyone
                    // overwrites it.
                    lastHitWasLastShot = e.Actor == me && e.Target == shotTarget && shotWasLast;
                    // Hits on the viewer and hits by others never add to the volley or stampede
                    // counts.
                    if (e.Actor != me || e.Target == me) break;
                    // Incrementing only when the count is at least 0 keeps -1 meaning idle.
                    // Example: a volley sets the count to 0, and three hits raise it to 3, which
                    // earns FAN_THREE.
                    if (fanHits >= 0 && ++fanHits >= 3) Earn("FAN_THREE");
                    if (brawlHits >= 0 && ++brawlHits >= 2) Earn("BAR_BRAWL_TWO");
                    break;
                case GameEventType.CoverHit:
                    if (e.Actor == me && e.Amount <= 0) Earn("TABLE_COVER");
                    break;
                case GameEventType.Sleeved:
                    if (e.Actor != me || e.Card == null) break;
                    sleeves++;
                    Count(Achievements.StatSleeved);
                    break;
                case GameEventType.Accused:
                    if (e.Actor == me)
                    {
                        if (e.Flag) Count(Achievements.StatCaughtCheats);
                        else Earn("ACCUSE_WRONG");
                    }
                    // caught later blocks SLEEVE_NEVER_CAUGHT.
                    if (e.Target == me && e.Flag) { caught = true; Earn("CAUGHT"); }
                    break;
                case GameEventType.PlayerEliminated:
                    if (e.Actor != me || e.Target == me) break;
                    // Two takedowns by the viewer between turn starts earn TWO_IN_ONE_TURN.
                    if (++turnTakedowns >= 2) Earn("TWO_IN_ONE_TURN");
                    // weaponId holds the weapon the viewer equipped on themselves and has not lost
                    // since.
                    if (weaponId == CardCatalog.Pocket.Id) Earn("DERRINGER_KILL");
                    if (wanted.Contains(e.Target)) Earn("WANTED_COLLECT");
                    // e.Role is the eliminated player's role, checked against the viewer's own
                    // role.
                    if (e.Role == Role.Marshal && view.OwnRole == Role.Bandit) Earn("BANDIT_MARSHAL");
                    if (accuseHit == e.Target) Earn("ACCUSE_TAKEDOWN");
                    // Needs the last damage event to be the viewer hitting their shot target while
                    // already out of ammo, and this takedown to be that same player.
                    if (lastHitWasLastShot && e.Target == shotTarget) Earn("LAST_BULLET");
                    break;
                case GameEventType.CutLoose:
                    if (e.Actor != me) break;
                    Earn(e.Target == me ? "CUT_SELF" : "CUT_FRIEND");
                    if (e.Flag) Saw("item:" + CardCatalog.Knife.Id);
                    break;
                case GameEventType.BeerSaved:
                    if (e.Actor != me) break;
                    Saw("item:" + CardCatalog.Beer.Id);
                    break;

                case GameEventType.HighNoon:
                    if (e.Actor != me && e.Target != me) break;
                    noon = true;
                    break;
                case GameEventType.DrawResult:
                    if (e.Actor != me && e.Target != me) break;
                    int myTime, otherTime;
                    // e.Amount is the actor's time and e.Text the target's. int.TryParse leaves
                    // otherTime at 0 when Text is not a number, and the viewer's side decides
                    // which value becomes myTime.
                    int.TryParse(e.Text, out otherTime);
                    myTime = e.Actor == me ? e.Amount : otherTime;
                    int theirTime = e.Actor == me ? otherTime : e.Amount;   // e.Text is the target's reaction
                    // A jumped draw earns the false-start id and skips the checks below.
                    if (myTime == Game.DrawJumped) { Earn("NOON_FALSE_START"); break; }
                    if (theirTime == Game.DrawJumped) Earn("NOON_THEIR_FALSE_START");
                    // Negative times fail the first test, so only a real reaction within
                    // FastDrawMs counts.
                    if (myTime >= 0 && myTime <= Achievements.FastDrawMs) Earn("NOON_FAST");
                    break;

                case GameEventType.GameOver:
                    // over makes the end checks run once even if GameOver arrives again;
                    // GameStarted clears it.
                    if (!over) GameOver(view, ctx);
                    over = true;
                    break;
            }
        }

        static bool IsWeapon(CardInstance c) { return c != null && c.Def.Color == CardColor.Weapon; }

        void GameOver(PlayerView view, MatchContext ctx)
        {
            PublicPlayerInfo me = view.Self;
            // A null Result counts as a loss.
            bool won = view.Result != null && view.Result.WinnerIds.Contains(view.ViewerId);
            if (won)
            {
                if (view.OwnRole == Role.Marshal && !hurt) Earn("MARSHAL_FULL_LIFE");
                if (view.OwnRole == Role.Drifter && view.Players.Count >= 6) Earn("DRIFTER_BIG_TABLE");
                // firedAimed covers both playing a volley and the viewer's own unflagged shots.
                if (!firedAimed && me.IsAlive) Earn("NO_SHOT_WIN");
                if (noon && me.IsAlive && me.Life == 1) Earn("NOON_ONE_LIFE");
                if (sleeves > 0) Earn("SLEEVE_WIN");
                if (me.IsAlive && me.Drunk) Earn("WHISKEY_WIN");
                // The null-conditional makes an unarmed player simply fail this check.
                if (me.IsAlive && Rules.Weapon(me)?.Def.Id == CardCatalog.BuffaloGun.Id) Earn("BUFFALO_GUN");
                if (hogtied > 0) Earn("HOGTIED_WIN");
                if (ctx.Online && ctx.Humans >= 3) Earn("ONLINE_WIN_HUMANS");
            }
            // This and the online checks below are awarded whether the viewer won or lost.
            if (sleeves >= 3 && !caught) Earn("SLEEVE_NEVER_CAUGHT");
            if (ctx.Online && ctx.Humans >= 4) Earn("ONLINE_FULL_TABLE");
            if (ctx.Online && ctx.Host) Earn("HOST_GAME");
            if (ctx.Online && ctx.Rematch) Earn("REMATCH");
            if (ctx.Online && ctx.MetCarrier) Earn("IS_THAT_HIM");
        }
    }
}
