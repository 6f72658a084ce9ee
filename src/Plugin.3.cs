using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BigInteger = System.Numerics.BigInteger;

namespace CloverPitCoop
{
    [Serializable]
    internal class Placement
    {
        public Vector3 position = Vector3.zero;
        public float yaw = 0f;
        public float scale = 1f;

        public Placement() { }
        public Placement(Vector3 p, float y, float s = 1f) { position = p; yaw = y; scale = s; }
    }

    [Serializable]
    internal class GeneralSettings
    {
        public bool enabled = true;
        public bool rebuildGameMeshes = true;
    }

    [Serializable]
    internal class RulesSettings
    {
        public int startingResourcesMultiplier = 2;
        public int vanillaStartingDeposit = 30;
        public int debtMultiplier = 2;
        public bool clientUsesHostDebt = true;
        public bool scaleMemoryCardGrants = true;
        public bool interestsGrowPaysForBoth = true;
        public bool atmShowsCombinedRounds = true;
        public bool waitForPartnerRoundsBeforeDying = true;
        public bool holdDeathForPartnerLastChance = true;
        public bool loseTogether = true;
        public bool holdDeadlineWhilePartnerSpins = true;
        public bool sharedSkeleton = true;
        public bool lockEquippedLimbs = true;
        public bool shareHostMemoryCard = true;
        public bool doorNeedsBothKeys = true;
        public bool doorNeedsBothClicks = true;
        public bool disableDlc = true;
    }

    [Serializable]
    internal class SyncSettings
    {
        public float statusPerSecond = 30f;
        public float stationPerSecond = 24f;
        public float screenFramesPerSecond = 16f;
        public int screenMaxSize = 512;
        public int screenJpegQuality = 70;
        public float charmCheckSeconds = 0.25f;
        public float charmResendSeconds = 3f;
        public float partnerTimeoutSeconds = 15f;
        public bool requireSameModVersion = true;
        public bool syncColors = true;
        public bool syncSprites = true;
        public bool syncLights = true;
        public bool syncParticles = true;
        public bool syncMaterials = true;
        public bool syncSounds = true;
        public float partnerSoundVolume = 0.7f;
        public float partnerSoundDistance = 20f;
        public int maxSoundsPerSecond = 25;
        public bool mutePartnerMachineWhilePlaying = true;
        public bool partnerHalfIsSolid = true;
    }

    [Serializable]
    internal class AvatarSettings
    {
        public float skullYaw = 0f;
        public bool show = true;
        public string style = "capsule";
        public float skullSize = 0.6f;
        public float armLength = 1f;
        public float legLength = 1f;
        public Color boneColor = new Color(0.86f, 0.80f, 0.68f, 1f);
        public Color color = new Color(0.55f, 0.75f, 0.45f, 1f);
        public Color strapColor = new Color(0.33f, 0.22f, 0.12f, 1f);
        public Color metalColor = new Color(0.58f, 0.60f, 0.57f, 1f);
        public Color darkColor = new Color(0.16f, 0.15f, 0.14f, 1f);
        public Color visorColor = new Color(0.05f, 0.08f, 0.09f, 1f);
        public Color skinColor = new Color(0.62f, 0.55f, 0.47f, 1f);
        public Color eyeColor = new Color(0.08f, 0.08f, 0.08f, 1f);
        public float smoothing = 12f;
        public bool showName = true;
        public float nameSize = 0.05f;
        public Color nameColor = Color.white;
    }

    [Serializable]
    internal class UiSettings
    {
        public string menuKey = "F6";
        public bool showStatus = true;
        public float toastSeconds = 6f;
        public int maxToasts = 4;
        public int toastFontSize = 26;
    }

    [Serializable]
    internal class ConnectionSettings
    {
        public string directJoinAddress = "127.0.0.1";
        public int directPort = 27777;
        public bool steamLobbyFriendsOnly = true;
    }

    internal static class BanList
    {
        // Sessions live in memory; permanents in a plain text file,
        // one id per line. Delete a line to unban.
        static readonly HashSet<string> _session = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids are compared case-insensitively, so ids differing only in case count as one entry.
        /// The value is the note written after # in the file.
        /// </summary>
        static readonly Dictionary<string, string> _permanent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static bool _loaded;

