namespace NetManager
{
    // одна строка в списке мониторинга: конфиг + последний статус + счётчики отправленных/полученных
    internal sealed class MonItem
    {
        public MonitorHost Cfg;
        public bool Up = true;
        public double Last = -1;   // мс, -1 = нет данных
        public int Sent, Recv;

        public string BuildText()
        {
            string s = Cfg.Host + "  (" + Cfg.IntervalSec + " с)";
            // A down host shows the no-connection notice even if an old time is still stored in
            // Last.
            if (!Up) return s + "  —  НЕТ СВЯЗИ";
            // Rounds to whole milliseconds, so 12.6 is shown as "13 мс".
            if (Last >= 0) return s + "  —  " + Last.ToString("0") + " мс";
            // The host is up but has no measurement yet, because Last is still -1.
            return s + "  —  …";
        }

        public override string ToString()
        {
            return BuildText();
        }
    }
}
