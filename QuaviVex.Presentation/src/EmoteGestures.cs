using System.Collections;
using UnityEngine;

namespace QuaviVex.Presentation
{
    // Accompanies a spoken emote with a matching body gesture – the NPC's arm moves to a
    // target and back while the words are printed. Every gesture is procedural: arm
    // targets on the character's two-joint reach (CharacterView), soft-eased over time.
    //
    // Classification is keyed on the phrase INDEX (not the text). Everything else falls back to Nod.
    public static class EmoteGestures
    {
        public enum Kind { Nod, TipHat, Toast, Shrug, TapHolster, Drum, Ponder, Jab }

        public static Kind For(int phrase)
        {
            // Any index not listed here, including negative ones, falls through to Nod.
            switch (phrase)
            {
                case EmoteDirector.Hello: case EmoteDirector.GoodGame: case EmoteDirector.SeeYou:
                    return Kind.TipHat;
                case EmoteDirector.Cheers:
                    return Kind.Toast;
                case EmoteDirector.Missed: case EmoteDirector.NoWay:
                    return Kind.Shrug;
                case EmoteDirector.Remember: case EmoteDirector.MyTurn:
                    return Kind.TapHolster;
                case EmoteDirector.Hurry:
                    return Kind.Drum;
                case EmoteDirector.Hmm:
                    return Kind.Ponder;
                case EmoteDirector.Cheat:
                    return Kind.Jab;
                default:
                    return Kind.Nod;
            }
        }

        /// <summary>
        /// Smoothstep: 0 at 0, 1 at 1, zero slope at both ends. For example, k = 0.25 gives 0.0625
        /// × 2.5 = 0.15625.
        /// </summary>
        static float Ease(float t) { return t * t * (3f - 2f * t); }

        private static IEnumerator Tween(float seconds, System.Action<float> step)
        {
            // t starts at 0, so the first frame gets k = 0, and t < seconds keeps k below 1 inside
            // the loop. A zero or negative duration skips the loop and only applies k = 1.
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                step(t / seconds);
                yield return null;
            }
            // The loop can end at k just under 1, so the final value is forced exactly.
            step(1f);
        }

