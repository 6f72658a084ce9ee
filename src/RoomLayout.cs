/*
 * Builds and maintains a two-sided co-op room inside the live scene. Build resets all static
 * state, moves per-player furniture to configured poses, copies the room shell into a holder whose
 * -1 X scale reflects it, copies selected props unmirrored but shifted along X to the partner's
 * side, widens the side walls, then moves the shared furniture along with its camera anchors. Each
 * prop copy records shift anchors measured from its original. PartnerShiftFor, CopyOf and
 * PartnerPoseAt later use these anchors, together with name-and-ordinal room paths, to map points
 * and poses from our half onto the copies. Reapply starts from the remembered vanilla poses, so
 * configured moves never stack.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CloverPitCoop
{
    /// <summary>
    /// Builds the widened room for co-op.
    ///
    /// The local player keeps their half untouched and the partner's half is
    /// built mirrored across the seam at x = 4 (x' = 8 - x). The reflection
    /// has determinant -1, so the mirrored shell is scaled by -1 on X.
    ///
    /// Props are copies of the live game objects, parented under one Props
    /// holder, and shifted to the partner's side.
    /// </summary>
    internal static class RoomLayout
    {
        public const float HalfWidth = 4f;
        public const float SeamX     = 4f;
        /// <summary>
        /// MirrorPlaneX equals SeamX, so the plane of reflection and the point the side walls are
        /// scaled from are the same x = 4.
        /// </summary>
        public const float MirrorPlaneX = SeamX;

        /// <summary>
        /// Name of the room child that holds the static shell; the whole subtree is copied under
        /// the reflected holder.
        /// </summary>
        const string ShellPart = "STATIC";

        /// <summary>
        /// RoomPath returns null once a path has more entries than this, so an object 33 levels
        /// deep has no room path.
        /// </summary>
        public const int MaxRoomPathDepth = 32;

        /// <summary>Suffix put on our own charm models while the room is copied, so their copies can be removed.</summary>
        const string CharmSuffix = "§coopcharm";

        /// <summary>The grate's skinned mesh that holds the floor junction box and cables.</summary>
        const string TrimmedGrateMesh = "Cube.029";

        /// <summary>Grate pieces lying entirely above this height (or below its negative) are removed.</summary>
        const float SeamVisualMaxY = 3.3f;

        /// <summary>x shift of the desk (SLOT TABLE) to the partner's side, measured once. Null before measuring.</summary>
        static float? _deskShift;

        /// <summary>
        /// Measures the desk's visual center once and caches how far reflecting it moves it along
        /// X. For a center at x = 1.5 the shift is 6.5 - 1.5 = 5. Without a desk the center is
        /// taken as the origin, which gives a shift of 8. Only Build clears the cache.
        /// </summary>
        static float DeskShift()
        {
            if (_deskShift.HasValue) return _deskShift.Value;
            var desk = FindPath("SLOT TABLE/Desk", quiet: true);
            var c = desk != null ? VisualCenter(desk) : Vector3.zero;
            return (_deskShift = Reflect(c).x - c.x).Value;
        }

        /// <summary>x shift of the object a shell prop follows.</summary>
        static float FollowShift(string follow)
        {
            // The literal "desk" selects the cached desk shift. Any other value is a path under
            // the room, and a path that cannot be resolved also falls back to the desk shift.
            if (follow == "desk") return DeskShift();
            var t = FindPath(follow, quiet: true);
            if (t == null) return DeskShift();
            // ChildCenter widens the renderer search to 25 units when nothing is found near the
            // pivot.
            var c = ChildCenter(t);
            return Reflect(c).x - c.x;
        }

        /// <summary>
        /// The Room found by the latest Build; it stays null until then, which makes Reapply do
        /// nothing.
        /// </summary>
        static Transform _room;
        /// <summary>
        /// Holder created by WidenSideWalls.
        /// </summary>
        static Transform _sideWallsScaler;
        /// <summary>The partner's half of the room as one object. Rebuilt with every build.</summary>
        public static GameObject PartnerHalf { get; private set; }

        /// <summary>Incremented on every build.</summary>
        public static int BuildId { get; private set; }

        /// <summary>
        /// The trimmed grate mesh is static and is not reset by Build, so our grate and every copy
        /// share the one mesh made on the first successful attempt.
        /// </summary>
        static Mesh _trimmedGrate;
        /// <summary>
        /// _grateTried marks that a trim was attempted; _grateFailed stays true when that attempt
        /// did not complete, and the check in TrimGrate then stops further attempts.
        /// </summary>
        static bool _grateTried, _grateFailed;

        /// <summary>
        /// The partner's surgery machine copy, those of its renderers allowed to show, and the last
        /// visibility applied; a null in _partnerSurgeryShown forces the next UpdatePartnerSurgery
        /// to apply.
        /// </summary>
        static Transform _partnerSurgery;
        static bool? _partnerSurgeryShown;
        static readonly List<Renderer> _partnerSurgeryRenderers = new List<Renderer>();

        /// <summary>Measured shift anchors: bounds (if valid), center, x shift and whether it is a single piece.</summary>
        static readonly List<(Bounds bounds, bool valid, Vector3 center, float shift, bool piece)> _shiftAnchors
            = new List<(Bounds, bool, Vector3, float, bool)>();

        /// <summary>Number of prop copies at the partner's side.</summary>
        public static int PropCount => _props.Count;
        /// <summary>
        /// Index i runs from 0 to PropCount - 1 in the order the copies were made; perChild tells
        /// whether the prop's direct children were placed one by one.
        /// </summary>
        public static (Transform copy, Transform original, bool perChild) GetProp(int i)
            => (_props[i].copy, _props[i].original, _props[i].perChild);

        /// <summary>Builds the partner's half and moves the shared objects, once.</summary>
        public static void Build()
        {
            // BuildId rises before anything else, so it changes even when the scene has no Room
            // and the build stops early.
            BuildId++;
            // All per-build state is cleared first, so vanilla poses are captured again from this
            // scene's objects and the desk shift is measured again.
            _vanillaPoses.Clear();
            _vanillaScales.Clear();
            _sideWallsScaler = null;
            PartnerHalf = null;
            _deskShift = null;
            _props.Clear();
            _fixedShift.Clear();
            _mirrored.Clear();
            _shiftAnchors.Clear();
            // Hidden renderers are kept across builds, except those Unity reports as destroyed, so
            // VisualBounds can still measure the ones that are still alive.
            _hiddenOwn.RemoveWhere(r => r == null);
            _partnerSurgery = null;
            _partnerSurgeryRenderers.Clear();
            _partnerSurgeryShown = null;

            var room = GameObject.Find("Room");
            if (room == null)
            {
                Plugin.Log.LogWarning("RoomLayout: no 'Room' object in this scene, skipping.");
                return;
            }
            _room = room.transform;

            // Order matters. Per-player furniture is placed before the partner half is copied, so
            // the reward box, poster and WC copies start from their configured poses. The side
            // walls are widened after the shell copy is made, and shared furniture is moved last.
            ApplyPerPlayer();
            BuildPartnerHalf();
            WidenSideWalls();
            ApplyShared();

            Plugin.Log.LogInfo("RoomLayout: room widened, partner half built, shared objects moved.");
        }

        /// <summary>
        /// Re-applies the layout from the current config to the live room,
        /// moving each object back to its vanilla pose before moving it again.
        /// </summary>
        public static void Reapply()
        {
            // Does nothing until a Build has found a room.
            if (_room == null) return;
            try
            {
                // Place starts from the vanilla poses remembered during Build, so calling this
                // again does not stack moves.
                ApplyPerPlayer();
                // PlaceProp adds anchors for every prop it places, so the old anchors are dropped
                // first to avoid duplicates.
                _shiftAnchors.Clear();
                foreach (var (copy, original, sideWall, perChild) in _props) PlaceProp(copy, original, sideWall, perChild);
                ApplyShared();
                Plugin.Log.LogInfo("RoomLayout: layout re-applied from config.");
            }
            catch (Exception e) { Plugin.Log.LogError("RoomLayout.Reapply failed: " + e); }
        }

        /// <summary>
        /// A separate subtree under Room: the mirrored shell plus prop copies
        /// shifted to the partner's side.
        /// </summary>
        static void BuildPartnerHalf()
        {
            // Our side is hidden first, so the renderers it disables are already in _hiddenOwn
            // when the surgery machine copy below reads that set.
            HideOwnStuff();

            var go = new GameObject("Coop_PartnerHalf");
            // The holder stays inactive while everything is copied and processed, so the copies
            // only become active after the charm removal and VisualCopy steps near the end.
            go.SetActive(false);
            go.transform.SetParent(_room, false);

            var mirror = new GameObject("MirroredShell").transform;
            mirror.SetParent(go.transform, false);
            // Under the Room-relative holder, a child at local x lands at 8 - x: the -1 scale
            // flips it and the offset moves it back across the seam. The flip also reverses
            // handedness.
            mirror.localPosition = new Vector3(MirrorPlaneX * 2f, 0f, 0f);
            mirror.localScale = new Vector3(-1f, 1f, 1f);

            var props = new GameObject("Props").transform;
            props.SetParent(go.transform, false);
            var propsCopy = new List<Transform>();

            var shell = FindPath(ShellPart);
            if (shell != null)
            {
                // The copy keeps the shell's local pose, so the whole shell appears reflected; the
                // listed parts are then switched off in the reflected copy only.
                var hull = Copy(shell, mirror);
                foreach (var h in ShellHidden) SetActiveIfFound(hull, h, false);

                // Text would read backwards in the reflected shell, so these parts are copied from
                // the original shell as unmirrored props and switched off in the reflected copy.
                foreach (var p in ShellFrontBackText) propsCopy.Add(CopyAsProp(FindPath(p, shell), props, false, false));
                foreach (var p in ShellSideWallText) propsCopy.Add(CopyAsProp(FindPath(p, shell), props, true, false));
                foreach (var p in ShellFrontBackText) SetActiveIfFound(hull, p, false);
                foreach (var (path, follow) in ShellLooseDecor)
                {
                    var orig = FindPath(path, shell, quiet: true);
                    if (orig == null) continue;
                    // The follow target is registered before copying because PlaceProp looks it up
                    // to choose the shift.
                    _fixedShift[orig] = follow;
                    var pc = CopyAsProp(orig, props, false, false);
                    // The copy takes the original's effective visibility, so a decoration that is
                    // inactive in our room stays hidden on the partner's side.
                    if (pc != null) pc.gameObject.SetActive(orig.gameObject.activeInHierarchy);
                    SetActiveIfFound(hull, path, false);
                }
                foreach (var p in ShellSideWallText) SetActiveIfFound(hull, p, false);
            }

            // Our own charm models and local-only UI are tagged while the room is copied,
            // so their copies can be removed afterwards.
            var renamedCharms = new List<(GameObject holder, string name)>();
            foreach (var powerup in PowerupScript.all)
            {
                if (powerup == null || powerup.meshHolder == null) continue;
                // The original names are kept in renamedCharms so the finally block can restore
                // them even if copying throws.
                renamedCharms.Add((powerup.meshHolder, powerup.meshHolder.name));
                powerup.meshHolder.name += CharmSuffix;
            }
            if (SlotSideUIScript.instance != null)
                foreach (var prompt in new[] { SlotSideUIScript.instance.leftPromptHolder, SlotSideUIScript.instance.rightPromptHolder })
                    if (prompt != null) { renamedCharms.Add((prompt.gameObject, prompt.gameObject.name)); prompt.gameObject.name += CharmSuffix; }
            try
            {
                // Props listed in PerChildProps have their direct children placed one by one; all
                // other props move as a whole.
                foreach (var path in FrontBackProps)
                    CopyAsProp(FindPath(path), props, false,
                        Array.IndexOf(PerChildProps, path) >= 0);
                foreach (var path in SideWallProps)
                    CopyAsProp(FindPath(path), props, true, false);
                // The partner's surgery machine: hidden until the partner is known to own the DLC.
                var surgery = FindPath("Surgery Machine", quiet: true);
                if (surgery != null)
                {
                    _partnerSurgery = CopyAsProp(surgery, props, false, false);
                    var scR = surgery.GetComponentsInChildren<Renderer>(true);
                    var pcR = _partnerSurgery.GetComponentsInChildren<Renderer>(true);
                    // Original and copy renderers are paired by index. A copy renderer is recorded
                    // for later showing only if its original is enabled or was hidden by
                    // HideOwnStuff, so parts the game keeps hidden stay hidden.
                    for (int i = 0; i < pcR.Length && i < scR.Length; i++)
                        if (scR[i].enabled || _hiddenOwn.Contains(scR[i])) _partnerSurgeryRenderers.Add(pcR[i]);
                    // Everything in the copy starts hidden; UpdatePartnerSurgery turns on the
                    // recorded renderers and the canvases once the partner qualifies.
                    foreach (var r in pcR) r.enabled = false;
                    foreach (var c in _partnerSurgery.GetComponentsInChildren<Canvas>(true)) c.enabled = false;
                }
                // The WC is the one prop copied under the reflected shell, so it ends up mirrored
                // rather than shifted.
                CopyMirrored(FindPath("WC"), mirror);
            }
            finally
            {
                // Names are restored before the scan below, so only the copies still end with the
                // suffix.
                foreach (var (holder, name) in renamedCharms)
                    if (holder != null) holder.name = name;
            }

            int removed = 0;
            // The transform list is taken before anything is destroyed. Destroying a parent also
            // removes its listed children, and the null check skips those.
            foreach (var t in props.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name.EndsWith(CharmSuffix)) { UnityEngine.Object.DestroyImmediate(t.gameObject); removed++; }
            Plugin.Log.LogInfo($"RoomLayout: removed {removed} copies of our own charm models and local-only UI from the partner half.");
            // These run again under Props, where the Reward Box and Grata copies are direct
            // children, so the same relative paths match the copies.
            foreach (var c in CablesToHide) SetActiveIfFound(props, c, false);
            CollapseBones(props);
            // The extra wall decoration meshes are built only when mesh rebuilding is enabled, and
            // a failure there is logged without stopping the build.
            if (Plugin.Cfg.general.rebuildGameMeshes)
            {
                try { AddPartnerWallDecorations(props); }
                catch (Exception ex) { Plugin.Log.LogWarning("RoomLayout: partner wall decorations failed: " + ex.Message); }
            }

            VisualCopy.RemoveCharms(go);
            VisualCopy.MakeInert(go, true, true);

            // Activation comes only after the copies are processed. Grate trimming then runs on
            // our grate and on every copy whose original is named Grata.
            go.SetActive(true);
            TrimGrate(FindPath("Grata", quiet: true));
            foreach (var (copy, original, _, _) in _props)
                if (original != null && original.name == "Grata") TrimGrate(copy);

            FixPartnerPhone(go.transform);

            // PartnerHalf is set only at the end, so after an exception in the steps above it
            // keeps the null assigned by Build.
            PartnerHalf = go;
        }

        /// <summary>
        /// Shows the partner's telephone copy with its handset on the hook and
        /// keeps its skinned meshes updating while off screen.
        /// </summary>
        static void FixPartnerPhone(Transform holder)
        {
            Transform phone = null;
            // Takes the first transform named Telephone under the holder; Copy keeps original
            // names, so this finds the telephone prop copy.
            foreach (var t in holder.GetComponentsInChildren<Transform>(true))
                if (t.name == "Telephone") { phone = t; break; }
            if (phone == null)
            {
                Plugin.Log.LogWarning("RoomLayout: partner telephone copy not found.");
                return;
            }
            // Parent objects are activated before the child with the handset is shown; the variant
            // without the handset and the effects holder are switched off.
            SetActiveIfFound(phone, "Meshes Holder", true);
            SetActiveIfFound(phone, "Meshes Holder/Scaler", true);
            SetActiveIfFound(phone, "Meshes Holder/Scaler/With Cornetta", true);
            SetActiveIfFound(phone, "Meshes Holder/Scaler/Without Cornetta", false);
            SetActiveIfFound(phone, "Meshes Holder/Effects Holder", false);

            foreach (var r in phone.GetComponentsInChildren<Renderer>(true))
            {
                // Sprite renderers and the one named Light Glow keep their current state; every
                // other renderer is enabled, and each renderer's state is logged.
                if (r.name != "Light Glow" && !(r is SpriteRenderer)) r.enabled = true;
                if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
                Plugin.Log.LogInfo($"RoomLayout: partner phone renderer {r.name} active={r.gameObject.activeInHierarchy} enabled={r.enabled} "
                                 + $"layer={LayerMask.LayerToName(r.gameObject.layer)} bounds={r.bounds.center} mats={string.Join(",", Array.ConvertAll(r.sharedMaterials, m => m == null ? "null" : m.name + "/" + m.shader.name))}");
            }
        }

        /// <summary>Replaces the grate's mesh with one that lacks the floor junction box and its cables.</summary>
        static void TrimGrate(Transform grata)
        {
            if (grata == null || !Plugin.Cfg.general.rebuildGameMeshes) return;
            foreach (var smr in grata.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null || smr.name != TrimmedGrateMesh) continue;
                // Trace: on the first call _grateTried is false, so the mesh is trimmed and
                // _grateFailed is cleared on success, and later calls reuse _trimmedGrate. If the
                // copy came back null, both flags stay true, the check below skips, and the
                // attempt is never repeated.
                if (!_grateTried || _trimmedGrate == null)
                {
                    // Try once; skip if the previous attempt failed.
                    if (_grateTried && _trimmedGrate == null && _grateFailed) continue;
                    _grateTried = true; _grateFailed = true;
                    var copy = MeshTools.ReadableCopy(smr.sharedMesh);
                    if (copy != null)
                    {
                        // When the copy lacks bindposes matching the bone count, new ones are
                        // built from the current pose as bone world-to-local times renderer
                        // local-to-world, which makes the present pose the rest pose.
                        if (copy.bindposes == null || copy.bindposes.Length != smr.bones.Length)
                        {
                            var bp = new Matrix4x4[smr.bones.Length];
                            for (int b = 0; b < bp.Length; b++)
                                bp[b] = smr.bones[b] != null
                                    ? smr.bones[b].worldToLocalMatrix * smr.transform.localToWorldMatrix
                                    : Matrix4x4.identity;
                            copy.bindposes = bp;
                        }
                        _trimmedGrate = RemoveSeamPieces(copy);
                        // Marked so asset unloading does not drop the shared mesh, which later
                        // builds reuse.
                        _trimmedGrate.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        _grateFailed = false;
                    }
                }
                if (_trimmedGrate != null) smr.sharedMesh = _trimmedGrate;
            }
        }

        /// <summary>Removes the connected pieces lying wholly above SeamVisualMaxY
        /// or wholly below its negative.</summary>
        static Mesh RemoveSeamPieces(Mesh m)
        {
            // As used here, MeshTools.Pieces gives one triangle index list per submesh and a
            // connected-component id per vertex; heights are taken in mesh-local space.
            var pieces = MeshTools.Pieces(m, out var comp);
            var v = m.vertices;
            var lo = new Dictionary<int, float>();
            var hi = new Dictionary<int, float>();
            bool Junk(int p) => lo[p] > SeamVisualMaxY || hi[p] < -SeamVisualMaxY;
            // Records the lowest and highest y of each component. A component spanning y 3.4 to
            // 3.9 has lo 3.4 > 3.3 and is removed; one spanning 2.0 to 3.9 is kept.
            for (int i = 0; i < v.Length; i++)
            {
                int p = comp[i];
                lo[p] = lo.TryGetValue(p, out var a) ? Mathf.Min(a, v[i].y) : v[i].y;
                hi[p] = hi.TryGetValue(p, out var c) ? Mathf.Max(c, v[i].y) : v[i].y;
            }
            int removed = 0;
            for (int p = 0; p < pieces.Length; p++)
            {
                int n = pieces[p].Count;
                var tris = new List<int>(n);
                for (int t = 0; t + 2 < n; t += 3)
                {
                    // A triangle is judged by the component of its first vertex; the vertices of
                    // one triangle are connected, so they share that component.
                    if (Junk(comp[pieces[p][t]])) { removed++; continue; }
                    tris.Add(pieces[p][t]); tris.Add(pieces[p][t + 1]); tris.Add(pieces[p][t + 2]);
                }
                // Bounds are not recalculated per submesh; a single RecalculateBounds runs after
                // every submesh is rewritten.
                m.SetTriangles(tris, p, false);
            }
            m.RecalculateBounds();
            Plugin.Log.LogInfo($"RoomLayout: removed {removed} triangles of floor junction box/cables from the grate.");
            return m;
        }

        /// <summary>Mesh_Walldecorations is one mesh spanning several walls: split its
        /// triangles into the left-wall part and the front/back part and place each
        /// at the partner's side.</summary>
        static void AddPartnerWallDecorations(Transform props)
        {
            var src = FindPath("STATIC/Decorazioni Muro/Mesh_Walldecorations", quiet: true);
            var mf = src != null ? src.GetComponent<MeshFilter>() : null;
            var mr = src != null ? src.GetComponent<MeshRenderer>() : null;
            if (mf == null || mr == null || mf.sharedMesh == null) return;
            // A readable copy is needed because vertices and triangles are read; each side then
            // gets its own instance that keeps only its triangles.
            var mesh = MeshTools.ReadableCopy(mf.sharedMesh);
            if (mesh == null) return;
            var v = mesh.vertices;
            var srcM = src.localToWorldMatrix;
            string[] sides = { "Left", "FrontBack" };
            for (int side = 0; side < sides.Length; side++)
            {
                var m = UnityEngine.Object.Instantiate(mesh);
                m.name = mesh.name + " " + sides[side];
                bool any = false;
                Bounds b = default;
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    var tris = mesh.GetTriangles(s);
                    var kept = new List<int>(tris.Length);
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        // Each triangle is sorted by its world-space centroid. x below -3.2 goes
                        // to Left (0), x above 3.2 gets -1 and is kept by neither side, and
                        // anything in between goes to FrontBack (1). A centroid at x = -3.5 joins
                        // Left; one at x = 0 joins FrontBack.
                        var c = srcM.MultiplyPoint3x4((v[tris[t]] + v[tris[t + 1]] + v[tris[t + 2]]) / 3f);
                        int which = c.x < -3.2f ? 0 : c.x > 3.2f ? -1 : 1;
                        if (which != side) continue;
                        kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]);
                        // The bounds of the kept centroids give the center used to place this
                        // side's object.
                        if (!any) { b = new Bounds(c, Vector3.zero); any = true; } else b.Encapsulate(c);
                    }
                    m.SetTriangles(kept, s, false);
                }
                // A side with no triangles produces no object.
                if (!any) continue;
                m.RecalculateBounds();
                var go = new GameObject("Coop_WallDecorations_" + sides[side]);
                go.layer = src.gameObject.layer;
                go.transform.SetParent(props, false);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var mr2 = go.AddComponent<MeshRenderer>();
                mr2.sharedMaterials = mr.sharedMaterials;
                mr2.shadowCastingMode = mr.shadowCastingMode;
                mr2.receiveShadows = mr.receiveShadows;
                // The world scale of the source becomes the new object's local scale under Props.
                go.transform.localScale = src.lossyScale;
                var center = b.center;
                // Left-wall triangles are turned 180° about Y around their center, and that center
                // is put at its reflection, so a center at x = -3.6 lands at x = 11.6. Front/back
                // triangles keep their rotation and move by the center's reflection shift, which
                // is 8 for a center at x = 0.
                if (side == 0)
                {
                    var rot = Quaternion.Euler(0f, 180f, 0f);
                    go.transform.SetPositionAndRotation(Reflect(center) + rot * (src.position - center), rot * src.rotation);
                }
                else
                {
                    go.transform.SetPositionAndRotation(src.position + new Vector3(Reflect(center).x - center.x, 0f, 0f), src.rotation);
                }
            }
            Plugin.Log.LogInfo("RoomLayout: wall decorations added to the partner side.");
        }

        /// <summary>The prop copy a prop-subtree transform corresponds to, if any.
        /// Matched by relative path with sibling ordinals, since siblings may share a name.</summary>
        public static Transform CopyOf(Transform ours)
        {
            if (ours == null) return null;
            // Prop entries are checked in order. The first whose original subtree holds ours and
            // whose copy has a matching structure wins; when ours is the original itself, the copy
            // itself is returned.
            foreach (var (copy, orig, _, _) in _props)
            {
                if (orig == null || copy == null) continue;
                if (!ours.IsChildOf(orig)) continue;
                var path = new List<Transform>();
                // The path holds ours up to, but not including, the original, deepest first, and
                // is walked backwards to descend from the copy.
                for (var t = ours; t != orig; t = t.parent) path.Add(t);
                var dst = copy;
                for (int i = path.Count - 1; i >= 0 && dst != null; i--)
                {
                    var step = path[i];
                    // The ordinal counts earlier siblings with the same name, so the second child
                    // named X has ordinal 1 and the copy's second X is chosen. A missing match
                    // leaves dst null, and the next entry is tried.
                    int ordinal = 0;
                    for (int c = 0; c < step.parent.childCount; c++)
                    {
                        var child = step.parent.GetChild(c);
                        if (child == step) break;
                        if (child.name == step.name) ordinal++;
                    }
                    Transform next = null;
                    for (int c = 0; c < dst.childCount; c++)
                    {
                        var child = dst.GetChild(c);
                        if (child.name != step.name) continue;
                        if (ordinal-- == 0) { next = child; break; }
                    }
                    dst = next;
                }
                if (dst != null) return dst;
            }
            return null;
        }

        /// <summary>Activates the listed bones and scales them to zero.</summary>
        static void CollapseBones(Transform root)
        {
            foreach (var path in BonesToCollapse)
            {
                var b = FindPath(path, root, quiet: true);
                if (b == null) continue;
                // The bone is activated in case it was inactive, then scaled to zero. Paths are
                // relative to root, so the same list serves both our room and the Props holder.
                b.gameObject.SetActive(true);
                b.localScale = Vector3.zero;
            }
        }

        /// <summary>Hides objects on our side that this install must not show.</summary>
        static void HideOwnStuff()
        {
            foreach (var c in CablesToHide) SetActiveIfFound(_room, c, false);
            CollapseBones(_room);
            var hide = new List<string>();
            if (!Dlc.LocalActive) hide.Add("Surgery Machine");
            if (Plugin.Cfg.layout.hideMagazineStand) hide.Add("Magazine Stand & Magazines");
            foreach (var path in hide)
            {
                var t = FindPath(path);
                if (t == null) continue;
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    // Only renderers enabled at this moment are recorded, so VisualBounds and the
                    // partner surgery copy still treat them as visible, while renderers that were
                    // already off stay excluded.
                    if (r.enabled) _hiddenOwn.Add(r);
                    r.enabled = false;
                }
                // Colliders are switched off too, but they are not recorded.
                foreach (var c in t.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            }
        }

        /// <summary>Shows the partner's surgery machine only while a linked partner
        /// has the DLC and it is not forced off.</summary>
        public static void UpdatePartnerSurgery()
        {
            if (_partnerSurgery == null) return;
            var s = CoopSession.Instance;
            bool show = s != null && s.IsLinked && s.Partner.HasDlc && !Dlc.ForcedOff;
            // Visibility is applied only when it changes, or on the first call after a build, when
            // the cached value is null.
            if (_partnerSurgeryShown.HasValue && _partnerSurgeryShown == show) return;
            _partnerSurgeryShown = show;
            // Only the renderers recorded at copy time are shown; all canvases are toggled.
            foreach (var r in _partnerSurgeryRenderers)
                if (r != null) r.enabled = show;
            foreach (var c in _partnerSurgery.GetComponentsInChildren<Canvas>(true)) c.enabled = show;
        }

        /// <summary>A full copy keeping the original's name.</summary>
        static Transform Copy(Transform src, Transform parent)
        {
            var go = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            // Instantiate adds a clone suffix to the name. Restoring the original name keeps
            // FindPath, CopyOf and the Telephone search matching copies by name. Passing false
            // keeps the source's local pose under the new parent.
            go.name = src.name;
            return go.transform;
        }

        /// <summary>Copies a prop under the Props holder and places it at the partner's side.</summary>
        static Transform CopyAsProp(Transform src, Transform propsRoot, bool sideWall, bool perChild)
        {
            if (src == null) return null;
            var outT = Copy(src, propsRoot);
            // Every copy is recorded with its placement flags, so Reapply can place it again and
            // CopyOf can map into it.
            _props.Add((outT, src, sideWall, perChild));
            PlaceProp(outT, src, sideWall, perChild);
            return outT;
        }

        /// <summary>Copies placed under the mirrored shell, which mirrors them.</summary>
        static readonly HashSet<Transform> _mirrored = new HashSet<Transform>();
        /// <summary>
        /// Used for the WC. The copy is also registered in _props so CopyOf and Reapply include it,
        /// and PlaceProp recognises it through _mirrored.
        /// </summary>
        static Transform CopyMirrored(Transform src, Transform mirrorRoot)
        {
            if (src == null) return null;
            var outT = Copy(src, mirrorRoot);
            _mirrored.Add(outT);
            _props.Add((outT, src, false, false));
            PlaceProp(outT, src, false, false);
            return outT;
        }

        /// <summary>Positions a prop copy at the partner's side and records its shift anchors.</summary>
        static void PlaceProp(Transform copy, Transform src, bool sideWall, bool perChild)
        {
            // Branches are tried in a fixed order: mirrored copy, side-wall prop, follow
            // decoration, desk-rigid prop, per-child prop, then whole-prop shift. Each starts from
            // the original's current world pose, so repeated calls do not compound.
            if (copy == null || src == null) return;
            // Under the reflected shell, the original's world pose is written as the local pose
            // and the parent's -1 X scale mirrors it; no anchor is recorded for it.
            if (_mirrored.Contains(copy)) { copy.localPosition = src.position; copy.localRotation = src.rotation; copy.localScale = src.lossyScale; return; }
            copy.SetPositionAndRotation(src.position, src.rotation);
            copy.localScale = src.lossyScale;
            if (sideWall)
            {
                // The copy is turned 180° about Y around the original's visual center, and that
                // center is placed at its reflection. A poster centered at x = -3.9 with its pivot
                // 0.1 further in +x ends up centered at 11.9 with its pivot at 11.8.
                var c = VisualCenter(src);
                var target = Reflect(c);
                var rot = Quaternion.Euler(0f, 180f, 0f);
                copy.SetPositionAndRotation(target + rot * (src.position - c), rot * src.rotation);
                return;
            }
            if (_fixedShift.TryGetValue(src, out var follow))
            {
                // The decoration takes the shift of the object it follows, so it keeps its place
                // on that object; its anchor counts as a single piece.
                var shift = FollowShift(follow);
                copy.position = src.position + new Vector3(shift, 0f, 0f);
                AddAnchor(src, VisualCenter(src), shift, true);
                return;
            }
            if (Array.IndexOf(RigidDesk, src.name) >= 0)
            {
                // Desk-rigid props all use the desk's shift, so they stay together. With perChild
                // set, each direct child gets its own single-piece anchor; otherwise one anchor
                // covers the whole prop.
                var shift = DeskShift();
                copy.position = src.position + new Vector3(shift, 0f, 0f);
                if (perChild)
                {
                    for (int c = 0; c < src.childCount; c++)
                        AddAnchor(src.GetChild(c), ChildCenter(src.GetChild(c)), shift, true);
                }
                else AddAnchor(src, VisualCenter(src), shift, false);
                return;
            }
            if (perChild && copy.childCount > 0)
            {
                // Children on the slot machine ride with the desk; the rest are
                // shifted by their own reflection.
                for (int c = 0; c < copy.childCount; c++)
                {
                    // Children are paired by index, relying on the copy keeping the original's
                    // child order. A child centered at x = 1 that is not on the slot machine moves
                    // by its own reflection shift, 7 - 1 = 6.
                    var oc = copy.GetChild(c);
                    var os = src.GetChild(c);
                    var bc = ChildCenter(os);
                    if (Array.IndexOf(OnSlotMachine, os.name) >= 0)
                    {
                        var shift = DeskShift();
                        oc.position = os.position + new Vector3(shift, 0f, 0f);
                        AddAnchor(os, bc, shift, true);
                    }
                    else
                    {
                        oc.position = os.position + new Vector3(Reflect(bc).x - bc.x, 0f, 0f);
                        AddAnchor(os, bc, Reflect(bc).x - bc.x, true);
                    }
                }
            }
            else
            {
                // The whole prop moves by the reflection shift of its visual center, so a prop
                // centered at x = 0.5 moves by 7.5 - 0.5 = 7.
                var desk = src.name == "TrashBin" ? FindPath("SLOT TABLE/Desk", quiet: true) : null;
                var bc = VisualCenter(desk != null ? desk : src);
                copy.position = src.position + new Vector3(Reflect(bc).x - bc.x, 0f, 0f);
                AddAnchor(src, VisualCenter(src), Reflect(bc).x - bc.x, false);
            }
        }

        /// <summary>x shift from our slot machine to its copy at the partner's side.</summary>
        public static float SlotMachineShift()
        {
            var slot = _room != null ? FindPath("SLOT TABLE/SlotMachine", quiet: true) : null;
            // Without a room or a slot machine, the result is the shift of a point at the origin,
            // which is 8.
            if (slot == null) return Reflect(Vector3.zero).x;
            var copy = CopyOf(slot);
            // The measured offset of the copy is preferred, so the result matches wherever
            // PlaceProp actually put it; the slot machine's own reflection shift is used only when
            // no copy is found.
            if (copy != null) return copy.position.x - slot.position.x;
            var bc = VisualCenter(slot);
            return Reflect(bc).x - bc.x;
        }

        /// <summary>Reflection shift for a world point: the smallest measured prop containing it wins,
        /// the nearest measured prop otherwise; single pieces are tried first.</summary>
        public static float PartnerShiftFor(Vector3 p)
        {
            // The default is p's own reflection shift: p at x = 2 gives 6 - 2 = 4, which is
            // returned when there are no anchors.
            float nearest = Reflect(p).x - p.x, best = float.MaxValue;
            bool found = false;
            // The first pass looks only at single pieces and the second at all anchors. Each
            // anchor's bounds are grown with Expand(0.1f), and the smallest containing volume
            // wins, so a small item on the desk beats the desk itself.
            for (int pass = 0; pass < 2 && !found; pass++)
                foreach (var (b, valid, _, shift, piece) in _shiftAnchors)
                    if (valid && (pass != 0 || piece))
                    { var e = b; e.Expand(0.1f); if (e.Contains(p)) { float v = e.size.x * e.size.y * e.size.z; if (v < best) { best = v; nearest = shift; found = true; } } }
            if (found) return nearest;
            // When no bounds contain p, the anchor with the nearest center is taken, again trying
            // single pieces first; anchors without valid bounds take part here too.
            for (int pass = 0; pass < 2; pass++)
            {
                float dist = float.MaxValue;
                foreach (var (_, valid, c, shift, piece) in _shiftAnchors)
                    if (pass != 0 || piece) { float d = (c - p).sqrMagnitude; if (d < dist) { dist = d; nearest = shift; found = true; } }
                if (found) return nearest;
            }
            return nearest;
        }

        /// <summary>
        /// Records the bounds of the original, not of the copy, because PartnerShiftFor is queried
        /// with points in our half. The given center is kept for the nearest-center fallback, and
        /// the bounds are marked invalid when neither search radius finds a renderer.
        /// </summary>
        static void AddAnchor(Transform t, Vector3 center, float shift, bool piece)
        {
            var b = VisualBounds(t);
            if (b == null) b = VisualBounds(t, maxDistance: 25f);  // large/child-spread props
            _shiftAnchors.Add((b.GetValueOrDefault(), b != null, center, shift, piece));
        }

        /// <summary>
        /// Holders of charm models, rebuilt at most once per frame from PowerupScript.all, so the
        /// lookup stays current without being rebuilt on every call.
        /// </summary>
        static readonly HashSet<Transform> _charmModels = new HashSet<Transform>();
        static int _charmModelsFrame = -1;
        static bool IsCharmModel(Transform t)
        {
            if (_charmModelsFrame != Time.frameCount)
            {
                _charmModelsFrame = Time.frameCount;
                _charmModels.Clear();
                foreach (var ps in PowerupScript.all)
                    if (ps != null && ps.meshHolder != null) _charmModels.Add(ps.meshHolder.transform);
            }
            // A transform counts as a charm model when it, or any of its ancestors, is a holder.
            while (t != null) { if (_charmModels.Contains(t)) return true; t = t.parent; }
            return false;
        }

        /// <summary>Path from the room root as names with their ordinal among equal-named siblings.
        /// Null outside the room or inside the partner half.</summary>
        public static List<(string name, int ordinal)> RoomPath(Transform t)
        {
            if (t == null || _room == null || !t.IsChildOf(_room) || t == _room) return null;
            if (PartnerHalf != null && t.IsChildOf(PartnerHalf.transform)) return null;
            var path = new List<(string, int)>();
            for (var c = t; c != _room; c = c.parent)
            {
                // Each entry is a name plus the number of earlier siblings sharing it. The path is
                // built leaf first and then reversed, so the second child named Lamp under the
                // first child named Light becomes [(Light,0),(Lamp,1)], which ResolveRoomPath
                // turns back into the same transform.
                int ordinal = 0;
                for (int i = 0; i < c.parent.childCount; i++)
                {
                    var child = c.parent.GetChild(i);
                    if (child == c) break;
                    if (child.name == c.name) ordinal++;
                }
                path.Add((c.name, ordinal));
                if (path.Count > MaxRoomPathDepth) return null;
            }
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Inverse of RoomPath: each step takes the child with the given name and ordinal, and any
        /// missing step returns null. A result inside the partner half is refused, because the
        /// partner half is itself a Room child that a path could name.
        /// </summary>
        public static Transform ResolveRoomPath(List<(string name, int ordinal)> path)
        {
            if (path == null || _room == null) return null;
            var t = _room;
            foreach (var (name, wanted) in path)
            {
                Transform next = null;
                int ordinal = wanted;
                for (int i = 0; i < t.childCount; i++)
                {
                    var child = t.GetChild(i);
                    if (child.name != name) continue;
                    if (ordinal-- == 0) { next = child; break; }
                }
                if (next == null) return null;
                t = next;
            }
            if (PartnerHalf != null && t.IsChildOf(PartnerHalf.transform)) return null;
            return t;
        }

        /// <summary>Maps a pose relative to one of our room objects onto the partner's side,
        /// through the nearest ancestor that has a prop copy.</summary>
        public static bool PartnerPoseAt(List<(string name, int ordinal)> path, Vector3 localPos, Quaternion localRot, out Vector3 pos, out Quaternion rot)
        {
            pos = default;
            rot = Quaternion.identity;
            var ours = ResolveRoomPath(path);
            if (ours == null) return false;
            // Walks from the resolved object toward the room and stops at the first transform,
            // itself included, that CopyOf can map. If none is found it returns false, with the
            // out values left at their defaults.
            for (var t = ours; t != null && t != _room; t = t.parent)
            {
                var dstParent = CopyOf(t);
                if (dstParent == null) continue;
                // Same pose relative to the nearest copied ancestor.
                var rel = t.InverseTransformPoint(ours.TransformPoint(localPos));
                var relRot = Quaternion.Inverse(t.rotation) * (ours.rotation * localRot);
                pos = dstParent.TransformPoint(rel);
                rot = dstParent.rotation * relRot;
                return true;
            }
            return false;
        }

        /// <summary>Mirrors a point across the seam at x = 4: x' = 8 - x.</summary>
        public static Vector3 Reflect(Vector3 p) => new Vector3(MirrorPlaneX * 2f - p.x, p.y, p.z);

        /// <summary>Visual center; widens the search when nothing is found near the pivot.</summary>
        static Vector3 ChildCenter(Transform t)
        {
            var c = VisualCenter(t);
            // VisualCenter returns the pivot exactly when nothing qualifies within 6 units; only
            // then does the search radius grow to 25.
            if (c != t.position) return c;
            return VisualCenter(t, maxDistance: 25f);
        }

        /// <summary>Center of the visible renderers within maxDistance of the pivot, or the pivot itself.</summary>
        static Vector3 VisualCenter(Transform t, float maxDistance = 6f) => VisualBounds(t, maxDistance)?.center ?? t.position;

        /// <summary>
        /// Unions the world bounds of qualifying renderers: not particle systems, enabled or hidden
        /// by us, active in the hierarchy, not charm models, of nonzero size, and centered within
        /// maxDistance of the pivot, compared as squared distances. Returns null when none qualify.
        /// </summary>
        static Bounds? VisualBounds(Transform t, float maxDistance = 6f)
        {
            bool any = false;
            Bounds b = default;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (!r.enabled && !_hiddenOwn.Contains(r)) continue;
                if (!r.gameObject.activeInHierarchy || IsCharmModel(r.transform)) continue;
                if (r.bounds.size == Vector3.zero) continue;
                if ((r.bounds.center - t.position).sqrMagnitude > maxDistance * maxDistance) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return any ? b : null;
        }

        /// <summary>Renderers we hid on our side, so anchors can still be measured from them.</summary>
        static readonly HashSet<Renderer> _hiddenOwn = new HashSet<Renderer>();

        /// <summary>
        /// The lookup is quiet, so paths that are absent are skipped without a warning.
        /// </summary>
        static void SetActiveIfFound(Transform root, string path, bool active)
        {
            var t = FindPath(path, root, quiet: true);
            if (t != null) t.gameObject.SetActive(active);
        }

        /// <summary>Scales the side-wall mesh by 2 on X around x = 4.</summary>
        static void WidenSideWalls()
        {
            var source = _room.Find("STATIC/Walls/Mesh_SideWalls");
            if (source == null)
            {
                Plugin.Log.LogWarning("RoomLayout: Mesh_SideWalls not found, room not widened.");
                return;
            }
            var holder = new GameObject("Coop_SideWallsScaler").transform;
            holder.SetParent(source.parent, false);
            // The holder sits at x = 4 with an X scale of 2, so a point at local x under it ends
            // at 4 + 2x. A wall mesh with identity local pose and faces at x = -4 and 4 would end
            // up at -4 and 12.
            holder.localPosition = new Vector3(SeamX, 0f, 0f);
            holder.localScale = new Vector3(2f, 1f, 1f);
            // Passing false keeps the mesh's local pose, which is now read inside the scaling
            // holder.
            source.SetParent(holder, false);
            _sideWallsScaler = holder;
        }

        /// <summary>Player-side furniture and its camera anchors. The WC is kept off the seam.</summary>
        static void ApplyPerPlayer()
        {
            var cam = CameraController.instance;
            Place(FindPath("Reward Box"), Plugin.Cfg.layout.rewardBox, cam?.rewardBoxTransform);
            Place(FindPath("Poster Patterns"), Plugin.Cfg.layout.patternsPoster);
            Place(FindPath("Poster Symbols"), Plugin.Cfg.layout.symbolsPoster);

            var wc = FindPath("WC");
            // The WC's two camera anchors move with it, first through Place and then by the same
            // seam push.
            Place(wc, Plugin.Cfg.layout.wc, cam?.wcPiss, cam?.wcPoop);
            KeepOffSeam(wc, Plugin.Cfg.layout.wcSeamGap, cam?.wcPiss, cam?.wcPoop);
        }

        /// <summary>Pushes an object (with its camera anchors) back until nothing
        /// visible sticks past x = 4 minus the gap.</summary>
        static void KeepOffSeam(Transform obj, float gap, params Transform[] anchors)
        {
            if (obj == null) return;
            bool any = false;
            Bounds b = default;
            // Only active, enabled, non-particle renderers count, and renderers whose names
            // contain ToiletPaper are left out of the bounds.
            foreach (var r in obj.GetComponentsInChildren<Renderer>(false))
            {
                if (r is ParticleSystemRenderer) continue;
                if (!r.enabled || r.name.Contains("ToiletPaper")) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!any) return;
            // With a gap of 0.2 and bounds reaching x = 4.1, the shift is 4 - 0.2 - 4.1 = -0.3, so
            // the object and its anchors move 0.3 toward -x. A non-negative shift means the object
            // already clears the seam.
            float shift = SeamX - gap - b.max.x;
            if (shift >= 0f) return;
            // On Reapply, Place first restores the position from the vanilla pose, so these pushes
            // do not accumulate.
            obj.position += new Vector3(shift, 0f, 0f);
            foreach (var a in anchors) if (a != null) a.position += new Vector3(shift, 0f, 0f);
        }

        /// <summary>Shared-side furniture and cameras. Every anchor that pointed at a
        /// moved object moves with it, so the game's own transitions land
        /// on the new pose.</summary>
        static void ApplyShared()
        {
            var cam = CameraController.instance;
            // Without a CameraController the anchors are null and Place skips them, but the
            // furniture itself is still moved.
            if (cam == null) Plugin.Log.LogWarning("RoomLayout: CameraController not ready; camera anchors not moved.");

            var layout = Plugin.Cfg.layout;
            Place(FindPath("ATM"), layout.atm, cam?.ATMTransform, cam?.ATMStraightTransform);
            Place(FindPath("Deadline Monitor/Mesh_DeadlineMonitor"), layout.deadlineMonitor);

            // The bonus screen is taken from its script instance, or searched for by name across
            // the whole scene when there is no instance.
            var deadlineScreen = DeadlineBonusScreen.instance != null ? DeadlineBonusScreen.instance.transform : GameObject.Find("Deadline Bonus Screen")?.transform;
            if (deadlineScreen == null) Plugin.Log.LogWarning("RoomLayout: deadline bonus screen not found.");
            else
            {
                // The screen's cables are hidden once it is moved.
                for (int i = 0; i < deadlineScreen.childCount; i++)
                    if (deadlineScreen.GetChild(i).name.StartsWith("Cable"))
                        deadlineScreen.GetChild(i).gameObject.SetActive(false);
                Place(deadlineScreen, layout.deadlineBonusScreen, cam?.deadlineBonusTransform);
            }

            Place(FindPath("Ticket Machine"), layout.ticketMachine, cam?.cloverTicketsMachineTransform);

            Place(FindPath("STATIC/Decorazioni Muro/Telecamera"), layout.securityCamera);
            Place(FindPath("STATIC/Decorazioni Muro/Golden Toilet Sticker"), layout.goldenToiletSticker);
        }

        /// <summary>Remembers the original pose once and applies the configured pose every pass (idempotent).
        /// Anchors are moved in the same frame as the object.</summary>
        static void Place(Transform obj, Placement cfg, params Transform[] anchors)
        {
            if (obj == null) return;
            Remember(obj);
            foreach (var a in anchors) if (a != null) Remember(a);

            // The object's vanilla position is the pivot: the object and every anchor are turned
            // by the configured yaw about it and moved to the configured position. With vanilla
            // (1,0,2), target (3,0,2) and yaw 90, an anchor at (1,1,0) has offset (0,1,-2), which
            // turns into (-2,1,0) and lands at (1,1,2).
            var pivotFrom = _vanillaPoses[obj].position;
            var pivotTo = cfg.position;
            var turn = Quaternion.Euler(0f, cfg.yaw, 0f);
            Move(obj, pivotFrom, pivotTo, turn);
            // Scale relative to the remembered vanilla scale so re-applying never
            // compounds.
            if (!_vanillaScales.ContainsKey(obj)) _vanillaScales[obj] = obj.localScale;
            // A configured scale of zero or less leaves the size unchanged.
            obj.localScale = _vanillaScales[obj] * (cfg.scale > 0f ? cfg.scale : 1f);
            foreach (var a in anchors) if (a != null) Move(a, pivotFrom, pivotTo, turn);
        }

        /// <summary>
        /// Stores the world pose the first time a transform is seen after Build cleared the table;
        /// later calls keep that first value.
        /// </summary>
        static void Remember(Transform t)
        {
            if (!_vanillaPoses.ContainsKey(t)) _vanillaPoses[t] = new Pose(t.position, t.rotation);
        }

        /// <summary>
        /// Sets position and rotation from the remembered vanilla pose, never from the current one,
        /// which is what makes Place repeatable.
        /// </summary>
        static void Move(Transform t, Vector3 pivotFrom, Vector3 pivotTo, Quaternion turn)
        {
            var vanilla = _vanillaPoses[t];
            t.position = pivotTo + turn * (vanilla.position - pivotFrom);
            t.rotation = turn * vanilla.rotation;
        }

        /// <summary>'/'-separated name path under the room root (or any root).</summary>
        static Transform FindPath(string path, Transform root = null, bool quiet = false)
        {
            // A null root means the room root. Each segment takes the first child with that name.
            var cur = root ?? _room;
            foreach (var name in path.Split('/'))
            {
                Transform next = null;
                for (int i = 0; i < cur.childCount; i++)
                {
                    if (cur.GetChild(i).name != name) continue;
                    next = cur.GetChild(i);
                    break;
                }
                // Fall back to a child named by the full path (names may contain '/').
                if (next == null)
                {
                    // A name such as "Run Modifiers - Cards / Altar / Deck Box" splits into
                    // segments that match nothing, so a child named by the whole string is
                    // searched for under the node where the walk stopped.
                    for (int i = 0; i < cur.childCount; i++)
                        if (cur.GetChild(i).name == path) return cur.GetChild(i);
                    if (!quiet) Plugin.Log.LogWarning($"RoomLayout: '{path}' not found.");
                    return null;
                }
                cur = next;
            }
            return cur;
        }

        /// <summary>Room children copied to the partner's side along the front-back axis.</summary>
        static readonly string[] FrontBackProps =
        {
            "Light", "Fan", "Grata",
            "SLOT TABLE", "Item Organizer", "Store", "Terminal Table (Old Magazine Table)", "Terminal", "TrashBin",
            "Poster Rarity", "Run Modifiers - Cards / Altar / Deck Box",
            "Reward Box",
        };

        /// <summary>Desk items that follow the slot machine's desk.</summary>
        static readonly string[] OnSlotMachine = { "Toy Phone", "Deck Box & Altar" };

        /// <summary>Props that move rigidly with the desk.</summary>
        static readonly string[] RigidDesk = { "SLOT TABLE", "Item Organizer", "TrashBin" };

        /// <summary>Props whose direct children are placed one by one.</summary>
        static readonly string[] PerChildProps = { "SLOT TABLE", "Store", "Item Organizer", "Run Modifiers - Cards / Altar / Deck Box" };

        /// <summary>
        /// Props on the side walls; PlaceProp turns these 180° about Y and puts their visual center
        /// at its reflection.
        /// </summary>
        static readonly string[] SideWallProps = { "Porta", "Telephone", "Poster Symbols", "Poster Patterns" };

        /// <summary>Shell decorations on the front/back walls, hidden in the mirrored shell and copied as props.</summary>
        static readonly string[] ShellFrontBackText =
        {
            @"Decorazioni Muro/Label Lucky Charms",
            @"Decorazioni Muro/Giant Number",
            "Decorazioni Varie/Real? Text",
            "Mesh__RaccoinQuad",
        };
        /// <summary>Shell decorations on the side walls, hidden in the mirrored shell and copied as props.</summary>
        static readonly string[] ShellSideWallText = { "Decorazioni Muro/Thin One Text" };

        /// <summary>Loose shell decorations and the object whose shift each follows.</summary>
        static readonly (string path, string follow)[] ShellLooseDecor =
        {
            ("MOVABLE DECORATIONS/Mov Decor Holder 0/Decorazioni", "desk"),
            ("MOVABLE DECORATIONS/Mov Decor Holder 1/Decorazioni", "desk"),
            ("MOVABLE DECORATIONS/Mov Decor Holder 0/Charms table", "Store/Store Table Holder"),
            ("MOVABLE DECORATIONS/Mov Decor Holder 1/Charms table", "Store/Store Table Holder"),
        };

        /// <summary>
        /// Original shell decorations mapped to the object they follow; BuildPartnerHalf fills this
        /// from ShellLooseDecor and PlaceProp reads it.
        /// </summary>
        static readonly Dictionary<Transform, string> _fixedShift = new Dictionary<Transform, string>();

        /// <summary>Parts of the mirrored shell that are hidden.</summary>
        static readonly string[] ShellHidden =
        {
            "Walls/Mesh_SideWalls",
            "Walls/Coop_SideWallsScaler",
            "Decorazioni Muro/Mesh_Walldecorations",
            "Decorazioni Muro/Telecamera",
            "Decorazioni Muro/Golden Toilet Sticker",
        };

        /// <summary>Cables of the reward box, hidden on both sides.</summary>
        static readonly string[] CablesToHide =
        {
            "Reward Box/Mesh_rewardBoxCables",
            "Reward Box/Cable MaskAtm",
            "Reward Box/Cable MaskAtm (1)",
            "Reward Box/Cable MaskAtm (2)",
        };

        /// <summary>
        /// Bones of the grate's rig that are collapsed both on our side and in its copies.
        /// </summary>
        static readonly string[] BonesToCollapse =
        {
            "Grata/Mesh_Grata/Grata/B1",
            "Grata/Mesh_Grata/Grata/B2",
        };

        /// <summary>Props at the partner's side: (copy, original, sideWall, perChild).</summary>
        static readonly List<(Transform copy, Transform original, bool sideWall, bool perChild)> _props
            = new List<(Transform, Transform, bool, bool)>();

        /// <summary>Vanilla poses by object (not by path: Find returns the first name match).</summary>
        static readonly Dictionary<Transform, Pose> _vanillaPoses = new Dictionary<Transform, Pose>();

        /// <summary>Vanilla local scales of placed objects.</summary>
        static readonly Dictionary<Transform, Vector3> _vanillaScales = new Dictionary<Transform, Vector3>();
    }
}
