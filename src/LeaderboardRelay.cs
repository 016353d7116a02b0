/*
 * Forwards run results printed by the game to a leaderboard website, keeping each one on disk
 * until the site accepts it. Capture picks tagged lines out of log output and hands their JSON to
 * Queue. Queue validates the JSON, stores it in the outbox as <run_id>.json and starts Send, which
 * posts the stored file and renames it to .json.sent once accepted. Retry feeds pending outbox
 * files and each line of the run-results file back through Queue. The inFlight set and the gate
 * lock, shared by Queue and Send, limit each id to one upload at a time and keep existence checks
 * and renames consistent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace KnoxActiv
{
    public sealed class LeaderboardRelay
    {
        /// <summary>
        /// Base folder that holds the outbox and from which the site address is re-read on every
        /// send.
        /// </summary>
        private readonly string home;
        private readonly string folder;
        private readonly Action<string> log;
        /// <summary>
        /// Ids whose upload has started but not finished; guarded by gate.
        /// </summary>
        private readonly HashSet<string> inFlight = new HashSet<string>();
        private readonly object gate = new object();

        public LeaderboardRelay(string root, Action<string> write)
        {
            home = root;
            folder = Path.Combine(root, "leaderboard-outbox");
            log = write;
        }

        /// <summary>
        /// Reads the address from leaderboard-url.txt under root, or falls back to a built-in one,
        /// and forces a trailing slash so relative paths resolve beneath it. It throws for
        /// addresses with credentials, a query or a fragment, or a scheme other than https; plain
        /// http is allowed only for loopback hosts.
        /// </summary>
        public static Uri Website(string root)
        {
            string definition = Path.Combine(root, "leaderboard-url.txt");
            string raw = File.Exists(definition)
                ? File.ReadAllText(definition).Trim()
                : "https://leaderboard.example/knox-activ/";
            Uri uri;
            if (!Uri.TryCreate(raw.TrimEnd('/') + "/", UriKind.Absolute, out uri) ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment) ||
                (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
            {
                throw new InvalidOperationException("L’adresse du classement doit être en HTTPS (ou localhost en HTTP).");
            }
            return uri;
        }

        public void Capture(string line)
        {
            const string marker = "[TI2_RUN_RESULT] ";
            int at = line.IndexOf(marker, StringComparison.Ordinal);
            if (at >= 0)
            {
                // Everything after the marker on the line is treated as the JSON payload.
                Queue(line.Substring(at + marker.Length).Trim());
            }
        }

        public void Queue(string json)
        {
            try
            {
                // Payloads over 16 KiB are dropped silently. So are messages without the expected
                // protocol value or without a run_id.
                if (json.Length > 16 * 1024)
                {
                    return;
                }
                var parser = new JavaScriptSerializer();
                var message = parser.Deserialize<Dictionary<string, object>>(json);
                if (!message.ContainsKey("protocol") ||
                    !object.Equals(message["protocol"], "ti2-run-v1") ||
                    !message.ContainsKey("run_id"))
                {
                    return;
                }
                string id = message["run_id"] as string;
                // The id becomes a file name, so it is limited to 16 to 100 letters, digits,
                // underscores and hyphens, which keeps dots and path separators out of it.
                if (id == null ||
                    !Regex.IsMatch(id, @"\A[a-zA-Z0-9_-]{16,100}\z"))
                {
                    return;
                }
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, id + ".json");
                // The checks and the write happen under the lock so they cannot interleave with a
                // rename in Send. An existing .json is left as it is, so a replay never overwrites
                // the stored payload.
                lock (gate)
                {
                    if (File.Exists(path + ".sent"))
                    {
                        return;
                    }
                    if (!File.Exists(path))
                    {
                        File.WriteAllText(path, json, new UTF8Encoding(false));
                    }
                    // A second Queue for an id that is already uploading stops here; a later Retry
                    // picks up the stored file.
                    if (!inFlight.Add(id))
                    {
                        return;
                    }
                }
                // Send is async void, so Queue returns as soon as the upload starts, and Send
                // catches and logs its own failures.
                Send(id, path);
            }
            catch (Exception ex)
            {
                log("[Knox Leaderboard] Rapport non envoyé : " + ex.Message);
            }
        }

        private async void Send(string id, string path)
        {
            try
            {
                // Resolves against the slash-terminated base, so /base/ gives
                // /base/api.php?action=submit. A changed url file takes effect on the next send.
                Uri endpoint = new Uri(Website(home), "api.php?action=submit");
                // Adds TLS 1.2 to the process-wide set of allowed protocols without removing the
                // others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    byte[] body = File.ReadAllBytes(path);
                    byte[] response =
                        await client.UploadDataTaskAsync(endpoint, "POST", body);
                    var serializer = new JavaScriptSerializer();
                    var json = Encoding.UTF8.GetString(response);
                    var message = serializer.Deserialize<Dictionary<string, object>>(json);
                    // Only a JSON reply with accepted set to boolean true counts. Anything else
                    // throws, which leaves the .json in place for a later retry.
                    if (!message.ContainsKey("accepted") ||
                        !object.Equals(message["accepted"], true))
                    {
                        throw new InvalidOperationException("Le site n’a pas accepté ce rapport.");
                    }
                    lock (gate)
                    {
                        // The rename marks the run as delivered, and Queue checks for that before
                        // sending again.
                        if (!File.Exists(path + ".sent"))
                            File.Move(path, path + ".sent");
                    }
                    log("[Knox Leaderboard] Extraction reçue par le site ; validation du propriétaire requise.");
                }
            }
            catch (Exception ex)
            {
                log("[Knox Leaderboard] Rapport conservé pour un prochain envoi : " + ex.Message);
            }
            finally
            {
                // Clearing the id in every outcome lets a later Queue or Retry send it again.
                lock (gate)
                {
                    inFlight.Remove(id);
                }
            }
        }

        /// <summary>
        /// Replays pending outbox files and each line of the run-results file, and Queue skips ids
        /// already marked .sent or currently uploading. An error while reading the folder or file
        /// ends the pass with one log line, while Queue handles bad entries on its own.
        /// </summary>
        public void Retry()
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    foreach (string path in Directory.GetFiles(folder, "*.json"))
                    {
                        Queue(File.ReadAllText(path));
                    }
                }
                string results = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Zomboid", "Lua", "KnoxActiv", "run-results.jsonl");
                if (File.Exists(results))
                {
                    foreach (string line in File.ReadLines(results))
                    {
                        Queue(line);
                    }
                }
            }
            catch (Exception ex)
            {
                log("[Knox Leaderboard] Réessai différé : " + ex.Message);
            }
        }
    }
}
