/*
 * Builds the game's menu and lobby screens in code and, once per frame, shows whichever one
 * matches the controller's state. The constructor puts three menu panels (main, single player,
 * multiplayer) in one layer and a lobby panel in a second layer. Refresh toggles those layers and,
 * while a lobby is open, RefreshLobby re-derives its title, status, player list and the host's bot
 * range. Button handlers check the fields, save the name and address to PlayerPrefs, and hand off
 * to GameController to play offline, host or join. A saved join code with a Unix-second deadline
 * lets the main menu offer "Join back" until that deadline passes or the rejoin fails.
 */
using QuaviVex.Core;
using QuaviVex.Core.Net;
using UnityEngine;
using UnityEngine.UIElements;

// All of the game's menus, built in code: the main menu with its three entries, the single-player
// setup, the online panel, and the lobby panel with its host controls and leave button.
namespace QuaviVex.Presentation.UI
{
    internal sealed class MenuScreens
    {
        /// <summary>
        /// PlayerPrefs keys: the name and address are written by Remember, and the opponent count
        /// on every slider change.
        /// </summary>
        private const string NameKey = "dc.playerName", AddressKey = "dc.address", OpponentsKey = "dc.opponents";
        /// <summary>
        /// The port field starts from this value on every launch, because Remember stores the name
        /// and address but not the port.
        /// </summary>
        private const ushort DefaultPort = 7777;

        /// <summary>
        /// RememberJoin writes this pair and RejoinCode reads it. The deadline is kept as a string
        /// of Unix seconds because PlayerPrefs has no 64-bit integer setter.
        /// </summary>
        const string RejoinCodeKey = "dc.rejoinCode", RejoinUntilKey = "dc.rejoinUntil";
        const long RejoinWindowSeconds = 3 * 60 * 60;   // they get 3 hours back into the game they left

        readonly GameController controller;
        readonly System.Action openRules;
        readonly VisualElement menuLayer;

        readonly TextField nameField, addressField, portField, codeField;
        readonly Label lobbyCode;
        readonly VisualElement lobbyCodeRow;        // the host's code + copy button, under the title
        readonly VisualElement steamRow;            // the host's "invite Steam friends" row, next to it
        /// <summary>
        /// Unscaled time until which the lobby status shows the clipboard message; unscaled time
        /// keeps counting even if the time scale is zero.
        /// </summary>
        float copiedUntil;
        readonly Label menuError;
        readonly SliderInt opponents, tempo;
        readonly Label opponentsLabel, tempoLabel;
        readonly Button rejoinButton;
        /// <summary>
        /// True only while a "Join back" attempt runs, so RefreshLobby deletes the saved code only
        /// when a rejoin fails or is refused. A fresh code join sets it false, so that join's
        /// failure leaves the newly saved code in place.
        /// </summary>
        bool rejoining;

        readonly VisualElement lobbyLayer;
        readonly Label lobbyTitle, lobbyStatus;
        readonly VisualElement lobbyPlayers, hostControls;
        readonly SliderInt botCount;
        const string OnlineBotsKey = "dc.onlineBots";
        readonly Label playerCountLabel, lobbyWaiting, lobbyError;
        /// <summary>
        /// Hash of the lobby names last drawn; the player list is rebuilt only when the hash
        /// changes. It starts at 0, the same value used for "no names", so an absent list draws
        /// nothing.
        /// </summary>
        int shownLobbyHash;
        Button modeRoles, modeFfa, modeTeam;
        Label modeHint;

        readonly VisualElement mainPanel, soloPanel, multiPanel;
        // The mode + tempo rows live in one shared place and follow into whichever setup panel is
        // open, so the mode is chosen once for both single player and multiplayer.
        readonly VisualElement modeBlock, tempoBlock, soloSlot, soloTempoSlot, soloErrorSlot, multiSlot, multiTempoSlot, multiErrorSlot;

        /// <summary>
        /// Starts true so the first Refresh doesn't reset the panel; if a frame is spent outside
        /// the menu, the next return to the menu triggers ShowPanel(mainPanel).
        /// </summary>
        bool wasInMenu = true;

