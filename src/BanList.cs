/*
 * Keeps two sets of banned ids, compared ignoring case: session bans held only in memory until
 * ClearSession, and permanent bans with an optional note, kept in a text file in the config
 * folder. The file is read on first use and rewritten whole after each permanent change. IsBanned
 * checks both sets. A null or empty id is never reported banned and never stored. Read or write
 * failures are logged as warnings and leave the in-memory sets as they are.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;

namespace CloverPitCoop
{
    internal static class BanList
    {
        // Sessions live in memory; permanents in a plain text file,
        // one id per line. Delete a line to unban.
        static readonly HashSet<string> _session = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> _permanent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static bool _loaded;

        static string FilePath => Path.Combine(Paths.ConfigPath, "CloverPitCoop.bans.txt");

        public static int SessionCount => _session.Count;
        public static int PermanentCount { get { Load(); return _permanent.Count; } }

        public static bool IsBanned(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            Load();
            return _session.Contains(id) || _permanent.ContainsKey(id);
        }

        public static void BanSession(string id) { if (!string.IsNullOrEmpty(id)) _session.Add(id); }

        public static void BanPermanent(string id, string name)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Loading first means Save writes back the entries already in the file along with this
            // one, instead of replacing the file with this entry alone.
            Load();
            // Banning an id again replaces its note and adds no second line.
            _permanent[id] = name ?? "";
            Save();
        }

        public static void ClearSession() { _session.Clear(); }

        public static void ClearPermanent() { Load(); _permanent.Clear(); Save(); }

        static void Load()
        {
            if (_loaded) return;
            // Set before the try, and never reset, so the file is read at most once per process: a
            // missing or unreadable file is not retried, and hand edits made later take effect
            // only after a restart.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // For the line "abc123  # griefer" the id is "abc123" and the note is
                    // "griefer"; a line with no # gives a note of "".
                    int hash = line.IndexOf('#');
                    string id = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
                    string note = hash >= 0 ? line.Substring(hash + 1).Trim() : "";
                    if (id.Length > 0) _permanent[id] = note;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Ban list unreadable: " + ex.Message); }
        }

        static void Save()
        {
            try
            {
                List<string> lines = new List<string> { "# CloverPit Co-op permanent bans. One id per line; text after # is a note. Delete a line to unban." };
                foreach (KeyValuePair<string, string> kv in _permanent)
                    lines.Add(kv.Value.Length > 0 ? kv.Key + "  # " + kv.Value : kv.Key);
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Ban list save failed: " + ex.Message); }
        }
    }
}
