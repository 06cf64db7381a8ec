/*
 * Frames every message as one type byte followed by a body written in UTF-8 through a
 * BinaryWriter, and decodes those bodies again. Build writes the type byte and lets a callback
 * write the body. Open skips the type byte so that readers start at the first body field, and Peek
 * reads it directly. Nothing in the stream marks where one field ends, so each Write helper and
 * its Read partner must use the same fields in the same order with the same widths. Cards, card
 * definitions and characters travel as ID strings that are looked up again on read, and an unknown
 * ID throws InvalidDataException. A snapshot is one view followed by a counted list of events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using QuaviVex.Core.Bots;

namespace QuaviVex.Core.Net
{
    /// <summary>
    /// Every message that crosses the wire, and how it is encoded.
    /// 
    /// Cards and characters travel by ID only: both sides have the card list
    /// compiled in, so a CardDef never needs to be serialised.  The protocol
    /// version keeps clients and host honest about that assumption.
    /// </summary>
    public static class NetCodec
    {
        /// <summary>
        /// Bumped on ANY change to this codec — a new event type, a new field,
        /// a control-flow change.  Both peers must agree.
        /// </summary>
        public const int ProtocolVersion = 27;

        /// <summary>
        /// Fixed field order for the wire codec.  Reflection order is not
        /// guaranteed, so the encoding is locked to an explicit, name-sorted
        /// order instead.  Adding a field still means bumping
        /// <see cref="ProtocolVersion"/>.
        /// </summary>
        private static readonly FieldInfo[] ConfigFields =
            typeof(GameConfig).GetFields(BindingFlags.Public | BindingFlags.Instance)
                .OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();

        // -----------------------------------------------------------------
        // Framing
        // -----------------------------------------------------------------

        public static byte[] Build(MessageType type, Action<BinaryWriter> body)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write((byte)type);
                // A null body produces a one-byte message that holds only the type.
                body?.Invoke(w);
                // The flush pushes any bytes still buffered in the writer into the stream before
                // ToArray copies it.
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// An empty array throws IndexOutOfRangeException, so callers must check the length first.
        /// </summary>
        public static MessageType Peek(byte[] data) => (MessageType)data[0];

        public static BinaryReader Open(byte[] data)
        {
            // The reader owns the MemoryStream, so disposing the reader also releases the stream.
            var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            // Skipping the type byte here lets every decoder begin at its own first field.
            r.ReadByte(); // message type, already known
            return r;
        }

        /// <summary>
        /// Initial list capacity for a count read off the wire: every element
        /// takes at least one byte, so never more than the bytes still unread.
        /// </summary>
        private static int Capacity(BinaryReader r, int n)
            => (int)Math.Max(0L, Math.Min(n, r.BaseStream.Length - r.BaseStream.Position));

        // -----------------------------------------------------------------
        // Card references: ints, never whole definitions
        // -----------------------------------------------------------------

        private static void WriteCard(BinaryWriter w, CardInstance c)
        {
            // A presence flag comes first, so a null card costs a single false byte and writes
            // nothing else.
            w.Write(c != null);
            if (c == null) return;
            // The layout is the Uid as an int32, the definition ID as a length-prefixed string,
            // then Suit and Rank as one byte each, so only ranks 0–255 survive the round trip.
            w.Write(c.Uid);
            w.Write(c.Def.Id);
            w.Write((byte)c.Suit);
            w.Write((byte)c.Rank);
        }

        private static CardInstance ReadCard(BinaryReader r,
            IReadOnlyDictionary<string, CardDef> catalog)
        {
            // The read order must match WriteCard field for field.
            if (!r.ReadBoolean()) return null;
            int uid = r.ReadInt32();
            string defId = r.ReadString();
            var suit = (Suit)r.ReadByte();
            int rank = r.ReadByte();
            // The ID is checked only after all of the card's fields are read, but the exception
            // abandons the whole decode anyway.
            if (!catalog.TryGetValue(defId, out var def))
                throw new InvalidDataException($"Unknown card '{defId}': client and host card lists differ.");
            return new CardInstance(uid, def, suit, rank);
        }

        private static void WriteCards(BinaryWriter w, IReadOnlyList<CardInstance> cards)
        {
            // A count of -1 marks a null list, so a null list and an empty list stay distinct;
            // ReadCards treats any negative count as null.
            w.Write(cards == null ? -1 : cards.Count);
            if (cards == null) return;
            foreach (var c in cards) WriteCard(w, c);
        }

        private static List<CardInstance> ReadCards(BinaryReader r,
            IReadOnlyDictionary<string, CardDef> catalog)
        {
            int n = r.ReadInt32();
            if (n < 0) return null;
            // Capacity limits the preallocation to the bytes still unread. For example, a claimed
            // count of 1,000,000 with 20 bytes left reserves 20 slots, and the loop then hits the
            // end of the stream.
            var list = new List<CardInstance>(Capacity(r, n));
            for (int i = 0; i < n; i++) list.Add(ReadCard(r, catalog));
            return list;
        }

        private static void WriteRole(BinaryWriter w, Role? role)
        {
            // 255 stands for "no role", so a Role value of 255 would decode as null.
            w.Write(role.HasValue ? (byte)role.Value : (byte)255);
        }

        private static Role? ReadRole(BinaryReader r)
        {
            byte b = r.ReadByte();
            return b == 255 ? (Role?)null : (Role)b;
        }

        /// <summary>
        /// A null character is written as an empty string, and ReadCharacter maps the empty string
        /// back to null.
        /// </summary>
        private static void WriteCharacter(BinaryWriter w, CharacterDef c) => w.Write(c?.Id ?? "");

        private static CharacterDef ReadCharacter(BinaryReader r)
        {
            string id = r.ReadString();
            if (id.Length == 0) return null;
            // Characters are resolved through CharacterCatalog rather than through a catalog
            // passed in by the caller.
            return CharacterCatalog.ById(id)
                ?? throw new InvalidDataException($"Unknown character '{id}'.");
        }

        /// <summary>
        /// CardDef uses the same empty-string convention for null as characters do.
        /// </summary>
        private static void WriteDef(BinaryWriter w, CardDef d) => w.Write(d?.Id ?? "");

        private static CardDef ReadDef(BinaryReader r, IReadOnlyDictionary<string, CardDef> catalog)
        {
            string id = r.ReadString();
            return id.Length == 0 ? null
                : catalog.TryGetValue(id, out var def) ? def
                : throw new InvalidDataException($"Unknown card '{id}'.");
        }

        public static void WriteConfig(BinaryWriter w, GameConfig config)
        {
            // Fields go out in the ordinal name order of ConfigFields, with ints as 4 bytes and
            // bools as 1 byte. Any other field type throws, so the writer never emits a layout
            // that ReadConfig cannot parse.
            foreach (var f in ConfigFields)
            {
                if (f.FieldType == typeof(int)) w.Write((int)f.GetValue(config));
                else if (f.FieldType == typeof(bool)) w.Write((bool)f.GetValue(config));
                else throw new NotSupportedException(
                    $"GameConfig.{f.Name}: only int/bool fields can be sent.");
            }
        }

        public static GameConfig ReadConfig(BinaryReader r)
        {
            var c = new GameConfig();
            // Every field that is not an int is read as a bool, which depends on WriteConfig
            // having rejected all other types.
            foreach (var f in ConfigFields)
                f.SetValue(c, f.FieldType == typeof(int) ? r.ReadInt32() : (object)r.ReadBoolean());
            return c;
        }

        // -----------------------------------------------------------------
        // Commands (client → host)
        // -----------------------------------------------------------------

        public static Dictionary<string, CardDef> CatalogById(IEnumerable<CardDef> catalog)
            => catalog.ToDictionary(c => c.Id);

        /// <summary>
        /// Every command writes the same layout: a type byte, three int32s and a string, whether or
        /// not its type uses them.
        /// </summary>
        public static byte[] EncodeCommand(BotCommand c) => Build(MessageType.Command, w =>
        {
            w.Write((byte)c.Type);
            w.Write(c.CardUid);
            w.Write(c.Target);
            w.Write(c.TargetCard);
            w.Write(c.CharacterId ?? "");
        });

        public static BotCommand DecodeCommand(BinaryReader r)
        {
            // All five fields are read before the switch, so the stream ends in the same position
            // for every command type.
            var type = (BotCommandType)r.ReadByte();
            int uid = r.ReadInt32();
            int target = r.ReadInt32();
            int targetCard = r.ReadInt32();
            string character = r.ReadString();
            switch (type)
            {
                case BotCommandType.ChooseCharacter: return BotCommand.Choose(character);
                case BotCommandType.PlayCard: return BotCommand.Play(uid, target, targetCard);
                case BotCommandType.Respond: return BotCommand.Respond(uid);
                case BotCommandType.EndTurn: return BotCommand.EndTurn;
                // An unrecognised type byte decodes to BotCommand.None instead of throwing.
                default: return BotCommand.None;
            }
        }

        // -----------------------------------------------------------------
        // Snapshots (host → client)
        // -----------------------------------------------------------------

        public static void WriteView(BinaryWriter w, PlayerView v)
        {
            w.Write(v.ViewerId);
            WriteConfig(w, v.Config);
            // OwnRole is written as a plain byte, without the null sentinel that WriteRole uses
            // for other players' roles.
            w.Write((byte)v.OwnRole);
            WriteCards(w, v.OwnHand);
            w.Write(v.OwnSleeveUid);
            w.Write(v.OwnAccusedThisTurn);
            // The character offer is a count followed by one ID per entry; null entries travel as
            // empty strings.
            w.Write(v.OwnOffer.Count);
            foreach (var c in v.OwnOffer) WriteCharacter(w, c);

            w.Write(v.Players.Count);
            foreach (var p in v.Players)
            {
                w.Write(p.Id);
                w.Write(p.Name ?? "");
                WriteCharacter(w, p.Character);
                w.Write(p.Life);
                w.Write(p.MaxLife);
                w.Write(p.HandCount);
                w.Write(p.IsAlive);
                w.Write(p.ShotsThisTurn);
                w.Write(p.BonusShots);
                w.Write(p.Ammo);
                w.Write(p.Drunk);
                w.Write(p.CoverLeft);
                w.Write(p.BribedBy);
                WriteCards(w, p.Equipment);
                // Each player's Role may be null, so it uses the 255 sentinel.
                WriteRole(w, p.Role);
                w.Write(p.Revived);
                w.Write(p.Risen);
                w.Write(p.RisePending);
                w.Write(p.Chilled);
                w.Write(p.KilledBy);
                w.Write(p.GhostUsed);
            }

            w.Write(v.DeckCount);
            WriteCard(w, v.DiscardTop);

            w.Write((byte)v.Phase);
            w.Write(v.CurrentPlayer);
            w.Write(v.Turn);

            w.Write((byte)v.RequestKind);
            w.Write(v.Responder);
            w.Write(v.RequestSource);
            WriteDef(w, v.RequestCause);
            w.Write(v.RequestCount);

            WriteCards(w, v.Store);

            // A presence flag decides whether the result block follows.
            w.Write(v.Result != null);
            if (v.Result != null)
            {
                w.Write((byte)v.Result.WinningRole);
                w.Write(v.Result.WinnerIds.Count);
                foreach (int id in v.Result.WinnerIds) w.Write(id);
                // A null Reason is written as an empty string, and ReadView keeps it as "", not
                // null.
                w.Write(v.Result.Reason ?? "");
            }

            w.Write(v.BlackoutBy);
            w.Write(v.BountyOn);
            w.Write(v.OwnNuggets);
            w.Write(v.OwnBoughtThisRound);
            WriteCards(w, v.OwnPending);
            w.Write(v.MarketOffers.Count);
            foreach (var d in v.MarketOffers) WriteDef(w, d);
        }

        public static PlayerView ReadView(BinaryReader r, IReadOnlyList<CardDef> catalogList)
        {
            // ToDictionary throws ArgumentException if two catalog entries share an ID.
            var catalog = CatalogById(catalogList);
            // An object initializer assigns its members in textual order, so these reads consume
            // the stream in the same order WriteView wrote it.
            var v = new PlayerView
            {
                ViewerId = r.ReadInt32(),
                Config = ReadConfig(r),
                Catalog = catalogList,
                OwnRole = (Role)r.ReadByte(),
                OwnHand = ReadCards(r, catalog),
                OwnSleeveUid = r.ReadInt32(),
                OwnAccusedThisTurn = r.ReadBoolean(),
            };
            int offers = r.ReadInt32();
            var offer = new List<CharacterDef>(Capacity(r, offers));
            for (int i = 0; i < offers; i++) offer.Add(ReadCharacter(r));
            v.OwnOffer = offer;

            int np = r.ReadInt32();
            var players = new List<PublicPlayerInfo>(Capacity(r, np));
            for (int i = 0; i < np; i++)
            {
                // The initializer's member order matches the per-player write order exactly, and
                // any reordering would shift every later field.
                players.Add(new PublicPlayerInfo
                {
                    Id = r.ReadInt32(),
                    Name = r.ReadString(),
                    Character = ReadCharacter(r),
                    Life = r.ReadInt32(),
                    MaxLife = r.ReadInt32(),
                    HandCount = r.ReadInt32(),
                    IsAlive = r.ReadBoolean(),
                    ShotsThisTurn = r.ReadInt32(),
                    BonusShots = r.ReadInt32(),
                    Ammo = r.ReadInt32(),
                    Drunk = r.ReadBoolean(),
                    CoverLeft = r.ReadInt32(),
                    BribedBy = r.ReadInt32(),
                    Equipment = ReadCards(r, catalog),
                    Role = ReadRole(r),
                    Revived = r.ReadBoolean(),
                    Risen = r.ReadBoolean(),
                    RisePending = r.ReadBoolean(),
                    Chilled = r.ReadBoolean(),
                    KilledBy = r.ReadInt32(),
                    GhostUsed = r.ReadInt32(),
                });
            }
            v.Players = players;
            v.DeckCount = r.ReadInt32();
            v.DiscardTop = ReadCard(r, catalog);
            v.Phase = (Phase)r.ReadByte();
            v.CurrentPlayer = r.ReadInt32();
            v.Turn = r.ReadInt32();
            v.RequestKind = (RequestKind)r.ReadByte();
            v.Responder = r.ReadInt32();
            v.RequestSource = r.ReadInt32();
            v.RequestCause = ReadDef(r, catalog);
            v.RequestCount = r.ReadInt32();
            v.Store = ReadCards(r, catalog);
            // This flag matches the presence flag written before the result block.
            if (r.ReadBoolean())
            {
                var role = (Role)r.ReadByte();
                int n = r.ReadInt32();
                var winners = new List<int>(Capacity(r, n));
                for (int i = 0; i < n; i++) winners.Add(r.ReadInt32());
                // Arguments are evaluated left to right, so the reason string is read after the
                // winner IDs.
                v.Result = new GameResult(role, winners, r.ReadString());
            }
            v.BlackoutBy = r.ReadInt32();
            v.BountyOn = r.ReadInt32();
            v.OwnNuggets = r.ReadInt32();
            v.OwnBoughtThisRound = r.ReadBoolean();
            v.OwnPending = ReadCards(r, catalog);
            int n2 = r.ReadInt32();
            var market = new List<CardDef>(Capacity(r, n2));
            for (int i = 0; i < n2; i++) market.Add(ReadDef(r, catalog));
            v.MarketOffers = market;
            return v;
        }

        public static void WriteEvent(BinaryWriter w, GameEvent e)
        {
            w.Write((byte)e.Type);
            w.Write(e.Actor);
            w.Write(e.Target);
            WriteCard(w, e.Card);
            WriteCard(w, e.SecondCard);
            WriteCards(w, e.Cards);
            w.Write(e.CardsPublic);
            w.Write(e.VisibleToTarget);
            w.Write(e.Amount);
            w.Write(e.Flag);
            WriteRole(w, e.Role);
            // A null Text is written as an empty string, and ReadEvent turns an empty string back
            // into null, so empty and null Text both arrive as null.
            w.Write(e.Text ?? "");
        }

        public static GameEvent ReadEvent(BinaryReader r, IReadOnlyDictionary<string, CardDef> catalog)
        {
            return new GameEvent
            {
                Type = (GameEventType)r.ReadByte(),
                Actor = r.ReadInt32(),
                Target = r.ReadInt32(),
                Card = ReadCard(r, catalog),
                SecondCard = ReadCard(r, catalog),
                Cards = ReadCards(r, catalog),
                CardsPublic = r.ReadBoolean(),
                VisibleToTarget = r.ReadBoolean(),
                Amount = r.ReadInt32(),
                Flag = r.ReadBoolean(),
                Role = ReadRole(r),
                Text = NullIfEmpty(r.ReadString()),
            };
        }

        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>
        /// One player's view of the table, plus everything that happened since
        /// they last acted.
        /// </summary>
        public static byte[] EncodeSnapshot(PlayerView view, IReadOnlyList<GameEvent> events)
            => Build(MessageType.Snapshot, w =>
            {
                // The body is the view, then the event count, then each event.
                WriteView(w, view);
                w.Write(events.Count);
                foreach (var e in events) WriteEvent(w, e);
            });

        public static (PlayerView view, List<GameEvent> events) DecodeSnapshot(
            BinaryReader r, IReadOnlyList<CardDef> catalog)
        {
            var view = ReadView(r, catalog);
            // Events are resolved through a second dictionary built from the same catalog as the
            // one ReadView built.
            var byId = CatalogById(catalog);
            int n = r.ReadInt32();
            var events = new List<GameEvent>(Capacity(r, n));
            for (int i = 0; i < n; i++) events.Add(ReadEvent(r, byId));
            return (view, events);
        }
    }
}
