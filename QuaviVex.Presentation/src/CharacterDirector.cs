/*
 * Drives where each seated character looks, reacting to batches of game events from the controller
 * and filling quiet spells with randomly timed glances. OnEvents records when the latest batch
 * arrived and who the current player is. Update stays idle until three seconds after that batch,
 * then runs a separate glance timer for each active character. Player ids resolve to characters
 * through the table's seat lookup and the configured seat targets, while the local player maps to
 * the camera. The event subscription exists only while the component is enabled.
 */
using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Turns what's happening into who-looks-at-whom. Some gazes follow
    /// game events (turns, draws, views, signals); the rest are ambient,
    /// scheduled per character and biased toward the current player, the
    /// other characters and you — a nod, a glance aside, and then back to
    /// the game. Empty seats are skipped.
    /// </summary>
    public class CharacterDirector : MonoBehaviour
    {
        [SerializeField] GameController controller;
        [SerializeField] TableView table;
        [SerializeField] SeatTarget[] seatTargets;
        [SerializeField] Camera viewCamera;

        /// <summary>
        /// -1 means no turn has started yet, and ambient looks at the current player are skipped
        /// while it is negative.
        /// </summary>
        int currentPlayer = -1;
        float lastEvent;
        /// <summary>
        /// Holds the time of each character's next ambient glance; entries are added the first time
        /// a character is seen and are only ever rescheduled.
        /// </summary>
        readonly Dictionary<CharacterView, float> nextGlance = new();

        void OnEnable()
        {
            controller.EventsReceived += OnEvents;
        }

        void OnDisable()
        {
            controller.EventsReceived -= OnEvents;
        }

        /// <summary>
        /// Returns null when no view is loaded, the id is negative, or no seat target has the
        /// matching seat index; the first matching target wins.
        /// </summary>
        CharacterView CharacterOf(int playerId)
        {
            if (table.View == null || playerId < 0) return null;
            int seat = table.SeatOf(playerId);
            foreach (SeatTarget target in seatTargets)
                if (target.SeatIndex == seat) return target.Character;
            return null;
        }

        Vector3 FocusOf(int playerId)
        {
            // The local player is checked first, so other characters look at the camera even when
            // a seat character belongs to the local player.
            if (playerId == table.LocalId) return viewCamera.transform.position; // you look you in the eye
            CharacterView c = CharacterOf(playerId);
            // A player with no character falls back to the table layout's origin.
            return c != null ? c.HeadPosition : table.Layout.transform.position;
        }

        // Where one character focuses on another: at their head, or — for
        // itself — down at the table.
        Vector3 LookPoint(CharacterView c, int playerId)
        {
            // If c is the local player's own character, it looks at the table rather than at the
            // camera, because this test runs before FocusOf.
            if (CharacterOf(playerId) != c)
                return FocusOf(playerId);
            return table.Layout.transform.position + Vector3.up * 0.8f;
        }

        void Look(int who, int at)
        {
            CharacterView c = CharacterOf(who);
            if (c != null) c.LookAt(LookPoint(c, at));
        }

        void LookAll(int focusPlayer)
        {
            foreach (SeatTarget t in seatTargets)
            {
                CharacterView c = t.Character;
                if (c != null) c.LookAt(LookPoint(c, focusPlayer));
            }
        }

        void Update()
        {
            // An event at t=10 holds off ambient glances until t=13, so gazes driven by events
            // stay in place.
            if (table.View == null || Time.time - lastEvent < 3f) return;

            foreach (SeatTarget t in seatTargets)
            {
                CharacterView c = t.Character;
                if (c == null || !c.gameObject.activeInHierarchy) continue;// empty seat

                if (!nextGlance.TryGetValue(c, out float due))
                {
                    // A first sighting only schedules a glance, staggering the characters by 0.5
                    // to 4 seconds.
                    nextGlance[c] = Time.time + Random.Range(0.5f, 4f);
                }
                else if (Time.time >= due)
                {
                    nextGlance[c] = Time.time + Random.Range(2.5f, 6.5f);
                    // Roughly 35% social look, 25% glance aside, 20% at the current player and 20%
                    // ahead; with no current player, the 0.6 to 0.8 band also looks ahead.
                    float which = Random.value;
                    Vector3 flatForward = Vector3.ProjectOnPlane(c.transform.forward, Vector3.up).normalized;
                    if (which < 0.35f)
                    {
                        // At the current player, another character, or you.
                        CharacterView other = seatTargets[Random.Range(0, seatTargets.Length)].Character;
                        // A random seat can be empty, inactive, or the character itself, so the
                        // chain falls back to the local player.
                        if (Random.value < 0.4f && currentPlayer >= 0)
                            c.LookAt(LookPoint(c, currentPlayer));
                        else if (other != null && other != c && other.gameObject.activeInHierarchy)
                            c.LookAt(other.HeadPosition);
                        else
                            c.LookAt(LookPoint(c, table.LocalId));
                    }
                    else if (which < 0.6f)
                    {
                        // At nothing: a glance aside, staring through the scene.
                        c.LookAt(c.transform.position + flatForward * 0.55f + Vector3.up * 0.75f);
                    }
                    else if (which < 0.8f && currentPlayer >= 0)
                    {
                        c.LookAt(LookPoint(c, currentPlayer));
                    }
                    else
                    {
                        c.LookAhead();
                    }
                    // The nod is rolled on its own, after any kind of glance.
                    if (Random.value < 0.12f) c.Nod();
                }
            }
        }

        void OnEvents(IReadOnlyList<GameEvent> events)
        {
            // This timestamp restarts the three-second ambient pause in Update.
            lastEvent = Time.time;

            // Settle the current player before reacting to the events.
            foreach (GameEvent e in events)
                if (e.Type == QuaviVex.Core.GameEventType.TurnStarted) currentPlayer = e.Actor;

            // Events are applied in order, so a later event in the batch overrides gazes set by an
            // earlier one.
            foreach (GameEvent e in events)
            {
                switch (e.Type)
                {
                    case QuaviVex.Core.GameEventType.TurnStarted:
                        LookAll(e.Actor);
                        break;
                    case QuaviVex.Core.GameEventType.DrawResult:
                        if (e.Target >= 0) { LookAll(e.Target); Look(e.Actor, e.Target); }
                        break;
                    case QuaviVex.Core.GameEventType.Peeked:
                        if (e.Target >= 0) { LookAll(e.Target); Look(e.Actor, e.Target); }
                        break;
                    case QuaviVex.Core.GameEventType.Accused:
                        // LookAll runs first, then the accuser and the accused are turned toward
                        // each other.
                        if (e.Target >= 0) { LookAll(e.Target); Look(e.Actor, e.Target); Look(e.Target, e.Actor); }
                        break;
                    case QuaviVex.Core.GameEventType.PlayerEliminated:
                        // Hit fires only when the eliminated player has a seated character.
                        CharacterOf(e.Target)?.Hit();
                        break;
                    case QuaviVex.Core.GameEventType.GameStarted:
                        // All characters look ahead; currentPlayer is left unchanged.
                        foreach (SeatTarget t in seatTargets) t.Character?.LookAhead();
                        break;
                }
            }
        }
    }
}
