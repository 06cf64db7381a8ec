using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core.Bots;

/// <summary>
/// The medium engine. It tracks who has been hurting whom, reads revealed roles
/// from the boneyard, and picks its targets by how much each seat deserves it.
/// </summary>
public sealed class SmartBot : IBot, IInterjectingBot, IShoppingBot, IGhostBot
{
    /// <summary>
    /// The market, once: the best-valued offer he can afford, weighed by what he
    /// needs right now, minus its price.
    /// </summary>
    public BotCommand Shop(PlayerView view)
    {
        if (view.OwnBoughtThisRound || view.Phase != Phase.Playing || view.MustRespond) return BotCommand.None;
        PublicPlayerInfo me = view.Self;
        if (!me.IsAlive || Rules.HasEquipment(me, CardEffect.Jail)) return BotCommand.None;

        int pick = -1;
        // Starting at 0 means an offer must come out ahead of its own price to be picked at all.
        float best = 0f;
        for (int i = 0; i < view.MarketOffers.Count; i++)
        {
            CardDef card = view.MarketOffers[i];
            int price = CardCatalog.MarketPrice(card);
            if (price > view.OwnNuggets) continue;
            float value = BotValues.Keep(card);
            if (card.Effect == CardEffect.Beer && me.Life < me.MaxLife) value += 3f;
            if (card.Effect == CardEffect.Shot && me.Ammo <= 1) value += 3f;
            if (card.Effect == CardEffect.Dodge && me.Life <= 2) value += 3f;
            // Holding a weapon already makes a second one worth 4 less.
            if (card.Effect == CardEffect.Weapon && Rules.Weapon(me) is not null) value -= 4f;
            // Each nugget costs 0.8 of value. A Beer with price 2 bought while hurt nets Keep + 3
            // - 1.6.
            value -= price * 0.8f;
            if (value > best) { best = value; pick = i; }
        }
        // A weak best offer (under 4) is bought only when 4 or more nuggets are held.
        if (pick < 0 || (best < 4f && view.OwnNuggets < 4)) return BotCommand.None;
        return BotCommand.Play((int)BotCode.Buy, pick);
    }

    private readonly DeterministicRng rng;
    private readonly Personality traits;
    private Role ownRole;
    private int fallen;
    private readonly Dictionary<int, float> suspicion = new();
    private readonly Dictionary<int, Role> revealed = new();
    private readonly HashSet<int> fiddled = new();
    private readonly HashSet<int> caught = new();
    private readonly HashSet<int> peeked = new();
    private int marshalId = -1;
    private readonly Dictionary<int, float> grudges = new();
    private int selfId = -1;

    /// <summary>
    /// A playbook: how eager the bot is to shoot, and how much noise sits on
    /// his read of a seat.
    /// </summary>
    public sealed class Personality
    {
        /// <summary>
        /// How eager the bot is to pick a target; it lowers the score a seat
        /// must clear to be shot at.
        /// </summary>
        public float Aggression = 0.6f;

        /// <summary>
        /// How much random noise is added to his read of a seat.
        /// </summary>
        public float Noise = 0.1f;

        /// <summary>
        /// Each read builds a new instance, so changing one bot's fields leaves other bots
        /// untouched.
        /// </summary>
        public static Personality Normal => new();
        public static Personality Hothead => new() { Aggression = 0.9f, Noise = 0.15f };
        public static Personality Careful => new() { Aggression = 0.35f };

        /// <summary>
        /// These three instances are built once and shared by whoever reads All.
        /// </summary>
        public static readonly Personality[] All = [Normal, Hothead, Careful];
    }

    /// <summary>
    /// Order of preference when choosing a character.
    /// </summary>
    private static readonly string[] CharacterPreference =
        ["billy", "evelyn", "gus", "juanita", "jack", "rosa", "hank", "silas",
         "belle", "tom", "eli", "nell", "cora", "pemberton", "doc"];

    public SmartBot(int seed, Personality? personality = null)
    {
        rng = new DeterministicRng(seed);
        traits = personality ?? Personality.Normal;
    }

    /// <summary>
    /// Shots exchanged while three are left; the first unanswered one aimed
    /// at a seat marks its shooter as the enemy.
    /// </summary>
    private readonly HashSet<(int, int)> standoffShots = new();
    private int standoffEnemy = -1;

