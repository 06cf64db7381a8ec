/*
 * Bot decisions turn a PlayerView into BotCommand values, with no state kept between calls.
 * DrawTime gives a reaction delay in milliseconds, Respond answers whatever request is pending,
 * TryPlay judges one card against a target the caller has already picked, and TryFire checks a
 * shot. Returning null from TryPlay or TryFire means "don't act", while Respond uses -1 as its
 * decline value.
 */
using System.Linq;

namespace QuaviVex.Core.Bots
{
    /// <summary>Authoritative bot decision-making. Reads only <see cref="PlayerView"/>.</summary>
    public static class BotLogic
    {
        // ------------------------------------------------- timing ----
        public static int DrawTime(DeterministicRng rng, float skill)
        {
            // Whenever rng.Next(100) comes back below 4, the bot returns a huge delay instead of a
            // normal one.
            if (rng.Next(100) < 4) return 99999;                                   // dozes
            // The base delay is 300 plus two separate random draws, so it never falls below 300.
            var baseMs = 300 + rng.Next(260) + rng.Next(150);
            // Higher skill shortens the delay, and the floor of 0.30 caps slowness at about 3.3
            // times the base. For example, a base of 500 gives 500 at skill 1.0, 250 at skill 2.0,
            // and 1666 at skill 0.1 because 0.1 is clamped to 0.30.
            return (int)(baseMs / System.Math.Max(0.30f, skill));
        }

        // ------------------------------------------------- response --
        public static BotCommand Respond(PlayerView view)
        {
            var me = view.Self;
            var hand = view.OwnHand;
            switch (view.RequestKind)
            {
                case RequestKind.Dodge:
                    // A jailed bot always declines to dodge, even with a Dodge card in hand.
                    if (Rules.HasEquipment(me, CardEffect.Jail))
                        return BotCommand.Respond(-1);
                    // This picks the first Dodge card in hand order, or -1 when there is none.
                    return BotCommand.Respond(hand.FirstOrDefault(c => c.Def.Effect == CardEffect.Dodge)?.Uid ?? -1);

                case RequestKind.DiscardShot:
                    // Only cards that count as bullets for this player qualify, and Dodge cards
                    // are sorted last so other bullets are given up first. OrderBy is stable, so
                    // hand order breaks ties.
                    return BotCommand.Respond(hand.Where(c => Rules.IsBulletsFor(me, c.Def))
                                                  .OrderBy(c => c.Def.Effect == CardEffect.Dodge ? 1 : 0)
                                                  .FirstOrDefault()?.Uid ?? -1);
                case RequestKind.Brawl:
                    // A chamber is dropped only when ammo is above zero. For example, Ammo 1 with
                    // Life 4 declines, while Ammo 1 with Life 2 drops.
                    bool yes = me.Ammo > 1 || me.Life < 3;
                    return BotCommand.Respond(me.Ammo > 0 && yes ? Game.DropChamber : -1);
                case RequestKind.Duel:
                    // The bot fires back with at least two ammo, or when at one life or less
                    // regardless of ammo.
                    return BotCommand.Respond(me.Ammo >= 2 || me.Life <= 1 ? Game.FireBack : -1);
                case RequestKind.Bribe:
                    return BotCommand.Respond(Game.AcceptBribe);

                case RequestKind.StorePick:
                    return BotCommand.Respond(BotValues.Best(view.Store)?.Uid ?? -1);
                case RequestKind.Discard:
                    return BotCommand.Respond(BotValues.Cheapest(view)?.Uid ?? -1);
            }
            // Any request kind not listed gets no command.
            return BotCommand.None;
        }