        /// <summary>
        /// Order matters here: the saved opponent count is loaded before its slider is built, the
        /// slider exists before SetMode reads its range, and the menu layer is added to root before
        /// the lobby layer, so the lobby draws on top when both show.
        /// </summary>
        public MenuScreens(VisualElement root, GameController controller, System.Action openRules, AudioDirector audio,
                           System.Action openSettings, System.Action openReport, System.Action openCredits)
        {
            this.controller = controller;
            this.openRules = openRules;

            // The name is capped at 16 characters and is "Player" until one has been saved.
            nameField = new TextField(Loc.T("Name")) { maxLength = 16, value = PlayerPrefs.GetString(NameKey, "Player") };
            nameField.AddToClassList("dc-field");
            addressField = new TextField(Loc.T("Address")) { value = PlayerPrefs.GetString(AddressKey, "127.0.0.1") };
            addressField.AddToClassList("dc-field");
            addressField.style.flexGrow = 1;
            portField = new TextField(Loc.T("Port")) { maxLength = 5, value = DefaultPort.ToString() };
            portField.AddToClassList("dc-field");
            portField.style.width = new StyleLength(190);
            menuError = UiKit.Text("", "dc-error");
            codeField = new TextField();
            codeField.maxLength = 8; codeField.value = "";
            codeField.AddToClassList("dc-field"); codeField.AddToClassList("dc-code-field");
            codeField.textEdition.placeholder = "CODE";         // empty-field hint shown in the game's font
            // Uppercases typed codes in place; SetValueWithoutNotify keeps the rewrite from
            // calling this callback again.
            codeField.RegisterValueChangedCallback(e =>
            {
                string up = (e.newValue ?? "").ToUpperInvariant();
                if (up != e.newValue) codeField.SetValueWithoutNotify(up);     // codes are shown uppercase
            });
            // The controller's own current value is the default when nothing is saved yet.
            controller.Opponents = PlayerPrefs.GetInt(OpponentsKey, controller.Opponents);
            opponentsLabel = UiKit.Text("", "dc-text");
            opponents = new SliderInt(controller.MinOpponents, controller.MaxOpponents) { value = controller.Opponents };
            opponents.AddToClassList("dc-slider");
            // Each move is written to the controller and to PlayerPrefs at once, so the count
            // survives a restart.
            opponents.RegisterValueChangedCallback(e =>
            {
                controller.Opponents = e.newValue;
                PlayerPrefs.SetInt(OpponentsKey, controller.Opponents);
                UpdateOpponentsLabel();
            });
            UpdateOpponentsLabel();
            // Roles is the base game (marshal, rangers, bandits, outlaw); No-roles and Team duel are
            // the two alternate modes, mutually exclusive.
            modeRoles = UiKit.Button("Roles", () => SetMode(ffa: false), "dc-button--small", "dc-choice");
            modeFfa = UiKit.Button("Free-for-all", () => SetMode(ffa: true), "dc-button--small", "dc-choice");
            modeTeam = UiKit.Button("Team duel", () => SetMode(ffa: false, team: true), "dc-button--small", "dc-choice");
            modeHint = UiKit.Text("", "dc-small", "dc-muted");
            // For the saved choice, if both flags were set, SetMode keeps FreeForAll and clears
            // TeamDuel.
            SetMode(controller.FreeForAll, controller.TeamDuel);   // from the saved choice, both its highlight and range
            tempoLabel = UiKit.Text("", "dc-small");
            // Five tempo levels, 0 to 4. The value is set before the callback is registered, so
            // the SetTempo call below is what applies the saved level to the controller at
            // startup.
            tempo = new SliderInt(0, 4) { value = TableTempo.Saved };
            tempo.AddToClassList("dc-slider");
            tempo.RegisterValueChangedCallback(e => SetTempo(e.newValue));
            SetTempo(tempo.value);

            // Built without a parent: ShowPanel moves these blocks into whichever setup panel
            // opens.
            modeBlock = UiKit.With(UiKit.Box(),
                UiKit.With(UiKit.Box("dc-row"), UiKit.Text("Mode", "dc-text"), modeRoles, modeFfa, modeTeam),
                modeHint);
            tempoBlock = UiKit.With(UiKit.Box(), tempoLabel, tempo);
            rejoinButton = UiKit.Button("Join back", JoinBack);

            mainPanel = UiKit.With(UiKit.Box("dc-panel", "dc-menu"),
                UiKit.Text("BARRELS & BULLETS", "dc-title"),
                UiKit.Text("A marshal, bandits and one outlaw. Who walks out of the saloon alive?", "dc-subtitle"),
                nameField,
                UiKit.Button("Single player", () => ShowPanel(soloPanel), "dc-menu-big"),
                UiKit.Text("Against bots – pick the mode, how many and how fast.", "dc-small", "dc-muted", "dc-menu-sub"),
                UiKit.Button("Multiplayer", () => ShowPanel(multiPanel), "dc-menu-big"),
                UiKit.Text("With friends online – host a game or join one with a code.", "dc-small", "dc-muted", "dc-menu-sub"),
                rejoinButton,
                UiKit.With(UiKit.Box("dc-row", "dc-menu-links"),
                    Grow(UiKit.Button("How to play", openRules, "dc-button--secondary")),
                    Grow(UiKit.Button("Settings", openSettings, "dc-button--secondary"))),
                UiKit.With(UiKit.Box("dc-row"),
                    Grow(UiKit.Button("Report a bug / suggest", openReport, "dc-button--secondary", "dc-button--small")),
                    Grow(UiKit.Button("Credits", openCredits, "dc-button--secondary", "dc-button--small")),
                    Grow(UiKit.Button("Quit", Quit, "dc-button--secondary", "dc-button--small"))));

            // Single-player setup reuses the same mode + tempo rows as multiplayer (they move in and
            // out as panels switch).
            soloSlot = UiKit.Box();
            // The slots are assigned inline and stay empty until ShowPanel moves the mode, tempo
            // and error elements into them.
            soloPanel = UiKit.With(UiKit.Box("dc-panel", "dc-menu"),
                UiKit.Text("Single player", "dc-h2", "dc-menu-heading"),
                soloSlot,
                opponentsLabel,
                opponents,
                soloTempoSlot = UiKit.Box(), soloErrorSlot = UiKit.Box(),
                UiKit.Button("Play", PlayOffline, "dc-menu-big"),
                UiKit.Button("Back", () => ShowPanel(mainPanel), "dc-button--secondary"));

            // Direct IP connect sits in a collapsed foldout under the lobby-code controls.
            var multiExtras = new Foldout { text = "Direct connection via IP (LAN / VPN)", value = false };
            // Collapsed by default (value = false), so the IP fields only show when the player
            // expands them.
            multiExtras.AddToClassList("dc-foldout");
            multiExtras.Add(UiKit.With(UiKit.Box("dc-row"), addressField, portField));
            multiExtras.Add(UiKit.With(UiKit.Box("dc-row"),
                Grow(UiKit.Button("Host (IP)", () => Online(true), "dc-button--secondary", "dc-button--small")),
                Grow(UiKit.Button("Join (IP)", () => Online(false), "dc-button--secondary", "dc-button--small"))));

            multiSlot = UiKit.Box();
            multiPanel = UiKit.With(UiKit.Box("dc-panel", "dc-menu"),
                UiKit.Text("Multiplayer", "dc-h2", "dc-menu-heading"),
                multiSlot,
                multiTempoSlot = UiKit.Box(),
                UiKit.Text("As the host, your mode and tempo count. Bots to fill the free seats: you set them in the lobby, once your friends are in.", "dc-small", "dc-muted"),
                UiKit.Button("Host a game", HostWithCode, "dc-menu-big"),
                UiKit.Text("Got a code from a friend?", "dc-small"),
                UiKit.With(UiKit.Box("dc-row"), Grow(codeField), UiKit.Button("Join", JoinWithCode)),
                multiExtras,
                multiErrorSlot = UiKit.Box(),
                UiKit.Button("Back", () => ShowPanel(mainPanel), "dc-button--secondary"));

            // PickingMode.Position makes the dimmed layer itself receive pointer events, so clicks
            // on it don't pass through to what lies behind.
            menuLayer = UiKit.Layer("Menu");
            menuLayer.AddToClassList("dc-dim");
            menuLayer.AddToClassList("dc-dim--side");
            menuLayer.pickingMode = PickingMode.Position;
            menuLayer.Add(mainPanel); menuLayer.Add(soloPanel); menuLayer.Add(multiPanel);
            var version = UiKit.Text(string.Format(Loc.T("Under development · v{0}"), Application.version), "dc-version");
            version.pickingMode = PickingMode.Ignore;           // don't let this block the menu buttons
            menuLayer.Add(version);                             // bottom-left, shown for everyone
            root.Add(menuLayer);
            // At this point menuError has no parent yet; it first appears once a setup panel is
            // opened.
            ShowPanel(mainPanel);

            lobbyTitle = UiKit.Text("", "dc-h2");
            lobbyStatus = UiKit.Text("", "dc-small");
            lobbyPlayers = UiKit.Box();

            playerCountLabel = UiKit.Text("", "dc-text");
            // The 0–6 range only holds until the first RefreshLobby as host, which replaces it
            // with a range built from the seats. The saved preference defaults to 2.
            botCount = new SliderInt(0, 6) { value = PlayerPrefs.GetInt(OnlineBotsKey, 2) };
            botCount.AddToClassList("dc-slider");
            // Only the player's own moves reach this callback; the clamps in RefreshLobby use
            // SetValueWithoutNotify and don't overwrite the saved preference.
            botCount.RegisterValueChangedCallback(e => PlayerPrefs.SetInt(OnlineBotsKey, e.newValue));
            hostControls = UiKit.With(UiKit.Box(),
                playerCountLabel, botCount,
                UiKit.Button("Start game", StartOnline));
            lobbyWaiting = UiKit.Text("Waiting for the host to start the game…", "dc-text", "dc-muted");
            lobbyError = UiKit.Text("", "dc-error");

            lobbyCode = UiKit.Text("", "dc-code");
            lobbyCodeRow = UiKit.With(UiKit.Box("dc-row"),
                lobbyCode,
                UiKit.Button("Copy code", () =>
                {
                    // Copies an empty string when there is no online service or no code.
                    GUIUtility.systemCopyBuffer = controller.Online?.JoinCode ?? "";
                    // Starts a 3-second window in which RefreshLobby shows "on your clipboard"
                    // instead of the normal status.
                    copiedUntil = Time.unscaledTime + 3f;
                },
                "dc-button--secondary", "dc-button--small"));
            // RefreshLobby shows this row only to a host with a join code when an invite service
            // is present and reports CanInvite.
            steamRow = UiKit.With(UiKit.Box(),
                UiKit.Button("Invite Steam friends", () => FriendInvites.Current?.OpenInviteDialog(),
                             "dc-button--secondary", "dc-button--small"),
                UiKit.Text("Steam friends can also click Join Game in their friends list.", "dc-small", "dc-muted"));
            // "Back to menu" calls controller.ShowMenu directly; Refresh then hides this layer
            // once InLobby turns false.
            var lobbyPanel = UiKit.With(UiKit.Box("dc-panel", "dc-menu"),
                lobbyTitle, lobbyStatus, lobbyCodeRow, steamRow,
                UiKit.Text("At the table", "dc-h2"),
                lobbyPlayers,
                hostControls,
                lobbyWaiting,
                lobbyError,
                UiKit.Button("Back to menu", controller.ShowMenu, "dc-button--secondary"));
            lobbyLayer = UiKit.Layer("Lobby");
            lobbyLayer.AddToClassList("dc-dim");
            lobbyLayer.AddToClassList("dc-dim--side");
            lobbyLayer.pickingMode = PickingMode.Position;
            lobbyLayer.Add(lobbyPanel);
            root.Add(lobbyLayer);
        }

