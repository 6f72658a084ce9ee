/*
 * Loads a commented settings file into a CoopConfig, moves values that match older defaults to the
 * current ones, and clamps everything into range. It keeps two copies of the settings. _file
 * mirrors what belongs on disk, while the live instance is rebuilt from _file and, during a
 * session, has the host's rules and layout laid over it. Load and ReloadFile both follow the same
 * order: read, write back if the read worked, then Rebuild. Player edits change _file first and
 * then write it, and WriteFile skips the disk when the text is unchanged. Every Rebuild ends with
 * the Changed event.
 */
using System;
using System.IO;
using UnityEngine;

namespace CloverPitCoop
{
    [Serializable]
    internal class CoopConfig
    {
        public string _about =
            "CloverPit Co-op settings. Save this file while the game runs to apply. Delete a key to get its default back. " +
            "Keys use Unity KeyCode names (F6, Insert, ...). When you join someone, their rules and layout are used for that session; this file is not changed.";

        public GeneralSettings general = new GeneralSettings();
        public RulesSettings rules = new RulesSettings();
        public SyncSettings sync = new SyncSettings();
        public AvatarSettings avatar = new AvatarSettings();
        public UiSettings ui = new UiSettings();
        public ConnectionSettings connection = new ConnectionSettings();
        public LayoutSettings layout = new LayoutSettings();
        public DebugSettings debug = new DebugSettings();

        // ----------------------------------------------------------------- rebuild

        // This is my own file. When someone hosts, their rules and layout REPLACE the matching pieces below for as long
        // as we talk to them.
        [NonSerialized] private string _path;
        [NonSerialized] private CoopConfig _file;      // exactly what is on disk (sanitized), for writing back
        [NonSerialized] private string _hostShared;    // host's rules+layout JSON, null when we use our own
        [NonSerialized] private string _lastWritten;   // what we last put in the file, to avoid rewriting it needlessly
        /// <summary>
        /// Raised at the end of every Rebuild. An exception thrown by a handler is logged and never
        /// reaches the caller.
        /// </summary>
        [NonSerialized] public Action Changed;

        public const int MaxPasswordLength = 64;

        public static CoopConfig Load(string path)
        {
            // _path is set only here, so every later ReadFile and WriteFile goes to this same
            // file.
            var c = new CoopConfig { _path = path };
            bool ok;                                   // false: the file was unreadable; leave it alone
            c._file = ReadFile(path, out ok);
            if (ok) c.WriteFile();                    // add any new keys, keep what was typed
            // Rebuild copies from _file, so _file must be assigned before this call.
            c.Rebuild();
            return c;
        }

