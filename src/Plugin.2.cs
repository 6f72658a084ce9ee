/*
 * Loads the JSON config when the plugin starts. If co-op is enabled, it applies the Harmony
 * patches, starts watching the config file and creates the co-op session. A postfix on
 * GameplayMaster.Start asks the plugin to build the room layout two frames later. The file watcher
 * only sets a flag from its own thread, and Update reloads the config on the main thread when it
 * sees that flag. Update also polls two debug hotkeys: one dumps the room hierarchy to the log and
 * one re-applies the layout.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CloverPitCoop
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "cloverpit.coop";
        public const string Name = "CloverPit Co-op";
        public const string Version = "0.9.3";

        internal static ManualLogSource Log;
        internal static CoopConfig Cfg;
        internal static Plugin Instance;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg = CoopConfig.Load(Path.Combine(Paths.ConfigPath, "CloverPitCoop.json"));
            // This is subscribed before the enabled check, so the handler is attached even when
            // co-op is disabled.
            Cfg.Changed += RoomLayout.Reapply;

            // Returning here skips patching, so the Start postfix never runs and no room is built.
            // The file watcher is also never created.
            if (!Cfg.general.enabled)
            {
                Log.LogInfo("Co-op disabled in config.");
                return;
            }

            new Harmony(Guid).PatchAll();
            WatchConfigFile();
            CoopSession.Create();
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        FileSystemWatcher _cfgWatcher;
        /// <summary>
        /// This is volatile because the watcher raises Changed on a background thread, while Update
        /// reads and clears the flag on Unity's main thread.
        /// </summary>
        volatile bool _cfgChanged;

        internal void BuildRoomSoon()
        {
            StartCoroutine(BuildRoomRoutine());
        }

        /// <summary>
        /// The two yields wait two frames after Start. Any exception is logged instead of escaping
        /// the coroutine.
        /// </summary>
        IEnumerator BuildRoomRoutine()
        {
            // Let GameplayMaster.Start finish setting up UI before co-opting rooms and panels.
            yield return null;
            yield return null;
            try
            {
                RoomLayout.Build();
                if (Cfg.debug.dumpRoomOnLoad)
                    RoomDebug.DumpRoom();
            }
            catch (Exception e)
            {
                Log.LogError("Room layout failed: " + e);
            }
        }

        void WatchConfigFile()
        {
            try
            {
                var path = Path.Combine(Paths.ConfigPath, "CloverPitCoop.json");
                _cfgWatcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                // One save can fire several Changed events, but they all set the same flag, so
                // they lead to one reload on the next Update.
                _cfgWatcher.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite;
                _cfgWatcher.Changed += (s, e) => { _cfgChanged = true; };
                _cfgWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { Log.LogWarning("Config watcher not available: " + e.Message); }
        }

        private bool _legacyInputOk = true;

        void Update()
        {
            if (_cfgChanged)
            {
                // The flag is cleared before reloading, so a write that lands during the reload
                // still triggers another reload on a later frame.
                _cfgChanged = false;
                Cfg.ReloadFile();
            }

            if (!_legacyInputOk) return;
            try
            {
                if (Input.GetKeyDown(CoopConfig.Key(Cfg.debug.dumpKey, KeyCode.F8)))
                    RoomDebug.DumpRoom();
                if (Input.GetKeyDown(CoopConfig.Key(Cfg.debug.reapplyKey, KeyCode.F7)))
                    RoomLayout.Reapply();
            }
            catch (InvalidOperationException)
            {
                // Legacy Input throws when it is disabled: stop reading it for the rest of the session.
                _legacyInputOk = false;
                Log.LogWarning("Legacy Input is disabled in this game; debug hotkeys are off. "
                               + "Edit the config file to re-apply the layout instead.");
            }
        }
    }

    // Build the co-op room once GameplayMaster.Start has run.
    [HarmonyPatch(typeof(GameplayMaster), "Start")]
    static class GameplayMasterStartPatch
    {
        /// <summary>
        /// Instance is set in Awake, and patches are only applied after that, so Instance is
        /// non-null here.
        /// </summary>
        static void Postfix()
        {
            Plugin.Instance.BuildRoomSoon();
        }
    }

    static class RoomDebug
    {
        /// <summary>
        /// Dumps the "Room" hierarchy to depth 4 and the camera's anchors to depth 1, then logs the
        /// whole text as one entry.
        /// </summary>
        public static void DumpRoom()
        {
            var room = GameObject.Find("Room");
            if (room == null) { Plugin.Log.LogInfo("DumpRoom: no Room in scene."); return; }
            var sb = new System.Text.StringBuilder("=== Co-op room dump (world positions) ===\n");
            Dump(room.transform, 0, sb, 4);
            // CameraController's anchors, for offset-tuning sessions.
            var cam = CameraController.instance;
            if (cam != null) { sb.AppendLine("--- CameraController anchors"); Dump(cam.transform, 0, sb, 1); }
            if (PlayerScript.instanceP1 != null)
                sb.AppendLine("Player P1 at " + PlayerScript.instanceP1.transform.position.ToString("F2"));
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Indents two spaces per level and marks objects that are inactive in the hierarchy.
        /// Renderer bounds are in world space.
        /// </summary>
        static void Dump(Transform t, int depth, System.Text.StringBuilder sb, int maxDepth)
        {
            sb.Append(new string(' ', depth * 2)).Append(t.name)
              .Append(t.gameObject.activeInHierarchy ? "" : " [inactive]")
              .Append("  pos=").Append(t.position.ToString("F2"))
              .Append(" yaw=").Append(t.eulerAngles.y.ToString("F0"));
            var r = t.GetComponent<Renderer>();
            if (r != null) sb.Append(" bounds c=").Append(r.bounds.center.ToString("F2"))
                .Append(" size=").Append(r.bounds.size.ToString("F2"));
            sb.AppendLine();
            // Nodes at maxDepth are still printed, but their children are not. With maxDepth 4,
            // that gives five levels counting the root.
            if (depth >= maxDepth) return;
            for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1, sb, maxDepth);
        }
    }
}