        /// <summary>
        /// Makes a 0–1 slider that passes each new value to onChange; the caller adds the returned
        /// element to a panel.
        /// </summary>
        static VisualElement VolumeSlider(string label, float value, System.Action<float> onChange)
        {
            var s = new Slider(label, 0f, 1f) { value = value };
            s.AddToClassList("dc-slider");
            s.AddToClassList("dc-field");
            s.RegisterValueChangedCallback(e => onChange(e.newValue));
            return s;
        }

        /// <summary>
        /// Shows exactly one of the three panels and clears any menu error. Add moves an element
        /// out of its old parent, so each shared block lives in one panel at a time. Going back to
        /// the main panel leaves the blocks in the hidden setup panel.
        /// </summary>
        void ShowPanel(VisualElement panel)
        {
            UiKit.Show(mainPanel, panel == mainPanel);
            UiKit.Show(soloPanel, panel == soloPanel);
            UiKit.Show(multiPanel, panel == multiPanel);
            menuError.text = "";
            // The shared mode + tempo block follows into whichever setup panel is open.
            if (panel == soloPanel) { soloSlot.Add(modeBlock); soloTempoSlot.Add(tempoBlock); soloErrorSlot.Add(menuError); }
            else if (panel == multiPanel) { multiSlot.Add(modeBlock); multiTempoSlot.Add(tempoBlock); multiErrorSlot.Add(menuError); }
        }

