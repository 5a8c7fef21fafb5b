/*
 * Parses an INI file into a section-to-key-to-value dictionary where names are compared with case
 * sensitivity. Blank lines and lines starting with ';' or '#' are skipped. Read returns an empty
 * string for anything missing, including when the file does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EfacturaDownloadJob
{
    internal class IniFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> _data
            = new Dictionary<string, Dictionary<string, string>>();

        public IniFile(string path)
        {
            if (!File.Exists(path)) return;

            string current = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Lines are trimmed first, so an indented comment or section header is still
                // recognized.
                if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2);
                    if (!_data.ContainsKey(current))
                        _data[current] = new Dictionary<string, string>();
                }
                else
                {
                    int idx = line.IndexOf('=');
                    // The key must have at least one character before '='. The value is everything
                    // after the first '=', so a value can contain '='. A repeated key keeps its
                    // last value.
                    if (idx > 0)
                    {
                        string key = line.Substring(0, idx).Trim();
                        string val = line.Substring(idx + 1).Trim();
                        // Keys that appear before any section header are stored under the
                        // empty-string section.
                        if (!_data.ContainsKey(current))
                            _data[current] = new Dictionary<string, string>();
                        _data[current][key] = val;
                    }
                }
            }
        }

        /// <summary>
        /// The argument order is key and then section, which is the reverse of SimpleIni.Get.
        /// </summary>
        public string Read(string key, string section)
        {
            if (_data.TryGetValue(section, out var s) && s.TryGetValue(key, out var v))
                return v;
            return "";
        }
    }
}