        static string FilePath => Path.Combine(Paths.ConfigPath, "CloverPitCoop.bans.txt");

        /// <summary>
        /// This does not load the file, because session bans live only in memory.
        /// </summary>
        public static int SessionCount => _session.Count;
        public static int PermanentCount { get { Load(); return _permanent.Count; } }

        public static bool IsBanned(string id)
        {
            // A null or empty id is never reported as banned.
            if (string.IsNullOrEmpty(id)) return false;
            Load();
            return _session.Contains(id) || _permanent.ContainsKey(id);
        }

        public static void BanSession(string id) { if (!string.IsNullOrEmpty(id)) _session.Add(id); }

        public static void BanPermanent(string id, string name)
        {
            if (string.IsNullOrEmpty(id)) return;
            Load();
            // Banning an id again replaces its note. A null name is stored as an empty note. The
            // file is rewritten right away.
            _permanent[id] = name ?? "";
            Save();
        }

        public static void ClearSession() { _session.Clear(); }

        public static void ClearPermanent() { Load(); _permanent.Clear(); Save(); }

        static void Load()
        {
            if (_loaded) return;
            // The flag is set before reading, so an unreadable file is tried once only. Later
            // calls then work from whatever was loaded.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    // Blank lines and lines that start with # are skipped. This includes the
                    // header that Save writes.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int hash = line.IndexOf('#');
                    // Everything after the first # is the note, so an id can't contain #. When an
                    // id appears on several lines, the last one wins.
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
                // The header starts with # so Load skips it. Lines with a note are written as "id
                // # note", which Load splits at the first #.
                List<string> lines = new List<string> { "# CloverPit Co-op permanent bans. One id per line; text after # is a note. Delete a line to unban." };
                foreach (KeyValuePair<string, string> kv in _permanent)
                    lines.Add(kv.Value.Length > 0 ? kv.Key + "  # " + kv.Value : kv.Key);
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Ban list save failed: " + ex.Message); }
        }
    }

    [Serializable]
    internal class LayoutSettings
    {
        public Placement atm = new Placement(new Vector3(4.0f, 4.0f, 6.7f), -90f, 1f);
        public Placement deadlineMonitor = new Placement(new Vector3(4.10f, 7.39f, 6.95f), -90f, 1f);
        public Placement patternsPoster = new Placement(new Vector3(-3.98f, 6.25f, 3.15f), 180f, 0.75f);
        public Placement symbolsPoster = new Placement(new Vector3(-3.98f, 6.25f, 5.6f), 0f, 0.75f);
        public Placement ticketMachine = new Placement(new Vector3(4.6f, 4.48f, -6.95f), 90f, 1f);
        public Placement deadlineBonusScreen = new Placement(new Vector3(3.2f, 4.9f, -6.9f), 90f, 1f);
        public Placement rewardBox = new Placement(new Vector3(2.6f, 6.6f, -6.95f), 90f, 1f);
        public Placement securityCamera = new Placement(new Vector3(4.0f, 9.4f, -6.95f), 90f, 1f);
        public Placement goldenToiletSticker = new Placement(new Vector3(3.0f, 4.0f, -6.96f), 90f, 1f);
        public bool hideMagazineStand = true;
        public bool hideSurgeryMachine = true;
    }

    [Serializable]
    internal class DebugSettings
    {
        public bool dumpRoomOnLoad = false;
        public string dumpKey = "F8";
        public string reapplyKey = "F7";
    }

    // Everything that must match between both halves. The host sends
    // its rules and layout when a client joins, and the client uses
    // them for the whole session.
    [Serializable]
    internal class SharedSettings
    {
        public RulesSettings rules = new RulesSettings();
        public LayoutSettings layout = new LayoutSettings();
    }