        // Plays the gesture matching `phrase`, then lets go. Unknown phrases (or bodies
        // whose arm is already in use) just play the soft Nod.
        public static IEnumerator Play(CharacterView body, int phrase)
        {
            if (body == null) yield break;
            Kind kind = For(phrase);
            // An arm weight above 0.02 means another gesture still holds the arm. Nodding instead
            // avoids two gestures fighting over the same target.
            if (kind == Kind.Nod || body.ArmWeight > 0.02f || !body.HasArm)
            {
                body.Nod();
                yield break;
            }
            Transform t = body.transform;
            // The axes and shoulder are read once, so targets stay in the starting frame even if
            // the character turns mid-gesture.
            Vector3 up = t.up, right = t.right, fwd = t.forward;
            Vector3 shoulder = body.ShoulderPosition;
            float reach = body.ArmLength;

            switch (kind)
            {
                case Kind.TipHat:
                {
                    // Hand to the hat brim, a nod, a short hold, then down.
                    Vector3 brim = body.HeadPosition + up * 0.07f + fwd * 0.1f + right * 0.07f;
                    // The target is set while the weight is still 0, so the arm blends from rest
                    // straight toward the brim.
                    body.ArmTarget = brim;
                    // The body can be destroyed between frames, and a destroyed Unity object
                    // compares equal to null, so every step re-checks it.
                    yield return Tween(0.22f, k => { if (body != null) body.ArmWeight = Ease(k); });
                    if (body != null) body.Nod();
                    yield return new WaitForSeconds(0.45f);
                    yield return Tween(0.3f, k => { if (body != null) body.ArmWeight = 1f - Ease(k); });
                    break;
                }
                case Kind.Toast:
                {
                    // The glass rises: hand up in front, a small bob, then back down.
                    Vector3 high = shoulder
                                   + (fwd * 0.75f + up * 0.55f - right * 0.1f).normalized
                                   * reach * 0.85f;
                    body.ArmTarget = high;
                    yield return Tween(0.25f, k => { if (body != null) body.ArmWeight = Ease(k); });
                    yield return Tween(0.5f, k =>
                    {
                        // Sin(k·π) is 0 at both ends and peaks at k = 0.5, so each bob leaves and
                        // returns to the base target.
                        if (body != null) body.ArmTarget = high + up * 0.03f * Mathf.Sin(k * Mathf.PI);
                    });
                    yield return Tween(0.3f, k => { if (body != null) body.ArmWeight = 1f - Ease(k); });
                    break;
                }
                case Kind.Shrug:
                {
                    // No arm: the head tilts while the body leans to one side, swings
                    // across to the other, then settles.
                    float side = Random.value < 0.5f ? -1f : 1f;
                    yield return Tween(0.18f, k =>
                    {
                        if (body != null)
                        {
                            body.HeadTilt = 9f * Ease(k);
                            body.Lean = side * 7f * Ease(k);
                        }
                    });
                    yield return Tween(0.3f, k =>
                    {
                        // 1 − 2·Ease runs from 1 to −1, so the lean swings from +7° on one side to
                        // −7° on the other. The head tilt holds at 9° meanwhile.
                        if (body != null) body.Lean = side * 7f * (1f - 2f * Ease(k));
                    });
                    yield return Tween(0.3f, k =>
                    {
                        if (body != null)
                        {
                            body.HeadTilt = 9f * (1f - Ease(k));
                            // This starts at −side·7, where the swing ended, so the lean stays
                            // continuous as it settles to 0.
                            body.Lean = -side * 7f * (1f - Ease(k));
                        }
                    });
                    break;
                }
                case Kind.TapHolster:
                {
                    // The set-down: the hand comes to the hip, pats it twice
                    // with little thumps, then falls away.
                    Vector3 hip = shoulder - up * (reach * 0.95f) + right * 0.1f + fwd * 0.05f;
                    body.ArmTarget = hip;
                    yield return Tween(0.22f, k => { if (body != null) body.ArmWeight = Ease(k); });
                    for (int i = 0; i < 2; i++)
                        yield return Tween(0.2f, k =>
                        {
                            if (body != null) body.ArmTarget = hip + right * 0.035f * Mathf.Sin(k * Mathf.PI);
                        });
                    yield return Tween(0.28f, k => { if (body != null) body.ArmWeight = 1f - Ease(k); });
                    break;
                }
                case Kind.Drum:
                {
                    // Hand to chest height, three taps, then falls away.
                    Vector3 spot = shoulder + (fwd * 0.9f - up * 0.45f).normalized * reach * 0.8f;
                    body.ArmTarget = spot;
                    yield return Tween(0.2f, k => { if (body != null) body.ArmWeight = Ease(k); });
                    for (int i = 0; i < 3; i++)
                        yield return Tween(0.16f, k =>
                        {
                            if (body != null) body.ArmTarget = spot + up * 0.035f * Mathf.Sin(k * Mathf.PI);
                        });
                    yield return Tween(0.25f, k => { if (body != null) body.ArmWeight = 1f - Ease(k); });
                    break;
                }
                case Kind.Ponder:
                {
                    // Fingers to the mouth, a slow head tilt, then down.
                    Vector3 mouth = body.MouthPosition - up * 0.07f + fwd * 0.03f;
                    body.ArmTarget = mouth;
                    yield return Tween(0.28f, k =>
                    {
                        if (body != null)
                        {
                            body.ArmWeight = Ease(k);
                            body.HeadTilt = 5f * Ease(k);
                        }
                    });
                    yield return new WaitForSeconds(0.8f);
                    yield return Tween(0.35f, k =>
                    {
                        if (body != null)
                        {
                            body.ArmWeight = 1f - Ease(k);
                            body.HeadTilt = 5f * (1f - Ease(k));
                        }
                    });
                    break;
                }
                case Kind.Jab:
                {
                    // The point: a quick extend-and-retract, close to level.
                    Vector3 at = shoulder + (fwd * 0.95f + up * 0.05f).normalized * reach * 0.95f;
                    body.ArmTarget = at;
                    yield return Tween(0.14f, k => { if (body != null) body.ArmWeight = Ease(k); });
                    for (int i = 0; i < 2; i++)
                        yield return Tween(0.2f, k =>
                        {
                            // Pulling back along forward shortens the reach briefly, giving the
                            // jab its retract.
                            if (body != null) body.ArmTarget = at - fwd * 0.07f * Mathf.Sin(k * Mathf.PI);
                        });
                    yield return Tween(0.3f, k => { if (body != null) body.ArmWeight = 1f - Ease(k); });
                    break;
                }
            }
            // Zeroes the weight, lean and tilt exactly, whatever the last tween left.
            Rest(body);
        }

        // Returns the overlay to rest (guards against a destroyed body).
        public static void Rest(CharacterView body)
        {
            if (body == null) return;
            body.ArmWeight = 0f;
            body.Lean = 0f;
            body.HeadTilt = 0f;
        }
    }
}