        /// <summary>
        /// The three call sites give (false), (true) and (false, team: true), which select Roles,
        /// Free-for-all and Team duel. For example, Team duel gives FreeForAll = false and TeamDuel
        /// = true, and highlights only modeTeam. Unselected buttons get the secondary style.
        /// </summary>
        void SetMode(bool ffa, bool team = false)
        {
            controller.FreeForAll = ffa;
            controller.TeamDuel = team && !ffa;            // team duel only exists in Roles mode
            bool roles = !ffa && !team;
            modeRoles.EnableInClassList("dc-choice--on", roles);
            modeFfa.EnableInClassList("dc-choice--on", ffa);
            modeTeam.EnableInClassList("dc-choice--on", team);
            modeRoles.EnableInClassList("dc-button--secondary", !roles);
            modeFfa.EnableInClassList("dc-button--secondary", !ffa);
            modeTeam.EnableInClassList("dc-button--secondary", !team);
            modeHint.text = Loc.T(ffa
                ? "No roles – everyone for themselves, the last one standing wins. A price on the leader's head. 3–7 players."
                : team
                    ? "Three Reds against three Blues. You know only your own colour – the others show it when they fall. The last colour standing wins. Exactly 6 players."
                    : "Hidden roles: a marshal and rangers, bandits and an outlaw. 4–7 players.");
            if (opponents != null)
            {
                // The opponent range is read back from the controller after the mode flags change,
                // since MinOpponents and MaxOpponents are the controller's.
                opponents.highValue = controller.MaxOpponents;
                opponents.lowValue = controller.MinOpponents;
                // Shows the controller's count without firing the value-changed callback, so
                // nothing is written to PlayerPrefs by a mode switch.
                opponents.SetValueWithoutNotify(controller.Opponents);
                UpdateOpponentsLabel();
            }
        }

