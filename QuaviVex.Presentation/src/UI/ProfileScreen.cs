/*
 * Builds the player profile panel once and writes the current profile's values into it on each
 * fill. The constructor creates every label, the two bars, the stat grid and the scrolling body
 * under a full-screen layer, adds it to the given root and hides it. Fill reads
 * PlayerProfile.Current into those same elements and rebuilds only the favourites and roles lists.
 * Open fills and shows the layer and poses the optional stage with the player's figure; Close
 * hides it. The four buttons only invoke the actions the caller passes in, so the Back button does
 * not hide the screen by itself.
 */
namespace QuaviVex.Presentation.UI
{
    using System;
    using QuaviVex.Core;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>The player's profile: name and title, level and XP, lifetime statistics,
    /// favourites and the next unlock.</summary>
    internal sealed class ProfileScreen
    {
        public bool IsOpen { get; private set; }

        private readonly VisualElement layer;
        private readonly VisualElement icon;
        private readonly Label name, title, tierLine, xpText, next, tampered;
        private readonly XpBar bar;
        private readonly Label achievements;
        private readonly XpBar achievementBar;
        private readonly VisualElement favourites, roles;
        /// <summary>
        /// Holds the six stat value labels under short keys; the constructor fills it and Fill
        /// reads it by the same keys, so a key renamed in only one place throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Label> stats = new System.Collections.Generic.Dictionary<string, Label>();
        /// <summary>
        /// May be null; every use goes through a null-conditional call, so the screen works without
        /// a stage.
        /// </summary>
        private readonly ProfileStage stage;

        public ProfileScreen(VisualElement root, ProfileStage stage, Action openWardrobe, Action openRanks, Action openAchievements, Action close)
        {
            this.stage = stage;
            layer = UiKit.Layer("ProfileScreen");
            // Dim the whole screen (the scene comes through); the figure stands in the dark part on the left
            layer.AddToClassList("dc-dim");
            layer.AddToClassList("dc-dim--side");
            layer.AddToClassList("dc-dim--clear");
            layer.pickingMode = PickingMode.Ignore;
            icon = UiKit.Box("dc-rank-icon", "dc-rank-icon--card");
            name = UiKit.Text("", "dc-profile-name");
            title = UiKit.Text("", "dc-profile-title");
            tierLine = UiKit.Text("", "dc-profile-level");
            bar = new XpBar("dc-xpbar--wide");
            xpText = UiKit.Text("", "dc-small", "dc-profile-xp");

            VisualElement grid = UiKit.Box("dc-stat-grid");
            // Each pair is a dictionary key and the caption shown under its value; every value
            // label starts at "0" until Fill runs.
            foreach ((string key, string label) in new (string, string)[]
                {
                    ("games", "Games"), ("wins", "Wins"), ("rate", "Win rate"),
                    ("alive", "Walked out alive"), ("takedowns", "Takedowns"), ("noon", "High Noon wins")
                })
            {
                Label value = UiKit.Text("0", "dc-stat-value");
                stats[key] = value;
                grid.Add(UiKit.Box("dc-stat").With(value, UiKit.Text(label, "dc-stat-label")));
            }

            favourites = UiKit.Box("dc-stat-list");
            roles = UiKit.Box("dc-stat-list");
            next = UiKit.Text("", "dc-small", "dc-next-unlock");
            // Stays hidden unless the profile reports WasTampered, which Fill checks on every
            // call.
            tampered = UiKit.Text("Your saved progress failed its check and was restored from the last good copy.", "dc-error");

            // Achievements – the count and its progress bar
            achievements = UiKit.Text("", "dc-text", "dc-grow");
            achievementBar = new XpBar("dc-ach-bar");

            // The statistics scroll as one body; the head, the XP bar and the buttons stay in place.
            ScrollView body = new ScrollView(ScrollViewMode.Vertical);
            body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            body.AddToClassList("dc-profile-body");
            body.Add(grid);
            body.Add(UiKit.Box("dc-row", "dc-profile-ach").With(achievements, achievementBar.Root));
            body.Add(UiKit.Text("Favourite characters", "dc-h3"));
            body.Add(favourites);
            body.Add(UiKit.Text("Roles", "dc-h3"));
            body.Add(roles);
            body.Add(next);
            body.Add(tampered);

            // A NARROW column on the left, NEXT to the figure – a centred panel would sit on top
            // of the figure's shoulders; the figure fills the space on the dark side of the screen.
            VisualElement panel = UiKit.Box("dc-panel", "dc-menu", "dc-profile-panel").With(
                UiKit.Box("dc-row", "dc-profile-head").With(
                    icon,
                    UiKit.Box("dc-grow").With(name, title, tierLine)),
                bar.Root,
                xpText,
                body,
                UiKit.Box("dc-row", "dc-profile-buttons").With(
                    Grow(UiKit.Button("Wardrobe", openWardrobe)),
                    Grow(UiKit.Button("Achievements", openAchievements)),
                    Grow(UiKit.Button("Ranks", openRanks, "dc-button--secondary")),
                    Grow(UiKit.Button("Back", close, "dc-button--secondary"))));
            // Only the column catches clicks – on the figure side they pass through
            panel.pickingMode = PickingMode.Position;
            layer.Add(panel);
            // The layer starts hidden, so nothing shows before Open has filled it with real
            // values.
            UiKit.Show(layer, false);
            root.Add(layer);
        }

        private static VisualElement Grow(VisualElement e)
        {
            // A grow of 1 on each of the four buttons makes them share the button row's width
            // evenly.
            e.style.flexGrow = 1;
            return e;
        }

        // ---- open / close / refresh ---------------------------------------

