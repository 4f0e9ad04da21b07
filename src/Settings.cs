/*
 * Keeps app settings as string pairs in memory, backed by a key=value text file in the user's
 * local app data folder. Load must run before reads to pick up saved values, and every Set
 * rewrites the whole file at once. The typed helpers store booleans as 1 or 0 and fall back to the
 * caller's default when a value is absent or cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelroDex
{
    internal static class Settings
    {
        /// <summary>
        /// Creates the folder on every access so the file read and write never meet a missing
        /// directory.
        /// </summary>
        public static string Dir
        {
            get
            {
                string d = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SelroDex");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Dir, "settings.txt"); }
        }

        private static Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// Splits each line at the first '=', so a value may itself contain '='. Lines with no key
        /// before the '=' are skipped, and a missing file leaves the defaults in place.
        /// </summary>
        public static void Load()
        {
            try
            {
                lock (values)
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) values[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the file with one key=value line per pair; write errors are ignored, so the
        /// change then lives only in memory.
        /// </summary>
        public static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in values)
                {
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                }
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        public static string Get(string k, string d)
        {
            string x;
            lock (values) return values.TryGetValue(k, out x) ? x : d;
        }

        public static int GetI(string k, int d)
        {
            int x;
            return Int32.TryParse(Get(k, String.Empty), out x) ? x : d;
        }

        public static bool GetB(string k, bool d)
        {
            string x = Get(k, String.Empty);
            // An empty stored value counts as absent; any text other than 1 reads as false.
            return x == String.Empty ? d : x == "1";
        }

        public static void Set(string k, object o)
        {
            lock (values)
            {
                // Booleans become 1 or 0 to match GetB; other values use their default string
                // form.
                values[k] = (o is bool) ? (((bool)o) ? "1" : "0") : Convert.ToString(o);
                Save();
            }
        }
    }
}