    public void Observe(GameEvent e)
    {
        switch (e.Type)
        {
            case GameEventType.Fired when !e.Flag:
                NoteAttack(e.Actor, e.Target, 1f);
                break;
            case GameEventType.CardPlayed when e.Target >= 0 && e.Card is not null
                && IsHostile(e.Card.Def.Effect):
                NoteAttack(e.Actor, e.Target, 1f);
                break;
            case GameEventType.CardPlayed when e.Target >= 0 && e.Card?.Def.Effect == CardEffect.Beer:
                NoteAttack(e.Actor, e.Target, -0.7f);
                break;
            case GameEventType.CardEquipped when e.Card?.Def.Effect is CardEffect.Jail or CardEffect.Rattlesnake && e.Actor != e.Target:
                NoteAttack(e.Actor, e.Target, 1f);
                break;
            case GameEventType.CardStolen:
                NoteAttack(e.Actor, e.Target, 0.7f);
                break;
            case GameEventType.PlayerEliminated:
                // Kept in step with Revived below, so Standoff counts the seats still standing
                // rather than the total deaths.
                fallen++;
                if (e.Role is { } rev) revealed[e.Target] = rev;
                if (e.Actor >= 0)
                {
                    // Whoever took down a Bandit looks less suspect.
                    if (e.Role == Role.Bandit) Add(e.Actor, -2f);
                }
                // Only other seats' kills count, and only a team player reads them: killing a seat
                // of my own colour makes the killer suspect by 2.5, killing the other colour
                // clears him by the same.
                if (e.Actor >= 0 && e.Actor != selfId && IsTeam(ownRole) && e.Role is { } r)
                {
                    if (IsTeam(r)) Add(e.Actor, r == ownRole ? 2.5f : -2.5f);
                }
                break;
            case GameEventType.Sleeved:
                fiddled.Add(e.Actor);
                break;
            case GameEventType.Peeked:
                peeked.Add(e.Target);
                // A true flag marks the seat as caught and still fiddling; a false one clears both
                // marks, so a clean peek withdraws the charge.
                if (e.Flag) { caught.Add(e.Target); fiddled.Add(e.Target); }
                else { caught.Remove(e.Target); fiddled.Remove(e.Target); }
                break;
            case GameEventType.Accused:
                // Clearing both marks after an accusation keeps this bot from calling the same
                // seat again on the strength of an old sighting.
                fiddled.Remove(e.Target);
                caught.Remove(e.Target);
                NoteAttack(e.Actor, e.Target, 0.5f);
                break;
            case GameEventType.CutLoose:
                NoteAttack(e.Actor, e.Target, -0.7f);
                break;
            case GameEventType.Revived:
                fallen--;
                break;
        }
    }

    private static bool IsHostile(CardEffect effect) => effect is CardEffect.Shot or CardEffect.Dodge
        or CardEffect.Duel or CardEffect.Pickpocket or CardEffect.Knockout or CardEffect.HiredGun or CardEffect.Blast;

    private static bool IsTeam(Role r) => r is Role.Red or Role.Blue;

    /// <summary>A team player with only three seats still standing: the endgame.</summary>
    private bool Standoff => IsTeam(ownRole) && GameConfig.TeamDuelPlayers - fallen == 3;

    /// <summary>
    /// This counts down from six seats: it is the endgame once three have fallen, net of revivals.
    /// Any other count clears the shot log and the chosen enemy.
    /// </summary>
    private void NoteStandoff(int attacker, int victim)
    {
        if (!Standoff) { standoffShots.Clear(); standoffEnemy = -1; return; }
        // The pair is stored shooter-first, so a shot is a reply only when the victim had already
        // fired at this attacker while three were left.
        bool reply = standoffShots.Contains((victim, attacker));
        standoffShots.Add((attacker, victim));
        // A reply proves nothing; a seat that shoots first shows who it is
        // shooting at, and a shot at me settles it.
        if (!reply && attacker != selfId && (standoffEnemy < 0 || victim == selfId))
            standoffEnemy = attacker;
    }

