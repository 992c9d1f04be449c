// Stand-in for the provider's site (the cabinet site): a small local HTTP server that answers
// the requests NorvaNex makes to it (subscriber info, internet status, a login token for the
// cabinet) and serves its update files under /netdiag/, so the client can be run and tested
// without the real site.
//
//   mono CabinetSite.exe <port> [updates-folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CabinetSite
{
    internal static class Program
    {
        static string baseUrl;       // http://127.0.0.1:PORT/
        static string updatesDir;    // full path without a trailing separator, or null
        static string dataPath;      // subscribers.txt beside the exe
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>(); // token -> number

        static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || args.Length > 2 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono CabinetSite.exe <port> [updates-folder]");
                return 2;
            }
            if (args.Length == 2)
            {
                updatesDir = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
                if (!Directory.Exists(updatesDir + Path.DirectorySeparatorChar))
                {
                    Console.Error.WriteLine("no such folder: " + args[1]);
                    return 2;
                }
            }
            dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "subscribers.txt");
            try { Subscriber.Load(dataPath); } // fail at start, not at the first request, if the file is broken
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }

            baseUrl = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            try { listener.Start(); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cannot listen on " + baseUrl + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine("listening on " + baseUrl);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            int status;
            try { status = Route(ctx.Request, ctx.Response); }
            catch (Exception ex)
            {
                status = 500;
                Console.Error.WriteLine(ex);
                try { Text(ctx.Response, 500, ex.Message); } catch { }
            }
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + status);
            try { ctx.Response.Close(); } catch { }
        }

        static int Route(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string path = req.Url.AbsolutePath; // the query string (e.g. ?t=...) is not part of it
            bool get = req.HttpMethod == "GET", post = req.HttpMethod == "POST";
            if (get && path == "/cabinet_info.php") return CabinetInfo(req, resp);
            if (post && path == "/inet_status.php") return InetStatus(req, resp);
            if (post && path == "/cabinet_token.php") return CabinetToken(req, resp);
            if (get && path.StartsWith("/netdiag/")) return UpdateFile(path.Substring("/netdiag/".Length), resp);
            if (get && path == "/") return CabinetPage(req, resp);
            return Text(resp, 404, "Not found");
        }

        // GET /cabinet_info.php?ip=N -> "Name [Address] from-to", or a not-found line (still 200).
        static int CabinetInfo(HttpListenerRequest req, HttpListenerResponse resp)
        {
            Subscriber s;
            Subscriber.Load(dataPath).TryGetValue((req.QueryString["ip"] ?? "").Trim(), out s);
            return Text(resp, 200, s != null ? s.InfoLine() : "Абонент не найден");
        }

        // POST /inet_status.php user=&pass= -> {"ok":true,"html":"...включен/выключен..."};
        // 404 for an unknown number, 403 for a wrong password.
        static int InetStatus(HttpListenerRequest req, HttpListenerResponse resp)
        {
            Subscriber s;
            string error = Login(req, out s);
            if (s == null)
                return JsonReply(resp, error == WrongPass ? 403 : 404, "{\"ok\":false,\"message\":" + Json(error) + "}");
            string html = "<span>Интернет " + (s.InternetOn ? "включен" : "выключен") + "</span>";
            return JsonReply(resp, 200, "{\"ok\":true,\"html\":" + Json(html) + "}");
        }

        // POST /cabinet_token.php user=&pass= -> {"ok":true,"url":".../?auth_token=..."}.
        // Errors are answered with 200 too: the client reads the body only of a 2xx answer.
        static int CabinetToken(HttpListenerRequest req, HttpListenerResponse resp)
        {
            Subscriber s;
            string error = Login(req, out s);
            if (s == null)
                return JsonReply(resp, 200, "{\"ok\":false,\"message\":" + Json(error) + "}");
            byte[] raw = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(raw);
            string token = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
            lock (tokens) tokens[token] = s.Number;
            return JsonReply(resp, 200, "{\"ok\":true,\"url\":" + Json(baseUrl + "?auth_token=" + token) + "}");
        }

        // GET /?auth_token=... : the page the token URL opens in a browser.
        static int CabinetPage(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string number = null;
            string token = req.QueryString["auth_token"];
            if (token != null) lock (tokens) tokens.TryGetValue(token, out number);
            Subscriber s = null;
            if (number != null) Subscriber.Load(dataPath).TryGetValue(number, out s);
            string body = s == null
                ? "Личный кабинет: вход не выполнен"
                : "Личный кабинет: " + s.InfoLine() + ", интернет " + (s.InternetOn ? "включен" : "выключен");
            return Text(resp, 200, body);
        }

        // GET /netdiag/<file>: a file from the updates folder, or 404.
        static int UpdateFile(string rel, HttpListenerResponse resp)
        {
            if (updatesDir == null) return Text(resp, 404, "Not found");
            string full = Path.GetFullPath(Path.Combine(updatesDir, Uri.UnescapeDataString(rel)));
            if (!full.StartsWith(updatesDir + Path.DirectorySeparatorChar) || !File.Exists(full))
                return Text(resp, 404, "Not found");
            string type = full.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? "application/json; charset=utf-8" : "application/octet-stream";
            return Send(resp, 200, type, File.ReadAllBytes(full));
        }

        const string NotFound = "Абонент не найден.", WrongPass = "Неверный пароль.";

        // Checks the form's user and pass; returns null and the subscriber, or the error text.
        static string Login(HttpListenerRequest req, out Subscriber s)
        {
            Dictionary<string, string> form = ReadForm(req);
            string user, pass;
            form.TryGetValue("user", out user);
            form.TryGetValue("pass", out pass);
            if (!Subscriber.Load(dataPath).TryGetValue((user ?? "").Trim(), out s)) return NotFound;
            if (s.Password != pass) { s = null; return WrongPass; }
            return null;
        }

        // An application/x-www-form-urlencoded body, UTF-8.
        static Dictionary<string, string> ReadForm(HttpListenerRequest req)
        {
            string body;
            using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                form[WebUtility.UrlDecode(key)] = WebUtility.UrlDecode(value);
            }
            return form;
        }

        // A JSON string literal. Non-ASCII stays as is (UTF-8): the client's regexes do not decode \uXXXX.
        static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        static int Text(HttpListenerResponse resp, int status, string text)
        {
            return Send(resp, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        static int JsonReply(HttpListenerResponse resp, int status, string json)
        {
            return Send(resp, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        static int Send(HttpListenerResponse resp, int status, string type, byte[] data)
        {
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
            return status;
        }
    }
}
