/*
 * The overlay is built hidden in the constructor, and Open reveals it. Open and every tab click
 * set the group filter and call Fill, which rebuilds the summary, the tab highlighting and the
 * whole list from PlayerProfile.Current on each call. Nothing in the list is kept between fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>The achievements list: earned ones lit, the rest locked.</summary>
    ///
    /// Tabs filter to one group; with all shown, each group gets a heading with its tally.
    internal sealed class AchievementsOverlay
    {
        public bool IsOpen { get; private set; }

        // Filter tabs: "All" plus one per group.
        readonly List<Button> tabButtons = new();
        /// <summary>
        /// Runs parallel to tabButtons by index; entry 0 is null, which stands for the All tab.
        /// </summary>
        readonly List<AchievementGroup?> tabGroups = new();

        /// <summary>
        /// Null means every group is shown, each under its own heading.
        /// </summary>
        AchievementGroup? group;
        readonly VisualElement layer;
        readonly VisualElement tabs;
        readonly ScrollView list;
        readonly Label summary;
        readonly XpBar bar;

        public AchievementsOverlay(VisualElement root)
        {
            layer = UiKit.Layer("Achievements");
            layer.AddToClassList("dc-dim");
            // The dimmed layer itself takes pointer events, so clicks outside the panel land on it
            // rather than on what lies beneath.
            layer.pickingMode = PickingMode.Position;
            summary = UiKit.Text("", "dc-subtitle");
            bar = new XpBar("dc-xpbar--wide");

            tabs = UiKit.Box("dc-row", "dc-wrap", "dc-tabs");
            AddTab("All", null);
            // One tab per enum value, in declaration order, after All.
            foreach (AchievementGroup g in Enum.GetValues(typeof(AchievementGroup)))
                AddTab(Achievements.GroupName(g), g);

            list = new ScrollView();
            list.AddToClassList("dc-ranks-list");

            layer.Add(UiKit.With(UiKit.Box("dc-panel", "dc-panel--solid", "dc-achievements"),
                UiKit.Text("ACHIEVEMENTS", "dc-title"),
                summary, bar.Root, tabs, list,
                UiKit.Button("Close", Close, "dc-button--secondary")));
            UiKit.Show(layer, false);
            root.Add(layer);
        }

        void AddTab(string label, AchievementGroup? g)
        {
            // Each lambda captures its own g. A click refilters and refills but, unlike Open,
            // keeps the scroll position.
            var button = UiKit.Button(label, () => { group = g; Fill(); }, "dc-button--small", "dc-tab");
            tabButtons.Add(button);
            tabGroups.Add(g);
            tabs.Add(button);
        }

        public void Open(AchievementGroup? only = null)
        {
            group = only;
            Fill();
            IsOpen = true;
            UiKit.Show(layer, true);
            // The scroll is reset after Fill, so reopening the overlay starts at the top.
            list.scrollOffset = Vector2.zero;
        }

        public void Close()
        {
            IsOpen = false;
            UiKit.Show(layer, false);
        }

        void Fill()
        {
            var p = PlayerProfile.Current;
            // The summary and the bar count every achievement, whatever tab is selected.
            int total = Achievements.All.Count, earned = p.AchievementCount;
            UiKit.SetLabel(summary,
                Loc.F("{0} / {1} earned · {2} %", earned, total, Mathf.RoundToInt(100f * earned / Mathf.Max(1, total))));
            bar.Set(earned / (float)Mathf.Max(1, total));
            for (int i = 0; i < tabButtons.Count; i++)
            {
                // A nullable comparison: the All tab lights up when group is null.
                bool on = tabGroups[i] == group;
                tabButtons[i].EnableInClassList("dc-tab--on", on);
                tabButtons[i].EnableInClassList("dc-button--secondary", !on);
            }
            list.Clear();

            // Headings are emitted whenever consecutive entries change group, so the grouped
            // layout follows the order of Achievements.All.
            AchievementGroup? current = null;
            foreach (var a in Achievements.All)
            {
                if (group != null && a.Group != group) continue;
                if (group == null && current != a.Group)
                {
                    int groupEarned = 0, groupTotal = 0;
                    // The tally counts across the whole group with InGroup, independently of the
                    // rows that follow.
                    foreach (var x in Achievements.InGroup(a.Group)) { groupTotal++; if (p.HasAchievement(x.Id)) groupEarned++; }
                    list.Add(UiKit.Text($"{Loc.T(Achievements.GroupName(a.Group))}  {groupEarned}/{groupTotal}",
                        "dc-rules-section"));
                }
                current = a.Group;
                list.Add(Row(a, p));
            }
        }

        static VisualElement Row(AchievementDef a, PlayerProfile p)
        {
            bool earned = p.HasAchievement(a.Id);
            // Hidden applies only while unearned. It masks the name, the description and the title
            // reward, but not the icon choice or the XP.
            bool hidden = a.Hidden && !earned;
            var icon = UiKit.Box("dc-ach-icon", "dc-ach-icon--row");
            icon.pickingMode = PickingMode.Ignore;
            AchievementIcons.Set(icon, a, earned);
            var text = UiKit.With(UiKit.Box("dc-grow"),
                UiKit.Text(hidden ? "Hidden achievement" : AchievementText.Name(a), "dc-ach-name"),
                UiKit.Text(hidden ? "Keep playing to find out." : AchievementText.Description(a), "dc-small", "dc-ach-desc"));
            if (a.HasProgress && !earned)
            {
                // The value is clamped so that overshoot shows a full bar: a stat of 12 against a
                // target of 10 reads "10 / 10".
                int have = Mathf.Min(p.Stat(a.Stat), a.Target);
                var prog = new XpBar("dc-ach-bar");
                prog.Set(have / (float)a.Target);
                text.Add(UiKit.With(UiKit.Box("dc-row", "dc-ach-progress"), prog.Root,
                    UiKit.Text(UiKit.N(have) + " / " + UiKit.N(a.Target), "dc-small", "dc-ach-count")));
            }
            var side = UiKit.Box("dc-ach-side");
            if (earned)
            {
                var when = p.AchievedAt(a.Id);
                // With no stored date the row just says earned; a date is formatted with the
                // invariant culture as day, abbreviated English month and year.
                side.Add(UiKit.Text(when is { } w ? "✓ " + w.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "✓ Earned",
                    "dc-small", "dc-ach-done"));
            }
            if (a.Xp > 0) side.Add(UiKit.Text($"{a.Xp} XP", "dc-small", "dc-muted"));
            if (a.TitleId != null && !hidden)
                side.Add(UiKit.Text(Loc.F("Title “{0}”", Loc.T(a.TitleName)), "dc-small", "dc-ach-title"));

            var row = UiKit.With(UiKit.Box("dc-rank-row", "dc-ach-row"), icon, text, side);
            // The two classes are exact complements, so each row carries exactly one of them.
            row.EnableInClassList("dc-ach-row--done", earned);
            row.EnableInClassList("dc-rank-row--locked", !earned);
            return row;
        }
    }
}
