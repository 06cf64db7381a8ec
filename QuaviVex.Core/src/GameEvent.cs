/*
 * Defines the event record the engine emits and two small carriers: one for a request awaiting a
 * player and one for the final result. RedactFor makes each viewer's copy. It either returns null,
 * returns the same shared instance, or returns a shallow MemberwiseClone with the hidden fields
 * cleared, so the original is never altered. Setters are internal, so only this assembly fills
 * these objects.
 */
using System;
using System.Collections.Generic;

namespace QuaviVex.Core
{
    // What the engine emits; RedactFor trims it per viewer.
    public sealed class GameEvent
    {
        public GameEventType Type { get; internal set; }
        /// <summary>
        /// A value of -1 marks an event with no acting player. RedactFor compares this and Target
        /// against the viewer id.
        /// </summary>
        public int Actor { get; internal set; } = -1;
        public int Target { get; internal set; } = -1;
        public CardInstance Card { get; internal set; }
        public CardInstance SecondCard { get; internal set; }
        public IReadOnlyList<CardInstance> Cards { get; internal set; }
        // Lets the target see the cards even when they are not public.
        public bool VisibleToTarget { get; internal set; }
        public bool CardsPublic { get; internal set; } = true;
        // Only the actor receives this event.
        public bool ActorOnly { get; internal set; }
        // Text reaches only the actor and the target.
        public bool TextPrivate { get; internal set; }
        public int Amount { get; internal set; }
        public bool Flag { get; internal set; }
        public Role? Role { get; internal set; }
        public string Text { get; internal set; }

        /// <summary>
        /// The checks run in order and the first match decides. Example: a TextPrivate event with
        /// CardsPublic false, seen by a bystander, comes back as a clone without text or cards. An
        /// AmmoChanged event that is not TextPrivate gives non-actors a clone with Amount -1. Any
        /// other event keeps its cards only if they are public, the viewer is the actor, or
        /// VisibleToTarget is set and the viewer is the target. Callers must handle null, which is
        /// returned for ActorOnly events sent to anyone but the actor.
        /// </summary>
        public GameEvent RedactFor(int viewerId)
        {
            if (ActorOnly && viewerId != Actor) return null;
            if (TextPrivate && viewerId != Actor && viewerId != Target)
            {
                // The clone is shallow and shares the Cards list, so hidden data is removed by
                // nulling references rather than by editing the list.
                GameEvent redacted = (GameEvent)MemberwiseClone();
                redacted.Text = null;
                if (!CardsPublic)
                {
                    redacted.Card = null;
                    redacted.SecondCard = null;
                    redacted.Cards = null;
                }
                return redacted;
            }
            if (Type == GameEventType.AmmoChanged && viewerId != Actor)
            {
                GameEvent redacted = (GameEvent)MemberwiseClone();
                // -1 stands for a hidden count; only the actor receives the real value.
                redacted.Amount = -1;
                return redacted;
            }
            // Every viewer allowed to see everything receives the same object instance.
            if (CardsPublic || viewerId == Actor || (VisibleToTarget && viewerId == Target)) return this;
            GameEvent hidden = (GameEvent)MemberwiseClone();
            hidden.Card = null;
            hidden.SecondCard = null;
            hidden.Cards = null;
            return hidden;
        }

        public override string ToString()
        {
            return $"{Type} actor={Actor} target={Target} card={Card} amount={Amount} {Text}";
        }
    }
    // One request awaiting a player's response.
    public sealed class PendingRequest
    {
        public RequestKind Kind { get; internal set; }
        public int Responder { get; internal set; } = -1;
        public int Source { get; internal set; } = -1;
        public CardDef Cause { get; internal set; }
        public int Count { get; internal set; }
    }
    // Who won, and why.
    public sealed class GameResult
    {
        public Role WinningRole { get; }
        public IReadOnlyList<int> WinnerIds { get; }
        public string Reason { get; }
        /// <summary>
        /// Because the constructor is internal, results can only be created inside this assembly.
        /// The winner list is stored exactly as passed in.
        /// </summary>
        internal GameResult(Role winningRole, IReadOnlyList<int> winnerIds, string reason)
        {
            WinningRole = winningRole; WinnerIds = winnerIds; Reason = reason;
        }
    }
}
