/*
 * Keeps a rolling buffer of recent Unity log lines, checks the player's report text, builds a JSON
 * body by hand and posts it with UnityWebRequest. Install resets the buffer and hooks OnLog into
 * Unity's log callback, so each logged message is formatted, shortened and queued, with the oldest
 * lines dropped first. Send runs Validate first, then gathers the player name, the Context text
 * and, if asked, RecentLog. It passes these to BuildJson, posts the body, and on completion turns
 * the server's answer into a message for the callback, reading fields with JsonValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using QuaviVex.Core;
using QuaviVex.Core.Net;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Player feedback: bug reports and suggestions are posted to the project's report endpoint.
    /// </summary>
    public static class BugReport
    {
        /// <summary>
        /// Bug is sent as "bug" and Suggestion as "enhancement" in the JSON type field.
        /// </summary>
        public enum Kind { Bug, Suggestion }

        public const string DefaultEndpoint = "https://reports.example/api/barrelsandbullets/reports";
        /// <summary>
        /// Validate checks these limits after trimming; DescriptionMax also decides whether
        /// BuildJson may append the context block.
        /// </summary>
        public const int TitleMin = 3, TitleMax = 200, DescriptionMax = 10000;
        /// <summary>
        /// LogMax caps both the buffered characters, counting one separator per line, and the log
        /// sent in a report; LogLinesKept caps the number of buffered lines.
        /// </summary>
        const int LogMax = 18000, LogLinesKept = 400;
        const int TimeoutSeconds = 25;

        /// <summary>
        /// Oldest lines sit at the front and are dropped first; recentLogChars tracks the total of
        /// line lengths plus one each, so trimming never rescans the queue.
        /// </summary>
        static readonly Queue<string> recentLog = new Queue<string>();
        static int recentLogChars;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Install()
        {
            // Clearing here drops anything left in the static buffer from an earlier run.
            recentLog.Clear();
            recentLogChars = 0;
            // Removing before adding keeps OnLog from being attached twice if Install runs again.
            Application.logMessageReceived -= OnLog;
            Application.logMessageReceived += OnLog;
        }

        static void OnLog(string message, string stackTrace, LogType type)
        {
            // Plain logs carry no type prefix; other types get the enum name, e.g. "Warning: " or
            // "Error: ", after the time stamp.
            string line = string.Format("[{0:HH:mm:ss}] {1}{2}", DateTime.Now,
                type == LogType.Log ? "" : type + ": ", message);
            if (type != LogType.Log)   // the stack top is the useful part for errors
            {
                // Only the first stack frame is kept; a null or empty trace adds no suffix.
                string top = (stackTrace ?? "").Split('\n')[0].Trim();
                if (top.Length > 0) line += "  @ " + top;
            }
            // A long line is cut to 400 characters plus an ellipsis, so one entry adds at most 402
            // to the count.
            if (line.Length > 400) line = line.Substring(0, 400) + "…";
            recentLog.Enqueue(line);
            recentLogChars += line.Length + 1;
            // Trims until both limits hold; at 401 lines the oldest is removed even when the
            // character total is still under LogMax.
            while (recentLog.Count > LogLinesKept || recentLogChars > LogMax)
                recentLogChars -= recentLog.Dequeue().Length + 1;
        }

        /// <summary>Test/override endpoint: <c>-dcReportUrl http://127.0.0.1:8770/api/barrelsandbullets/reports</c>.</summary>
        public static string Endpoint
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                // The bound stops one short of the end, so a trailing flag with no value is
                // ignored.
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "-dcReportUrl") return args[i + 1];
                return DefaultEndpoint;
            }
        }

        /// <summary>Validates the submitted text against the tracker's limits. Null when valid.</summary>
        public static string Validate(string title, string description)
        {
            // Null counts as empty, and trimming comes first, so a title of only spaces fails the
            // minimum length.
            title = (title ?? "").Trim();
            description = (description ?? "").Trim();
            if (title.Length < TitleMin) return Loc.F("The title needs at least {0} characters.", TitleMin);
            if (title.Length > TitleMax) return Loc.F("The title can have at most {0} characters.", TitleMax);
            // Trim removed edge newlines, so this only catches a line break inside the title.
            if (title.Contains("\n")) return Loc.T("The title must be a single line.", true);
            if (description.Length < 1) return Loc.T("Describe what happened.", true);
            if (description.Length > DescriptionMax) return Loc.F("The description can have at most {0} characters.", DescriptionMax);
            return null;
        }

        /// <summary>
        /// Turns CR and LF into spaces, trims, then truncates to max characters.
        /// </summary>
        static string Single(string s, int max)
        {
            s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>JSON body for POST /api/barrelsandbullets/reports (hand-serialized: no codecs on the client).</summary>
        public static string BuildJson(Kind kind, string title, string description, string context,
                                       string playerName, string log)
        {
            // Sizing for the log up front lets the largest field fit without regrowth.
            var sb = new StringBuilder(256 + (log?.Length ?? 0));
            sb.Append('{');
            Field(sb, "type", kind == Kind.Bug ? "bug" : "enhancement");
            sb.Append(',');
            Field(sb, "title", (title ?? "").Trim());
            sb.Append(',');
            string desc = (description ?? "").Trim();
            // The context is added whole or not at all: if description, context and separator
            // allowance exceed DescriptionMax, the context is dropped.
            if (!string.IsNullOrEmpty(context) && desc.Length + context.Length + 8 <= DescriptionMax)
                desc += "\n\n---\n" + context;
            Field(sb, "description", desc);
            sb.Append(',');
            Field(sb, "version", Single(Application.version + " (protocol " + NetCodec.ProtocolVersion + ", "
                                        + (Debug.isDebugBuild ? "dev" : "release") + ")", 100));
            sb.Append(',');
            Field(sb, "os", Single(SystemInfo.operatingSystem, 100));
            // playerName and log are optional, so each writes its own leading comma only when
            // present.
            if (!string.IsNullOrWhiteSpace(playerName)) { sb.Append(','); Field(sb, "playerName", Single(playerName, 100)); }
            if (!string.IsNullOrEmpty(log))
            {
                // Keeps the newest end of the log; a 20000-character log loses its first 2000
                // characters.
                if (log.Length > LogMax) log = log.Substring(log.Length - LogMax);
                sb.Append(','); Field(sb, "log", log);
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>Escaped JSON string, ASCII-safe.</summary>
        static void Field(StringBuilder sb, string name, string value)
        {
            // The name is written as given; only the value goes through the escaping below.
            sb.Append('"').Append(name).Append("\":\"");
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>Context block appended to the description: machine, game state, build.</summary>
        public static string Context(GameController controller)
        {
            var sb = new StringBuilder();
            // The machine line is written even when controller is null.
            sb.Append($"PC: {SystemInfo.graphicsDeviceName} · {SystemInfo.systemMemorySize} MB RAM · {Screen.width}×{Screen.height}");
            if (controller != null)
            {
                string mode = controller.CurrentMode.ToString();
                // A null Online object reads as client.
                if (controller.CurrentMode == GameController.Mode.Online)
                    mode += (controller.Online?.IsHost ?? false) ? " (host)" : " (client)";
                sb.Append($"\nMode: {mode} · games this session: {controller.MatchesPlayed}");
                PlayerView v = controller.Session?.View;
                if (v != null)
                    sb.Append($"\nGame: {v.Players.Count} players · phase {v.Phase} · turn of seat {v.CurrentPlayer}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lines come out oldest first, joined by newlines.
        /// </summary>
        public static string RecentLog() => string.Join("\n", recentLog);

        /// <summary>
        /// Sends the report and calls back on the main thread: (success, message) – the tracker's
        /// reference number on success, a plain explanation otherwise.
        /// </summary>
        public static void Send(Kind kind, string title, string description, bool attachLog,
                                GameController controller, Action<bool, string> done)
        {
            // Invalid text calls done at once and sends nothing.
            string invalid = Validate(title, description);
            if (invalid != null) { done(false, invalid); return; }
            string playerName = PlayerPrefs.GetString("dc.playerName", "");
            string body = BuildJson(kind, title, description, Context(controller), playerName,
                                    attachLog ? RecentLog() : null);
            var req = new UnityWebRequest(Endpoint, "POST")
            {
                uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = TimeoutSeconds
            };
            req.SetRequestHeader("Content-Type", "application/json");
            // The handler always disposes the request in finally, even if done throws.
            req.SendWebRequest().completed += _ =>
            {
                try
                {
                    long code = req.responseCode;
                    string text = req.downloadHandler?.text ?? "";
                    // Only 201 counts as success; the answer's "number" fills the message and is
                    // empty when missing.
                    if (code == 201)
                    {
                        string number = JsonValue(text, "number");
                        done(true, kind == Kind.Bug
                            ? Loc.F("Thanks! Bug report #{0} was sent to the developers.", number)
                            : Loc.F("Thanks! Suggestion #{0} was sent to the developers.", number));
                    }
                    else if (code == 0)
                        done(false, Loc.T("No answer from the report server – check your connection and try again later.", true));
                    else
                    {
                        // Any other status shows the server's "error" text, or the numeric status
                        // when there is none; code 0 means no HTTP answer arrived at all.
                        string error = JsonValue(text, "error");
                        done(false, string.IsNullOrEmpty(error) ? Loc.F("The report server answered {0} – try again later.", code) : error);
                    }
                }
                finally { req.Dispose(); }
            };
        }

        /// <summary>Minimal top-level JSON field reader for the tracker's small answers.</summary>
        public static string JsonValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // Takes the first quoted occurrence of the key anywhere in the text, compared
            // ordinally.
            int at = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (at < 0) return "";
            int colon = json.IndexOf(':', at);
            if (colon < 0) return "";
            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length) return "";
            // An unquoted value such as a number is read up to the next comma or closing brace.
            if (json[i] != '"')
            {
                // Number or bare token: read until the next delimiter.
                int end = i;
                while (end < json.Length && json[end] != ',' && json[end] != '}') end++;
                // For {"number": 42} this returns "42".
                return json.Substring(i, end - i).Trim();
            }
            var sb = new StringBuilder();
            i++;
            while (i < json.Length && json[i] != '"')
            {
                // After a backslash, n becomes a newline and u reads four hex digits; any other
                // escaped character is appended as itself, so \" yields a quote.
                if (json[i] == '\\' && i + 1 < json.Length)
                {
                    char e = json[++i];
                    if (e == 'n') sb.Append('\n');
                    else if (e == 'u' && i + 4 < json.Length
                             && int.TryParse(json.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber,
                                             System.Globalization.CultureInfo.InvariantCulture, out int cp))
                    { sb.Append((char)cp); i += 4; }
                    else sb.Append(e);
                }
                else sb.Append(json[i]);
                // Reading stops at the first unescaped quote; an unterminated string returns what
                // was read so far.
                i++;
            }
            return sb.ToString();
        }
    }
}