    [Serializable]
    internal class CoopConfig
    {
        /// <summary>
        /// This is an ordinary field, so the text is saved into the JSON file as a readable note.
        /// </summary>
        public string _about = "CloverPit Co-op settings. Save this file while the game runs to apply. Delete a key to get its default back. Keys use Unity KeyCode names (F6, Insert, ...). When you join someone, their rules and layout are used for that session; this file is not changed.";
        public GeneralSettings general = new GeneralSettings();
        public RulesSettings rules = new RulesSettings();
        public SyncSettings sync = new SyncSettings();
        public AvatarSettings avatar = new AvatarSettings();
        public UiSettings ui = new UiSettings();
        public ConnectionSettings connection = new ConnectionSettings();
        public LayoutSettings layout = new LayoutSettings();
        public DebugSettings debug = new DebugSettings();

        /// <summary>
        /// These fields hold runtime state and stay out of JSON. The round-trip in Rebuild leaves
        /// them untouched.
        /// </summary>
        [NonSerialized]
        string _path;
        // What this player saved. Kept separate so a game can bring in
        // the host's rules and layout without ever writing them down.
        [NonSerialized]
        private CoopConfig _file;
        [NonSerialized]
        private string _hostShared;
        [NonSerialized]
        private string _lastWritten;
        [NonSerialized]
        public Action Changed;

        /// <summary>
        /// This is true as soon as any host JSON has been set, even when that JSON could not be
        /// read and our own rules and layout are in use.
        /// </summary>
        public bool UsingHostSettings => _hostShared != null;

        public static CoopConfig Load(string path)
        {
            CoopConfig config = new CoopConfig();
            config._path = path;
            config._file = ReadFile(path);
            // This saves the migrated and sanitized file values before any host settings exist.
            // Host rules and layout therefore never reach the file.
            config.WriteFile();   // fills in any new keys for people upgrading
            config.Rebuild();
            return config;
        }

        static CoopConfig ReadFile(string path)
        {
            CoopConfig file = new CoopConfig();
            try
            {
                // Keys missing from the file keep the defaults of the fresh object. This is how
                // deleting a key restores its default.
                if (File.Exists(path)) JsonUtility.FromJsonOverwrite(File.ReadAllText(path), file);
            }
            catch (Exception ex) { Plugin.Log.LogError("Config: could not read " + path + " (" + ex.Message + "). Using defaults until it's fixed."); }
            AvatarSettings defaults = new AvatarSettings();
            // Old default colours move to the current defaults, but only
            // while nothing has been changed by hand.
            bool onOldColours = Near(file.avatar.color, new Color(0.25f, 0.45f, 0.62f, 1f)) || Near(file.avatar.color, new Color(0.3f, 0.31f, 0.26f, 1f));
            // An older default poster position is moved back to the current one.
            if (file.layout.patternsPoster != null && (file.layout.patternsPoster.position - new Vector3(-3.98f, 10.2f, 4.25f)).sqrMagnitude < 0.01f)
            {
                LayoutSettings d = new LayoutSettings();
                file.layout.patternsPoster = d.patternsPoster;
                file.layout.symbolsPoster = d.symbolsPoster;
            }
            if (onOldColours)
            {
                file.avatar.style = defaults.style;
                file.avatar.color = defaults.color;
                // Eye and name colours are reset only if they are also still on their old values.
                if (Near(file.avatar.eyeColor, new Color(0.9f, 0.25f, 0.1f, 1f))) file.avatar.eyeColor = defaults.eyeColor;
                if (Near(file.avatar.nameColor, new Color(0.95f, 0.55f, 0.1f, 1f))) file.avatar.nameColor = defaults.nameColor;
            }
            file.Sanitize();
            return file;
        }

        public void ReloadFile()
        {
            // _hostShared is kept, so while joined, a reload changes only the settings the host
            // doesn't supply.
            _file = ReadFile(_path);
            Rebuild();
            Plugin.Log.LogInfo("Config reloaded" + (UsingHostSettings ? " (rules and layout still come from the host)." : "."));
        }

        public void SetHostShared(string json)
        {
            // The same host JSON arriving again is ignored, so Changed fires only on a real
            // difference. Passing null goes back to this player's own rules and layout.
            if (json == _hostShared) return;
            _hostShared = json;
            Rebuild();
        }

