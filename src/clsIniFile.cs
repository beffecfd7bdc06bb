/*
 * Looks up single values in an ini file whose path is fixed at construction; the whole file is
 * read again on every lookup, so edits between calls are seen.
 */
namespace MaskeEFTPepper
{
    using System;
    using System.IO;

    internal class clsIniFile
    {
        private string path = string.Empty;

        public clsIniFile(string path)
        {
            this.path = path;
        }

        public string IniReadValue(string section, string key)
        {
            // Reads like a Windows ini file: section and key names match case-insensitively, lines
            // starting with ';' are comments, a missing file, section or key gives "".
            if (!File.Exists(this.path))
            {
                return string.Empty;
            }
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(this.path))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    // Each header line decides the section afresh, so a key under a later section
                    // is not found, and a section that appears twice is searched both times.
                    inSection = string.Equals(line.Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && !line.StartsWith(";"))
                {
                    int pos = line.IndexOf('=');
                    // pos > 0 skips lines without '=' and lines with an empty key; the first
                    // matching line wins.
                    if (pos > 0 && string.Equals(line.Substring(0, pos).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(pos + 1).Trim();
                    }
                }
            }
            return string.Empty;
        }
    }
}
