// Stand-in for the provider's site (the cabinet site): the subscribers it knows,
// read from subscribers.txt (the format is described at the top of that file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CabinetSite
{
    internal sealed class Subscriber
    {
        public string Number, Password, Name, Address;
        public string From, To; // dd.MM.yyyy; To may also be "∞"
        public bool InternetOn;

        // The line cabinet_info.php answers: "Name [Address] dd.MM.yyyy-dd.MM.yyyy".
        public string InfoLine()
        {
            return Name + " [" + Address + "] " + From + "-" + To;
        }

        // Reads the whole file; a malformed line throws, naming the file and line.
        public static Dictionary<string, Subscriber> Load(string path)
        {
            var all = new Dictionary<string, Subscriber>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string where = Path.GetFileName(path) + ":" + (i + 1) + ": ";
                string[] f = line.Split('|');
                if (f.Length != 7)
                    throw new FormatException(where + "expected 7 fields split by '|', found " + f.Length);
                for (int k = 0; k < f.Length; k++) f[k] = f[k].Trim();

                var s = new Subscriber();
                s.Number = f[0];
                s.Password = f[1];
                s.Name = f[2];
                s.Address = f[3];
                s.From = Day(f[4], false, where);
                s.To = Day(f[5], true, where);
                if (f[6] == "on") s.InternetOn = true;
                else if (f[6] != "off") throw new FormatException(where + "internet must be on or off, not \"" + f[6] + "\"");
                if (s.Number.Length == 0) throw new FormatException(where + "empty number");
                if (all.ContainsKey(s.Number)) throw new FormatException(where + "number " + s.Number + " appears twice");
                all[s.Number] = s;
            }
            return all;
        }

        // "dd.MM.yyyy", or "+N"/"-N"/"N" days from today, or (for the end only) "∞".
        static string Day(string text, bool mayBeEndless, string where)
        {
            if (mayBeEndless && text == "∞") return text;
            int days;
            if (int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out days))
                return DateTime.Today.AddDays(days).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            DateTime d;
            if (DateTime.TryParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            throw new FormatException(where + "bad date \"" + text + "\" (want dd.MM.yyyy, +N, -N" + (mayBeEndless ? " or ∞)" : ")"));
        }
    }
}
