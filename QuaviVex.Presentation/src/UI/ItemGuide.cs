/*
 * Builds a searchable reference list of every card in `CardCatalog.Default`, grouped by role. The
 * constructor makes one filter button per role plus "All", a search field, and a scroll list with
 * a heading per non-empty group followed by that group's cards sorted by name. It records each
 * card/row pair and each heading so later filtering only toggles visibility and never rebuilds
 * elements. Filter clicks go through `Select`, which stores the chosen role in `shown`, and search
 * edits call `Apply` directly. `Apply` then combines that role with the search text to show rows,
 * hide empty headings, update the count and scroll back to the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// The item reference: every card in the game, grouped and searchable.
    ///
    /// Everything comes from <see cref="CardCatalog.Default"/>, so adding a card adds it here.
    /// </summary>
    internal sealed class ItemGuide
    {
        public VisualElement Root { get; }

        /// <summary>
        /// Kept in display order. `Apply` walks this list to decide each row's visibility and to
        /// count matches.
        /// </summary>
        private readonly List<(CardDef card, VisualElement row)> rows = new();
        /// <summary>
        /// Only holds roles whose group had at least one card, because empty groups skip the
        /// heading entirely.
        /// </summary>
        private readonly Dictionary<CardView.Role, VisualElement> headers = new();
        /// <summary>
        /// The "All" button is stored with a null role, so nullable equality in `Select` lights it
        /// only when the selection is null.
        /// </summary>
        private readonly List<(Button button, CardView.Role? role)> filters = new();

        private readonly ScrollView list;
        private readonly TextField search;
        private readonly Label count;
        private CardView.Role? shown;   // null = everything

        // Attack, defense, healing, draw, then the weapons.
        private static readonly CardView.Role[] Order =
        {
            CardView.Role.Attack, CardView.Role.Defense, CardView.Role.Heal,
            CardView.Role.Draw, CardView.Role.Weapon,
        };

        public ItemGuide()
        {
            Root = UiKit.Box("dc-items");

            // --- Filtering: search box over one filter button per group ---
            var head = UiKit.Box("dc-row", "dc-wrap", "dc-items-head");
            AddFilter(head, "All", null);
            foreach (var role in Order) AddFilter(head, GroupName(role), role);

            // Must be assigned before the `Select(null)` call at the end of the constructor, since
            // `Apply` reads `search.value` and a null field would throw.
            search = new TextField { value = "" };
            search.AddToClassList("dc-field");
            search.AddToClassList("dc-items-search");
            search.textEdition.placeholder = Loc.T("Search items…");
            // Each edit reruns the filter with whatever role tab is currently selected.
            search.RegisterValueChangedCallback(_ => Apply());
            head.Add(search);

            count = UiKit.Text("", "dc-small", "dc-items-count");

            Root.Add(head);
            Root.Add(UiKit.Text("USE = play it from your hand and it's gone.  " +
                                "LAID OUT = it stays in front of you until someone lassos it.  " +
                                "×N = copies in the deck.", "dc-small", "dc-items-legend"));

            list = new ScrollView(ScrollViewMode.Vertical);
            list.AddToClassList("dc-rules-scroll");
            Root.Add(list);
            Root.Add(count);

            // --- Fill: a heading per group, then its cards by name ---
            foreach (var role in Order)
            {
                // A card whose `RoleOf` is not one of the five roles in `Order` gets no row and is
                // never listed.
                var group = CardCatalog.Default.Where(d => CardView.RoleOf(d) == role).OrderBy(d => d.Name).ToList();
                if (group.Count == 0) continue;

                var heading = UiKit.With(UiKit.Box("dc-row", "dc-items-group"),
                    UiKit.Text(GroupName(role), "dc-rules-section"),
                    UiKit.Text(GroupHint(role), "dc-small", "dc-muted", "dc-items-hint"));

                list.Add(heading);
                headers[role] = heading;

                foreach (var card in group)
                {
                    var entry = Entry(card);
                    list.Add(entry);
                    rows.Add((card, entry));
                }
            }

            // Runs last because `Apply` needs `rows`, `headers`, `count` and `list` already
            // filled.
            Select(null);   // sets the "All" tab and the count
        }

        /// <summary>
        /// The default arm covers `Weapon` and any other role outside the first four.
        /// </summary>
        private static string GroupName(CardView.Role role) => role switch
        {
            CardView.Role.Attack => "Attack",
            CardView.Role.Defense => "Defense",
            CardView.Role.Heal => "Healing",
            CardView.Role.Draw => "Draw & trade",
            _ => "Weapons",
        };

        // What each group is FOR – the single sentence under its heading.
        private static string GroupHint(CardView.Role role) => role switch
        {
            CardView.Role.Attack => "Hurt, rob or tie up the others.",
            CardView.Role.Defense => "Keep yourself standing.",
            CardView.Role.Heal => "Get a life back, sober up, reload.",
            CardView.Role.Draw => "More items, gold and tricks.",
            _ => "Lay one out – it changes how you shoot.",
        };

        // --- A card, rendered: name, what kind of card it is (in that group's colour), copies, words ---
        private static VisualElement Entry(CardDef d)
        {
            var role = CardView.RoleOf(d);
            var color = CardView.RoleColor(role);

            var row = UiKit.Box("dc-items-entry");
            row.style.borderLeftColor = color;

            var title = UiKit.Text(d.Name, "dc-items-name");
            var kind = UiKit.Text(CardView.KindText(d), "dc-badge", "dc-items-kind");
            kind.style.backgroundColor = color;
            var copies = UiKit.Text($"×{d.CopiesInDeck}", "dc-small", "dc-muted", "dc-items-copies");

            row.Add(UiKit.With(UiKit.Box("dc-row"), title, kind, copies));
            row.Add(UiKit.Text(d.Text, "dc-items-desc"));
            return row;
        }

        /// <summary>
        /// Role buttons get a 6-pixel left border in their group colour. The null-role "All" button
        /// keeps the default border.
        /// </summary>
        private void AddFilter(VisualElement head, string label, CardView.Role? role)
        {
            var button = UiKit.Button(label, () => Select(role), "dc-button--small", "dc-button--secondary", "dc-tab");
            if (role is { } r)
            {
                button.style.borderLeftColor = CardView.RoleColor(r);
                button.style.borderLeftWidth = 6f;
            }
            filters.Add((button, role));
            head.Add(button);
        }

        // Tabs and search read ONE state, so either one can change at any time.
        private void Select(CardView.Role? role)
        {
            shown = role;
            // `r == role` is true for both-null, so selecting null turns on only "All". Selecting
            // Heal turns on only the Heal button.
            foreach (var (button, r) in filters) button.EnableInClassList("dc-tab--on", r == role);
            Apply();
        }

        private void Apply()
        {
            // Trimming and lowercasing make the match case-insensitive. For example, "  Gold "
            // becomes "gold", and a whitespace-only query matches every row.
            var query = (search.value ?? "").Trim().ToLowerInvariant();
            var shownCount = 0;
            var groups = new HashSet<CardView.Role>();

            foreach (var (card, row) in rows)
            {
                var role = CardView.RoleOf(card);
                // A row shows only if it passes both the role tab and the text query. The text may
                // match either the card's name or its description.
                var fits = (shown == null || shown == role)
                           && (query.Length == 0
                               || card.Name.ToLowerInvariant().Contains(query)
                               || card.Text.ToLowerInvariant().Contains(query));
                UiKit.Show(row, fits);
                if (fits) { shownCount++; groups.Add(role); }
            }

            // A heading with nothing under it is noise, so it follows its rows.
            foreach (var (role, heading) in headers) UiKit.Show(heading, groups.Contains(role));

            // The total is the whole catalog's count, so it can differ from the number of listed
            // rows if some roles fall outside `Order`.
            count.text = shownCount == 0 ? Loc.T("Nothing matches – try another word.")
                                         : Loc.F("{0} of {1} items", shownCount, CardCatalog.Default.Count);
            // Resetting to the top keeps the first remaining match in view after the list shrinks.
            list.scrollOffset = Vector2.zero;
        }
    }
}
