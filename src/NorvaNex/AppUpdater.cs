/*
 * Checks a remote version file, downloads a replacement executable and swaps it in for the running
 * one. FetchRemote pulls a small JSON body, and ParseVersionJson extracts the version, url and
 * changelog from it with regular expressions. CompareVersions orders version strings so a caller
 * can compare them with CurrentVersion, and UpdateCheckAllowed limits how often background checks
 * run. DownloadExe writes to a .part file, checks its size and MZ header, then moves it into
 * place. The pending-file helpers record a downloaded version in the temp folder so it survives a
 * restart. ApplyUpdate starts the downloaded exe with --apply-update; in that new process
 * RunApplyUpdate waits for the old process to end, copies itself over the old path and relaunches
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NorvaNex
{
    internal static class AppUpdater
    {
        public const string CurrentVersion = AppConsts.Version;

        /// <summary>
        /// Fields default to empty strings, so a failed fetch or a missing JSON key yields empty
        /// values rather than null.
        /// </summary>
        public class RemoteInfo
        {
            public string Version = "";
            public string Url = "";
            public string Changelog = "";
        }

        // Сравнение версий "N.N[.N[.N]]"; <0 — a старее, 0 — равны, >0 — a новее.
        public static int CompareVersions(string a, string b)
        {
            // Missing trailing parts count as 0, so "1.2" equals "1.2.0". Parts compare as
            // numbers: "1.10" against "1.9" compares 10 with 9 and returns 1.
            int[] pa = ParseParts(a);
            int[] pb = ParseParts(b);
            int n = pa.Length > pb.Length ? pa.Length : pb.Length;
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va != vb)
                {
                    return va < vb ? -1 : 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Drops a leading v or V, splits on dots and keeps only the leading digits of each part.
        /// For example, "2.3beta" gives [2,3], and a part with no leading digits gives 0. A null
        /// string gives an empty array, which CompareVersions treats as all zeros.
        /// </summary>
        private static int[] ParseParts(string v)
        {
            var list = new System.Collections.Generic.List<int>();
            if (v == null)
            {
                return list.ToArray();
            }
            string s = v.Trim();
            if (s.StartsWith("v") || s.StartsWith("V"))
            {
                s = s.Substring(1);
            }
            foreach (string part in s.Split('.'))
            {
                int num = 0;
                int k = 0;
                while (k < part.Length && char.IsDigit(part[k]))
                {
                    num = num * 10 + (part[k] - '0');
                    k++;
                }
                list.Add(num);
                if (list.Count >= 4)
                {
                    break;
                }
            }
            return list.ToArray();
        }

        // Версия из текста: первая непустая строка вида "v1.0.0" / "1.0.0".
        public static string ExtractVersion(string body)
        {
            if (body == null)
            {
                return "";
            }
            // Splitting on CR and LF separately leaves empty entries for CRLF line ends, which the
            // empty-line check skips.
            string[] lines = body.Split('\r', '\n');
            foreach (string line in lines)
            {
                string s = line.Trim();
                if (s.Length == 0)
                {
                    continue;
                }
                if (s.StartsWith("v") || s.StartsWith("V"))
                {
                    s = s.Substring(1).Trim();
                }
                // Only the first non-empty line is examined: every path below returns, so later
                // lines are never tried. A valid line has two to four dot-separated groups of one
                // to four digits. For example, "v1.0.12" returns "1.0.12" without its prefix,
                // while "1.0-beta" returns empty.
                string[] parts = s.Split('.');
                if (parts.Length < 2 || parts.Length > 4)
                {
                    return "";
                }
                bool ok = true;
                foreach (string p in parts)
                {
                    if (p.Length == 0 || p.Length > 4)
                    {
                        ok = false;
                        break;
                    }
                    foreach (char c in p)
                    {
                        if (!char.IsDigit(c))
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (!ok)
                    {
                        break;
                    }
                }
                return ok ? s : "";
            }
            return "";
        }

        // Троттлинг проверок: ручная всегда, фоновая — не чаще раза в минуту.
        public static bool UpdateCheckAllowed(DateTime lastUtc, DateTime nowUtc, bool force)
        {
            // A manual check bypasses the throttle, and a last time of DateTime.MinValue means no
            // check has happened yet.
            if (force)
            {
                return true;
            }
            if (lastUtc == DateTime.MinValue)
            {
                return true;
            }
            try
            {
                // 59 seconds since the last check gives false and 60 gives true. A last time later
                // than now gives a negative span and so blocks. Any exception from the arithmetic
                // is treated as allowed.
                return (nowUtc - lastUtc).TotalSeconds >= 60;
            }
            catch
            {
                return true;
            }
        }

        // Простой разбор version.json (строковый поиск).
        public static RemoteInfo ParseVersionJson(string body)
        {
            var r = new RemoteInfo();
            try
            {
                // Only the first 8000 characters are searched. A null body makes Regex.Match
                // throw; the empty catch absorbs this, so every field stays empty.
                if (body != null && body.Length > 8000)
                {
                    body = body.Substring(0, 8000);
                }
                // Each pattern takes the first occurrence of the quoted key anywhere in the text
                // and captures up to the next double quote, with no unescaping. A key missing from
                // the body leaves its field empty.
                Match m = Regex.Match(body, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success)
                {
                    r.Version = m.Groups[1].Value.Trim();
                }
                m = Regex.Match(body, "\"url\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success)
                {
                    r.Url = m.Groups[1].Value.Trim();
                }
                m = Regex.Match(body, "\"changelog\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success)
                {
                    r.Changelog = m.Groups[1].Value.Trim();
                }
            }
            catch
            {
            }
            return r;
        }

        // Скачивает version.json; параметр t=... обходит кэш.
        public static RemoteInfo FetchRemote(string versionUrl)
        {
            try
            {
                // Sets the process-wide protocol to TLS 1.2; if setting it fails, the failure is
                // ignored.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                // Appends t= and the current UTC ticks, using & or ? depending on whether the URL
                // already has a query. Each request URL therefore differs, so cached copies are
                // not reused.
                string url = versionUrl + (versionUrl.IndexOf('?') >= 0 ? "&" : "?")
                    + "t=" + DateTime.UtcNow.Ticks.ToString();
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // The timeout is 15 seconds. Network failures, HTTP error statuses and read errors
                // all land in the catch and return an empty RemoteInfo, so callers never get an
                // exception from this method.
                req.Timeout = 15000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    return ParseVersionJson(body);
                }
            }
            catch
            {
                return new RemoteInfo();
            }
        }

        // Скачивает exeUrl в destPath через временный файл + проверка.
        public static void DownloadExe(string exeUrl, string destPath)
        {
            // Unlike FetchRemote, this method lets request, write and move errors reach the
            // caller. Only the size and header checks delete the temporary file themselves.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            string url = exeUrl + (exeUrl.IndexOf('?') >= 0 ? "&" : "?")
                + "t=" + DateTime.UtcNow.Ticks.ToString();
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 120000;
            // The download goes to destPath plus .part, so a partial or rejected file never
            // occupies destPath. A leftover .part file from an earlier attempt is removed first.
            string tempPath = destPath + ".part";
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            {
                // Reads in 64 KB blocks and throws once more than 20 MB (20,971,520 bytes) has
                // been written. The partial .part file that stays behind is removed at the start
                // of the next call.
                var buf = new byte[65536];
                int got;
                long total = 0;
                while ((got = s.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, got);
                    total += got;
                    if (total > 20L * 1024 * 1024)
                    {
                        throw new Exception("файл слишком большой");
                    }
                }
            }
            var fi = new FileInfo(tempPath);
            // Files smaller than 100 KB (102,400 bytes) are deleted and rejected.
            if (!fi.Exists || fi.Length < 100 * 1024)
            {
                try { File.Delete(tempPath); } catch { }
                throw new Exception("скачанный файл слишком маленький");
            }
            using (var chk = new FileStream(tempPath, FileMode.Open, FileAccess.Read))
            {
                // The first two bytes must be the MZ signature that starts Windows executables.
                if (chk.ReadByte() != 'M' || chk.ReadByte() != 'Z')
                {
                    try { File.Delete(tempPath); } catch { }
                    throw new Exception("скачанный файл — не программа");
                }
            }
            try
            {
                // The old destination is removed first because the two-argument File.Move does not
                // overwrite. If that delete fails, Move throws to the caller.
                if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }
            }
            catch
            {
            }
            File.Move(tempPath, destPath);
        }

        // Состояние "Загружено ожидает применения" — чтобы после перезапуска не качать снова.
        private static string PendingPath()
        {
            try
            {
                return Path.Combine(Path.GetTempPath(), "norvanex_update_pending.txt");
            }
            catch
            {
                return "";
            }
        }

        public static void WritePending(string version)
        {
            try
            {
                string p = PendingPath();
                if (p.Length > 0)
                {
                    // Written as UTF-8 without a byte-order mark, with null stored as an empty
                    // file. Errors are swallowed, so a failed write only loses the pending state.
                    File.WriteAllText(p, version == null ? "" : version, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }

        public static string ReadPending()
        {
            try
            {
                string p = PendingPath();
                if (p.Length > 0 && File.Exists(p))
                {
                    // Trimmed, so a trailing newline does not affect a version comparison. A
                    // missing file or read error gives an empty string.
                    string v = File.ReadAllText(p, Encoding.UTF8);
                    return v == null ? "" : v.Trim();
                }
            }
            catch
            {
            }
            return "";
        }

        public static void ClearPending()
        {
            try
            {
                string p = PendingPath();
                if (p.Length > 0 && File.Exists(p))
                {
                    File.Delete(p);
                }
            }
            catch
            {
            }
        }

        // Версия exe по выводу его запуска с ключом --version.
        public static string TryGetExeVersion(string path)
        {
            try
            {
                // Runs the executable hidden with --version and captured output, waits up to 10
                // seconds and kills it on timeout. The version is the first whitespace-separated
                // token after a fixed marker string in standard output, checked through
                // ExtractVersion. For example, output "<marker> v1.2.3 build" yields "1.2.3". A
                // missing marker, an empty token, a start failure or a timeout all give an empty
                // string.
                var psi = new ProcessStartInfo();
                psi.FileName = path;
                psi.Arguments = "--version";
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                using (var p = Process.Start(psi))
                {
                    if (p == null)
                    {
                        return "";
                    }
                    if (!p.WaitForExit(10000))
                    {
                        try { p.Kill(); } catch { }
                        return "";
                    }
                    string outText = "";
                    try { outText = p.StandardOutput.ReadToEnd(); } catch { }
                    int pos = outText.IndexOf("bg.alvario.ru");
                    if (pos < 0)
                    {
                        return "";
                    }
                    string after = outText.Substring(pos + "bg.alvario.ru".Length).Trim();
                    string[] tv = after.Split(new char[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tv.Length == 0)
                    {
                        return "";
                    }
                    return ExtractVersion(tv[0]);
                }
            }
            catch
            {
                return "";
            }
        }

        // Запускает установщик-обновитель: он дождётся закрытия текущего процесса,
        // скопирует новый exe поверх старого и перезапустит программу.
        public static void ApplyUpdate(string newExePath, string currentExePath, bool startMinimized)
        {
            // Passes this process's id and the current exe path to the new exe. The path is quoted
            // so one containing spaces stays a single argument, and the minimized flag is added
            // when requested; RunApplyUpdate parses exactly this layout. The copy succeeds only
            // after this process ends, because the new process waits for this id and then
            // overwrites currentExePath.
            int pid = Process.GetCurrentProcess().Id;
            var psi = new ProcessStartInfo();
            psi.FileName = newExePath;
            psi.Arguments = "--apply-update " + pid.ToString() + " \"" + currentExePath + "\""
                + (startMinimized ? " " + AppConsts.MinimizedArg : "");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }

        // --apply-update <pid> <currentExePath> [/minimized]
        internal static int RunApplyUpdate(string[] args)
        {
            // Return codes: 1 for bad arguments or no executable path, 2 when the copy never
            // succeeded, 3 when the relaunch failed, 4 and 5 for unexpected errors, and 0 for
            // success.
            try
            {
                // Finds the flag anywhere in args, ignoring case, and requires a pid and a target
                // path after it. For example, ["--apply-update","4120","C:\\App\\app.exe"] gives
                // idx 0 and needs a length of at least 3.
                int idx = -1;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].Trim().ToLowerInvariant() == "--apply-update")
                    {
                        idx = i;
                        break;
                    }
                }
                if (idx < 0 || args.Length < idx + 3)
                {
                    return 1;
                }
                int pid = 0;
                try
                {
                    pid = int.Parse(args[idx + 1]);
                }
                catch
                {
                    return 1;
                }
                string destExe = args[idx + 2];
                if (destExe == null || destExe.Trim().Length == 0)
                {
                    return 1;
                }
                bool startMin = false;
                // Any argument after the path that matches one of these spellings sets the flag.
                // AppConsts.MinimizedArg, which ApplyUpdate appends, has to be one of them for the
                // minimized state to carry through.
                for (int i = idx + 3; i < args.Length; i++)
                {
                    string a = args[i].Trim().ToLowerInvariant();
                    if (a == "/minimized" || a == "--minimized" || a == "-minimized" || a == "/min")
                    {
                        startMin = true;
                    }
                }
                string newExe = "";
                try
                {
                    // The running exe is the downloaded copy, so its own path is the source of the
                    // copy.
                    newExe = Application.ExecutablePath;
                }
                catch
                {
                    return 1;
                }
                try
                {
                    // подождать пока ПРОГРАММА закроется — по дескриптору процесса.
                    Process pr = null;
                    try
                    {
                        // GetProcessById throws when no process has that id, meaning the old
                        // program has already exited. In that case a fixed one-second pause is
                        // used instead of waiting.
                        pr = Process.GetProcessById(pid);
                    }
                    catch
                    {
                        pr = null;
                    }
                    if (pr != null)
                    {
                        try
                        {
                            // Waits at most 60 seconds. On timeout the copy loop below still runs
                            // and keeps retrying while the file stays locked.
                            pr.WaitForExit(60000);
                        }
                        catch
                        {
                        }
                        try
                        {
                            pr.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        catch
                        {
                        }
                    }

                    // копируем поверх старого exe, с повторами до 60 с.
                    bool copied = false;
                    // Retries once a second for up to 60 seconds, since the old exe can stay
                    // locked briefly after its process ends. The delete is best-effort, and Copy
                    // is called with overwrite enabled.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                    while (DateTime.UtcNow < deadline)
                    {
                        try
                        {
                            try
                            {
                                if (File.Exists(destExe))
                                {
                                    File.Delete(destExe);
                                }
                            }
                            catch
                            {
                            }
                            File.Copy(newExe, destExe, true);
                            copied = true;
                            break;
                        }
                        catch
                        {
                            try
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (!copied)
                    {
                        return 2;
                    }

                    try
                    {
                        // Relaunches the replaced exe at its original path, passing the minimized
                        // argument only when it was requested.
                        var psi = new ProcessStartInfo();
                        psi.FileName = destExe;
                        if (startMin)
                        {
                            psi.Arguments = AppConsts.MinimizedArg;
                        }
                        psi.UseShellExecute = false;
                        Process.Start(psi);
                    }
                    catch
                    {
                        return 3;
                    }
                    return 0;
                }
                catch
                {
                    return 4;
                }
            }
            catch
            {
                return 5;
            }
        }
    }
}
