/*
 * Reads command-line flags one frame after startup and turns them into GameController calls, for
 * manual launches and scripted playtests. Flags that tune bots, clocks, the guide, profiles and
 * gestures are applied first. Then at most one way in is taken, checked in this order: relay host,
 * join code, port host, offline, address join. Helper coroutines wait for connected players or a
 * chosen character before acting. Update logs each game over once per GameNumber, spends the
 * rematch count and can quit the application.
 */
using System.Collections;
using System.Globalization;
using QuaviVex.Core;
using QuaviVex.Core.Net;
using UnityEngine;
using QuaviVex.Presentation.UI;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Command-line entry points, for people AND for automated playtests:
    ///
    ///   QuaviVex.exe -dcName &lt;name&gt; -dcHost 7777
    ///   QuaviVex.exe -dcName &lt;name&gt; -dcJoin 127.0.0.1:7777
    ///
    /// Arguments are read one frame after startup.
    /// </summary>
    public class LaunchArgs : MonoBehaviour
    {
        [SerializeField]
        private GameController controller;

        /// <summary>
        /// The GameNumber whose game over was already logged, so the check in Update fires once per
        /// game.
        /// </summary>
        private int loggedGame = -1;
        [SerializeField]
        private AutoPilot autoPilot;

        /// <summary>
        /// Set by -dcQuitOnGameOver. It also makes a lost host connection quit the app.
        /// </summary>
        private bool quitOnGameOver;
        /// <summary>
        /// Latches once a quit is scheduled, so Update neither schedules another quit nor logs
        /// further games.
        /// </summary>
        private bool quitting;
        /// <summary>
        /// Rematches still to run. Each logged game over spends one, and quitting is considered
        /// only after none remain.
        /// </summary>
        private int rematchesLeft;

        private IEnumerator Start()
        {
            // One frame: let every Awake run.
            yield return null;

            // Flags are matched by exact token anywhere in the list, and a value is the token
            // right after its flag.
            string[] args = System.Environment.GetCommandLineArgs();
            string name = Arg(args, "-dcName") ?? "Player";

            // Autoplay is switched on only when the flag is present; without it, the autopilot is
            // turned off.
            autoPilot.Active = Has(args, "-dcAutoplay");

            quitOnGameOver = Has(args, "-dcQuitOnGameOver");

            // int.TryParse fails on a missing value (null), leaving the count at zero.
            if (int.TryParse(Arg(args, "-dcRematches"), out int rematch))
                rematchesLeft = rematch;


            // With the invariant culture, a value such as 0.5 parses the same under any system
            // locale. The controller then floors it at 0.1 seconds.
            if (float.TryParse(Arg(args, "-dcBotDelay"), NumberStyles.Float, CultureInfo.InvariantCulture, out float delay))
            {
                controller.BotDelay = delay;
            }

            // Testing console clocks.
            if (float.TryParse(Arg(args, "-dcTurnSeconds"), out float t)) GameController.OnlineTurnSeconds = t;
            if (float.TryParse(Arg(args, "-dcResponseSeconds"), out float r)) GameController.OnlineResponseSeconds = r;
            if (float.TryParse(Arg(args, "-dcChoiceSeconds"), out float c)) GameController.OnlineChoiceSeconds = c;

            // After the seat is dealt, one gesture.
            if (Has(args, "-dcSayHello"))
                StartCoroutine(SayHelloWhenSeated());

            // Open the opening tutorial on a specific lesson (1-based), for reviewing.
            if (int.TryParse(Arg(args, "-dcGuide"), out int guide))
            {
                GameUi ui = Object.FindAnyObjectByType<GameUi>();
                // The flag is 1-based, so -dcGuide 1 opens lesson index 0. Nothing happens if no
                // GameUi is in the scene.
                ui?.OpenGuideLesson(guide - 1);
            }

            // A dev profile used for the other players this client sees.
            string devLook = Arg(args, "-dcDevLook");
            if (devLook != null)
            {
                PlayerProfile.DevOverride = PlayerProfile.ParseDev(devLook);
                Debug.Log($"[QuaviVex] Dev profile for others: {PlayerProfile.DevOverride.Fingerprint()}");
            }

            string hostPort = Arg(args, "-dcHost");
            string joinAddress = Arg(args, "-dcJoin");
            string joinCode = Arg(args, "-dcJoinCode");

            // Relay hosting wins over every other way in. The port host branch runs only if its
            // value parses as a ushort, so a bad port falls through to the later branches.
            if (Has(args, "-dcHostCode"))
            {
                Debug.Log($"[QuaviVex] Hosting through Unity Relay as {name}");
                controller.HostWithCode(name);
                if (int.TryParse(Arg(args, "-dcStartWith"), out int humans))
                {
                    // Without -dcPlayers the game is dealt for five players, and HostStartGame
                    // later caps that at the seat count.
                    int target = int.TryParse(Arg(args, "-dcPlayers"), out int p) ? p : 5;
                    StartCoroutine(StartWhenSeated(humans, target));
                }
            }
            else if (joinCode != null)
            {
                Debug.Log($"[QuaviVex] Joining code {joinCode} as {name}");
                controller.JoinWithCode(name, joinCode);
            }
            else if (hostPort != null && ushort.TryParse(hostPort, out ushort port))
            {
                Debug.Log($"[QuaviVex] Hosting on {port} as {name}");
                controller.StartHosting(name, port);

                // Testing only: start when enough humans have joined.
                if (int.TryParse(Arg(args, "-dcStartWith"), out int humans))
                {
                    int target = int.TryParse(Arg(args, "-dcPlayers"), out int p) ? p : 5;
                    StartCoroutine(StartWhenSeated(humans, target));
                }
            }
            else if (Has(args, "-dcOffline"))
            {
                string mode = Arg(args, "-dcMode");
                // Only these three names pin the variant. The name roles sets an override that
                // makes both team duel and free-for-all read false. Any other value leaves the
                // saved choice in place.
                if (mode == "roles" || mode == "ffa" || mode == "team")
                    GameController.ModeOverride = mode;

                if (int.TryParse(Arg(args, "-dcPlayers"), out int players))
                    GameController.PlayersOverride = Mathf.Clamp(players, 3, 7);

                Debug.Log($"[QuaviVex] Offline game from the command line (mode {mode ?? "saved"}, players {(GameController.PlayersOverride > 0 ? GameController.PlayersOverride.ToString() : "saved")})");
                controller.StartOffline();
            }
            else if (joinAddress != null)
            {
                string[] split = joinAddress.Split(':');
                ushort joinPort = split.Length > 1 && ushort.TryParse(split[1], out ushort p) ? p : (ushort)7777;
                Debug.Log($"[QuaviVex] Joining {split[0]}:{joinPort} as {name}");
                controller.Join(name, split[0], joinPort);
            }
        }

        /// <summary>Testing only: start the game once N humans are connected, after a settle delay.</summary>
        private IEnumerator StartWhenSeated(int humans, int total)
        {
            // Polls once per frame while still hosting. If hosting stops, the loop ends early and
            // the start attempt below reports that error.
            while (controller.Online?.Host != null)
            {
                int connected = 0;
                foreach (HostSession.Member m in controller.Online.Host.Members)
                {
                    if (m.Connected) connected++;
                }

                // Only members still connected are counted, so someone who joined and then dropped
                // does not start the game.
                if (connected >= humans) break;
                yield return null;
            }

            // After the count is reached, waits one second before dealing, then logs either the
            // deal or the host's error.
            yield return new WaitForSeconds(1.0f);
            string error = controller.HostStartGame(total);
            Debug.Log(error == null ? $"[QuaviVex] Game dealt for {total} players" : $"[QuaviVex] Could not start: {error}");
        }

        /// <summary>Testing only: once the first character is chosen, send the first gesture.</summary>
        private IEnumerator SayHelloWhenSeated()
        {
            // Waits until a view exists and the game has moved past character selection.
            while (controller.Session?.View == null || controller.Session.View.Phase == Phase.CharacterSelection)
            {
                yield return null;
            }

            yield return new WaitForSeconds(1.0f);
            EmoteDirector emotes = Object.FindAnyObjectByType<EmoteDirector>();
            // Reports false when no EmoteDirector exists or when SayLocal returns false.
            bool sent = emotes != null && emotes.SayLocal(EmoteDirector.Hello);
            Debug.Log($"[QuaviVex] Hello emote sent: {sent}");
        }

        private void Update()
        {
            // Only online sessions have a RemoteClient. Offline this stays null and the host-lost
            // check is skipped.
            RemoteClient connection = (controller.Session as NetGameSession)?.Client;
            if (quitOnGameOver && !quitting && connection != null && connection.HostLost)
            {
                quitting = true;
                Debug.Log("[QuaviVex] HOST LOST – the connection to the host is gone");
                StartCoroutine(QuitSoon());
                return;
            }

            PlayerView view = controller.Session?.View;
            // Proceeds only for a finished game with a result, and only once per GameNumber.
            if (quitting || view == null || view.Phase != Phase.GameOver || view.Result == null || loggedGame == controller.GameNumber)
            {
                return;
            }

            loggedGame = controller.GameNumber;
            Debug.Log($"[QuaviVex] GAME OVER #{controller.MatchesPlayed} seen by player {view.ViewerId} ({view.Self.Name}): {view.Result.WinningRole} – {view.Result.Reason}");

            // While rematches remain, each game over spends one and, if this side may rematch,
            // deals again after two seconds instead of quitting.
            if (rematchesLeft > 0)
            {
                rematchesLeft--;
                if (controller.CanRematch) StartCoroutine(RematchSoon());
                return;
            }

            if (quitOnGameOver)
            {
                quitting = true;
                StartCoroutine(QuitSoon());
            }
        }

        private IEnumerator RematchSoon()
        {
            yield return new WaitForSeconds(2f);
            string error = controller.Rematch();
            Debug.Log(error == null ? "[QuaviVex] Rematch dealt" : $"[QuaviVex] Rematch failed: {error}");
        }

        private IEnumerator QuitSoon()
        {
            yield return new WaitForSeconds(1f);
            // Returning to the menu shuts the online service down before the application quits.
            controller.ShowMenu();
            Application.Quit();
        }

        private static bool Has(string[] args, string key)
        {
            return System.Array.IndexOf(args, key) >= 0;
        }

        private static string Arg(string[] args, string key)
        {
            int i = System.Array.IndexOf(args, key);
            // A flag that is the last token has no value and reads as null, the same as a missing
            // flag.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }
}
