/*
 * Wraps the native WLAN service API for a network manager. Each public method opens its own
 * short-lived Session handle and makes one or a few wlanapi calls for a given interface GUID. It
 * copies what it needs out of the native buffers into WifiIface, WifiNetwork or plain values, and
 * frees those buffers with WlanFreeMemory before the handle closes. List results are read by
 * taking a count from the buffer header and walking fixed-size entries after it. Setters report
 * failure through a bool plus an out error string, while getters return null or an empty list;
 * radio switching falls back from wlanapi to netsh and then PowerShell, finding the adapter by
 * GUID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NetManager
{
    /// <summary>
    /// Прямой вызов Windows WLAN API (wlanapi.dll): включение/отключение радио,
    /// подключение к профилям, удаление профилей, сканирование.
    /// </summary>
    internal static class WifiApi
    {
        // --- P/Invoke ---------------------------------------------------

        [DllImport("wlanapi.dll")]
        private static extern uint WlanOpenHandle(
            uint dwClientVersion, IntPtr pReserved,
            out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        /// <summary>
        /// Called only from Session.Dispose, which ignores its result; every other import here
        /// except WlanFreeMemory returns a code that callers test against 0.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        /// <summary>
        /// Returns a buffer that EnumInterfaces walks by hand and must release with WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern uint WlanEnumInterfaces(
            IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

        /// <summary>
        /// GetNetworks passes WLAN_GET_AVAILABLE_NETWORK_LIST_INCLUDE_ALL_ADHOC_PROFILES as the
        /// flags; the returned buffer is freed by the caller.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern uint WlanGetAvailableNetworkList(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwFlags,
            IntPtr pReserved, out IntPtr ppAvailableNetworkList);

        /// <summary>
        /// Passing IntPtr.Zero for the SSID requests entries for all networks; GetBssFrequencies
        /// parses the returned buffer by byte offsets rather than through a marshalled struct.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern uint WlanGetNetworkBssList(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, uint dot11BssType,
            [MarshalAs(UnmanagedType.Bool)] bool bSecurityEnabled, IntPtr pReserved, out IntPtr ppWlanBssList);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanGetProfileList(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pReserved, out IntPtr ppProfileList);

        /// <summary>
        /// CharSet.Unicode makes the profile name a wide string; the XML comes back as a native
        /// buffer that GetProfileXml reads with PtrToStringUni and then frees.
        /// </summary>
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint WlanGetProfile(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, string strProfileName, IntPtr pReserved,
            out IntPtr pstrProfileXml, ref uint pdwFlags, IntPtr pdwGrantedAccess);

        /// <summary>
        /// Both callers pass null for strAllUserProfileSecurity and true for bOverwrite, so an
        /// existing profile with the same name is replaced; pdwReasonCode explains why the XML was
        /// rejected.
        /// </summary>
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint WlanSetProfile(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwFlags, string strProfileXml,
            string strAllUserProfileSecurity, [MarshalAs(UnmanagedType.Bool)] bool bOverwrite,
            IntPtr pReserved, out uint pdwReasonCode);

        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint WlanDeleteProfile(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, string strProfileName, IntPtr pReserved);

        /// <summary>
        /// The parameters are passed by reference and carry a raw profile-name pointer, which must
        /// stay valid for the call; Connect allocates it in unmanaged memory and frees it
        /// afterwards.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern uint WlanConnect(
            IntPtr hClientHandle, ref Guid pInterfaceGuid,
            ref WLAN_CONNECTION_PARAMETERS pConnectionParameters, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanDisconnect(IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pReserved);

        /// <summary>
        /// Only starts a scan; results are read later through WlanGetAvailableNetworkList in
        /// GetNetworks.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern uint WlanScan(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr pReserved);

        /// <summary>
        /// ppData receives a buffer allocated by wlanapi; QueryOpCode hands it to its callers, who
        /// free it.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern uint WlanQueryInterface(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwOpcode, IntPtr pReserved,
            out uint pdwDataSize, out IntPtr ppData, out uint pWlanOpcodeValueType);

        /// <summary>
        /// The two overloads differ only in the pData type: an int for on/off opcodes such as
        /// background scanning, and a WLAN_PHY_RADIO_STATE for the radio state.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern uint WlanSetInterface(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwOpcode, uint dwDataSize,
            ref int pData, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanSetInterface(
            IntPtr hClientHandle, ref Guid pInterfaceGuid, uint dwOpcode, uint dwDataSize,
            ref WLAN_PHY_RADIO_STATE pData, IntPtr pReserved);

        /// <summary>
        /// Releases every buffer wlanapi returns through this class's out pointers; memory from
        /// Marshal.StringToHGlobalUni is released with FreeHGlobal instead.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Opcodes passed to WlanQueryInterface and WlanSetInterface.
        /// </summary>
        private const uint WLAN_INTF_OPCODE_AUTOCONF_ENABLED = 0x00000001;
        private const uint WLAN_INTF_OPCODE_BACKGROUND_SCAN_ENABLED = 0x00000002;
        private const uint WLAN_INTF_OPCODE_RADIO_STATE = 0x00000004;
        private const uint WLAN_INTF_OPCODE_CURRENT_CONNECTION = 0x00000007;
        /// <summary>
        /// Values read from and written to the radio-state fields; GetRadioOn maps anything other
        /// than ON and OFF to null.
        /// </summary>
        private const int DOT11_RADIO_STATE_UNKNOWN = 0;
        private const int DOT11_RADIO_STATE_ON = 1;
        private const int DOT11_RADIO_STATE_OFF = 2;

        private const uint WLAN_GET_AVAILABLE_NETWORK_LIST_INCLUDE_ALL_ADHOC_PROFILES = 0x00000001;
        private const uint WLAN_PROFILE_GET_PLAINTEXT_KEY = 0x00000004;

        // --- Структуры ---------------------------------------------------

        [StructLayout(LayoutKind.Sequential)]
        internal struct DOT11_SSID
        {
            /// <summary>
            /// Byte count of the SSID, at most 32; with the 32-byte array the marshalled struct is
            /// 36 bytes.
            /// </summary>
            public uint uSSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ucSSID;

            /// <summary>
            /// Decodes only the first uSSIDLength bytes as UTF-8; a null array, a length of 0 or a
            /// length above 32 yields an empty string, which GetNetworks treats as a hidden
            /// network.
            /// </summary>
            public string ToSsid()
            {
                int len = (int)uSSIDLength;
                if (ucSSID == null || len <= 0 || len > 32) return "";
                return Encoding.UTF8.GetString(ucSSID, 0, len);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WLAN_INTERFACE_INFO
        {
            /// <summary>
            /// With the 16-byte Guid, 256 wide characters of description and the 4-byte state, the
            /// marshalled size is 532 bytes, the stride EnumInterfaces uses.
            /// </summary>
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strInterfaceDescription;
            /// <summary>
            /// Copied into WifiIface.State as an int without interpretation.
            /// </summary>
            public uint isState;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WLAN_AVAILABLE_NETWORK
        {
            /// <summary>
            /// Field order and sizes must match the native entry exactly, because Marshal.SizeOf of
            /// this struct is the stride GetNetworks uses to step through the list.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            /// <summary>
            /// Empty for hidden networks; in that case GetNetworks displays the profile name
            /// instead.
            /// </summary>
            public DOT11_SSID dot11Ssid;
            public uint dot11BssType;
            public uint uNumberOfBssids;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bNetworkConnectable;
            public uint wlanNotConnectableReason;
            public uint uNumberOfPhyTypes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public uint[] dot11PhyTypes;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bMorePhyTypes;
            /// <summary>
            /// Copied to WifiNetwork.Signal, which also drives the sort order of the list.
            /// </summary>
            public uint wlanSignalQuality;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bSecurityEnabled;
            public uint dot11DefaultAuthAlgorithm;
            public uint dot11DefaultCipherAlgorithm;
            public uint dwFlags;
            public uint dwReserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WLAN_PROFILE_INFO
        {
            /// <summary>
            /// The marshalled size is 516 bytes (512 for the name plus 4 for the flags), the stride
            /// GetProfiles uses.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WLAN_CONNECTION_PARAMETERS
        {
            /// <summary>
            /// Connect sets this to 0 and supplies only the profile name, leaving the SSID and
            /// BSSID list pointers zero.
            /// </summary>
            public int wlanConnectionMode;
            /// <summary>
            /// Pointer to an unmanaged wide string rather than a managed string, so the code that
            /// fills it owns and frees that memory.
            /// </summary>
            public IntPtr strProfile;
            public IntPtr pDot11Ssid;
            public IntPtr pDesiredBssidList;
            public uint dot11BssType;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WLAN_PHY_RADIO_STATE
        {
            /// <summary>
            /// SetRadioOn leaves this at 0, so only the first PHY is addressed.
            /// </summary>
            public uint dwPhyIndex;
            public int dot11SoftwareRadioState;
            public int dot11HardwareRadioState;
        }

        /// <summary>Доступна ли служба WLAN вообще (wlansvc запущена).</summary>
        public static bool IsAvailable()
        {
            // A failed open only leaves the handle zero, so Ok gives the answer; the catch turns
            // an exception from loading or calling wlanapi.dll into false.
            try
            {
                using (var s = new Session())
                    return s.Ok;
            }
            catch { return false; }
        }

        /// <summary>Wi-Fi интерфейсы системы.</summary>
        public static List<WifiIface> EnumInterfaces(out string error)
        {
            error = "";
            var result = new List<WifiIface>();
            // No handle is kept between calls; each method opens and closes its own Session.
            using (var s = new Session())
            {
                if (!s.Ok) { error = "Служба WLAN недоступна"; return result; }
                IntPtr ptr;
                uint rc = WlanEnumInterfaces(s.Handle, IntPtr.Zero, out ptr);
                if (rc != 0) { error = "WlanEnumInterfaces: ошибка " + rc; return result; }
                try
                {
                    // The count is the first 32-bit field of the list header; a count of 0 yields
                    // an empty list without reading any entries.
                    uint count = (uint)Marshal.ReadInt32(ptr);
                    // Структура WLAN_INTERFACE_INFO_LIST: dwNumberOfItems (4 байта) + dwIndex (4),
                    // участники (WLAN_INTERFACE_INFO, размер 532 байта) начинаются со смещения 8.
                    int itemSize = Marshal.SizeOf(typeof(WLAN_INTERFACE_INFO));
                    const int headerSize = 8;
                    // Entry i starts at 8 + i * 532 bytes from the buffer start; for example, the
                    // third interface (i = 2) is read at offset 1072.
                    for (uint i = 0; i < count; i++)
                    {
                        var info = (WLAN_INTERFACE_INFO)Marshal.PtrToStructure(
                            new IntPtr(ptr.ToInt64() + headerSize + i * itemSize),
                            typeof(WLAN_INTERFACE_INFO));
                        var wi = new WifiIface();
                        wi.Id = info.InterfaceGuid;
                        wi.Name = info.strInterfaceDescription;
                        wi.State = (int)info.isState;
                        result.Add(wi);
                    }
                }
                finally { WlanFreeMemory(ptr); }
            }
            return result;
        }

        /// <summary>Сканирование эфира (асинхронная операция драйвера, без результата).</summary>
        public static void TriggerScan(Guid iface)
        {
            // Exceptions are swallowed and the WlanScan return code is not checked, so callers get
            // no signal about whether a scan started.
            try
            {
                using (var s = new Session())
                {
                    if (!s.Ok) return;
                    // The parameter is copied to a local because the import takes the GUID by ref;
                    // the other methods below follow the same pattern.
                    Guid g = iface;
                    WlanScan(s.Handle, ref g, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch { }
        }

        /// <summary>Список доступных сетей (результат последнего сканирования).</summary>
        public static List<WifiNetwork> GetNetworks(Guid iface, out string error)
        {
            error = "";
            var result = new List<WifiNetwork>();
            using (var s = new Session())
            {
                if (!s.Ok) { error = "Служба WLAN недоступна"; return result; }
                Guid g = iface;
                IntPtr ptr;
                uint rc = WlanGetAvailableNetworkList(s.Handle, ref g,
                    WLAN_GET_AVAILABLE_NETWORK_LIST_INCLUDE_ALL_ADHOC_PROFILES,
                    IntPtr.Zero, out ptr);
                if (rc != 0) { error = "Ошибка получения списка сетей: " + rc; return result; }
                try
                {
                    // The BSS list is read with the same handle to get a frequency per SSID, a
                    // value that is not among the WLAN_AVAILABLE_NETWORK fields above.
                    Dictionary<string, long[]> freqs = GetBssFrequencies(s.Handle, ref g);
                    uint count = (uint)Marshal.ReadInt32(ptr);
                    const int headerSize = 8;
                    int itemSize = Marshal.SizeOf(typeof(WLAN_AVAILABLE_NETWORK));
                    // Текущая подключённая сеть.
                    string curSsid = GetConnectedSsid(iface);
                    for (uint i = 0; i < count; i++)
                    {
                        var n = (WLAN_AVAILABLE_NETWORK)Marshal.PtrToStructure(
                            new IntPtr(ptr.ToInt64() + headerSize + i * itemSize),
                            typeof(WLAN_AVAILABLE_NETWORK));
                        WifiNetwork w = new WifiNetwork();
                        w.Ssid = n.dot11Ssid.ToSsid();
                        w.ProfileName = n.strProfileName == null ? "" : n.strProfileName;
                        w.HasProfile = w.ProfileName.Length > 0;
                        if (w.Ssid.Length == 0)
                        {
                            // Скрытая сеть: без сохранённого профиля пропускаем,
                            // иначе показываем под именем профиля.
                            if (!w.HasProfile) continue;
                            w.Hidden = true;
                            w.Ssid = w.ProfileName;
                        }
                        w.Signal = (int)n.wlanSignalQuality;
                        w.Secured = n.bSecurityEnabled;
                        w.Connectable = n.bNetworkConnectable;
                        // For hidden entries Ssid was set to ProfileName above, so both
                        // comparisons test the current SSID against the profile name.
                        w.Connected = curSsid != null &&
                            (curSsid == w.Ssid || (w.Hidden && curSsid == w.ProfileName));
                        long[] fr;
                        // Hidden entries never get a frequency, because their Ssid is a profile
                        // name rather than a key in freqs; any SSID missing from the BSS list also
                        // gets 0.
                        if (w.Hidden || !freqs.TryGetValue(w.Ssid, out fr))
                        {
                            w.Frequency = 0;
                        }
                        else
                        {
                            // The stored value is in kHz, and integer division turns it into MHz,
                            // e.g. 5180000 becomes 5180. When several access points share an SSID,
                            // this is the frequency of the one with the strongest link quality.
                            w.Frequency = (int)(fr[0] / 1000);
                        }
                        result.Add(w);
                    }
                    // Sorting runs in place once every entry has been added, using
                    // CompareBySignal.
                    result.Sort(CompareBySignal);
                }
                finally { WlanFreeMemory(ptr); }
            }
            return result;
        }

        /// <summary>
        /// Частоты и уровень сигнала точек доступа по имени сети.
        /// Возвращает словарь: имя сети → { частота в кГц, качество сигнала }.
        /// Для одного имени может быть несколько точек — оставляем ту, что с
        /// наибольшим качеством сигнала.
        /// </summary>
        private static Dictionary<string, long[]> GetBssFrequencies(IntPtr handle, ref Guid g)
        {
            var result = new Dictionary<string, long[]>();
            IntPtr ptr;
            uint rc = WlanGetNetworkBssList(handle, ref g, IntPtr.Zero,
                3, false, IntPtr.Zero, out ptr); // dot11_BSS_type_any
            // A failed BSS query yields an empty dictionary, so GetNetworks still lists the
            // networks, all with frequency 0.
            if (rc != 0) return result;
            try
            {
                // Структура WLAN_BSS_LIST: totalSize (4) + numberOfItems (4), затем участники.
                uint num = (uint)Marshal.ReadInt32(ptr, 4);
                long entries = ptr.ToInt64() + 8;
                for (uint i = 0; i < num; i++)
                {
                    // WLAN_BSS_ENTRY (360 байт): DOT11_SSID dot11Ssid (36: uint + byte[32]) первым,
                    // uLinkQuality — по смещению 60, ulChCenterFrequency — по смещению 92.
                    int ssidLen = Marshal.ReadInt32(new IntPtr(entries));
                    string ssid = "";
                    // Lengths outside 1..32 leave the SSID empty, and such entries are skipped
                    // below.
                    if (ssidLen > 0 && ssidLen <= 32)
                    {
                        byte[] raw = new byte[ssidLen];
                        Marshal.Copy(new IntPtr(entries + 4), raw, 0, ssidLen);
                        ssid = Encoding.UTF8.GetString(raw);
                    }
                    // Both 32-bit reads are cast through uint, so large unsigned values stay
                    // positive when widened to long.
                    long freq = (uint)Marshal.ReadInt32(new IntPtr(entries + 92));
                    long sig = (uint)Marshal.ReadInt32(new IntPtr(entries + 60));
                    if (ssid.Length > 0 && freq > 0)
                    {
                        long[] prev;
                        // For duplicate SSIDs the entry with the higher link quality wins, and on
                        // a tie the first one read is kept; e.g. access points with quality 40 and
                        // 70 leave the frequency of the 70 one.
                        if (!result.TryGetValue(ssid, out prev) || sig > prev[1])
                            result[ssid] = new long[] { freq, sig };
                    }
                    // Entries are a fixed 360 bytes apart, so entry i starts at offset 8 + 360 *
                    // i.
                    entries += 360;
                }
            }
            catch { }
            finally { WlanFreeMemory(ptr); }
            return result;
        }

        /// <summary>Подключённая будет первой, дальше — по убыванию уровня сигнала.</summary>
        private static int CompareBySignal(WifiNetwork a, WifiNetwork b)
        {
            // A connected network sorts before any unconnected one. Otherwise b is compared to a,
            // so a higher Signal comes first; e.g. signals 30, 80 and 55 come out as 80, 55, 30.
            if (a.Connected != b.Connected) return a.Connected ? -1 : 1;
            return b.Signal.CompareTo(a.Signal);
        }

        /// <summary>Сохранённые профили (любые имена), без информации о паролях.</summary>
        public static List<string> GetProfiles(Guid iface, out string error)
        {
            error = "";
            var result = new List<string>();
            using (var s = new Session())
            {
                if (!s.Ok) { error = "Служба WLAN недоступна"; return result; }
                Guid g = iface;
                IntPtr ptr;
                uint rc = WlanGetProfileList(s.Handle, ref g, IntPtr.Zero, out ptr);
                if (rc != 0) { error = "Ошибка списка профилей: " + rc; return result; }
                try
                {
                    // The header has the same 8-byte layout as the interface list, with the count
                    // first.
                    uint count = (uint)Marshal.ReadInt32(ptr);
                    const int headerSize = 8;
                    int itemSize = Marshal.SizeOf(typeof(WLAN_PROFILE_INFO));
                    for (uint i = 0; i < count; i++)
                    {
                        var p = (WLAN_PROFILE_INFO)Marshal.PtrToStructure(
                            new IntPtr(ptr.ToInt64() + headerSize + i * itemSize),
                            typeof(WLAN_PROFILE_INFO));
                        // Entries with an empty name are dropped, so the result can be shorter
                        // than count.
                        if (!string.IsNullOrEmpty(p.strProfileName))
                            result.Add(p.strProfileName);
                    }
                }
                finally { WlanFreeMemory(ptr); }
            }
            return result;
        }

        /// <summary>
        /// XML профиля сети (или null, если профиль не получен).
        /// </summary>
        public static string GetProfileXml(Guid iface, string profileName)
        {
            using (var s = new Session())
            {
                if (!s.Ok) return null;
                Guid g = iface;
                IntPtr ptr;
                // pdwFlags goes in as 0, so WLAN_PROFILE_GET_PLAINTEXT_KEY is not requested.
                uint flags = 0;
                uint rc = WlanGetProfile(s.Handle, ref g, profileName, IntPtr.Zero,
                    out ptr, ref flags, IntPtr.Zero);
                // Any failure, including an unknown profile name, becomes null; IsAutoConnect and
                // SetAutoConnect treat that as a missing profile.
                if (rc != 0) return null;
                // The string is copied out before the finally releases the native buffer.
                try { return Marshal.PtrToStringUni(ptr); }
                finally { WlanFreeMemory(ptr); }
            }
        }

        /// <summary>
        /// Настроен ли профиль на автоматическое подключение к этой сети
        /// (&lt;connectionMode&gt;auto&lt;/connectionMode&gt;).
        /// </summary>
        public static bool IsAutoConnect(Guid iface, string profileName)
        {
            string xml = GetProfileXml(iface, profileName);
            if (string.IsNullOrEmpty(xml)) return false;
            // Plain case-insensitive substring match on the exact element text; spacing inside the
            // element would not match.
            return xml.IndexOf("<connectionMode>auto</connectionMode>", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Включает/выключает автоматическое подключение к сохранённой сети.</summary>
        public static bool SetAutoConnect(Guid iface, string profileName, bool auto, out string error)
        {
            error = "";
            string xml = GetProfileXml(iface, profileName);
            if (string.IsNullOrEmpty(xml))
            {
                error = "Профиль не найден: " + profileName;
                return false;
            }
            // E.g. with auto = true the method looks for manual and writes auto; if no manual
            // element is present, nothing is written and it reports success.
            string from = auto ? "manual" : "auto";
            string to = auto ? "auto" : "manual";
            string needle = "<connectionMode>" + from + "</connectionMode>";
            if (xml.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)
                return true; // уже в нужном состоянии
            // Regex.Escape makes the tag text match literally; every occurrence is replaced,
            // ignoring case.
            xml = Regex.Replace(
                xml, Regex.Escape(needle),
                "<connectionMode>" + to + "</connectionMode>",
                RegexOptions.IgnoreCase);
            // The whole edited XML is written back, overwriting the profile with the same name.
            return SetProfileXml(iface, xml, out error);
        }

        /// <summary>Сохраняет XML профиля целиком (перезаписывает существующий).</summary>
        private static bool SetProfileXml(Guid iface, string xml, out string error)
        {
            error = "";
            using (var s = new Session())
            {
                if (!s.Ok) { error = "Служба WLAN недоступна"; return false; }
                Guid g = iface;
                uint reason;
                uint rc = WlanSetProfile(s.Handle, ref g, 0, xml, null, true,
                    IntPtr.Zero, out reason);
                // The reason code is appended only when it is non-zero.
                if (rc != 0) { error = "Не удалось изменить профиль: ошибка " + rc + (reason != 0 ? " (код " + reason + ")" : ""); return false; }
            }
            return true;
        }

        /// <summary>Подключается к сохранённому профилю по имени.</summary>
        public static bool Connect(Guid iface, string profileName, out string error)
        {
            error = "";
            using (var s = new Session())
            {
                if (!s.Ok) { error = "Служба WLAN недоступна"; return false; }
                Guid g = iface;
                // The name is copied to unmanaged memory because WLAN_CONNECTION_PARAMETERS holds
                // a raw pointer; the finally frees it whether or not WlanConnect succeeds.
                IntPtr nameP = Marshal.StringToHGlobalUni(profileName);
                try
                {
                    var p = new WLAN_CONNECTION_PARAMETERS();
                    p.wlanConnectionMode = 0; // WLAN_CONNECTION_MODE_PROFILE
                    p.strProfile = nameP;
                    p.pDot11Ssid = IntPtr.Zero;
                    p.pDesiredBssidList = IntPtr.Zero;
                    p.dot11BssType = 1; // dot11_BSS_type_infrastructure
                    p.dwFlags = 0;
                    uint rc = WlanConnect(s.Handle, ref g, ref p, IntPtr.Zero);
                    if (rc != 0) { error = "Ошибка подключения: " + rc; return false; }
                }
                finally { Marshal.FreeHGlobal(nameP); }
            }
            return true;
        }

        /// <summary>
        /// Создаёт (перезаписывает) профиль сети с именем, равным SSID, — открытый
        /// или WPA2-PSK, — и подключается к нему как к обычному сохранённому профилю.
        /// </summary>
        public static bool ConnectWithPassword(Guid iface, string ssid, string password,
                                               bool hidden, out string error)
        {
            error = "";
            // A null or empty password means an open network; a password of 1 to 7 characters is
            // rejected before anything is written.
            if (password != null && password.Length > 0 && password.Length < 8)
            {
                error = "Пароль WPA2 должен быть не короче 8 символов";
                return false;
            }
            // The same escaped SSID serves as both the profile name and the SSID element, so the
            // profile is named after the network.
            string name = XmlEscape(ssid);
            string pwd = XmlEscape(password ?? "");
            bool open = string.IsNullOrEmpty(password);

            var xml = new StringBuilder();
            xml.Append("<?xml version=\"1.0\"?>");
            xml.Append("<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">");
            xml.Append("<name>").Append(name).Append("</name>");
            xml.Append("<SSIDConfig><SSID><name>").Append(name).Append("</name></SSID>");
            // Marks the profile as being for a network that does not broadcast its SSID.
            if (hidden) xml.Append("<nonBroadcast>1</nonBroadcast>");
            xml.Append("</SSIDConfig>");
            xml.Append("<connectionType>ESS</connectionType>");
            // New profiles are always created in manual mode; SetAutoConnect can switch them
            // afterwards.
            xml.Append("<connectionMode>manual</connectionMode>");
            xml.Append("<MSM><security><authEncryption>");
            if (open)
            {
                xml.Append("<authentication>open</authentication>");
                xml.Append("<encryption>none</encryption>");
            }
            else
            {
                xml.Append("<authentication>WPA2PSK</authentication>");
                xml.Append("<encryption>AES</encryption>");
            }
            xml.Append("<useOneX>false</useOneX></authEncryption>");
            if (!open)
            {
                xml.Append("<sharedKey><keyType>passPhrase</keyType>");
                // The key is written into the XML as readable text rather than as protected
                // material.
                xml.Append("<protected>false</protected>");
                xml.Append("<keyMaterial>").Append(pwd).Append("</keyMaterial></sharedKey>");
            }
            xml.Append("</security></MSM>");
            xml.Append("</WLANProfile>");

            string profileXml = xml.ToString();
            using (var s = new Session())
            {
                if (!s.Ok) { error = "Служба WLAN недоступна"; return false; }
                Guid g = iface;
                uint reason;
                // Overwrites any existing profile with the same name.
                uint rc = WlanSetProfile(s.Handle, ref g, 0, profileXml, null, true,
                    IntPtr.Zero, out reason);
                // A reason code of 50 adds an extra password hint to the message.
                if (rc != 0) { error = "Не удалось сохранить профиль: ошибка " + rc + (reason != 0 ? " (код " + reason + ")" : "") + (reason == 50 ? " — некорректный пароль" : ""); return false; }
            }
            // Connects through the newly saved profile by name, in a new Session; the error text
            // comes from Connect.
            return Connect(iface, ssid, out error);
        }

        /// <summary>Удаляет сохранённый профиль сети.</summary>
        public static bool Forget(Guid iface, string profileName, out string error)
        {
            error = "";
            using (var s = new Session())
            {
                if (!s.Ok) { error = "Служба WLAN недоступна"; return false; }
                Guid g = iface;
                uint rc = WlanDeleteProfile(s.Handle, ref g, profileName, IntPtr.Zero);
                if (rc != 0) { error = "Не удалось удалить профиль: ошибка " + rc; return false; }
            }
            return true;
        }

        /// <summary>Отключается от текущей сети без выключения адаптера.</summary>
        public static bool Disconnect(Guid iface, out string error)
        {
            error = "";
            using (var s = new Session())
            {
                if (!s.Ok) { error = "Служба WLAN недоступна"; return false; }
                Guid g = iface;
                uint rc = WlanDisconnect(s.Handle, ref g, IntPtr.Zero);
                if (rc != 0) { error = "Ошибка отключения: " + rc; return false; }
            }
            return true;
        }

        /// <summary>
        /// Имя (SSID) текущей подключённой сети или null.
        /// </summary>
        public static string GetConnectedSsid(Guid iface)
        {
            IntPtr ptr;
            // The buffer returned by QueryOpCode is owned here and freed in the finally below.
            if (!QueryOpCode(iface, WLAN_INTF_OPCODE_CURRENT_CONNECTION, out ptr)) return null;
            try
            {
                // WLAN_CONNECTION_ATTRIBUTES: isState (4) + wlanConnectionMode (4) +
                // strProfileName (256 * 2) = 520, дальше DOT11_SSID: длина (4) и данные.
                int off = 520;
                uint ssidLen = (uint)Marshal.ReadInt32(ptr, off);
                // A length of 0 or above 32 returns null, just as a failed query does.
                if (ssidLen == 0 || ssidLen > 32) return null;
                byte[] data = new byte[ssidLen];
                Marshal.Copy(new IntPtr(ptr.ToInt64() + off + 4), data, 0, (int)ssidLen);
                return Encoding.UTF8.GetString(data);
            }
            finally { WlanFreeMemory(ptr); }
        }

        /// <summary>
        /// Returns the software radio state of the first PHY as true or false, or null when the
        /// query fails or the state is neither ON nor OFF.
        /// </summary>
        public static bool? GetRadioOn(Guid iface)
        {
            IntPtr ptr;
            if (!QueryOpCode(iface, WLAN_INTF_OPCODE_RADIO_STATE, out ptr)) return null;
            try
            {
                // WLAN_RADIO_STATE: the PHY count (4), then the first PHY's index (4) and its
                // software state. Unknown (0) or any other value maps to null.
                int r = Marshal.ReadInt32(ptr, 8);
                if (r == DOT11_RADIO_STATE_ON) return true;
                if (r == DOT11_RADIO_STATE_OFF) return false;
                return null;
            }
            finally { WlanFreeMemory(ptr); }
        }

        /// <summary>
        /// Включает/выключает радиомодуль адаптера (DOT11_RADIO_STATE) через wlanapi.
        /// При ошибке пробует включить/выключить сам сетевой адаптер через netsh
        /// (а затем PowerShell).
        /// </summary>
        public static bool SetRadioOn(Guid iface, bool on, out string error)
        {
            error = "";
            using (var s = new Session())
            {
                if (s.Ok)
                {
                    Guid g = iface;
                    // The state goes in as a WLAN_PHY_RADIO_STATE for PHY 0.
                    var state = new WLAN_PHY_RADIO_STATE();
                    state.dot11SoftwareRadioState = on ? DOT11_RADIO_STATE_ON : DOT11_RADIO_STATE_OFF;
                    state.dot11HardwareRadioState = state.dot11SoftwareRadioState;
                    uint rc = WlanSetInterface(s.Handle, ref g,
                        WLAN_INTF_OPCODE_RADIO_STATE, (uint)Marshal.SizeOf(state), ref state, IntPtr.Zero);
                    // Success returns at once with an empty error; any failure falls through to
                    // the netsh path below.
                    if (rc == 0) return true;
                    error = "wlanapi.radio_state: ошибка " + rc;
                }
                else
                {
                    error = "Служба WLAN недоступна";
                }
            }

            // The fallback runs both when the service is unavailable and when the wlanapi call
            // fails.
            string fbError;
            if (SetRadioByNetsh(iface, on, out fbError))
            {
                // The wlanapi error is logged and then cleared, because the fallback succeeded.
                Logger.Write("Радио переключено через netsh (wlanapi недоступен: " + error + ").");
                error = "";
                return true;
            }
            // On total failure the messages are joined: the wlanapi text, then "; ", then the
            // netsh and PowerShell texts.
            error = (error.Length > 0 ? error + "; " : "") + fbError;
            return false;
        }

        /// <summary>
        /// Enables or disables the network adapter itself. Identifies the Wi-Fi
        /// adapter's network interface name by its GUID (via registry and, if needed,
        /// by the Id of System.Net.NetworkInformation.NetworkInterface), then calls
        /// netsh first, and falls back to PowerShell if that fails. Logs every step.
        /// </summary>
        private static bool SetRadioByNetsh(Guid iface, bool on, out string error)
        {
            error = "";
            string ifName = FindIfaceNameByGuid(iface);
            if (string.IsNullOrEmpty(ifName))
            {
                Logger.Write("Радио: имя интерфейса не найдено для GUID " + iface.ToString("B") + ".");
                error = "Не удалось сопоставить Wi-Fi адаптер с интерфейсом Windows";
                return false;
            }
            Logger.Write("Радио: интерфейс «" + ifName + "», netsh admin=" + (on ? "enabled" : "disabled") + ".");

            string stdout, err;
            // Double quotes in the interface name are backslash-escaped so the name stays a single
            // quoted argument.
            string args = "interface set interface name=\"" + ifName.Replace("\"", "\\\"") +
                          "\" admin=" + (on ? "enabled" : "disabled");
            if (NetUtil.RunHidden("netsh.exe", args, out stdout, out err))
            {
                Logger.Write("Радио: netsh выполнил команду успешно.");
                return true;
            }
            Logger.Write("Радио: netsh не сработал (" + err + "), пробую PowerShell…");
            // Inside a PowerShell single-quoted string a quote is doubled, so a name such as Lab's
            // Wi-Fi becomes 'Lab''s Wi-Fi'.
            string ps = (on ? "Enable-NetAdapter" : "Disable-NetAdapter") +
                        " -Name '" + ifName.Replace("'", "''") + "' -Confirm:$false";
            string psErr;
            // The script is passed as Base64 of its UTF-16LE bytes, the form -EncodedCommand
            // expects, so it needs no further command-line quoting.
            if (NetUtil.RunHidden("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " +
                                   Convert.ToBase64String(Encoding.Unicode.GetBytes(ps)),
                                   out stdout, out psErr))
            {
                Logger.Write("Радио: PowerShell выполнил команду успешно.");
                error = "";
                return true;
            }
            Logger.Write("Радио: PowerShell тоже не сработал (" + psErr + ").");
            // Standard output of both runs is ignored; only their error texts are reported.
            error = "netsh: " + err + "; PowerShell: " + psErr;
            return false;
        }

        /// <summary>
        /// Находит имя сетевого интерфейса Windows (например "Wi-Fi"/"WLAN") по GUID
        /// интерфейса Wi-Fi. Сначала через реестр (параметр Name в
        /// …\Control\Network\{4D36E972-…}\{GUID}\Connection), затем через
        /// System.Net.NetworkInformation (там Id — тот же GUID).
        /// </summary>
        private static string FindIfaceNameByGuid(Guid iface)
        {
            // Registry failures, such as a missing key or denied access, are swallowed so the
            // second lookup still runs.
            try
            {
                // ToString("B") formats the GUID in braces, the form used in the subkey name.
                string key = @"SYSTEM\CurrentControlSet\Control\Network\" +
                    "{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + iface.ToString("B") + "\\Connection";
                using (var k = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (k != null)
                    {
                        object o = k.GetValue("Name");
                        string n = o as string;
                        if (!string.IsNullOrEmpty(n)) return n;
                    }
                }
            }
            catch { }

            try
            {
                var all = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                // The Ids are compared in upper case in the same braced format, so differences in
                // letter case do not matter.
                string target = iface.ToString("B").ToUpperInvariant();
                for (int i = 0; i < all.Length; i++)
                {
                    string id = all[i].Id;
                    if (id != null && id.ToUpperInvariant() == target)
                        return all[i].Name;
                }
            }
            catch { }
            // Null when neither lookup finds a name; SetRadioByNetsh then fails without running
            // any command.
            return null;
        }

        /// <summary>
        /// Включено ли фоновое сканирование на интерфейсе
        /// (WLAN_INTF_OPCODE_BACKGROUND_SCAN_ENABLED), null — если не удалось узнать.
        /// </summary>
        public static bool? GetBackgroundScan(Guid iface)
        {
            IntPtr ptr;
            if (!QueryOpCode(iface, WLAN_INTF_OPCODE_BACKGROUND_SCAN_ENABLED, out ptr)) return null;
            try
            {
                // The buffer holds a 32-bit boolean; any non-zero value counts as enabled.
                return Marshal.ReadInt32(ptr) != 0;
            }
            finally { WlanFreeMemory(ptr); }
        }

        /// <summary>
        /// Writes 1 or 0 as a 4-byte value through the int overload of WlanSetInterface; error is
        /// filled only on failure.
        /// </summary>
        public static bool SetBackgroundScan(Guid iface, bool on, out string error)
        {
            error = "";
            using (var s = new Session())
            {
                if (!s.Ok) { error = "Служба WLAN недоступна"; return false; }
                Guid g = iface;
                int val = on ? 1 : 0;
                uint rc = WlanSetInterface(s.Handle, ref g,
                    WLAN_INTF_OPCODE_BACKGROUND_SCAN_ENABLED, 4, ref val, IntPtr.Zero);
                if (rc != 0) { error = "Не удалось изменить режим сканирования: ошибка " + rc; return false; }
            }
            return true;
        }

        /// <summary>
        /// Включена ли автонастройка WLAN на интерфейсе
        /// (WLAN_INTF_OPCODE_AUTOCONF_ENABLED), null — если не удалось узнать.
        /// </summary>
        public static bool? GetAutoConfig(Guid iface)
        {
            IntPtr ptr;
            if (!QueryOpCode(iface, WLAN_INTF_OPCODE_AUTOCONF_ENABLED, out ptr)) return null;
            try
            {
                // Read the same way as in GetBackgroundScan, as a non-zero 32-bit value.
                return Marshal.ReadInt32(ptr) != 0;
            }
            finally { WlanFreeMemory(ptr); }
        }

        /// <summary>
        /// Выполняет WlanQueryInterface с произвольным opcode. При успехе возвращает
        /// ненулевой указатель на буфер данных; освобождать его через WlanFreeMemory
        /// должен вызывающий код.
        /// </summary>
        private static bool QueryOpCode(Guid iface, uint opcode, out IntPtr pData)
        {
            pData = IntPtr.Zero;
            using (var s = new Session())
            {
                if (!s.Ok) return false;
                Guid g = iface;
                uint size, type;
                uint rc = WlanQueryInterface(s.Handle, ref g, opcode, IntPtr.Zero, out size, out pData, out type);
                // A success code with a null buffer also counts as failure, so true always comes
                // with a non-zero pointer.
                if (rc != 0 || pData == IntPtr.Zero) { pData = IntPtr.Zero; return false; }
                return true;
            }
        }

        /// <summary>
        /// Null becomes an empty string; e.g. A&amp;B&lt;1&gt; becomes
        /// A&amp;amp;B&amp;lt;1&amp;gt;, while quotes are left as they are in element text.
        /// </summary>
        private static string XmlEscape(string s)
        {
            if (s == null) return "";
            // Only &, < and > are escaped. & must be replaced first, or the & inside &lt; and &gt;
            // would be escaped again.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Owns one wlanapi client handle for the span of a using block; a failed open leaves
        /// Handle zero, which Ok reports and Dispose skips.
        /// </summary>
        private sealed class Session : IDisposable
        {
            public IntPtr Handle;

            public Session()
            {
                uint ver;
                // Client version 2 is requested; the negotiated version that comes back is not
                // used.
                uint rc = WifiApi.WlanOpenHandle(2, IntPtr.Zero, out ver, out Handle);
                // Handle is forced to zero on any error so that Ok reads false and Dispose does
                // nothing.
                if (rc != 0) Handle = IntPtr.Zero;
            }

            public bool Ok
            {
                get { return Handle != IntPtr.Zero; }
            }

            public void Dispose()
            {
                if (Handle != IntPtr.Zero)
                {
                    WifiApi.WlanCloseHandle(Handle, IntPtr.Zero);
                    // Zeroing the handle makes a second Dispose call a no-op.
                    Handle = IntPtr.Zero;
                }
            }
        }
    }
}
