/*
 * Reads and writes the game's settings files: IniFile handles sectioned files and DxvkConf the
 * flat key = value file, both matching keys case-insensitively. Readers return the caller's
 * default when the file or key is missing; writers take a batch of changes and touch the disk only
 * when the content really differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using A3Update;

namespace A3Launcher
{
    static class IniFile
    {
        /// <summary>
        /// Scans line by line: a bracketed line opens or closes the wanted section, and inside it
        /// the first key = value line with a matching key wins, its value trimmed. A line that
        /// starts with '=' never matches. For section Launcher and key screen, " Screen = window "
        /// under [launcher] returns "window".
        /// </summary>
        public static string Get(string path, string section, string key, string dflt = "")
        {
            if (!File.Exists(path)) return dflt;
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(path, Encoding.GetEncoding(28591)))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                    inSection = string.Equals(line, "[" + section + "]", StringComparison.OrdinalIgnoreCase);
                else if (inSection)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(eq + 1).Trim();
                }
            }
            return dflt;
        }

        /// <summary>Sets several keys in one go. One read, one write, only when something really changed.</summary>
        public static void Set(string path, params (string section, string key, string value)[] sets)
        {
            byte[] old = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            byte[] result = Ini.Set(old, sets);
            // An identical result skips the write, leaving the file and its time stamp untouched.
            if (!result.SequenceEqual(old)) File.WriteAllBytes(path, result);
        }
    }

    /// <summary>
    /// dxvk.conf is a plain "key = value" file.
    /// Our keys are appended if the key is not there yet, a commented-out line is taken over.
    /// </summary>
    static class DxvkConf
    {
        /// <summary>
        /// Lines starting with # are skipped, and the first active line for the key wins.
        /// </summary>
        public static string Get(string path, string key, string dflt)
        {
            if (!File.Exists(path)) return dflt;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return dflt;
        }

        public static void Set(string path, IEnumerable<(string key, string value)> sets)
        {
            List<string> lines = File.Exists(path)
                ? File.ReadAllLines(path).ToList()
                : new List<string>();
            string before = string.Join("\r\n", lines);
            foreach (var (key, value) in sets)
            {
                // An active line for the key is taken at once; failing that, the first
                // commented-out one, such as "# d3d9.presentInterval = 1", is reused; otherwise
                // the line is appended at the end.
                int at = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    string l = lines[i].Trim();
                    bool disabled = l.StartsWith("#");
                    if (disabled) l = l.TrimStart('#').Trim();
                    int eq = l.IndexOf('=');
                    if (eq > 0 && string.Equals(l.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!disabled) { at = i; break; }
                        if (at < 0) at = i;
                    }
                }
                // The replacement is always written uncommented as "key = value", dropping any
                // indentation.
                string line = key + " = " + value;
                if (at >= 0) lines[at] = line;
                else lines.Add(line);
            }
            string after = string.Join("\r\n", lines);
            // Comparing the joined lines means a batch that changes nothing never rewrites the
            // file; a written file always ends with one CRLF.
            if (after != before) File.WriteAllText(path, after + "\r\n");
        }
    }
}
