/*
 * Keeps card objects on the tabletop across state changes and moves them to match each new state
 * the local player sees. Apply stores the new view, replays the player's witnessed events so
 * existing objects travel between hands, showcase, equipment and discard, then Reconcile spawns or
 * retires objects until they match the view. Relayout then gives every object its target pose, and
 * Update repeats that each frame after retiring expired showcase and answer cards. The
 * dictionaries and lists below are the shared state, and Initialize sets the local id and player
 * count that seat lookups rely on.
 */
using System.Collections;
using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>The persistent tabletop. Cards live here continuously; the game only
    /// changes which slot they sit in. Appearance is rebuilt from the view on
    /// every state change, so this never holds game truth.</summary>
    public class TableView : MonoBehaviour
    {
        /// <summary>
        /// TrimDiscard sinks the oldest discard objects until this many remain, so only the newest
        /// discard stays visible.
        /// </summary>
        const int KeptOnTable = 1;
        /// <summary>
        /// How long a Responded card is shown at the answer reveal pose before it joins the discard
        /// list.
        /// </summary>
        [SerializeField] float revealDuration = 1.8f;
        [Tooltip("How long a played card is shown in the middle before it goes to the discard pile.")]
        [SerializeField] float showcaseDuration = 1.6f;
        /// <summary>How long the sink animation runs before the card is destroyed.</summary>
        const float SinkSeconds = 0.55f;
        [Tooltip("Optional material for the hole in the middle of the table (tinted black); URP/Lit when empty.")]
        [SerializeField] Material holeMaterial;
        /// <summary>
        /// Built once by EnsureHole under the layout's transform; Clear does not reset it.
        /// </summary>
        Transform hole;

        [SerializeField] CardView cardPrefab;
        [SerializeField] TableLayout layout;
        /// <summary>
        /// Maps a uid to the object showing that card. It holds the own hand, equipment and store,
        /// plus cards briefly while events replay. Hidden opponent cards, the showcase and discard
        /// objects are not in it.
        /// </summary>
        readonly Dictionary<int, CardView> byUid = new Dictionary<int, CardView>();
        /// <summary>
        /// Player id per equipment uid. CardEquipped sets an entry, and Reconcile rebuilds the
        /// whole map from the view.
        /// </summary>
        readonly Dictionary<int, int> equipmentOwner = new Dictionary<int, int>();
        /// <summary>Fixed slot per equipment card, kept while the card stays with the same owner.</summary>
        readonly Dictionary<int, int> equipmentSlot = new Dictionary<int, int>();
        /// <summary>
        /// Owner seen at the last slot assignment; AssignEquipmentSlots uses it to tell whether a
        /// card changed hands.
        /// </summary>
        readonly Dictionary<int, int> slotOwner = new Dictionary<int, int>();
        /// <summary>
        /// Face-down objects per opponent id, newest last; TakeFromOpponent and Reconcile both
        /// remove from the end.
        /// </summary>
        readonly Dictionary<int, List<CardView>> opponentHands = new Dictionary<int, List<CardView>>();
        /// <summary>
        /// Reconcile destroys and empties this list on every Apply.
        /// </summary>
        readonly List<CardView> deckViews = new List<CardView>();
        /// <summary>
        /// Ordered oldest first, so the last entry is the top card.
        /// </summary>
        readonly List<CardView> discardViews = new List<CardView>();
        /// <summary>Uids of the cards in the local player's hand.</summary>
        readonly HashSet<int> handUids = new HashSet<int>();
        /// <summary>
        /// These three scratch collections are reused by AssignEquipmentSlots so the per-frame
        /// Relayout does not allocate new ones.
        /// </summary>
        readonly HashSet<int> slotPresent = new HashSet<int>();
        readonly HashSet<int> slotUsed = new HashSet<int>();
        readonly List<int> slotGone = new List<int>();

        /// <summary>Set by the input each frame.</summary>
        public CardView Hovered { get; set; }
        /// <summary>The enlarged card, or null.</summary>
        public CardView Inspected { get; set; }
        /// <summary>The card shown in the middle right now, or null.</summary>
        public CardInstance ShowcaseCard => showcase != null ? showcase.Card : null;

        /// <summary>Uid of the card the local player has selected, or -1.</summary>
        public int SelectedUid { get; set; } = -1;
        CardView showcase;
        /// <summary>
        /// The card from a Responded event, shown at the second reveal pose until answerUntil.
        /// </summary>
        CardView answer;
        float showcaseUntil;
        float answerUntil;
        /// <summary>
        /// Discard count recorded when the showcase began, so the card later goes back at that
        /// position. Example: the slot is 1 but the discard list has since sunk to 0 entries, so
        /// Update clamps the insert index to 0.
        /// </summary>
        int showcaseSlot;

        /// <summary>The newest state this view has been shown.</summary>
        public PlayerView View => view;
        /// <summary>
        /// Null until the first Apply; Update and Relayout do nothing while it is null.
        /// </summary>
        PlayerView view;
        int localId;
        int playerCount;

        public TableLayout Layout => layout;

        public int LocalId => localId;
        public int PlayerCount => playerCount;
        /// <summary>
        /// Created lazily by Tokens() once a layout exists.
        /// </summary>
        TableTokens tokens;

        /// <summary>
        /// Clears all objects first, then sets the ids that SeatOf and the remote checks depend on.
        /// Existing tokens are cleared rather than recreated.
        /// </summary>
        public void Initialize(int localPlayerId, int players)
        {
            Clear();
            localId = localPlayerId;
            playerCount = players;
            if (tokens != null) tokens.Clear();
        }

        /// <summary>
        /// Returns null while no layout is assigned, so every caller checks for null.
        /// </summary>
        TableTokens Tokens() =>
            tokens == null && layout != null ? tokens = TableTokens.Create(layout) : tokens;

        /// <summary>Remove every object this view has made.</summary>
        public void Clear()
        {
            // Spawn parents each card under this transform, so this destroys the card objects.
            // Pending DropWhenOver coroutines then find their card null and do nothing.
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            byUid.Clear();
            equipmentOwner.Clear();
            equipmentSlot.Clear();
            slotOwner.Clear();
            opponentHands.Clear();
            deckViews.Clear();
            discardViews.Clear();
            handUids.Clear();
            showcase = answer = null;
            view = null;
            Hovered = null;
            Inspected = null;
            SelectedUid = -1;
        }

        public bool IsDeck(CardView v) =>
            v != null && deckViews.Contains(v);
        /// <summary>
        /// Only the last entry counts as the top.
        /// </summary>
        public bool IsDiscardTop(CardView v) =>
            v != null && discardViews.Count > 0 && discardViews[discardViews.Count - 1] == v;

        /// <summary>
        /// Returns null for hidden cards and unknown uids.
        /// </summary>
        public CardView ViewOf(int uid) => byUid.TryGetValue(uid, out var v) ? v : null;

        /// <summary>Whether the card is one the local player holds.</summary>
        public bool IsInOwnHand(CardView v)
        {
            // The map must still point at this very object. An object that once showed the uid but
            // has since gone to the discard or an opponent's hand does not count.
            return v != null && v.Card != null && handUids.Contains(v.Card.Uid) &&
                   byUid.TryGetValue(v.Card.Uid, out CardView current) && current == v;
        }

        /// <summary>Whether the card is in the local player's store.</summary>
        public bool IsStoreCard(CardView v)
        {
            // Linear search of the view's store; returns false before the first Apply.
            if (v == null || v.Card == null || view == null) return false;
            foreach (var c in view.Store)
                if (c.Uid == v.Card.Uid) return true;
            return false;
        }

        /// <summary>Who an equipment card belongs to right now, or -1.</summary>
        public int EquipmentOwnerOf(CardView v)
        {
            // Applies the same identity check as IsInOwnHand, so a stale object gets -1.
            return v != null && v.Card != null && equipmentOwner.TryGetValue(v.Card.Uid, out int o) &&
                   byUid.TryGetValue(v.Card.Uid, out CardView current) && current == v ? o : -1;
        }

        /// <summary>
        /// Linear search over all opponent hands; returns -1 when no hand holds the object.
        /// </summary>
        public int OpponentOwnerOf(CardView v)
        {
            foreach (var pair in opponentHands)
                if (pair.Value.Contains(v)) return pair.Key;
            return -1;
        }

        /// <summary>
        /// Seats are relative to the local player, so this is only meaningful after Initialize.
        /// </summary>
        public int SeatOf(int playerId) => layout.SeatOfPlayer(playerId, localId, playerCount);

        /// <summary>Apply the next state: play out what the player witnessed, then settle.</summary>
        public void Apply(PlayerView newView, IReadOnlyList<GameEvent> events)
        {
            // Events run before Reconcile, so a played card is the same object that left its hand.
            // Otherwise Reconcile would spawn a fresh one at the deck and discard the old one.
            view = newView;
            foreach (var e in events) Replay(e);
            Reconcile();
            Relayout();
            Tokens()?.Apply(view);
        }

        void Replay(GameEvent e)
        {
            // A negative actor never counts as remote.
            bool remote = e.Actor >= 0 && e.Actor != localId;
            switch (e.Type)
            {
                case GameEventType.CardDrawn:
                    // A remote draw adds a face-down object at the deck. Local draws are spawned
                    // by Reconcile from OwnHand.
                    if (remote) Hand(e.Actor).Add(SpawnAtDeck(null));
                    break;
                case GameEventType.CardPlayed:
                // A saved beer is shown just like a played card.
                case GameEventType.BeerSaved: {
                    CardView v = TakePlayed(e.Actor, e.Card);
                    const float flyScale = 0.3f;
                    // A local Bullets card with a free belt slot flies into the cartridge belt and
                    // is destroyed instead of being showcased. The break also leaves showcaseSlot
                    // unchanged.
                    if (e.Type == GameEventType.CardPlayed && e.Actor == localId && e.Card != null && e.Card.Def.Effect == CardEffect.Shot && Tokens() != null && Tokens().TryLoadTarget(out Vector3 beltSlot))
                    {
                        v.FlyAndDestroy(new Pose(beltSlot, v.transform.rotation), layout.HandScale * flyScale);
                        break;
                    }
                    // Show first pushes any previous showcase onto the discard list. The slot is
                    // recorded afterwards, so this card lands above it.
                    Show(v, ref showcase, ref showcaseUntil, showcaseDuration);
                    showcaseSlot = discardViews.Count;
                    break;
                }
                case GameEventType.CardEquipped: {
                    CardView t = TakePlayed(e.Actor, e.Card);
                    // TakePlayed removed the uid, so it is put back here. Reconcile then treats
                    // the object as existing equipment instead of spawning another.
                    byUid[e.Card.Uid] = t;
                    equipmentOwner[e.Card.Uid] = e.Target;
                    break;
                }
                case GameEventType.Responded:
                    // A Responded event with no card shows nothing.
                    if (e.Card != null) Show(TakePlayed(e.Actor, e.Card), ref answer, ref answerUntil, revealDuration);
                    break;
                case GameEventType.CardDiscarded:
                    // Only remote discards of cards without a known object are added here. Known
                    // cards reach the discard through Reconcile's pass for uids that are gone.
                    if (e.Card != null && !byUid.ContainsKey(e.Card.Uid) && remote)
                        discardViews.Add(TakeFromOpponent(e.Actor, e.Card));
                    break;
                case GameEventType.CardStolen:
                    Steal(e);
                    break;
                case GameEventType.StoreRevealed:
                    if (e.Cards != null)
                        foreach (var c in e.Cards)
                            if (!byUid.ContainsKey(c.Uid)) byUid[c.Uid] = SpawnAtDeck(c);
                    break;
                case GameEventType.StorePicked:
                    // A remote pick hides the card and moves it to the picker's hand. A local pick
                    // is left to Reconcile, which finds the uid in OwnHand and keeps the same
                    // object.
                    if (remote && e.Card != null && byUid.TryGetValue(e.Card.Uid, out var sv)) { byUid.Remove(e.Card.Uid); sv.Bind(null); Hand(e.Actor).Add(sv); }
                    break;
            }
        }

        /// <summary>
        /// The source is the known object if there is one, otherwise the victim's hidden hand. When
        /// the victim is local and the uid is unknown, nothing moves.
        /// </summary>
        void Steal(GameEvent e)
        {
            int thief = e.Actor, victim = e.Target;
            CardView v = null;
            if (e.Card != null && byUid.TryGetValue(e.Card.Uid, out var own))
            {
                v = own; byUid.Remove(e.Card.Uid); equipmentOwner.Remove(e.Card.Uid);
            }
            else if (victim != localId)
            {
                v = TakeFromOpponent(victim, e.Card);
            }
            if (v == null) return;
            // A local thief gets the card with its identity, and Reconcile then places it in the
            // own hand. Any other thief gets it face-down in their hidden hand.
            if (thief == localId && e.Card != null) { v.Bind(e.Card); byUid[e.Card.Uid] = v; }
            else { v.Bind(null); Hand(thief).Add(v); }
        }

        /// <summary>The object for a played card: the known one if there is one, otherwise
        /// taken from the opponent's hand, otherwise a new one at the deck.</summary>
        CardView TakePlayed(int actor, CardInstance card)
        {
            // Removing the uid stops Reconcile's pass for uids that are gone from also adding this
            // object to the discard list while it is in the showcase.
            if (card != null && byUid.TryGetValue(card.Uid, out var own))
            {
                byUid.Remove(card.Uid);
                equipmentOwner.Remove(card.Uid);
                own.Bind(card);
                return own;
            }
            // Only unknown cards from the local player, or from no actor, spawn at the deck.
            if (actor >= 0 && actor != localId) return TakeFromOpponent(actor, card);
            return SpawnAtDeck(card);
        }

        /// <summary>
        /// The previous occupant goes straight to the end of the discard list, and the timer
        /// restarts for the new card.
        /// </summary>
        void Show(CardView v, ref CardView slot, ref float until, float duration)
        {
            if (slot != null) discardViews.Add(slot);
            slot = v;
            until = Time.time + duration;
        }

        void Reconcile()
        {
            // Rebuilt from the view each time, so IsInOwnHand reflects only the current hand.
            handUids.Clear();
            HashSet<int> present = new HashSet<int>();

            foreach (var c in view.OwnHand)
            {
                handUids.Add(c.Uid);
                present.Add(c.Uid);
                if (!byUid.ContainsKey(c.Uid)) byUid[c.Uid] = SpawnAtDeck(c);
            }
            // Rebuilt from the view, so owners set by CardEquipped events are replaced by the
            // authoritative ones.
            equipmentOwner.Clear();
            foreach (var p in view.Players)
                foreach (var c in p.Equipment)
                {
                    present.Add(c.Uid);
                    equipmentOwner[c.Uid] = p.Id;
                    if (!byUid.ContainsKey(c.Uid)) byUid[c.Uid] = SpawnAtDeck(c);
                }
            foreach (var c in view.Store)
            {
                present.Add(c.Uid);
                if (!byUid.ContainsKey(c.Uid)) byUid[c.Uid] = SpawnAtDeck(c);
            }

            // Anything the view knows about that is no longer in the game has been
            // discarded, even where an event did not say so.
            var gone = new List<int>();
            // Example: byUid holds uids 4, 7 and 9, and the view still shows 4 and 9. Uid 7 moves
            // to the end of the discard list and leaves the map.
            foreach (var pair in byUid) if (!present.Contains(pair.Key)) gone.Add(pair.Key);
            foreach (var uid in gone)
            {
                discardViews.Add(byUid[uid]);
                byUid.Remove(uid);
            }

            // Opponents' hands are hidden; reconcile by count.
            foreach (var p in view.Players)
            {
                if (p.Id == localId) continue;
                // Hidden hands are matched by count only. Example: HandCount 3 against 5 objects
                // sinks the two newest.
                var hand = Hand(p.Id);
                while (hand.Count < p.HandCount) hand.Add(SpawnAtDeck(null));
                while (hand.Count > p.HandCount)
                {
                    var extra = hand[hand.Count - 1];
                    hand.RemoveAt(hand.Count - 1);
                    SinkIntoHole(extra);
                }
            }

            // An empty discard pile is not drawn: what is left of it sinks into the hole.
            if (view.DiscardTop == null && discardViews.Count > 0)
            {
                foreach (var v in discardViews) SinkIntoHole(v);
                discardViews.Clear();
            }
            TrimDiscard();
            // The draw pile is not represented on the table.
            foreach (var v in deckViews) if (v != null) Destroy(v.gameObject);
            deckViews.Clear();
            // Runs on every Reconcile but only builds the hole the first time a layout is present.
            EnsureHole();
        }

        /// <summary>
        /// Removes from the front, which holds the oldest entries, so the top card survives.
        /// </summary>
        void TrimDiscard()
        {
            while (discardViews.Count > KeptOnTable)
            {
                SinkIntoHole(discardViews[0]);
                discardViews.RemoveAt(0);
            }
        }

        /// <summary>
        /// Sinking runs in two stages. The card first moves to one hole pose at 0.6 of table scale,
        /// and after SinkSeconds it flies to another and is destroyed.
        /// </summary>
        void SinkIntoHole(CardView v)
        {
            if (v == null) return;
            v.MoveTo(layout.HolePose(-0.05f), layout.TableCardScale * 0.6f);
            StartCoroutine(DropWhenOver(v));
        }

        /// <summary>
        /// Runs on this component. The null check covers a card destroyed in the meantime, for
        /// example by Clear.
        /// </summary>
        IEnumerator DropWhenOver(CardView v)
        {
            yield return new WaitForSeconds(SinkSeconds);
            if (v != null)
                v.FlyAndDestroy(layout.HolePose(0.3f), layout.TableCardScale * 0.1f);
        }

        /// <summary>The drop point: a flat black disc set into the middle of the table,
        /// where discarded cards sink.</summary>
        void EnsureHole()
        {
            // Builds the hole only once, and only when a layout exists.
            if (hole != null || layout == null) return;
            // With no material assigned, a new one is made from the URP Lit shader.
            var mat = holeMaterial != null ? holeMaterial : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            Material Tint(Color c)
            {
                // Each disc gets its own copy so the two tints do not overwrite each other.
                // Property checks leave a material without these properties unchanged.
                var m = new Material(mat);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", null);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.05f);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                return m;
            }
            void Disc(string name, float radius, float lift, Color c)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Destroy(d.GetComponent<Collider>());
                d.name = name;
                d.transform.SetParent(hole, false);
                d.transform.localPosition = Vector3.up * lift;
                // Unity's cylinder primitive is 1 unit wide and 2 high, so x and z give the
                // requested diameter and y gives a disc 0.0016 thick.
                d.transform.localScale = new Vector3(radius * 2f, 0.0008f, radius * 2f);
                var r = d.GetComponent<Renderer>();
                r.sharedMaterial = Tint(c);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var pose = layout.HolePose(0f);
            hole = new GameObject("TableHole").transform;
            // The hole keeps its world position while being parented, and is then placed at the
            // hole pose with the table's rotation.
            hole.SetParent(layout.transform, true);
            hole.SetPositionAndRotation(pose.position, layout.transform.rotation);
            Disc("Rim", 0.122f, 0.011f, new Color(0.16f, 0.1f, 0.06f));
            // The well is smaller and lifted slightly higher than the rim, so a brown ring 0.022
            // wide shows around the black centre.
            Disc("Well", 0.100f, 0.013f, new Color(0.01f, 0.008f, 0.006f));
        }

        void Update()
        {
            if (view == null) return;

            // An expired showcase is inserted back at its recorded slot rather than appended,
            // unlike the answer card below.
            if (showcase != null && Time.time >= showcaseUntil)
            {
                discardViews.Insert(Mathf.Clamp(showcaseSlot, 0, discardViews.Count), showcase);
                showcase = null;
            }
            if (answer != null && Time.time >= answerUntil)
            {
                discardViews.Add(answer);
                answer = null;
            }
            // Trimming and laying out every frame keeps the discard at its limit and updates hover
            // and selection poses.
            TrimDiscard();
            Relayout();
        }

        /// <summary>
        /// While a response is requested, only the requested kind is usable: Dodge cards unless the
        /// player has Jail equipment, bullets cards for DiscardShot, any card for Discard, and
        /// nothing for other kinds.
        /// </summary>
        public static bool IsUsable(PlayerView view, CardInstance card)
        {
            PublicPlayerInfo me = view.Self;
            if (view.MustRespond)
            {
                return view.RequestKind switch
                {
                    RequestKind.Dodge => card.Def.Effect == CardEffect.Dodge && !Rules.HasEquipment(me, CardEffect.Jail),
                    RequestKind.DiscardShot => Rules.IsBulletsFor(me, card.Def),
                    RequestKind.Discard => true,
                    _ => false
                };
            }
            if (!view.IsMyTurn) return false;
            // Example: with Ammo 5 and MaxAmmo 6, a bullets card is usable; at 6 it is not.
            if (Rules.IsBulletsFor(me, card.Def)) return me.Ammo < view.Config.MaxAmmo;
            // Volley needs at least FanCost ammo.
            if (card.Def.Effect == CardEffect.Volley) return me.Ammo >= view.Config.FanCost;
            // Outside a response, a Dodge card is never usable on the player's own turn.
            return card.Def.Effect != CardEffect.Dodge;
        }

        void Relayout()
        {
            if (view == null) return;

            for (int i = 0; i < deckViews.Count; i++)
            {
                deckViews[i].MoveTo(layout.DeckPose(i), layout.TableCardScale);
                deckViews[i].SetHighlight(false);
            }

            // Own-hand objects follow the order of view.OwnHand. Uids without an object are
            // skipped.
            int own = view.OwnHand.Count;
            for (int i = 0; i < own; i++)
            {
                var c = view.OwnHand[i];
                if (!byUid.TryGetValue(c.Uid, out var v)) continue;
                bool hover = Hovered == v;
                bool selected = SelectedUid == c.Uid;
                v.MoveTo(layout.HandPose(i, own, hover, selected), layout.HandCardScale(hover, selected, own));
                v.SetHighlight(selected || IsUsable(view, c));
                v.SetDetail(hover || selected);
                v.SetSleeved(c.Uid == view.OwnSleeveUid);
                v.SetInHotbar(true);
                v.SetLyingFlat(false);
                // Hand objects are deactivated while TableInput.InStreet is set, and reactivated
                // when it clears.
                bool shown = !TableInput.InStreet;
                if (v.gameObject.activeSelf != shown) v.gameObject.SetActive(shown);
            }

            // This must run first because the loop below indexes equipmentSlot directly, which
            // throws for a uid without a slot.
            AssignEquipmentSlots();
            foreach (var p in view.Players)
            {
                int seat = SeatOf(p.Id);
                for (int i = 0; i < p.Equipment.Count; i++)
                {
                    if (!byUid.TryGetValue(p.Equipment[i].Uid, out var v)) continue;
                    v.MoveTo(layout.EquipmentPose(seat, equipmentSlot[p.Equipment[i].Uid]), layout.EquipmentScale);
                    v.SetHighlight(false);
                    v.SetDetail(v == Inspected);
                    v.SetInHotbar(false);
                    v.SetLyingFlat(true);
                }
            }

            // Store cards are highlighted only while a StorePick response is pending.
            bool storing = view.MustRespond && view.RequestKind == RequestKind.StorePick;
            for (int i = 0; i < view.Store.Count; i++)
            {
                if (byUid.TryGetValue(view.Store[i].Uid, out var v))
                {
                    v.MoveTo(layout.StorePose(i, view.Store.Count), layout.TableCardScale);
                    v.SetHighlight(storing);
                    v.SetInHotbar(false);
                    v.SetLyingFlat(false);
                }
            }

            foreach (var pair in opponentHands)
            {
                int seat = SeatOf(pair.Key);
                var list = pair.Value;
                for (int i = 0; i < list.Count; i++)
                    list[i].MoveTo(layout.OpponentHandPose(seat, i, list.Count), layout.OpponentScale);
            }

            if (showcase != null)
            {
                showcase.MoveTo(layout.RevealPose(true), layout.RevealScale);
                showcase.SetHighlight(false);
                showcase.SetDetail(true);
                showcase.SetInHotbar(false);
                showcase.SetLyingFlat(false);
            }
            if (answer != null)
            {
                answer.MoveTo(layout.RevealPose(false), layout.RevealScale);
                answer.SetHighlight(false);
                answer.SetDetail(true);
                answer.SetInHotbar(false);
                answer.SetLyingFlat(false);
            }
            for (int i = 0; i < discardViews.Count; i++)
            {
                var v = discardViews[i];
                // Cards without identity pass their list index instead of a uid.
                v.MoveTo(layout.DiscardPose(i, v.Card != null ? v.Card.Uid : i), layout.TableCardScale);
                v.SetHighlight(false);
                v.SetDetail(v == Inspected);
                v.SetInHotbar(false);
                v.SetLyingFlat(true);
            }

            // Only equipment and the discard top can stay inspected. Any other object clears
            // Inspected.
            if (Inspected != null)
            {
                Pose? target = default;
                int owner = EquipmentOwnerOf(Inspected);
                if (owner >= 0)
                {
                    if (equipmentSlot.TryGetValue(Inspected.Card.Uid, out int slot))
                        target = layout.EquipmentPose(SeatOf(owner), slot);
                }
                else if (IsDiscardTop(Inspected))
                    target = layout.DiscardPose(discardViews.Count - 1, Inspected.Card != null ? Inspected.Card.Uid : 0);
                if (target.HasValue)
                    Inspected.MoveTo(layout.InspectPose(target.Value.position), layout.InspectScale * layout.TableCardScale);
                else
                    Inspected = null;
            }
        }

        /// <summary>
        /// Each player's equipment gets stable slots. Weapons take slot 0, others keep an earlier
        /// slot while the owner is unchanged, and the rest take the lowest free slot from 1.
        /// Example: a weapon W, item A already in slot 2, and new item B give W 0, A 2 and B 1.
        /// </summary>
        void AssignEquipmentSlots()
        {
            var seen = slotPresent;
            var used = slotUsed;
            seen.Clear();
            foreach (var p in view.Players)
            {
                used.Clear();
                foreach (var c in p.Equipment)
                {
                    seen.Add(c.Uid);
                    bool sameOwner = slotOwner.TryGetValue(c.Uid, out int prev) && prev == p.Id;
                    slotOwner[c.Uid] = p.Id;
                    // Slot 0 belongs to weapon cards; any other card keeps its slot only
                    // while it stays with the same owner.
                    if (c.Def.Color == CardColor.Weapon) equipmentSlot[c.Uid] = 0;
                    else if (!sameOwner) equipmentSlot.Remove(c.Uid);
                    // The recorded slot is dropped if there is none, if slot 0 disagrees with the
                    // card being a weapon, or if another of this owner's cards already holds it.
                    if (!equipmentSlot.TryGetValue(c.Uid, out int recorded) || recorded == 0 != (c.Def.Color == CardColor.Weapon) || !used.Add(recorded))
                        equipmentSlot.Remove(c.Uid);
                }
                // Second pass: cards left without a valid slot fill the gaps after all kept slots
                // are reserved.
                foreach (var c in p.Equipment)
                {
                    if (equipmentSlot.ContainsKey(c.Uid)) continue;
                    int s = 1;
                    while (used.Contains(s)) s++;
                    used.Add(s);
                    equipmentSlot[c.Uid] = s;
                }
            }
            // Every seen uid is also a key of slotOwner, so equal counts mean no stale entries and
            // the scan is skipped.
            if (slotOwner.Count != seen.Count)
            {
                var gone = slotGone;
                gone.Clear();
                foreach (int uid in slotOwner.Keys)
                    if (!seen.Contains(uid)) gone.Add(uid);
                foreach (int uid in gone) { equipmentSlot.Remove(uid); slotOwner.Remove(uid); }
            }
        }

        /// <summary>
        /// Creates an empty list the first time a player id is asked for.
        /// </summary>
        List<CardView> Hand(int playerId)
        {
            if (!opponentHands.TryGetValue(playerId, out var list))
                opponentHands[playerId] = list = new List<CardView>();
            return list;
        }

        /// <summary>Take the newest card from an opponent's hand, or a new one at their
        /// seat when the hand is empty, and show it as the given card.</summary>
        CardView TakeFromOpponent(int playerId, CardInstance card)
        {
            var list = Hand(playerId);
            CardView v;
            if (list.Count > 0)
            {
                v = list[list.Count - 1];
                list.RemoveAt(list.Count - 1);
            }
            else
            {
                // An empty hand spawns a single card at that seat's hand pose instead.
                v = Spawn(null, layout.OpponentHandPose(SeatOf(playerId), 0, 1), layout.OpponentScale);
            }
            v.Bind(card);
            return v;
        }

        /// <summary>
        /// Starts at the deck at 0.15 of table scale; the next Relayout gives it its real pose and
        /// scale.
        /// </summary>
        CardView SpawnAtDeck(CardInstance card) => Spawn(card, layout.DeckPose(0), layout.TableCardScale * 0.15f);

        CardView Spawn(CardInstance card, Pose pose, float scale)
        {
            var v = Instantiate(cardPrefab, transform);
            // The name carries the definition id and uid; hidden cards are all named Card_Hidden.
            v.name = card != null ? $"Card_{card.Def.Id}_{card.Uid}" : "Card_Hidden";
            v.Bind(card);
            // Snap places the card at once, unlike the MoveTo calls that Relayout uses.
            v.Snap(pose, scale);
            return v;
        }
    }
}
