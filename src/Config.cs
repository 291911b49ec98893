/*
 * Keeps key/value settings in a text file of key:value lines, loaded into a dictionary when the
 * class is first used. Each change made through SetEntry or RemoveEntry rewrites the whole file
 * from the dictionary. GetEntry with a default stores that default the first time it is requested.
 */
using System.Linq;

namespace PluralRichPresence
{
    public static class Config
    {
        private const string CFG_FILE = "plurality.cfg";

        private static Dictionary<string, string> cfgEntries = new Dictionary<string, string>();

        private const string SEPERATOR = ":";

        /// <summary>
        /// Runs once before any member is used, so every call sees the loaded entries.
        /// </summary>
        static Config()
        {
            loadCfg();
        }

        private static void loadCfg()
        {
            cfgEntries.Clear();

            // A missing file is first created empty, so the read below always has a file to open.
            if(!File.Exists(CFG_FILE))
            {
                saveCfg();
            }

            using(StreamReader reader = File.OpenText(CFG_FILE))
            {
                string? nextLine = reader.ReadLine();

                while(nextLine != null)
                {
                    // Only the first colon splits the line: "a: b:c" gives key "a" and value
                    // "b:c". A line with no colon uses the whole line as the key and an empty
                    // value.
                    string[] entryContents = nextLine.Split(SEPERATOR);
                    cfgEntries.Add(entryContents.First().Trim(), String.Join(SEPERATOR, entryContents.Skip(1)).Trim());

                    nextLine = reader.ReadLine();
                }
            }
        }

        private static void saveCfg()
        {
            using(StreamWriter writer = File.CreateText(CFG_FILE))
            {
                foreach(var entry in cfgEntries)
                {
                    writer.WriteLine(string.Join(SEPERATOR, new string[] { entry.Key.Trim(), entry.Value.Trim() }));
                }
            }
        }

        public static void SetEntry(string key, string value)
        {
            key = key.Trim();
            // Line breaks are stripped so a value cannot span lines and break the
            // one-entry-per-line file format.
            value = value.Trim().ReplaceLineEndings(String.Empty);

            if(EntryExists(key))
            {
                cfgEntries[key] = value;
            } else
            {
                cfgEntries.Add(key, value);
            }

            saveCfg();
        }

        public static bool EntryExists(string key)
        {
            return cfgEntries.ContainsKey(key);
        }

        public static string GetEntry(string key)
        {
            if(!EntryExists(key))
            {
                return string.Empty;
            }

            return cfgEntries[key];
        }

        public static void RemoveEntry(string key)
        {
            cfgEntries.Remove(key.Trim());
            saveCfg();
        }

        public static string GetEntry(string key, string defaultValue)
        {
            if(!EntryExists(key))
            {
                SetEntry(key, defaultValue);
                return defaultValue;
            }
            else
            {
                return GetEntry(key);
            }
        }
    }
}
