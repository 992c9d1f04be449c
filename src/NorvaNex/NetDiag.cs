using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NorvaNex
{
    /// <summary>Запросы к сайту провайдера, пинг, трассировка и лог пинга.</summary>
    internal static class NetDiag
    {
        public class InetStatus
        {
            /// <summary>"on", "off", "auth_error", "unknown" или "error".</summary>
            public string State = "unknown";
            public string Text = "";
        }

        public class TraceHop
        {
            public int Hop;
            public string Address = "*";
            public int Sent;
            public int Recv;
            public long BestMs = -1;
            public long WorstMs = -1;
            public long TotalMs;
        }

        public static string ExeDir()
        {
            return Path.GetDirectoryName(Application.ExecutablePath);
        }

        public static string LogPath()
        {
            return Path.Combine(ExeDir(), AppConsts.PingLogFile);
        }

        /// <summary>Номер абонента: последняя часть полного IPv4 или номер как введён.</summary>
        public static string NormalizeIp(string ip)
        {
            string s = (ip ?? "").Trim();
            string[] parts = s.Split('.');
            IPAddress a;
            if (parts.Length == 4 && IPAddress.TryParse(s, out a)) return parts[3];
            return s;
        }

        /// <summary>
        /// Разбирает строку абонента: "Иванов [Ленина 1] 01.09.2026-01.10.2026" или "… ∞".
        /// </summary>
        public static CabinetInfo ParseCabinetRaw(string raw)
        {
            CabinetInfo c = new CabinetInfo();
            c.Raw = (raw ?? "").Trim();
            MatchCollection ms = Regex.Matches(c.Raw, @"\d{2}\.\d{2}\.\d{4}|∞");
            if (ms.Count == 0) return c;
            c.Name = c.Raw.Substring(0, ms[0].Index).Trim();
            c.To = ms[ms.Count - 1].Value;
            DateTime to;
            if (DateTime.TryParseExact(c.To, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out to))
                c.DaysLeft = (int)(to - DateTime.Today).TotalDays;
            return c;
        }

        public static CabinetInfo FetchCabinetInfo(string site, string ip)
        {
            try
            {
                string url = site.TrimEnd('/') + "/cabinet_info.php?ip=" + Uri.EscapeDataString(ip);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 15000;
                using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
                    return ParseCabinetRaw(StripHtml(sr.ReadToEnd()));
            }
            catch (Exception ex)
            {
                CabinetInfo c = new CabinetInfo();
                c.Raw = "Ошибка запроса: " + ex.Message;
                return c;
            }
        }

        /// <summary>
        /// Статус интернета абонента. Ответ с ошибкой HTTP (403 при неверном пароле) тоже
        /// разбирается: его тело — JSON с сообщением сайта.
        /// </summary>
        public static string FetchInetStatus(string site, string ip, string pass, out string state)
        {
            string body;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes("user=" + Uri.EscapeDataString(ip) + "&pass=" + Uri.EscapeDataString(pass));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(site.TrimEnd('/') + "/inet_status.php");
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = data.Length;
                req.Timeout = 15000;
                using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                HttpWebResponse rsp;
                try { rsp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex)
                {
                    rsp = wex.Response as HttpWebResponse;
                    if (rsp == null) throw;
                }
                using (rsp)
                using (StreamReader sr = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
                    body = sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                state = "error";
                return "Ошибка запроса: " + ex.Message;
            }
            InetStatus st = ParseInetStatusJson(body);
            state = st.State;
            return st.Text;
        }

        public static InetStatus ParseInetStatusJson(string body)
        {
            InetStatus st = new InetStatus();
            body = body ?? "";
            Match msg = Regex.Match(body, "\"message\"\\s*:\\s*\"([^\"]*)\"");
            if (!Regex.IsMatch(body, "\"ok\"\\s*:\\s*true"))
            {
                st.State = "auth_error";
                st.Text = msg.Success ? Regex.Unescape(msg.Groups[1].Value) : "";
                return st;
            }
            Match html = Regex.Match(body, "\"html\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            st.Text = html.Success ? StripHtml(Regex.Unescape(html.Groups[1].Value)) : "";
            string low = st.Text.ToLowerInvariant();
            if (low.Contains("выключен") || low.Contains("отключен")) st.State = "off";
            else if (low.Contains("включен")) st.State = "on";
            return st;
        }

        public static string StripHtml(string html)
        {
            string s = Regex.Replace(html ?? "", "<[^>]*>", " ");
            s = WebUtility.HtmlDecode(s);
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>Время ответа в мс или null, если ответа нет.</summary>
        public static int? PingHost(string host, int timeoutMs)
        {
            try
            {
                using (Ping p = new Ping())
                {
                    PingReply r = p.Send(host, timeoutMs);
                    if (r.Status == IPStatus.Success) return (int)r.RoundtripTime;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Трассировка: probes пингов на каждый TTL до ответа самого узла.</summary>
        public static List<TraceHop> TraceRoute(string host, int maxHops, int timeoutMs, int probes)
        {
            List<TraceHop> hops = new List<TraceHop>();
            IPAddress target;
            try
            {
                if (!IPAddress.TryParse(host, out target)) target = Dns.GetHostAddresses(host)[0];
            }
            catch { return hops; }
            byte[] payload = new byte[32];
            using (Ping ping = new Ping())
            {
                for (int ttl = 1; ttl <= maxHops; ttl++)
                {
                    TraceHop hop = new TraceHop();
                    hop.Hop = ttl;
                    bool reached = false;
                    for (int i = 0; i < probes; i++)
                    {
                        hop.Sent++;
                        PingReply r;
                        try { r = ping.Send(target, timeoutMs, payload, new PingOptions(ttl, true)); }
                        catch { continue; }
                        if (r.Status != IPStatus.Success && r.Status != IPStatus.TtlExpired) continue;
                        if (r.Address != null) hop.Address = r.Address.ToString();
                        hop.Recv++;
                        hop.TotalMs += r.RoundtripTime;
                        if (hop.BestMs < 0 || r.RoundtripTime < hop.BestMs) hop.BestMs = r.RoundtripTime;
                        if (r.RoundtripTime > hop.WorstMs) hop.WorstMs = r.RoundtripTime;
                        if (r.Status == IPStatus.Success) reached = true;
                    }
                    hops.Add(hop);
                    if (reached) break;
                }
            }
            return hops;
        }

        /// <summary>Строка хопа: "1. 127.0.0.1  loss 0% (2/2)  avg 0 best 0 worst 0 ms".</summary>
        public static string FormatTraceLine(TraceHop hop)
        {
            int loss = hop.Sent > 0 ? (hop.Sent - hop.Recv) * 100 / hop.Sent : 100;
            string s = hop.Hop + ". " + hop.Address + "  loss " + loss + "% (" + hop.Recv + "/" + hop.Sent + ")";
            if (hop.Recv > 0)
                s += "  avg " + (hop.TotalMs / hop.Recv) + " best " + hop.BestMs + " worst " + hop.WorstMs + " ms";
            return s;
        }

        /// <summary>Пишет в лог пинга строку "дата-время, узел, мс" (или timeout).</summary>
        public static void LogPingLine(string node, int? ms)
        {
            string line = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ", " + node + ", " + (ms.HasValue ? ms.Value.ToString() : "timeout") + "\r\n";
            try { File.AppendAllText(LogPath(), line, new UTF8Encoding(false)); }
            catch { }
        }
    }
}
