// Stand-in for the leaderboard website, which can't be had here: not the real site. It listens on
// http://localhost:<port>/, keeps in memory the run reports that LeaderboardRelay POSTs to
// api.php?action=submit, waiting for the owner's check, and lists their run ids on GET /.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace KnoxActiv.Stubs
{
    public sealed class LeaderboardSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        // Reports as received, keyed by run id, waiting for the owner's check.
        private readonly Dictionary<string, string> waiting = new Dictionary<string, string>();

        public LeaderboardSite(int port)
        {
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception) { context.Response.Abort(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            string reply, type = "application/json";
            if (request.HttpMethod == "POST" && path == "/api.php" && request.QueryString["action"] == "submit")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                reply = "{\"accepted\": " + (Keep(body) ? "true" : "false") + "}";
            }
            else if (request.HttpMethod == "GET" && path == "/")
            {
                type = "text/plain; charset=utf-8";
                lock (waiting) reply = "Extractions en attente de validation du propriétaire :\n" + string.Join("\n", waiting.Keys) + "\n";
            }
            else
            {
                context.Response.StatusCode = 404;
                reply = "";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private bool Keep(string body)
        {
            Dictionary<string, object> report;
            try { report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body); }
            catch (Exception) { return false; }
            object protocol, id;
            if (report == null || !report.TryGetValue("protocol", out protocol) || !object.Equals(protocol, "ti2-run-v1") ||
                !report.TryGetValue("run_id", out id) || !(id is string))
            {
                return false;
            }
            lock (waiting) waiting[(string)id] = body;
            return true;
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            new LeaderboardSite(port);
            Console.WriteLine("Site de classement (remplaçant) sur http://localhost:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
