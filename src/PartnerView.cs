/*
 * Keeps this client's picture of the co-op partner in step with the network. Update runs every
 * frame. It rebuilds the charm copies when our copy of the partner's room changes and hides copies
 * near the seam. While linked, it also sends our card, charms and screen frames, and steers the
 * avatar. Incoming charm lists go through ReceiveCharms into SetItems, which uses a coarse
 * signature to choose between a full BuildCharms and a cheap UpdatePoses; both rely on _items and
 * _copies sharing one index order. ReceiveScreen and ReceiveCard turn frames into blits and card
 * ids into inert copies, and the avatar is built lazily in one of four styles and torn down on any
 * config change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using CloverPitCoop.Net;
using UnityEngine;
using TMPro;

namespace CloverPitCoop
{
    /// <summary>This client's view of the partner: an avatar at their mirrored camera position, copies of
    /// their charms and summoned card in our room, and their screens streamed as JPEG frames.</summary>
    internal class PartnerView : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it is null until this component has woken, and a later instance
        /// replaces an earlier one.
        /// </summary>
        public static PartnerView Instance { get; private set; }
        /// <summary>
        /// Labels already reported by LogOnce; an exception thrown every frame by the same step is
        /// logged only the first time, for the life of this component.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>();
        /// <summary>
        /// Read afresh on every use, so it follows whichever session is current; it can be null,
        /// which Update checks before calling any step that dereferences it.
        /// </summary>
        private CoopSession S => CoopSession.Instance;
        /// <summary>
        /// Every renderer made by Block and Prim for the avatar is added here, and the list is
        /// cleared whenever the avatar is dropped or rebuilt.
        /// </summary>
        private readonly List<Renderer> _bodyParts = new List<Renderer>();

        /// <summary>
        /// Root of the avatar; null until UpdateAvatar first needs to show it, and again after a
        /// config change.
        /// </summary>
        private GameObject _avatar;
        private TextMeshPro _label;
        /// <summary>
        /// The part UpdateAvatar pitches to follow the partner's look; each build style sets it to
        /// its own head transform.
        /// </summary>
        private Transform _head;

        private void Awake()
        {
            Instance = this;
            // Any config change destroys the avatar and drops the references, so the next
            // UpdateAvatar that wants to show it builds it again from the new settings and style.
            Plugin.Cfg.Changed += () =>
            {
                if (_avatar != null) Destroy(_avatar);
                // Clearing _bodyParts here keeps it from holding renderers of the destroyed
                // avatar.
                _avatar = null; _label = null; _bodyParts.Clear();
            };
        }

        /// <summary>Called when a new partner session starts, so the charms and card are sent again.</summary>
        public void OnLinked()
        {
            // Resetting the hash and the key makes the next due check in SendCharmsIfChanged and
            // SendCardIfChanged send at once instead of waiting for the resend interval (unless
            // the new charm hash happens to equal 0).
            _lastCharmsHash = 0;
            _lastCardKey = null;
        }

        /// <summary>
        /// Order per frame: a throttled charm rebuild when the room build changed, seam hiding and
        /// the partner surgery, and then either the offline path or the linked steps; each step has
        /// its own try so one failure cannot stop the rest.
        /// </summary>
        private void Update()
        {
            // The charm copies depend on our build of the partner's room; rebuild them once that build changes.
            if (_items != null && RoomLayout.PartnerHalf != null && _charmsBuiltFor != RoomLayout.BuildId
                && Time.unscaledTime - _lastCharmsBuild >= 0.25f)
            {
                // The time is stamped before BuildCharms runs, so a build that throws still waits
                // a quarter second before Update tries again; SetItems shares the same stamp and
                // throttle.
                try { _lastCharmsBuild = Time.unscaledTime; BuildCharms(); }
                catch (Exception e) { LogOnce("charms rebuild", e); }
            }
            // These two run linked or not, since the charm copies and the room copy exist in both
            // cases.
            try { HideSeamCharms(); } catch (Exception e) { LogOnce("seam charms", e); }
            try { RoomLayout.UpdatePartnerSurgery(); } catch (Exception e) { LogOnce("partner surgery", e); }

            // Without a link the avatar is hidden but kept, and UpdateOffline takes over feeding
            // SetItems, replacing whatever partner charms were shown.
            if (S == null || !S.IsLinked)
            {
                if (_avatar != null) _avatar.SetActive(false);
                try { UpdateOffline(); } catch (Exception e) { LogOnce("offline charms", e); }
                return;
            }
            // Sending card and charms before or after the avatar makes no difference; the send
            // methods throttle themselves by their own timers.
            try { SendCardIfChanged(); } catch (Exception e) { LogOnce("card", e); }
            try { UpdateAvatar(); } catch (Exception e) { LogOnce("avatar", e); }
            try { StreamScreen(); } catch (Exception e) { LogOnce("screen", e); }
            try { SendCharmsIfChanged(); } catch (Exception e) { LogOnce("charms", e); }
            // Fallback for a list that arrived before the room copy existed: every 30th frame,
            // while there is no holder, BuildCharms is tried again, outside the quarter-second
            // throttle.
            try { if (_charmsHolder == null && _items != null && CoopSession.LocalInRun && Time.frameCount % 30 == 0) BuildCharms(); }
            catch (Exception e) { LogOnce("charms rebuild", e); }
        }

        private void LogOnce(string what, Exception e)
        {
            // HashSet.Add is false for a label seen before, so only the first exception per label
            // reaches the log.
            if (_logged.Add(what)) Plugin.Log.LogError($"PartnerView {what}: {e}");
        }

        // ---------------- avatar ----------------

        private void UpdateAvatar()
        {
            // The avatar shows only when enabled in config, both players are in a run, and a
            // partner status arrived within the last 5 seconds; a stale status hides it.
            bool show = Plugin.Cfg.avatar.show && CoopSession.LocalInRun
                        && S.Partner.InRun && Time.unscaledTime - S.Partner.LastStatusTime < 5f;

            // Built lazily: with show false and no avatar yet, nothing is created.
            if (_avatar == null)
            {
                if (!show) return;
                BuildAvatar();
            }
            _avatar.SetActive(show);
            if (!show) return;

            // The partner's camera position is mapped into our room through RoomLayout.Reflect.
            Vector3 pos = RoomLayout.Reflect(S.Partner.CamPos);
            Quaternion srcRot = S.Partner.CamRot;
            // mirroring flips yaw; keep them facing the way they were looking, as if in our room
            Quaternion mirrored = new Quaternion(srcRot.x, -srcRot.y, -srcRot.z, srcRot.w);
            // Only yaw turns the whole avatar; the pitch goes to the head below.
            float yaw = mirrored.eulerAngles.y;

            AvatarSettings cfg = Plugin.Cfg.avatar;
            // The body is retinted only when the body or skin colour in config differs from what
            // was last applied; TintBody reads the skin colour from config itself.
            if (_bodyColorApplied != cfg.color || _skinApplied != cfg.skinColor)
            {
                TintBody(cfg.color);
                _bodyColorApplied = cfg.color;
                _skinApplied = cfg.skinColor;
            }
            // The eye material is owned by this avatar, so its colour can be set directly.
            if (_eyeMat.color != cfg.eyeColor) _eyeMat.color = cfg.eyeColor;
            // Frame-rate independent smoothing: with smoothing 10 at 60 fps, k = 1 - e^-0.167 ≈
            // 0.15, and at 30 fps k ≈ 0.28, so two 60 fps frames close the same share of the gap
            // as one 30 fps frame.
            float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * Plugin.Cfg.avatar.smoothing);
            _avatar.transform.position = Vector3.Lerp(_avatar.transform.position, pos, k);
            _avatar.transform.rotation = Quaternion.Slerp(_avatar.transform.rotation, Quaternion.Euler(0f, yaw, 0f), k);
            // DeltaAngle maps eulerAngles.x from 0..360 into -180..180, so 350 becomes -10; the
            // clamp then keeps the head between 60 degrees up and 70 degrees down.
            float pitch = Mathf.DeltaAngle(0f, mirrored.eulerAngles.x);
            _head.localRotation = Quaternion.Slerp(_head.localRotation,
                Quaternion.Euler(Mathf.Clamp(pitch, -60f, 70f), 0f, 0f), k);

            // Every build style calls BuildLabel, so the label exists once an avatar exists.
            if (_label != null)
            {
                _label.gameObject.SetActive(Plugin.Cfg.avatar.showName);
                // Text is only reassigned when the name changed, so the mesh is not regenerated
                // every frame.
                if (_label.text != S.Partner.Name) _label.text = S.Partner.Name;
                _label.color = Plugin.Cfg.avatar.nameColor;
                float size = Plugin.Cfg.avatar.nameSize;
                // The label's base scale fits a nameSize of 0.05; a nameSize of 0.1 gives scale 2.
                _label.transform.localScale = Vector3.one * (size / 0.05f);
                // The game's own camera is preferred, with Camera.main as the fallback.
                var cam = Panik.CameraGame.firstInstance != null ? Panik.CameraGame.firstInstance.myCamera : Camera.main;
                // Pointing the label's forward away from the camera turns the text to face the
                // viewer from wherever they stand.
                if (cam != null)
                    _label.transform.rotation = Quaternion.LookRotation(_label.transform.position - cam.transform.position);
            }
        }

        /// <summary>
        /// _bodyMat is the base from which every other lit avatar material is copied; _eyeMat is
        /// separate and, where the shader exists, unlit.
        /// </summary>
        private Material _bodyMat, _eyeMat;

        /// <summary>
        /// Last colours pushed into the materials, compared against config in UpdateAvatar to avoid
        /// setting them every frame.
        /// </summary>
        private Color _bodyColorApplied;
        private Color _skinApplied;
        private Material _skinMat;

        /// <summary>Tints the body material with the given colour and the skin material with the skin colour.</summary>
        private void TintBody(Color c)
        {
            // Null before any avatar has been built, in which case there is nothing to tint.
            if (_bodyMat == null) return;
            // Both colour property names are tried, so whichever one the shader has gets the
            // colour.
            if (_bodyMat.HasProperty("_Color")) _bodyMat.SetColor("_Color", c);
            if (_bodyMat.HasProperty("_BaseColor")) _bodyMat.SetColor("_BaseColor", c);
            // The skin colour comes from config, not from the parameter, so every call also
            // refreshes the skin.
            Color skin = Plugin.Cfg.avatar.skinColor;
            if (_skinMat != null && _skinMat.HasProperty("_Color")) _skinMat.SetColor("_Color", skin);
            if (_skinMat != null && _skinMat.HasProperty("_BaseColor")) _skinMat.SetColor("_BaseColor", skin);
        }

        /// <summary>A copy of the slot machine's material, so the avatar is lit like the room,
        /// with a point-filtered grime texture and no emission.</summary>
        private static Material GameLitMaterial()
        {
            // Any error reaching the slot machine leaves src null and falls through to a plain
            // shader.
            Material src = null;
            try { if (SlotMachineScript.instance != null && SlotMachineScript.instance.meshRendererSlotMachine != null)
                    src = SlotMachineScript.instance.meshRendererSlotMachine.sharedMaterial; } catch { }
            Material m;
            // A new Material copy, so tinting the avatar never changes the slot machine itself.
            if (src != null) { m = new Material(src); m.name = "Coop Avatar"; }
            else { m = new Material(Shader.Find("Standard") ?? Shader.Find("Unlit/Texture")); m.name = "Coop Avatar"; }
            // Emission is forced to black so the avatar is not lit from within.
            foreach (string p in new[] { "_EmissionColor", "_Emission" })
                if (m.HasProperty(p)) m.SetColor(p, Color.black);
            // Each call makes a new grime texture for the new material.
            m.mainTexture = GrimeTexture();
            return m;
        }

        /// <summary>
        /// A 32×32 texture with no mipmaps; point filtering keeps the pixels blocky and repeat
        /// wrapping lets it tile over the blocks.
        /// </summary>
        private static Texture2D GrimeTexture()
        {
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGB24, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Repeat;
            t.name = "Coop Avatar Grime";
            // A fixed seed gives the same grime pattern on every build.
            var rng = new System.Random(1234);
            Color[] px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float v = 0.62f + (float)rng.NextDouble() * 0.38f;     // dull, not bright
                    if (rng.NextDouble() < 0.06) v *= 0.45f;               // the odd dark speck
                    if (y < 4 || (x % 11 == 0 && rng.NextDouble() < 0.5)) v *= 0.75f;  // and some streaks
                    // Green and blue are scaled down for a warm cast: v = 0.8 gives (0.8, 0.776,
                    // 0.72).
                    px[y * 32 + x] = new Color(v, v * 0.97f, v * 0.9f);
                }
            t.SetPixels(px);
            // Apply uploads the pixels without generating mipmaps and leaves the texture readable.
            t.Apply(false, false);
            return t;
        }

        private void BuildAvatar()
        {
            // The capsule style is a separate path because it makes its own unlit materials
            // instead of the game-lit ones.
            if (string.Equals(Plugin.Cfg.avatar.style, "capsule", StringComparison.OrdinalIgnoreCase))
            {
                BuildCapsule();
                return;
            }
            _avatar = new GameObject("Coop Partner Avatar");
            _bodyMat = GameLitMaterial();
            // The skin material starts as a copy of the body material and only differs once
            // TintBody gives it the skin colour.
            _skinMat = new Material(_bodyMat) { name = "Coop Avatar Skin" };
            TintBody(Plugin.Cfg.avatar.color);
            // Only the body colour is recorded here, so UpdateAvatar's skin check may call
            // TintBody once more on the first frame.
            _bodyColorApplied = Plugin.Cfg.avatar.color;
            Shader unlit = Shader.Find("Unlit/Color");
            // Eyes use an unlit colour when that shader exists, so they keep their colour
            // regardless of the room's lighting.
            _eyeMat = unlit != null ? new Material(unlit) : new Material(_bodyMat);
            _eyeMat.color = Plugin.Cfg.avatar.eyeColor;

            Transform root = _avatar.transform;
            bool skeleton = false;
            if (string.Equals(Plugin.Cfg.avatar.style, "skeleton", StringComparison.OrdinalIgnoreCase))
            {
                // A skeleton that returns false or throws leaves a partial rig; the whole avatar
                // object is then replaced by a fresh, empty one.
                try { skeleton = TryBuildSkeleton(root); }
                catch (Exception e) { Plugin.Log.LogWarning("Skeleton avatar failed, using blocks: " + e.Message); }
                // With the fresh root and a cleared _bodyParts, the code falls through to the
                // block body below, because the style is not "suit".
                if (!skeleton) { Destroy(_avatar); _avatar = new GameObject("Coop Partner Avatar"); root = _avatar.transform; _bodyParts.Clear(); }
            }
            // A built skeleton needs only the label.
            if (skeleton) { BuildLabel(root); return; }

            if (string.Equals(Plugin.Cfg.avatar.style, "suit", StringComparison.OrdinalIgnoreCase))
            {
                BuildSuit(root);
                BuildLabel(root);
                return;
            }

            // The body pivot sits below and behind the head pivot and is tilted 14 degrees about
            // x; the suit and skeleton use the same pivot so their poses line up.
            Transform body = new GameObject("Body").transform;
            body.SetParent(root, false);
            body.localPosition = new Vector3(0f, -0.55f, -0.45f);
            body.localRotation = Quaternion.Euler(14f, 0f, 0f);
            Block(body, new Vector3(0f, -0.65f, 0f), new Vector3(0.95f, 1.15f, 0.55f), Quaternion.identity);   // torso
            Block(body, new Vector3(0f, -0.02f, 0.02f), new Vector3(1.05f, 0.22f, 0.6f), Quaternion.identity); // shoulders
            Block(body, new Vector3(0f, 0.15f, 0.05f), new Vector3(0.26f, 0.2f, 0.26f), Quaternion.identity);   // neck
            // Each limb is built twice, mirrored by multiplying the x offset by -1 and +1.
            foreach (float side in new[] { -1f, 1f })
            {
                // arms angle down-forward: every shape on a straight vertical line reads as a leg
                Block(body, new Vector3(0.6f * side, -0.375f, 0.225f), new Vector3(0.24f, 0.68f, 0.24f), Quaternion.Euler(-32f, 0f, 0f)); // upper arm
                Block(body, new Vector3(0.57f * side, -0.685f, 0.69f), new Vector3(0.21f, 0.21f, 0.64f), Quaternion.Euler(7f, 0f, 0f));    // forearm
                // The hand uses the skin material; the rest of the body takes the default body
                // material.
                Block(body, new Vector3(0.54f * side, -0.73f, 1.06f), new Vector3(0.19f, 0.12f, 0.2f), Quaternion.identity, _skinMat);    // hand
            }
            foreach (float side in new[] { -1f, 1f })
            {
                Block(body, new Vector3(0.24f * side, -1.35f, 0.45f), new Vector3(0.32f, 0.3f, 0.95f), Quaternion.identity);  // thigh
                Block(body, new Vector3(0.24f * side, -1.95f, 0.85f), new Vector3(0.28f, 1.1f, 0.28f), Quaternion.identity);  // shin
            }

            // The head is a sibling of the body, not its child, so UpdateAvatar can pitch it
            // without tilting the torso.
            _head = new GameObject("Head").transform;
            _head.SetParent(root, false);
            _head.localPosition = new Vector3(0f, -0.1f, -0.3f);
            // Cranium and jaw use the skin material, the hair the body's, the eyes their own.
            Block(_head, new Vector3(0f, 0.05f, 0f), new Vector3(0.52f, 0.62f, 0.56f), Quaternion.identity, _skinMat);  // cranium
            Block(_head, new Vector3(0f, -0.2f, 0.18f), new Vector3(0.4f, 0.16f, 0.28f), Quaternion.identity, _skinMat); // jaw
            Block(_head, new Vector3(0f, 0.38f, -0.02f), new Vector3(0.56f, 0.1f, 0.6f), Quaternion.identity);           // hair
            // The eyes sit at z 0.285, just past the cranium's front face at 0.28 (half of its
            // 0.56 depth), so they are not hidden inside it.
            foreach (float s in new[] { -1f, 1f })
                Block(_head, new Vector3(0.12f * s, 0.1f, 0.285f), new Vector3(0.1f, 0.06f, 0.02f), Quaternion.identity, _eyeMat);

            BuildLabel(root);
        }

        /// <summary>The partner's name above the avatar, in the font of the first text in the scene that has one.</summary>
        private void BuildLabel(Transform root)
        {
            GameObject go = new GameObject("Name");
            go.transform.SetParent(root, false);
            // Placed above the head pivot, at the same depth as the head.
            go.transform.localPosition = new Vector3(0f, 0.55f, -0.3f);
            _label = go.AddComponent<TextMeshPro>();
            TextMeshPro game = null;
            // Inactive objects are searched too, and the first one with a font (other than the new
            // label) wins; the search order is unsorted.
            foreach (var t in UnityEngine.Object.FindObjectsByType<TextMeshPro>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t != null && t != _label && t.font != null) { game = t; break; }
            // Copying the shared font material along with the font keeps the label's rendering
            // matched to that font; with no such text the TextMeshPro defaults stay.
            if (game != null) { _label.font = game.font; _label.fontSharedMaterial = game.fontSharedMaterial; }
            _label.alignment = TextAlignmentOptions.Bottom;
            _label.fontSize = 3f;
            _label.enableWordWrapping = false;
            // With word wrapping off, the 6×1 rect only sets where the text sits; a long name runs
            // past it instead of breaking.
            _label.rectTransform.sizeDelta = new Vector2(6f, 1f);
            // Set once here; UpdateAvatar keeps it current afterwards.
            _label.text = S.Partner.Name;
        }

        /// <summary>The partner as a skeleton: the game's skeleton part models for head, arms and legs,
        /// with blocks for spine, ribs and pelvis. False if a part model is missing.</summary>
        private bool TryBuildSkeleton(Transform root)
        {
            // Returns the game's mesh holder for a part, or null when the powerup or its mesh
            // holder is missing.
            GameObject Model(PowerupScript.Identifier id)
            {
                PowerupScript gs = PowerupScript.GetPowerup_Quick(id);
                if (gs == null || gs.meshHolder == null) return null;
                return gs.meshHolder;
            }
            AvatarSettings cfg = Plugin.Cfg.avatar;
            GameObject head = Model(PowerupScript.Identifier.Head);
            GameObject arm = Model(PowerupScript.Identifier.Arm_Left);
            GameObject arm2 = Model(PowerupScript.Identifier.Arm_Right);
            GameObject leg = Model(PowerupScript.Identifier.Leg_Left);
            GameObject leg2 = Model(PowerupScript.Identifier.Leg_Right);
            // All five models are required; if any is missing, false is returned before anything
            // is created.
            if (head == null || arm == null || arm2 == null || leg == null || leg2 == null) return false;

            GameObject rig = new GameObject("Skeleton");
            // The rig stays inactive while it is assembled and is switched on only after it has
            // been made inert.
            rig.SetActive(false);
            rig.transform.SetParent(root, false);
            // The blocks use their own bone colour.
            Material bone = new Material(_bodyMat) { name = "Coop Avatar Bone" };
            Color boneColor = Plugin.Cfg.avatar.boneColor;
            if (bone.HasProperty("_Color")) bone.SetColor("_Color", boneColor);
            if (bone.HasProperty("_BaseColor")) bone.SetColor("_BaseColor", boneColor);

            Transform body = new GameObject("Body").transform;
            body.SetParent(rig.transform, false);
            body.localPosition = new Vector3(0f, -0.55f, -0.45f);
            body.localRotation = Quaternion.Euler(14f, 0f, 0f);

            // An upright spine, a column of ribs either side of it and a clavicle bar.
            for (int i = 0; i < 8; i++)
                Block(body, new Vector3(0f, 0.39f - 0.22f * i, -0.18f), new Vector3(0.13f, 0.15f, 0.13f), Quaternion.identity, bone);
            // The eight vertebrae above run from y 0.39 down to -1.15 in 0.22 steps, ending just
            // above the pelvis at -1.30; this bar is the clavicle.
            Block(body, new Vector3(0f, -0.08f, 0f), new Vector3(1f, 0.07f, 0.09f), Quaternion.identity, bone);
            for (int i = 0; i < 4; i++)
            {
                // Rib width peaks near i = 1.2: i=0 gives 0.648, i=1 0.708, i=2 0.672, i=3 0.612.
                float wide = 0.72f - 0.06f * Mathf.Abs(i - 1.2f);
                Block(body, new Vector3(0f, -0.30f - 0.17f * i, 0.02f), new Vector3(wide, 0.05f, 0.05f), Quaternion.identity, bone);
                // Each rib gets two side bars at its ends, running backwards towards the spine.
                foreach (float s in new[] { -1f, 1f })
                    Block(body, new Vector3(s * wide * 0.5f, -0.30f - 0.17f * i, -0.09f), new Vector3(0.05f, 0.05f, 0.25f), Quaternion.identity, bone);
            }
            Block(body, new Vector3(0f, -1.30f, -0.08f), new Vector3(0.58f, 0.2f, 0.3f), Quaternion.identity, bone); // pelvis

            // Body-local joints and limb ends; each model is fitted over its own span.
            Limb(arm, body, new Vector3(-0.50f, -0.12f, 0.02f), new Vector3(-0.48f, -0.72f, 1.02f), cfg.armLength);
            Limb(arm2, body, new Vector3(0.50f, -0.12f, 0.02f), new Vector3(0.48f, -0.72f, 1.02f), cfg.armLength);
            Limb(leg, body, new Vector3(-0.20f, -1.36f, 0f), new Vector3(-0.24f, -2.55f, 0.95f), cfg.legLength);
            Limb(leg2, body, new Vector3(0.20f, -1.36f, 0f), new Vector3(0.24f, -2.55f, 0.95f), cfg.legLength);

            // As in the block style, the head is a sibling of the body so it can pitch alone.
            _head = new GameObject("Head").transform;
            _head.SetParent(rig.transform, false);
            _head.localPosition = new Vector3(0f, -0.1f, -0.3f);

            // The skull model gets its own configurable yaw.
            Transform skull = new GameObject("Skull").transform;
            skull.SetParent(_head, false);
            // skullYaw turns only the skull model, not the head transform that UpdateAvatar
            // pitches.
            skull.localRotation = Quaternion.Euler(0f, cfg.skullYaw, 0f);
            // The model is reset to identity under the skull before it is measured, so its bounds
            // come out in the skull's own space.
            Transform sm = UnityEngine.Object.Instantiate(head, skull, false).transform;
            sm.gameObject.SetActive(true);
            sm.localPosition = UnityEngine.Vector3.zero;
            sm.localRotation = UnityEngine.Quaternion.identity;
            sm.localScale = UnityEngine.Vector3.one;

            // Scale and centre from the whole skull model, in the skull's own space.
            Bounds skullBounds = LocalBounds(skull, sm);
            // The largest of the three sizes decides the scale, so the skull fits a cube of side
            // skullSize.
            float span = Mathf.Max(skullBounds.size.x, Mathf.Max(skullBounds.size.y, skullBounds.size.z));
            // A model with no measurable mesh destroys the whole rig and reports failure, so
            // BuildAvatar falls back to blocks.
            if (span < 0.0001f) { UnityEngine.Object.Destroy(rig); return false; }
            // With skullSize 0.5 and a model span of 2, the scale is 0.25.
            float scale = cfg.skullSize / span;
            sm.localScale = UnityEngine.Vector3.one * scale;
            // Because the model's rotation is identity, offsetting by the scaled bounds centre
            // puts the middle of the skull on the skull origin.
            sm.localPosition = -skullBounds.center * scale;

            // The eyes are children of the head, not of the skull, so skullYaw does not turn them;
            // their depth follows skullSize (0.5 gives z 0.18).
            foreach (float s in new[] { -1f, 1f })
                Block(_head, new Vector3(0.1f * s, 0.04f, cfg.skullSize * 0.36f), new Vector3(0.06f, 0.05f, 0.02f), Quaternion.identity, _eyeMat);

            // Everything inert, without colliders or shadows.
            VisualCopy.MakeInert(rig, false, false);
            // MakeInert is called with both flags false, and colliders are then destroyed and
            // shadows turned off here.
            foreach (Collider c in rig.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            foreach (Renderer r in rig.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rig.SetActive(true);
            Plugin.Log.LogInfo("PartnerView: partner avatar built from the game's skeleton pieces.");
            return true;
        }

        /// <summary>Places a bone model from its joint to its end: one uniform scale along the model's longest
        /// axis and one rotation, with the heavier end of the mesh pointing towards the far end.</summary>
        private void Limb(GameObject model, Transform parent, Vector3 joint, Vector3 end, float lengthScale)
        {
            // The anchor sits at the joint, so the rotation below swings the limb about the joint.
            Transform anchor = new GameObject(model.name + " (partner)").transform;
            anchor.SetParent(parent, false);
            anchor.localPosition = joint;
            // The instance is reset to identity under the anchor so LocalBounds measures it
            // unrotated and unscaled.
            Transform m = UnityEngine.Object.Instantiate(model, anchor, false).transform;
            m.gameObject.SetActive(true);
            m.localPosition = UnityEngine.Vector3.zero;
            m.localRotation = UnityEngine.Quaternion.identity;
            m.localScale = UnityEngine.Vector3.one;

            // Bounds of the whole model relative to the anchor, and its longest axis.
            Bounds b = LocalBounds(anchor, m);
            Vector3 ext = b.size;
            // The longest axis of the bounds; on a tie x wins over y, and y over z.
            Vector3 axis = (ext.x >= ext.y && ext.x >= ext.z) ? Vector3.right
                         : (ext.y >= ext.z ? Vector3.up : Vector3.forward);
            float span = Vector3.Dot(ext, axis);
            // A degenerate model is left at the joint at its original size.
            if (span < 0.0001f) return;
            // A positive vertex bias means more vertices lie towards +axis, so that end is the one
            // pointed at the far end.
            Vector3 side = VertexBias(anchor, m, b.center, axis) >= 0f ? axis : -axis;
            Vector3 want = end - joint;
            // Example: the left arm's joint-to-end vector is (0.02, -0.6, 1.0), length ≈ 1.166;
            // with armLength 1 and a model span of 2 the scale is ≈ 0.583.
            float scale = want.magnitude * lengthScale / span;
            Quaternion rot = Quaternion.FromToRotation(side, want.normalized);
            m.localRotation = rot;
            m.localScale = UnityEngine.Vector3.one * scale;
            // The point on the bounds opposite the heavy end, which is the end that should sit on
            // the joint.
            Vector3 centre = b.center - side * (span * 0.5f);
            // Setting the position to minus the rotated, scaled near end moves that end exactly
            // onto the anchor, so the limb starts at the joint.
            m.localPosition = -(rot * (centre * scale));
        }

        /// <summary>
        /// The box, in the space of the first transform, of the mesh bounds of every MeshFilter
        /// under the model, inactive ones included.
        /// </summary>
        private static Bounds LocalBounds(Transform space, Transform model)
        {
            // With no mesh at all the result is an empty box at the origin; callers see a zero
            // size and bail out.
            bool any = false; Bounds bounds = new Bounds();
            foreach (var f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                // The mesh's own bounds, in the mesh's local space before its transform.
                Bounds lb = f.sharedMesh.bounds;
                // all eight corners of the mesh box, so a rotated or offset part can't poke outside it
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick the sign on each axis: i = 5 (binary 101) gives
                    // +x, -y, +z.
                    Vector3 corner = lb.center + new Vector3((i & 1) == 0 ? -lb.extents.x : lb.extents.x,
                                                             (i & 2) == 0 ? -lb.extents.y : lb.extents.y,
                                                             (i & 4) == 0 ? -lb.extents.z : lb.extents.z);
                    // Each corner goes through the mesh's own transform to world space and then
                    // into the measuring space.
                    Vector3 p = space.InverseTransformPoint(f.transform.TransformPoint(corner));
                    // The first corner seeds the box, so the origin is not pulled into it.
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            return bounds;
        }

        /// <summary>Which way along the axis the mesh is the heavy end. Every vertex counts once, unweighted.</summary>
        private static float VertexBias(Transform space, Transform model, Vector3 center, Vector3 axis)
        {
            // Running sum of projections and count of vertices seen.
            float sum = 0f; int n = 0;
            foreach (var f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = f.sharedMesh;
                // Meshes without CPU-readable data are skipped; their vertices cannot be read.
                if (mesh == null || !mesh.isReadable) continue;
                foreach (Vector3 v in mesh.vertices)
                {
                    // Each vertex's offset from the bounds centre is projected on the axis; the
                    // average sign shows which half holds more vertices.
                    sum += Vector3.Dot(space.InverseTransformPoint(f.transform.TransformPoint(v)) - center, axis);
                    n++;
                }
            }
            // With no readable vertices the result is 1, so the caller picks +axis.
            return n == 0 ? 1f : sum / n;
        }

        /// <summary>
        /// The simplest style: unlit materials, a capsule for the body and a sphere for the head,
        /// so it ignores the room's lighting.
        /// </summary>
        private void BuildCapsule()
        {
            _avatar = new GameObject("Coop Partner Avatar");
            AvatarSettings cfg = Plugin.Cfg.avatar;
            Shader unlit = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            _bodyMat = new Material(unlit) { name = "Coop Avatar", color = cfg.color };
            _skinMat = new Material(_bodyMat) { name = "Coop Avatar Skin", color = cfg.color };
            _eyeMat = new Material(unlit) { name = "Coop Avatar Eyes", color = cfg.eyeColor };
            // Both applied colours are recorded, so UpdateAvatar does not retint on the first
            // frame.
            _bodyColorApplied = cfg.color; _skinApplied = cfg.skinColor;

            Transform root = _avatar.transform;
            Prim(PrimitiveType.Capsule, root, new Vector3(0f, -1.7f, -0.35f), new Vector3(0.9f, 1.1f, 0.9f), _bodyMat);
            // The sphere itself is _head, so the eyes, as its children, pitch with it.
            _head = Prim(PrimitiveType.Sphere, root, new Vector3(0f, -0.1f, -0.35f), Vector3.one * 0.6f, _bodyMat);
            // Eye positions are in the sphere's local space (scale 0.6), so z 0.42 lands just
            // outside the unit sphere's 0.5 radius.
            Prim(PrimitiveType.Cube, _head, new Vector3(-0.22f, 0.1f, 0.42f), new Vector3(0.2f, 0.12f, 0.1f), _eyeMat);
            Prim(PrimitiveType.Cube, _head, new Vector3(0.22f, 0.1f, 0.42f), new Vector3(0.2f, 0.12f, 0.1f), _eyeMat);
            BuildLabel(root);
        }

        private Transform Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat)
        {
            // CreatePrimitive adds a collider, which is destroyed so the avatar cannot block
            // anything; Destroy takes effect at the end of the frame.
            GameObject g = GameObject.CreatePrimitive(type);
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            var r = g.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _bodyParts.Add(r);
            return g.transform;
        }

        /// <summary>A protective suit built from blocks: suit body, straps, metal parts, a backpack,
        /// hazard-striped cuffs and a helmet with a visor and eyes.</summary>
        private void BuildSuit(Transform root)
        {
            AvatarSettings a = Plugin.Cfg.avatar;
            // Each extra material is a copy of the body material with its own colour, in whichever
            // colour property the shader has.
            Material Tint(string name, Color c)
            {
                Material m = new Material(_bodyMat) { name = "Coop Avatar " + name };
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                return m;
            }
            // Keys are the material names used in the part table below; a name missing from this
            // table would throw when the table is read.
            var mats = new Dictionary<string, Material>
            {
                ["suit"] = _bodyMat,                   // the main colour, whichever one that is
                ["eye"] = _eyeMat,
                ["strap"] = Tint("Strap", a.strapColor),
                ["metal"] = Tint("Metal", a.metalColor),
                ["dark"] = Tint("Dark", a.darkColor),
                ["visor"] = Tint("Visor", a.visorColor),
            };
            // The hazard material gets the striped texture below instead of a plain colour.
            Material hazard = Tint("Hazard", Color.white);
            hazard.mainTexture = HazardTexture();
            mats["hazard"] = hazard;

            // Same body and head pivots as the block style, so UpdateAvatar's head pitch works the
            // same.
            Transform body = new GameObject("Body").transform;
            body.SetParent(root, false);
            body.localPosition = new Vector3(0f, -0.55f, -0.45f);
            body.localRotation = Quaternion.Euler(14f, 0f, 0f);
            _head = new GameObject("Head").transform;
            _head.SetParent(root, false);
            _head.localPosition = new Vector3(0f, -0.1f, -0.3f);

            // { parent, cylinder, position, scale, euler angles, material }
            foreach (var p in new (string, bool, Vector3 /*position*/, Vector3 /*scale*/, Vector3 /*euler*/, string /*mat*/)[]
            {
                // body: vest, chest, neck plate, shoulders, belts, buckles, straps, backpack
                ("body", false, new Vector3(0f, -0.62f, 0f), new Vector3(1.00f, 1.10f, 0.64f), Vector3.zero, "suit"),      // vest
                ("body", false, new Vector3(0f, -0.62f, 0f), new Vector3(0.90f, 1.00f, 0.70f), Vector3.zero, "suit"),      // chest
                ("body", false, new Vector3(0f, -0.02f, 0f), new Vector3(0.74f, 0.14f, 0.58f), Vector3.zero, "metal"),     // neck plate
                ("body", false, new Vector3(-0.55f, -0.12f, 0f), new Vector3(0.36f, 0.32f, 0.56f), Vector3.zero, "suit"),  // left shoulder
                ("body", false, new Vector3(0.55f, -0.12f, 0f), new Vector3(0.36f, 0.32f, 0.56f), Vector3.zero, "suit"),   // right shoulder
                ("body", false, new Vector3(0f, -0.32f, 0f), new Vector3(1.04f, 0.08f, 0.74f), Vector3.zero, "strap"),    // belt
                ("body", false, new Vector3(0f, -1.12f, 0f), new Vector3(1.04f, 0.12f, 0.74f), Vector3.zero, "strap"),    // belt
                ("body", false, new Vector3(0f, -0.32f, 0.37f), new Vector3(0.18f, 0.13f, 0.04f), Vector3.zero, "metal"), // buckle
                ("body", false, new Vector3(0f, -1.12f, 0.37f), new Vector3(0.20f, 0.15f, 0.04f), Vector3.zero, "metal"), // buckle
                ("body", false, new Vector3(-0.26f, -0.62f, 0.355f), new Vector3(0.08f, 1.0f, 0.02f), Vector3.zero, "strap"),
                ("body", false, new Vector3(-0.26f, -0.55f, -0.355f), new Vector3(0.08f, 0.95f, 0.02f), Vector3.zero, "strap"),
                ("body", false, new Vector3(0.26f, -0.62f, 0.355f), new Vector3(0.08f, 1.0f, 0.02f), Vector3.zero, "strap"),
                ("body", false, new Vector3(0.26f, -0.55f, -0.355f), new Vector3(0.08f, 0.95f, 0.02f), Vector3.zero, "strap"),
                ("body", true, new Vector3(-0.21f, -0.55f, -0.56f), new Vector3(0.32f, 0.44f, 0.32f), Vector3.zero, "metal"),    // backpack
                ("body", true, new Vector3(-0.21f, -0.05f, -0.56f), new Vector3(0.16f, 0.07f, 0.16f), Vector3.zero, "dark"),
                ("body", true, new Vector3(-0.21f, -0.68f, -0.56f), new Vector3(0.34f, 0.08f, 0.34f), Vector3.zero, "hazard"),
                ("body", true, new Vector3(0.21f, -0.55f, -0.56f), new Vector3(0.32f, 0.44f, 0.32f), Vector3.zero, "metal"),
                ("body", true, new Vector3(0.21f, -0.05f, -0.56f), new Vector3(0.16f, 0.07f, 0.16f), Vector3.zero, "dark"),
                ("body", true, new Vector3(0.21f, -0.68f, -0.56f), new Vector3(0.34f, 0.08f, 0.34f), Vector3.zero, "hazard"),
                // a hose between the tanks
                ("body", false, new Vector3(0f, 0.06f, -0.5f), new Vector3(0.36f, 0.06f, 0.06f), Vector3.zero, "dark"),
                // arms: upper arm, forearm, hazard cuff, glove
                ("body", false, new Vector3(-0.60f, -0.40f, 0.21f), new Vector3(0.30f, 0.72f, 0.30f), new Vector3(-32f, 0f, 0f), "suit"),
                ("body", false, new Vector3(-0.58f, -0.69f, 0.66f), new Vector3(0.27f, 0.27f, 0.66f), new Vector3(7f, 0f, 0f), "suit"),
                ("body", false, new Vector3(-0.57f, -0.71f, 0.86f), new Vector3(0.31f, 0.31f, 0.10f), new Vector3(7f, 0f, 0f), "hazard"),
                ("body", false, new Vector3(-0.55f, -0.74f, 1.06f), new Vector3(0.25f, 0.18f, 0.26f), Vector3.zero, "dark"),
                ("body", false, new Vector3(0.60f, -0.40f, 0.21f), new Vector3(0.30f, 0.72f, 0.30f), new Vector3(-32f, 0f, 0f), "suit"),
                ("body", false, new Vector3(0.58f, -0.69f, 0.66f), new Vector3(0.27f, 0.27f, 0.66f), new Vector3(7f, 0f, 0f), "suit"),
                ("body", false, new Vector3(0.57f, -0.71f, 0.86f), new Vector3(0.31f, 0.31f, 0.10f), new Vector3(7f, 0f, 0f), "hazard"),
                ("body", false, new Vector3(0.55f, -0.74f, 1.06f), new Vector3(0.25f, 0.18f, 0.26f), Vector3.zero, "dark"),
                // legs: thigh, shin, strap, boot
                ("body", false, new Vector3(-0.25f, -1.36f, 0.42f), new Vector3(0.38f, 0.36f, 0.98f), Vector3.zero, "suit"),
                ("body", false, new Vector3(-0.25f, -1.98f, 0.860f), new Vector3(0.34f, 1.10f, 0.34f), Vector3.zero, "suit"),
                ("body", false, new Vector3(-0.25f, -1.78f, 0.860f), new Vector3(0.37f, 0.10f, 0.37f), Vector3.zero, "strap"),
                ("body", false, new Vector3(-0.25f, -2.50f, 0.950f), new Vector3(0.38f, 0.22f, 0.52f), Vector3.zero, "dark"),
                ("body", false, new Vector3(0.25f, -1.36f, 0.42f), new Vector3(0.38f, 0.36f, 0.98f), Vector3.zero, "suit"),
                ("body", false, new Vector3(0.25f, -1.98f, 0.860f), new Vector3(0.34f, 1.10f, 0.34f), Vector3.zero, "suit"),
                ("body", false, new Vector3(0.25f, -1.78f, 0.860f), new Vector3(0.37f, 0.10f, 0.37f), Vector3.zero, "strap"),
                ("body", false, new Vector3(0.25f, -2.50f, 0.950f), new Vector3(0.38f, 0.22f, 0.52f), Vector3.zero, "dark"),
                // head
                ("head", false, new Vector3(0f, 0.05f, 0f), new Vector3(0.66f, 0.60f, 0.66f), Vector3.zero, "suit"),       // skull
                ("head", false, new Vector3(0f, 0.05f, 0f), new Vector3(0.74f, 0.46f, 0.54f), Vector3.zero, "suit"),       // jaw
                ("head", false, new Vector3(0f, 0.05f, 0f), new Vector3(0.54f, 0.46f, 0.74f), Vector3.zero, "suit"),       // hood
                ("head", false, new Vector3(0f, 0.37f, 0f), new Vector3(0.50f, 0.08f, 0.50f), Vector3.zero, "suit"),      // crest
                ("head", false, new Vector3(0f, -0.15f, 0f), new Vector3(0.76f, 0.07f, 0.76f), Vector3.zero, "strap"),     // neck collar
                ("head", false, new Vector3(0f, 0.07f, 0.36f), new Vector3(0.48f, 0.34f, 0.06f), Vector3.zero, "metal"),  // visor frame
                ("head", false, new Vector3(0f, 0.07f, 0.385f), new Vector3(0.38f, 0.24f, 0.03f), Vector3.zero, "visor"),  // visor glass
                ("head", false, new Vector3(-0.09f, 0.08f, 0.401f), new Vector3(0.07f, 0.04f, 0.01f), Vector3.zero, "eye"), // left eye
                ("head", false, new Vector3(-0.38f, 0.05f, 0f), new Vector3(0.06f, 0.16f, 0.16f), Vector3.zero, "metal"),   // left earpiece
                ("head", false, new Vector3(0.09f, 0.08f, 0.401f), new Vector3(0.07f, 0.04f, 0.01f), Vector3.zero, "eye"), // right eye
                ("head", false, new Vector3(0.38f, 0.05f, 0f), new Vector3(0.06f, 0.16f, 0.16f), Vector3.zero, "metal"),   // right earpiece
            })
            {
                string where = p.Item1; bool cyl = p.Item2; Vector3 pos = p.Item3; Vector3 scale = p.Item4;
                Vector3 eul = p.Item5; string mat = p.Item6;
                // Parts listed as "head" go under _head and pitch with it; everything else goes
                // under the body.
                Block(where == "head" ? _head : body, pos, scale, Quaternion.Euler(eul), mats[mat], cyl);
            }
        }

        /// <summary>Diagonal yellow and black hazard stripes with a little grain.</summary>
        private static Texture2D HazardTexture()
        {
            Texture2D t = new Texture2D(16, 16, TextureFormat.RGB24, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Repeat;
            t.name = "Coop Avatar Hazard";
            // A fixed seed gives the same grain on every build.
            var rng = new System.Random(77);
            Color[] px = new Color[16 * 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    float grain = 0.75f + (float)rng.NextDouble() * 0.25f;
                    // Stripes run diagonally, four pixels wide: x=1,y=2 gives (3/4)%2 = 0, yellow,
                    // and x=3,y=2 gives (5/4)%2 = 1, black.
                    bool v = ((x + y) / 4) % 2 == 0;
                    px[y * 16 + x] = v
                        ? new Color(0.95f * grain, 0.72f * grain, 0.08f * grain)
                        : new Color(0.07f * grain, 0.06f * grain, 0.05f * grain);
                }
            t.SetPixels(px);
            t.Apply(false, false);
            return t;
        }

        /// <summary>
        /// Makes one avatar part: a cube, or a cylinder when asked, in the given pose under the
        /// parent, without a collider or shadows, using _bodyMat unless another material is given,
        /// and recorded in _bodyParts.
        /// </summary>
        private Transform Block(Transform parent, Vector3 pos, Vector3 scale, Quaternion rot,
                                Material mat = null, bool cylinder = false)
        {
            GameObject g = GameObject.CreatePrimitive(cylinder ? PrimitiveType.Cylinder : PrimitiveType.Cube);
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = rot;
            g.transform.localScale = scale;
            var r = g.GetComponent<Renderer>();
            r.sharedMaterial = mat ?? _bodyMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _bodyParts.Add(r);
            return g.transform;
        }

        /// <summary>
        /// JPEG encoding and decoding methods, looked up by reflection; while either is null,
        /// streaming or receiving frames quietly does nothing.
        /// </summary>
        private static MethodInfo _encodeJpg, _loadImage;
        private static bool _imageApiLooked;

        /// <summary>
        /// Searches the ImageConversion type once for EncodeToJPG(Texture2D, int) and
        /// LoadImage(Texture2D, byte[]).
        /// </summary>
        private static void FindImageApi()
        {
            if (_imageApiLooked) return;
            // The flag is set before the search, so a failed lookup is not repeated every frame.
            _imageApiLooked = true;
            Type t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            if (t == null) { Plugin.Log.LogWarning("PartnerView: ImageConversion not found; partner screen won't stream."); return; }
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                ParameterInfo[] ps = m.GetParameters();
                // Only the overloads with exactly these parameter types are taken, so the Invoke
                // calls later can pass exactly two arguments.
                if (m.Name == "EncodeToJPG" && ps.Length == 2 && ps[0].ParameterType == typeof(Texture2D) && ps[1].ParameterType == typeof(int))
                    _encodeJpg = m;
                if (m.Name == "LoadImage" && ps.Length == 2 && ps[0].ParameterType == typeof(Texture2D) && ps[1].ParameterType == typeof(byte[]))
                    _loadImage = m;
            }
        }

        /// <summary>
        /// Unscaled time at which the next screen frame may be sent.
        /// </summary>
        private float _nextFrame;
        private int _screenIndex;
        /// <summary>
        /// Read-back texture reused between frames and replaced only when the size changes.
        /// </summary>
        private Texture2D _readback;

        private void StreamScreen()
        {
            float fps = Plugin.Cfg.sync.screenFramesPerSecond;
            // A frame rate of 0 or less turns streaming off; both players must be in a run.
            if (fps <= 0f || !CoopSession.LocalInRun || !S.Partner.InRun || Time.unscaledTime < _nextFrame) return;
            if (VisualCopy.PartnerScreens.Count == 0) return;
            FindImageApi();
            if (_encodeJpg == null) return;

            // The partner screens are copied to a list and served round robin, one screen per
            // frame sent.
            var wanted = new List<Texture>(VisualCopy.PartnerScreens.Keys);
            _screenIndex = (_screenIndex + 1) % wanted.Count;
            var rt = wanted[_screenIndex] as RenderTexture;
            // The interval is split across screens, so each screen gets about fps frames a second:
            // fps 6 with 3 screens sends every 1/18 s.
            _nextFrame = Time.unscaledTime + 1f / fps / wanted.Count;
            // The timer is already advanced, so a missing or uncreated texture costs its slot
            // without sending anything.
            if (rt == null || !rt.IsCreated()) return;

            int max = Plugin.Cfg.sync.screenMaxSize;
            // Each side is capped on its own: 1920×1080 with a max of 512 becomes 512×512, and the
            // Blit below stretches the image to that size.
            int w = Mathf.Min(rt.width, max), h = Mathf.Min(rt.height, max);
            if (_readback == null || _readback.width != w || _readback.height != h)
            {
                // The texture of the old size is freed before its replacement is made.
                if (_readback != null) Destroy(_readback);
                _readback = new Texture2D(w, h, TextureFormat.RGB24, false);
            }

            // The screen is blitted into a temporary texture at the target size; ReadPixels reads
            // from the active render texture, so it is swapped in and the previous one restored
            // afterwards.
            RenderTexture tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(rt, tmp);
            RenderTexture old = RenderTexture.active;
            RenderTexture.active = tmp;
            _readback.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            _readback.Apply(false);
            RenderTexture.active = old;
            RenderTexture.ReleaseTemporary(tmp);

            // Encoded at the configured JPEG quality.
            byte[] jpg = (byte[])_encodeJpg.Invoke(null, new object[] { _readback, Plugin.Cfg.sync.screenJpegQuality });
            // Logged once per screen name, with the size of that first frame.
            if (_loggedSend.Add(rt.name))
                Plugin.Log.LogInfo($"PartnerView: streaming screen '{rt.name}' {w}x{h}, {jpg.Length} bytes per frame.");
            // Layout: screen name, byte length, JPEG bytes; ReceiveScreen reads the same fields in
            // the same order.
            var (ms, w2) = Msg.Begin(MsgType.ScreenFrame);
            w2.Write(rt.name);
            w2.Write(jpg.Length);
            w2.Write(jpg);
            S.Send(ms, bulk: true);
        }

        private readonly HashSet<string> _loggedSend = new HashSet<string>(), _loggedRecv = new HashSet<string>();

        // Frames are decoded on the main thread and blit straight into the target.

        private const int MaxFrameBytes = 1 << 20;
        /// <summary>
        /// One decode texture per screen name, reused for every frame of that screen.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _incoming = new Dictionary<string, Texture2D>();

        public void ReceiveScreen(BinaryReader r)
        {
            string name = r.ReadString();
            int len = r.ReadInt32();
            // Frames of 0 bytes or more than 1 MiB (1,048,576 bytes) are dropped before their
            // bytes are read.
            if (len <= 0 || len > MaxFrameBytes) return;
            // ReadBytes returns a shorter array if the stream ends early; JpegSizeOk then rejects
            // what is left.
            byte[] jpg = r.ReadBytes(len);

            // A live screen rig already shows the partner's screens; streamed frames are not used then.
            if (VisualCopy.LiveScreenRigs.Any(rig => rig != null)) return;
            // Never allocate a huge texture for a bogus size, or decode a bogus jpg.
            if (!JpegSizeOk(jpg, 2048)) return;
            FindImageApi();
            if (_loadImage == null) return;
            RenderTexture target = null;
            // The target is the render texture whose key has the same name as the partner's
            // streamed texture.
            foreach (var kv in VisualCopy.PartnerScreens)
                if (kv.Key != null && kv.Key.name == name) { target = kv.Value; break; }
            if (_loggedRecv.Add(name))
                Plugin.Log.LogInfo($"PartnerView: first screen frame '{name}' ({jpg.Length} bytes), partner screen texture {(target != null ? "found" : "NOT found among " + string.Join(", ", VisualCopy.PartnerScreens.Keys.Select(k => k != null ? k.name : "null").ToArray()))}.");
            if (target == null) return;
            if (!_incoming.TryGetValue(name, out Texture2D tex) || tex == null)
                _incoming[name] = tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            _loadImage.Invoke(null, new object[] { tex, jpg });
            // The decoded frame is blitted into our copy of the screen, scaled to the target's
            // size.
            Graphics.Blit(tex, target);
        }

        /// <summary>JPEG dimensions without decoding it (no memory allocation).</summary>
        private static bool JpegSizeOk(byte[] d, int maxSide)
        {
            // A JPEG must start with the start-of-image marker FF D8.
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            // Walks the segments: each is FF, a marker byte, then a big-endian length that counts
            // its own two bytes; the bound keeps every byte up to i+8 readable.
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte mark = d[i + 1];
                // An FF after FF is fill, so the walk moves one byte and tries again.
                if (mark == 0xFF) { i++; continue; }
                int len = (d[i + 2] << 8) | d[i + 3];
                // A length below 2 cannot count its own bytes, so the data is rejected.
                if (len < 2) return false;
                // Start-of-frame markers lie in C0..CF, except C4, C8 and CC, which mark other
                // segments.
                if ((mark >= 0xC0 && mark <= 0xCF) && mark != 0xC4 && mark != 0xC8 && mark != 0xCC)
                {
                    // After the length come the sample precision, then height and width as
                    // big-endian 16-bit values: bytes 01 E0 give 480.
                    int h = (d[i + 5] << 8) | d[i + 6], w = (d[i + 7] << 8) | d[i + 8];
                    return w > 0 && h > 0 && w <= maxSide && h <= maxSide;
                }
                i += 2 + len;
            }
            // Data with no frame header before the end is rejected.
            return false;
        }

        // ---------------- charms ----------------

        private float _nextCharmCheck;
        /// <summary>
        /// Hash of the last charm set sent; OnLinked zeroes it to force a send.
        /// </summary>
        private int _lastCharmsHash;
        private float _nextCharmResend;

        /// <summary>Sends our equipped charms, skeleton parts, store items and drawer items with their poses,
        /// visible parts and materials whenever they change, and again after the resend interval.</summary>
        private void SendCharmsIfChanged()
        {
            // Checks only every charmCheckSeconds.
            if (!CoopSession.LocalInRun || Time.unscaledTime < _nextCharmCheck) return;
            _nextCharmCheck = Time.unscaledTime + Plugin.Cfg.sync.charmCheckSeconds;

            // Equipped, skeleton, store and drawer items in that order, each once; inactive or
            // null ones are left out.
            var list = new List<PowerupScript> { };
            void add(PowerupScript p)
            {
                if (p != null && p.gameObject.activeInHierarchy && !list.Contains(p)) list.Add(p);
            }
            foreach (var p in PowerupScript.list_EquippedNormal) add(p);
            foreach (var p in PowerupScript.list_EquippedSkeleton) add(p);
            foreach (var p in StoreCapsuleScript.storePowerups) add(p);
            foreach (var p in PowerupScript.array_InDrawer) add(p);

            // The hash covers each item's id, every child's active flag, its material names and,
            // except for store items, its position in quarter units (x 1.37 becomes round(5.48) =
            // 5).
            int hash = 17;
            foreach (PowerupScript p in list)
            {
                Vector3 pos = Visual(p).position;
                hash = hash * 31 + (int)p.identifier;
                foreach (Transform t in Visual(p).GetComponentsInChildren<Transform>(true)) hash = hash * 3 + (t.gameObject.activeSelf ? 1 : 0);
                foreach (Renderer r in Visual(p).GetComponentsInChildren<Renderer>(true))
                { Material m = r.sharedMaterial; hash = hash * 7 + (m != null ? m.name.GetHashCode() : 0); }
                // Store items count without their position.
                if (Array.IndexOf(StoreCapsuleScript.storePowerups, p) < 0) // and their placed spot
                    hash = hash * 31 + Mathf.RoundToInt(pos.x * 4f) * 7 + Mathf.RoundToInt(pos.y * 4f) * 13 + Mathf.RoundToInt(pos.z * 4f);
            }
            // An unchanged set is still sent once charmResendSeconds have passed since the last
            // send.
            if (hash == _lastCharmsHash && Time.unscaledTime < _nextCharmResend) return;
            _lastCharmsHash = hash;
            _nextCharmResend = Time.unscaledTime + Plugin.Cfg.sync.charmResendSeconds;

            // Per item: id, skeleton flag, world pose, active flag and name key per part, material
            // names per renderer, then the optional room path; ReceiveCharms reads them in this
            // order.
            var (ms, w) = Msg.Begin(MsgType.Charms);
            w.Write(list.Count);
            foreach (PowerupScript p in list)
            {
                Transform t = Visual(p);
                w.Write(p.identifier.ToString());
                // True only for items in the equipped skeleton list.
                w.Write(PowerupScript.list_EquippedSkeleton.Contains(p));
                Msg.Write(w, t.position);
                Msg.Write(w, t.rotation);
                Msg.Write(w, t.lossyScale);
                // GetComponentsInChildren includes the visual's own transform at index 0;
                // ApplyLook skips that index on the receiving side.
                Transform[] parts = t.GetComponentsInChildren<Transform>(true);
                w.Write(parts.Length);
                foreach (Transform tr in parts) { w.Write(tr.gameObject.activeSelf); w.Write(NameKey(tr.name)); } // which parts show, and a key of each part's name
                Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
                w.Write(rs.Length);
                foreach (Renderer r in rs)
                {
                    // The material count per renderer lets the receiver split the flat list back
                    // into renderers.
                    Material[] mats = r.sharedMaterials;
                    w.Write(mats.Length);
                    foreach (Material m in mats) w.Write(m != null ? m.name : ""); // material names, to match the look
                }
                // Where the item's room is known, its path and the pose relative to that room are sent too,
                // so the receiver can place it in its own copy of the room.
                Transform room = t.parent;
                // When the visual's parent is the powerup's own transform, the powerup's parent is
                // used as the room instead.
                if (room != null && room == p.transform) room = room.parent;
                // RoomPath may give null, and then only the world pose is sent.
                var path = room != null ? RoomLayout.RoomPath(room) : null;
                w.Write(path != null);
                if (path != null)
                {
                    // The segment count goes as a byte and each key is capped at 65535; the
                    // receiver accepts only 1..32 segments and keys up to 256.
                    w.Write((byte)path.Count);
                    foreach ((string name, int key) seg in path) { w.Write(seg.name); w.Write((ushort)Mathf.Min(seg.key, 65535)); }
                    // The position and rotation relative to the room let the receiver place the
                    // item in its own copy of that room.
                    Msg.Write(w, room.InverseTransformPoint(t.position));
                    Msg.Write(w, Quaternion.Inverse(room.rotation) * t.rotation);
                }
            }
            // Sent unreliably; a lost message is covered by the periodic resend.
            S.Send(ms, bulk: false);
        }

        /// <summary>
        /// Name-to-material lookup, built from every loaded material and rebuilt when an unknown
        /// name is asked for.
        /// </summary>
        private static Dictionary<string, Material> _materials;

        /// <summary>A loaded material, found by name.</summary>
        internal static Material FindMaterial(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // " (Instance)" is dropped so an instanced material's name matches its source
            // material.
            string clean = name.Replace(" (Instance)", "");
            // The lookup is rebuilt once per missing name, in case that material was not loaded yet.
            if (_materials == null || (!_materials.ContainsKey(clean) && _missing.Add(clean)))
            {
                // A rescan takes every loaded material; when names repeat, the first one found is
                // kept.
                _materials = new Dictionary<string, Material>();
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && !_materials.ContainsKey(m.name)) _materials[m.name] = m;
            }
            _materials.TryGetValue(clean, out Material found);
            return found;
        }
        /// <summary>
        /// Names already looked for without success; each triggers at most one rescan.
        /// </summary>
        private static readonly HashSet<string> _missing = new HashSet<string>();

        /// <summary>An FNV-1a hash of a part's name, without the "(Clone)" suffix.</summary>
        private static int NameKey(string n) { int h = unchecked((int)2166136261); foreach (char c in n.Replace("(Clone)", "").Trim()) h = unchecked((h ^ c) * 16777619); return h; }

        /// <summary>
        /// Makes a copy of one of our charms look like the partner's: the same parts shown and,
        /// where the names can be found, the same materials.
        /// </summary>
        private static void ApplyLook(Transform copy, CharmItem it)
        {
            // Parts the partner's item hides stay hidden here.
            Transform[] parts = copy.GetComponentsInChildren<Transform>(true);
            // Number of parts whose name key differs from the partner's at the same index; -1 when
            // the part counts differ.
            int drift = 0;
            // Parts are matched by index, so they are only applied when both hierarchies have the
            // same number of parts; index 0, the copy's root, is left to BuildCharms.
            if (parts.Length == it.active.Length)
                for (int i = 1; i < parts.Length; i++)
                {
                    // Items from UpdateOffline carry no keys, so every index is applied for them.
                    if (it.keys != null && it.keys[i] != NameKey(parts[i].name)) { drift++; continue; } // a different part at this index
                    if (parts[i].gameObject.activeSelf != it.active[i]) parts[i].gameObject.SetActive(it.active[i]);
                }
            else drift = -1;
            Renderer[] rs = copy.GetComponentsInChildren<Renderer>(true);
            // A differing model is logged once per charm id.
            if (drift != 0 || rs.Length != it.mats.Length)
                if (_lookLogged.Add(it.id.ToString()))
                    Plugin.Log.LogInfo($"PartnerView: {it.id} model differs from the partner's ({parts.Length} vs {it.active.Length} parts, {drift} skipped; {rs.Length} vs {it.mats.Length} renderers).");
            // Materials are matched by renderer index and applied only when the renderer counts
            // agree.
            if (rs.Length != it.mats.Length) return;
            for (int i = 0; i < rs.Length; i++)
            {
                Material[] current = rs[i].sharedMaterials;
                // A renderer with a different number of material slots keeps its own materials.
                if (current.Length != it.mats[i].Length) continue;
                bool changed = false;
                for (int j = 0; j < current.Length; j++)
                {
                    // Slots whose name already matches, ignoring the instance suffix, are left as
                    // they are.
                    if (current[j] != null && current[j].name.Replace(" (Instance)", "") == it.mats[i][j].Replace(" (Instance)", "")) continue;
                    Material m = FindMaterial(it.mats[i][j]);
                    // A name that cannot be found among the loaded materials keeps the local
                    // material in that slot.
                    if (m != null) { current[j] = m; changed = true; }
                }
                if (changed)
                {
                    if (_lookLogged.Add(it.id + "/mat" + i))
                        Plugin.Log.LogInfo($"PartnerView: {it.id} renderer {rs[i].name} takes the partner's materials: {string.Join(", ", it.mats[i])}.");
                    // The edited array is assigned back, because changing the array that
                    // sharedMaterials returned does not change the renderer.
                    rs[i].sharedMaterials = current;
                }
            }
        }
        /// <summary>
        /// Ids, and id/renderer pairs, already logged by ApplyLook.
        /// </summary>
        private static readonly HashSet<string> _lookLogged = new HashSet<string>();

        /// <summary>
        /// One decoded partner item: world pose, parts shown, material names, whether it sits on
        /// the machine, and an optional room path with a pose relative to that room.
        /// </summary>
        private struct CharmItem
        {
            public PowerupScript.Identifier id; public Vector3 pos; public Quaternion rot; public Vector3 scale; public bool[] active; public string[][] mats; public bool onMachine; public List<(string, int)> path; public Vector3 localPos; public Quaternion localRot; public int[] keys;

            /// <summary>
            /// Converts from a 7-tuple; the path, the local pose and the keys stay at their
            /// defaults.
            /// </summary>
            public static implicit operator CharmItem((PowerupScript.Identifier, Vector3, Quaternion, Vector3, bool[], string[][], bool) t)
            {
                return new CharmItem { id = t.Item1, pos = t.Item2, rot = t.Item3, scale = t.Item4, active = t.Item5, mats = t.Item6, onMachine = t.Item7 };
            }
        }

        /// <summary>
        /// True only for a vector with no NaN or infinite component and a length under 1000.
        /// </summary>
        private static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z) && v.magnitude < 1000f; }

        /// <summary>
        /// The transform that holds the charm's visible mesh, or the powerup's own transform when
        /// it has none.
        /// </summary>
        private static Transform Visual(PowerupScript p) { return p.meshHolder != null ? p.meshHolder.transform : p.transform; }

        public void ReceiveCharms(BinaryReader r)
        {
            int count = r.ReadInt32();
            // Up to 512 items; any other count discards the whole message, and the items already
            // shown stay.
            if (count < 0 || count > 512) return;
            var items = new List<CharmItem>();
            for (int i = 0; i < count; i++)
            {
                string id = r.ReadString();
                bool skeleton = r.ReadBoolean();
                Vector3 pos = Msg.ReadVector3(r);
                Quaternion rot = Msg.ReadQuaternion(r);
                Vector3 scale = Msg.ReadVector3(r);
                int pc = r.ReadInt32();
                // A bad count part-way through returns before SetItems, so one malformed item
                // drops the whole message.
                if (pc < 0 || pc > 4096) return;
                bool[] act = new bool[pc];
                int[] keys = new int[pc];
                // Each part's active flag and its name key, read in the order the sender wrote
                // them.
                for (int n = 0; n < act.Length; n++) { act[n] = r.ReadBoolean(); keys[n] = r.ReadInt32(); }
                int rc = r.ReadInt32();
                if (rc < 0 || rc > 1024) return;
                string[][] mats = new string[rc][];
                for (int k = 0; k < mats.Length; k++)
                {
                    int mc = r.ReadInt32();
                    if (mc < 0 || mc > 64) return;
                    mats[k] = new string[mc];
                    for (int n = 0; n < mats[k].Length; n++) mats[k][n] = r.ReadString();
                }
                List<(string, int)> path = null; Vector3 lp = default; Quaternion lr = Quaternion.identity;
                // Whether a room path and a room-relative pose follow.
                if (r.ReadBoolean())
                {
                    int n = r.ReadByte();
                    // Only 1..32 segments are accepted; names over 128 characters or keys over 256
                    // discard the message.
                    if (n < 1 || n > 32) return;
                    path = new List<(string, int)>(n);
                    for (int k = 0; k < n; k++)
                    {
                        string nm = r.ReadString();
                        int key = r.ReadUInt16();
                        if (nm.Length > 128 || key > 256) return;
                        path.Add((nm, key));
                    }
                    lp = Msg.ReadVector3(r);
                    lr = Msg.ReadQuaternion(r);
                    // A non-finite local pose drops only the path; the item is still placed from
                    // its world pose.
                    if (!Finite(lp) || float.IsNaN(lr.w) || float.IsInfinity(lr.w)) path = null; // fall back to the world position
                }
                // A bad world pose, a scale longer than 100, or a NaN rotation skips just this
                // item.
                if (!Finite(pos) || !Finite(scale) || scale.magnitude > 100f || float.IsNaN(rot.w)) continue;
                if (!GameRules.TryParseId(id, out PowerupScript.Identifier pid)) continue; // newer partner: a charm we don't have
                // An item is on the machine only if the sender flagged it as skeleton and our
                // rules also count its id as a skeleton part.
                items.Add(new CharmItem { id = pid, pos = pos, rot = rot, scale = scale, active = act, mats = mats, onMachine = skeleton && GameRules.IsSkeleton(pid), path = path, localPos = lp, localRot = lr, keys = keys });
            }
            SetItems(items);
        }

        /// <summary>Rebuilds only when items are added, removed, placed elsewhere or look different; the
        /// partner also resends the list periodically without changes.</summary>
        private void SetItems(List<CharmItem> items)
        {
            // The coarse signature covers the count, ids, machine flags, room path or quarter-unit
            // position, parts shown and material names; a change in it means a full rebuild.
            int sig = items.Count;
            foreach (CharmItem it in items)
            {
                sig = sig * 31 + (int)it.id * 7 + (it.onMachine ? 5 : 0);
                // Each path segment adds both its name's hash and its key.
                if (it.path != null) foreach ((string n, int k) in it.path) sig = sig * 31 + n.GetHashCode() + k; // the room path: name AND key
                else sig = sig * 31 + Mathf.RoundToInt(it.pos.x * 4f) * 13 + Mathf.RoundToInt(it.pos.y * 4f) * 17 + Mathf.RoundToInt(it.pos.z * 4f);
                foreach (bool ap in it.active) sig = sig * 3 + (ap ? 1 : 0); // which parts show: a change is a rebuild
                foreach (string[] names in it.mats) foreach (string n in names) sig = sig * 7 + n.GetHashCode();
            }
            // Finer poses: a change here only moves the existing copies.
            int poses = 17;
            // The pose signature works in 1/200 units: x 1.234 becomes round(246.8) = 247, so a
            // move of about 5 mm changes it.
            foreach (CharmItem it in items)
                poses = poses * 31 + Mathf.RoundToInt(it.pos.x * 200f) * 13 + Mathf.RoundToInt(it.pos.y * 200f) * 17 + Mathf.RoundToInt(it.pos.z * 200f) + Mathf.RoundToInt(it.localPos.x * 200f) * 7 + Mathf.RoundToInt(it.localPos.y * 200f) * 11 + Mathf.RoundToInt(it.localPos.z * 200f) * 19;
            // The built copies count as current only if a holder exists, it was built for the
            // present room build, and it has one copy per item.
            bool built = _charmsHolder != null && _charmsBuiltFor == RoomLayout.BuildId && _copies.Count == items.Count;
            if (sig == _itemsSig && built) // unchanged items AND still built for the current room
            {
                // Same items and same poses: a periodic resend with no change, so nothing happens.
                if (poses == _poseSig) return;
                _poseSig = poses;
                _items = items;
                // UpdatePoses walks _items and _copies by index, which is valid because the
                // signature proved the same items in the same order.
                UpdatePoses(); // only the poses changed: move the copies, keep them
                return;
            }
            _itemsSig = sig;
            _poseSig = poses;
            _items = items;
            // At most one rebuild per quarter second; a skipped one is picked up by Update.
            if (Time.unscaledTime - _lastCharmsBuild < 0.25f) { _charmsBuiltFor = -1; return; }
            _lastCharmsBuild = Time.unscaledTime;
            BuildCharms();
        }
        /// <summary>
        /// The start value of -10 keeps the very first build from being throttled.
        /// </summary>
        private int _charmsBuiltFor = -1; private float _lastCharmsBuild = -10f;

        private float _nextOffline;
        /// <summary>Without a partner, twice a second: with a shared skeleton, this client's own skeleton
        /// parts are shown as copies too, through the same item code path.</summary>
        private void UpdateOffline()
        {
            // Runs twice a second.
            if (!CoopSession.LocalInRun || Time.unscaledTime < _nextOffline) return;
            _nextOffline = Time.unscaledTime + 0.5f;
            var items = new List<CharmItem>();
            // With sharedSkeleton off, the list stays empty and SetItems builds an empty holder,
            // so no charm copies are shown.
            if (Plugin.Cfg.rules.sharedSkeleton)
            {
                foreach (var p in PowerupScript.list_EquippedSkeleton)
                    if (p != null && p.gameObject.activeInHierarchy)
                    {
                        Transform t = Visual(p);
                        Transform[] parts = t.GetComponentsInChildren<Transform>(true);
                        bool[] act = new bool[parts.Length];
                        for (int i = 0; i < parts.Length; i++) act[i] = parts[i].gameObject.activeSelf;
                        Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
                        string[][] mats = new string[rs.Length][];
                        for (int i = 0; i < rs.Length; i++)
                            mats[i] = Array.ConvertAll(rs[i].sharedMaterials, m => m != null ? m.name : "");
                        // Our own skeleton parts carry no room path or keys and are treated as on
                        // the machine, so Place shifts them by the slot machine's shift.
                        items.Add(new CharmItem { id = p.identifier, pos = t.position, rot = t.rotation, scale = t.lossyScale, active = act, mats = mats, onMachine = true });
                    }
            }
            SetItems(items);
        }

        // While the camera is in one of these positions, copies on the near side of the seam (x < 5.5) are hidden.
        private void HideSeamCharms()
        {
            // Nothing to hide before the first build, or without the camera controller.
            if (_charmsHolder == null || CameraController.instance == null) return;
            var pk = CameraController.GetPositionKind();
            // Only these camera positions count as looking at the seam.
            bool seam = pk == CameraController.PositionKind.LegL || pk == CameraController.PositionKind.LegR ||
                        pk == CameraController.PositionKind.MouthAny || pk == CameraController.PositionKind.TailAny;
            Transform root = _charmsHolder.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform c = root.GetChild(i);
                // World position, not local: the copies' local positions need not match the room.
                bool show = !seam || c.position.x >= 5.5f;
                // The active state is set only when it changes; the question marks, as children of
                // the same holder, are hidden in the same way.
                if (c.gameObject.activeSelf != show) c.gameObject.SetActive(show);
            }
        }

        // ---------------- card ----------------

        /// <summary>The card our deck box has summoned, if any.</summary>
        private static CardScript OurCard()
        {
            DeckBoxScript dbs = DeckBoxScript.instance;
            if (dbs == null || dbs.summonedCardHolder == null) return null;
            // Only active children are searched, so a card that is hidden counts as no card.
            return dbs.summonedCardHolder.GetComponentInChildren<CardScript>(false);
        }

        private float _nextCardCheck;
        private string _lastCardKey;
        private float _nextCardResend;

        private void SendCardIfChanged()
        {
            if (!CoopSession.LocalInRun || Time.unscaledTime < _nextCardCheck) return;
            // Checked once a second.
            _nextCardCheck = Time.unscaledTime + 1f;
            CardScript card = OurCard();
            // No card is sent as an empty id, which makes the receiver clear its copy.
            string id = card != null ? card.identifier.ToString() : "";
            int foil = 0;
            // Any error reading the foil level leaves it at 0.
            if (card != null) try { foil = Panik.Data.game.RunModifier_FoilLevel_Get(card.identifier); } catch { }
            // The key joins id and foil, so a change in either one sends again; an id with foil 2
            // gives the id followed by "|2".
            string key = id + "|" + foil;
            if (key == _lastCardKey && Time.unscaledTime < _nextCardResend) return;
            _lastCardKey = key;
            // The card reuses the charm resend interval.
            _nextCardResend = Time.unscaledTime + Plugin.Cfg.sync.charmResendSeconds;

            // Layout: id, then foil; ReceiveCard reads them in this order.
            var (ms, w) = Msg.Begin(MsgType.Card);
            w.Write(id);
            w.Write(foil);
            S.Send(ms, bulk: false);
        }

        /// <summary>
        /// Start of the current one-second window and the number of builds made in it.
        /// </summary>
        private float _cardBuildWindow;
        private int _cardBuilds;
        public void ReceiveCard(BinaryReader r)
        {
            string id = r.ReadString();
            int foil = r.ReadInt32();
            // Ids over 64 characters or a foil outside 0..2 are ignored.
            if (id.Length > 64 || foil < 0 || foil > 2) return;
            string key = id + "|" + foil;
            // The same key while a card is shown is a repeat and changes nothing.
            if (key == _shownCardKey && _cardHolder != null) return; // a keep-alive repeat of what's up
            // At most three builds a second.
            if (Time.unscaledTime - _cardBuildWindow > 1f) { _cardBuildWindow = Time.unscaledTime; _cardBuilds = 0; }
            // A build over the limit returns before ClearCard, so the old card stays and the key
            // is not recorded; a later resend retries it.
            if (++_cardBuilds > 3) return;
            ClearCard();
            // The key is recorded before the id is checked, so an empty or unknown id clears the
            // card and builds nothing.
            _shownCardKey = key;
            // An empty id means the partner has no card.
            if (id.Length == 0 || !GameRules.TryParseId(id, out RunModifierScript.Identifier rm)) return;
            // These two cards are never copied.
            if (rm == RunModifierScript.Identifier.BatteryCharger || rm == RunModifierScript.Identifier.Bookmark) return;
            BuildCard(rm, foil);
        }

        public void ClearCard()
        {
            // Destroys the copy and forgets its key, so the next ReceiveCard builds again even for
            // the same card.
            if (_cardHolder != null) Destroy(_cardHolder);
            if (_cardMaterial != null) Destroy(_cardMaterial);
            _cardHolder = null;
            _cardMaterial = null;
            _shownCardKey = null;
        }

        /// <summary>Shows a copy of the partner's card at our copy of the summoned-card holder, with their foil
        /// level, no particles, texts or animators, and made inert.</summary>
        private void BuildCard(RunModifierScript.Identifier id, int foil)
        {
            DeckBoxScript dbs = DeckBoxScript.instance;
            // The copy is parented to our copy of the summoned-card holder; without that copy
            // nothing is built.
            Transform parent = dbs != null ? RoomLayout.CopyOf(dbs.summonedCardHolder) : null;
            if (parent == null) return;
            // When our own summoned card has the same id it is the template; otherwise one is
            // spawned from the pool just for copying.
            CardScript ours = OurCard(); // the same card: copy ours
            CardScript spawned = null;
            if (ours == null || ours.identifier != id) // otherwise spawn one to copy from
            {
                spawned = CardScript.PoolSpawn(id, 1f, null);
                ours = spawned;
            }
            if (ours == null) return;
            // The finally block returns a spawned template to the pool whether or not the copy was
            // made.
            try
            {
                _cardHolder = new GameObject("Coop Partner Card");
                _cardHolder.SetActive(false); // kept inactive until the copy is set up
                _cardHolder.transform.SetParent(parent, false);
                // The copy is reset to sit exactly on the holder.
                GameObject copy = UnityEngine.Object.Instantiate(ours.gameObject, _cardHolder.transform, false);
                copy.transform.localPosition = UnityEngine.Vector3.zero;
                copy.transform.localRotation = UnityEngine.Quaternion.identity;
                copy.transform.localScale = UnityEngine.Vector3.one;
                CardScript c = copy.GetComponent<CardScript>();
                if (c != null)
                {
                    // The mesh holder's turn is reset, so any turn the template had at that moment
                    // is dropped.
                    if (c.meshHolder != null) c.meshHolder.localRotation = UnityEngine.Quaternion.identity;
                    if (c.cardMeshRenderer != null && c.cardMeshRenderer.sharedMaterial != null)
                    {
                        // The copy gets its own material with the partner's foil level.
                        UnityEngine.Material m = new UnityEngine.Material(c.cardMeshRenderer.sharedMaterial)
                        { name = c.cardMeshRenderer.sharedMaterial.name + " (coop partner)" };
                        // Foil 0 sets both flags to 0, foil 1 sets only _FoilLevel0 and foil 2
                        // only _FoilLevel1.
                        m.SetFloat("_FoilLevel0", foil == 1 ? 1f : 0f);
                        m.SetFloat("_FoilLevel1", foil == 2 ? 1f : 0f);
                        c.cardMeshRenderer.sharedMaterial = _cardMaterial = m;
                    }
                    // Glow and particle objects stay off on the copy.
                    foreach (GameObject decor in new[] { c.canFlipGlow, c.particlesCommon, c.particlesUncommon,
                        c.particlesRare, c.particlesEpic, c.foilingParticles0, c.foilingParticles1 })
                        if (decor != null) decor.SetActive(false);
                }
                // Texts and animators stay off on the copy.
                foreach (TMPro.TMP_Text label in copy.GetComponentsInChildren<TMPro.TMP_Text>(true)) label.enabled = false;
                // Animators are found by type name and disabled, along with the texts above.
                foreach (UnityEngine.Behaviour a in copy.GetComponentsInChildren<UnityEngine.Behaviour>(true))
                    if (a != null && a.GetType().Name == "Animator") a.enabled = false;
                // Made inert while still inactive, then shown.
                VisualCopy.MakeInert(_cardHolder, screens: false);
                _cardHolder.SetActive(true);
            }
            finally { if (spawned != null) CardScript.PoolDestroy(spawned); } // the spawned card was only a template
        }
        private GameObject _cardHolder;
        // The copy's own material, freed with the copy.
        private Material _cardMaterial;
        private string _shownCardKey;

        /// <summary>
        /// Parent of every charm copy and question mark; destroyed and recreated on each
        /// BuildCharms.
        /// </summary>
        private GameObject _charmsHolder;
        // Charms whose placement has been logged once.
        private readonly HashSet<string> _placeLog = new HashSet<string>();
        /// <summary>
        /// The last item list from SetItems, index-aligned with _copies.
        /// </summary>
        private List<CharmItem> _items;
        private bool _loggedCharms;
        /// <summary>
        /// The coarse and pose signatures of _items, compared by SetItems.
        /// </summary>
        private int _itemsSig, _poseSig;

        /// <summary>Moves the existing copies to their items' current poses.</summary>
        private void UpdatePoses()
        {
            // Copies are matched to items by index; slots left null for unknown machine items are
            // skipped.
            for (int i = 0; i < _items.Count && i < _copies.Count; i++)
            {
                GameObject holder = _copies[i];
                if (holder == null) continue;
                CharmItem it = _items[i];
                Place(it, out Vector3 wp, out Quaternion wr);
                // A question mark (no local charm) only moves, keeping the vertical offset _qBase;
                // real copies take the full pose and scale.
                if (PowerupScript.GetPowerup_Quick(it.id) == null) holder.transform.position = wp + _qBase;
                else { holder.transform.SetPositionAndRotation(wp, wr); holder.transform.localScale = it.scale; }
            }
        }

        /// <summary>The pose along the item's room path, through our copy of the partner's room.
        /// False when that path cannot be followed.</summary>
        private static bool PartnerPose(CharmItem it, out Vector3 pos, out Quaternion rot)
        {
            // The outputs are set first, so every failing path returns defined values.
            pos = default; rot = Quaternion.identity;
            if (it.path == null) return false;
            // An exception while following the path counts as an unfollowable path.
            try { return RoomLayout.PartnerPoseAt(it.path, it.localPos, it.localRot, out pos, out rot) && Finite(pos); }
            catch { return false; }
        }

        /// <summary>The room-path pose where possible; otherwise the received pose shifted to the
        /// partner's side, by the slot machine's shift for items on the machine.</summary>
        private static void Place(CharmItem it, out Vector3 pos, out Quaternion rot)
        {
            if (!PartnerPose(it, out pos, out rot))
            {
                // The fallback shifts only along x: by the slot machine's shift for machine items,
                // otherwise by the shift RoomLayout gives for that position.
                float shift = it.onMachine ? RoomLayout.SlotMachineShift() : RoomLayout.PartnerShiftFor(it.pos);
                pos = it.pos + new Vector3(shift, 0f, 0f);
                rot = it.rot;
            }
        }

        /// <summary>Builds copies of the partner's charms, and question marks for charms this game does not know.</summary>
        private void BuildCharms()
        {
            // Nothing is built without items, a local run, and our copy of the partner's half of
            // the room.
            if (_items == null || !CoopSession.LocalInRun || RoomLayout.PartnerHalf == null) return;
            // The room build is recorded first; Update and SetItems compare it with
            // RoomLayout.BuildId.
            _charmsBuiltFor = RoomLayout.BuildId;
            List<CharmItem> items = _items;
            // Old copies are dropped entirely and every copy is made again.
            if (_charmsHolder != null) Destroy(_charmsHolder);
            _charmsHolder = new GameObject("Coop Partner Charms");
            _charmsHolder.SetActive(false); // kept inactive until all copies exist
            var unknown = new List<(CharmItem it, int i)>();
            var sizedBy = new List<(GameObject go, Vector3 at)>(); // copies at their final pose, to size the question marks
            // One slot per item is added in order, so _copies[i] always belongs to items[i], even
            // when it stays null.
            _copies.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                CharmItem it = items[i];
                _copies.Add(null);
                // The copy is made from our game's own instance of the same charm.
                PowerupScript local = PowerupScript.GetPowerup_Quick(it.id);
                // Unknown charms get a question mark once the known copies exist, since the
                // markers take their size from those copies.
                if (local == null) { unknown.Add((it, i)); continue; } // not in this game: a question mark later

                GameObject copy = UnityEngine.Object.Instantiate(
                    Visual(local).gameObject, _charmsHolder.transform, false);
                copy.name = "Partner " + it.id;
                copy.SetActive(true);
                _copies[i] = copy;
                Place(it, out Vector3 wp, out Quaternion wr);
                if (_placeLog.Add(it.id + "|" + (it.path != null ? string.Join("/", it.path.ConvertAll(x => x.Item1)) : "-")))
                    Plugin.Log.LogInfo($"PartnerView: partner charm {it.id} at {it.pos} shown at {wp} (spot: {(it.path != null ? string.Join("/", it.path.ConvertAll(x => x.Item1)) : "none")}).");
                copy.transform.SetPositionAndRotation(wp, wr);
                copy.transform.localScale = it.scale;
                ApplyLook(copy.transform, it); // parts and materials as theirs
                // Machine items do not count towards sizing the question marks.
                if (!it.onMachine) sizedBy.Add((copy, wp));
            }
            // Every copy is made inert before the holder is switched on.
            VisualCopy.MakeInert(_charmsHolder, screens: false);
            _charmsHolder.SetActive(true);

            // The question marks take the average height of the known copies, and their average
            // vertical offset from their placed position.
            float sum = 0f; Vector3 fitDelta = Vector3.zero; int fitN = 0;
            // The sizing is only worked out when there are unknown charms.
            if (unknown.Count > 0)
                foreach (var (go, at) in sizedBy)
                    {
                        // Only active renderers count, so parts ApplyLook hid do not add to the
                        // height.
                        Renderer[] rs = go.GetComponentsInChildren<Renderer>(false);
                        if (rs.Length == 0) continue;
                        Bounds b = rs[0].bounds;
                        for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
                        // Heights between 0.05 and 3 count; copies 0.4 and 0.6 tall give a size of
                        // 0.5, and bottoms 0.1 and 0.3 below their placed points give a mean
                        // offset of -0.2.
                        if (b.size.y > 0.05f && b.size.y < 3f) { sum += b.size.y; fitDelta += b.min - at; fitN++; }
                    }
            // The size is clamped to 0.15..1.5, with 0.45 when no copy could be measured.
            float guessSize = fitN > 0 ? Mathf.Clamp(sum / fitN, 0.15f, 1.5f) : 0.45f;
            _qBase = fitN > 0 ? fitDelta / fitN : Vector3.zero;
            // Only the vertical part of the offset is kept, so markers stay at their x and z.
            _qBase.x = 0f; _qBase.z = 0f; // vertical offset only
            foreach (var (it, i) in unknown)
            {
                // Unknown charms on the machine get no marker, and their slot stays null.
                if (it.onMachine) continue;
                Vector3 target;
                if (PartnerPose(it, out Vector3 wp, out Quaternion wr))
                    target = wp + _qBase;
                else
                    target = it.pos + new Vector3(RoomLayout.PartnerShiftFor(it.pos), 0f, 0f) + _qBase;
                // The marker is made with the slot machine's material, at the size of the known
                // copies.
                GameObject copy = QuestionMark.Create(_charmsHolder.transform, guessSize, QuestionMarkMaterialSource());
                copy.name = "Partner " + it.id + " (unknown)";
                copy.transform.position = target;
                // Stored in the item's slot so UpdatePoses moves it later.
                _copies[i] = copy;
            }
            // The count of copies shown is logged once per component.
            if (!_loggedCharms)
            {
                _loggedCharms = true;
                Plugin.Log.LogInfo($"PartnerView: showing {_charmsHolder.transform.childCount} of the partner's charms (got {items.Count}).");
            }
        }

        /// <summary>
        /// Vertical offset for the question marks, kept so UpdatePoses can move them as BuildCharms
        /// placed them.
        /// </summary>
        private Vector3 _qBase;
        /// <summary>
        /// Copies in item order, with null where nothing was built.
        /// </summary>
        private readonly List<GameObject> _copies = new List<GameObject>();

        /// <summary>The slot machine's material, for the question marks that stand in for unknown charms.</summary>
        private static UnityEngine.Material QuestionMarkMaterialSource()
        {
            try { if (SlotMachineScript.instance != null && SlotMachineScript.instance.meshRendererSlotMachine != null)
                    return SlotMachineScript.instance.meshRendererSlotMachine.sharedMaterial; } catch { }
            // Null when the slot machine or its renderer cannot be reached.
            return null;
        }
    }
}
