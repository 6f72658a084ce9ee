/*
 * Strips a copied object tree down to a visual-only replica. Game scripts, rigidbodies, audio,
 * particles, animators and outline materials are removed or switched off, and colliders are
 * disabled, with optional plain solid copies. Each camera feed gets its own black render texture,
 * recorded in PartnerScreens, and the materials and raw images that showed a feed are pointed at
 * that copy. With live screens configured, each feed camera's rig moves to a free layer that only
 * that camera and the rig's lights see, and HideScreenLayerFromOtherCameras masks that layer from
 * every other camera and light. LiveScreenRigs lets the hiding passes spare those rigs;
 * RemoveCharms and HideDynamicUi are separate passes for charms and runtime-filled text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CloverPitCoop;

/// <summary>Turns a copied object tree into an inert visual copy of the partner's machine.</summary>
internal static class VisualCopy
{
    // Unity's built-in Ignore Raycast layer.
    private const int IgnoreRaycastLayer = 2;

    /// <summary>The game's script assembly.</summary>
    private static readonly Assembly GameAssembly = typeof(GameplayMaster).Assembly;

    /// <summary>source render texture -> the partner copy's own render texture.</summary>
    public static readonly Dictionary<Texture, RenderTexture> PartnerScreens = new();

    /// <summary>
    /// Roots whose cameras render a partner screen locally. They and everything
    /// under them are never hidden.
    /// </summary>
    public static readonly HashSet<Transform> LiveScreenRigs = new();

    /// <summary>
    /// -2 means ScreenLayer has not run yet, -1 means it found no free layer, and any other value
    /// is the cached layer index.
    /// </summary>
    private static int _screenLayer = -2;

    /// <summary>
    /// Steps run in a fixed order: camera feeds are remapped before material bindings are
    /// rewritten, because the rewrite looks textures up in that map. screens=false skips animators,
    /// cameras, off-stage hiding and texture retargeting, and it also forces particles off.
    /// solids=false disables colliders without making solid copies. Each screens pass clears
    /// PartnerScreens, so only the latest copy's feeds are kept.
    /// </summary>
    public static void MakeInert(GameObject root, bool screens = true, bool solids = true)
    {
        // 0. Game scripts are destroyed, rigidbodies removed, audio silenced.
        int scriptsStripped = 0;
        foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            var asm = mb.GetType().Assembly;
            // Only scripts from the game's assemblies are destroyed, so the Unity UI and
            // TextMeshPro components used by later steps stay in place.
            if (asm != GameAssembly && asm.GetName().Name != "Assembly-CSharp-firstpass") continue;
            // DestroyImmediate removes the script at once rather than at frame end, so later
            // component searches in this method no longer find it.
            UnityEngine.Object.DestroyImmediate(mb);
            scriptsStripped++;
        }
        foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true))
        {
            UnityEngine.Object.DestroyImmediate(rb);
        }
        foreach (var a in root.GetComponentsInChildren<AudioSource>(true))
            a.enabled = false;

        // 0a. Particles: with synced particles the copy's emitters are stopped
        //     and cleared; otherwise emission and rendering are switched off.
        bool keepParticles = screens && Plugin.Cfg.sync.syncParticles;
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Particles are kept only when screens is also set. They are stopped and cleared with
            // playOnAwake off, so nothing in this method starts them again.
            if (keepParticles)
            {
                var m = ps.main;
                m.playOnAwake = false;
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            else
            {
                var em = ps.emission;
                em.enabled = false;
                var r0 = ps.GetComponent<ParticleSystemRenderer>();
                if (r0 != null) r0.enabled = false;
            }
        }

        // 0b. Screens: animators are switched off and every camera is silenced.
        //     Each camera feed gets a black partner copy that the camera renders
        //     into (as a live screen, when configured).
        if (screens)
        {
            // Matched by type name, so any Behaviour whose class is named Animator is switched
            // off, Unity's Animator included.
            foreach (var b in root.GetComponentsInChildren<Behaviour>(true))
                if (b != null && b.GetType().Name == "Animator") b.enabled = false;

            // Maps each source feed to its partner copy. A feed shared by several cameras gets one
            // copy; the later cameras are only disabled and keep their old target.
            var map = new Dictionary<Texture, Texture>();
            PartnerScreens.Clear();
            foreach (var cam in root.GetComponentsInChildren<Camera>(true))
            {
                var feed = cam.targetTexture;
                cam.enabled = false;
                if (feed == null || map.ContainsKey(feed)) continue;
                // The descriptor carries the feed's size and format over to the copy that replaces
                // it.
                var copy = new RenderTexture(feed.descriptor) { name = feed.name + " (coop partner)" };
                copy.filterMode = feed.filterMode;
                copy.wrapMode   = feed.wrapMode;
                map[feed] = copy;
                cam.targetTexture = copy;
                // Clearing to black needs the copy to be the active target. The previous active
                // texture is restored afterwards so other rendering is not redirected.
                var prev = RenderTexture.active;
                RenderTexture.active = copy;
                GL.Clear(true, true, Color.black);
                RenderTexture.active = prev;
                // MakeLiveScreen switches this camera back on after it was disabled above, now
                // drawing only its own rig into the copy.
                if (Plugin.Cfg.sync.rebuildPartnerScreen) MakeLiveScreen(cam);
            }
            // Filled only after every camera is handled; PartnerScreens was emptied above.
            foreach (var kv in map) PartnerScreens[kv.Key] = (RenderTexture)kv.Value;
            // LiveScreenRigs can also hold rigs from earlier calls, so the masking runs whenever
            // any live rig exists.
            if (LiveScreenRigs.Count > 0) HideScreenLayerFromOtherCameras();

            // Anything more than 25 units from the origin (the copied screen
            // rigs) is hidden, unless a live screen draws it.
            {
                int hidden = 0;
                foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
                {
                    var b = rend.bounds;
                    var pos = b.center;
                    // A renderer is off-stage if either its bounds centre or its transform lies
                    // more than 25 units out. For example, a bounds centre at (10,0,0) with the
                    // transform at (30,0,0) has magnitude 30, so it is hidden. With the !(x > 25f)
                    // form, a NaN position counts as on-stage.
                    if (!(pos.magnitude > 25f))
                    {
                        pos = rend.transform.position;
                        if (!(pos.magnitude > 25f)) continue;
                    }
                    if (InLiveScreen(rend.transform)) continue;
                    rend.enabled = false;
                    hidden++;
                }
                // UI graphics and TMP texts are judged by transform position only.
                foreach (var g in root.GetComponentsInChildren<Graphic>(true))
                {
                    var pos = g.transform.position;
                    if (pos.magnitude > 25f)
                    {
                        if (InLiveScreen(g.transform)) continue;
                        g.enabled = false;
                        hidden++;
                    }
                }
                foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
                {
                    var pos = t.transform.position;
                    if (pos.magnitude > 25f)
                    {
                        if (InLiveScreen(t.transform)) continue;
                        t.enabled = false;
                        hidden++;
                    }
                }
                Plugin.Log.LogInfo($"VisualCopy: hid {hidden} off-stage pieces (copied screen rigs).");
            }

            // Render texture bindings are retargeted to the partner copy, or to
            // black when the texture is not a copied feed.
            foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
            {
                // The materials are shared with the source machine, so a material holding a render
                // texture is duplicated before its texture changes. The edited array is written
                // back only when something changed.
                var mats = rend.sharedMaterials;
                bool any = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    foreach (var pn in m.GetTexturePropertyNames())
                    {
                        var tex = m.GetTexture(pn);
                        if (tex is not RenderTexture) continue;
                        if (!any)
                        {
                            mats = (Material[])mats.Clone();
                            any = true;
                        }
                        // mats[i] == m means this material has not been duplicated yet; further
                        // render texture properties of the same material reuse the duplicate.
                        if (mats[i] == m) mats[i] = new Material(m) { name = m.name + " (coop partner)" };
                        // A known feed becomes its partner copy, and any other render texture
                        // becomes black, so the copy never shows one of the local machine's render
                        // textures.
                        mats[i].SetTexture(pn,
                            map.TryGetValue(tex, out var art) ? art : Texture2D.blackTexture);
                    }
                }
                if (any) rend.sharedMaterials = mats;
            }
            foreach (var raw in root.GetComponentsInChildren<RawImage>(true))
            {
                if (raw.texture is not RenderTexture) continue;
                // Same rule as for materials: a known feed maps to its copy, anything else turns
                // black.
                raw.texture = map.TryGetValue(raw.texture, out var art) ? art : Texture2D.blackTexture;
            }
        }

        // 1. Outline materials are dropped; a renderer that would be left with
        //    none keeps its materials.
        int outlines = 0;
        foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
        {
            var mats = rend.sharedMaterials;
            var kept = new List<Material>(mats.Length);
            foreach (var m in mats)
            {
                // A material counts as an outline when its own name or its shader's name contains
                // "Outline" in any case; null entries are kept.
                if ((m != null && m.name.IndexOf("Outline", StringComparison.OrdinalIgnoreCase) >= 0)
                    || (m?.shader != null && m.shader.name.IndexOf("Outline", StringComparison.OrdinalIgnoreCase) >= 0))
                { outlines++; continue; }
                kept.Add(m);
            }
            // Example: a renderer with two materials, one an outline, keeps one. A renderer whose
            // materials are all outlines keeps them all, and their count is taken back off the
            // total.
            if (kept.Count != mats.Length && kept.Count > 0)
                rend.sharedMaterials = kept.ToArray();
            else if (kept.Count == 0)
                outlines -= mats.Length; // renderer left empty, untouched
        }

        // 2. Colliders are switched off; with solids, each solid one gets a
        //    plain copy on the solid layer.
        int solidKept = 0;
        // Computed once for all colliders; -1 makes CloneCollider use each source collider's own
        // layer.
        int solidLayer = SolidLayer();
        foreach (var c in root.GetComponentsInChildren<Collider>(true))
        {
            if (c == null) continue;
            // Solidity is read before the collider is disabled, so triggers and colliders that
            // were already disabled never get a solid copy.
            bool wasSolid = c.enabled && !c.isTrigger;
            c.enabled = false;
            if (solids)
            {
                // A copy needs solids, a solid source and partnerHalfIsSolid. CloneCollider
                // returns false for shapes it cannot copy.
                if (wasSolid && Plugin.Cfg.sync.partnerHalfIsSolid && CloneCollider(c, solidLayer))
                    solidKept++;
            }
        }
        Plugin.Log.LogInfo($"VisualCopy: stripped {scriptsStripped} game scripts and " +
                           $"{outlines} outline materials and kept {solidKept} solid colliders " +
                           $"on {root.name}.");
    }

    /// <summary>
    /// Ignore Raycast when it collides with the player's layer, otherwise -1
    /// (the copy keeps the source collider's layer).
    /// </summary>
    private static int SolidLayer()
    {
        int floor = 0;
        // If instanceP1 is missing or reading it throws, the floor stays at layer 0.
        try { if (PlayerScript.instanceP1 != null) floor = PlayerScript.instanceP1.gameObject.layer; }
        catch { }
        return Physics.GetIgnoreLayerCollision(floor, IgnoreRaycastLayer) ? -1 : IgnoreRaycastLayer;
    }

    /// <summary>Solid copy behind an already-handled source collider.</summary>
    private static bool CloneCollider(Collider c, int layer)
    {
        // The new object is parented without keeping world position, so it inherits the source
        // collider's transform. Copying the local centre and size then reproduces the same volume.
        var go = new GameObject("§coopsolid");
        go.layer = layer >= 0 ? layer : c.gameObject.layer;
        go.transform.SetParent(c.transform, false);
        Collider nc = null;
        switch (c)
        {
            case BoxCollider b:
            {
                var n = go.AddComponent<BoxCollider>();
                n.center = b.center; n.size = b.size; nc = n; break;
            }
            case SphereCollider s:
            {
                var n = go.AddComponent<SphereCollider>();
                n.center = s.center; n.radius = s.radius; nc = n; break;
            }
            case CapsuleCollider cp:
            {
                var n = go.AddComponent<CapsuleCollider>();
                n.center = cp.center; n.radius = cp.radius; n.height = cp.height;
                n.direction = cp.direction; nc = n; break;
            }
            case MeshCollider m:
            {
                // A mesh collider without a mesh is skipped, as are collider types with no case
                // here; nc stays null and the empty object is destroyed below.
                if (m.sharedMesh == null) break;
                var n = go.AddComponent<MeshCollider>();
                n.sharedMesh = m.sharedMesh; n.convex = m.convex; nc = n; break;
            }
        }
        if (nc == null)
        {
            UnityEngine.Object.DestroyImmediate(go);
            return false;
        }
        // The physics material is shared, not duplicated.
        nc.sharedMaterial = c.sharedMaterial;
        return true;
    }

    /// <summary>
    /// The highest unnamed layer (31..8), or -1 when none is free.
    /// </summary>
    public static int ScreenLayer
    {
        get
        {
            // The first call scans and caches the result, including -1, so the warning is logged
            // at most once.
            if (_screenLayer != -2) return _screenLayer;
            _screenLayer = -1;
            // Layers 0 to 7 are Unity's built-in ones, so the scan runs from 31 down to 8 and
            // takes the first unnamed layer. For example, if 31 and 30 are named, 29 is used.
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { _screenLayer = i; break; }
            if (_screenLayer < 0) Plugin.Log.LogWarning("VisualCopy: no free layer for the partner's " +
                                                        "screen; it stays blank.");
            return _screenLayer;
        }
    }

    /// <summary>True if t is (or hangs under) a rig this machine is rendering.</summary>
    public static bool InLiveScreen(Transform t)
    {
        if (LiveScreenRigs.Count == 0) return false;
        // Walks from t up through each parent, so anything under a rig counts as part of it.
        for (; t != null; t = t.parent)
            if (LiveScreenRigs.Contains(t)) return true;
        return false;
    }

    /// <summary>
    /// Puts a camera's rig on the screen layer and lets the camera see only
    /// that layer, then switches it back on.
    /// </summary>
    private static void MakeLiveScreen(Camera cam)
    {
        int layer = ScreenLayer;
        if (layer < 0) return;
        // Rigs that have been destroyed compare equal to null in Unity and are purged before a new
        // rig is added.
        LiveScreenRigs.RemoveWhere(x => x == null);
        var rig = cam.transform;
        // Every object in the camera's subtree, the camera included, moves to the screen layer.
        // The camera then sees only that layer; for layer 29 the mask is 1 << 29.
        foreach (var t in rig.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        cam.cullingMask = 1 << layer;
        // the rig's screen-space canvases render through this same camera
        foreach (var cv in rig.GetComponentsInChildren<Canvas>(true))
            if (cv.renderMode != RenderMode.WorldSpace)
            {
                // An overlay canvas would draw onto the player's display, so it is switched to
                // draw through this camera into its render texture.
                cv.renderMode = RenderMode.ScreenSpaceCamera;
                cv.worldCamera = cam;
            }
        // ...and the rig's lights only light the rig
        foreach (var li in rig.GetComponentsInChildren<Light>(true))
            li.cullingMask = 1 << layer;
        // This re-enables the camera that MakeInert disabled.
        cam.enabled = true;
        LiveScreenRigs.Add(rig);
        Plugin.Log.LogInfo($"VisualCopy: partner screen '{cam.name}' is drawn here (layer {layer}).");
    }

    /// <summary>
    /// Keeps every camera and light outside the live screen rigs off the screen layer.
    /// </summary>
    public static void HideScreenLayerFromOtherCameras()
    {
        int layer = ScreenLayer;
        if (layer < 0) return;
        // Inactive cameras and lights are covered too, but only those that exist at the moment of
        // the call. Ones created later keep seeing the screen layer until this runs again.
        foreach (var cam in Resources.FindObjectsOfTypeAll<Camera>())
        {
            if (cam == null || InLiveScreen(cam.transform)) continue;
            // Clears only the screen layer's bit and leaves the rest of each mask as it was.
            cam.cullingMask &= ~(1 << layer);
        }
        foreach (var li in Resources.FindObjectsOfTypeAll<Light>())
        {
            if (li == null || InLiveScreen(li.transform)) continue;
            li.cullingMask &= ~(1 << layer);
        }
    }

    /// <summary>
    /// Destroys every charm (the object of each PowerupScript) under root.
    /// </summary>
    public static void RemoveCharms(GameObject root)
    {
        int n = 0;
        // The list is gathered before any destruction. Destroying a charm's object also destroys
        // its children, so a PowerupScript nested under one shows as null and is skipped.
        foreach (var ps in root.GetComponentsInChildren<PowerupScript>(true))
        {
            if (ps == null) continue;
            UnityEngine.Object.DestroyImmediate(ps.gameObject);
            n++;
        }
        Plugin.Log.LogInfo($"VisualCopy: removed {n} copied charms.");
    }

    /// <summary>
    /// Makes every runtime-filled text/canvas under root inert, except under
    /// the "keep" entries.
    /// </summary>
    public static void HideDynamicUi(Transform root, List<Transform> keep)
    {
        // True when t is a keep entry or lies under one; null entries are ignored.
        bool Kept(Transform t)
        {
            foreach (var k in keep)
                if (k != null && t.IsChildOf(k)) return true;
            return false;
        }
        int n = 0;
        foreach (var cv in root.GetComponentsInChildren<Canvas>(true))
        {
            if (Kept(cv.transform)) continue;
            cv.enabled = false;
            n++;
        }
        foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (Kept(t.transform)) continue;
            t.enabled = false;
            // Both the text component and any renderer on the same object are switched off.
            var r = t.GetComponent<Renderer>();
            if (r != null) r.enabled = false;
            n++;
        }
        foreach (var t in root.GetComponentsInChildren<TextMesh>(true))
        {
            if (Kept(t.transform)) continue;
            // TextMesh has no enabled flag of its own, so it is hidden through its renderer.
            var r = t.GetComponent<Renderer>();
            if (r != null) r.enabled = false;
            n++;
        }
        Plugin.Log.LogInfo($"VisualCopy: hid {n} runtime-filled texts/canvases on the partner side.");
    }

    /// <summary>
    /// Negates the local x scale, which mirrors t and its children; a scale of (2,1,1) becomes
    /// (-2,1,1).
    /// </summary>
    private static void FlipX(Transform t)
    {
        var s = t.localScale;
        s.x = -s.x;
        t.localScale = s;
    }

}
