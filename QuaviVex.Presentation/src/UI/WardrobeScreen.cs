/*
 * Builds a hidden overlay panel whose arrows and slot tabs change two fields, the character and
 * the slot being browsed, and then call Refresh, which redraws everything from
 * PlayerProfile.Current and the optional ProfileStage. Open seeds the character from the profile's
 * figure before its first Refresh, and Close hides the layer and clears the stage's revolver
 * preview. Choosing an owned item writes it to the profile, shared across characters for Revolver
 * and Title and in the character's own loadout for the rest, and then redraws.
 */
using System;
using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// The wardrobe: look through the characters, try their apparel and pick
    /// who is shown in the profile.
    /// </summary>
    internal sealed class WardrobeScreen
    {
        public bool IsOpen { get; private set; }

        private readonly VisualElement layer;
        private readonly List<Button> tabButtons = new List<Button>();
        private readonly VisualElement tabs;
        private readonly ScrollView list;
        private readonly Label characterName;
        private readonly Label slotInfo;
        private readonly Label hint;
        private readonly Button figureButton;
        private readonly ProfileStage stage;
        /// <summary>
        /// Body slots come first, then global slots, and tabButtons is filled in the same order, so
        /// index i in both lists refers to the same slot throughout Refresh.
        /// </summary>
        private readonly List<CosmeticSlot> slots = new List<CosmeticSlot>();

        /// <summary>
        /// This may hold an id the catalog does not know, because Open copies the profile's figure
        /// unchecked; Refresh then shows the raw id as the name.
        /// </summary>
        private string characterId;
        /// <summary>
        /// This keeps the enum's default value until a tab, Select, or Refresh's fallback to Outfit
        /// sets it.
        /// </summary>
        private CosmeticSlot slot;

        public WardrobeScreen(VisualElement root, ProfileStage stage, Action back)
        {
            this.stage = stage;
            layer = UiKit.Layer("Wardrobe");
            layer.AddToClassList("dc-dim");
            layer.AddToClassList("dc-dim--side");
            layer.AddToClassList("dc-dim--clear");
            // The full-screen layer lets clicks pass through, and only the card, set to Position
            // picking below, catches them.
            layer.pickingMode = PickingMode.Ignore;

            characterName = UiKit.Text("", "dc-wardrobe-char");
            // The lambda reads characterId when clicked, so it always applies the character
            // currently being browsed.
            figureButton = UiKit.Button("Show in my profile",
                () => { PlayerProfile.Current.Figure = characterId; Refresh(); }, "dc-button--secondary", "dc-button--small");

            tabs = UiKit.Box("dc-row", "dc-wrap", "dc-tabs");
            slots.AddRange(Cosmetics.BodySlots);
            slots.AddRange(Cosmetics.GlobalSlots);
            // Each iteration's item is captured by its own tab lambda, so every tab selects its
            // own slot.
            foreach (CosmeticSlot item in slots)
            {
                Button tab = UiKit.Button(Cosmetics.SlotName(item),
                    () => { slot = item; Refresh(); }, "dc-button--small", "dc-tab");
                tabButtons.Add(tab);
                tabs.Add(tab);
            }

            slotInfo = UiKit.Text("", "dc-small", "dc-muted");
            list = new ScrollView();
            list.AddToClassList("dc-wardrobe-list");
            hint = UiKit.Text("Drag the figure to turn the stool.", "dc-small", "dc-muted");

            VisualElement card = UiKit.With(UiKit.Box("dc-panel", "dc-menu", "dc-wardrobe"),
                UiKit.Text("WARDROBE", "dc-title"),
                UiKit.With(UiKit.Box("dc-row", "dc-wardrobe-head"),
                    UiKit.Button("◀", () => Step(-1), "dc-button--secondary", "dc-button--small", "dc-arrow"),
                    characterName,
                    UiKit.Button("▶", () => Step(1), "dc-button--secondary", "dc-button--small", "dc-arrow")),
                figureButton, tabs, slotInfo, list, hint,
                UiKit.Button("Back to profile", back, "dc-button--secondary"));
            card.pickingMode = PickingMode.Position;
            layer.Add(card);
            UiKit.Show(layer, false);
            root.Add(layer);
        }

        public void Open()
        {
            IsOpen = true;
            // Each Open starts again from the profile's figure rather than the last character
            // browsed.
            characterId = PlayerProfile.Current.Figure;
            UiKit.Show(layer, true);
            stage?.SetShot(ProfileStage.Shot.Wardrobe);
            Refresh();
        }

        public void Close()
        {
            IsOpen = false;
            UiKit.Show(layer, false);
            stage?.ShowRevolver(null);
        }

        /// <summary>Picks a character and slot without clicking through them.</summary>
        public void Select(string character, CosmeticSlot s)
        {
            // An unknown character is ignored, but the slot is still applied.
            if (CharacterCatalog.ById(character) != null) characterId = character;
            slot = s;
            Refresh();
        }

        private void Step(int dir)
        {
            IReadOnlyList<CharacterDef> all = CharacterCatalog.Default;
            int i = 0;
            // When the id matches nothing, i stays 0, so with five characters a step of -1 gives
            // (0-1+5)%5=4, the last character, and a step of +1 gives index 1.
            for (int j = 0; j < all.Count; j++)
                if (all[j].Id == characterId) i = j;
            characterId = all[(i + dir + all.Count) % all.Count].Id;
            Refresh();
        }

        private void Pick(CosmeticItem item)
        {
            PlayerProfile p = PlayerProfile.Current;
            // Unowned items do nothing here; their rows are also disabled in Refresh.
            if (!p.Owns(item)) return;
            if (item.Slot == CosmeticSlot.Revolver || item.Slot == CosmeticSlot.Title)
                p.SetGlobal(item.Slot, item.Id);
            else
            {
                // The character's loadout is read, changed in this one slot and handed back
                // through SetLook.
                Loadout look = p.LookOf(characterId);
                look[item.Slot] = item.Id;
                p.SetLook(characterId, look);
            }
            Refresh();
        }

        private string CurrentId(PlayerProfile p)
        {
            if (slot == CosmeticSlot.Revolver) return p.Revolver.Id;
            if (slot == CosmeticSlot.Title) return p.Title.Id;
            // Per-character slots report the item Effective resolves for the player's level, not
            // just the raw loadout entry.
            return p.LookOf(characterId).Effective(slot, p.Level).Id;
        }

        public void Refresh()
        {
            PlayerProfile p = PlayerProfile.Current;
            int level = p.Level;
            CharacterDef character = CharacterCatalog.ById(characterId);
            UiKit.SetLabel(characterName, character?.Name ?? characterId);
            bool figured = p.Figure == characterId;
            figureButton.text = Loc.T(figured ? "✓ Shown in my profile" : "Show in my profile");
            figureButton.SetEnabled(!figured);

            // Apparel cut for another body is left out.
            CosmeticLibrary lib = CosmeticLibrary.Instance;
            // Showing the character first lets the check below read the base mesh of the figure
            // now on the stage; if the stage reports a different character, baseMesh stays null
            // and every item counts as fitting.
            stage?.Show(characterId, p.LookOf(characterId), level);
            string baseMesh = stage != null && stage.CharacterId == characterId ? stage.BaseMesh : null;
            bool Fits(CosmeticItem i) => lib == null || baseMesh == null || lib.Supports(baseMesh, i);
            for (int i = 0; i < slots.Count; i++)
            {
                // Only fitting items count, and only if they are achievement-gated or are neither
                // own nor none entries and need a level above 1; a level-gated item counts as
                // owned once its level is reached, so at level 3, items needing levels 2 and 5
                // give "1/2".
                int owned = 0, total = 0;
                foreach (CosmeticItem item in Cosmetics.InSlot(slots[i]))
                    if (Fits(item) && (item.Achievement != null
                        || (!item.IsOwn && !item.IsNone && item.Level > 1)))
                    {
                        total++;
                        if (item.Achievement != null ? p.Owns(item) : item.Level <= level) owned++;
                    }
                // Revolver and Title tabs stay visible even at 0/0; other tabs hide when nothing
                // in them counts.
                bool shown = slots[i] == CosmeticSlot.Revolver || slots[i] == CosmeticSlot.Title || total > 0;
                UiKit.Show(tabButtons[i], shown);
                // A hidden selected tab falls back to Outfit, which is why highlighting runs in a
                // second loop.
                if (!shown && slots[i] == slot) slot = CosmeticSlot.Outfit;
                tabButtons[i].text = $"{Loc.T(Cosmetics.SlotName(slots[i]))} {owned}/{total}";
            }
            // This loop runs only after the first has finished, so the fallback above is settled
            // before any tab is highlighted.
            for (int i = 0; i < slots.Count; i++)
            {
                tabButtons[i].EnableInClassList("dc-tab--on", slots[i] == slot);
                tabButtons[i].EnableInClassList("dc-button--secondary", slots[i] != slot);
            }

            bool global = slot == CosmeticSlot.Revolver || slot == CosmeticSlot.Title;
            UiKit.SetLabel(slotInfo, global
                ? Loc.T("Follows you whoever you play.")
                : Loc.F("Kept for {0} only.", character?.Name ?? Loc.T("this character")));
            stage?.ShowRevolver(slot == CosmeticSlot.Revolver ? p.Revolver.Asset : null);

            // The item list is rebuilt from scratch on every Refresh, which also drops the old row
            // callbacks.
            list.Clear();
            string current = CurrentId(p);
            foreach (CosmeticItem item in Cosmetics.InSlot(slot))
            {
                bool owns = p.Owns(item);
                bool fits = Fits(item);
                if (!fits) continue;
                Button row = new Button(() => Pick(item));
                row.AddToClassList("dc-item");
                row.Add(UiKit.Text(item.Name, "dc-item-name"));
                AchievementDef achievement = item.Achievement != null ? Achievements.Get(item.Achievement) : null;
                // Hidden achievements show "???" instead of their name, so the unlock condition is
                // not revealed.
                string note = achievement == null
                    ? Loc.F("Level {0}", item.Level)
                    : achievement.Hidden ? Loc.F("Achievement: {0}", "???") : Loc.F("Achievement: {0}", Loc.T(achievement.Name));
                row.Add(UiKit.Text(
                    !owns ? note : !fits ? "Not for this character" : item.Id == current ? "✓ Wearing" : "",
                    "dc-item-state"));
                row.EnableInClassList("dc-item--exclusive", achievement != null);
                row.EnableInClassList("dc-item--on", item.Id == current);
                // Locked rows get a distinct style and are disabled below, so Pick is reached only
                // for owned items.
                row.EnableInClassList("dc-item--locked", !owns || !fits);
                row.SetEnabled(owns && fits);
                list.Add(row);
            }
        }
    }
}
