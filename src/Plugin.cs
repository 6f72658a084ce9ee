/*
 * Loads the JSON settings, patches the game with Harmony and, after each GameplayMaster.Start,
 * waits two frames before calling RoomLayout.Build. A FileSystemWatcher only raises a volatile
 * flag from its own thread. Update polls that flag on the main thread to call Cfg.ReloadFile, and
 * also polls legacy Input for the dump and reapply hotkeys. Instance is assigned first because the
 * postfix starts the coroutine through it. When the config disables co-op, Awake returns before
 * patching, so no hook, watcher or session is created.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CloverPitCoop {

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin {
        public const string Guid = "cloverpit.coop";
        public const string Name = "CloverPit Co-op";
        public const string Version = "0.9.23";

        internal static ManualLogSource Log;
        internal static CoopConfig Cfg;
        internal static Plugin Instance;
        private FileSystemWatcher _cfgWatcher;
        private volatile bool _cfgChanged;

        private void Awake() {
            Instance = this;
            Log = Logger;
            Cfg = CoopConfig.Load(Path.Combine(Paths.ConfigPath, "CloverPitCoop.json"));
            // Subscribed before the enabled check, so this handler is attached even when Awake
            // returns early.
            Cfg.Changed += RoomLayout.Reapply;
            if (!Cfg.general.enabled) {
                Log.LogInfo("Co-op disabled in config.");
                return;
            }
            new Harmony(Guid).PatchAll();
            WatchConfigFile();
            CoopSession.Create();
            Log.LogInfo("CloverPit Co-op " + Version + " loaded.");
        }

        // The scene's own Start() chain is about to populate the machine; we build after a couple
        // of frames so our props aren't swept away by it, and so the machine objects exist to read.
        internal void BuildRoomSoon() {
            StartCoroutine(BuildRoomRoutine());
        }

        /// <summary>
        /// The two null yields skip two frames. Any exception from building or dumping is logged
        /// here, so it doesn't escape the coroutine.
        /// </summary>
        private IEnumerator BuildRoomRoutine() {
            yield return null;
            yield return null;
            try {
                RoomLayout.Build();
                if (Cfg.debug.dumpRoomOnLoad) RoomDebug.DumpRoom();
            } catch (Exception e) {
                Log.LogError("Room layout failed: " + e);
            }
        }

        /// <summary>
        /// Watches only the config file's name inside its directory, for changes to write time or
        /// size. The Changed handler runs off the main thread, so it only sets the volatile flag
        /// and leaves the reload to Update. If the watcher can't be created, edits to the file are
        /// never picked up.
        /// </summary>
        private void WatchConfigFile() {
            try {
                string path = Path.Combine(Paths.ConfigPath, "CloverPitCoop.json");
                _cfgWatcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _cfgWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                _cfgWatcher.Changed += (s, e) => _cfgChanged = true;
                _cfgWatcher.EnableRaisingEvents = true;
            } catch (Exception e) {
                Log.LogWarning("Config watcher not available: " + e.Message);
            }
        }

        private void Update() {
            if (_cfgChanged) {
                // One save can raise several Changed events. Clearing the flag before reloading
                // collapses them into one reload per frame.
                _cfgChanged = false;
                Cfg.ReloadFile();
            }
            if (!_legacyInputOk) return;
            try {
                // F8 and F7 are passed to CoopConfig.Key as the fallbacks for the configured key
                // names.
                if (Input.GetKeyDown(CoopConfig.Key(Cfg.debug.dumpKey, KeyCode.F8))) RoomDebug.DumpRoom();
                if (Input.GetKeyDown(CoopConfig.Key(Cfg.debug.reapplyKey, KeyCode.F7))) RoomLayout.Reapply();
            } catch (System.InvalidOperationException) {
                // The game set "Input System Package (New)" as the active input backend, so legacy
                // Input throws. Stop polling rather than spamming; debug hotkeys just won't work
                // until it is re-enabled.
                _legacyInputOk = false;
                Log.LogWarning("Legacy Input is disabled in this game; debug hotkeys are off. Edit the config file to re-apply the layout instead.");
            }
        }

        /// <summary>
        /// Starts true and is only ever cleared. Once legacy Input has thrown, hotkey polling stays
        /// off for the session, while config reloading keeps running.
        /// </summary>
        private bool _legacyInputOk = true;
    }

    // ------------------------------------------------------------------ hook point

    // GameplayMaster.Start runs once the scene is built; patching it also means this runs on
    // every fresh round.
    [HarmonyPatch(typeof(GameplayMaster), "Start")]
    internal static class GameplayMasterStartPatch {
        /// <summary>
        /// Runs after the game's own Start and only schedules the build; the work happens two
        /// frames later.
        /// </summary>
        static void Postfix() => Plugin.Instance.BuildRoomSoon();
    }
}