    private void NoteAttack(int attacker, int victim, float weight)
    {
        if (attacker < 0 || victim < 0) return;
        // Only hostile acts feed the standoff log; Beer and cutting loose carry negative weight
        // and never mark an enemy.
        if (weight > 0) NoteStandoff(attacker, victim);
        if (victim == selfId && weight > 0)
        {
            // Attacks on me are remembered, up to a cap.
            grudges.TryGetValue(attacker, out float owed);
            // A repeated attacker can owe at most 3, so one seat's grudge never outweighs a
            // revealed role's ±10.
            grudges[attacker] = Math.Min(3f, owed + weight);
            if (IsTeam(ownRole)) Add(attacker, 1.2f * weight);
        }
        if (victim == selfId && weight < 0 && IsTeam(ownRole)) Add(attacker, 1.2f * weight); // helping me is noted
        // The early return skips the victim-based adjustment below, so an attack on the law is
        // scored only by this line.
        if (victim == marshalId) { Add(attacker, 2f * weight); return; } // hitting the law is what it looks like from outside
        float victimSus = Suspicion(victim);
        // Hitting a seat that looks guilty clears the attacker; hitting one that looks innocent
        // counts against him. With weight 1 on a victim at 0.8, the attacker drops 0.8. A Beer
        // (-0.7) on that victim raises him 0.56.
        if (victimSus > 0.5f) Add(attacker, -0.8f * weight);
        else if (victimSus < -0.5f) Add(attacker, 0.8f * weight);
    }

    private void Add(int id, float v) { suspicion.TryGetValue(id, out float old); suspicion[id] = old + v; }

    private float Suspicion(int id)
    {
        // A revealed role overrides the running tally entirely, so nothing observed afterwards
        // changes that seat's score.
        if (revealed.TryGetValue(id, out Role known))
            return IsTeam(known) ? (known != ownRole ? 10f : -10f)
                : known == Role.Drifter ? 3f : known == Role.Bandit ? 10f : -10f;
        return suspicion.TryGetValue(id, out float v) ? v : 0f;
    }

    public BotCommand Interject(PlayerView view)
    {
        if (view.Phase != Phase.Playing || view.MustRespond || view.OwnAccusedThisTurn) return BotCommand.None;
        PublicPlayerInfo? me = view.Self;
        if (!me.IsAlive || Rules.HasEquipment(me, CardEffect.Jail)) return BotCommand.None;
        marshalId = marshalId >= 0 ? marshalId : view.Players.FirstOrDefault(p => p.Role == Role.Marshal)?.Id ?? -1;
        bool detective = Rules.HasAbility(me, Ability.Detective);
        if (me.Life < 2 && !detective) return BotCommand.None; // one more recall would kill you
        // Iterates a copy because the loop removes entries from fiddled. Dead, out-of-range, own
        // and slick-sleeved seats are dropped for good, while friends and the briber are only
        // skipped for now.
        foreach (int t in fiddled.ToList())
        {
            if (t == view.ViewerId || t >= view.Players.Count || !view.Players[t].IsAlive) { fiddled.Remove(t); continue; }
            if (Rules.HasAbility(view.Players[t], Ability.SlickSleeve)) { fiddled.Remove(t); continue; }
            // Leave the seat that bribed you, and seats you count as friends.
            if (me.BribedBy == t || Enmity(view, t) < -0.3f) continue;
            // A caught fiddler is almost always called; a detective calls more often.
            if (rng.Next(100) < (caught.Contains(t) ? 95 : detective ? 70 : 30)) { fiddled.Remove(t); return BotCommand.Play((int)BotCode.Recall, t); }
        }
        return BotCommand.None;
    }

    public BotCommand Decide(PlayerView view)
    {
        int me = view.ViewerId;
        // Observe and Suspicion read selfId and ownRole, so until the first Decide or Haunt they
        // hold -1 and the default role.
        selfId = me;
        ownRole = view.OwnRole;
        marshalId = marshalId >= 0 ? marshalId : view.Players.FirstOrDefault(p => p.Role == Role.Marshal)?.Id ?? -1;
        switch (view.Phase)
        {
            case Phase.CharacterSelection:
                if (view.OwnOffer.Count == 0) return BotCommand.None;
                // OrderBy is stable, so equally ranked characters keep their offered order.
                var best = view.OwnOffer.OrderBy(c => Preference(c.Id)).First();
                return BotCommand.Choose(best.Id);

            case Phase.Responding when view.Responder == me:
                return Respond(view);

            case Phase.Playing when view.CurrentPlayer == me:
                return Turn(view);

            default:
                return BotCommand.None;
        }
    }

