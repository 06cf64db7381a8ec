using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using QuaviVex.Core;

namespace QuaviVex.Presentation.UI
{
    /// Your hand as cards along the bottom of the screen: hover one to read it,
    /// drag one onto the felt to play it, no key binding needed. The world holds
    /// the same cards as 3D objects, so this is a second grab point, never a
    /// second hand: both read and click the same TableView selection.
    internal sealed class Hotbar
    {
        private const float MaxSlot = 112f;
        private const float MinSlot = 54f;
        private const float Gap = 8f;
        /// Height over width of a slot.
        private const float Aspect = 1.25f;

        private readonly VisualElement layer;
        private readonly GameController controller;
        private readonly TableView table;
        private readonly Camera viewCamera;
        private readonly List<Slot> slots = new();
        private int shown;

        private readonly VisualElement tip;
        private readonly Label tipName, tipKind, tipText;
        private const float TipWidth = 300f;

        public Hotbar(VisualElement root, GameController controller, TableView table, Camera viewCamera)
        {
            this.controller = controller;
            this.table = table;
            this.viewCamera = viewCamera;
            layer = UiKit.Layer("Hotbar");
            root.Add(layer);

            // The read-out for the hovered or inspected card.
            tip = UiKit.Box("dc-hotbar-tip");
            // The read-out and slots ignore picking, so IsOverUi still treats the hand area as
            // table. The hotbar is found by rectangle in ItemAt instead.
            tip.pickingMode = PickingMode.Ignore;
            tipName = UiKit.Text("", "dc-hotbar-tip-name");
            tipKind = UiKit.Text("", "dc-hotbar-tip-kind");
            tipText = UiKit.Text("", "dc-hotbar-tip-text");
            foreach (var l in new[] { tipName, tipKind, tipText }) { l.pickingMode = PickingMode.Ignore; tip.Add(l); }
            layer.Add(tip);
            UiKit.Show(tip, false);
        }

        private void RefreshTip(PlayerView view, CardInstance card, CardView v, float w, float h)
        {
            if (view == null || float.IsNaN(w) || w <= 0)   // no geometry yet
            {
                UiKit.Show(tip, false);
                return;
            }
            string where = null;
            if (card == null || v == null)
            {
                // Nothing in hand is hovered: fall back to the card inspected on the table.
                var pile = table.Inspected;
                if (pile != null && pile.Card != null)
                {
                    v = pile; card = v.Card;
                    // An owner of -1 means the card is on the discard pile.
                    int owner = table.EquipmentOwnerOf(v);
                    where = owner >= 0 ? owner == view.ViewerId ? Loc.T("laid out by you") : Loc.F("in front of {0}", EventText.Name(owner, view)) : Loc.T("on the discard pile");
                }
            }
            if (card == null || v == null) { UiKit.Show(tip, false); return; }
            UiKit.SetLabel(tipName, card.Uid == view.OwnSleeveUid ? Loc.F("{0}  (up your sleeve)", Loc.T(card.Def.Name)) : Loc.T(card.Def.Name));
            UiKit.SetLabel(tipKind, where != null ? Loc.T(CardView.KindText(card.Def)) + "  ·  " + where : CardView.KindText(card.Def));
            tipKind.style.color = Color.Lerp(CardView.RoleColor(CardView.RoleOf(card.Def)), Color.white, 0.45f);
            UiKit.SetLabel(tipText, card.Def.Text);

            // Fixed above the card and clamped on screen.
            Vector3 a = viewCamera.WorldToViewportPoint(v.VisualCenter + Vector3.up * (v.VisualHeight * 0.5f));
            // The tip is centred on the card and kept 8 from each edge. For example, w = 1920 and
            // a.x = 0.02 give 38.4 - 150, clamped to 8.
            float tx = Mathf.Clamp(a.x * w - TipWidth * 0.5f, 8f, w - TipWidth - 8f);
            float ty = (1f - a.y) * h - 22f;
            tip.style.left = tx;
            tip.style.width = TipWidth;
            tip.style.top = StyleKeyword.Auto;
            // The tip is anchored by its bottom, so longer rules text grows upward from 22 above
            // the card top.
            tip.style.bottom = Mathf.Max(8f, h - ty);
            UiKit.Show(tip, true);
        }

        private Slot Get(int i)
        {
            // Slots are created on demand and reused, never removed; surplus ones are hidden.
            while (slots.Count <= i)
            {
                var s = new Slot();
                s.Root = UiKit.Box("dc-hotbar-slot");
                s.Root.pickingMode = PickingMode.Ignore;
                s.Accent = UiKit.Box("dc-hotbar-accent");
                s.Accent.pickingMode = PickingMode.Ignore;
                s.Name = UiKit.Text("", "dc-hotbar-name");
                s.Name.pickingMode = PickingMode.Ignore;
                s.Root.Add(s.Accent);
                s.Root.Add(s.Name);
                layer.Add(s.Root);
                slots.Add(s);

            }
            return slots[i];
        }