        void UpdateOpponentsLabel()
        {
            // The player fills one seat: 1 bot reads "1 opponent (2 players at the table)", and 3
            // bots read "3 opponents (4 players…)".
            int bots = controller.Opponents;
            opponentsLabel.text = Loc.F(bots == 1 ? "Bots: {0} opponent ({1} players at the table)"
                                                  : "Bots: {0} opponents ({1} players at the table)", bots, bots + 1);
        }

        /// <summary>
        /// Saves the level, converts it into the controller's bot delay, and labels it with the
        /// level's localized name.
        /// </summary>
        void SetTempo(int level)
        {
            TableTempo.Saved = level;
            controller.BotDelay = TableTempo.BotDelay(level);
            tempoLabel.text = Loc.F("Table tempo: {0}", Loc.T(TableTempo.Name(level)));
        }

        static void Quit()
        {
            Application.Quit();
        }

        static VisualElement Grow(VisualElement e) { e.style.flexGrow = 1; return e; }

        // ---- per-frame: show whichever menu screen fits the state ----------------------------
        public void Refresh(bool hideMenu = false)
        {
            // The menu layer shows in Menu mode unless the caller hides it; inMenu also excludes
            // the lobby, so opening a lobby and leaving it counts as a return to the menu.
            bool menu = controller.CurrentMode == GameController.Mode.Menu && !hideMenu;
            bool inMenu = controller.CurrentMode == GameController.Mode.Menu && !controller.InLobby;
            if (inMenu && !wasInMenu) ShowPanel(mainPanel);      // back to the menu → start on the main panel
            wasInMenu = inMenu;
            UiKit.Show(menuLayer, menu);
            if (menu)
            {
                // The rejoin code is re-read each frame, so the button disappears on its own once
                // the deadline passes.
                string code = RejoinCode();
                UiKit.Show(rejoinButton, code != null);
                if (code != null) rejoinButton.text = Loc.F("Join back to the last game ({0})", code);
            }
            UiKit.Show(lobbyLayer, controller.InLobby);
            if (controller.InLobby) RefreshLobby();
        }

        // ---- single player ------------------------------------------------------------------------
        void PlayOffline()
        {
            // Saves the name and address before starting, like every other start path.
            Remember();
            menuError.text = "";
            controller.StartOffline();
        }