    private static int Preference(string id)
    {
        int index = Array.IndexOf(CharacterPreference, id);
        // Unlisted characters rank 99, after every listed one.
        return index >= 0 ? index : 99;
    }

    /// <summary>
    /// An answer, with judgement: a bribe taken from a seat he hates, and a
    /// duel declined against a friend while he can afford it.
    /// </summary>
    private BotCommand Respond(PlayerView view)
    {
        if (view.RequestKind == RequestKind.Draw) return BotCommand.Respond(BotLogic.DrawTime(rng, 1f));
        // A bribe is taken only from a seat scoring 4 or more, and then 70% of the time.
        if (view.RequestKind == RequestKind.Bribe)
            return BotCommand.Respond(Enmity(view, view.RequestSource) >= 4f && rng.Next(100) < 70
                ? (int)BotCode.PickHead : (int)BotCode.None);
        // A Duel from a friend is declined only while life is above 2, so a badly hurt bot answers
        // normally.
        if (view.RequestKind == RequestKind.Duel
            && view.RequestCause?.Effect == CardEffect.Duel && Enmity(view, view.RequestSource) < 0f && view.Self.Life > 2)
            return BotCommand.Respond((int)BotCode.Decline);
        return BotLogic.Respond(view);
    }

    /// <summary>
    /// How much this seat deserves a shooting, higher is worse; -100 for
    /// yourself or for no one.
    /// </summary>
    private float Enmity(PlayerView view, int id)
    {
        int me = view.ViewerId;
        // -100 is a sentinel far below any threshold, so self and "no one" never become targets.
        if (id == me || id < 0) return -100f;
        Role role = view.OwnRole;
        PublicPlayerInfo p = view.Players[id];
        float s = Suspicion(id);
        bool law = id == marshalId;
        int alive = Rules.AliveCount(view.Players);
        int banditsInTown = Rules.RolesFor(view.Players.Count).Count(r=>r==Role.Bandit);
        // When the role table for this seat count holds no Bandit, this is true from the start.
        bool banditsDownAlready = view.Players.Count(p=>!p.IsAlive && p.Role==Role.Bandit) >= banditsInTown;
        switch (role)
        {
            case Role.Bandit: // shoot the law in broad daylight
                if (law) return 10f;
                if (revealed.ContainsKey(id)) return -5f;
                // For a Bandit the tally runs backwards: seats the table suspects are his likely
                // partners.
                return -s;
            case Role.Marshal:
                if (!banditsDownAlready) return s;
                return 3f + s;
            case Role.Ranger when !law: // keep the law standing
                if (!banditsDownAlready) return s;
                return 1.5f + s;
            case Role.Ranger:
                return -100f;
            case Role.Red or Role.Blue:
                float wound = (p.MaxLife - p.Life) * 0.2f;
                // Once two others of my own colour are dead, every living seat scores at least 10.
                // The wound term is 0.2 per missing life, so a seat at 1 of 4 adds 0.6.
                if (view.Players.Count(p => !p.IsAlive && p.Id != me && p.Role == role) >= 2) return 10f + wound;
                // In a three-seat endgame with no living revealed role, only the marked standoff
                // enemy is shot (10 plus wounds). With no enemy or a dead one everyone scores -1,
                // and the others score -5 once an enemy is marked.
                if (alive == 3 && !view.Players.Any(p => p.IsAlive && p.Id != me && revealed.ContainsKey(p.Id)))
                    return standoffEnemy == id ? 10f + wound : standoffEnemy < 0 || !view.Players[standoffEnemy].IsAlive ? -1f : -5f;
                // A neutral seat at full life starts at 1, so it already clears the default bar;
                // suspicion counts one and a half times and any grudge adds on top.
                float teams = 1f + s * 1.5f + wound;
                if (grudges.TryGetValue(id, out float owed)) teams += owed;
                return teams;
            case Role.Gunslinger:
                // A bounty seat at 2 of 4 life scores 3 + 3 + 1.2 = 7.2, plus any grudge.
                float ffaScore = 3f + (id == view.BountyOn ? 3f : 0f) + (p.MaxLife - p.Life) * 0.6f; // the bounty and the wounded first
                if (grudges.TryGetValue(id, out float score)) ffaScore += score;
                return ffaScore;
            default: // Drifter: someone has to draw fire
                if (law) return alive > 2 ? -8f : 10f; // down to the decider, the law is the Drifter's to spend
                return alive <= 3 || banditsDownAlready ? 5f + s * 0.1f : s;
        }
    }