        // The file as it is on disk, defaults filling the gaps. Never throws; check ok. Does not touch the disk.
        private static CoopConfig ReadFile(string path, out bool ok)
        {
            var c = new CoopConfig();
            ok = true;
            if (File.Exists(path))
            {
                try
                {
                    ConfigJson.Overwrite(File.ReadAllText(path), c);
                }
                catch (Exception e)
                {
                    // Never rewrite a file we could not read: that would erase what the user typed.
                    ok = false;
                    // Start again from fresh defaults, because a read that failed part way may
                    // have left some fields overwritten and others not.
                    c = new CoopConfig();
                    Plugin.Log.LogError("Config: could not read " + path + " (" + e.Message + "). Using defaults until it's fixed; the file is left as it is.");
                }
            }
            // Migrate: values that were older defaults are replaced by the current defaults.
            var am = new AvatarSettings();
            bool isOldAvatar = Near(c.avatar.color, new Color(0.25f, 0.45f, 0.62f, 1f))
                || Near(c.avatar.color, new Color(0.30f, 0.31f, 0.26f, 1f));
            // sqrMagnitude below 0.01 means the poster is within 0.1 units of the old spot. Both
            // posters are then reset together, so they keep the default arrangement as a pair.
            if (c.layout.patternsPoster != null && (c.layout.patternsPoster.position - new Vector3(-3.98f, 10.2f, 4.25f)).sqrMagnitude < 0.01f)
            {
                var lm = new LayoutSettings();
                c.layout.patternsPoster = lm.patternsPoster;
                c.layout.symbolsPoster = lm.symbolsPoster;
            }
            // Only the yaw is reset here. The position is kept, and the wc must match both the old
            // position and a yaw of 90 before anything changes.
            if (c.layout.wc != null && (c.layout.wc.position - new Vector3(3f, 0f, -6f)).sqrMagnitude < 0.01f
                && Mathf.Abs(c.layout.wc.yaw - 90f) < 0.01f)
            {
                c.layout.wc.yaw = 0f;
            }
            // Eye and name colours are checked only when the body colour matched an old default.
            // With a custom body colour, those two colours are kept even if they match old values.
            if (isOldAvatar)
            {
                c.avatar.style = am.style; c.avatar.color = am.color;
                if (Near(c.avatar.eyeColor, new Color(0.9f, 0.25f, 0.1f, 1f))) c.avatar.eyeColor = am.eyeColor;
                if (Near(c.avatar.nameColor, new Color(0.95f, 0.55f, 0.1f, 1f))) c.avatar.nameColor = am.nameColor;
            }
            // Clamping the on-disk copy as well means WriteFile puts the in-range values back into
            // the file.
            c.Sanitize();
            return c;
        }

        // Reads the file from disk again.
        public void ReloadFile()
        {
            bool ok;
            _file = ReadFile(_path, out ok);
            if (ok) WriteFile();
            Rebuild();
            Plugin.Log.LogInfo("Config reloaded" + (UsingHostSettings ? " (rules and layout still come from the host)." : "."));
        }

        // null when we leave the session. Same string: no change, no event (the host may send this a lot).
        public void SetHostShared(string json)
        {
            // Strings are compared by value here, so a repeated identical payload triggers no
            // Rebuild. Passing null while already null also returns at once.
            if (json == _hostShared) return;
            _hostShared = json;
            Rebuild();
        }

        // What a host sends us.
        public string SharedJson()
        {
            // These are the live rules and layout, so while this instance is joined to a host it
            // sends the host's values, not its own.
            return ConfigJson.Write(new SharedSettings { rules = rules, layout = layout }, false);
        }

