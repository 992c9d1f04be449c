/*
 * Plain data holders for Wi-Fi scan results and wireless interfaces, each rendered as its SSID or
 * name through ToString.
 */
using System;

namespace NetManager
{
    internal sealed class WifiNetwork
    {
        public string Ssid = "";
        public int Signal;
        public bool Secured;
        public bool Connectable;
        public bool HasProfile;
        public bool Connected;
        public string ProfileName = "";
        // Частота в МГц
        public int Frequency;
        public bool Hidden;          // скрытая сеть (пустой SSID в эфире)
        // Диапазон по частоте BSSID: 2.4/5/6 ГГц
        public string BandLabel
        {
            // Maps Frequency in MHz to a band by half-open ranges; e.g. 2437 gives 2.4 GHz, 5180
            // gives 5 GHz, 5955 gives 6 GHz, and 0 or any other value gives an empty string.
            get
            {
                if (Frequency >= 2400 && Frequency < 2500) return "2.4 ГГц";
                if (Frequency >= 5000 && Frequency < 5900) return "5 ГГц";
                if (Frequency >= 5900 && Frequency < 7200) return "6 ГГц";
                return "";
            }
        }
        public override string ToString() { return Ssid; }
    }

    internal sealed class WifiIface
    {
        public Guid Id;
        public string Name = "";
        public int State;
        public override string ToString() { return Name; }
    }
}