    private BotCommand Turn(PlayerView view)
    {
        int me = view.ViewerId;
        var self = view.Self;
        var hand = view.OwnHand;

        // Seats worth attacking, most deserving first; the bar drops as the
        // game goes on.
        float threshold = Math.Max(-0.5f, 1.2f - traits.Aggression - view.Turn * 0.02f);
        // The noise adds up to just under Noise (0.099 for Normal), so it reorders close scores
        // without lifting a seat far past the bar.
        var targets = view.Players
            .Where(p => p.IsAlive && p.Id != me)
            .Select(p => (Player: p, Score: Enmity(view, p.Id) + (float)(rng.Next(100) / 100.0) * traits.Noise))
            .Where(x => x.Score > threshold)
            .OrderByDescending(x => x.Score)
            .Select(x => x.Player.Id).ToList();

        // --- gold first ---
        var pan = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.GoldPan);
        // Without the black market the pan is not played here.
        if (pan is not null && view.Config.BlackMarket) return BotCommand.Play(pan.Uid, -1);

        // --- kit worth keeping that has nothing to spend on yet -------------
        foreach (var effect in new[] { CardEffect.Express, CardEffect.Stagecoach, CardEffect.MarkedCards,
            CardEffect.Weapon, CardEffect.Barrel, CardEffect.BearTrap, CardEffect.Lucky, CardEffect.Bible, CardEffect.Holdout })
        {
            // The Holdout is played only while a card is already up the sleeve.
            if (effect == CardEffect.Holdout && view.OwnSleeveUid < 0) continue;
            foreach (var c in hand.Where(c => c.Def.Effect == effect)) { var cmd = BotLogic.TryPlay(view, c, -1, safe: true); if (cmd is not null) return cmd.Value; }
        }