        // --------------------------------------------------- play ----
        public static BotCommand? TryPlay(PlayerView view, CardInstance card, int target = -1, bool safe = false)
        {
            // With safe set, offensive cards are declined. The third Play argument is -1 except
            // for Pickpocket, where it carries the stolen equipment's uid.
            bool defensiveOnly = safe;
            var me = view.ViewerId;
            var self = view.Self;
            var players = view.Players;
            var def = card.Def;
            // The target indexes players directly, so a non-negative target must be a valid index.
            // Self and dead players never count as valid targets.
            bool targetOk = target >= 0 && target != me && players[target].IsAlive;

            if (Rules.IsBulletsFor(self, def))
            {
                // A bullets card is skipped if loading it would pass MaxAmmo. For example, with
                // MaxAmmo 6 and BulletsLoad 2 it is played at Ammo 4 but not at Ammo 5. This check
                // runs before the effect switch, so a bullets card never reaches the cases below.
                if (self.Ammo > view.Config.MaxAmmo - view.Config.BulletsLoad) return null;
                return BotCommand.Play(card.Uid, -1, -1);
            }

            switch (def.Effect)
            {
                case CardEffect.Dodge:
                    // Dodge cards are held back for Respond.
                    return null;

                case CardEffect.Beer:
                    var patient = targetOk ? players[target] : self;
                    // Beer heals a valid target, otherwise the bot itself. It is declined at full
                    // life, when two or fewer players are alive, or when the patient has Giant.
                    if (patient.Life >= patient.MaxLife || Rules.AliveCount(players) <= 2 || Rules.HasAbility(patient, Ability.Giant))
                        return null;
                    return BotCommand.Play(card.Uid, targetOk ? target : -1, -1);
                case CardEffect.Saloon:
                    if (self.Life >= self.MaxLife || Rules.HasAbility(self, Ability.Giant)) return null;
                    return BotCommand.Play(card.Uid, -1, -1);
                case CardEffect.Stagecoach:
                case CardEffect.Express:
                case CardEffect.GeneralStore:
                    return BotCommand.Play(card.Uid, -1, -1);

                case CardEffect.Volley:
                    return (!defensiveOnly && self.Ammo >= view.Config.FanCost) ? BotCommand.Play(card.Uid, -1, -1) : null;
                case CardEffect.Stampede:
                    return defensiveOnly ? null : BotCommand.Play(card.Uid, -1, -1);

                case CardEffect.Duel:
                    return (!defensiveOnly && targetOk && self.BribedBy != target)
                        ? BotCommand.Play(card.Uid, target, -1) : null;
                case CardEffect.Mirror:
                    return (!defensiveOnly && targetOk && players[target].Role != Role.Marshal)
                        ? BotCommand.Play(card.Uid, target, -1) : null;
                case CardEffect.SnakeOil:
                    return self.Life < self.MaxLife ? BotCommand.Play(card.Uid, -1, -1) : null;

                case CardEffect.Bribe:
                    if (defensiveOnly || !targetOk) return null;
                    if (players[target].BribedBy == me || players[target].Role == Role.Marshal) return null;
                    // Without BlackMarket the price is zero, so any non-negative nugget count
                    // passes.
                    int price = view.Config.BlackMarket ? view.Config.HushMoneyGold : 0;
                    return view.OwnNuggets >= price ? BotCommand.Play(card.Uid, target, -1) : null;

                case CardEffect.Cross:
                    var fallen = players.FirstOrDefault(p => !p.IsAlive && !p.Revived && !p.SawRoles
                                                             && p.Role != Role.Marshal && p.Id != me);
                    if (fallen != null && !defensiveOnly) return BotCommand.Play(card.Uid, fallen.Id, -1);
                    if (self.Role != Role.Marshal && !self.Revived && !Rules.HasEquipment(self, CardEffect.Cross))
                        return BotCommand.Play(card.Uid, -1, -1);
                    return null;
                case CardEffect.Blackout:
                    // A negative BlackoutBy is treated as "no blackout active".
                    return (!defensiveOnly && view.BlackoutBy < 0) ? BotCommand.Play(card.Uid, -1, -1) : null;
                case CardEffect.GoldPan:
                    return view.Config.BlackMarket ? BotCommand.Play(card.Uid, -1, -1) : null;

                case CardEffect.Pickpocket:
                    if (defensiveOnly || !targetOk) return null;
                    var victim = players[target];
                    if (Rules.HasEquipment(victim, CardEffect.BearTrap)) return null;
                    // Jail, Dynamite, Wanted and Rattlesnake are never taken. Of the rest, the
                    // item with the highest Keep value is stolen.
                    var prize = victim.Equipment.Where(e => e.Def.Effect != CardEffect.Jail && e.Def.Effect != CardEffect.Dynamite
                                                            && e.Def.Effect != CardEffect.Wanted && e.Def.Effect != CardEffect.Rattlesnake)
                                       .OrderByDescending(e => BotValues.Keep(e.Def)).FirstOrDefault();
                    return prize != null ? BotCommand.Play(card.Uid, target, prize.Uid) : null;
                case CardEffect.Jail:
                    if (defensiveOnly || !targetOk) return null;
                    var toJail = players[target];
                    if (toJail.Role == Role.Marshal || Rules.HasAbility(toJail, Ability.Untouchable)
                        || Rules.HasEquipment(toJail, CardEffect.Jail)) return null;
                    return BotCommand.Play(card.Uid, target, -1);
                case CardEffect.Wanted:
                    if (defensiveOnly || !targetOk || Rules.HasEquipment(players[target], CardEffect.Wanted)) return null;
                    return BotCommand.Play(card.Uid, target, -1);

                case CardEffect.Weapon:
                    var current = Rules.Weapon(self);
                    if (current == null) return BotCommand.Play(card.Uid, -1, -1);
                    // The bot switches weapons only for strictly greater range, so an equal-range
                    // weapon is declined.
                    return def.Range > current.Def.Range ? BotCommand.Play(card.Uid, -1, -1) : null;
                case CardEffect.Knife:
                    return null;

                case CardEffect.Dynamite:
                    // Dynamite is equipped only at four or more life, and only when the bot does
                    // not already carry one.
                    return (self.Life >= 4 && !Rules.HasEquipment(self, CardEffect.Dynamite) && !defensiveOnly)
                        ? BotCommand.Play(card.Uid, -1, -1) : null;
                case CardEffect.StickyFingers:
                    return (!defensiveOnly && targetOk && players[target].HandCount > 0
                            && !Rules.HasEquipment(players[target], CardEffect.BearTrap))
                        ? BotCommand.Play(card.Uid, target, -1) : null;
                case CardEffect.Rattlesnake:
                    return (!defensiveOnly && targetOk && !Rules.HasEquipment(players[target], CardEffect.Rattlesnake))
                        ? BotCommand.Play(card.Uid, target, -1) : null;
                case CardEffect.Bandolier:
                    return defensiveOnly ? null : BotCommand.Play(card.Uid, -1, -1);

                case CardEffect.HiredGun:
                    if (defensiveOnly || !targetOk || self.BribedBy == target) return null;
                    // Like Bribe, HiredGun costs nothing unless BlackMarket is on.
                    int hg = view.Config.BlackMarket ? view.Config.HiredGunGold : 0;
                    return view.OwnNuggets >= hg ? BotCommand.Play(card.Uid, target, -1) : null;
                case CardEffect.Blast:
                    return (!defensiveOnly && targetOk && self.BribedBy != target)
                        ? BotCommand.Play(card.Uid, target, -1) : null;
                case CardEffect.Coffee:
                case CardEffect.MarkedCards:
                    return BotCommand.Play(card.Uid, -1, -1);
            }

            // Effects that no case handles are played as equipment, but only if the bot does not
            // already carry one with the same effect.
            if (!Rules.HasEquipment(self, def.Effect))
                return BotCommand.Play(card.Uid, -1, -1);
            return null;
        }

        // ------------------------------------------------ firing ----
        public static BotCommand? TryFire(PlayerView view, int target)
        {
            int me = view.ViewerId;
            var self = view.Self;
            // This repeats TryPlay's target check. Range and per-turn shot limits are left to
            // Rules.CanFireAt, which receives ShotsThisTurn.
            if (target < 0 || target == me || !view.Players[target].IsAlive) return null;
            if (!Rules.CanFireAt(view.Players, me, target, self.ShotsThisTurn, view.Config)) return null;
            // The shot is sent as a play of Game.FireUid rather than a real card uid.
            return BotCommand.Play(Game.FireUid, target, -1);
        }
    }
}
