using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>The pop-up a new achievement gets when it is unlocked.</summary>
    ///
    /// Listens to PlayerProfile.AchievementUnlocked and shows them one at a time. Several
    /// together just queue and go by in turn, quicker when more are waiting.
    ///
    /// Built in code, in the UI Toolkit panel it is given, as a click-through layer.
    internal sealed class AchievementToast
    {
        const float ShowFor = 4.2f;   // seconds on screen
        const float FadeTime = 0.35f; // in and out
        readonly VisualElement layer;
        readonly VisualElement card;
        readonly VisualElement icon;
        readonly Label name;
        readonly Label description;
        readonly Label reward;
        readonly Queue<AchievementDef> queue = new();
        float shownAt = -1f; // < 0: nothing showing

        public AchievementToast(VisualElement root)
        {
            layer = UiKit.Layer("AchievementToast");
            layer.AddToClassList("dc-toast-layer");
            card = UiKit.Box("dc-panel", "dc-achtoast");
            icon = UiKit.Box("dc-ach-icon", "dc-ach-icon--toast");
            name = UiKit.Text("", "dc-toast-name");
            description = UiKit.Text("", "dc-small", "dc-toast-desc");
            reward = UiKit.Text("", "dc-small", "dc-toast-reward");
            UiKit.With(card, icon, UiKit.With(UiKit.Box("dc-grow"),
                UiKit.Text("ACHIEVEMENT UNLOCKED", "dc-toast-head"), name, description, reward));
            UiKit.IgnorePicking(card);
            layer.Add(card);
            root.Add(layer);
            // The static event holds this instance. Detach must be called when the panel goes, or
            // the instance stays alive and keeps queueing.
            PlayerProfile.AchievementUnlocked += Enqueue;
        }

        public void Detach() => PlayerProfile.AchievementUnlocked -= Enqueue;

        public bool IsShowing => shownAt >= 0f;

        public void Enqueue(AchievementDef a) { if (a != null) queue.Enqueue(a); }

        /// <summary>Call each paint: fade the showing one, and when it has gone show the next.</summary>
        public void Refresh()
        {
            float now = Time.unscaledTime;
            // This is read every frame, so a toast already past 2.4 s starts fading as soon as a
            // second one queues behind it.
            float showFor = queue.Count >= 2 ? 2.4f : ShowFor; // more waiting: quicker through them
            // Past its time the card loses its on class. shownAt stays set through FadeTime, so
            // the next toast doesn't appear over the fading one.
            if (shownAt >= 0f && now - shownAt > showFor)
            {
                card.RemoveFromClassList("dc-achtoast--on");
                if (now - shownAt > showFor + FadeTime) shownAt = -1f;
                return;
            }
            if (shownAt >= 0f || queue.Count == 0) return;

            var a = queue.Dequeue();
            AchievementIcons.Set(icon, a, earned: true);
            UiKit.SetLabel(name, AchievementText.Name(a));
            UiKit.SetLabel(description, AchievementText.Description(a));
            var rewards = new List<string>();
            if (a.Xp > 0) rewards.Add($"+{a.Xp} XP");
            if (a.TitleId != null) rewards.Add(Loc.F("New title “{0}” in the wardrobe", Loc.T(a.TitleName)));
            UiKit.SetLabel(reward, string.Join(" · ", rewards));
            // The reward line is hidden when there is neither XP nor a title.
            UiKit.Show(reward, rewards.Count > 0);
            shownAt = now;
            card.AddToClassList("dc-achtoast--on");
        }
    }
}
