/*
 * Parses INI files into sections of key/value pairs. Both section and key names are compared
 * without regard to case. Only ';' starts a comment line. A missing file leaves the data empty,
 * and Get then returns the caller's default.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EfacturaDownloadJob
{
    public class SimpleIni
    {
        private readonly Dictionary<string, Dictionary<string, string>> _data
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public SimpleIni(string path)
        {
            Load(path);
        }

        public void Load(string path)
        {
            if (!File.Exists(path)) return;

            string current = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Lines starting with '#' are not comments here and are parsed like any other
                // line.
                if (line.StartsWith(";") || line == "") continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (!_data.ContainsKey(current))
                        _data[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    // Splitting at the first '=' only, so a value may itself contain '='. A line
                    // without '=' is ignored, and a line starting with '=' stores a key that is an
                    // empty string.
                    var parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim();
                        string val = parts[1].Trim();

                        // Keys before any header go under the "" section, which TokenSettings
                        // reads as its fallback.
                        if (!_data.ContainsKey(current))
                            _data[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        // A repeated key overwrites the earlier one. Calling Load again merges the
                        // new file over the data already loaded.
                        _data[current][key] = val;
                    }
                }
            }
        }

        public string Get(string section, string key, string def = "")
        {
            if (_data.TryGetValue(section, out var sec) &&
                sec.TryGetValue(key, out var val))
                return val;
            return def;
        }
    }
}
