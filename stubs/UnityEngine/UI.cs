// Stand-in for Unity's UI and TextMeshPro (UnityEngine.UI, TMPro) and scene types
// (UnityEngine.SceneManagement): components that hold their layout and text; nothing is drawn.
using System;
using UnityEngine.UI;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => SceneManager.Current;
        /// <summary>
        /// This stub always gives true, unlike Unity, which gives false for a Scene that refers to
        /// no loaded scene.
        /// </summary>
        public bool IsValid() => true;
    }

    public static class SceneManager
    {
        internal static string Current = "";
        /// <summary>Unloads the scene: every root object not kept with DontDestroyOnLoad is destroyed.
        /// The caller then builds the new scene's objects.</summary>
        public static void LoadScene(string sceneName)
        {
            // Objects are destroyed at once here, unlike Unity, which finishes the load in the
            // next frame and builds the new scene from its asset.
            foreach (var go in UnityEngine.Scene.Objects.ToArray())
                if (!go._destroyed && go.transform.parent == null && !go._dontDestroyOnLoad) Object.DestroyImmediate(go);
            Current = sceneName;
        }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        /// <summary>The rectangle in screen pixels, following anchors up to the canvas (the whole screen).</summary>
        internal Rect ScreenRect()
        {
            Rect parentRect = parent is RectTransform p && p.GetComponent<Canvas>() == null ? p.ScreenRect() : new Rect(0, 0, Screen.width, Screen.height);
            var scaler = GetComponentInParent<CanvasScaler>();
            // The scale follows screen height alone, unlike Unity, which blends width and height
            // by matchWidthOrHeight.
            float scale = scaler != null && scaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize ? Screen.height / scaler.referenceResolution.y : 1f;
            float ax = parentRect.x + parentRect.width * (anchorMin.x + anchorMax.x) / 2f, ay = parentRect.y + parentRect.height * (anchorMin.y + anchorMax.y) / 2f;
            // The size is sizeDelta alone and anchors give only their midpoint, unlike Unity,
            // which adds the parent size times the gap between anchorMin and anchorMax.
            float w = sizeDelta.x * scale, h = sizeDelta.y * scale;
            float px = ax + anchoredPosition.x * scale - w * pivot.x, py = ay + anchoredPosition.y * scale - h * pivot.y;
            return new Rect(px, py, w, h);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect != null && rect.gameObject.activeInHierarchy && rect.ScreenRect().Contains(screenPoint);
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { public Sprite sprite { get; set; } }
    public class RawImage : Graphic { public Texture texture { get; set; } }

    public class Outline : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset _default;
        /// <summary>The font TextMeshPro ships with.</summary>
        public static TMP_FontAsset defaultFontAsset => _default ??= new TMP_FontAsset { name = "LiberationSans SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" } };
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine
{
    public class TextMesh : Component { public string text { get; set; } = ""; }
}
