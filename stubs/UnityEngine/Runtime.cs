// Stand-in for the Unity engine's run-time services (UnityEngine): Time advanced by EngineLoop,
// Input fed by the program that hosts the game, Cursor, Debug to the console, layers, Resources.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304, Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>Legacy input, fed by the program that hosts the game through Press and Type.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        static string _typed = "";
        static bool _mouseDown;
        public static Vector3 mousePosition { get; set; }
        public static string inputString => _typed;
        public static bool GetKeyDown(KeyCode k) => _down.Contains(k);
        /// <summary>
        /// GetKey reports a key only during the frame after Press, as GetKeyDown does, unlike
        /// Unity, where GetKey stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode k) => _down.Contains(k);
        /// <summary>
        /// Only the left button (0) can be reported as pressed in this stub, unlike Unity, which
        /// also reports the right and middle buttons (1 and 2).
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && _mouseDown;

        /// <summary>The key counts as pressed during the next frame.</summary>
        public static void Press(KeyCode k) => _down.Add(k);
        /// <summary>The text counts as typed during the next frame.</summary>
        public static void Type(string text) => _typed += text;
        /// <summary>The left button goes down at that screen point (pixels from the bottom left) during the next frame.</summary>
        public static void Click(Vector3 position) { mousePosition = position; _mouseDown = true; }
        internal static void EndFrame() { _down.Clear(); _typed = ""; _mouseDown = false; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.Error.WriteLine("Error: " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public struct LayerMask
    {
        public int value;
        static readonly string[] _names = Enumerable.Range(0, 32).Select(i => i switch { 0 => "Default", 1 => "TransparentFX", 2 => "Ignore Raycast", 4 => "Water", 5 => "UI", _ => "" }).ToArray();
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? _names[layer] : "";
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public static class Physics
    {
        static readonly HashSet<(int, int)> _ignored = new HashSet<(int, int)>();
        /// <summary>
        /// Nothing ever adds to the set, so this stub always gives false, unlike Unity, which gives
        /// true for layer pairs set with IgnoreLayerCollision.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int a, int b) => _ignored.Contains((a, b));
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, plus the assets the components hold.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>(Scene.All<T>(true));
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(GameObject)) return found.ToArray();
            foreach (var r in Scene.All<Renderer>(true))
                foreach (var m in r.sharedMaterials) if (m is T t && !found.Contains(t)) found.Add(t);
            foreach (var f in Scene.All<MeshFilter>(true)) if (f.sharedMesh is T t && !found.Contains(t)) found.Add(t);
            foreach (var c in Scene.All<Camera>(true)) if (c.targetTexture is T t && !found.Contains(t)) found.Add(t);
            foreach (var r in Scene.All<SpriteRenderer>(true)) if (r.sprite is T t && !found.Contains(t)) found.Add(t);
            foreach (var i in Scene.All<UnityEngine.UI.Image>(true)) if (i.sprite is T t && !found.Contains(t)) found.Add(t);
            return found.ToArray();
        }
        /// <summary>
        /// This stub always gives null, unlike Unity, which loads the asset stored under a
        /// Resources folder at that path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