        // rules / layout to use: ours, or the host's, merged over ours (so a host with an older field
        // set than ours still fills in the new ones). Then sanity limits.
        private void Rebuild()
        {
            // Resetting every live field from the text of _file first means rules or layout from
            // an earlier host never carry into this rebuild.
            ConfigJson.Overwrite(ConfigJson.Write(_file, false), this);     // our copy of the file, even while we use the host's rules
            if (_hostShared != null)
            {
                try
                {
                    var s = new SharedSettings();
                    // If parsing throws, the assignment on the next line never runs, and our own
                    // rules and layout from the previous step stay in place.
                    ConfigJson.Overwrite(_hostShared, s);                  // only their two rows (rules, layout) are in it; the rest stays ours
                    rules = s.rules; layout = s.layout;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Host settings unreadable, using our own: " + e.Message); }
            }
            // Running after the host overlay means the host's values are held to our limits too.
            // It also replaces a null rules or layout block from the host with defaults.
            Sanitize();
            try { Changed?.Invoke(); } catch (Exception e) { Plugin.Log.LogWarning("Config change handler: " + e.Message); }
        }

        // ----------------------------------------------------------------- player edits (pause screen, host creation panel)

        public void SaveConnection(string address, int port, string password)
        {
            // Edits go to _file first so the sanitized values are the ones written. For example,
            // port 70000 becomes 65535 before it is copied to the live fields. This method does
            // not call Rebuild, so Changed is not raised.
            _file.connection.directJoinAddress = address;
            _file.connection.directPort = port;
            _file.connection.directPassword = password ?? "";
            _file.Sanitize();
            connection.directJoinAddress = _file.connection.directJoinAddress;
            connection.directPort = _file.connection.directPort;
            connection.directPassword = _file.connection.directPassword;
            WriteFile();
        }

        public void SaveForceDisableDlc(bool off)
        {
            // Rebuild replaces rules with the host's while joined. The new value is written to the
            // file at once, but it only takes effect in the live rules after leaving the session.
            _file.rules.forceDisableDlc = off;
            WriteFile();
            Rebuild();
        }

        // Only writes when the text actually changed.
        private void WriteFile()
        {
            try
            {
                string t = ConfigJson.Write(_file, true);
                if (t == _lastWritten) return;                            // same as what we last wrote: nothing to do
                // The first write after loading compares against the disk, so a file that already
                // matches is left untouched.
                if (File.Exists(_path) && File.ReadAllText(_path) == t) { _lastWritten = t; return; }
                File.WriteAllText(_path, t);
                _lastWritten = t;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Config save failed: " + e.Message); }
        }

        // ----------------------------------------------------------------- clamping / defaults for missing blocks

        private void Sanitize()
        {
            // A block can be null after a key is deleted from the file or when a host payload
            // lacks it. Each null block gets a full set of defaults.
            if (general == null) general = new GeneralSettings();
            if (rules == null) rules = new RulesSettings();
            if (sync == null) sync = new SyncSettings();
            if (avatar == null) avatar = new AvatarSettings();
            if (ui == null) ui = new UiSettings();
            if (connection == null) connection = new ConnectionSettings();
            if (layout == null) layout = new LayoutSettings();
            if (debug == null) debug = new DebugSettings();

            // For example, 0 becomes 1 and 250 becomes 100. Negative deposits become 0.
            rules.startingResourcesMultiplier = Mathf.Clamp(rules.startingResourcesMultiplier, 1, 100);
            rules.debtMultiplier = Mathf.Clamp(rules.debtMultiplier, 1, 100);
            rules.vanillaStartingDeposit = Mathf.Max(0, rules.vanillaStartingDeposit);
            sync.statusPerSecond = Mathf.Clamp(sync.statusPerSecond, 1f, 120f);
            sync.stationPerSecond = Mathf.Clamp(sync.stationPerSecond, 1f, 120f);
            sync.screenFramesPerSecond = Mathf.Clamp(sync.screenFramesPerSecond, 0f, 60f);
            sync.screenMaxSize = Mathf.Clamp(sync.screenMaxSize, 64, 1024);
            sync.screenJpegQuality = Mathf.Clamp(sync.screenJpegQuality, 10, 100);
            sync.charmCheckSeconds = Mathf.Clamp(sync.charmCheckSeconds, 0.05f, 10f);
            sync.charmResendSeconds = Mathf.Clamp(sync.charmResendSeconds, 0.5f, 60f);
            sync.partnerTimeoutSeconds = Mathf.Clamp(sync.partnerTimeoutSeconds, 3f, 600f);   // never under 3s
            sync.partnerSoundVolume = Mathf.Clamp01(sync.partnerSoundVolume);
            sync.partnerSoundDistance = Mathf.Clamp(sync.partnerSoundDistance, 1f, 200f);
            sync.maxSoundsPerSecond = Mathf.Clamp(sync.maxSoundsPerSecond, 0, 200);
            avatar.smoothing = Mathf.Clamp(avatar.smoothing, 0.1f, 100f);
            avatar.nameSize = Mathf.Clamp(avatar.nameSize, 0.005f, 1f);
            ui.toastSeconds = Mathf.Clamp(ui.toastSeconds, 0.5f, 60f);
            ui.maxToasts = Mathf.Clamp(ui.maxToasts, 1, 20);
            ui.toastFontSize = Mathf.Clamp(ui.toastFontSize, 8, 96);
            // The range 1 to 65535 is the valid range for a non-zero network port.
            connection.directPort = Mathf.Clamp(connection.directPort, 1, 65535);
            // A blank or whitespace-only address falls back to the loopback address.
            if (string.IsNullOrWhiteSpace(connection.directJoinAddress)) connection.directJoinAddress = "127.0.0.1";
            if (connection.directPassword == null) connection.directPassword = "";
            // A 70-character password keeps only its first 64 characters.
            if (connection.directPassword.Length > MaxPasswordLength)
                connection.directPassword = connection.directPassword.Substring(0, MaxPasswordLength);

            // Null entries are skipped here and replaced with fresh defaults below, so those
            // defaults pass through none of these checks.
            foreach (var p in new[] { layout.atm, layout.deadlineMonitor, layout.patternsPoster, layout.ticketMachine, layout.deadlineBonusScreen,
                layout.rewardBox, layout.securityCamera, layout.goldenToiletSticker, layout.symbolsPoster, layout.wc })
            {
                if (p == null) continue;
                // A position such as (150, 0, 0), with magnitude 150, is reset to the origin, not
                // to the item's default spot.
                if (!IsFinite(p.position) || p.position.magnitude > 100f) p.position = Vector3.zero;
                if (float.IsNaN(p.yaw) || float.IsInfinity(p.yaw)) p.yaw = 0f;
                // The accepted scale range is greater than 0.05 and up to 5. A scale of exactly
                // 0.05 becomes 1, while 5 is kept.
                if (float.IsNaN(p.scale) || p.scale <= 0.05f || p.scale > 5f) p.scale = 1f;
            }
            if (layout.atm == null) layout.atm = new LayoutSettings().atm;
            if (layout.deadlineMonitor == null) layout.deadlineMonitor = new LayoutSettings().deadlineMonitor;
            if (layout.patternsPoster == null) layout.patternsPoster = new LayoutSettings().patternsPoster;
            if (layout.ticketMachine == null) layout.ticketMachine = new LayoutSettings().ticketMachine;
            if (layout.deadlineBonusScreen == null) layout.deadlineBonusScreen = new LayoutSettings().deadlineBonusScreen;
            if (layout.rewardBox == null) layout.rewardBox = new LayoutSettings().rewardBox;
            if (layout.securityCamera == null) layout.securityCamera = new LayoutSettings().securityCamera;
            if (layout.goldenToiletSticker == null) layout.goldenToiletSticker = new LayoutSettings().goldenToiletSticker;
            if (layout.wc == null) layout.wc = new LayoutSettings().wc;
            // Mathf.Clamp leaves NaN unchanged, because both of its comparisons are false, so NaN
            // and infinity must be replaced before clamping.
            if (float.IsNaN(layout.wcSeamGap) || float.IsInfinity(layout.wcSeamGap)) layout.wcSeamGap = 0.3f;
            layout.wcSeamGap = Mathf.Clamp(layout.wcSeamGap, 0f, 3f);
            if (layout.symbolsPoster == null) layout.symbolsPoster = new LayoutSettings().symbolsPoster;
        }

        /// <summary>
        /// Sums the absolute R, G and B differences and ignores alpha. For example, (0.26, 0.45,
        /// 0.62) against (0.25, 0.45, 0.62) gives 0.01, which counts as near.
        /// </summary>
        private static bool Near(Color a, Color b) { return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.02f; }
        /// <summary>
        /// A position with any NaN or infinite component fails this check.
        /// </summary>
        private static bool IsFinite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }

        // ----------------------------------------------------------------- public reads

        public bool UsingHostSettings => _hostShared != null;

        /// <summary>
        /// The name is trimmed and matched ignoring case, so " f6 " gives F6. A null, empty or
        /// unknown name returns the fallback, and Enum.TryParse also accepts numeric strings.
        /// </summary>
        public static KeyCode Key(string name, KeyCode fallback)
            => !string.IsNullOrEmpty(name) && Enum.TryParse(name.Trim(), true, out KeyCode k) ? k : fallback;
    }
}
