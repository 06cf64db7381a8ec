// A small working replacement of the report server (not the real tracker): it takes the reports that
// BugReport.Send POSTs to /reports on 127.0.0.1, checks them against the limits
// BugReport.Validate states, stores each as N.json in a folder and answers 201 {"number": N} or
// 400 {"error": "…"}.
// Usage: ReportServer [port (8770)] [storeFolder (<temp>/QuaviVex-reports)]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace QuaviVex.ReportServer
{
    static class Program
    {
        const string Endpoint = "/reports";
        const int TitleMin = 3, TitleMax = 200, DescriptionMax = 10000, ShortMax = 100, LogMax = 18000;
        const int BodyMax = 1 << 20;
        static readonly string[] Types = { "bug", "enhancement" };

        static int Main(string[] args)
        {
            int port = 8770;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535))
            {
                Console.Error.WriteLine("Usage: ReportServer [port] [storeFolder]");
                return 2;
            }
            string store = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "QuaviVex-reports");
            Directory.CreateDirectory(store);
            int last = LastNumber(store);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Can't listen on 127.0.0.1:{port}: {e.Message}");
                return 1;
            }
            Console.WriteLine($"Report server on http://127.0.0.1:{port}{Endpoint} storing in {store} (next #{last + 1})");

            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (HttpListenerException) { return 0; }
                try { Handle(ctx, store, ref last); }
                catch (Exception e) { Console.WriteLine("Request failed: " + e.Message); }
                finally { ctx.Response.Close(); }
            }
        }

        /// <summary>The highest N among the N.json files already stored (0 when none).</summary>
        static int LastNumber(string store)
        {
            int last = 0;
            foreach (string f in Directory.GetFiles(store, "*.json"))
                if (int.TryParse(Path.GetFileNameWithoutExtension(f), NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                    last = Math.Max(last, n);
            return last;
        }

        static void Handle(HttpListenerContext ctx, string store, ref int last)
        {
            var req = ctx.Request;
            if (req.Url.AbsolutePath.TrimEnd('/') != Endpoint) { Answer(ctx, 404, "error", "No such endpoint: " + req.Url.AbsolutePath); return; }
            if (req.HttpMethod != "POST") { Answer(ctx, 405, "error", "Reports are sent with POST."); return; }

            var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = req.InputStream.Read(chunk, 0, chunk.Length)) > 0 && buffer.Length <= BodyMax) buffer.Write(chunk, 0, read);
            Dictionary<string, string> report = null;
            string error = buffer.Length > BodyMax ? "The report is too large." : Parse(buffer.ToArray(), out report);
            error ??= Check(report);
            if (error != null)
            {
                Console.WriteLine("Refused a report: " + error);
                Answer(ctx, 400, "error", error);
                return;
            }

            int number = last + 1;
            while (File.Exists(Path.Combine(store, number + ".json"))) number++;
            Save(Path.Combine(store, number + ".json"), number, report);
            last = number;
            report.TryGetValue("playerName", out string who);
            report.TryGetValue("log", out string log);
            Console.WriteLine($"Report #{number} ({report["type"]}) \"{report["title"].Trim()}\" from {(string.IsNullOrEmpty(who) ? "someone" : who)}: "
                + $"description {report["description"].Length} chars, log {log?.Length ?? 0} chars");
            Answer(ctx, 201, "number", number);
        }

        /// <summary>A JSON object whose values are all strings, or the reason it isn't.</summary>
        static string Parse(byte[] body, out Dictionary<string, string> report)
        {
            report = new Dictionary<string, string>();
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return "The report must be a JSON object.";
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.String) return $"The field \"{p.Name}\" must be a string.";
                    report[p.Name] = p.Value.GetString();
                }
                return null;
            }
            catch (JsonException) { return "The report is not valid JSON."; }
        }

        /// <summary>The tracker's checks, with the limits BugReport.Validate and BuildJson keep to.</summary>
        static string Check(Dictionary<string, string> r)
        {
            if (!r.TryGetValue("type", out string type) || Array.IndexOf(Types, type) < 0)
                return "The type must be one of: " + string.Join(", ", Types) + ".";
            string title = r.TryGetValue("title", out string t) ? t.Trim() : "";
            if (title.Length < TitleMin) return $"The title needs at least {TitleMin} characters.";
            if (title.Length > TitleMax) return $"The title can have at most {TitleMax} characters.";
            if (title.Contains('\n') || title.Contains('\r')) return "The title must be a single line.";
            string description = r.TryGetValue("description", out string d) ? d.Trim() : "";
            if (description.Length < 1) return "The description is missing.";
            if (description.Length > DescriptionMax) return $"The description can have at most {DescriptionMax} characters.";
            foreach (string key in new[] { "version", "os", "playerName" })
                if (r.TryGetValue(key, out string v) && v.Length > ShortMax) return $"The {key} can have at most {ShortMax} characters.";
            if (r.TryGetValue("log", out string log) && log.Length > LogMax) return $"The log can have at most {LogMax} characters.";
            return null;
        }

        static void Save(string path, int number, Dictionary<string, string> report)
        {
            using var stream = File.Create(path);
            using var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            w.WriteStartObject();
            w.WriteNumber("number", number);
            w.WriteString("received", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            foreach (var kv in report) w.WriteString(kv.Key, kv.Value);
            w.WriteEndObject();
        }

        static void Answer(HttpListenerContext ctx, int status, string key, object value)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object> { [key] = value }));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
