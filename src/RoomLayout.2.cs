/*
 * Builds a two-player room from the scene's "Room" object. Build places the per-player objects at
 * their configured poses and then builds an inactive partner half: a copy of the static shell with
 * x negated about 4, plus unmirrored copies of listed props moved across the reflection x → 8 − x.
 * It then widens the side walls and moves the shared objects. Copies are recorded in _props, so
 * Reapply can re-place them and CopyOf, SlotMachineShift and PartnerShiftFor can map local objects
 * to their partner copies. Original poses are stored the first time Place touches an object, so
 * config changes always move an object from that stored pose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CloverPitCoop
{
    // Builds the two-player room: the original room is the local half, and a mirrored
    // copy of it (plus copied props) is placed across the seam as the partner's half.
    internal static class RoomLayout
    {
        /// <summary>
        /// Room geometry. Every reflection below maps x to 8 − x, which is the mirror about the
        /// plane x = 4.
        /// </summary>
        public const float HalfWidth = 4f;
        public const float SeamX = 4f;
        public const float MirrorPlaneX = 4f;

        /// <summary>
        /// Name of the room child that holds the static shell geometry; the whole shell is copied
        /// into the mirrored side.
        /// </summary>
        private const string ShellPart = "STATIC";
        /// <summary>
        /// Suffix added for a short time to the names of our own charm meshes and local-only UI, so
        /// that their copies can be found by name and destroyed.
        /// </summary>
        private const string CharmTag = "§coopcharm";

        /// <summary>
        /// Room root set by Build. Reapply and FindPath resolve paths from it.
        /// </summary>
        private static Transform _room;
        private static Transform _sideWallsScaler;
        /// <summary>
        /// Trimmed grate mesh, shared by the local grate and the partner grate and kept across
        /// builds. The two flags make sure it is built once and that a failed attempt is not
        /// retried.
        /// </summary>
        private static Mesh _trimmedGrate;
        private static bool _grateTried;
        private static bool _grateFailed;

        /// <summary>
        /// Set only at the very end of BuildPartnerHalf, so it stays null during the build and when
        /// no Room exists.
        /// </summary>
        public static GameObject PartnerHalf { get; private set; }

        /// <summary>
        /// Goes up on every Build call, including calls that find no Room.
        /// </summary>
        public static int BuildId { get; private set; }

        public static int PropCount
        {
            get { return _props.Count; }
        }

        /// <summary>
        /// Returns the partner copy, its source and the per-child flag for prop i. Valid i runs
        /// from 0 to PropCount − 1.
        /// </summary>
        public static (Transform, Transform, bool) GetProp(int i)
        {
            return (_props[i].copy, _props[i].src, _props[i].perChild);
        }

        public static void Build()
        {
            // Clears all per-build state before looking for the room. Otherwise stale transforms
            // from an earlier scene would stay in the pose tables and the prop list.
            BuildId++;
            _vanillaPoses.Clear();
            _vanillaScales.Clear();
            _sideWallsScaler = null;
            PartnerHalf = null;
            _props.Clear();

            GameObject room = GameObject.Find("Room");
            if (room == null)
            {
                Plugin.Log.LogWarning("RoomLayout: no 'Room' object in this scene, skipping.");
                return;
            }

            _room = room.transform;
            // Order matters here. Per-player objects are placed before anything is copied, so the
            // copies start from the configured poses. The side walls are widened only after the
            // shell has been copied. Shared objects are moved last.
            ApplyPerPlayer();
            BuildPartnerHalf();
            WidenSideWalls();
            ApplyShared();
            Plugin.Log.LogInfo("RoomLayout: room widened, partner half built, shared objects moved.");
        }

        /// <summary>
        /// Re-places the per-player objects, every prop copy and the shared objects from the
        /// current config. It does not rebuild the partner half, so it changes no copies and no
        /// hidden parts. It does nothing until Build has found a room.
        /// </summary>
        public static void Reapply()
        {
            if (_room == null)
                return;

            try
            {
                ApplyPerPlayer();
                foreach (var prop in _props)
                    PlaceProp(prop.copy, prop.src, prop.sideWall, prop.perChild);
                ApplyShared();
                Plugin.Log.LogInfo("RoomLayout: layout re-applied from config.");
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a bad config value cannot interrupt the
                // caller.
                Plugin.Log.LogError("RoomLayout.Reapply failed: " + ex);
            }
        }

        private static void BuildPartnerHalf()
        {
            // Hides cables, collapses grate bones and hides the optional machines on the originals
            // before copying. The copies made below inherit these states.
            HideOwnStuff();

            GameObject half = new GameObject("Coop_PartnerHalf");
            // The half stays inactive while it is filled, so the copied objects are not active in
            // the hierarchy until they have been processed and the half is activated at the end.
            half.SetActive(false);
            half.transform.SetParent(_room, false);

            Transform mirroredShell = new GameObject("MirroredShell").transform;
            mirroredShell.SetParent(half.transform, false);
            // Position 8 with scale −1 maps a shell-local x to 8 − x, the same plane used by
            // Reflect. For example, a wall at x = 0 ends up at x = 8.
            mirroredShell.localPosition = new Vector3(8f, 0f, 0f);
            mirroredShell.localScale = new Vector3(-1f, 1f, 1f);

            Transform props = new GameObject("Props").transform;
            props.SetParent(half.transform, false);

            Transform shell = FindPath(ShellPart, null, false);
            if (shell != null)
            {
                Transform shellCopy = Copy(shell, mirroredShell);
                // Inside the mirrored copy, hides the parts that are handled elsewhere: the side
                // walls (widened instead), the wall decorations (rebuilt as props) and the shared
                // camera and sticker.
                foreach (string path in ShellHidden)
                    SetActiveIfFound(shellCopy, path, false);

                // Text would read backwards in the mirrored shell, so it is copied as unmirrored props.
                foreach (string path in ShellFrontBackText)
                    CopyAsProp(FindPath(path, shell, false), props, false, false);
                // Side-wall text is turned 180° across the plane. Front and back text only shifts
                // sideways.
                foreach (string path in ShellSideWallText)
                    CopyAsProp(FindPath(path, shell, false), props, true, false);

                // The mirrored versions of the text are hidden, because the unmirrored prop copies
                // made just above replace them.
                foreach (string path in ShellFrontBackText)
                    SetActiveIfFound(shellCopy, path, false);
                foreach (string path in ShellSideWallText)
                    SetActiveIfFound(shellCopy, path, false);
            }

            // Tag our own charm models and local-only UI so their copies can be removed afterwards.
            var renamed = new List<(GameObject obj, string name)>();
            // Renames happen before copying, so every copy of these objects carries the tag.
            foreach (PowerupScript powerup in PowerupScript.all)
            {
                if (powerup != null && powerup.meshHolder != null)
                {
                    renamed.Add((powerup.meshHolder, powerup.meshHolder.name));
                    powerup.meshHolder.name = powerup.meshHolder.name + CharmTag;
                }
            }

            if (SlotSideUIScript.instance != null)
            {
                foreach (RectTransform holder in new[] { SlotSideUIScript.instance.leftPromptHolder, SlotSideUIScript.instance.rightPromptHolder })
                {
                    if (holder != null)
                    {
                        renamed.Add((holder.gameObject, holder.gameObject.name));
                        holder.gameObject.name = holder.gameObject.name + CharmTag;
                    }
                }
            }

            try
            {
                // Props that are listed in PerChildProps are placed child by child and not as one
                // block.
                foreach (string path in FrontBackProps)
                    CopyAsProp(FindPath(path, null, false), props, false, Array.IndexOf(PerChildProps, path) >= 0);
                foreach (string path in SideWallProps)
                    CopyAsProp(FindPath(path, null, false), props, true, false);
            }
            finally
            {
                // Restoring the names in finally keeps the originals' names intact even when
                // copying throws.
                foreach (var entry in renamed)
                {
                    if (entry.obj != null)
                        entry.obj.name = entry.name;
                }
            }

            int removed = 0;
            // The array is collected before any object is destroyed. A tagged object nested inside
            // another tagged object becomes Unity-null once its parent is gone, and the null check
            // skips it.
            foreach (Transform t in props.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && t.name.EndsWith(CharmTag))
                {
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                    removed++;
                }
            }
            Plugin.Log.LogInfo(string.Format("RoomLayout: removed {0} copies of our own charm models and local-only UI from the partner half.", removed));

            // The same cable and bone edits are applied to the copies. The paths resolve relative
            // to the props root, where each copy is a direct child.
            foreach (string path in CablesToHide)
                SetActiveIfFound(props, path, false);
            CollapseBones(props);

            // The wall decorations are rebuilt only when game meshes may be rebuilt. A failure
            // there is only a warning, and the rest of the half is still built.
            if (Plugin.Cfg.general.rebuildGameMeshes)
            {
                try
                {
                    AddPartnerWallDecorations(props);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("RoomLayout: partner wall decorations failed: " + ex.Message);
                }
            }

            VisualCopy.RemoveCharms(half);
            VisualCopy.MakeInert(half, true, true);
            half.SetActive(true);

            // The local grate and its partner copy get the same cached trimmed mesh.
            TrimGrate(FindPath("Grata", null, true));
            foreach (var prop in _props)
            {
                if (prop.src != null && prop.src.name == "Grata")
                    TrimGrate(prop.copy);
            }

            // Runs after activation, so activeInHierarchy and the bounds in the log reflect the
            // live half.
            FixPartnerPhone(half.transform);
            PartnerHalf = half;
        }

        /// <summary>
        /// Makes the first transform named "Telephone" under holder show its "With Cornetta" meshes
        /// and hide "Without Cornetta" and its effects. It also enables its renderers and logs each
        /// one.
        /// </summary>
        private static void FixPartnerPhone(Transform holder)
        {
            Transform phone = null;
            // Searches depth-first, and holder itself is included. The first match wins.
            foreach (Transform t in holder.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Telephone")
                {
                    phone = t;
                    break;
                }
            }

            if (phone == null)
            {
                Plugin.Log.LogWarning("RoomLayout: partner telephone copy not found.");
                return;
            }

            SetActiveIfFound(phone, "Meshes Holder", true);
            SetActiveIfFound(phone, "Meshes Holder/Scaler", true);
            SetActiveIfFound(phone, "Meshes Holder/Scaler/With Cornetta", true);
            SetActiveIfFound(phone, "Meshes Holder/Scaler/Without Cornetta", false);
            SetActiveIfFound(phone, "Meshes Holder/Effects Holder", false);

            foreach (Renderer renderer in phone.GetComponentsInChildren<Renderer>(true))
            {
                // Every renderer is enabled except those named "Light Glow" and sprite renderers.
                if (renderer.name != "Light Glow" && !(renderer is SpriteRenderer))
                    renderer.enabled = true;

                // Makes skinned meshes update even while off screen, so the culling check does not
                // depend on stale bounds.
                if (renderer is SkinnedMeshRenderer skinned)
                    skinned.updateWhenOffscreen = true;

                string materials = string.Join(",", Array.ConvertAll(renderer.sharedMaterials,
                    m => m == null ? "null" : m.name + "/" + m.shader.name));
                Plugin.Log.LogInfo(
                    string.Format("RoomLayout: partner phone renderer {0} active={1} enabled={2} ", renderer.name, renderer.gameObject.activeInHierarchy, renderer.enabled)
                    + string.Format("layer={0} bounds={1} mats={2}", LayerMask.LayerToName(renderer.gameObject.layer), renderer.bounds.center, materials));
            }
        }

        /// <summary>
        /// Replaces the mesh of each skinned renderer named "Cube.029" under grata with the trimmed
        /// mesh. The mesh is built on first use and reused afterwards.
        /// </summary>
        private static void TrimGrate(Transform grata)
        {
            if (grata == null || !Plugin.Cfg.general.rebuildGameMeshes)
                return;

            foreach (SkinnedMeshRenderer renderer in grata.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null || renderer.name != "Cube.029")
                    continue;

                // A trimmed mesh is built when none exists yet. If an earlier attempt failed (no
                // readable copy, or an exception before the flag was cleared), that renderer is
                // skipped.
                if (!_grateTried || _trimmedGrate == null)
                {
                    if (_grateTried && _trimmedGrate == null && _grateFailed)
                        continue;

                    _grateTried = true;
                    // The failure flag is set first, so an exception thrown below leaves the
                    // attempt marked as failed.
                    _grateFailed = true;
                    Mesh mesh = MeshTools.ReadableCopy(renderer.sharedMesh);
                    if (mesh != null)
                    {
                        // When the bind poses are missing or do not match the bone count, they are
                        // rebuilt from the current pose. For each bone this is bone.worldToLocal ×
                        // renderer.localToWorld, which binds the mesh to the bones as they stand
                        // now. A missing bone gets identity.
                        if (mesh.bindposes == null || mesh.bindposes.Length != renderer.bones.Length)
                        {
                            var bindposes = new Matrix4x4[renderer.bones.Length];
                            for (int i = 0; i < bindposes.Length; i++)
                            {
                                bindposes[i] = renderer.bones[i] != null
                                    ? renderer.bones[i].worldToLocalMatrix * renderer.transform.localToWorldMatrix
                                    : Matrix4x4.identity;
                            }
                            mesh.bindposes = bindposes;
                        }

                        _trimmedGrate = RemoveSeamPieces(mesh);
                        // Keeps the shared mesh from being unloaded as an unused asset between
                        // builds.
                        _trimmedGrate.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        _grateFailed = false;
                    }
                }

                if (_trimmedGrate != null)
                    renderer.sharedMesh = _trimmedGrate;
            }
        }

        /// <summary>
        /// Removes from the mesh every connected piece that lies wholly above y = 3.3 or wholly
        /// below y = −3.3 in mesh space, and returns the same mesh with its triangles edited.
        /// </summary>
        private static Mesh RemoveSeamPieces(Mesh mesh)
        {
            // Gets the triangle lists for each submesh and a piece index for each vertex.
            List<int>[] subMeshTriangles = MeshTools.Pieces(mesh, out int[] pieceOf);
            Vector3[] vertices = mesh.vertices;
            var lowest = new Dictionary<int, float>();
            var highest = new Dictionary<int, float>();

            bool Junk(int piece)
            {
                // A piece with y between 3.5 and 4.0 has a lowest value of 3.5, which is above
                // 3.3, so it is junk. A piece with y between 3.0 and 4.0 is kept, because part of
                // it dips below the limit.
                return lowest[piece] > 3.3f || highest[piece] < -3.3f;
            }

            // Collects the lowest and highest y of each piece. Every vertex is visited, so each
            // piece index used later has entries.
            for (int v = 0; v < vertices.Length; v++)
            {
                int piece = pieceOf[v];
                lowest[piece] = lowest.TryGetValue(piece, out float lo) ? Mathf.Min(lo, vertices[v].y) : vertices[v].y;
                highest[piece] = highest.TryGetValue(piece, out float hi) ? Mathf.Max(hi, vertices[v].y) : vertices[v].y;
            }

            int removed = 0;
            for (int sub = 0; sub < subMeshTriangles.Length; sub++)
            {
                List<int> tris = subMeshTriangles[sub];
                var kept = new List<int>(tris.Count);
                // A triangle is judged by the piece of its first vertex. Trailing indices that do
                // not form a full triple are dropped.
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    if (Junk(pieceOf[tris[t]]))
                    {
                        removed++;
                    }
                    else
                    {
                        kept.Add(tris[t]);
                        kept.Add(tris[t + 1]);
                        kept.Add(tris[t + 2]);
                    }
                }
                // Bounds are not recalculated per submesh here. They are recalculated once after
                // all submeshes are done.
                mesh.SetTriangles(kept, sub, false);
            }

            mesh.RecalculateBounds();
            Plugin.Log.LogInfo(string.Format("RoomLayout: removed {0} triangles of floor junction box/cables from the grate.", removed));
            return mesh;
        }

        /// <summary>
        /// Splits the room's wall-decoration mesh by world x and places the parts on the partner
        /// side. The left-wall part is turned across the plane, and the front/back part is shifted
        /// sideways.
        /// </summary>
        private static void AddPartnerWallDecorations(Transform props)
        {
            Transform source = FindPath("STATIC/Decorazioni Muro/Mesh_Walldecorations", null, true);
            MeshFilter filter = source != null ? source.GetComponent<MeshFilter>() : null;
            MeshRenderer sourceRenderer = source != null ? source.GetComponent<MeshRenderer>() : null;
            if (filter == null || sourceRenderer == null || filter.sharedMesh == null)
                return;

            Mesh readable = MeshTools.ReadableCopy(filter.sharedMesh);
            if (readable == null)
                return;

            Vector3[] vertices = readable.vertices;
            Matrix4x4 toWorld = source.localToWorldMatrix;
            // Part 0 gets triangles whose world-space center has x < −3.2. Part 1 gets those with
            // −3.2 ≤ x ≤ 3.2. Triangles with x > 3.2 are marked −1, match no part and are dropped.
            string[] sides = { "Left", "FrontBack" };

            for (int side = 0; side < sides.Length; side++)
            {
                // Each part starts as a copy of the readable mesh and keeps only its own
                // triangles, so vertex indices stay valid.
                Mesh part = UnityEngine.Object.Instantiate(readable);
                part.name = readable.name + " " + sides[side];
                bool any = false;
                // The pivot is the bounds of the kept triangle centers in world space. It is only
                // valid once "any" has been set.
                Bounds bounds = default(Bounds);

                for (int sub = 0; sub < readable.subMeshCount; sub++)
                {
                    int[] tris = readable.GetTriangles(sub);
                    var kept = new List<int>(tris.Length);
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        Vector3 center = toWorld.MultiplyPoint3x4((vertices[tris[t]] + vertices[tris[t + 1]] + vertices[tris[t + 2]]) / 3f);
                        int triangleSide = center.x < -3.2f ? 0 : center.x > 3.2f ? -1 : 1;
                        if (triangleSide != side)
                            continue;

                        kept.Add(tris[t]);
                        kept.Add(tris[t + 1]);
                        kept.Add(tris[t + 2]);
                        if (!any)
                        {
                            bounds = new Bounds(center, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(center);
                        }
                    }
                    part.SetTriangles(kept, sub, false);
                }

                // A side with no triangles gets no object.
                if (!any)
                    continue;

                part.RecalculateBounds();
                GameObject go = new GameObject("Coop_WallDecorations_" + sides[side]);
                go.layer = source.gameObject.layer;
                go.transform.SetParent(props, false);
                go.AddComponent<MeshFilter>().sharedMesh = part;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = sourceRenderer.sharedMaterials;
                renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                renderer.receiveShadows = sourceRenderer.receiveShadows;
                // Uses the source's world scale, so the part is shown at the same size as the
                // original decorations.
                go.transform.localScale = source.lossyScale;

                Vector3 pivot = bounds.center;
                if (side == 0)
                {
                    // Turns the part 180° about its pivot and moves the pivot to its reflection. A
                    // pivot at x = −3.5 lands at x = 11.5.
                    Quaternion turn = Quaternion.Euler(0f, 180f, 0f);
                    go.transform.SetPositionAndRotation(Reflect(pivot) + turn * (source.position - pivot), turn * source.rotation);
                }
                else
                {
                    // A pure x shift of 8 − 2·pivot.x. For example, a pivot at x = 0.5 moves by 7.
                    go.transform.SetPositionAndRotation(source.position + new Vector3(Reflect(pivot).x - pivot.x, 0f, 0f), source.rotation);
                }
            }

            Plugin.Log.LogInfo("RoomLayout: wall decorations added to the partner side.");
        }

        // Finds the partner-side copy of one of our own transforms inside the copied props.
        public static Transform CopyOf(Transform ours)
        {
            if (ours == null)
                return null;

            foreach (var prop in _props)
            {
                if (prop.src == null || prop.copy == null || !ours.IsChildOf(prop.src))
                    continue;

                var chain = new List<Transform>();
                for (Transform t = ours; t != prop.src; t = t.parent)
                    chain.Add(t);

                Transform match = prop.copy;
                for (int i = chain.Count - 1; i >= 0 && match != null; i--)
                {
                    Transform step = chain[i];
                    // Counts the siblings that have the same name and come before this one. For
                    // example, the second "Card" child picks the second "Card" in the copy.
                    int sameNameBefore = 0;
                    for (int k = 0; k < step.parent.childCount; k++)
                    {
                        Transform sibling = step.parent.GetChild(k);
                        if (sibling == step)
                            break;
                        if (sibling.name == step.name)
                            sameNameBefore++;
                    }

                    Transform next = null;
                    for (int k = 0; k < match.childCount; k++)
                    {
                        Transform candidate = match.GetChild(k);
                        if (candidate.name == step.name && sameNameBefore-- == 0)
                        {
                            next = candidate;
                            break;
                        }
                    }
                    match = next;
                }

                if (match != null)
                    return match;
            }

            return null;
        }

        /// <summary>
        /// Activates each listed bone and scales it to zero. Vertices skinned fully to that bone
        /// collapse to a point, which hides them.
        /// </summary>
        private static void CollapseBones(Transform root)
        {
            foreach (string path in BonesToCollapse)
            {
                Transform bone = FindPath(path, root, true);
                if (bone == null)
                    continue;
                bone.gameObject.SetActive(true);
                bone.localScale = Vector3.zero;
            }
        }

        /// <summary>
        /// Acts on the originals. The optional objects have their renderers and colliders disabled
        /// instead of being deactivated, so their GameObjects and scripts stay active.
        /// </summary>
        private static void HideOwnStuff()
        {
            foreach (string path in CablesToHide)
                SetActiveIfFound(_room, path, false);
            CollapseBones(_room);

            var hidden = new List<string>();
            if (Plugin.Cfg.layout.hideSurgeryMachine)
                hidden.Add("Surgery Machine");
            if (Plugin.Cfg.layout.hideMagazineStand)
                hidden.Add("Magazine Stand & Magazines");

            foreach (string path in hidden)
            {
                Transform t = FindPath(path, null, false);
                if (t == null)
                    continue;
                foreach (Renderer renderer in t.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;
                foreach (Collider collider in t.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
            }
        }

        /// <summary>
        /// Resets the name to the source's name, so later name-based lookups such as FindPath,
        /// CopyOf, "Grata" and "Telephone" match the copies.
        /// </summary>
        private static Transform Copy(Transform src, Transform parent)
        {
            GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            copy.name = src.name;
            return copy.transform;
        }

        /// <summary>
        /// A failed FindPath lookup gives null, which is skipped. The copy is recorded before it is
        /// placed, so Reapply and CopyOf can see it.
        /// </summary>
        private static Transform CopyAsProp(Transform src, Transform propsRoot, bool sideWall, bool perChild)
        {
            if (src == null)
                return null;

            Transform copy = Copy(src, propsRoot);
            _props.Add((copy, src, sideWall, perChild));
            PlaceProp(copy, src, sideWall, perChild);
            return copy;
        }

        /// <summary>
        /// Positions a copy from its source's current world pose. Side-wall props are turned across
        /// the plane. Every other prop keeps its rotation and shifts only along x.
        /// </summary>
        private static void PlaceProp(Transform copy, Transform src, bool sideWall, bool perChild)
        {
            if (copy == null || src == null)
                return;

            // Begins with the source's world pose, and its world scale as local scale. The
            // branches below then change the position.
            copy.SetPositionAndRotation(src.position, src.rotation);
            copy.localScale = src.lossyScale;

            if (sideWall)
            {
                // Reflects the visual center and rotates 180° about it, so an object on the left
                // wall faces into the partner room from the far wall.
                Vector3 center = VisualCenter(src, 6f);
                Vector3 mirrored = Reflect(center);
                Quaternion turn = Quaternion.Euler(0f, 180f, 0f);
                copy.SetPositionAndRotation(mirrored + turn * (src.position - center), turn * src.rotation);
                return;
            }

            if (perChild && copy.childCount > 0)
            {
                // Pairs the children of the copy and the source by index, so the two must have the
                // same children in the same order.
                for (int i = 0; i < copy.childCount; i++)
                {
                    Transform copyChild = copy.GetChild(i);
                    Transform srcChild = src.GetChild(i);
                    Vector3 center = ChildCenter(srcChild);

                    // Children standing on the slot machine move by the machine's shift, so they
                    // stay on the partner machine.
                    if (Array.IndexOf(OnSlotMachine, srcChild.name) >= 0)
                    {
                        Transform slotMachine = FindPath("SLOT TABLE/SlotMachine", null, true);
                        if (slotMachine != null)
                        {
                            Vector3 machineCenter = VisualCenter(slotMachine, 6f);
                            copyChild.position = srcChild.position + new Vector3(Reflect(machineCenter).x - machineCenter.x, 0f, 0f);
                            continue;
                        }
                    }

                    // Each child moves by 8 − 2·x of its own center. For example, a center at x =
                    // 1.5 moves by 5.
                    copyChild.position = srcChild.position + new Vector3(Reflect(center).x - center.x, 0f, 0f);
                }
                return;
            }

            // The trash bin takes the desk's shift, so it stays in the same place relative to the
            // partner desk.
            Transform desk = src.name == "TrashBin" ? FindPath("SLOT TABLE/Desk", null, true) : null;
            Vector3 pivot = VisualCenter(desk != null ? desk : src, 6f);
            copy.position = src.position + new Vector3(Reflect(pivot).x - pivot.x, 0f, 0f);
        }

        /// <summary>
        /// Returns the x offset of the partner slot machine. The copy's real offset is preferred.
        /// Otherwise the value comes from reflecting the machine's visual center. With no room or
        /// no machine it is Reflect(0).x, which is 8.
        /// </summary>
        public static float SlotMachineShift()
        {
            Transform slotMachine = _room != null ? FindPath("SLOT TABLE/SlotMachine", null, true) : null;
            if (slotMachine == null)
                return Reflect(Vector3.zero).x;

            Transform copy = CopyOf(slotMachine);
            if (copy != null)
                return copy.position.x - slotMachine.position.x;

            Vector3 center = VisualCenter(slotMachine, 6f);
            return Reflect(center).x - center.x;
        }

        // Sideways shift of the partner copy nearest to the given point.
        public static float PartnerShiftFor(Vector3 p)
        {
            // With no candidates, the shift comes from reflecting p itself. For example, p at x =
            // 2 gives 4.
            float best = float.MaxValue;
            float shift = Reflect(p).x - p.x;

            void Consider(Transform t, bool child = false)
            {
                Vector3 center = child ? ChildCenter(t) : VisualCenter(t, 6f);
                float distance = (center - p).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    shift = child && Array.IndexOf(OnSlotMachine, t.name) >= 0
                        ? SlotMachineShift()
                        : Reflect(center).x - center.x;
                }
            }

            foreach (var prop in _props)
            {
                // Side-wall props are skipped, because they are turned across the plane and not
                // shifted.
                if (prop.src == null || prop.sideWall)
                    continue;

                if (prop.perChild)
                {
                    for (int i = 0; i < prop.src.childCount; i++)
                        Consider(prop.src.GetChild(i), true);
                }
                else
                {
                    Consider(prop.src);
                }
            }

            return shift;
        }

        /// <summary>
        /// Mirror about the plane x = 4: x = 3 maps to 5, and x = −4 maps to 12.
        /// </summary>
        public static Vector3 Reflect(Vector3 p)
        {
            return new Vector3(8f - p.x, p.y, p.z);
        }

        /// <summary>
        /// If nothing renders within 6 units of the pivot, VisualCenter returns the pivot exactly.
        /// The search is then retried with a 25-unit radius.
        /// </summary>
        private static Vector3 ChildCenter(Transform t)
        {
            Vector3 center = VisualCenter(t, 6f);
            if (center != t.position)
                return center;
            return VisualCenter(t, 25f);
        }

        /// <summary>
        /// Returns the center of the combined bounds of enabled, active, non-particle renderers
        /// with non-zero size whose centers lie within maxDistance of t's pivot. When there are
        /// none, it falls back to t.position.
        /// </summary>
        private static Vector3 VisualCenter(Transform t, float maxDistance = 6f)
        {
            bool any = false;
            Bounds bounds = default(Bounds);

            foreach (Renderer renderer in t.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                if (renderer.bounds.size == Vector3.zero)
                    continue;
                if ((renderer.bounds.center - t.position).sqrMagnitude > maxDistance * maxDistance)
                    continue;

                if (!any)
                {
                    bounds = renderer.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return any ? bounds.center : t.position;
        }

        private static void SetActiveIfFound(Transform root, string path, bool active)
        {
            Transform t = FindPath(path, root, true);
            if (t != null)
                t.gameObject.SetActive(active);
        }

        /// <summary>
        /// Places the side walls under a new parent at x = 4 with x scale 2. A point at x in the
        /// walls' parent space then moves to 4 + 2x, so x = −4 stays where it is and x = 4 goes to
        /// 12.
        /// </summary>
        private static void WidenSideWalls()
        {
            Transform sideWalls = _room.Find("STATIC/Walls/Mesh_SideWalls");
            if (sideWalls == null)
            {
                Plugin.Log.LogWarning("RoomLayout: Mesh_SideWalls not found, room not widened.");
                return;
            }

            Transform scaler = new GameObject("Coop_SideWallsScaler").transform;
            scaler.SetParent(sideWalls.parent, false);
            scaler.localPosition = new Vector3(4f, 0f, 0f);
            scaler.localScale = new Vector3(2f, 1f, 1f);
            sideWalls.SetParent(scaler, false);
            _sideWallsScaler = scaler;
        }

        private static void ApplyPerPlayer()
        {
            CameraController cam = CameraController.instance;
            // The camera may not exist yet. A null anchor is passed through and skipped by Place.
            Place(FindPath("Reward Box", null, false), Plugin.Cfg.layout.rewardBox, cam?.rewardBoxTransform);
            Place(FindPath("Poster Patterns", null, false), Plugin.Cfg.layout.patternsPoster);
            Place(FindPath("Poster Symbols", null, false), Plugin.Cfg.layout.symbolsPoster);
        }

        private static void ApplyShared()
        {
            CameraController cam = CameraController.instance;
            if (cam == null)
                Plugin.Log.LogWarning("RoomLayout: CameraController not ready; camera anchors not moved.");

            LayoutSettings layout = Plugin.Cfg.layout;
            Place(FindPath("ATM", null, false), layout.atm, cam?.ATMTransform, cam?.ATMStraightTransform);
            Place(FindPath("Deadline Monitor/Mesh_DeadlineMonitor", null, false), layout.deadlineMonitor);

            // Falls back to a scene search by name when the screen's singleton is not set.
            Transform bonusScreen = DeadlineBonusScreen.instance != null
                ? DeadlineBonusScreen.instance.transform
                : GameObject.Find("Deadline Bonus Screen")?.transform;
            if (bonusScreen == null)
            {
                Plugin.Log.LogWarning("RoomLayout: deadline bonus screen not found.");
            }
            else
            {
                // Deactivates the direct children whose names start with "Cable" before the screen
                // is moved.
                for (int i = 0; i < bonusScreen.childCount; i++)
                {
                    if (bonusScreen.GetChild(i).name.StartsWith("Cable"))
                        bonusScreen.GetChild(i).gameObject.SetActive(false);
                }
                Place(bonusScreen, layout.deadlineBonusScreen, cam?.deadlineBonusTransform);
            }

            Place(FindPath("Ticket Machine", null, false), layout.ticketMachine, cam?.cloverTicketsMachineTransform);
            Place(FindPath("STATIC/Decorazioni Muro/Telecamera", null, false), layout.securityCamera);
            Place(FindPath("STATIC/Decorazioni Muro/Golden Toilet Sticker", null, false), layout.goldenToiletSticker);
        }

        // Moves an object (and its camera anchors) from its original pose to the configured one.
        private static void Place(Transform obj, Placement cfg, params Transform[] anchors)
        {
            if (obj == null)
                return;

            Remember(obj);
            foreach (Transform anchor in anchors)
            {
                if (anchor != null)
                    Remember(anchor);
            }

            Vector3 pivotFrom = _vanillaPoses[obj].position;
            Vector3 pivotTo = cfg.position;
            Quaternion turn = Quaternion.Euler(0f, cfg.yaw, 0f);
            Move(obj, pivotFrom, pivotTo, turn);

            if (!_vanillaScales.ContainsKey(obj))
                _vanillaScales[obj] = obj.localScale;
            // Scale always multiplies the original scale. A value of zero or below is treated as
            // 1.
            obj.localScale = _vanillaScales[obj] * (cfg.scale > 0f ? cfg.scale : 1f);

            foreach (Transform anchor in anchors)
            {
                if (anchor != null)
                    Move(anchor, pivotFrom, pivotTo, turn);
            }
        }

        /// <summary>
        /// Stores only the first pose seen after a Build, so repeated Place calls never pile up
        /// their moves.
        /// </summary>
        private static void Remember(Transform t)
        {
            if (!_vanillaPoses.ContainsKey(t))
                _vanillaPoses[t] = new Pose(t.position, t.rotation);
        }

        private static void Move(Transform t, Vector3 pivotFrom, Vector3 pivotTo, Quaternion turn)
        {
            // Works from the stored original pose, not the current one, so calling Move again with
            // the same arguments gives the same result.
            Pose pose = _vanillaPoses[t];
            t.position = pivotTo + turn * (pose.position - pivotFrom);
            t.rotation = turn * pose.rotation;
        }

        /// <summary>
        /// Walks the path one name at a time through direct children, starting at root or the room.
        /// The first child with that name wins. Not-found lookups log a warning unless quiet is
        /// set.
        /// </summary>
        private static Transform FindPath(string path, Transform root = null, bool quiet = false)
        {
            Transform current = root ?? _room;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                for (int i = 0; i < current.childCount; i++)
                {
                    if (current.GetChild(i).name == part)
                    {
                        next = current.GetChild(i);
                        break;
                    }
                }

                if (next == null)
                {
                    // Some object names contain '/' themselves.
                    for (int i = 0; i < current.childCount; i++)
                    {
                        // Tries the whole path as one child name at the level where the walk
                        // stopped. This lets "Run Modifiers - Cards / Altar / Deck Box" resolve at
                        // the room root.
                        if (current.GetChild(i).name == path)
                            return current.GetChild(i);
                    }

                    if (!quiet)
                        Plugin.Log.LogWarning("RoomLayout: '" + path + "' not found.");
                    return null;
                }

                current = next;
            }

            return current;
        }

        /// <summary>
        /// Props copied whole and shifted along x, except those also listed in PerChildProps.
        /// </summary>
        private static readonly string[] FrontBackProps =
        {
            "Light", "Fan", "Grata", "SLOT TABLE", "Item Organizer", "Store", "Terminal Table (Old Magazine Table)",
            "Terminal", "TrashBin", "Poster Rarity", "Run Modifiers - Cards / Altar / Deck Box", "Reward Box"
        };

        /// <summary>
        /// Child names placed with the slot machine's shift, not their own.
        /// </summary>
        private static readonly string[] OnSlotMachine = { "Toy Phone", "Deck Box & Altar" };

        private static readonly string[] PerChildProps =
        {
            "SLOT TABLE", "Store", "Item Organizer", "Run Modifiers - Cards / Altar / Deck Box"
        };

        /// <summary>
        /// Props rotated 180° across the mirror plane.
        /// </summary>
        private static readonly string[] SideWallProps = { "Porta", "Telephone", "Poster Symbols", "Poster Patterns" };

        private static readonly string[] ShellFrontBackText =
        {
            "Decorazioni Muro/Label Lucky Charms", "Decorazioni Muro/Giant Number", "Decorazioni Varie/Real? Text", "Mesh__RaccoinQuad"
        };

        private static readonly string[] ShellSideWallText = { "Decorazioni Muro/Thin One Text" };

        /// <summary>
        /// Paths relative to the shell copy that are deactivated there.
        /// </summary>
        private static readonly string[] ShellHidden =
        {
            "Walls/Mesh_SideWalls", "Walls/Coop_SideWallsScaler", "Decorazioni Muro/Mesh_Walldecorations",
            "Decorazioni Muro/Telecamera", "Decorazioni Muro/Golden Toilet Sticker"
        };

        /// <summary>
        /// Paths resolved from the room on the originals and from the props root on the copies.
        /// </summary>
        private static readonly string[] CablesToHide =
        {
            "Reward Box/Mesh_rewardBoxCables", "Reward Box/Cable MaskAtm", "Reward Box/Cable MaskAtm (1)", "Reward Box/Cable MaskAtm (2)"
        };

        private static readonly string[] BonesToCollapse = { "Grata/Mesh_Grata/Grata/B1", "Grata/Mesh_Grata/Grata/B2" };

        /// <summary>
        /// One entry per copied prop: the copy, its source and how it is placed. The order is the
        /// copy order, which GetProp indexes.
        /// </summary>
        private static readonly List<(Transform copy, Transform src, bool sideWall, bool perChild)> _props =
            new List<(Transform copy, Transform src, bool sideWall, bool perChild)>();

        /// <summary>
        /// Original world poses keyed by transform, filled by Remember and cleared by Build.
        /// </summary>
        private static readonly Dictionary<Transform, Pose> _vanillaPoses = new Dictionary<Transform, Pose>();

        private static readonly Dictionary<Transform, Vector3> _vanillaScales = new Dictionary<Transform, Vector3>();
    }
}
