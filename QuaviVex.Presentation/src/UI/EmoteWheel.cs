using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// Quips laid out on a horizontal ellipse around a hub; the first nine get keys 1–9, the tenth
    /// 0, and the rest none.
    /// </summary>
    internal sealed class EmoteWheel
    {
        const float Radius = 210f;
        const float Stretch = 1.8f;            // Horizontal elongation factor

        // Item size on the wheel. Wider, so translated phrases (which are longer
        // than the English) still fit on one line — no wrap, no ellipsis.
        const float ItemWidth = 190f;
        const float ItemHeight = 46f;

        readonly VisualElement layer;
        readonly VisualElement hub;
        readonly Label[] items;
        readonly Label center;
        readonly Action<int> say;

        string[] shownPhrases;

        public bool IsOpen { get; private set; }
        public bool HeldByKey { get; private set; }

        // Highlighted index: 0..count-1, or -1 for "in the hub" (close without playing).
        int selected = -1;

        public EmoteWheel(VisualElement root, string[] phrases, Action<int> say)
        {
            this.say = say;

            this.layer = UiKit.Layer("EmoteWheel");
            this.layer.AddToClassList("dc-emote-layer");
            // A click on the layer's empty area closes the wheel without playing.
            this.layer.pickingMode = PickingMode.Position;
            this.layer.RegisterCallback<ClickEvent>(e =>
            {
                // Clicks on items bubble up to the layer; only clicks landing on the layer itself
                // count as the empty area.
                if (e.target == layer)
                {
                    Close();
                }
            });

            this.hub = UiKit.Box("dc-emote-hub");
            // Clicks inside the hub land on the layer, which closes without playing
            // (same as the Escape / release-in-hub paths).
            this.hub.pickingMode = PickingMode.Ignore;
            this.layer.Add(hub);

            this.center = UiKit.Text("Quips", "dc-emote-center");
            center.style.left = -60;
            center.style.top = -60;
            center.RegisterCallback<ClickEvent>(_ => Close());
            hub.Add(center);

            items = new Label[phrases.Length];
            for (int i = 0; i < phrases.Length; i++)
            {
                // A for-loop variable is shared across iterations, so each callback needs its own
                // copy.
                int index = i;
                float angle = Slot(i, phrases.Length);
                // The key prefix must stay the same as the one in SetPhrases.
                Label item = UiKit.Text((i < 9 ? (i + 1).ToString() : i == 9 ? "0" : " ") + "  " + Core.Loc.T(phrases[i], true), "dc-emote");
                item.style.width = ItemWidth;
                item.style.height = ItemHeight;
                // sin/cos of the same angle → items lie on an ellipse stretched
                // horizontally by Stretch.
                item.style.left = Mathf.Sin(angle) * Radius * Stretch - ItemWidth / 2f;
                item.style.top = -Mathf.Cos(angle) * Radius - ItemHeight / 2f;
                item.RegisterCallback<PointerEnterEvent>(_ => Select(index));
                item.RegisterCallback<ClickEvent>(_ => Pick(index));
                hub.Add(item);
                items[i] = item;
            }

            root.Add(layer);
            UiKit.Show(layer, false);
        }

        /// <summary>Replace the current wheel texts on demand. Safe to call every frame.</summary>
        public void SetPhrases(string[] phrases, string title)
        {
            // Array identity is enough: the same array means nothing to relabel.
            if (phrases == shownPhrases)
            {
                return;
            }
            shownPhrases = phrases;

            center.text = title;
            // The item count is fixed at construction; extra phrases are ignored, and items beyond
            // a shorter array keep their old text.
            for (int i = 0; i < items.Length && i < phrases.Length; i++)
            {
                string key = i < 9 ? (i + 1).ToString() : i == 9 ? "0" : " ";
                items[i].text = key + "  " + Core.Loc.T(phrases[i], true);
            }
        }

        public void Open(bool trigger = false)
        {
            IsOpen = true;
            HeldByKey = trigger;
            // Opening with nothing highlighted means an immediate release says nothing.
            Select(-1);
            UiKit.Show(layer, true);
        }

        public void Close()
        {
            IsOpen = false;
            UiKit.Show(layer, false);
        }

        /// <summary>Called when the emote key is released: say whatever is highlighted (or nothing).</summary>
        public void Release()
        {
            int chosen = selected;
            Close();
            // −1 (hub or dead zone) closes silently.
            if (chosen >= 0)
            {
                say(chosen);
            }
        }

        public void Pick(int index)
        {
            Close();
            if (index >= 0 && index < items.Length)
            {
                say(index);
            }
        }

        /// <summary>
        /// Highlight the entry under the mouse (angle around the hub). Hovering
        /// straight up means "the topmost phrase". A small dead zone in the middle
        /// closes the wheel without saying anything.
        /// </summary>
        public void Track(Vector2 screenMouse)
        {
            // Only a key-held wheel follows the mouse by angle; a mouse-opened wheel relies on the
            // hover and click callbacks.
            if (!IsOpen || !HeldByKey || this.layer.panel == null)
            {
                return;
            }

            // Screen → the panel space the wheel lives in.
            Vector2 mouse = RuntimePanelUtils.ScreenToPanel(this.layer.panel, new Vector2(screenMouse.x, Screen.height - screenMouse.y));
            // Items are placed relative to the hub's origin, so that point is the ellipse centre.
            Vector2 hubCenter = hub.worldBound.position;
            Vector2 delta = mouse - hubCenter;
            if (delta.magnitude < DeadZone)
            {
                Select(-1);
                return;
            }

            // "Up is sin 0"; clockwise (in screen space, Y down → +delta.x is right).
            float angle = Mathf.Atan2(delta.x / Stretch, -delta.y) - Slot(0, items.Length);
            if (angle < 0)
            {
                angle += Mathf.PI * 2f;
            }

            // The modulo folds angles just short of a full turn back to slot 0.
            int index = Mathf.RoundToInt(angle / (Mathf.PI * 2f / items.Length)) % items.Length;
            Select(index);
        }

        const float DeadZone = 55f;

        /// <summary>Slot i's angle from straight up, clockwise, center of slot i.</summary>
        static float Slot(int i, int count)
        {
            // Items are centred half a slot clockwise of up; with 4 items they sit at 45°, 135°,
            // 225° and 315°.
            float slot = Mathf.PI * 2f / count;
            return (i + 0.5f) * slot;
        }

        void Select(int index)
        {
            selected = index;
            for (int i = 0; i < items.Length; i++)
            {
                items[i].EnableInClassList("dc-emote--on", i == index);
            }
        }
    }
}