        // --- Cross calls a fallen man of your own side back ----------------
        var cross = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Cross);
        if (cross is not null)
        {
            // Only a seat that is dead, not yet revived, has not seen roles, and whose role is
            // public and on the same side.
            var lost = view.Players.FirstOrDefault(p => !p.IsAlive && !p.Revived && !p.SawRoles && p.Id != me && p.Role is { } r && SameSide(view.OwnRole, r));
            if (lost is not null) return BotCommand.Play(cross.Uid, lost.Id);
            // Otherwise wear it yourself, unless you are the law.
            if (view.OwnRole != Role.Marshal && !self.Revived
                && !Rules.HasEquipment(self, CardEffect.Cross)) return BotCommand.Play(cross.Uid);
        }

        // --- a wounded man keeps himself standing ----------------------------
        if (self.Life <= 2)
        {
            var blackout = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Blackout);
            if (blackout is not null && view.BlackoutBy < 0) return BotCommand.Play(blackout.Uid);
            // Hush money, when he can pay the table's fee.
            var bribe = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Bribe);
            // Without the black market the fee is 0, so any nugget count passes.
            if (bribe is not null && view.OwnNuggets >= (view.Config.BlackMarket ? view.Config.HushMoneyGold : 0))
            {
                // Buy somebody who is down on you -- not the law, not yourself.
                var quiet = view.Players.Where(p => p.IsAlive && p.Id != me && p.BribedBy != me && p.Role != Role.Marshal)
                    .OrderByDescending(p => Enmity(view, p.Id)).FirstOrDefault();
                // The bribe is spent only on a seat that actually scores as an enemy.
                if (quiet is not null && Enmity(view, quiet.Id) > 0) return BotCommand.Play(bribe.Uid, quiet.Id);
            }
        }

        // --- Mirror on a fiddler nobody has looked at yet ---------------------
        var mirror = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Mirror);
        if (mirror is not null)
        {
            // The first candidate follows HashSet order, not seat order. Already-peeked and caught
            // seats are skipped since another look tells nothing new.
            var victims = fiddled.Where(t => t != me && t < view.Players.Count && view.Players[t].IsAlive
                && view.Players[t].Role != Role.Marshal && !peeked.Contains(t) && !caught.Contains(t)).ToList();
            if (victims.Count > 0) return BotCommand.Play(mirror.Uid, victims[0]);
        }

        // --- snake oil while wounded ---
        var snake = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.SnakeOil);
        if (snake is not null && self.Life < self.MaxLife) return BotCommand.Play(snake.Uid);
        // --- coffee when drunk or short of ammo ------
        var coffee = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Coffee);
        if (coffee is not null && (self.Drunk || self.Ammo < view.Config.MaxAmmo)) return BotCommand.Play(coffee.Uid);

        // --- reload when running low ---
        if (self.Ammo <= 2)
            foreach (var b in hand.Where(c => Rules.IsBulletsFor(self, c.Def)))
                { var cmd = BotLogic.TryPlay(view, b, -1, safe: true); if (cmd is not null) return cmd.Value; }
        // --- beer: with a spare, over the hand limit, or badly hurt ---
        var beers = hand.Where(c => c.Def.Effect == CardEffect.Beer).ToList();
        bool overCap = hand.Count > Rules.HandLimit(self, view.Config);
        // A lone Beer is kept unless the hand is over the limit or life is at 2 or below; at full
        // life none is drunk.
        if (beers.Count > 0 && self.Life < self.MaxLife && (beers.Count > 1 || overCap || self.Life <= 2))
        { var cmd = BotLogic.TryPlay(view, beers[0], -1, safe: true); if (cmd is not null) return cmd.Value; }

        // --- a Ranger saves the law ---------
        if (beers.Count > 0 && view.OwnRole is Role.Ranger && self.Life >= 3)
        {
            var law = view.Players.FirstOrDefault(p => p.IsAlive && p.Id != me && p.Role == Role.Marshal);
            // The Ranger gives up a Beer only while he has 3 or more life and the Marshal is at 2
            // or below and not full.
            if (law is not null && law.Life <= 2 && law.Life < law.MaxLife)
            { var cmd = BotLogic.TryPlay(view, beers[0], law.Id, safe: true); if (cmd is not null) return cmd.Value; }
        }
        var ale = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Saloon);
        // A Bandit holds the Saloon until he is down to 2 life.
        if (ale is not null && self.Life < self.MaxLife && (view.OwnRole != Role.Bandit || self.Life <= 2))
        { var cmd = BotLogic.TryPlay(view, ale, -1, safe: true); if (cmd is not null) return cmd.Value; }

        // --- Knife ------------------
        var knife = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Knife);
        if (knife is not null)
        {
            // Cut a jailed friend loose.
            foreach (var t in view.Players.Where(p => p.IsAlive && p.Id != me && Rules.HasEquipment(p, CardEffect.Jail)))
                if (Enmity(view, t.Id) < -0.5f) return BotCommand.Play(knife.Uid, t.Id);
            // Otherwise the worst enemy who is not jailed, trapped, or the seat that bribed you.
            var enemy = view.Players.Where(p => p.IsAlive && p.Id != me && !Rules.HasEquipment(p, CardEffect.Jail) && self.BribedBy != p.Id && !Rules.HasEquipment(p, CardEffect.BearTrap))
                .OrderByDescending(p => Enmity(view, p.Id)).FirstOrDefault();
            // The bar of 3 keeps the knife for clear enemies; a jailed friend below -0.5 is always
            // helped first.
            if (enemy is not null && Enmity(view, enemy.Id) >= 3f) return BotCommand.Play(knife.Uid, enemy.Id);
        }
        // Lie a jailed friend out.
        if (self.Ammo >= 2)
            foreach (var t in view.Players.Where(p => p.IsAlive && p.Id != me && Rules.HasEquipment(p, CardEffect.Jail)))
                if (Enmity(view, t.Id) < -1f) return BotCommand.Play((int)BotCode.Lie, t.Id);

        // --- kit worth spending ---------------------------------------------
        if (targets.Count > 0)
        {
            // The array order is the priority: each card is offered to every target in turn before
            // the next effect is tried.
            foreach (var effect in new[] { CardEffect.Jail, CardEffect.Wanted, CardEffect.Rattlesnake, CardEffect.Pickpocket, CardEffect.StickyFingers, CardEffect.HiredGun, CardEffect.Duel })
                foreach (var c in hand.Where(c => c.Def.Effect == effect))
                    foreach (int t in targets)
                    {
                        // Duels are tried in target order, so a high-scoring target the bot would
                        // lose to is passed over for a lower one he can outshoot.
                        if (effect == CardEffect.Duel && !DuelWorthIt(view, t)) continue;
                        var cmd = BotLogic.TryPlay(view, c, t); if (cmd is not null) return cmd.Value;
                    }
            // Blast: only where it hits more enemies than friends.
            var blast = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Blast);
            if (blast is not null)
            {
                // Each enemy counts +1 and each friend -1.5, and the sum must exceed 0.9. Two
                // enemies and a friend total 0.5 and are rejected; three enemies and a friend
                // total 1.5 and pass.
                int best = -1; float bestTally = 0.9f; // needs at least +1 by this rough tally
                foreach (int t in targets)
                {
                    if (self.BribedBy == t) continue;
                    float s = 0f;
                    foreach (int v in Game.BlastVictims(view.Players, me, t))
                    { float e = Enmity(view, v); s += e > 0 ? 1f : e < 0 ? -1.5f : 0f; }
                    if (s > bestTally) { bestTally = s; best = t; }
                }
                if (best >= 0) return BotCommand.Play(blast.Uid, best);
            }
            var bandolier = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Bandolier);
            // Played before any shot whenever a target exists, with no further check.
            if (bandolier is not null) return BotCommand.Play(bandolier.Uid);
            foreach (int t in targets)
            {
                var cmd = BotLogic.TryFire(view, t);
                if (cmd is not null) return cmd.Value;
            }
            // Volley and Stampede hit everyone: only when enemies outnumber friends.
            int foes = view.Players.Count(p => p.IsAlive && p.Id != me && Enmity(view, p.Id) > 0);
            int friends = view.Players.Count(p => p.IsAlive && p.Id != me && Enmity(view, p.Id) < 0);
            // Seats scoring exactly 0 count on neither side.
            if (foes > friends)
                foreach (var c in hand.Where(c => c.Def.Effect == CardEffect.Volley || c.Def.Effect == CardEffect.Stampede))
                { var cmd = BotLogic.TryPlay(view, c); if (cmd is not null) return cmd.Value; }
        }

        // --- the recall button: call out a fiddler ---
        bool detective = Rules.HasAbility(self, Ability.Detective);
        if (!view.OwnAccusedThisTurn && (self.Life >= 2 || detective))
            foreach (int t in fiddled.ToList())
            {
                if (t == me || t >= view.Players.Count || !view.Players[t].IsAlive) { fiddled.Remove(t); continue; }
                if (Rules.HasAbility(view.Players[t], Ability.SlickSleeve)) { fiddled.Remove(t); continue; }
                // Not the seat that bribed you, and not a friend.
                if (self.BribedBy == t || Enmity(view, t) < -0.3f) continue;
                // On his own turn the odds are higher than when interjecting (45/90/100 against
                // 30/70/95), and a caught seat is always called.
                if (rng.Next(100) < (caught.Contains(t) ? 100 : detective ? 90 : 45))
                { fiddled.Remove(t); return BotCommand.Play((int)BotCode.Recall, t); }
            }

        // --- don't be caught holding more than you may -----------------------
        int visibleHandCount = hand.Count - (view.OwnSleeveUid >= 0 ? 1 : 0);
        int sleeveChance = Rules.HasAbility(self, Ability.SlickSleeve) ? 60 : 12; // a slicker keeps a spare up the sleeve more often
        // At most one card is sleeved; beyond that, a hand of three or more is sleeved at random
        // even when within the limit.
        if (view.OwnSleeveUid < 0 && (visibleHandCount > Rules.HandLimit(self, view.Config) || (hand.Count >= 3 && rng.Next(100) < sleeveChance)))
        {
            // A Dodge is preferred over a Beer; with neither in hand nothing is sleeved.
            var spare = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Dodge) ?? hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Beer);
            if (spare is not null) return BotCommand.Play(spare.Uid, (int)BotCode.Sleeve);
        }

        // --- a shot ---------------
        foreach (var c in hand.Where(c => c.Def.Effect == CardEffect.Shot))
        { var cmd = BotLogic.TryPlay(view, c, -1, safe: true); if (cmd is not null) return cmd.Value; }

        // --- dynamite last ----------------------------------------
        var boom = hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Dynamite);
        if (boom is not null) { var cmd = BotLogic.TryPlay(view, boom); if (cmd is not null) return cmd.Value; }
        return BotCommand.EndTurn;
    }

    /// <summary>
    /// Whether a fallen seat of this role is worth calling back with the Cross:
    /// Bandits stand by Bandits, the law by its Rangers.
    /// </summary>
    private static bool SameSide(Role me, Role other) => other switch
    {
        Role.Marshal => false,
        _ when me == Role.Bandit => other == Role.Bandit,
        _ => me is Role.Marshal or Role.Ranger && other == Role.Ranger,
    };

    public BotCommand Haunt(PlayerView view)
    {
        var self = view.Self;
        if (self.IsAlive || view.Phase != Phase.Playing) return BotCommand.None;
        int me = view.ViewerId;
        selfId = me;
        marshalId = marshalId >= 0 ? marshalId : view.Players.FirstOrDefault(p => p.Role == Role.Marshal)?.Id ?? -1;

        // See the roles, when the table allows it.
        if (self.GhostCan(GhostAct.SeeRoles) && view.Config.GhostsSeeRoles && !view.Config.FreeForAll && (self.Revived || view.OwnRole == Role.Marshal))
            return BotCommand.Play((int)BotCode.Haunt, targetCard: Game.GhostCode(GhostAct.SeeRoles));
        // Avenge the seat that put you here, if they are still standing.
        if (self.GhostCan(GhostAct.Revenge) && self.KilledBy >= 0 && view.Players[self.KilledBy].IsAlive
            && rng.Next(100) < 45)
            return BotCommand.Play((int)BotCode.Haunt, self.KilledBy, Game.GhostCode(GhostAct.Revenge));

        var alive = view.Players.Where(p => p.IsAlive && p.Id != me).ToList();
        // With nobody else standing there is no one to haunt.
        if (alive.Count == 0) return BotCommand.None;
        // Your foe, and someone to make them answer for it.
        var foe = alive.OrderByDescending(p => Enmity(view, p.Id)).First();
        // A foe already chilled, or scoring 0.5 or less, is left alone; otherwise it is chilled
        // 30% of the time.
        if (self.GhostCan(GhostAct.ColdBreath) && !foe.Chilled && Enmity(view, foe.Id) > 0.5f && rng.Next(100) < 30)
            return BotCommand.Play((int)BotCode.Haunt, foe.Id, Game.GhostCode(GhostAct.ColdBreath));
        if (self.GhostCan(GhostAct.Whisper) && rng.Next(100) < 20)
        {
            // The friendliest seat other than the foe receives the whisper, and only if it scores
            // below 0.
            var friend = alive.Where(p => p.Id != foe.Id).OrderBy(p => Enmity(view, p.Id)).FirstOrDefault();
            if (friend is not null && Enmity(view, friend.Id) < 0) // whisper to a friend
                return BotCommand.Play((int)BotCode.Haunt, friend.Id, Game.GhostCode(GhostAct.Whisper, 1, foe.Id));
        }
        return BotCommand.None;
    }

    /// <summary>
    /// A duel is worth it only with more ammo than the target is known, or
    /// assumed, to hold.
    /// </summary>
    private bool DuelWorthIt(PlayerView view, int target)
    {
        var p = view.Players[target];
        // An unknown count is taken as the starting ammo; a tie is not worth it.
        int theirs = p.AmmoKnown ? p.Ammo : view.Config.StartAmmo;
        return view.Self.Ammo > theirs;
    }
}