        public void Refresh()
        {
            var view = controller.Session?.View;
            bool show = view != null && controller.CurrentMode != GameController.Mode.Menu &&
                        view.Phase != Phase.GameOver && !TableInput.InStreet;
            float w = layer.layout.width, h = layer.layout.height;
            // Zero slots until the layer has a real width; before the first layout it is NaN.
            int n = show && !float.IsNaN(w) && w > 0 ? view.OwnHand.Count : 0;

            // Every slot sits where its card floats, sized to the narrowest gap so
            // nothing overlaps and nothing scales when a hand grows.
            float pitch = 120f;
            var centers = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                var pose = table.Layout.HandPose(i, n, false, false);
                Vector3 p = viewCamera.WorldToViewportPoint(pose.position);
                centers[i] = new Vector2(p.x * w, (1f - p.y) * h);
                // The pitch is the smallest step between neighbouring hand poses. This assumes
                // HandPose runs left to right.
                if (i > 0) pitch = Mathf.Min(pitch, centers[i].x - centers[i - 1].x);
            }
            CardInstance hoverCard = null;
            CardView hoverView = null;
            // The slot width is the narrowest pitch minus the gap, clamped to 54..112. For
            // example, a pitch of 70 gives 62 wide by 77.5 tall.
            float slotW = Mathf.Clamp(pitch - Gap, MinSlot, MaxSlot), slotH = slotW * Aspect;
            for (int i = 0; i < n; i++)
            {
                var card = view.OwnHand[i];
                var slot = Get(i);
                var v = table.ViewOf(card.Uid);
                bool hover = v != null && table.Hovered == v;
                bool selected = table.SelectedUid == card.Uid;

                // The accent is repainted only when the slot shows a different card.
                if (slot.Uid != card.Uid)   // an id's effect never changes
                {
                    slot.Uid = card.Uid;
                    slot.Accent.style.backgroundColor = CardView.RoleColor(CardView.RoleOf(card.Def));
                }
                UiKit.SetLabel(slot.Name, card.Uid == view.OwnSleeveUid
                    ? Loc.F("(sleeve) {0}", Loc.T(card.Def.Name)) : Loc.T(card.Def.Name));

                // The slot is moved down 6% of its height; for a 100 tall slot that is 6.
                Vector2 c = centers[i] + new Vector2(0, slotH * 0.06f);   // the art sits just above
                slot.Rect = new Rect(c.x - slotW * 0.5f, c.y - slotH * 0.5f, slotW, slotH);
                slot.Root.style.left = slot.Rect.x;
                slot.Root.style.top = slot.Rect.y;
                slot.Root.style.width = slotW;
                slot.Root.style.height = slotH;
                slot.Root.EnableInClassList("dc-hotbar-slot--usable", TableView.IsUsable(view, card));
                slot.Root.EnableInClassList("dc-hotbar-slot--sleeve", card.Uid == view.OwnSleeveUid);
                slot.Root.EnableInClassList("dc-hotbar-slot--small", slotW < 80f);
                // Hover and selection show on the card itself, in 3D: the slot
                // hides while its card is hovered or selected.
                slot.Root.style.visibility = hover || selected ? Visibility.Hidden : Visibility.Visible;
                // A hovered card always takes the read-out. A selected card takes it only if no
                // earlier card already did.
                if (hover || selected && hoverCard == null) { hoverCard = card; hoverView = v; }
                UiKit.Show(slot.Root, true);
            }
            // One read-out: name, kind line and rules text, coloured like the
            // cards in the world.
            RefreshTip(show ? view : null, hoverCard, hoverView, w, h);
            for (int i = n; i < slots.Count; i++)
            {
                UiKit.Show(slots[i].Root, false);
                // The reset also removes the slot from ItemAt.
                slots[i].Uid = -1;   // the next appearance repaints the accent
            }
            shown = n;
        }

        /// The card on the slot under a panel-space point, else null.
        public CardView ItemAt(Vector2 panelPoint)
        {
            // shown bounds the search to this frame's slots. The first rectangle containing the
            // point wins.
            for (int i = 0; i < shown && i < slots.Count; i++)
                if (slots[i].Uid >= 0 && slots[i].Rect.Contains(panelPoint))
                    return table.ViewOf(slots[i].Uid);
            return null;
        }

        private sealed class Slot
        {
            public VisualElement Root, Accent;
            public Label Name;
            public Rect Rect;
            public int Uid = -1;
        }
    }
}