        public void Open()
        {
            IsOpen = true;
            // Fill runs before the layer is shown, so the previous profile's numbers never flash
            // for a frame.
            Fill();
            UiKit.Show(layer, true);
            // The figure on the stage, dressed exactly as the player wears it
            PlayerProfile p = PlayerProfile.Current;
            stage?.SetShot(ProfileStage.Shot.Profile);
            // Figure, look and level all come from the same profile snapshot that Fill just
            // displayed.
            stage?.Show(p.Figure, p.LookOf(p.Figure), p.Level);
        }

        /// <summary>The jump to another screen keeps the stage; the figure is not dressed twice.</summary>
        public void Close(bool keepStage = false)
        {
            IsOpen = false;
            UiKit.Show(layer, false);
            // When moving on to another screen that uses the stage, keepStage leaves the current
            // shot in place so the figure is not set up again.
            if (!keepStage)
            {
                stage?.SetShot(ProfileStage.Shot.None);
            }
        }

        /// <summary>
        /// Public so the screen can be refreshed while it is open; it only rewrites existing labels
        /// apart from the two lists it clears and rebuilds.
        /// </summary>
        public void Fill()
        {
            PlayerProfile p = PlayerProfile.Current;
            RankTier tier = p.Tier;
            RankIcons.Set(icon, tier);
            UiKit.SetLabel(name, PlayerPrefs.GetString("dc.playerName", "Player"));
            CosmeticItem titleItem = p.Title;
            // The title appears in quotes only when an item exists and is not the none item;
            // otherwise the label is emptied and hidden by the next line.
            UiKit.SetLabel(title, titleItem != null && !titleItem.IsNone ? "“" + Loc.T(titleItem.Name, true) + "”" : "");
            UiKit.Show(title, titleItem != null && !titleItem.IsNone);
            UiKit.SetLabel(tierLine, Loc.T(tier.Name, true) + " · " +
                (p.Level >= Progression.MaxLevel ? Loc.F("Level {0} · MAX", p.Level) : Loc.F("Level {0}", p.Level)));
            (int into, int span) = Progression.Progress(p.Xp);
            // A zero span means there is no next level, so the bar is drawn full and the next line
            // shows the total XP instead of a fraction.
            bar.Set(span > 0 ? into / (float)span : 1f);
            UiKit.SetLabel(xpText, span > 0 ? Loc.F("{0} / {1} XP to level {2}", UiKit.N(into), UiKit.N(span), p.Level + 1) : UiKit.N(p.Xp) + " XP");

            UiKit.SetLabel(stats["games"], UiKit.N(p.Games));
            UiKit.SetLabel(stats["wins"], UiKit.N(p.Wins));
            // Rounded percentage: 7 wins in 12 games gives 58.33, shown as "58 %"; with no games a
            // dash avoids dividing by zero.
            UiKit.SetLabel(stats["rate"], p.Games > 0 ? Mathf.RoundToInt(100f * p.Wins / p.Games) + " %" : "–");
            UiKit.SetLabel(stats["alive"], UiKit.N(p.Survived));
            UiKit.SetLabel(stats["takedowns"], UiKit.N(p.Takedowns));
            UiKit.SetLabel(stats["noon"], UiKit.N(p.HighNoonWins));

            int total = Achievements.All.Count;
            UiKit.SetLabel(achievements, Loc.F("Achievements {0} / {1}", p.AchievementCount, total));
            achievementBar.Set(p.AchievementCount / (float)total);

            // Cleared before rebuilding, so repeated Fill calls do not stack duplicate rows.
            favourites.Clear();
            System.Collections.Generic.List<PlayerProfile.Tally> characters = p.CharacterStats;
            if (characters.Count == 0)
            {
                favourites.Add(UiKit.Text("Play a few games and your favourites show up here.", "dc-small", "dc-muted"));
            }

            // Takes the first three tallies in the order the profile returns them; with fewer, all
            // are shown.
            foreach (PlayerProfile.Tally t in System.Linq.Enumerable.Take(characters, 3))
            {
                // Falls back to the raw id when the catalog has no character for it or its name is
                // null.
                favourites.Add(StatRow(CharacterCatalog.ById(t.id)?.Name ?? t.id, t));
            }

            roles.Clear();
            System.Collections.Generic.List<PlayerProfile.Tally> r = p.RoleStats;
            if (r.Count == 0)
            {
                // An empty role list shows a single muted dash so the section is not blank.
                roles.Add(UiKit.Text("–", "dc-small", "dc-muted"));
            }

            foreach (PlayerProfile.Tally t in r)
            {
                roles.Add(StatRow(t.id, t));
            }

            // A null result means no cosmetic remains to unlock above the current level, which
            // selects the wardrobe-complete message.
            CosmeticItem upcoming = Cosmetics.NextUnlock(p.Level);
            UiKit.SetLabel(next, upcoming != null
                ? Loc.F("Next unlock at level {0}: {1} – {2}", upcoming.Level, Loc.T(Cosmetics.SlotName(upcoming.Slot), true), Loc.T(upcoming.Name, true))
                : Loc.T("Everything in the wardrobe is yours.", true));
            UiKit.Show(tampered, p.WasTampered);
        }

        private static VisualElement StatRow(string label, PlayerProfile.Tally t)
        {
            // Same rounding as the overall win rate. For example, 1 game and 1 win gives "1 game ·
            // 100 % won", while 0 games gives 0 rather than a division by zero.
            int rate = t.games > 0 ? Mathf.RoundToInt(100f * t.wins / t.games) : 0;
            return UiKit.Box("dc-row", "dc-stat-row").With(
                UiKit.Text(label, "dc-text", "dc-grow"),
                UiKit.Text(Loc.F(t.games == 1 ? "{0} game · {1} % won" : "{0} games · {1} % won", t.games, rate), "dc-small"));
        }
    }
}
