using System;
using System.Collections.Generic;

namespace NorvaNex
{
    internal static class AppConsts
    {
        public const string AppTitle = "bg.alvario.ru — диагностика интернета";
        public const string Version = "1.0.0";
        public const string PingLogFile = "ping_log.txt";
        public const string MinimizedArg = "/minimized";

        /// <summary>
        /// Узлы вкладки «Пинг»: первый — сеть провайдера, два других — интернет.
        /// Запись nodes в настройках (три узла через запятую) заменяет их.
        /// </summary>
        public static readonly string[] Nodes = LoadNodes();

        private static string[] LoadNodes()
        {
            string v;
            if (AppSettings.Load().TryGetValue("nodes", out v))
            {
                string[] parts = v.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
                if (parts.Length == 3) return parts;
            }
            return new string[] { "bg.alvario.ru", "8.8.8.8", "ya.ru" };
        }
    }
}
