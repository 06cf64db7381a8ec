namespace QuaviVex.Core
{
    /// <summary>
    /// One card type of the town deck. The instances on the table are CardInstance objects that
    /// share it.
    /// </summary>
    public sealed class CardDef
    {
        public string Id { get; }
        public string Name { get; }
        public CardColor Color { get; }
        public CardEffect Effect { get; }
        /// <summary>Weapons only: the largest target distance it reaches. 0 – not a weapon.</summary>
        public int Range { get; }
        public int CopiesInDeck { get; }
        public string Text { get; }

        public CardDef(string id, string name, CardColor color, CardEffect effect, int copiesInDeck, string text, int range = 0)
        {
            if (string.IsNullOrEmpty(id)) throw new System.ArgumentException("Card id is required.", nameof(id));
            // Zero copies and zero range are allowed; zero range marks a card that is not a
            // weapon.
            if (copiesInDeck < 0 || range < 0) throw new System.ArgumentException("Card '" + id + "' has a negative stat.");
            Id = id; Name = name; Color = color; Effect = effect; Range = range; CopiesInDeck = copiesInDeck; Text = text;
        }

        /// <summary>Blue cards (and weapons) stay on the table after use; brown cards go to the discard pile.</summary>
        public bool StaysInPlay => Color != CardColor.Brown;

        public override string ToString() => Name;
    }

    /// <summary>A specific card (one of the deck's copies), with its frontier suit and rank – for
    /// the table's look; neither decides a play.</summary>
    public sealed class CardInstance
    {
        public int Uid { get; }
        public CardDef Def { get; }
        public Suit Suit { get; }
        public int Rank { get; }

        /// <summary>
        /// Suit and rank default to the two of hearts when not given.
        /// </summary>
        public CardInstance(int uid, CardDef def, Suit suit = Suit.Hearts, int rank = 2) { Uid = uid; Def = def ?? throw new System.ArgumentNullException(nameof(def)); Suit = suit; Rank = rank; }
        /// <summary>
        /// 11, 12 and 13 read J, Q and K; any other rank above 10 reads "A", so 14 gives "A".
        /// </summary>
        public string RankLabel => Rank > 10 ? (Rank == 11 ? "J" : Rank == 12 ? "Q" : Rank == 13 ? "K" : "A") : Rank.ToString();
        /// <summary>
        /// Any suit but hearts, diamonds and clubs shows as a spade.
        /// </summary>
        public string SuitSymbol => Suit == Suit.Hearts ? "♥" : Suit == Suit.Diamonds ? "♦" : Suit == Suit.Clubs ? "♣" : "♠";
        public override string ToString() => $"#{Uid} {Def.Name} {RankLabel}{SuitSymbol}";
    }
}
