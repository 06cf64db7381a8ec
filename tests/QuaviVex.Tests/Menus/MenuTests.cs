using System.Diagnostics;
using System.Linq;
using QuaviVex.Core;
using QuaviVex.Player;
using QuaviVex.Presentation;
using QuaviVex.Presentation.UI;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace QuaviVex.Tests.Menus
{
    /// <summary>The screens outside a game, driven as a person would: buttons found by their text, clicked, frames run.</summary>
    public class MenuTests
    {
        /// <summary>
        /// Stop has to come first: it writes PlayerPrefs and the profile, and Running.Start then
        /// clears the static profile and language so they are read back from that folder. The
        /// caller must replace its variable with the returned run.
        /// </summary>
        static Running Restart(Running run)
        {
            run.Stop();
            return Running.Start(run.DataFolder);
        }

        /// <summary>
        /// Exact-text matches in ScreenInput.Visible order. The order matters when one label, such
        /// as "Off", appears several times and an index picks which.
        /// </summary>
        static VisualElement[] All(Running run, string text) =>
            ScreenInput.Visible(run.Root).Where(e => e is TextElement t && t.text == text).ToArray();

        static void ClickNth(Running run, string text, int index)
        {
            // An index past the matches throws IndexOutOfRangeException rather than failing an
            // assertion.
            All(run, text)[index].StandInClick();
            run.Frames(1);
        }

        /// <summary>Clicks the topmost shown button whose text starts with <paramref name="prefix"/>: tabs carry counts,
        /// and a tab's text is often a heading's too.</summary>
        static void ClickStarting(Running run, string prefix)
        {
            // Last over the visible order gives the topmost match. It throws
            // InvalidOperationException when no button starts with the prefix.
            ScreenInput.Visible(run.Root).OfType<Button>().Last(b => b.text.StartsWith(prefix)).StandInClick();
            run.Frames(1);
        }

        /// <summary>
        /// Single throws if no visible field has this label, or more than one does.
        /// </summary>
        static T Field<T>(Running run, string label) where T : BaseField<float>
            => ScreenInput.Visible(run.Root).OfType<T>().Single(f => f.label == label);

        /// <summary>Turns the wheel over the list holding <paramref name="text"/> until it shows, as a person scrolls to it.</summary>
        static void ScrollTo(Running run, string text)
        {
            // HudKit.All is used here instead of Visible because the wanted line may be scrolled
            // out of view; the ScrollView that holds its first match is the one turned.
            var list = Hud.HudKit.All(run.Root).First(e => e is TextElement t && t.text == text).GetFirstAncestorOfType<ScrollView>();
            // At most 40 wheel turns. The pointer goes one pixel inside the list's top-left
            // corner, with y flipped from UI coordinates to screen coordinates: on a 720-high
            // screen, a list at y 100 gets pointer y 619.
            for (int i = 0; i < 40 && !run.Shows(text); i++)
                Assert.True(ScreenInput.Scroll(run.Root, $"{list.worldBound.x + 1} {Screen.height - list.worldBound.y - 1} 5"));
            // Fails, naming the line, if 40 turns did not bring it into view.
            Assert.True(run.Shows(text), $"\"{text}\" not in the list");
        }

        /// <summary>Whether a list holds this line, scrolled into view or not.</summary>
        static bool Listed(Running run, string text) =>
            Hud.HudKit.All(run.Root).Any(e => e is TextElement t && t.text == text && e.resolvedStyle.display == DisplayStyle.Flex);

        /// <summary>
        /// Find returns null when the text isn't shown, so this throws instead of returning false.
        /// A choice counts as selected when it has the class "dc-choice--on".
        /// </summary>
        static bool On(Running run, string text) => ScreenInput.Find(run.Root, text).ClassListContains("dc-choice--on");

        [Fact]
        public void MainMenuStartsTheChosenOfflineGame()
        {
            var run = Running.Start();
            var c = run.Scene.Controller;
            ScreenInput.Visible(run.Root).OfType<TextField>().Single(f => f.label == "Name").value = "Annie";
            run.Click("Single player");
            run.Click("Team duel");
            Assert.True(c.TeamDuel);
            Assert.Equal(5, c.Opponents);                  // 3v3 pins the table
            // Roles clears both TeamDuel and FreeForAll.
            run.Click("Roles");
            Assert.False(c.TeamDuel || c.FreeForAll);
            run.Click("Free-for-all");
            var sliders = ScreenInput.Visible(run.Root).OfType<SliderInt>().ToArray();   // bots, then tempo
            sliders[0].value = 3;
            sliders[1].value = 4;
            // Multiplayer showing with Play gone means Back returned to the main menu.
            run.Click("Back");
            Assert.True(run.Shows("Multiplayer"));
            Assert.False(run.Shows("Play"));
            run.Click("Quit");
            Assert.True(EngineLoop.QuitRequested);             // the player's loop ends on it; here the frames go on

            // The mode, bot count and tempo chosen before Back must still hold when the screen is
            // opened again.
            run.Click("Single player");
            run.Click("Play");
            Assert.Equal(GameController.Mode.Offline, c.CurrentMode);
            // 100 frames of 0.1 s give the offline session ten simulated seconds to produce a
            // view.
            run.Until(() => c.Session.View != null, 100, 0.1f);
            // Three bots plus the player make four players.
            Assert.Equal(4, c.Session.View.Players.Count);
            Assert.True(c.Session.View.Config.FreeForAll);
            Assert.Equal(TableTempo.BotDelay(4), c.BotDelay);
            // The name typed into the Name field ends up in PlayerPrefs under dc.playerName.
            Assert.Equal("Annie", PlayerPrefs.GetString("dc.playerName", ""));
        }

        [Fact]
        public void SettingsAreThereOnTheNextStartAndTheLanguageWaitsForTheMenu()
        {
            var run = Running.Start();
            run.Click("Settings");
            run.Click("Windowed");
            ScreenInput.Visible(run.Root).OfType<DropdownField>().Single().value = "1280 × 720";
            run.Click("Low");
            ClickNth(run, "Off", 0);                       // card scenes
            ClickNth(run, "Off", 1);                       // beginner tips
            Field<Slider>(run, "Effects").value = 0.3f;
            Field<Slider>(run, "Music").value = 0.2f;
            Field<Slider>(run, "Mouse look").value = 0.25f;
            run.Click("Done");
            Assert.False(run.Shows("Done"));

            // Everything below is read back after a restart on the same data folder.
            run = Restart(run);
            Assert.Equal((1280, 720, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));
            // The "Low" choice is checked through the name of the active quality level.
            Assert.Equal("Mobile", QualitySettings.names[QualitySettings.GetQualityLevel()]);
            Assert.False(ActionDirector.ScenesEnabled);
            var audio = UnityEngine.Object.FindAnyObjectByType<AudioDirector>();
            Assert.Equal((0.3f, 0.2f), (audio.SfxVolume, audio.MusicVolume));
            Assert.Equal(0.25f, run.Scene.Input.LookSensitivity);
            run.Click("Settings");
            // English stays selected because the language was never changed.
            Assert.True(On(run, "Windowed") && On(run, "Low") && On(run, "English"));
            Assert.True(All(run, "Off").All(off => off.ClassListContains("dc-choice--on")));     // card scenes and tips
            Assert.Equal((0.3f, 0.25f), (Field<Slider>(run, "Effects").value, Field<Slider>(run, "Mouse look").value));
            run.Click("Done");

            // From the pause menu of a game the language is refused with the hint.
            run.Click("Single player");
            run.Click("Play");
            run.Until(() => run.Scene.Controller.Session.View != null, 100, 0.1f);
            // During a game, escape opens the pause menu; its Settings is the one tested below.
            run.Key("escape");
            run.Click("Settings");
            // The hint is absent before the click, so its appearance comes from choosing the
            // language.
            Assert.False(run.Shows("Change the language in the main menu."));
            run.Click("Čeština");
            Assert.True(run.Shows("Change the language in the main menu."));
            Assert.Equal(Language.English, Loc.Current);
            // No language key is saved, so the next start is not switched either.
            Assert.False(PlayerPrefs.HasKey(Localization.LanguageKey));
        }

        [Fact]
        public void CzechRebuildsTheScreensFromTheShippedTable()
        {
            var run = Running.Start();
            // The finally runs even on failure. Loc's current language is static, so without it
            // Czech would leak into later tests that look for English button text.
            try
            {
                run.Click("Settings");
                run.Click("Čeština");
                Assert.True(run.Shows("Nastavení") && run.Shows("Jazyk"));      // the settings screen, rebuilt and open
                run.Click("Hotovo");
                run.Click("Jeden hráč");
                Assert.True(run.Shows("Hrát"));
                // After the restart the screens are still in Czech, so the choice was saved and
                // applied at start.
                run = Restart(run);
                Assert.True(run.Shows("Jeden hráč") && run.Shows("Hry 0 · Výhry 0 · Sejmutí 0"));      // the profile card too
                run.Click("Nastavení");
                // Switches back through the screen itself; the finally's Loc.Set only covers a
                // failure before this point.
                run.Click("English");
                Assert.True(run.Shows("Settings"));
            }
            finally
            {
                run.Stop();
                Loc.Set(Language.English);
            }
        }

        [Fact]
        public void ProfileRanksAndAchievementsShowTheSavedProfile()
        {
            var run = Running.Start();
            // Changes the profile in memory; Stop inside Restart writes it, and the new run reads
            // it back, hence the 12.
            PlayerProfile.Current.DevPlayMatches(12);
            PlayerProfile.Current.DevUnlock("NOON_FALSE_START");        // a hidden one, earned
            run = Restart(run);
            var p = PlayerProfile.Current;
            Assert.Equal(12, p.Games);

            run.Click("Profile & Wardrobe");
            Assert.True(run.Shows("Player"));
            Assert.True(run.Shows($"{p.Tier.Name} · Level {p.Level}"));
            Assert.True(run.Shows("12"));
            var next = Cosmetics.NextUnlock(p.Level);
            // Each line must be reachable by scrolling: the achievement count, the name of the
            // character in the first stats entry, and the next cosmetic unlock above the current
            // level.
            foreach (var line in new[] { $"Achievements {p.AchievementCount} / {Achievements.All.Count}", CharacterCatalog.ById(p.CharacterStats[0].id).Name,
                                         $"Next unlock at level {next.Level}: {Cosmetics.SlotName(next.Slot)} – {next.Name}" })
                ScrollTo(run, line);

            run.Click("Ranks");
            Assert.True(run.Shows("RANKS OF THE WEST"));
            run.Key("escape");                                           // closes the ranks, the profile stays
            Assert.False(run.Shows("RANKS OF THE WEST"));
            run.Click("Achievements");
            // Opens the tab of the group the unlocked achievement belongs to; tab texts only start
            // with the group name.
            ClickStarting(run, Achievements.GroupName(Achievements.Get("NOON_FALSE_START").Group));
            ScrollTo(run, "Itchy Finger");                              // earned: its real name
            // The row that carries the done class is two levels above the name label.
            Assert.True(ScreenInput.Find(run.Root, "Itchy Finger").parent.parent.ClassListContains("dc-ach-row--done"));
            ScrollTo(run, "Hidden achievement");                        // the group's other hidden one
            // The name must not be listed, not even out of view; the group's other hidden one
            // shows only as "Hidden achievement".
            Assert.False(Listed(run, "Patience Pays"));
            Assert.False(Listed(run, "Reach level 10."));                // the Ranks group is filtered out
            // Each escape closes one layer: first the achievements, then the wardrobe and profile,
            // leaving the main menu.
            run.Key("escape");
            Assert.False(run.Shows("ACHIEVEMENTS"));
            Assert.True(run.Shows("Wardrobe"));
            run.Key("escape");
            Assert.True(run.Shows("Single player") && !run.Shows("Wardrobe"));
        }

        [Fact]
        public void WardrobeKeepsTheOwnedLookAfterARestartAndRefusesLockedItems()
        {
            var run = Running.Start();
            // The first achievement that grants a title and is not hidden; First throws if there
            // is none.
            var titled = Achievements.All.First(a => a.TitleId != null && !a.Hidden);
            PlayerProfile.Current.DevUnlock(titled.Id);
            var p = PlayerProfile.Current;
            var who = CharacterCatalog.Default[1];
            run.Click("Profile & Wardrobe");
            run.Click("Wardrobe");
            // Steps from the first character to the next, CharacterCatalog.Default[1], whose name
            // must then show.
            run.Click("▶");
            Assert.True(run.Shows(who.Name));
            run.Click("Show in my profile");
            Assert.True(run.Shows("✓ Shown in my profile"));

            // The prefix ends in a space, so only button texts that go on after the slot name
            // match.
            ClickStarting(run, Cosmetics.SlotName(CosmeticSlot.Hat) + " ");
            // Hats are chosen by ownership at run time: one the profile lacks, and one it owns
            // other than the hat now in effect, so clicking it is a real change.
            var locked = Cosmetics.InSlot(CosmeticSlot.Hat).First(i => !p.Owns(i));
            var owned = Cosmetics.InSlot(CosmeticSlot.Hat).First(i => p.Owns(i) && i.Id != p.LookOf(who.Id).Effective(CosmeticSlot.Hat, p.Level).Id);
            run.Click(locked.Name);
            // Clicking a locked item leaves the look unchanged at its default.
            Assert.True(p.LookOf(who.Id).IsDefault);
            run.Click(owned.Name);
            ClickStarting(run, Cosmetics.SlotName(CosmeticSlot.Title) + " ");
            ScrollTo(run, Cosmetics.Get(titled.TitleId).Name);
            run.Click(Cosmetics.Get(titled.TitleId).Name);

            run = Restart(run);                                          // the profile is read from profile.dat again
            p = PlayerProfile.Current;
            Assert.Equal(who.Id, p.Figure);
            Assert.Equal(owned.Id, p.LookOf(who.Id)[CosmeticSlot.Hat]);
            Assert.Equal(titled.TitleId, p.Title.Id);
        }

        [Fact]
        public void HelpScreensOpenAndEscClosesTheTopmostLayer()
        {
            var run = Running.Start();
            run.Click("How to play");
            Assert.True(run.Shows("1 / 10"));
            run.Click("Next ▶");
            Assert.True(run.Shows("2 / 10"));
            // Jumps from lesson 2 straight to lesson 4.
            run.Click("4  Items");
            Assert.True(run.Shows("4 / 10"));
            ClickStarting(run, "Items");                                 // the tab button (lesson 4's title reads "Items" too)
            ClickStarting(run, "Weapons");
            // The Weapons tab filters the list, so only weapon entries stay visible.
            Assert.True(run.Shows("Derringer") && !run.Shows("Whiskey"));
            run.Click("Full rules");
            ScrollTo(run, "The peddler – black market (M)");
            run.Click("Close");
            Assert.False(run.Shows("Full rules"));

            run.Click("Credits");
            ScrollTo(run, "All other sound effects made for this game.");
            run.Key("f1");                                               // the rules come up with the credits open
            Assert.True(run.Shows("Full rules") && run.Shows("All other sound effects made for this game."));
            // The first escape removes the credits while the rules stay open; the next escape
            // removes the rules.
            run.Key("escape");
            Assert.False(run.Shows("All other sound effects made for this game."));
            Assert.True(run.Shows("Full rules"));
            run.Key("escape");
            Assert.False(run.Shows("Full rules"));
            run.Key("escape");                                           // nothing left: no pause outside a game
            Assert.False(run.Shows("Paused"));
        }

        [Fact]
        public void AnExpiredTesterCopyLetsOnlyQuitBeClicked()
        {
            // An enabled tester info whose ValidUntil has already passed, so the copy counts as
            // expired.
            var info = ScriptableObject.CreateInstance<TesterEditionInfo>();
            info.Enabled = true;
            info.ValidUntil = "2000-01-01";
            Tester(info);
            // The finally restores the static tester fields even if an assertion fails.
            try
            {
                var run = Running.Start();
                // ScreenInput.Click returns false because the covering screen takes the click.
                Assert.False(ScreenInput.Click(run.Root, "Single player"));        // the end screen lies over the menu
                run.Frames(1);
                Assert.False(run.Shows("Play"));
                run.Click("Quit");
                Assert.True(EngineLoop.QuitRequested);
            }
            finally { Tester(null); }

            // Sets TesterEdition's private static fields through reflection. With null, loaded
            // becomes false, which puts back the state of a start without tester info.
            static void Tester(TesterEditionInfo copy)
            {
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
                typeof(TesterEdition).GetField("info", flags).SetValue(null, copy);
                typeof(TesterEdition).GetField("loaded", flags).SetValue(null, copy != null);
            }
        }

        [Fact]
        public void GuideLessonFromTheCommandLine()
        {
            // A separate player process with its own data folder, asked to open guide lesson 3.
            using var player = Kit.StartPlayer(Kit.NewFolder(), "-dcNoSteam", "-dcGuide", "3");
            var seen = new System.Text.StringBuilder();
            // Output arrives on another thread, so the builder is only touched under the lock.
            player.OutputDataReceived += (_, e) => { lock (seen) seen.AppendLine(e.Data); };
            player.BeginOutputReadLine();
            var clock = Stopwatch.StartNew();
            // Asks for a screen dump on stdin every half second, for up to 30 seconds, until a
            // lesson counter appears.
            while (!Seen().Contains("/ 10") && clock.Elapsed.TotalSeconds < 30)
            {
                player.StandardInput.WriteLine("screen");
                System.Threading.Thread.Sleep(500);
            }
            // The player does not exit on its own here, so it is killed before the output is
            // checked.
            player.Kill(true);
            Assert.Contains("[screen] Label: 3 / 10", Seen());
            string Seen() { lock (seen) return seen.ToString(); }
        }
    }
}
