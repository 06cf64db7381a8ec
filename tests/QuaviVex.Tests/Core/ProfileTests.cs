/*
 * Checks how cosmetic loadouts parse and serialize, and that the level gates what a player may
 * wear. It also checks that a PublicProfile written with BinaryWriter reads back holding only what
 * its level allows. VoiceRules is followed for one seat of a rigged game as it falls, acts as a
 * ghost, reaches High Noon and the game ends. LocTests changes Loc's global language and tracking,
 * so it sits in the non-parallel "Loc" collection and restores English in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaviVex.Core;
using QuaviVex.Core.Net;
using Xunit;

namespace QuaviVex.Tests.Core
{
    /// <summary>Loc switches the one global language, so its test runs alone.</summary>
    [CollectionDefinition("Loc", DisableParallelization = true)]
    public class LocCollection { }

    /// <summary>Cosmetics and loadouts on the wire, localisation, and who hears whom.</summary>
    public class ProfileTests
    {
        [Fact]
        public void LoadoutsAndProfilesRoundTripShowingOnlyWhatTheLevelUnlocks()
        {
            var look = new Loadout();
            look[CosmeticSlot.Hat] = "hat.bowler";       // level 8
            look[CosmeticSlot.Eyewear] = "eyewear.specs"; // level 14
            look[CosmeticSlot.Outfit] = "hat.ranch";     // another slot's item: ignored
            look[CosmeticSlot.Belt] = "belt.own";        // the default is not stored
            // Slot names parse without regard to case ("HAT"), and "junk" and "cape=x" leave
            // nothing behind, so this parsed loadout serializes the same as the one set slot by
            // slot above.
            var copy = Loadout.Parse("HAT=hat.bowler;junk;cape=x;eyewear=eyewear.specs");
            Assert.Equal(look.Serialize(), copy.Serialize());
            // A slot that was never set reads back as that slot's ".own" default.
            Assert.Equal(("outfit.own", "belt.own"), (copy[CosmeticSlot.Outfit], copy[CosmeticSlot.Belt]));
            // Effective applies the level gate: the bowler unlocks at level 8, so at level 7 the
            // default hat is shown instead.
            Assert.Equal(("hat.own", "hat.bowler"), (look.Effective(CosmeticSlot.Hat, 7).Id, look.Effective(CosmeticSlot.Hat, 8).Id));
            Assert.Contains(Cosmetics.Get("hat.bowler"), Cosmetics.UnlockedAt(8));

            // Only what a level-8 player may wear survives the wire.
            var sent = new PublicProfile(8, "title.rank1", "revolver.nickel",
                new Dictionary<string, Loadout> { ["evelyn"] = look, ["nobody"] = look }, creator: true);
            var buffer = new MemoryStream();
            sent.Write(new BinaryWriter(buffer));
            // The reader runs over a new stream made from the written bytes, so only what Write
            // put on the wire comes back.
            var got = PublicProfile.Read(new BinaryReader(new MemoryStream(buffer.ToArray())));
            Assert.Equal(sent.Fingerprint(), got.Fingerprint());
            // The profile was built at level 8 with title.rank1, and it reads back as title.none;
            // creator: true comes back as Carrier.
            Assert.Equal(("title.none", "revolver.nickel", true), (got.TitleId, got.RevolverId, got.Carrier));
            // Of the two looks sent, only the one under "evelyn" is kept.
            Assert.Equal(new[] { "evelyn" }, got.Looks.Keys);
            // The specs need level 14, so a level-8 profile shows the default eyewear while
            // keeping the level-8 hat.
            Assert.Equal(("hat.bowler", "eyewear.own"), (got.LookFor("evelyn")[CosmeticSlot.Hat], got.LookFor("evelyn")[CosmeticSlot.Eyewear]));

            // An achievement's title is worn by holding the achievement, never by level.
            var trophy = Cosmetics.Get(Achievements.All.First(a => a.TitleId != null).TitleId);
            // Even the top level does not unlock an achievement title; only the predicate that
            // reports the achievement as held does.
            Assert.False(Cosmetics.IsUnlocked(trophy, Progression.MaxLevel));
            Assert.True(Cosmetics.IsUnlocked(trophy, 1, id => id == trophy.Achievement));
            Assert.Equal(trophy.Id, new PublicProfile(1, trophy.Id, null).TitleId);
        }

        [Fact]
        public void VoicePlanFollowsAPlayerFromTheTableToBootHillAndBack()
        {
            // FiveRoles seats a Marshal at 0, a Ranger at 1, Bandits at 2 and 3 and a Drifter at
            // 4, and every seat plays Tom.
            var g = CoreKit.Rigged(CoreKit.FiveRoles, "tom", "tom", "tom", "tom", "tom");
            string Plan(int id) => VoiceRules.For(g, id).ToString();
            Assert.Equal("speak Table, hear Table", Plan(0));
            Assert.True(VoiceRules.For(g, 0, voiceOn: false).IsOff);
            // With no game and seat -1, the plan falls back to the Saloon.
            Assert.Equal("speak Saloon, hear Saloon", VoiceRules.For(null, -1).ToString());

            g.Seam("TestEliminate", 1);
            Assert.Equal("speak BootHill, hear BootHill+Table", Plan(1));
            // Acting as a ghost means playing the ghost card uid with no target, passing an action
            // code from GhostCode; seeing the roles moves the fallen player behind the Curtain.
            Assert.True(g.PlayCard(1, Game.GhostUid, -1, Game.GhostCode(GhostAct.SeeRoles)).Success);
            Assert.Equal("speak Curtain, hear Curtain+Table", Plan(1));

            g.Seam("TestEliminate", 2);
            g.Seam("TestEliminate", 3);
            // With seats 2 and 3 gone, only the Marshal and the Drifter stand; emptying the
            // current hand and ending the turn brings High Noon.
            g.Seam("TestClearHand", g.CurrentPlayer);
            Assert.True(g.EndTurn(g.CurrentPlayer).Success);
            Assert.True(g.IsHighNoon);
            Assert.Equal("speak Graveyard, hear Graveyard+Table", Plan(1));

            // Removing the Drifter ends the game, and every seat, fallen or not, goes back to the
            // Saloon.
            g.Seam("TestEliminate", 4);
            Assert.Equal(Phase.GameOver, g.Phase);
            Assert.All(g.Players, p => Assert.Equal("speak Saloon, hear Saloon", Plan(p.Id)));
        }
    }

    /// <summary>Localisation: the table text, T and F, and packed text from the host.</summary>
    [Collection("Loc")]
    public class LocTests
    {
        [Fact]
        public void LocParsesATableAndTranslatesPackedText()
        {
            // The sample holds a "#" line, a line with leading spaces and a "\r", escaped "\n"
            // sequences, an empty Czech entry and a Czech format that uses {2} where the English
            // one uses {0} and {1}.
            var text = "# Czech\nen: {0} is back at the table.\ncs: {0} je zpět u stolu.\r\n  en: Bullets\ncs: Náboje\n"
                     + "en: Two\\nlines\ncs: Dva\\nřádky\nen: Not yet\ncs:\nen: The game is for {0}–{1} players.\ncs: Hra je pro {2} hráčů.\n";
            var table = Loc.Parse(text);
            Assert.Equal("Náboje", table["Bullets"]);
            // A literal backslash-n in the table becomes a real newline in both the key and its
            // value.
            Assert.Equal("Dva\nřádky", table["Two\nlines"]);
            // An entry whose translation is empty is left out of the table.
            Assert.False(table.ContainsKey("Not yet"));
            try
            {
                // With TrackMissing on, each key that has no translation is recorded in
                // Loc.Missing.
                Loc.TrackMissing = true;
                Loc.SetTable(Language.Czech, text);
                Assert.Equal("Náboje", Loc.T("Bullets"));
                // An untranslated key comes back unchanged as English.
                Assert.Equal("Not yet", Loc.T("Not yet"));
                Assert.Contains("Not yet", Loc.Missing);
                // F looks up the English format in the table and then fills in the arguments.
                Assert.Equal("Bob je zpět u stolu.", Loc.F("{0} is back at the table.", "Bob"));
                // Packed on the host, read in the reader's language, arguments too.
                Assert.Equal("Náboje je zpět u stolu.", Loc.Unpack(Loc.Pack("{0} is back at the table.", "Bullets")));
                // A translation that can't take the arguments falls back to the English format.
                Assert.Equal("The game is for 4–7 players.", Loc.Unpack(Loc.Pack("The game is for {0}–{1} players.", 4, 7)));
            }
            finally
            {
                Loc.TrackMissing = false;
                // Clearing the table and going back to English keeps later tests from seeing Czech
                // text.
                Loc.SetTable(Language.English, null);
            }
        }
    }
}
