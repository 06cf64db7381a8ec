using System.Linq;
using QuaviVex.Core;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// The black-market window.  Nobody else at the table sees any of this.
    ///
    /// An offer is shown by its NAME and what it does – the same text the catalog gives it.
    ///
    /// The window can be opened whenever the black market is on, but the BUY buttons stay
    /// disabled while buying is not allowed, and the reason is shown instead.
    /// </summary>
    internal sealed class MarketWindow
    {
        private readonly GameController controller;
        private readonly VisualElement layer;
        private readonly VisualElement wares;
        private readonly Label gold;
        private readonly Label status;
        private readonly Label pending;

        // Key of the last repainted state.
        private string shownKey;

        public bool IsOpen { get; private set; }

        public MarketWindow(VisualElement root, GameController controller)
        {
            this.controller = controller;
            layer = UiKit.Layer("Market");

            gold = UiKit.Text("", "dc-market-gold");
            status = UiKit.Text("", "dc-small", "dc-muted");
            pending = UiKit.Text("", "dc-small", "dc-market-pending");
            wares = UiKit.Box("dc-market-wares");

            var panel = UiKit.Box("dc-panel", "dc-market");
            UiKit.With(panel,
                UiKit.With(UiKit.Box("dc-row", "dc-market-head"),
                    UiKit.Text("THE PEDDLER", "dc-market-title"), gold),
                UiKit.Text("Black market · no questions asked. Nobody at the table sees your gold or your deals.", "dc-small", "dc-muted"),
                wares,
                status,
                pending,
                UiKit.Button("Close (M)", Close, "dc-button--secondary", "dc-button--small"));

            layer.Add(panel);
            root.Add(layer);
            UiKit.Show(layer, false);
        }

        public void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        public void Open()
        {
            var view = controller.Session?.View;
            // Open does nothing and leaves IsOpen false when there is no game or the market is
            // off.
            if (view == null || !view.Config.BlackMarket) return;   // setting off, or no game
            IsOpen = true;
            // Clearing the key forces a full repaint on the next Refresh.
            shownKey = null;
            UiKit.Show(layer, true);
        }

        public void Close()
        {
            IsOpen = false;
            UiKit.Show(layer, false);
        }

        // ---------------------------------------------------------------------

        private static string Blocked(PlayerView view)
        {
            // The first matching check wins, so its order decides the message. A dead player in a
            // finished game sees "The game is over."
            if (view.Phase == Phase.GameOver) return "The game is over.";
            if (!view.Self.IsAlive) return "The dead don't shop.";
            if (view.Phase != Phase.Playing || view.MustRespond) return "Not now – the table is waiting for an answer.";
            if (view.CurrentPlayer == view.ViewerId) return "The peddler deals only while it's someone else's turn.";
            if (Rules.HasEquipment(view.Self, CardEffect.Jail)) return "Not with your hands tied.";
            if (view.OwnBoughtThisRound) return "One deal per round – come back after your turn.";
            return null;
        }

        /// <summary>
        /// <paramref name="blocked"/> = close the window regardless of the game state.
        /// </summary>
        public void Refresh(bool blocked = false)
        {
            // A game can end while the window is open, so it closes itself rather than
            // offering to sell into a finished game.
            var live = controller.Session?.View;
            // The close happens before the early return, so a window that just closed is not
            // repainted.
            if (IsOpen && (blocked || live == null || controller.CurrentMode == GameController.Mode.Menu
                           || !live.Config.BlackMarket)) Close();

            if (!IsOpen || live == null) return;

            var why = Blocked(live);
            // A repaint happens only when gold, the blocking reason, the pending count or the
            // offered ids change. For example, "3||0|7,12" means 3 gold, no reason, nothing
            // pending and offers 7 and 12.
            var key = $"{live.OwnNuggets}|{why}|{live.OwnPending.Count}|{string.Join(",", live.MarketOffers.Select(d => d.Id))}";
            if (key == shownKey) return;
            shownKey = key;

            UiKit.SetLabel(gold, Loc.F("Gold: {0}", live.OwnNuggets));

            wares.Clear();
            for (var i = 0; i < live.MarketOffers.Count; i++)
            {
                var def = live.MarketOffers[i];
                var price = CardCatalog.MarketPrice(def);
                // Copied so each button's lambda keeps its own slot. Capturing the loop variable
                // would give every button the final value of i.
                var index = i;   // the offer's slot

                var buy = UiKit.Button(Loc.F("Buy · {0} gold", price), () => Buy(index), "dc-button--small");
                // With 2 gold and a price of 3, the button is disabled and the status still shows
                // the gold hint, because no reason is set.
                buy.SetEnabled(why == null && live.OwnNuggets >= price);

                wares.Add(UiKit.With(UiKit.Box("dc-market-ware"),
                    UiKit.Text(def.Name, "dc-market-name"),
                    UiKit.Text(def.Text, "dc-small"),
                    buy));
            }

            // A blocking reason replaces the gold hint rather than appearing beside it.
            UiKit.SetLabel(status, why
                                   ?? "Gold comes from hits (+1), takedowns (+2) and the Gold Bar (+2). It's gone when the game ends.");

            UiKit.SetLabel(pending,
                live.OwnPending.Count > 0
                    ? Loc.F("On the way: {0} – in your hand at the start of your turn.",
                        string.Join(", ", live.OwnPending.Select(c => Loc.T(c.Def.Name))))
                    : "");
            UiKit.Show(pending, live.OwnPending.Count > 0);
        }

        private void Buy(int index)
        {
            var session = controller.Session;
            if (session == null) return;
            // Game.MarketUid marks a market purchase; the second argument is the offer's slot.
            var result = session.PlayCard(Game.MarketUid, index, -1);
            if (!result.Success)
            {
                // The error stays until the next repaint overwrites the status, and the key is
                // left as it was.
                UiKit.SetLabel(status, result.Error);
                return;
            }
            shownKey = null;   // repaint on the next refresh
        }
    }
}