        // ---- online ---------------------------------------------------------------------------------
        void Online(bool host)
        {
            menuError.text = "";
            if (controller.Online == null) { menuError.text = Loc.T("The online service is missing from the scene."); return; }
            // TryParse into a ushort rejects text, negative numbers and anything above 65535 (for
            // example "70000"); 0 parses but is rejected here.
            if (!ushort.TryParse(portField.value, out var port) || port == 0) { menuError.text = Loc.T("The port must be a number 1–65535."); return; }
            // Only joining needs an address; hosting uses just the port.
            if (!host && string.IsNullOrWhiteSpace(addressField.value)) { menuError.text = Loc.T("Enter the host's address."); return; }
            Remember();
            // Clears any error left from an earlier lobby so it doesn't appear in the new one.
            lobbyError.text = "";
            if (host) controller.StartHosting(nameField.value, port);
            else controller.Join(nameField.value, addressField.value.Trim(), port);
        }

        void HostWithCode()
        {
            menuError.text = "";
            if (controller.Online == null) { menuError.text = Loc.T("The online service is missing from the scene."); return; }
            Remember();
            lobbyError.text = "";
            controller.HostWithCode(nameField.value);
        }

        void JoinWithCode()
        {
            menuError.text = "";
            if (controller.Online == null) { menuError.text = Loc.T("The online service is missing from the scene."); return; }
            // Codes are compared trimmed and uppercased; the field allows up to 8 characters and
            // at least 4 are required here.
            string code = (codeField.value ?? "").Trim().ToUpperInvariant();
            if (code.Length < 4) { menuError.text = Loc.T("Enter the game code the host sent you."); return; }
            Remember();
            lobbyError.text = "";
            rejoining = false;
            // Saves the code and its deadline before joining, so the main menu can offer "Join
            // back" afterwards.
            RememberJoin(code);
            controller.JoinWithCode(nameField.value, code);
        }

        /// <summary>
        /// Re-reads the code because it may have expired since the button was drawn; with no code
        /// or no online service it returns without a message.
        /// </summary>
        void JoinBack()
        {
            menuError.text = "";
            string code = RejoinCode();
            if (controller.Online == null || code == null) return;
            Remember();
            lobbyError.text = "";
            // Marks this attempt as a rejoin, so its failure or refusal deletes the saved code.
            rejoining = true;
            controller.JoinWithCode(nameField.value, code);
        }

        static void RememberJoin(string code)
        {
            PlayerPrefs.SetString(RejoinCodeKey, code);
            // The deadline is now plus 10800 seconds, as absolute Unix time, so it holds across
            // restarts.
            PlayerPrefs.SetString(RejoinUntilKey, (System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + RejoinWindowSeconds).ToString());
            PlayerPrefs.Save();
        }

