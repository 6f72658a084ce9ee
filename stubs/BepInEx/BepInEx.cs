// Stand-in for BepInEx, the plug-in loader that hosts the mod inside the game: the plug-in base
// class, its attribute, the config folder and a log source that writes to the console.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>The folder plug-ins keep their settings in; the loader sets it.</summary>
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        Logging.ManualLogSource _log;
        protected Logging.ManualLogSource Logger => _log ??= new Logging.ManualLogSource(
            ((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)))?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Raised for every line, after it is written to the console.</summary>
        public static event Action<string, string> LineLogged;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            LineLogged?.Invoke(level, data?.ToString() ?? "");
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}
