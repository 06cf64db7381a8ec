/*
 * Drives the table for one player. It owns the current IGameSession: a LocalGameSession for
 * offline play against bots, or a NetGameSession over the online service's client. Unbind swaps
 * the session out whenever the mode changes. Each frame, Update ticks the session and binds the
 * TableView and TableInput once a view exists. It then pushes new event batches to the table,
 * BootHill and EventsReceived subscribers before dressing the seats. Variant and opponent choices
 * live in PlayerPrefs and the static overrides, and they are read into a GameConfig only when a
 * game is dealt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using QuaviVex.Presentation.UI;
using QuaviVex.Core;
using QuaviVex.Core.Bots;
using QuaviVex.Core.Net;

namespace QuaviVex.Presentation
{
    public class GameController : MonoBehaviour
    {
        /// <summary>
        /// The rendered table. It is cleared on every unbind and initialized once per dealt game
        /// with the local seat and the player count.
        /// </summary>
        [SerializeField]
        private TableView table;

        [SerializeField]
        private TableInput input;

        /// <summary>
        /// The physical seats around the table. Their count caps the player count, and the first
        /// seat supplies the Roster, so an empty array leaves Roster null.
        /// </summary>
        [SerializeField]
        private SeatTarget[] seatTargets;

        /// <summary>
        /// Kept as a MonoBehaviour so it can be assigned in the inspector. Online casts it with as,
        /// so a component that does not implement IOnlineService reads as null.
        /// </summary>
        [Tooltip("Component implementing IOnlineService (the Netcode adapter).")]
        [SerializeField]
        private MonoBehaviour onlineService;

        /// <summary>
        /// Counts the local player too. Opponents reads and writes it as playerCount minus one,
        /// clamped to the current variant's range.
        /// </summary>
        [Range(4, 7)]
        [SerializeField]
        private int playerCount = 6;

        /// <summary>
        /// Any nonzero value makes every deal reuse that same seed, through NewSeed.
        /// </summary>
        [Tooltip("0 = random seed every game.")]
        [SerializeField]
        private int seed = 0;

        [SerializeField]
        private float botDelay = 1.4f;

        [SerializeField]
        private BotDifficulty difficulty = BotDifficulty.Normal;

        private static readonly GameConfig DefaultConfig = new GameConfig();

        /// <summary>
        /// Null in the menu. Each Start, Host or Join call replaces it with a new session after
        /// Unbind.
        /// </summary>
        private IGameSession session;

        /// <summary>
        /// True once the table and input are initialized for the current game. Update clears it to
        /// force a rebind when the view disappears or the online game number changes.
        /// </summary>
        private bool tableBound;

        /// <summary>
        /// The RemoteClient game number at the last bind, always 0 offline. It is used to spot a
        /// rematch on the same connection.
        /// </summary>
        private int boundLobbyGame;

        /// <summary>The online table clock, settable from the testing console.</summary>
        public static float OnlineTurnSeconds = 60f;
        /// <summary>
        /// Like OnlineTurnSeconds, these are copied onto the host only in HostStartGame, so a
        /// change applies at the next deal and not through Rematch.
        /// </summary>
        public static float OnlineResponseSeconds = 20f;
        public static float OnlineChoiceSeconds = 45f;

        /// <summary>
        /// Raised from Push with each batch of newly fetched events. The batch can be empty only on
        /// the forced push right after a bind.
        /// </summary>
        public event Action<IReadOnlyList<GameEvent>> EventsReceived;

        public enum Mode
        {
            Menu,
            Offline,
            Online
        }

        public Mode CurrentMode { get; private set; }

        public IGameSession Session => session;

        public IOnlineService Online => onlineService as IOnlineService;

        /// <summary>True while online and nobody has been dealt in yet.</summary>
        public bool InLobby => CurrentMode == Mode.Online && session?.View == null;

        public int SeatCount => seatTargets.Length;

        public CharacterRoster Roster => seatTargets.Length == 0 ? null : seatTargets[0].Roster;

        public BootHill BootHill { get; } = new BootHill();

        /// <summary>
        /// The GameNumber last credited to MatchesPlayed, so a game that stays in GameOver across
        /// many frames is counted once.
        /// </summary>
        private int countedGame = -1;

        /// <summary>Opponents dealt in when you play.</summary>
        public int MaxOpponents => TeamDuel
            ? 5
            : Mathf.Min(SeatCount, DefaultConfig.MaxPlayers) - 1;

        /// <summary>
        /// Team duel fixes the company at six players, so both bounds are 5. Otherwise the minimum
        /// comes from the free-for-all or default config minimum, and the maximum from the smaller
        /// of SeatCount and the config maximum, each less the local player.
        /// </summary>
        public int MinOpponents => TeamDuel
            ? 5
            : (FreeForAll ? GameConfig.FreeForAllMinPlayers : DefaultConfig.MinPlayers) - 1;

        /// <summary>Test-only: pins the variant for scripted runs.</summary>
        public static string ModeOverride;

        /// <summary>
        /// Test-only total player count. StartOffline uses it when it is above 1 and the variant is
        /// not a team duel, skipping the Opponents clamp.
        /// </summary>
        public static int PlayersOverride;

        private const string TeamDuelKey = "dc.team";

        /// <summary>Outlaws and Lawmen. Saved on the device; effective at next deal.</summary>
        public bool TeamDuel
        {
            // A mode override decides outright. Otherwise the saved team flag counts only while
            // the free-for-all flag is off.
            get => ModeOverride != null ? ModeOverride == "team"
                : PlayerPrefs.GetInt(TeamDuelKey, 0) == 1 && !FreeForAll;
            set
            {
                PlayerPrefs.SetInt(TeamDuelKey, value ? 1 : 0);
                // Turning team duel on clears the saved free-for-all flag, so the two flags are
                // not both on after this setter runs.
                if (value) PlayerPrefs.SetInt(FreeForAllKey, 0);
                // The self-assignment re-clamps playerCount to the new variant's range. For
                // example, turning team duel on makes both bounds 5, so playerCount becomes 6.
                Opponents = Opponents;
            }
        }

        private const string FreeForAllKey = "dc.ffa";

        /// <summary>Last Player Standing. Saved; effective at next deal.</summary>
        public bool FreeForAll
        {
            get => ModeOverride != null ? ModeOverride == "ffa"
                : PlayerPrefs.GetInt(FreeForAllKey, 0) == 1;
            set
            {
                PlayerPrefs.SetInt(FreeForAllKey, value ? 1 : 0);
                if (value) PlayerPrefs.SetInt(TeamDuelKey, 0);
                // Re-clamps playerCount for the new free-for-all bounds, the same way TeamDuel
                // does.
                Opponents = Opponents;
            }
        }

        /// <summary>
        /// Snapshots the saved tempo and the variant flags at deal time, so later changes only
        /// reach the next game.
        /// </summary>
        private GameConfig NewConfig() => new GameConfig
        {
            TempoLevel = TableTempo.Saved,
            FreeForAll = FreeForAll,
            TeamDuel = TeamDuel
        };

        /// <summary>Bots (or guests) dealt in when you play.</summary>
        public int Opponents
        {
            // Clamped on read as well, because the bounds depend on saved flags that may have
            // changed since playerCount was set.
            get => Mathf.Clamp(playerCount - 1, MinOpponents, MaxOpponents);
            set => playerCount = Mathf.Clamp(value, MinOpponents, MaxOpponents) + 1;
        }

        public float BotDelay
        {
            get => botDelay;
            set
            {
                // Floors the delay at 0.1 seconds and applies it at once to a running offline
                // session and to the host, when hosting.
                botDelay = Mathf.Max(0.1f, value);
                if (session is LocalGameSession local) local.BotDelay = botDelay;
                if (Online?.Host != null) Online.Host.BotDelay = botDelay;
            }
        }

        // Lifecycle ------------------------------------------------------

        public int MatchesPlayed { get; private set; }

        /// <summary>
        /// Incremented each time a new game is bound to the table, offline or online. It is the key
        /// used to count and log each game once.
        /// </summary>
        public int GameNumber { get; private set; }

        private void Start()
        {
            ShowMenu();
        }

        public void ShowMenu()
        {
            // Shuts any connection down before unbinding. MatchesPlayed resets here, but
            // GameNumber keeps counting.
            Online?.Shutdown();

            Unbind();
            CurrentMode = Mode.Menu;
            MatchesPlayed = 0;
        }

        public void StartOffline()
        {
            Online?.Shutdown();
            Unbind();

            // Team duel always deals five bots. Otherwise PlayersOverride, when above 1, wins over
            // the clamped Opponents; for example, PlayersOverride 4 gives three bots.
            int opponents = TeamDuel ? 5
                : PlayersOverride > 1 ? PlayersOverride - 1 : Opponents;
            var names = new List<string> { "You" };
            // Bots get placeholder names here; LocalGameSession assigns their real names once
            // character selection ends.
            names.AddRange(Enumerable.Range(1, opponents).Select(BotNames.Placeholder));
            int deal = NewSeed();
            GameConfig cfg = NewConfig();
            session = new LocalGameSession(names, deal, difficulty, cfg) { BotDelay = botDelay };
            CurrentMode = Mode.Offline;
            Debug.Log($"[QuaviVex] Offline game, {names.Count} players, bot delay {botDelay}s, seed {deal}");
        }

        public void StartHosting(string playerName, ushort port)
        {
            Unbind();
            // The session wraps the online client straight away, before anything is dealt. View
            // stays null, and InLobby stays true, until the host deals.
            Online.StartHost(playerName, port);
            session = new NetGameSession(Online.Client);
            CurrentMode = Mode.Online;
        }

        /// <summary>Host without knowing an address — a code is shown instead.</summary>
        public void HostWithCode(string playerName)
        {
            Unbind();
            Online.StartHostWithCode(playerName);
            session = new NetGameSession(Online.Client);
            CurrentMode = Mode.Online;
        }

        public void JoinWithCode(string playerName, string joinCode)
        {
            Unbind();
            Online.StartClientWithCode(playerName, joinCode);
            session = new NetGameSession(Online.Client);
            CurrentMode = Mode.Online;
        }

        public void Join(string playerName, string address, ushort port)
        {
            Unbind();
            Online.StartClient(playerName, address, port);
            session = new NetGameSession(Online.Client);
            CurrentMode = Mode.Online;
        }

        /// <summary>Host only: deal the game with however many have joined. Returns an error or null.</summary>
        public string HostStartGame(int totalPlayers)
        {
            // Only the hosting side has a Host, so guests get this message back instead of a
            // start.
            if (Online?.Host == null) return "You're not the host.";

            Online.Host.BotDelay = botDelay;
            Online.Host.TurnTimeout = OnlineTurnSeconds;
            Online.Host.ResponseTimeout = OnlineResponseSeconds;
            Online.Host.ChoiceTimeout = OnlineChoiceSeconds;
            GameConfig cfg = NewConfig();
            // The requested count is capped at the number of physical seats. A failed start
            // returns the host's error text.
            ActionResult result = Online.Host.StartGame(Mathf.Min(totalPlayers, SeatCount), NewSeed(), cfg);
            return result.Success ? null : result.Error;
        }

        public void NewGame()
        {
            // Offline always redeals a fresh local game. Online, the host rematches, and a guest,
            // who cannot, returns to the menu.
            if (CurrentMode == Mode.Offline)
            {
                StartOffline();
                return;
            }

            if (!CanRematch)
            {
                ShowMenu();
                return;
            }

            Rematch();
        }

        public bool CanRematch => CurrentMode switch
        {
            Mode.Offline => true,
            Mode.Online => Online?.Host != null,
            _ => false
        };

        /// <summary>Same company deals again with a new seed. Null = started.</summary>
        public string Rematch()
        {
            if (CurrentMode == Mode.Offline)
            {
                StartOffline();
                return null;
            }

            if (Online?.Host == null)
                return "Only the host can start a rematch.";

            Online.Host.BotDelay = botDelay;
            ActionResult result = Online.Host.Rematch(NewSeed());
            return result.Success ? null : result.Error;
        }

        private int NewSeed()
        {
            // A seed of zero means a fresh value from the tick count on each deal; any other value
            // repeats the same deal.
            return seed == 0 ? unchecked(Environment.TickCount) : seed;
        }

        private void Unbind()
        {
            // Drops the session and wipes the table and input so nothing from the previous game
            // lingers. Callers assign the new session afterwards.
            session = null;
            tableBound = false;
            table.Clear();
            input.Session = null;
            input.ClearMessage();
        }

        private void Update()
        {
            // Input accepts table actions only while a session exists and the table has been bound
            // to its view.
            input.AtTable = session != null && tableBound;

            if (session == null)
            {
                return;
            }

            // Ticking comes before reading View, so bot moves offline and the profile handoff
            // online are already applied.
            session.Tick(Time.deltaTime);

            if (session.View == null)
            {
                // The online game ended and we are back in the lobby.
                if (tableBound)
                {
                    tableBound = false;
                    table.Clear();
                    input.Session = null;
                }

                return;
            }

            // Offline sessions have no lobby game number and use 0, so the rematch check below
            // fires only online.
            int lobbyGame = (session as NetGameSession)?.Client.GameNumber ?? 0;
            if (tableBound && lobbyGame != boundLobbyGame)
            {
                // A rematch on the same connection: fresh hands, fresh cards.
                tableBound = false;
                table.Clear();
                input.Session = null;
            }

            if (!tableBound)
            {
                // Initialize first, then point input at the session, then force a push so the
                // first view is drawn even when no new events arrived.
                table.Initialize(session.LocalPlayerId, session.View.Players.Count);
                input.Session = session;
                tableBound = true;
                boundLobbyGame = lobbyGame;
                GameNumber++;
                Debug.Log($"[QuaviVex] Game #{GameNumber} at the table: {session.View.Players.Count} players, I am seat {session.LocalPlayerId}");
                Push(force: true);
            }
            else
            {
                Push(force: false);
            }

            // Dressing runs every frame rather than only on pushes, so profiles that arrive later
            // still reach the seats.
            DressSeats();

            if (session.View.Phase == Phase.GameOver && countedGame != GameNumber)
            {
                countedGame = GameNumber;
                MatchesPlayed++;
            }
        }

        // Characters wear what the wire said they wear.
        // Nobody is dressed at their own seat.
        private void DressSeats()
        {
            int players = session.View.Players.Count;
            foreach (SeatTarget seat in seatTargets)
            {
                // PlayerAtSeat maps a physical seat to a player id relative to the local seat. A
                // negative id marks a seat that is unused at this game size.
                int pid = table.Layout.PlayerAtSeat(seat.SeatIndex, session.LocalPlayerId, players);
                if (pid < 0 || pid == session.LocalPlayerId) continue;

                // Offline, only the local player has a profile, and that seat is skipped, so bots
                // are handed null here.
                seat.ApplyLook(session.ProfileOf(pid));
            }
        }

        private void Push(bool force)
        {
            List<GameEvent> events = session.FetchNewEvents();
            // With no new events and no force, the table keeps showing its last state.
            if (!force && events.Count == 0)
            {
                return;
            }

            PlayerView view = session.View;
            // The table, BootHill and subscribers all receive the same view and batch, in that
            // order.
            table.Apply(view, events);
            BootHill.Feed(events, view);
            EventsReceived?.Invoke(events);

            int players = view.Players.Count;
            foreach (SeatTarget seat in seatTargets)
            {
                int pid = table.Layout.PlayerAtSeat(seat.SeatIndex, session.LocalPlayerId, players);
                // The local player's own seat counts as empty, so no character is shown there.
                bool occupied = pid >= 0 && pid != session.LocalPlayerId;
                if (occupied)
                {
                    // The character id stays null until that player has chosen a character.
                    seat.ShowCharacter(view.Players[pid].Character?.Id);
                }

                // A seat reads as alive only when it is occupied and its player is alive.
                seat.SetOccupied(occupied, occupied && view.Players[pid].IsAlive);

                if (occupied)
                {
                    // Everyone deals with their hands on the table, not in their laps.
                    seat.Character?.SetHoldingCards(false);

                    // The table's height first, then the seat's lift.
                    seat.Character?.SetRestSurface(0.83f, 0.38f);
                }
            }
        }
    }
}
