using System.Collections.Generic;

namespace QuaviVex.Core {
    /// <summary>
    /// Pure rule helpers for validation and UI. Everything here reads a
    /// read-only player; no mutation.
    /// </summary>
    public static class Rules {
        public static bool HasEquipment(ISeatInfo p, CardEffect effect) {
            foreach (var c in p.Equipment) if (c.Def.Effect == effect) return true;
            return false;
        }

        public static CardInstance Weapon(ISeatInfo p) {
            foreach (var c in p.Equipment) if (c.Def.Color == CardColor.Weapon) return c;
            return null;
        }

        /// <summary>Whether the player's character has this ability.</summary>
        public static bool HasAbility(ISeatInfo p, Ability a) => p.Character != null && p.Character.Ability == a;

        /// <summary>Extra life for the Marshal: the base bonus, more at six or
        /// more players, and a further six-player bonus.</summary>
        public static int MarshalBonusLife(GameConfig config, int playerCount) {
            // Worked numbers: at 5 players only the base. At 6 it is base plus big-table plus
            // six-table. At 7 or more it is base plus big-table.
            return config.MarshalBonusLife
                + (playerCount >= 6 ? config.MarshalBigTableLife : 0)
                + (playerCount == 6 ? config.SixTableMarshalLife : 0);
        }

        /// <summary>
        /// Milliseconds: 150 for the cavalry weapon, 200 for SteadyAim, 350 with both.
        /// </summary>
        public static int DrawBonusMs(ISeatInfo p)
            => ((Weapon(p)?.Def.Id == CardCatalog.Cavalry.Id) ? 150 : 0)
               + (HasAbility(p, Ability.SteadyAim) ? 200 : 0);
        public static bool IgnoresCover(ISeatInfo p) => Weapon(p)?.Def.Id == CardCatalog.HuntingRifle.Id;
        public static bool Unduckable(ISeatInfo p) => Weapon(p)?.Def.Id == CardCatalog.BuffaloGun.Id;

        /// <summary>Circular seat distance between two players, at least 1.
        /// Dead players do not count towards distance; they still occupy their seat.</summary>
        public static int Distance<T>(IReadOnlyList<T> players, int from, int to) where T : ISeatInfo {
            // The same seat is 0, so the at-least-1 rule applies only between different seats.
            if (from == to) return 0;
            int n = players.Count;
            int clockwise = 0;
            // Dead seats between the two are skipped, and the target is added once. With 5 seats,
            // from 0 to 2 with seat 1 dead, clockwise is 1 and counter is 3, so the distance is 1.
            for (int i = (from + 1) % n; i != to; i = (i + 1) % n) {
                if (players[i].IsAlive) clockwise++;
            }
            clockwise++; // count the target itself
            int counter = 0;
            for (int i = (from - 1 + n) % n; i != to; i = (i - 1 + n) % n) {
                if (players[i].IsAlive) counter++;
            }
            counter++;
            int d = clockwise < counter ? clockwise : counter;
            return d < 1 ? 1 : d;
        }

        /// <summary>A shot can touch you if you're alive and that shooter
        /// hasn't been bribed by you.</summary>
        public static bool CanShoot<T>(IReadOnlyList<T> players, int from, int to) where T : ISeatInfo {
            // A dead target or oneself can never be shot, whatever the cost.
            if (from == to || !players[to].IsAlive) return false;
            if (players[from].BribedBy == to) return false;
            return true;
        }

        /// <summary>Bullet cost of a shot, or -1 if the target can't be shot.
        /// The free-shot ability makes the first shot of a turn free; the buffalo
        /// gun and being drunk add one each.</summary>
        public static int FireCost<T>(IReadOnlyList<T> players, int from, int to, int shotsThisTurn) where T : ISeatInfo {
            if (!CanShoot(players, from, to)) return -1;
            var s = players[from];
            // Free only when nothing was fired this turn. FreeShot with the buffalo gun while
            // drunk costs 0+1+1 = 2 on the first shot and 3 after.
            var cost = (HasAbility(s, Ability.FreeShot) && shotsThisTurn == 0) ? 0 : 1;
            if (Unduckable(s)) cost += 1;
            if (s.Drunk) cost += 1;
            return cost;
        }

        public static bool CanFireAt<T>(IReadOnlyList<T> players, int from, int to,
                                        int shotsThisTurn, GameConfig config) where T : ISeatInfo {
            var p = players[from];
            if (!p.IsAlive) return false;
            // The limit is checked before cost, so a full turn is refused even with Bullets to
            // spare.
            if (shotsThisTurn >= ShotLimit(p, config)) return false;
            int cost = FireCost(players, from, to, shotsThisTurn);
            if (cost < 0) return false;
            return p.Ammo >= cost;
        }

        public static int ShotLimit(ISeatInfo p, GameConfig config) {
            // With ShotsPerTurn 1, BonusShots 1 and a rapid-fire weapon the limit is 3.
            var baseLimit = config.ShotsPerTurn + p.BonusShots;
            // a rapid-fire weapon allows one more shot per turn
            if (CardCatalog.IsRapidFire(Weapon(p)?.Def)) return baseLimit + 1;
            return baseLimit;
        }

        /// <summary>Can this seat fire this turn at all: alive, under the limit,
        /// and with Bullets — or a free first shot.</summary>
        public static bool CanFire(ISeatInfo p, int shotsThisTurn, GameConfig config) {
            // This prices no target. CanFireAt applies the per-target cost from FireCost.
            return p.IsAlive && shotsThisTurn < ShotLimit(p, config)
                && (p.Ammo > 0 || (HasAbility(p, Ability.FreeShot) && shotsThisTurn == 0));
        }

        /// <summary>Bullets each player starts with.</summary>
        public static int BulletsLoad(ISeatInfo p, GameConfig config) {
            return config.BulletsLoad + (HasAbility(p, Ability.Gunsmith) ? 1 : 0)
                   + (Weapon(p)?.Def.Id == CardCatalog.LongRifle.Id ? 1 : 0);
        }
        public static int HandLimit(ISeatInfo p, GameConfig config) {
            return config.MaxHand + (HasAbility(p, Ability.PackMule) ? 2 : 0);
        }

        /// <summary>Whether a card counts as bullets: any shot card does.</summary>
        public static bool IsBulletsFor(ISeatInfo p, CardDef def) {
            return def.Effect == CardEffect.Shot;
        }

        public static int AliveCount<T>(IReadOnlyList<T> players) where T : ISeatInfo {
            int n = 0;
            foreach (var p in players) if (p.IsAlive) n++;
            return n;
        }

        /// <summary>Deal roles by player count.</summary>
        public static List<Role> RolesFor(int playerCount) {
            // The four base roles are always returned, even below four players. Above seven the
            // list stops at seven. At 6 it is Marshal, Ranger, three Bandits and Drifter.
            var roles = new List<Role> { Role.Marshal, Role.Ranger, Role.Bandit, Role.Bandit };
            if (playerCount >= 5) roles.Add(Role.Drifter);
            if (playerCount >= 6) roles.Add(Role.Bandit);
            if (playerCount >= 7) roles.Add(Role.Ranger);
            return roles;
        }

    }
}
