/*
 * Wraps Windows network configuration for the rest of the program: it enumerates Ethernet and
 * Wi-Fi interfaces through NetworkInterface, finds physical wireless adapters through WMI with a
 * registry fallback, and reads an interface's current IPv4 address, gateway and DNS. Changes are
 * made by running netsh.exe and ipconfig.exe through RunHidden, which captures and decodes their
 * console output and turns a non-zero exit code into the first meaningful output line as the error
 * text. ApplyProfile and ApplyDhcp both funnel into ApplyConfig, which validates input with
 * IsValidIp and IsValidMask before issuing netsh commands. Interfaces are identified by connection
 * name and looked up afresh on each call, and the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace NetManager
{
    internal static class NetUtil
    {
        /// <summary>
        /// Returns only Ethernet-family and 802.11 interfaces, in the order the OS reports them;
        /// loopback, tunnel and every other type are skipped. If enumeration itself throws, an
        /// empty list is returned rather than an error.
        /// </summary>
        public static List<IfaceInfo> ListInterfaces(bool onlyUp)
        {
            var list = new List<IfaceInfo>();
            NetworkInterface[] nics;
            try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
            catch { return list; }
            for (int i = 0; i < nics.Length; i++)
            {
                var ni = nics[i];
                var t = ni.NetworkInterfaceType;
                if (t == NetworkInterfaceType.Loopback) continue;
                if (t == NetworkInterfaceType.Tunnel) continue;
                if (t != NetworkInterfaceType.Ethernet
                    && t != NetworkInterfaceType.Wireless80211
                    && t != NetworkInterfaceType.FastEthernetT
                    && t != NetworkInterfaceType.FastEthernetFx
                    && t != NetworkInterfaceType.GigabitEthernet) continue;
                var info = new IfaceInfo();
                info.Name = ni.Name;
                // Desc and Up are left unset when reading the property throws, so one misbehaving
                // adapter doesn't drop the whole list.
                try { info.Desc = ni.Description; } catch { }
                try { info.Up = ni.OperationalStatus == OperationalStatus.Up; } catch { }
                info.Wireless = (t == NetworkInterfaceType.Wireless80211);
                if (onlyUp && !info.Up) continue;
                list.Add(info);
            }
            return list;
        }

        /// <summary>
        /// Exact, case-sensitive match on the connection name over all listed interfaces, up or
        /// down; returns null when nothing matches or enumeration failed.
        /// </summary>
        public static IfaceInfo FindInterface(string name)
        {
            var all = ListInterfaces(false);
            for (int i = 0; i < all.Count; i++)
                if (all[i].Name == name) return all[i];
            return null;
        }

        // -------- Wi-Fi адаптеры через WMI --------
        // InterfaceType=71 = IEEE 802.11 wireless. Виртуальные адаптеры пропускаются.
        internal sealed class WirelessAdapter
        {
            /// <summary>
            /// Taken from the WMI GUID or the registry NetCfgInstanceId; adapters without a
            /// parseable one are never listed.
            /// </summary>
            public Guid Id;
            /// <summary>
            /// Comes from ReadWmiEnabled on the WMI path and is always true on the registry path.
            /// </summary>
            public bool Enabled;
            public string Name = "";
            public string Desc = "";
        }

        /// <summary>
        /// Queries WMI for wireless adapters, skipping those whose description contains "Wi-Fi
        /// Direct" or "Virtual" and those without a valid GUID. The registry scan runs whenever the
        /// WMI result is empty, whether WMI threw or simply matched nothing.
        /// </summary>
        public static List<WirelessAdapter> ListWirelessAdapters()
        {
            var list = new List<WirelessAdapter>();
            try
            {
                // WMI-класс Win32_NetworkAdapter понимает только числовой
                // InterfaceType (71=Wireless80211).
                const string q = "SELECT GUID, NetConnectionID, Description, NetEnabled, ConfigManagerErrorCode FROM Win32_NetworkAdapter WHERE InterfaceType = 71";
                using (var s = new ManagementObjectSearcher(q))
                using (var col = s.Get())
                {
                    // Each ManagementObject is disposed at the end of its own iteration, including
                    // when continue skips it.
                    foreach (ManagementObject mo in col)
                    using (mo)
                    {
                        string desc = "";
                        // Property reads are wrapped one by one so a missing or failing property
                        // yields a default instead of abandoning the adapter.
                        try { desc = mo["Description"] as string ?? ""; } catch { }
                        // Пропускаем виртуальные/служебные "беспроводные" адаптеры
                        // (напр. Microsoft Wi-Fi Direct Virtual Adapter).
                        if (desc.IndexOf("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            desc.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        string g = null;
                        try { g = mo["GUID"] as string; } catch { }
                        Guid id;
                        // A missing or malformed GUID drops the adapter, because Id is the only
                        // identifier it carries.
                        if (string.IsNullOrEmpty(g) || !Guid.TryParse(g, out id)) continue;
                        var a = new WirelessAdapter();
                        a.Id = id;
                        a.Desc = desc;
                        try { a.Name = mo["NetConnectionID"] as string ?? ""; } catch { }
                        a.Enabled = ReadWmiEnabled(mo);
                        list.Add(a);
                    }
                }
            }
            catch { /* WMI недоступен — ниже попробуем резервный путь через реестр */ }

            if (list.Count == 0)
                list = ListWirelessAdaptersFromRegistry();

            return list;
        }

        // Читает NetEnabled; если он недоступен — ConfigManagerErrorCode
        // (0 означает, что устройство работает без ошибок).
        private static bool ReadWmiEnabled(ManagementObject mo)
        {
            // NetEnabled is used only when it comes back as a bool, so a null value falls through
            // to the error-code check.
            try
            {
                object ne = mo["NetEnabled"];
                if (ne is bool) return (bool)ne;
            }
            catch { }
            try
            {
                object ec = mo["ConfigManagerErrorCode"];
                // Both uint and int boxings of the error code are accepted; any other type, or
                // null, falls through.
                if (ec is uint) return (uint)ec == 0;
                if (ec is int) return (int)ec == 0;
            }
            catch { }
            // When neither property is usable the adapter is reported as enabled, the same
            // assumption the registry fallback makes.
            return true;
        }

        // Резервный перечень Wi-Fi адаптеров через реестр:
        // HKLM\SYSTEM\CurrentControlSet\Control\Class\{...18} — у каждого подключения
        // есть *IfType (71 = Wireless) и NetCfgInstanceId; имя подключения читается
        // из HKLM\SYSTEM\CurrentControlSet\Control\Network\{...18}\<id>\Connection:Name.
        private static List<WirelessAdapter> ListWirelessAdaptersFromRegistry()
        {
            var list = new List<WirelessAdapter>();
            try
            {
                // Each subkey of this class key describes one adapter instance; the same class
                // GUID is reused in ReadConnectionName.
                const string classKey = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}";
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(classKey))
                {
                    // A missing class key yields an empty list; an exception later in the scan
                    // returns whatever adapters were collected before it.
                    if (cls == null) return list;
                    foreach (string sub in cls.GetSubKeyNames())
                    {
                        using (RegistryKey k = cls.OpenSubKey(sub))
                        {
                            if (k == null) continue;
                            object ifobj = k.GetValue("*IfType");
                            int ifType;
                            // *IfType is parsed from its string form, so DWORD and string registry
                            // values both work; a missing or non-numeric value skips the subkey.
                            if (!int.TryParse(ifobj == null ? "" : ifobj.ToString(), out ifType)) continue;
                            if (ifType != 71) continue; // NDIS_IF_PHYSICAL_ADAPTER_TYPE_WIRELESS = 71
                            string desc = k.GetValue("DriverDesc") as string ?? "";
                            // Same description filter as the WMI path, applied to DriverDesc.
                            if (desc.IndexOf("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                desc.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            string guidStr = k.GetValue("NetCfgInstanceId") as string;
                            Guid id;
                            if (string.IsNullOrEmpty(guidStr) || !Guid.TryParse(guidStr, out id)) continue;
                            var a = new WirelessAdapter();
                            a.Id = id;
                            a.Desc = desc;
                            // The connection name lives under a separate registry key and is empty
                            // when it can't be read.
                            a.Name = ReadConnectionName(id);
                            // NetEnabled в реестре недоступен — считаем адаптер включённым.
                            a.Enabled = true;
                            list.Add(a);
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Builds the per-adapter Connection key with the braced GUID form ("B",
        /// {xxxxxxxx-xxxx-...}) and returns its Name value; a missing key, non-string value or
        /// exception gives an empty string.
        /// </summary>
        private static string ReadConnectionName(Guid id)
        {
            try
            {
                string connKey = @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\"
                    + id.ToString("B") + @"\Connection";
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(connKey))
                {
                    if (k != null) return k.GetValue("Name") as string ?? "";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Fills an IpConfig from the live interface: the first IPv4 unicast address and its mask,
        /// the first IPv4 gateway, and up to two IPv4 DNS servers in reported order. An unknown
        /// interface returns a fresh IpConfig; an exception partway through returns whatever fields
        /// were already set.
        /// </summary>
        public static IpConfig GetCurrentConfig(string ifaceName)
        {
            var cfg = new IpConfig();
            NetworkInterface ni = FindNic(ifaceName);
            if (ni == null) return cfg;
            try
            {
                IPInterfaceProperties ipp = ni.GetIPProperties();
                foreach (UnicastIPAddressInformation ua in ipp.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        cfg.Ip = ua.Address.ToString();
                        // Ошибка чтения маски не отменяет успешный IP, шлюз и DNS.
                        try { cfg.Mask = ua.IPv4Mask != null ? ua.IPv4Mask.ToString() : ""; }
                        catch { cfg.Mask = ""; }
                        // Only the first IPv4 address is reported; further addresses on the same
                        // interface are ignored.
                        break;
                    }
                }
                foreach (GatewayIPAddressInformation gw in ipp.GatewayAddresses)
                {
                    if (gw.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        cfg.Gateway = gw.Address.ToString();
                        break;
                    }
                }
                var dns = new List<string>();
                foreach (IPAddress d in ipp.DnsAddresses)
                {
                    // IPv6 DNS entries are dropped before numbering, so Dns1 and Dns2 are the
                    // first two IPv4 servers even when IPv6 ones come first.
                    if (d.AddressFamily == AddressFamily.InterNetwork) dns.Add(d.ToString());
                }
                if (dns.Count > 0) cfg.Dns1 = dns[0];
                if (dns.Count > 1) cfg.Dns2 = dns[1];
                // Dhcp keeps its default if the IPv4 properties are null or the call throws.
                try { cfg.Dhcp = ipp.GetIPv4Properties() != null && ipp.GetIPv4Properties().IsDhcpEnabled; }
                catch {}
                // DnsStatic is read from the registry, independently of which DNS addresses were
                // found above.
                cfg.DnsStatic = HasStaticDns(ni);
            }
            catch { }
            return cfg;
        }

        /// <summary>
        /// Same name match as FindInterface but returns the raw NetworkInterface with no type
        /// filter, so loopback or tunnel names resolve too.
        /// </summary>
        private static NetworkInterface FindNic(string ifaceName)
        {
            NetworkInterface[] nics;
            try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
            catch { return null; }
            for (int i = 0; i < nics.Length; i++)
                if (nics[i].Name == ifaceName) return nics[i];
            return null;
        }

        // Есть ли статические DNS-серверы у интерфейса — в реестре NameServer непуст.
        private static bool HasStaticDns(NetworkInterface ni)
        {
            try
            {
                Guid id;
                // NetworkInterface.Id must parse as a GUID to locate the registry key; anything
                // else yields false.
                if (ni == null || !Guid.TryParse(ni.Id, out id)) return false;
                // Key path uses the braced GUID form; a missing key or a blank NameServer value
                // both yield false.
                string key = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + id.ToString("B");
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (k == null) return false;
                    object v = k.GetValue("NameServer");
                    string s = v == null ? "" : v.ToString().Trim();
                    return s.Length > 0;
                }
            }
            catch { return false; }
        }

        // dhcp / static для адреса и/или DNS.
        // static => нужен ip (и, опционально, mask, gw).
        public static bool ApplyConfig(string ifaceName, bool dhcpAddr,
            string ip, string mask, string gw,
            bool dhcpDns, string dns1, string dns2,
            out string error)
        {
            // Commands run in a fixed order, address then DNS, and each failure returns at once
            // with error set; changes already made by earlier netsh calls are left in place.
            error = "";
            if (string.IsNullOrEmpty(ifaceName)) { error = "Интерфейс не выбран"; return false; }
            // The interface name is quoted because connection names can contain spaces.
            string ifArg = Quote(ifaceName);
            string output;
            string ignored;
            string d1 = dns1 == null ? "" : dns1.Trim();
            string d2 = dns2 == null ? "" : dns2.Trim();
            if (!dhcpDns)
            {
                // Статический DNS обязателен: пустой или невалидный адрес — ошибка.
                // DNS проверяется до того, как netsh что-либо изменит.
                if (d1.Length == 0)
                {
                    error = "Некорректный DNS: не указан"; return false;
                }
                if (!IsValidIp(d1))
                {
                    error = "Некорректный DNS: " + d1; return false;
                }
                if (d2.Length > 0 && !IsValidIp(d2)) { error = "Некорректный DNS-2: " + d2; return false; }
            }

            if (dhcpAddr)
            {
                if (!RunHidden("netsh.exe",
                    "interface ipv4 set address name=" + ifArg + " source=dhcp",
                    out output, out error))
                    return false;
            }
            else
            {
                // Static fields are trimmed before validation, so surrounding spaces never reach
                // netsh; the mask is required and the gateway optional.
                ip = ip == null ? "" : ip.Trim();
                mask = mask == null ? "" : mask.Trim();
                gw = gw == null ? "" : gw.Trim();
                if (!IsValidIp(ip))   { error = "Некорректный IP-адрес: " + ip; return false; }
                if (!IsValidMask(mask)) { error = "Некорректная маска: " + mask; return false; }
                if (gw.Length > 0 && !IsValidIp(gw)) { error = "Некорректный шлюз: " + gw; return false; }
                string args = "interface ipv4 set address name=" + ifArg +
                              " source=static address=" + ip + " mask=" + mask;
                if (gw.Length > 0) args += " gateway=" + gw + " gwmetric=1";
                if (!RunHidden("netsh.exe", args, out output, out error))
                    return false;
            }

            if (dhcpDns)
            {
                if (!RunHidden("netsh.exe",
                    "interface ipv4 set dnsservers name=" + ifArg + " source=dhcp",
                    out output, out error))
                    return false;
            }
            else
            {
                // The static primary is set first; the secondary is handled afterwards by the
                // delete/add pair below.
                if (!RunHidden("netsh.exe",
                    "interface ipv4 set dnsservers name=" + ifArg + " source=static address=" + d1 +
                    " register=primary validate=no",
                    out output, out error))
                    return false;
                // Перед добавлением второго DNS удаляем прежний вторичный.
                RunHidden("netsh.exe",
                    "interface ipv4 delete dnsservers name=" + ifArg + " index=2",
                    out output, out ignored);
                // The delete writes its message to ignored and its result is not checked, so a
                // missing secondary doesn't fail the call; d2 is added only when non-empty,
                // otherwise one DNS server remains.
                if (d2.Length > 0)
                {
                    if (!RunHidden("netsh.exe",
                        "interface ipv4 add dnsservers name=" + ifArg + " address=" + d2 + " index=2 validate=no",
                        out output, out error))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A DHCP profile switches both address and DNS to DHCP; a static profile with empty Dns1
        /// keeps its static address but takes DNS from DHCP, and Dns2 is then ignored.
        /// </summary>
        public static bool ApplyProfile(NetProfile p, out string error)
        {
            if (p.Dhcp)
                return ApplyConfig(p.Interface, true, "", "", "", true, "", "", out error);
            bool dhcpDns = string.IsNullOrEmpty(p.Dns1);
            return ApplyConfig(p.Interface, false, p.Ip, p.Mask, p.Gateway,
                               dhcpDns, p.Dns1, p.Dns2, out error);
        }

        /// <summary>
        /// Shorthand for ApplyConfig with DHCP for address and DNS; the empty static arguments are
        /// never validated on that path.
        /// </summary>
        public static bool ApplyDhcp(string ifaceName, out string error)
        {
            return ApplyConfig(ifaceName, true, "", "", "", true, "", "", out error);
        }

        /// <summary>
        /// The release result is discarded and error is overwritten by the renew call, so only the
        /// renew outcome decides the return value and message.
        /// </summary>
        public static bool RenewLease(string ifaceName, out string error)
        {
            error = "";
            string ifArg = Quote(ifaceName);
            string o;
            // release может не сработать, если адрес статический - это нормально
            RunHidden("ipconfig.exe", "/release " + ifArg, out o, out error);
            return RunHidden("ipconfig.exe", "/renew " + ifArg, out o, out error);
        }

        /// <summary>
        /// Starts exe with redirected stdout and stderr and no window, waits up to 20 seconds, and
        /// returns true only on exit code 0. output holds decoded stdout followed by decoded
        /// stderr; error is the first non-blank output line or a generic exit-code message on
        /// failure, a timeout message on timeout, and the exception message if starting throws.
        /// </summary>
        public static bool RunHidden(string exe, string args, out string output, out string error)
        {
            output = "";
            error = "";
            try
            {
                var psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Thread rd, re;
                using (Process proc = Process.Start(psi))
                {
                    var so = new MemoryStream();
                    var se = new MemoryStream();
                    // Both streams are drained on their own background threads so the child can't
                    // stall on a full pipe while WaitForExit blocks this thread.
                    rd = new Thread(() => Pump(proc.StandardOutput.BaseStream, so));
                    re = new Thread(() => Pump(proc.StandardError.BaseStream, se));
                    rd.IsBackground = true; re.IsBackground = true;
                    rd.Start(); re.Start();
                    // On timeout the process is killed, output stays empty and the reader threads
                    // are not joined.
                    if (!proc.WaitForExit(20000))
                    {
                        try { proc.Kill(); } catch { }
                        error = "Тайм-аут команды " + exe;
                        return false;
                    }
                    // Each reader gets up to 3 seconds after exit to finish; whatever is buffered
                    // by then is decoded.
                    rd.Join(3000); re.Join(3000);
                    // The two streams are decoded separately, so each may fall back to a different
                    // encoding.
                    output = DecodeConsole(so.ToArray()) + DecodeConsole(se.ToArray());
                    if (proc.ExitCode != 0)
                    {
                        error = FirstMeaningful(output);
                        if (error.Length == 0) error = exe + " завершился с кодом " + proc.ExitCode;
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies src into dst in 8 KB chunks until end of stream; a read error just ends the copy,
        /// keeping the bytes already written.
        /// </summary>
        private static void Pump(Stream src, MemoryStream dst)
        {
            try
            {
                byte[] buf = new byte[8192];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    lock (dst) dst.Write(buf, 0, n);
                }
            }
            catch { }
        }

        // Декодирует вывод консольной утилиты.
        // Сначала строгий UTF-8, затем OEM-кодировка консоли (в русской локали — CP866),
        // затем системная кодовая страница.
        private static string DecodeConsole(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return "";
            bool hasHigh = false;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] >= 0x80) { hasHigh = true; break; }
            }
            // Pure 7-bit input reads the same in every candidate encoding, so ASCII is used
            // directly; e.g. "Ok." never reaches the UTF-8 check.
            if (!hasHigh) return Encoding.ASCII.GetString(bytes);

            // 1. Строгий UTF-8
            try
            {
                // throwOnInvalidBytes=true makes a non-UTF-8 byte sequence throw, which is what
                // moves decoding on to the OEM page.
                var utf8Strict = new UTF8Encoding(false, true);
                return utf8Strict.GetString(bytes);
            }
            catch (Exception) { /* не UTF-8 */ }

            // 2. OEM-кодировка консоли (CP866) — netsh/ipconfig в русских ОС печатают сюда.
            try
            {
                // If GetEncoding throws for the OEM page, the catch below decodes with the system
                // ANSI page instead.
                int oem = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
                return Encoding.GetEncoding(oem).GetString(bytes);
            }
            // 3. Системная ANSI-кодовая страница.
            catch (Exception) { return Encoding.Default.GetString(bytes); }
        }

        // Первая значимая строка вывода — короткий текст ошибки для пользователя.
        private static string FirstMeaningful(string text)
        {
            // Normalizes CRLF to LF, then returns the first line that is not blank after trimming;
            // e.g. "\r\n  Element not found.\r\n" gives "Element not found.".
            if (text == null) return "";
            string t = text.Replace("\r", "");
            string[] ls = t.Split('\n');
            for (int i = 0; i < ls.Length; i++)
            {
                string s = ls[i].Trim();
                if (s.Length > 0) return s;
            }
            return "";
        }

        /// <summary>
        /// Wraps s in double quotes and prefixes each embedded double quote with a backslash; null
        /// becomes an empty quoted pair.
        /// </summary>
        private static string Quote(string s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Accepts only what IPAddress.TryParse reads as IPv4 after trimming; null and IPv6 text
        /// are rejected.
        /// </summary>
        public static bool IsValidIp(string s)
        {
            if (s == null) return false;
            IPAddress a;
            if (!IPAddress.TryParse(s.Trim(), out a)) return false;
            if (a.AddressFamily != AddressFamily.InterNetwork) return false;
            return true;
        }

        public static bool IsValidMask(string s)
        {
            if (!IsValidIp(s)) return false;
            byte[] b = IPAddress.Parse(s.Trim()).GetAddressBytes();
            bool zeroReached = false;
            for (int i = 0; i < b.Length; i++)
            {
                int v = b[i];
                int ones = 0;
                for (int bit = 7; bit >= 0; bit--)
                {
                    // ones counts the byte's leading set bits, stopping at the first clear bit.
                    if ((v & (1 << bit)) == 0) break;
                    ones++;
                }
                // после первого нуля все следующие биты маски должны быть 0
                int expect = 0;
                for (int bit = 7; bit >= 8 - ones; bit--) expect |= (1 << bit);
                if (expect != v) return false;
                if (zeroReached && ones > 0) return false; // встретили единицы после 0 - неверно
                if (ones < 8) zeroReached = true;
            }
            return true;
        }

        /// <summary>
        /// Writes or removes the NetManager value under the current user's Run key, storing exePath
        /// wrapped in quotes; deleting an absent value is not an error, and if the key can't be
        /// opened or a call throws, nothing changes and nothing is reported.
        /// </summary>
        public static void SetAutostart(bool enable, string exePath)
        {
            try
            {
                RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true);
                if (k == null) return;
                using (k)
                {
                    if (enable) k.SetValue("NetManager", "\"" + exePath + "\"");
                    else k.DeleteValue("NetManager", false);
                }
            }
            catch { }
        }
    }
}