        static void ForgetJoin()
        {
            PlayerPrefs.DeleteKey(RejoinCodeKey);
            PlayerPrefs.DeleteKey(RejoinUntilKey);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns null for a code shorter than 4 characters, an unreadable deadline, or a deadline
        /// already passed. A missing deadline reads as "0", which is always in the past.
        /// </summary>
        static string RejoinCode()
        {
            string code = PlayerPrefs.GetString(RejoinCodeKey, "");
            if (code.Length < 4) return null;
            if (!long.TryParse(PlayerPrefs.GetString(RejoinUntilKey, "0"), out long until)) return null;
            return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() < until ? code : null;
        }

        // The host starts the game with the lobby's players plus the chosen number of bots.
        void StartOnline()
        {
            // Counts the lobby's names, or 1 when the client or its list is absent. For example, 3
            // names and a slider at 2 ask for 5 seats. A null message from Unpack leaves the error
            // empty.
            int players = System.Math.Max(1, controller.Online?.Client?.LobbyNames?.Count ?? 1);
            lobbyError.text = Loc.Unpack(controller.HostStartGame(players + botCount.value)) ?? "";
        }

        // ---- lobby ------------------------------------------------------------------------------------
        void RefreshLobby()
        {
            // Called only from Refresh while controller.InLobby is true.
            var o = controller.Online;
            var remote = o.Client;
            // With no client yet, both flags are false, so a joining player sees "Connecting…".
            bool welcomed = remote != null && remote.Welcomed && !remote.HostLost;
            bool failed = remote != null && remote.HostLost;
            if (rejoining)
            {
                if (failed || remote?.RefusedReason != null) { ForgetJoin(); rejoining = false; }   // no saved game → don't offer it again
            }
            // Title priority: hosting comes first, then failure, then welcome, and otherwise still
            // connecting.
            UiKit.SetLabel(lobbyTitle, o.IsHost ? "You're hosting" : failed ? "Connection failed"
                                        : welcomed ? "Connected to the host" : "Connecting…");
            // Later assignments win: a refusal replaces the service status, and the 3-second
            // clipboard message replaces both.
            string status = o.Status;
            if (remote?.RefusedReason != null) status = "Refused: " + remote.RefusedReason;
            if (Time.unscaledTime < copiedUntil) status = "The code is on your clipboard – send it to your friends.";
            UiKit.SetLabel(lobbyStatus, status);

            // The host's join code, right under the title, with a copy button: hosts hand out the
            // short code, friends use Join Game.
            bool showCode = o.IsHost && o.JoinCode != null;
            UiKit.Show(lobbyCodeRow, showCode);
            UiKit.Show(steamRow, showCode && FriendInvites.Current != null && FriendInvites.Current.CanInvite);
            if (showCode) UiKit.SetLabel(lobbyCode, o.JoinCode);

            var names = remote?.LobbyNames;
            // Names are joined with "|" before hashing, so only a changed list rebuilds the
            // labels; no list hashes to 0.
            int hash = names == null ? 0 : string.Join("|", names).GetHashCode();
            if (hash != shownLobbyHash)
            {
                shownLobbyHash = hash;
                lobbyPlayers.Clear();
                if (names != null) foreach (var n in names) lobbyPlayers.Add(UiKit.Text("•  " + n, "dc-text"));
            }
            UiKit.Show(hostControls, o.IsHost);
            UiKit.Show(lobbyWaiting, !o.IsHost && welcomed);
            if (o.IsHost)
            {
                int humans = Mathf.Max(1, names?.Count ?? 1);
                // The minimum table is 4 in Roles mode and GameConfig's minimum in Free-for-all.
                int floorSeats = controller.FreeForAll ? GameConfig.FreeForAllMinPlayers : 4;
                // Example with 2 humans in Roles mode and 7 seats: floor = 4 − 2 = 2 and top =
                // max(2, 7 − 2) = 5. Max(floor, …) keeps top from dropping below floor, and Max(0,
                // …) keeps floor from going negative when humans already fill the minimum.
                int floor = Mathf.Max(0, floorSeats - humans), top = Mathf.Max(floor, controller.SeatCount - humans);
                // In Team duel the range collapses to one value: with 6 fixed players and 2
                // humans, floor = top = 4.
                if (controller.TeamDuel) floor = top = Mathf.Max(0, GameConfig.TeamDuelPlayers - humans);     // 3v3 is the fixed size
                // The range is reset only when it changes, and the saved preference is clamped
                // into it. SetValueWithoutNotify keeps that clamp from firing the value-changed callback,
                // so the player's own preferred bot count stays stored even while the current
                // lobby can't fit it.
                if (botCount.lowValue != floor || botCount.highValue != top)
                {
                    botCount.lowValue = floor;
                    botCount.highValue = top;
                    botCount.SetValueWithoutNotify(Mathf.Clamp(PlayerPrefs.GetInt(OnlineBotsKey, 2), floor, top));
                }
                // The slider value is read after any clamp, so the label matches what StartOnline
                // will request.
                int bots = botCount.value;
                // Example: Free-for-all with 3 humans and 2 bots reads "Free-for-all · Bots: 2
                // bots (5 players at the table)".
                UiKit.SetLabel(playerCountLabel, (controller.FreeForAll ? Loc.T("Free-for-all") + " · " :
                                   controller.TeamDuel ? Loc.T("Team duel") + " · " : "") +
                    Loc.F(bots == 1 ? "Bots: {0} bot ({1} players at the table)" : "Bots: {0} bots ({1} players at the table)", bots, humans + bots));
            }
        }

        // ---- helpers ------------------------------------------------------------------------------
        void Remember()
        {
            // A null name is saved as "Player". The address is saved on every start path,
            // including hosting and single player.
            PlayerPrefs.SetString(NameKey, nameField.value ?? "Player");
            PlayerPrefs.SetString(AddressKey, addressField.value ?? "");
        }
    }
}
