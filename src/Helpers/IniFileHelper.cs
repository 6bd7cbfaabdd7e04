/*
 * Reads a plain INI file line by line. One method lists its section names, and the other looks up
 * one key's value within a named section. Lines are not trimmed before the bracket check, so an
 * indented header is not treated as a section.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorreRio.Helpers
{
    public static class IniFileHelper
    {
        /// <summary>
        /// The payroll INI file that lists the desktop databases.
        /// </summary>
        public static string PayrollIniFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelreriaPayroll", "MelreriaPayroll.ini");

        public static List<string> ReadIniFile(string iniFilePath, Action<string> logActivity)
        {
            var sections = new List<string>();
            try
            {
                if (logActivity != null)
                    logActivity("Reading INI");

                // Errors such as a missing file are logged, and the method returns an empty list
                // instead of throwing.
                foreach (string line in File.ReadAllLines(iniFilePath))
                {
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Trim strips every leading and trailing bracket, so "[[A]]" yields "A".
                        string section = line.Trim('[', ']');
                        sections.Add(section);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logActivity != null)
                    logActivity($"Error reading INI file: {ex.Message}");
            }
            return sections;
        }

        public static string GetIniValue(string iniFilePath, string section, string key)
        {
            // Unlike ReadIniFile, this method throws when the file is missing or unreadable, and
            // it returns null when the section or key is absent.
            var lines = File.ReadAllLines(iniFilePath);
            bool isTargetSection = false;

            foreach (string line in lines)
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    isTargetSection = line.Trim('[', ']').Equals(section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                // StartsWith alone also matches longer keys, such as "Path" against "PathX=1". The
                // split and the exact compare reject those lines and let the search go on. The
                // first exact match in the section wins.
                if (isTargetSection && line.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    var keyValue = line.Split(new[] { '=' }, 2);
                    if (keyValue.Length == 2 && keyValue[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                        return keyValue[1].Trim();
                }
            }
            return null;
        }
    }
}