        // Mix our own settings with the host's rules and layout.
        void Rebuild()
        {
            // Start each rebuild from this player's own file values, so rules and layout from an
            // earlier host, or from no host, don't carry over into the new merge.
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(_file), this);
            if (_hostShared != null)
            {
                try
                {
                    SharedSettings shared = new SharedSettings();
                    // Sections the host JSON leaves out keep the defaults of a fresh
                    // SharedSettings, not our values. If parsing throws, rules and layout stay as
                    // copied from our file.
                    JsonUtility.FromJsonOverwrite(_hostShared, shared);
                    rules = shared.rules;
                    layout = shared.layout;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Host settings unreadable, using our own: " + ex.Message); }
            }
            // This runs after the host merge, so the host's values get the same clamps and null
            // checks as our own.
            Sanitize();
            // A throwing handler is only logged, so it can't abort a reload or a host update
            // halfway.
            try { if (Changed != null) Changed(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Config change handler: " + ex.Message); }
        }

        /// <summary>
        /// This updates the file copy and the live copy directly, without Rebuild. Host rules and
        /// layout stay in place and Changed does not fire.
        /// </summary>
        public void SaveConnection(string address, int port)
        {
            _file.connection.directJoinAddress = address;
            _file.connection.directPort = port;
            // Clean the file copy first so the live copy takes the corrected values. For example,
            // port 0 becomes 1 and a blank address becomes 127.0.0.1.
            _file.Sanitize();
            connection.directJoinAddress = _file.connection.directJoinAddress;
            connection.directPort = _file.connection.directPort;
            WriteFile();
        }

        public string SharedJson()
        {
            // This sends the live, merged and sanitized values, not what is in this player's file.
            return JsonUtility.ToJson(new SharedSettings { rules = rules, layout = layout });
        }

        void WriteFile()
        {
            try
            {
                string json = JsonUtility.ToJson(_file, true);
                // Skip the write when the JSON matches what was last written or what is already on
                // disk. An unchanged file is then never rewritten.
                if (json == _lastWritten) return;
                if (File.Exists(_path) && File.ReadAllText(_path) == json) { _lastWritten = json; return; }
                File.WriteAllText(_path, json);
                _lastWritten = json;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Config save failed: " + ex.Message); }
        }

        void Sanitize()
        {
            // Each missing or null section gets fresh defaults here, so the code below can use
            // every section without null checks.
            if (general == null) general = new GeneralSettings();
            if (rules == null) rules = new RulesSettings();
            if (sync == null) sync = new SyncSettings();
            if (avatar == null) avatar = new AvatarSettings();
            if (ui == null) ui = new UiSettings();
            if (connection == null) connection = new ConnectionSettings();
            if (layout == null) layout = new LayoutSettings();
            if (debug == null) debug = new DebugSettings();

            rules.startingResourcesMultiplier = Mathf.Clamp(rules.startingResourcesMultiplier, 1, 100);
            rules.debtMultiplier = Mathf.Clamp(rules.debtMultiplier, 1, 100);
            // Only a floor of 0 applies here; there is no upper limit.
            rules.vanillaStartingDeposit = Mathf.Max(0, rules.vanillaStartingDeposit);

            sync.statusPerSecond = Mathf.Clamp(sync.statusPerSecond, 1f, 120f);
            sync.stationPerSecond = Mathf.Clamp(sync.stationPerSecond, 1f, 120f);
            // Unlike the other rates, 0 is allowed here. The same goes for maxSoundsPerSecond.
            sync.screenFramesPerSecond = Mathf.Clamp(sync.screenFramesPerSecond, 0f, 60f);
            sync.screenMaxSize = Mathf.Clamp(sync.screenMaxSize, 64, 1024);
            sync.screenJpegQuality = Mathf.Clamp(sync.screenJpegQuality, 10, 100);
            sync.charmCheckSeconds = Mathf.Clamp(sync.charmCheckSeconds, 0.05f, 10f);
            sync.charmResendSeconds = Mathf.Clamp(sync.charmResendSeconds, 0.5f, 60f);
            sync.partnerTimeoutSeconds = Mathf.Clamp(sync.partnerTimeoutSeconds, 3f, 600f);
            sync.partnerSoundVolume = Mathf.Clamp01(sync.partnerSoundVolume);
            sync.partnerSoundDistance = Mathf.Clamp(sync.partnerSoundDistance, 1f, 200f);
            sync.maxSoundsPerSecond = Mathf.Clamp(sync.maxSoundsPerSecond, 0, 200);

            avatar.smoothing = Mathf.Clamp(avatar.smoothing, 0.1f, 100f);
            avatar.nameSize = Mathf.Clamp(avatar.nameSize, 0.005f, 1f);

            ui.toastSeconds = Mathf.Clamp(ui.toastSeconds, 0.5f, 60f);
            ui.maxToasts = Mathf.Clamp(ui.maxToasts, 1, 20);
            ui.toastFontSize = Mathf.Clamp(ui.toastFontSize, 8, 96);

            // Keep the port in the 1 to 65535 range.
            connection.directPort = Mathf.Clamp(connection.directPort, 1, 65535);
            if (string.IsNullOrWhiteSpace(connection.directJoinAddress)) connection.directJoinAddress = "127.0.0.1";

            foreach (Placement p in new[] { layout.atm, layout.deadlineMonitor, layout.patternsPoster, layout.ticketMachine, layout.deadlineBonusScreen, layout.rewardBox, layout.securityCamera, layout.goldenToiletSticker, layout.symbolsPoster })
            {
                if (p == null) continue;
                // An out-of-range or non-finite position becomes the origin, not the default spot.
                // A position 150 units from the origin ends up at 0,0,0.
                if (!IsFinite(p.position) || p.position.magnitude > 100f) p.position = Vector3.zero;
                if (float.IsNaN(p.yaw) || float.IsInfinity(p.yaw)) p.yaw = 0f;
                // Scale must be above 0.05 and at most 5. For example, 0.05 or 6 becomes 1.
                if (float.IsNaN(p.scale) || p.scale <= 0.05f || p.scale > 5f) p.scale = 1f;
            }
            // Null entries were skipped above and get fresh defaults here. These defaults are
            // already inside the checked ranges.
            if (layout.atm == null) layout.atm = new LayoutSettings().atm;
            if (layout.deadlineMonitor == null) layout.deadlineMonitor = new LayoutSettings().deadlineMonitor;
            if (layout.patternsPoster == null) layout.patternsPoster = new LayoutSettings().patternsPoster;
            if (layout.ticketMachine == null) layout.ticketMachine = new LayoutSettings().ticketMachine;
            if (layout.deadlineBonusScreen == null) layout.deadlineBonusScreen = new LayoutSettings().deadlineBonusScreen;
            if (layout.rewardBox == null) layout.rewardBox = new LayoutSettings().rewardBox;
            if (layout.securityCamera == null) layout.securityCamera = new LayoutSettings().securityCamera;
            if (layout.goldenToiletSticker == null) layout.goldenToiletSticker = new LayoutSettings().goldenToiletSticker;
            if (layout.symbolsPoster == null) layout.symbolsPoster = new LayoutSettings().symbolsPoster;
        }

        static bool Near(Color a, Color b) { return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.02f; }
        static bool IsFinite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }

        /// <summary>
        /// Names are trimmed and matched case-insensitively. A blank or unknown name gives the
        /// fallback. Enum.TryParse also accepts plain digits, even ones that match no key.
        /// </summary>
        public static KeyCode Key(string name, KeyCode fallback)
        {
            if (string.IsNullOrEmpty(name)) return fallback;
            KeyCode result;
            return Enum.TryParse(name.Trim(), true, out result) ? result : fallback;
        }
    }

    internal class PartnerState
    {
        public bool InRun = false;
        public int RoundsLeft = 0;
        public long DebtIndex = 0;
        public BigInteger Debt = 0;
        public bool HasDoorKey = false;
        public bool ReadyToDie = false;
        public int Phase = 0;  // partner's run phase
        public Vector3 CamPos = Vector3.zero;
        public string Name = "Partner";
        public string ModVersion = "";
        public Quaternion CamRot = Quaternion.identity;
        public float LastStatusTime = -999f;
    }
}
