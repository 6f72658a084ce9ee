/*
 * Builds and keeps current a local picture of the linked co-op partner in the mirrored half of the
 * room that RoomLayout provides: an avatar posed from their camera, JPEG frames of their screens,
 * copies of their charms and the card on their deck box. Update drives everything once per frame.
 * It first rebuilds the charm copies when the room layout's build id has moved on. When not linked
 * it mirrors our own skeleton charms instead. When linked it runs the send and display steps, each
 * in its own try so one failing area is logged once and the rest keep running. Outgoing state goes
 * out through Msg and CoopSession.Send, and incoming messages arrive through ReceiveScreen,
 * ReceiveCharms and ReceiveCard, which check sizes before building anything. Charm lists from both
 * sources pass through SetItems, which debounces rebuilds with a 0.25-second window that Update
 * also checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Panik;
using BepInEx;
using Steamworks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using TMPro;
using CloverPitCoop.Net;

namespace CloverPitCoop
{
    // Shows the linked partner in the mirrored half of the room: an avatar that follows their camera,
    // their live screens, their charms and the card on their deck box.
    internal class PartnerView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened PartnerView is the one other code reaches.
        /// </summary>
        public static PartnerView Instance { get; private set; }
        /// <summary>
        /// Shorthand for the session singleton. It may be null, which Update checks before any
        /// linked-only step reads it.
        /// </summary>
        private CoopSession S => CoopSession.Instance;

        private GameObject _avatar;
        private TextMeshPro _label;
        private Transform _head;
        /// <summary>
        /// _bodyMat is the base that every tinted avatar material is copied from. _skinMat is a
        /// separate copy so hands and face can take the skin colour. _eyeMat is unlit whenever the
        /// "Unlit/Color" shader can be found.
        /// </summary>
        private Material _bodyMat, _eyeMat, _skinMat;
        /// <summary>
        /// Each block or primitive renderer created for the avatar is appended here. The
        /// config-change handler and the failed-skeleton path clear it along with the avatar.
        /// </summary>
        private readonly List<Renderer> _bodyParts = new List<Renderer>();
        /// <summary>
        /// The colours last pushed into the materials. UpdateAvatar compares them every frame, so
        /// TintBody runs only when the configured colours differ.
        /// </summary>
        private Color _bodyColorApplied, _skinApplied;
        /// <summary>
        /// Area names that have already logged an exception. LogOnce uses this so each failing area
        /// reports only its first error instead of one per frame.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>();
        /// <summary>
        /// Screen names already logged on first send and on first receive, so each stream is
        /// announced once per direction.
        /// </summary>
        private readonly HashSet<string> _loggedSend = new HashSet<string>(), _loggedRecv = new HashSet<string>();
        /// <summary>
        /// One decode texture per incoming screen name, created on first use and reused for every
        /// later frame of that screen.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _incoming = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Looked up by reflection in FindImageApi. Each stays null when its lookup fails, which
        /// turns off sending or receiving screen frames.
        /// </summary>
        private static MethodInfo _encodeJpg, _loadImage;
        private static bool _imageApiLooked;
        /// <summary>
        /// Unscaled time before which StreamScreen sends nothing. It is advanced by a share of the
        /// frame interval on each step.
        /// </summary>
        private float _nextFrame;
        /// <summary>
        /// CPU-side texture that screen frames are read back into. It is recreated only when the
        /// clamped width or height changes.
        /// </summary>
        private Texture2D _readback;
        private int _screenIndex; // stream one screen per frame, round-robin
        /// <summary>
        /// Upper bound on a received frame's declared byte count. It is checked before the bytes
        /// are read, so a bad length never allocates a huge array.
        /// </summary>
        private const int MaxFrameBytes = 1024 * 1024;

        /// <summary>
        /// When the next charm scan may run, paced by charmCheckSeconds.
        /// </summary>
        private float _nextCharmCheck;
        /// <summary>
        /// Hash of the last charm list sent. OnLinked zeroes it so the next scan sends even when
        /// nothing changed.
        /// </summary>
        private int _lastCharmsHash;
        /// <summary>
        /// Time after which the charm list is sent again even when its hash is unchanged.
        /// </summary>
        private float _nextCharmResend;

        /// <summary>
        /// Material cache shared by all instances, keyed by material name and filled from every
        /// loaded material by FindMaterial.
        /// </summary>
        private static Dictionary<string, Material> _materials;
        private GameObject _charmsHolder;
        private bool _loggedShift;
        /// <summary>
        /// Names that have already caused a cache rescan. An unknown name therefore triggers at
        /// most one rescan of all loaded materials.
        /// </summary>
        private static readonly HashSet<string> _missing = new HashSet<string>();
        private bool _loggedCharms;
        /// <summary>
        /// Offline mirroring samples our skeleton charms no more often than this time allows, every
        /// half second.
        /// </summary>
        private float _nextOffline;
        /// <summary>
        /// "identifier|foil" key of the card last sent. It is null after OnLinked, which forces the
        /// next check to send.
        /// </summary>
        private string _lastCardKey;
        private float _nextCardCheck, _nextCardResend;
        private GameObject _cardHolder;
        private Material _cardMaterial;
        private string _shownCardKey;
        /// <summary>
        /// Start of the current one-second window used to cap card rebuilds, and how many rebuilds
        /// that window has seen.
        /// </summary>
        private float _cardBuildWindow;
        private int _cardBuilds;
        /// <summary>
        /// Update's mismatch check rebuilds whenever this differs from RoomLayout.BuildId. SetItems
        /// sets it to -1 to ask for a deferred rebuild.
        /// </summary>
        private int _charmsBuiltFor = -1; // RoomLayout.BuildId the charms were built against
        /// <summary>
        /// Starts well in the past so the first charm build is not held back by the 0.25-second
        /// debounce.
        /// </summary>
        private float _lastCharmsBuild = -10f;
        /// <summary>
        /// The latest charm list from the partner, or from our own skeleton charms when offline. It
        /// is null until SetItems first runs, and Update builds nothing while it is null.
        /// </summary>
        private List<CharmItem> _items;
        /// <summary>
        /// Hash of _items. SetItems uses it to skip a rebuild when an identical list arrives for an
        /// unchanged layout.
        /// </summary>
        private int _itemsSig;

        /// <summary>
        /// One charm as received or sampled: its identifier, the world pose of its visual
        /// transform, and per-child active flags and per-renderer material names. The flags and
        /// names are indexed in GetComponentsInChildren order, so ApplyLook can match them against
        /// a fresh copy of the same model.
        /// </summary>
        private struct CharmItem
        {
            public PowerupScript.Identifier id;
            public Vector3 pos;
            public Quaternion rot;
            public Vector3 scale;
            public bool[] active;    // per child-transform activeSelf
            public string[][] mats;  // per renderer, material name per slot

            /// <summary>
            /// Lets a six-element tuple, in field order, be assigned directly to a CharmItem.
            /// </summary>
            public static implicit operator CharmItem((PowerupScript.Identifier, Vector3, Quaternion, Vector3, bool[], string[][]) t)
            {
                return new CharmItem { id = t.Item1, pos = t.Item2, rot = t.Item3, scale = t.Item4, active = t.Item5, mats = t.Item6 };
            }
        }

        private void Awake()
        {
            Instance = this;
            // On any config change the avatar object is destroyed and its references cleared, so
            // UpdateAvatar builds it again with the new style and sizes the next time it should
            // show.
            Plugin.Cfg.Changed += () =>
            {
                if (_avatar != null) Destroy(_avatar);
                _avatar = null; _label = null;
                _bodyParts.Clear();
            };
        }

        /// <summary>
        /// Called when a link is made. Clearing both keys makes the next charm scan and card check
        /// send even though nothing changed, so the new partner receives current state. Both still
        /// wait for their timers.
        /// </summary>
        public void OnLinked()
        {
            _lastCharmsHash = 0; _lastCardKey = null;
        }

        private void Update()
        {
            // The room layout can rebuild without us. Rebuild the charms against the new layout, but give
            // the game's own rebuild a moment to settle first.
            if (_items != null && RoomLayout.PartnerHalf != null && _charmsBuiltFor != RoomLayout.BuildId
                && Time.unscaledTime - _lastCharmsBuild >= 0.25f)
            { try { _lastCharmsBuild = Time.unscaledTime; BuildCharms(); } catch (Exception e) { LogOnce("charms rebuild", e); } }
            // Runs before the link check because the offline mirror of our own skeleton charms
            // lives in the same _charmsHolder and needs the same shop-view hiding.
            try { HideSeamCharms(); } catch (Exception e) { LogOnce("seam charms", e); }
            // Not linked: the avatar is hidden but kept for reuse, and the charm area shows our
            // own skeleton charms through UpdateOffline.
            if (S == null || !S.IsLinked)
            {
                if (_avatar != null) _avatar.SetActive(false);
                try { UpdateOffline(); } catch (Exception e) { LogOnce("offline charms", e); }
                return;
            }
            // The card is sent first, then the avatar is posed, a screen is streamed and the
            // charms are sent. Each step has its own try, so an exception in one does not stop the
            // others in this frame.
            try { SendCardIfChanged(); } catch (Exception e) { LogOnce("card", e); }
            try { UpdateAvatar(); } catch (Exception e) { LogOnce("avatar", e); }
            try { StreamScreen(); } catch (Exception e) { LogOnce("screen", e); }
            try { SendCharmsIfChanged(); } catch (Exception e) { LogOnce("charms", e); }
            try
            {
                // Retry path for a charm list that never got a holder, for example because
                // BuildCharms returned early when the list arrived outside a run or before the
                // partner half existed. It tries every 30th frame while we are in a run.
                if (_charmsHolder == null && _items != null && CoopSession.LocalInRun && Time.frameCount % 30 == 0)
                    BuildCharms();
            }
            catch (Exception e) { LogOnce("charms rebuild", e); }
        }

        /// <summary>
        /// The first exception per area name goes to the error log with its full stack. Repeats of
        /// that area are silently dropped for the rest of the session.
        /// </summary>
        private void LogOnce(string what, Exception e) { if (_logged.Add(what)) Plugin.Log.LogError($"PartnerView {what}: {e}"); }

        // ---------- Partner avatar ----------

        private void UpdateAvatar()
        {
            // The avatar shows only when enabled in config, when both players are in a run, and
            // when a partner status arrived within the last 5 seconds. A partner who goes quiet
            // makes the avatar vanish without destroying it.
            bool show = Plugin.Cfg.avatar.show && CoopSession.LocalInRun && S.Partner.InRun
                        && Time.unscaledTime - S.Partner.LastStatusTime < 5f;
            // Built lazily on the first frame it should be visible, so nothing is created while
            // the avatar would stay hidden.
            if (_avatar == null)
            {
                if (!show) return;
                BuildAvatar();
            }
            _avatar.SetActive(show);
            if (!show) return;
            AvatarSettings a = Plugin.Cfg.avatar;

            // Anchored in the mirrored half, facing along the mirrored camera direction.
            Vector3 pos = RoomLayout.Reflect(S.Partner.CamPos);
            // Flipping the signs of y and z mirrors the rotation across a plane perpendicular to
            // the x axis, so a partner facing +x is shown facing -x, which matches the reflected
            // position.
            Quaternion submitted = S.Partner.CamRot;
            Quaternion aim = new Quaternion(submitted.x, -submitted.y, -submitted.z, submitted.w);
            // DeltaAngle maps the 0..360 Euler value into -180..180. For example, 350 becomes -10,
            // looking slightly up. The head later clamps this to -60..70.
            float pitch = Mathf.DeltaAngle(0, aim.eulerAngles.x); // -90 up, +90 down
            // The body turns only by yaw, so looking up or down tilts the head alone and never the
            // torso.
            float yawOnly = aim.eulerAngles.y;

            // A change to either the body or the skin colour retints both, since TintBody sets the
            // body and skin materials together.
            if (_bodyColorApplied != a.color || _skinApplied != a.skinColor) { TintBody(a.color); _bodyColorApplied = a.color; _skinApplied = a.skinColor; }
            if (_eyeMat.color != a.eyeColor) _eyeMat.color = a.eyeColor;
            // Frame-rate independent smoothing: k = 1 - e^(-dt * smoothing). With smoothing 10 and
            // dt 0.016, k is about 0.148, so roughly 15% of the remaining gap to the target pose
            // closes this frame. A smoothing of 0 gives k = 0 and the avatar does not move.
            float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * a.smoothing);
            _avatar.transform.position = Vector3.Lerp(_avatar.transform.position, pos, k);
            _avatar.transform.rotation = Quaternion.Slerp(_avatar.transform.rotation, Quaternion.Euler(0, yawOnly, 0), k);
            _head.localRotation = Quaternion.Slerp(_head.localRotation,
                Quaternion.Euler(Mathf.Clamp(pitch, -60f, 70f), 0, 0), k);

            if (_label != null)
            {
                _label.gameObject.SetActive(a.showName);
                if (_label.text != S.Partner.Name) _label.text = S.Partner.Name;
                _label.color = a.nameColor;
                // Scaled against a 0.05 reference size. A nameSize of 0.05 gives scale 1, and 0.1
                // gives scale 2.
                _label.transform.localScale = Vector3.one * (a.nameSize / 0.05f);

                // Face the camera.
                Camera cam = CameraGame.firstInstance != null ? CameraGame.firstInstance.myCamera : Camera.main;
                // Points the label's forward axis from the camera through the label, so the text
                // faces the viewer from any side of the avatar.
                if (cam != null)
                    _label.transform.rotation = Quaternion.LookRotation(_label.transform.position - cam.transform.position);
            }
        }

        /// <summary>
        /// Sets both _Color and _BaseColor when present, so tinting works whichever shader the
        /// copied material uses. Skin always takes the configured skin colour, not the argument.
        /// </summary>
        private void TintBody(Color c)
        {
            if (_bodyMat == null) return;
            if (_bodyMat.HasProperty("_Color")) _bodyMat.SetColor("_Color", c);
            if (_bodyMat.HasProperty("_BaseColor")) _bodyMat.SetColor("_BaseColor", c);
            Color skin = Plugin.Cfg.avatar.skinColor;
            if (_skinMat != null && _skinMat.HasProperty("_Color")) _skinMat.SetColor("_Color", skin);
            if (_skinMat != null && _skinMat.HasProperty("_BaseColor")) _skinMat.SetColor("_BaseColor", skin);
        }

        /// <summary>
        /// A copy of the slot machine's lit material (or Standard as a fallback) with its emission switched
        /// off and a procedural grime texture.
        /// </summary>
        private static Material GameLitMaterial()
        {
            // Any exception while reaching into the slot machine leaves src null, which falls
            // through to the Standard shader branch below.
            Material src = null;
            try
            {
                if (SlotMachineScript.instance != null && SlotMachineScript.instance.meshRendererSlotMachine != null)
                    src = SlotMachineScript.instance.meshRendererSlotMachine.sharedMaterial;
            }
            catch { src = null; }

            Material m;
            // A new Material built from the source is a copy, so the edits below never change the
            // slot machine's own material.
            if (src != null) { m = new Material(src); m.name = "Coop Avatar"; }
            else { m = new Material(Shader.Find("Standard") ?? Shader.Find("Unlit/Texture")); m.name = "Coop Avatar"; }

            // Both property names are tried because different shaders expose emission under
            // different names. Absent names are skipped.
            foreach (string p in new[] { "_EmissionColor", "_Emission" })
                if (m.HasProperty(p)) m.SetColor(p, Color.black);
            // Replaces whatever main texture the copy carried with the procedural grime, so both
            // shader branches end with the same surface.
            m.mainTexture = GrimeTexture();
            return m;
        }

        private static Texture2D GrimeTexture()
        {
            // A 32x32 point-filtered, repeating tile, so the grime stays blocky and tiles over
            // every block.
            const int n = 32;
            var tex = new Texture2D(n, n, TextureFormat.RGB24, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, name = "Coop Avatar Grime" };
            // Fixed seed, so every avatar built gets the identical pattern.
            var rnd = new System.Random(1234);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Base brightness falls in 0.62 to 1.0. About 6% of pixels drop to 45% of
                    // that, and the bottom four rows plus about half the pixels in every 11th
                    // column drop to 75%. Blue is kept at 0.9 of the value for a warm tint.
                    float g = 0.62f + (float)rnd.NextDouble() * 0.38f;        // brightness, light dust
                    if (rnd.NextDouble() < 0.06) g *= 0.45f;                  // occasional dirt speck
                    if (y < 4 || (x % 11 == 0 && rnd.NextDouble() < 0.5)) g *= 0.75f; // a smear of grime
                    px[y * n + x] = new Color(g, g * 0.97f, g * 0.9f);
                }
            tex.SetPixels(px);
            // Uploads without mipmaps and keeps the texture readable on the CPU.
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Style dispatch: "capsule" has its own unlit build. Every other style first creates the
        /// lit materials, then tries "skeleton", then "suit", and uses plain blocks when neither
        /// applies or the skeleton fails.
        /// </summary>
        private void BuildAvatar()
        {
            if (string.Equals(Plugin.Cfg.avatar.style, "capsule", StringComparison.OrdinalIgnoreCase))
            { BuildCapsule(); return; }
            _avatar = new GameObject("Coop Partner Avatar");
            _bodyMat = GameLitMaterial();
            // The skin material starts as a copy of the body material, and TintBody then recolours
            // the two separately.
            _skinMat = new Material(_bodyMat) { name = "Coop Avatar Skin" };
            TintBody(Plugin.Cfg.avatar.color);
            _bodyColorApplied = Plugin.Cfg.avatar.color;
            var unlit = Shader.Find("Unlit/Color");
            // Without the unlit shader, the eyes reuse a copy of the lit body material instead.
            _eyeMat = unlit != null ? new Material(unlit) : new Material(_bodyMat);
            _eyeMat.color = Plugin.Cfg.avatar.eyeColor;

            Transform root = _avatar.transform;

            // "skeleton" builds from the game's own skeleton models and falls back to blocks when that fails.
            bool built = false;
            if (string.Equals(Plugin.Cfg.avatar.style, "skeleton", StringComparison.OrdinalIgnoreCase))
            {
                try { built = TryBuildSkeleton(root); }
                catch (Exception e) { Plugin.Log.LogWarning("Skeleton avatar failed, using blocks: " + e.Message); }
                // A failed skeleton leaves a fresh, empty avatar root, and the parts list is
                // emptied, so the block body below starts clean.
                if (!built) { Destroy(_avatar); _avatar = new GameObject("Coop Partner Avatar"); root = _avatar.transform; _bodyParts.Clear(); }
            }
            // The skeleton build already set _head, so only the name label is still needed.
            if (built) { BuildLabel(root); return; }

            if (string.Equals(Plugin.Cfg.avatar.style, "suit", StringComparison.OrdinalIgnoreCase))
                { BuildSuit(root); BuildLabel(root); return; }

            // The body pivot sits at the waist with a 14-degree forward lean, and every body block
            // is placed in its space. The head hangs from the root instead, so head pitch never
            // moves the torso.
            Transform body = new GameObject("Body").transform;
            body.SetParent(root, false);
            body.localPosition = new Vector3(0, -0.55f, -0.45f);
            body.localRotation = Quaternion.Euler(14f, 0f, 0f);

            // Torso, shoulders and neck.
            Block(body, new Vector3(0, -0.65f, 0), new Vector3(0.95f, 1.15f, 0.55f), Quaternion.identity);
            Block(body, new Vector3(0, -0.02f, 0.02f), new Vector3(1.05f, 0.22f, 0.6f), Quaternion.identity);
            Block(body, new Vector3(0, 0.15f, 0.05f), new Vector3(0.26f, 0.2f, 0.26f), Quaternion.identity);     // neck

            // Arms, slightly forward, with bare hands.
            foreach (float side in new[] { -1f, 1f })
            {
                Block(body, new Vector3(0.60f * side, -0.375f, 0.225f), new Vector3(0.24f, 0.68f, 0.24f), Quaternion.Euler(-32f, 0, 0));
                Block(body, new Vector3(0.57f * side, -0.685f, 0.69f), new Vector3(0.21f, 0.21f, 0.64f), Quaternion.Euler(7f, 0, 0));
                // Hands use the skin material, so they follow skinColor rather than the body
                // colour.
                Block(body, new Vector3(0.54f * side, -0.73f, 1.06f), new Vector3(0.19f, 0.12f, 0.2f), Quaternion.identity, _skinMat);
            }
            // Legs, slightly apart.
            foreach (float side in new[] { -1f, 1f })
            {
                Block(body, new Vector3(0.24f * side, -1.35f, 0.45f), new Vector3(0.32f, 0.30f, 0.95f), Quaternion.identity);
                Block(body, new Vector3(0.24f * side, -1.95f, 0.85f), new Vector3(0.28f, 1.10f, 0.28f), Quaternion.identity);
            }

            // Head, anchored at the neck joint, with a crown and two glowing eyes.
            _head = new GameObject("Head").transform;
            // The head is parented to the root, not the body. The pitch set in UpdateAvatar
            // therefore turns only the head around this neck-joint position.
            _head.SetParent(root, false);
            _head.localPosition = new Vector3(0, -0.1f, -0.3f);
            // The main head block and the jaw block below it use the skin material.
            Block(_head, new Vector3(0, 0.05f, 0), new Vector3(0.52f, 0.62f, 0.56f), Quaternion.identity, _skinMat);
            Block(_head, new Vector3(0, -0.2f, 0.18f), new Vector3(0.40f, 0.16f, 0.28f), Quaternion.identity, _skinMat);
            Block(_head, new Vector3(0, 0.38f, -0.02f), new Vector3(0.56f, 0.10f, 0.6f), Quaternion.identity);                  // crown
            foreach (float side in new[] { -1f, 1f })
            {
                // The head block is 0.56 deep and centred at z 0, so its face is at z 0.28. Eyes
                // at z 0.285 with a depth of 0.02 stick slightly out of the face and stay visible.
                Block(_head, new Vector3(0.12f * side, 0.10f, 0.285f), new Vector3(0.1f, 0.06f, 0.02f), Quaternion.identity, _eyeMat);
            }
            BuildLabel(root);
        }

        /// <summary>
        /// The name label floats above the head and is parented to the avatar root, so it follows
        /// the body's position and yaw.
        /// </summary>
        private void BuildLabel(Transform root)
        {
            var labelGo = new GameObject("Name");
            labelGo.transform.SetParent(root, false);
            labelGo.transform.localPosition = new Vector3(0, 0.55f, -0.3f);   // just above the head
            _label = labelGo.AddComponent<TextMeshPro>();
            TextMeshPro donor = null;
            // A TextMeshPro created at runtime may have no usable font, so the first other
            // TextMeshPro in the scene with a font, inactive ones included, lends its font and
            // material.
            foreach (TextMeshPro o in FindObjectsByType<TextMeshPro>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (o != null && o != _label && o.font != null) { donor = o; break; }
            if (donor != null) { _label.font = donor.font; _label.fontSharedMaterial = donor.fontSharedMaterial; }
            _label.alignment = TextAlignmentOptions.Bottom;
            _label.fontSize = 3f;
            _label.enableWordWrapping = false;
            // A 6-unit wide rect with wrapping off keeps the name on one line.
            _label.rectTransform.sizeDelta = new Vector2(6f, 1f);
            _label.text = S.Partner.Name;
        }

        /// <summary>
        /// A body built from the game's own skeleton charm models: a block spine, ribs and pelvis, the arm and
        /// leg models jointed onto the body, and the skull sized and centred on the head.
        /// </summary>
        private bool TryBuildSkeleton(Transform root)
        {
            // Returns the charm's mesh holder, or null when the charm or its mesh holder is not
            // available.
            GameObject Model(PowerupScript.Identifier id)
            {
                PowerupScript ps = PowerupScript.GetPowerup_Quick(id);
                return ps != null && ps.meshHolder != null ? ps.meshHolder : null;
            }
            AvatarSettings a = Plugin.Cfg.avatar;
            GameObject skull = Model(PowerupScript.Identifier.Charm_1_Skull);
            GameObject upArmModel = Model(PowerupScript.Identifier.Charm_2_Arms);
            GameObject lowArmModel = Model(PowerupScript.Identifier.Charm_3_Arms);
            GameObject upLegModel = Model(PowerupScript.Identifier.Charm_4_Legs);
            GameObject lowLegModel = Model(PowerupScript.Identifier.Charm_5_Legs);
            // All five models must be present. Returning false here happens before anything is
            // created, so the caller has nothing of the skeleton to clean up.
            if (skull == null || upArmModel == null || lowArmModel == null || upLegModel == null || lowLegModel == null) return false;

            var holder = new GameObject("Skeleton"); holder.SetActive(false); // build inert until finished
            holder.transform.SetParent(root, false);
            // The bone material is one more copy of the body material, recoloured with boneColor.
            var bone = new Material(_bodyMat) { name = "Coop Avatar Bone" };
            Color boneColor = Plugin.Cfg.avatar.boneColor;
            if (bone.HasProperty("_Color")) bone.SetColor("_Color", boneColor);
            if (bone.HasProperty("_BaseColor")) bone.SetColor("_BaseColor", boneColor);

            Transform body = new GameObject("Body").transform;
            body.SetParent(holder.transform, false);
            body.localPosition = new Vector3(0, -0.55f, -0.45f);
            body.localRotation = Quaternion.Euler(14f, 0, 0);

            // Spine and ribcage in plain blocks.
            for (int s = 0; s < 8; s++)
                Block(body, new Vector3(0, 0.39f - 0.22f * s, -0.18f), new Vector3(0.13f, 0.15f, 0.13f),
                      Quaternion.identity, bone);
            // A wide, thin bar across the top of the chest at shoulder height.
            Block(body, new Vector3(0, -0.08f, 0), new Vector3(1.0f, 0.07f, 0.09f), Quaternion.identity, bone);
            for (int rib = 0; rib < 4; rib++)
            {
                // The rib width peaks near rib index 1.2. Rib 0 is 0.648 wide, rib 1 is 0.708, rib
                // 2 is 0.672 and rib 3 is 0.612.
                float h = 0.72f - 0.06f * Mathf.Abs(rib - 1.2f);
                Block(body, new Vector3(0, -0.30f - 0.17f * rib, 0.02f), new Vector3(h, 0.05f, 0.05f),
                      Quaternion.identity, bone);
                // A short piece at each end of every rib reaching backward, so each rib reads as a
                // hoop rather than a flat bar.
                foreach (float side in new[] { -1f, 1f })
                    Block(body, new Vector3(side * h * 0.5f, -0.30f - 0.17f * rib, -0.09f),
                          new Vector3(0.05f, 0.05f, 0.25f), Quaternion.identity, bone);
            }
            Block(body, new Vector3(0, -1.3f, -0.08f), new Vector3(0.58f, 0.20f, 0.30f), Quaternion.identity, bone); // pelvis

            // Arms from the shoulders, legs from the hips.
            Limb(upArmModel, body, new Vector3(-0.5f, -0.12f, 0.02f), new Vector3(-0.48f, -0.72f, 1.02f), a.armLength);
            Limb(lowArmModel, body, new Vector3(0.5f, -0.12f, 0.02f), new Vector3(0.48f, -0.72f, 1.02f), a.armLength);
            Limb(upLegModel, body, new Vector3(-0.2f, -1.36f, 0), new Vector3(-0.24f, -2.55f, 0.95f), a.legLength);
            Limb(lowLegModel, body, new Vector3(0.2f, -1.36f, 0), new Vector3(0.24f, -2.55f, 0.95f), a.legLength);

            _head = new GameObject("Head").transform;
            _head.SetParent(holder.transform, false);
            _head.localPosition = new Vector3(0, -0.1f, -0.3f);
            Transform skel = new GameObject("Skull").transform;
            skel.SetParent(_head, false);
            // The skull's yaw comes from config, so a model whose mesh faces another way can be
            // turned to face forward.
            skel.localRotation = Quaternion.Euler(0, a.skullYaw, 0); // face forward
            Transform model = Instantiate(skull, skel, false).transform;
            model.gameObject.SetActive(true);
            model.localPosition = Vector3.zero; model.localRotation = Quaternion.identity; model.localScale = Vector3.one;
            // The bounds are measured at unit scale with identity rotation, so they are in skel
            // space. For example, a longest side of 0.5 with a skullSize of 0.6 gives scale 1.2,
            // and offsetting by -center * 1.2 puts the bounds centre on the head pivot.
            Bounds b = LocalBounds(skel, model);
            float longest = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            // A model with no measurable size cannot be scaled. The whole holder is discarded and
            // the caller falls back to the block avatar.
            if (longest < 0.0001f) { Destroy(holder); return false; }
            float scale = a.skullSize / longest;
            model.localScale = Vector3.one * scale;
            model.localPosition = -b.center * scale; // center it
            // The eyes sit at z = skullSize * 0.36, for example 0.216 for a skull size of 0.6,
            // which places them slightly in front of the centred skull's mid-depth.
            foreach (float side in new[] { -1f, 1f })
                Block(_head, new Vector3(0.1f * side, 0.04f, a.skullSize * 0.36f),
                      new Vector3(0.06f, 0.05f, 0.02f), Quaternion.identity, _eyeMat);

            // Borrowed models are purely visual: no colliders, no shadows.
            VisualCopy.MakeInert(holder, noShadows: false, readable: false);
            // Colliders are removed from every part, inactive ones included, and shadow casting is
            // turned off on every renderer.
            foreach (Collider co in holder.GetComponentsInChildren<Collider>(true)) Destroy(co);
            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.Off;
            holder.SetActive(true);
            Plugin.Log.LogInfo("PartnerView: partner avatar built from the game's skeleton pieces.");
            return true;
        }

        /// <summary>
        /// A game skeleton model jointed at 'joint' and reaching to 'end' (both in body space). The limb is
        /// oriented along its own mesh axis, sized to the configured reach, and shifted onto the joint.
        /// </summary>
        private void Limb(GameObject model, Transform parent, Vector3 joint, Vector3 end, float lengthScale)
        {
            // An empty pivot at the joint holds the copy. The copy starts at identity so its
            // bounds are measured in pivot space before being turned and scaled.
            Transform pivot = new GameObject(model.name + " (partner)").transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = joint;
            Transform m = Instantiate(model, pivot, false).transform;
            m.gameObject.SetActive(true);
            m.localPosition = Vector3.zero; m.localRotation = Quaternion.identity; m.localScale = Vector3.one;

            Bounds b = LocalBounds(pivot, m);
            // The longest bounds side is taken as the limb's length axis. Ties go to x first, then
            // y.
            Vector3 axis = b.size.x >= b.size.y && b.size.x >= b.size.z ? Vector3.right
                         : b.size.y >= b.size.z ? Vector3.up : Vector3.forward;
            // The limb's length along that axis, before scaling.
            float along = Vector3.Dot(b.size, axis);
            if (along < 0.0001f) return;
            // joinSide points from the centre toward the side where the vertices lie on average.
            // That side is turned toward the limb's end, and the opposite face is seated on the
            // joint.
            Vector3 joinSide = VertexBias(pivot, m, b.center, axis) >= 0 ? axis : -axis;
            Vector3 dir = end - joint;
            // Scales the limb to the joint-to-end distance times lengthScale. The left arm's
            // offset is (0.02, -0.6, 1.0), about 1.17 long, so a model 0.5 long at lengthScale 1
            // gets scale 2.34.
            float scale = dir.magnitude * lengthScale / along;
            Quaternion rot = Quaternion.FromToRotation(joinSide, dir.normalized);
            m.localRotation = rot;
            m.localScale = Vector3.one * scale;
            // The centre of the face opposite joinSide. For bounds spanning x 0..1 with joinSide
            // +x, this is x 0 with the bounds' y and z centre kept.
            Vector3 jointCenter = b.center - joinSide * (along * 0.5f);
            // Applies the same scale-then-rotate order as the child transform and negates the
            // result, so the joint face lands exactly on the pivot origin.
            m.localPosition = -(rot * (jointCenter * scale));
        }

        /// <summary>A model's mesh bounds expressed in 'space' local coordinates.</summary>
        private static Bounds LocalBounds(Transform space, Transform model)
        {
            // Without any mesh the result stays an empty Bounds at the origin. Callers treat a
            // near-zero size as failure.
            bool any = false;
            Bounds result = new Bounds();
            foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds mb = f.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the minus or plus extent on x, y and z, covering
                    // all eight corners of each mesh's own bounds.
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner goes from mesh space to world space and then into 'space', so
                    // child offsets, rotations and scales inside the model are included.
                    Vector3 p = space.InverseTransformPoint(f.transform.TransformPoint(corner));
                    if (!any) { result = new Bounds(p, Vector3.zero); any = true; }
                    else result.Encapsulate(p);
                }
            }
            return result;
        }

        /// <summary>
        /// Where the model's mass lies along a direction relative to its centre: the mean vertex projection
        /// of its readable meshes (1 when none are readable).
        /// </summary>
        private static float VertexBias(Transform space, Transform model, Vector3 center, Vector3 axis)
        {
            float sum = 0; int n = 0;
            foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh m = f.sharedMesh;
                // Meshes not readable on the CPU are skipped, since their vertex arrays cannot be
                // read here.
                if (m == null || !m.isReadable) continue;
                Vector3[] verts = m.vertices;
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 p = space.InverseTransformPoint(f.transform.TransformPoint(verts[i]));
                    sum += Vector3.Dot(p - center, axis); n++;
                }
            }
            // With no readable vertices the bias is 1, so Limb defaults joinSide to the positive
            // axis.
            return n > 0 ? sum / n : 1f;
        }

        /// <summary>
        /// The capsule style uses unlit materials only. The skin copy takes the body colour, and
        /// the applied colours are recorded so UpdateAvatar does not retint at once.
        /// </summary>
        private void BuildCapsule()
        {
            _avatar = new GameObject("Coop Partner Avatar");
            AvatarSettings a = Plugin.Cfg.avatar;
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            _bodyMat = new Material(shader) { name = "Coop Avatar", color = a.color };
            _skinMat = new Material(_bodyMat) { name = "Coop Avatar Skin", color = a.color };
            _eyeMat = new Material(shader) { name = "Coop Avatar Eyes", color = a.eyeColor };
            _bodyColorApplied = a.color; _skinApplied = a.skinColor;

            Transform root = _avatar.transform;

            // "capsule" style: a capsule body and a sphere head.
            Prim(PrimitiveType.Capsule, root, new Vector3(0, -1.7f, -0.35f), new Vector3(0.9f, 1.1f, 0.9f), _bodyMat);

            // The sphere itself is the head, so the pitch rotation in UpdateAvatar turns the
            // sphere and the two eye cubes parented to it.
            _head = Prim(PrimitiveType.Sphere, root, new Vector3(0, -0.1f, -0.35f), Vector3.one * 0.6f, _bodyMat);
            // Two eyes on the face.
            Prim(PrimitiveType.Cube, _head, new Vector3(-0.22f, 0.1f, 0.42f), new Vector3(0.2f, 0.12f, 0.1f), _eyeMat);
            Prim(PrimitiveType.Cube, _head, new Vector3(0.22f, 0.1f, 0.42f), new Vector3(0.2f, 0.12f, 0.1f), _eyeMat);

            BuildLabel(root);
        }

        private Transform Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            // Primitives come with a collider, and it is removed so the avatar never blocks
            // anything.
            Destroy(g.GetComponent<Collider>()); // cosmetic, and avoids blocking anything
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            Renderer r = g.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            // Recorded with the other avatar renderers so a rebuild clears them together.
            _bodyParts.Add(r);
            return g.transform;
        }


        // ---------- Partner avatar (suit style) ----------

        /// <summary>
        /// A suited partner: the slot-machine material tinted per part, straps, buckles, pockets with hazard
        /// bands, and a helmeted head with a visor and two eyes.
        /// </summary>
        private void BuildSuit(Transform root)
        {
            // Each tint is a copy of _bodyMat, so it keeps the slot machine's shader and the grime
            // texture and changes only the colour.
            Material Tint(string name, Color c)
            {
                var mm = new Material(_bodyMat) { name = "Coop Avatar " + name };
                if (mm.HasProperty("_Color")) mm.SetColor("_Color", c);
                if (mm.HasProperty("_BaseColor")) mm.SetColor("_BaseColor", c);
                return mm;
            }
            AvatarSettings s = Plugin.Cfg.avatar;
            var mats = new Dictionary<string, Material>
            {
                ["suit"] = _bodyMat,
                ["eye"] = _eyeMat,
                ["strap"] = Tint("Strap", s.strapColor),
                ["metal"] = Tint("Metal", s.metalColor),
                ["dark"] = Tint("Dark", s.darkColor),
                ["visor"] = Tint("Visor", s.visorColor),
            };
            // The hazard stripes come from their own texture, tinted white so the texture's
            // colours show unchanged.
            var hazard = Tint("Hazard", Color.white);   // tinted white so the texture's own colours show
            hazard.mainTexture = HazardTexture();
            mats["hazard"] = hazard;

            Transform body = new GameObject("Body").transform;
            body.SetParent(root, false);
            // Same waist joint and forward lean as the block body, so suit parts line up with the
            // same head position.
            body.localPosition = new Vector3(0, -0.55f, -0.45f);   // joint at the waist
            body.localRotation = Quaternion.Euler(14f, 0f, 0f);     // slight forward lean

            _head = new GameObject("Head").transform;
            _head.SetParent(root, false);
            _head.localPosition = new Vector3(0, -0.1f, -0.3f);     // joint at the neck

            //              parent  cyl    pos                            scale                       rot                 mat
            var parts = new[]
            {
                // Torso.
                ("body", false, new Vector3(0, -0.62f, 0),     new Vector3(1.00f, 1.10f, 0.64f), new Vector3(0, 0, 0),    "suit"), // chest
                ("body", false, new Vector3(0, -0.62f, 0),     new Vector3(0.90f, 1.00f, 0.70f), new Vector3(0, 0, 0),    "suit"), // waist
                ("body", false, new Vector3(0, -0.02f, 0),     new Vector3(0.74f, 0.14f, 0.58f), new Vector3(0, 0, 0),    "metal"), // neck
                ("body", false, new Vector3(-0.55f, -0.12f, 0),new Vector3(0.36f, 0.32f, 0.56f), new Vector3(0, 0, 0),    "suit"), // shoulder R
                ("body", false, new Vector3(0.55f, -0.12f, 0), new Vector3(0.36f, 0.32f, 0.56f), new Vector3(0, 0, 0),    "suit"), // shoulder L
                // Belt, hip band, buckles and chest and back straps.
                ("body", false, new Vector3(0, -0.32f, 0),     new Vector3(1.04f, 0.08f, 0.74f), new Vector3(0, 0, 0),    "strap"), // belt
                ("body", false, new Vector3(0, -1.12f, 0),     new Vector3(1.04f, 0.12f, 0.74f), new Vector3(0, 0, 0),    "strap"), // hip
                ("body", false, new Vector3(0, -0.32f, 0.37f), new Vector3(0.18f, 0.13f, 0.04f), new Vector3(0, 0, 0),    "metal"), // front buckle
                ("body", false, new Vector3(0, -1.12f, 0.37f), new Vector3(0.20f, 0.15f, 0.04f), new Vector3(0, 0, 0),    "metal"), // hip buckle
                ("body", false, new Vector3(-0.26f, -0.62f, 0.355f), new Vector3(0.08f, 1.0f, 0.02f), new Vector3(0, 0, 0), "strap"), // chest strap L
                ("body", false, new Vector3(-0.26f, -0.55f, -0.355f), new Vector3(0.08f, 0.95f, 0.02f), new Vector3(0, 0, 0), "strap"), // back strap L
                ("body", false, new Vector3(0.26f, -0.62f, 0.355f), new Vector3(0.08f, 1.0f, 0.02f), new Vector3(0, 0, 0), "strap"), // chest strap R
                ("body", false, new Vector3(0.26f, -0.55f, -0.355f), new Vector3(0.08f, 0.95f, 0.02f), new Vector3(0, 0, 0), "strap"), // back strap R
                // Two cylindrical canisters on the back, each with a cap and a hazard band.
                ("body", true, new Vector3(-0.21f, -0.55f, -0.56f), new Vector3(0.32f, 0.44f, 0.32f), new Vector3(0, 0, 0), "metal"),
                ("body", true, new Vector3(-0.21f, -0.05f, -0.56f), new Vector3(0.16f, 0.07f, 0.16f), new Vector3(0, 0, 0), "dark"),
                ("body", true, new Vector3(-0.21f, -0.68f, -0.56f), new Vector3(0.34f, 0.08f, 0.34f), new Vector3(0, 0, 0), "hazard"),
                ("body", true, new Vector3(0.21f, -0.55f, -0.56f), new Vector3(0.32f, 0.44f, 0.32f), new Vector3(0, 0, 0), "metal"),
                ("body", true, new Vector3(0.21f, -0.05f, -0.56f), new Vector3(0.16f, 0.07f, 0.16f), new Vector3(0, 0, 0), "dark"),
                ("body", true, new Vector3(0.21f, -0.68f, -0.56f), new Vector3(0.34f, 0.08f, 0.34f), new Vector3(0, 0, 0), "hazard"),
                // Back clasp.
                ("body", false, new Vector3(0, 0.06f, -0.5f), new Vector3(0.36f, 0.06f, 0.06f), new Vector3(0, 0, 0), "dark"),
                // Arms: sleeve, forearm, hazard cuff and glove.
                ("body", false, new Vector3(-0.6f, -0.4f, 0.21f), new Vector3(0.30f, 0.72f, 0.30f), new Vector3(-32f, 0, 0), "suit"),
                ("body", false, new Vector3(-0.58f, -0.69f, 0.66f), new Vector3(0.27f, 0.27f, 0.66f), new Vector3(7f, 0, 0), "suit"),
                ("body", false, new Vector3(-0.57f, -0.71f, 0.86f), new Vector3(0.31f, 0.31f, 0.10f), new Vector3(7f, 0, 0), "hazard"),
                ("body", false, new Vector3(-0.55f, -0.74f, 1.06f), new Vector3(0.25f, 0.18f, 0.26f), new Vector3(0, 0, 0), "dark"),
                ("body", false, new Vector3(0.6f, -0.4f, 0.21f), new Vector3(0.30f, 0.72f, 0.30f), new Vector3(-32f, 0, 0), "suit"),
                ("body", false, new Vector3(0.58f, -0.69f, 0.66f), new Vector3(0.27f, 0.27f, 0.66f), new Vector3(7f, 0, 0), "suit"),
                ("body", false, new Vector3(0.57f, -0.71f, 0.86f), new Vector3(0.31f, 0.31f, 0.10f), new Vector3(7f, 0, 0), "hazard"),
                ("body", false, new Vector3(0.55f, -0.74f, 1.06f), new Vector3(0.25f, 0.18f, 0.26f), new Vector3(0, 0, 0), "dark"),
                // Legs: thigh, shin, strap and boot.
                ("body", false, new Vector3(-0.25f, -1.36f, 0.42f), new Vector3(0.38f, 0.36f, 0.98f), new Vector3(0, 0, 0), "suit"),
                ("body", false, new Vector3(-0.25f, -1.98f, 0.86f), new Vector3(0.34f, 1.10f, 0.34f), new Vector3(0, 0, 0), "suit"),
                ("body", false, new Vector3(-0.25f, -1.78f, 0.86f), new Vector3(0.37f, 0.10f, 0.37f), new Vector3(0, 0, 0), "strap"),
                ("body", false, new Vector3(-0.25f, -2.50f, 0.95f), new Vector3(0.38f, 0.22f, 0.52f), new Vector3(0, 0, 0), "dark"),
                ("body", false, new Vector3(0.25f, -1.36f, 0.42f), new Vector3(0.38f, 0.36f, 0.98f), new Vector3(0, 0, 0), "suit"),
                ("body", false, new Vector3(0.25f, -1.98f, 0.86f), new Vector3(0.34f, 1.10f, 0.34f), new Vector3(0, 0, 0), "suit"),
                ("body", false, new Vector3(0.25f, -1.78f, 0.86f), new Vector3(0.37f, 0.10f, 0.37f), new Vector3(0, 0, 0), "strap"),
                ("body", false, new Vector3(0.25f, -2.50f, 0.95f), new Vector3(0.38f, 0.22f, 0.52f), new Vector3(0, 0, 0), "dark"),
                // Head: helmet, faceplate, visor, eyes and ear pieces.
                ("head", false, new Vector3(0, 0.05f, 0),   new Vector3(0.66f, 0.60f, 0.66f), new Vector3(0, 0, 0), "suit"), // head
                ("head", false, new Vector3(0, 0.05f, 0),   new Vector3(0.74f, 0.46f, 0.54f), new Vector3(0, 0, 0), "suit"), // cheeks
                ("head", false, new Vector3(0, 0.05f, 0),   new Vector3(0.54f, 0.46f, 0.74f), new Vector3(0, 0, 0), "suit"), // ears
                ("head", false, new Vector3(0, 0.37f, 0),   new Vector3(0.50f, 0.08f, 0.50f), new Vector3(0, 0, 0), "suit"), // crown
                ("head", false, new Vector3(0, -0.15f, 0),  new Vector3(0.76f, 0.07f, 0.76f), new Vector3(0, 0, 0), "strap"), // jaw strap
                ("head", false, new Vector3(0, 0.07f, 0.36f), new Vector3(0.48f, 0.34f, 0.06f), new Vector3(0, 0, 0), "metal"), // faceplate
                ("head", false, new Vector3(0, 0.07f, 0.385f), new Vector3(0.38f, 0.24f, 0.03f), new Vector3(0, 0, 0), "visor"), // visor
                ("head", false, new Vector3(-0.09f, 0.08f, 0.401f), new Vector3(0.07f, 0.04f, 0.01f), new Vector3(0, 0, 0), "eye"), // eye slit L
                ("head", false, new Vector3(-0.38f, 0.05f, 0),  new Vector3(0.06f, 0.16f, 0.16f), new Vector3(0, 0, 0), "metal"), // earmuff L
                ("head", false, new Vector3(0.09f, 0.08f, 0.401f), new Vector3(0.07f, 0.04f, 0.01f), new Vector3(0, 0, 0), "eye"), // eye slit R
                ("head", false, new Vector3(0.38f, 0.05f, 0),   new Vector3(0.06f, 0.16f, 0.16f), new Vector3(0, 0, 0), "metal"), // earmuff R
            };
            // Each tuple holds a parent key, a cylinder flag, a position, a scale, Euler angles
            // and a material key. Any key other than "head" attaches to the body. Each material
            // key must exist in mats, or the indexer throws.
            foreach (var p in parts)
                Block(p.Item1 == "head" ? _head : body, p.Item3, p.Item4, Quaternion.Euler(p.Item5), mats[p.Item6], p.Item2);
        }

        /// <summary>Gold and charcoal hazard stripes as a small pixel texture with light grime.</summary>
        private static Texture2D HazardTexture()
        {
            // A 16-pixel tile with fixed seed 77, so the stripes and grime are identical on every
            // build and repeat seamlessly.
            const int n = 16;
            var tex = new Texture2D(n, n, TextureFormat.RGB24, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, name = "Coop Avatar Hazard" };
            var rnd = new System.Random(77);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float v = 0.75f + (float)rnd.NextDouble() * 0.25f; // light grime variation
                    // Integer division gives diagonal bands four pixels wide. Pixels where x + y
                    // is 0 to 3 are gold, 4 to 7 are charcoal, and so on. Sixteen is a multiple of
                    // the eight-pixel period, so the tile joins cleanly.
                    bool gold = ((x + y) / 4) % 2 == 0;
                    px[y * n + x] = gold
                        ? new Color(0.95f * v, 0.72f * v, 0.08f * v)   // deep gold stripe
                        : new Color(0.07f * v, 0.06f * v, 0.05f * v);  // charcoal stripe
                }
            tex.SetPixels(px);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Single block primitive, same defaults as Prim (cube or cylinder, collider destroyed) so the whole
        /// avatar stays cheap to render and never blocks anything.
        /// </summary>
        private Transform Block(Transform parent, Vector3 pos, Vector3 scale, Quaternion rot, Material mat = null, bool cylinder = false)
        {
            // Like Prim, but it takes a rotation and defaults to the body material when none is
            // given.
            GameObject g = GameObject.CreatePrimitive(cylinder ? PrimitiveType.Cylinder : PrimitiveType.Cube);
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = rot;
            g.transform.localScale = scale;
            Renderer r = g.GetComponent<Renderer>();
            r.sharedMaterial = mat ?? _bodyMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            _bodyParts.Add(r);
            return g.transform;
        }

        // ---------- Partner screen ----------

        private static void FindImageApi()
        {
            // The lookup runs once per process. Even a failed lookup is not retried, and the two
            // methods stay null.
            if (_imageApiLooked) return;
            _imageApiLooked = true;
            // The conversion methods live in a separate module; look them up by reflection.
            var t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            if (t == null) { Plugin.Log.LogWarning("PartnerView: ImageConversion not found; partner screen won't stream."); return; }
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                ParameterInfo[] pa = m.GetParameters();
                // Only the exact EncodeToJPG(Texture2D, int) and LoadImage(Texture2D, byte[])
                // overloads are accepted.
                if (m.Name == "EncodeToJPG" && pa.Length == 2 && pa[0].ParameterType == typeof(Texture2D) && pa[1].ParameterType == typeof(int)) _encodeJpg = m;
                if (m.Name == "LoadImage" && pa.Length == 2 && pa[0].ParameterType == typeof(Texture2D) && pa[1].ParameterType == typeof(byte[])) _loadImage = m;
            }
        }

        private void StreamScreen()
        {
            // Nothing streams when the rate is 0 or less, when either player is out of a run, or
            // before the next frame time.
            float rate = Plugin.Cfg.sync.screenFramesPerSecond;
            if (rate <= 0 || !CoopSession.LocalInRun || !S.Partner.InRun
                || Time.unscaledTime < _nextFrame) return;
            if (VisualCopy.PartnerScreens.Count == 0) return;   // nothing to show
            FindImageApi();
            // Without the encoder no frame can be produced, and the timer is left unchanged.
            if (_encodeJpg == null) return;

            // Round-robin over the partner screens, one per step.
            var keys = new List<Texture>(VisualCopy.PartnerScreens.Keys);
            // The index advances before use over a fresh list of the dictionary keys. If the
            // number of screens changes, the modulo keeps the index in range.
            _screenIndex = (_screenIndex + 1) % keys.Count;
            var rt = keys[_screenIndex] as RenderTexture;
            // The interval is shared between screens, so each screen gets about 'rate' frames per
            // second. For example, rate 10 with 2 screens sends one frame every 0.05 seconds,
            // alternating between them.
            _nextFrame = Time.unscaledTime + 1f / rate / keys.Count;
            // The timer has already moved on, so a missing or not-yet-created texture still uses
            // up its turn.
            if (rt == null || !rt.IsCreated()) return;

            int max = Plugin.Cfg.sync.screenMaxSize;
            // Each side is clamped on its own and Blit stretches to fit. A 1920x1080 texture with
            // a max of 512 is sent as 512x512.
            int w = Mathf.Min(rt.width, max), h = Mathf.Min(rt.height, max);
            if (_readback == null || _readback.width != w || _readback.height != h)
            {
                if (_readback != null) Destroy(_readback);
                _readback = new Texture2D(w, h, TextureFormat.RGB24, false);
            }
            // Copies into a temporary ARGB32 target so ReadPixels can read it. The previous active
            // target is restored and the temporary released right after.
            var temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(rt, temp);
            var prev = RenderTexture.active;
            RenderTexture.active = temp;
            _readback.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            _readback.Apply(false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(temp);
            // Encoded at the configured JPEG quality through the reflected method.
            byte[] jpg = (byte[])_encodeJpg.Invoke(null, new object[] { (Texture2D)_readback, Plugin.Cfg.sync.screenJpegQuality });
            if (_loggedSend.Add(rt.name))
                Plugin.Log.LogInfo($"PartnerView: streaming screen '{rt.name}' {w}x{h}, {jpg.Length} bytes per frame.");

            // Message layout: texture name, byte count, then the JPEG bytes. ReceiveScreen reads
            // them back in the same order.
            var (ms, wr) = Msg.Begin(MsgType.ScreenFrame);
            wr.Write(rt.name);
            wr.Write(jpg.Length);
            wr.Write(jpg);
            S.Send(ms, true);
        }

        public void ReceiveScreen(BinaryReader r)
        {
            string id = r.ReadString();
            int n = r.ReadInt32();
            // The declared length must be between 1 and MaxFrameBytes before any bytes are read.
            if (n <= 0 || n > MaxFrameBytes) return;
            byte[] jpg = r.ReadBytes(n);
            // The header is checked before decoding, so an image declaring a side larger than 2048
            // pixels is never decoded.
            if (!JpegSizeOk(jpg, 2048)) return;
            FindImageApi();
            if (_loadImage == null) return;

            // Find the screen texture this refers to among the local ones.
            RenderTexture target = null;
            // The incoming name is matched against the names of our local screen keys. The first
            // match decides which local render texture receives the frame.
            foreach (KeyValuePair<Texture, RenderTexture> kv in VisualCopy.PartnerScreens)
                if (kv.Key != null && kv.Key.name == id) { target = kv.Value; break; }
            if (_loggedRecv.Add(id))
                Plugin.Log.LogInfo($"PartnerView: first screen frame '{id}' ({jpg.Length} bytes), partner screen texture {(target != null ? "found" : "NOT found among " + string.Join(", ", System.Linq.Enumerable.Select(VisualCopy.PartnerScreens.Keys, k => k != null ? k.name : "null")))}.");
            // An unmatched frame is dropped before decoding, and it is logged only on the first
            // frame of that name.
            if (target == null) return; // no matching screen here; no need to decode

            // A 2x2 placeholder is created once per name. Each later frame for that name reuses
            // it.
            if (!_incoming.TryGetValue(id, out Texture2D tex) || tex == null)
                _incoming[id] = tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            _loadImage.Invoke(null, new object[] { tex, jpg });
            // Copies the decoded image into our render texture, which is what the partner-side
            // screen shows.
            Graphics.Blit(tex, target);
        }

        private static bool JpegSizeOk(byte[] d, int maxSide)
        {
            // A JPEG must open with the standard start-of-image bytes. Anything shorter than four
            // bytes is rejected.
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            // Walks the segments. Each one is 0xFF, a marker byte and a two-byte big-endian length
            // that counts the length bytes themselves. A segment at i 2 with length 16 puts the
            // next one at i 20. The loop bound keeps the frame fields read below inside the array.
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                // Extra 0xFF fill bytes between segments are stepped over one at a time.
                if (marker == 0xFF) { i++; continue; }
                int len = (d[i + 2] << 8) | d[i + 3];
                if (len < 2) return false;
                // Start-of-frame markers span C0 to CF, minus three codes in that range that are
                // other segment types.
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    // After the length and a precision byte, the frame header holds the height,
                    // then the width, each as two big-endian bytes. The first frame header decides
                    // the result.
                    int h = (d[i + 5] << 8) | d[i + 6], w = (d[i + 7] << 8) | d[i + 8];
                    return w > 0 && h > 0 && w <= maxSide && h <= maxSide;
                }
                i += 2 + len;
            }
            // No frame header within the data means the size cannot be checked, so the frame is
            // rejected.
            return false;
        }

        // ---------- Partner charms ----------

        private void SendCharmsIfChanged()
        {
            if (!CoopSession.LocalInRun || Time.unscaledTime < _nextCharmCheck) return;
            // The next scan is scheduled before anything else, so a scan that throws does not
            // rerun on every frame.
            _nextCharmCheck = Time.unscaledTime + Plugin.Cfg.sync.charmCheckSeconds;

            // Collect the charms we show: equipped normal and skeleton charms, the store's charms and the
            // drawers, each active one once.
            var list = new List<PowerupScript>();
            // Adds a charm once by reference, and only when it is active in the hierarchy. A charm
            // in several lists is sent once.
            void Add(PowerupScript p)
            {
                if (p != null && p.gameObject.activeInHierarchy && !list.Contains(p)) list.Add(p);
            }
            foreach (PowerupScript p in PowerupScript.list_EquippedNormal) Add(p);
            foreach (PowerupScript p in PowerupScript.list_EquippedSkeleton) Add(p);
            foreach (PowerupScript p in StoreCapsuleScript.storePowerups) Add(p);
            foreach (PowerupScript p in PowerupScript.array_InDrawer) Add(p);

            // The hash covers identifier, child active flags, one material name per renderer and
            // position rounded to quarter units. For example, x 1.37 becomes RoundToInt(5.48) = 5.
            // Integer overflow wraps silently.
            int hash = 17;
            foreach (PowerupScript p in list)
            {
                Vector3 pos = Visual(p).position;
                hash = hash * 31 + (int)p.identifier;
                foreach (Transform t in Visual(p).GetComponentsInChildren<Transform>(true))
                    hash = hash * 3 + (t.gameObject.activeSelf ? 1 : 0);
                foreach (Renderer r in Visual(p).GetComponentsInChildren<Renderer>(true))
                {
                    Material m = r.sharedMaterial;
                    hash = hash * 7 + (m != null ? m.name.GetHashCode() : 0);
                }
                hash = hash * 31 + Mathf.RoundToInt(pos.x * 4) * 7 + Mathf.RoundToInt(pos.y * 4) * 13 + Mathf.RoundToInt(pos.z * 4);
            }
            // An unchanged list is skipped until the resend time, so the partner still receives it
            // every charmResendSeconds even without changes.
            if (hash == _lastCharmsHash && Time.unscaledTime < _nextCharmResend) return;
            _lastCharmsHash = hash;
            _nextCharmResend = Time.unscaledTime + Plugin.Cfg.sync.charmResendSeconds;

            // Layout per charm: identifier string, position, rotation and lossy scale, then the
            // transform count and active flags, then the renderer count and, per renderer, its
            // slot count and material names. ReceiveCharms reads in exactly this order.
            var (ms, w) = Msg.Begin(MsgType.Charms);
            w.Write(list.Count);
            foreach (PowerupScript p in list)
            {
                // The visual mesh's transform, not the charm root's.
                Transform vt = Visual(p);
                w.Write(p.identifier.ToString());
                Msg.Write(w, vt.position);
                Msg.Write(w, vt.rotation);
                Msg.Write(w, vt.lossyScale);
                // Which child transforms are switched off inside the charm.
                Transform[] kids = vt.GetComponentsInChildren<Transform>(true);
                w.Write(kids.Length);
                foreach (Transform t in kids) w.Write(t.gameObject.activeSelf);
                // The materials in use, by name, per renderer.
                Renderer[] rends = vt.GetComponentsInChildren<Renderer>(true);
                w.Write(rends.Length);
                foreach (Renderer r in rends)
                {
                    Material[] mats = r.sharedMaterials;
                    w.Write(mats.Length);
                    foreach (Material mat in mats) w.Write(mat != null ? mat.name : "");
                }
            }
            S.Send(ms, false);
        }

        /// <summary>A loaded game material by name, from a cache refreshed when an unseen name is asked for.</summary>
        internal static Material FindMaterial(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity appends " (Instance)" to material copies. It is stripped so a copied material
            // finds its loaded original.
            name = name.Replace(" (Instance)", "");
            // The cache is rescanned when it is empty, or when the name is unknown and has not
            // caused a rescan before. The && binds before the ||, so a name that stays missing
            // rescans only once.
            if (_materials == null || !_materials.ContainsKey(name) && _missing.Add(name))
            {
                _materials = new Dictionary<string, Material>();
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && !_materials.ContainsKey(m.name)) _materials[m.name] = m;
            }
            _materials.TryGetValue(name, out Material found);
            return found;
        }

        private static void ApplyLook(Transform copy, CharmItem it)
        {
            Transform[] ch = copy.GetComponentsInChildren<Transform>(true);
            // Active flags apply only when the copy has the same number of transforms as the
            // sender's charm. Index 0 is skipped because BuildCharms already activated the root.
            if (ch.Length == it.active.Length)
                for (int i = 1; i < ch.Length; i++) // 0 is the root we moved
                    if (ch[i].gameObject.activeSelf != it.active[i])
                        ch[i].gameObject.SetActive(it.active[i]);
            Renderer[] rs = copy.GetComponentsInChildren<Renderer>(true);
            // Materials are matched renderer by renderer and slot by slot. Slots whose names
            // already match are kept, and names that cannot be found, empty ones included, leave
            // the default material.
            if (rs.Length != it.mats.Length) return; // structure differs: keep the default materials
            for (int r = 0; r < rs.Length; r++)
            {
                Material[] ours = rs[r].sharedMaterials;
                if (ours.Length != it.mats[r].Length) continue;
                bool changed = false;
                for (int s = 0; s < ours.Length; s++)
                    if (ours[s] == null || ours[s].name.Replace(" (Instance)", "") != it.mats[r][s].Replace(" (Instance)", ""))
                    {
                        Material found = FindMaterial(it.mats[r][s]);
                        if (found != null) { ours[s] = found; changed = true; }
                    }
                if (changed) rs[r].sharedMaterials = ours;
            }
        }

        private static bool Finite(Vector3 v)
        { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                 && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z) && v.magnitude < 1000f; }

        private static Transform Visual(PowerupScript p)
        {
            // Prefers the mesh holder, so the pose sent and copied is the visible model's, not the
            // charm root's.
            return p.meshHolder != null ? p.meshHolder.transform : p.transform;
        }

        public void ReceiveCharms(BinaryReader r)
        {
            int count = r.ReadInt32();
            // More than 512 charms or a negative count drops the whole message, and the previous
            // charms stay shown.
            if (count < 0 || count > 512) return;
            var items = new List<CharmItem>();
            for (int i = 0; i < count; i++)
            {
                var id = r.ReadString();
                Vector3 pos = Msg.ReadVector3(r);
                Quaternion rot = Msg.ReadQuaternion(r);
                Vector3 scale = Msg.ReadVector3(r);
                int nTransforms = r.ReadInt32();
                // Any bad nested count returns before SetItems, so a malformed message changes
                // nothing.
                if (nTransforms < 0 || nTransforms > 4096) return;
                var active = new bool[nTransforms];
                for (int a = 0; a < nTransforms; a++) active[a] = r.ReadBoolean();
                int nRenderers = r.ReadInt32();
                if (nRenderers < 0 || nRenderers > 1024) return;
                var mats = new string[nRenderers][];
                for (int a = 0; a < nRenderers; a++)
                {
                    int nMats = r.ReadInt32();
                    if (nMats < 0 || nMats > 64) return;
                    mats[a] = new string[nMats];
                    for (int m = 0; m < nMats; m++) mats[a][m] = r.ReadString();
                }
                // A bad pose skips only this charm. All its fields were already read, so the
                // reader stays aligned for the next one.
                if (!Finite(pos) || !Finite(scale) || scale.magnitude > 100f || float.IsNaN(rot.w)) continue;
                // Identifiers that do not parse on this side are dropped silently.
                if (GameRules.TryParseId(id, out PowerupScript.Identifier pid))
                    items.Add(new CharmItem { id = pid, pos = pos, rot = rot, scale = scale, active = active, mats = mats });
            }
            SetItems(items);
        }

        private void SetItems(List<CharmItem> items)
        {
            // Built like the sender's hash but over the stored items, with every material slot's
            // name included. It only decides whether a rebuild is needed.
            int hash = items.Count;
            foreach (CharmItem c in items)
            {
                hash = hash * 31 + (int)c.id * 7
                     + Mathf.RoundToInt(c.pos.x * 4) * 13 + Mathf.RoundToInt(c.pos.y * 4) * 17 + Mathf.RoundToInt(c.pos.z * 4);
                foreach (bool a in c.active) hash = hash * 3 + (a ? 1 : 0);
                foreach (string[] ms in c.mats) foreach (string name in ms) hash = hash * 7 + name.GetHashCode();
            }
            // The same list, already built against the current layout, needs no work.
            if (hash == _itemsSig && _charmsHolder != null && _charmsBuiltFor == RoomLayout.BuildId) return;
            _itemsSig = hash; _items = items;
            // Coalesce bursts: the Update loop builds once things have been quiet for a moment.
            if (Time.unscaledTime - _lastCharmsBuild < 0.25f) { _charmsBuiltFor = -1; return; }
            _lastCharmsBuild = Time.unscaledTime;
            BuildCharms();
        }

        /// <summary>While not linked, mirror our own active skeleton charms when sharedSkeleton is on.</summary>
        private void UpdateOffline()
        {
            // Sampled twice a second while in a run. With sharedSkeleton off the list is empty,
            // and the rebuild leaves an empty holder.
            if (!CoopSession.LocalInRun || Time.unscaledTime < _nextOffline) return;
            _nextOffline = Time.unscaledTime + 0.5f;
            var items = new List<CharmItem>();
            if (Plugin.Cfg.rules.sharedSkeleton)
                foreach (PowerupScript p in PowerupScript.list_EquippedSkeleton)
                {
                    if (p == null || !p.gameObject.activeInHierarchy) continue;
                    Transform t = Visual(p);
                    Transform[] kids = t.GetComponentsInChildren<Transform>(true);
                    var active = new bool[kids.Length];
                    for (int i = 0; i < kids.Length; i++) active[i] = kids[i].gameObject.activeSelf;
                    Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
                    var mats = new string[rs.Length][];
                    for (int i = 0; i < rs.Length; i++)
                        mats[i] = Array.ConvertAll(rs[i].sharedMaterials, m => m != null ? m.name : "");
                    // Our own poses are stored unshifted. BuildCharms moves skeleton charms by the
                    // slot machine shift, so they appear at the partner half's machine.
                    items.Add(new CharmItem { id = p.identifier, pos = t.position, rot = t.rotation, scale = t.lossyScale, active = active, mats = mats });
                }
            SetItems(items);
        }

        /// <summary>
        /// While the camera is in one of the shop positions, hide the partner charm copies that sit below
        /// x 5.5; show them all otherwise.
        /// </summary>
        private void HideSeamCharms()
        {
            // There is nothing to hide until a charm holder exists and the camera controller is
            // present.
            if (_charmsHolder == null || CameraController.instance == null) return;
            var k = CameraController.GetPositionKind();
            bool inShop = k == CameraController.PositionKind.Shopping || k == CameraController.PositionKind.ShopInspecting
                       || k == CameraController.PositionKind.Casino || k == CameraController.PositionKind.CasinoInspecting;
            Transform hold = _charmsHolder.transform;
            for (int i = 0; i < hold.childCount; i++)
            {
                Transform t = hold.GetChild(i);
                // Outside the four shop and casino views every copy is shown. Inside them only
                // copies at world x 5.5 or more stay visible.
                bool want = !inShop || t.position.x >= 5.5f;
                if (t.gameObject.activeSelf != want) t.gameObject.SetActive(want);
            }
        }

        // ---------- Partner card (deck box) ----------

        private static CardScript OurCard()
        {
            DeckBoxScript box = DeckBoxScript.instance;
            if (box == null || box.summonedCardHolder == null) return null;
            // Only an active card under the summoned-card holder counts, so a hidden card reads as
            // no card.
            return box.summonedCardHolder.GetComponentInChildren<CardScript>(false);
        }

        private void SendCardIfChanged()
        {
            if (!CoopSession.LocalInRun || Time.unscaledTime < _nextCardCheck) return;
            // Checked once a second while in a run.
            _nextCardCheck = Time.unscaledTime + 1f;
            CardScript card = OurCard();
            // With no card the identifier is empty, and it is still sent so the partner clears the
            // card they show.
            string id = card != null ? card.identifier.ToString() : "";
            int foil = 0;
            // If the foil lookup throws, the foil level stays 0.
            if (card != null) { try { foil = Panik.Data.game.RunModifier_FoilLevel_Get(card.identifier); } catch { } }
            string key = id + "|" + foil;
            // The key is the identifier, a bar and the foil level. An unchanged key is still
            // resent every charmResendSeconds.
            if (key == _lastCardKey && Time.unscaledTime < _nextCardResend) return;
            _lastCardKey = key;
            _nextCardResend = Time.unscaledTime + Plugin.Cfg.sync.charmResendSeconds;
            var (ms, w) = Msg.Begin(MsgType.Card);
            w.Write(id);
            w.Write(foil);
            S.Send(ms, false);
        }

        public void ReceiveCard(BinaryReader r)
        {
            string id = r.ReadString();
            int foil = r.ReadInt32();
            // Identifiers over 64 characters and foil levels outside 0 to 2 are ignored.
            if (id.Length > 64 || foil < 0 || foil > 2) return;
            string key = id + "|" + foil;
            // The same card already on display needs no rebuild.
            if (key == _shownCardKey && _cardHolder != null) return;
            // Cap the rebuilds at three per second and drop the excess.
            if (Time.unscaledTime - _cardBuildWindow > 1f) { _cardBuildWindow = Time.unscaledTime; _cardBuilds = 0; }
            if (++_cardBuilds > 3) return;
            ClearCard();
            _shownCardKey = key;
            // The old card is cleared first, so an empty or unknown identifier leaves the deck box
            // copy bare.
            if (id.Length == 0 || !GameRules.TryParseId(id, out RunModifierScript.Identifier rid)) return;
            // These two run modifiers are never shown on the partner's deck box.
            if (rid == RunModifierScript.Identifier.RunModifier_Charm_GoodLuck
                || rid == RunModifierScript.Identifier.RunModifier_Charm_PushYourLuck) return;
            BuildCard(rid, foil);
        }

        public void ClearCard()
        {
            // Destroys the displayed copy and its private material, then forgets the shown key so
            // the next card always rebuilds.
            if (_cardHolder != null) Destroy(_cardHolder);
            if (_cardMaterial != null) Destroy(_cardMaterial);
            _cardHolder = null; _cardMaterial = null; _shownCardKey = null;
        }

        /// <summary>
        /// A static copy of the partner's card on our copy of their deck box, with the partner's foil level.
        /// </summary>
        private void BuildCard(RunModifierScript.Identifier id, int foil)
        {
            DeckBoxScript box = DeckBoxScript.instance;
            // CopyOf gives the partner half's copy of our summoned-card holder. Without it there
            // is nowhere to place the card.
            Transform slot = box != null ? RoomLayout.CopyOf(box.summonedCardHolder) : null;
            if (slot == null) return;

            // Copy our own card when it is the same one; otherwise borrow one from the pool at full scale,
            // copy it, and hand it straight back.
            CardScript card = OurCard(), borrowed = null;
            if (card == null || card.identifier != id)
            {
                // A pooled card of the right identifier is spawned only as a template. The finally
                // block returns it even when building throws.
                borrowed = CardScript.PoolSpawn(id, 1f, null);
                card = borrowed;
            }
            // If neither our card nor the pool gives a card, nothing is built.
            if (card == null) return;
            try
            {
                _cardHolder = new GameObject("Coop Partner Card");
                _cardHolder.SetActive(false); // build inert; flipped on only at the very end
                _cardHolder.transform.SetParent(slot, false);
                GameObject copy = Instantiate(card.gameObject, _cardHolder.transform, false);
                // The copy sits at the slot's origin at unit scale, whatever pose the template
                // had.
                copy.transform.localPosition = Vector3.zero; copy.transform.localRotation = Quaternion.identity; copy.transform.localScale = Vector3.one;
                CardScript cs = copy.GetComponent<CardScript>();
                if (cs != null)
                {
                    // Resets the mesh holder's rotation, so the card sits at its neutral
                    // orientation.
                    if (cs.meshHolder != null) cs.meshHolder.localRotation = Quaternion.identity;
                    if (cs.cardMeshRenderer != null && cs.cardMeshRenderer.sharedMaterial != null)
                    {
                        // Own material copy carrying the partner's foil level.
                        Material mat = new Material(cs.cardMeshRenderer.sharedMaterial);
                        mat.name = cs.cardMeshRenderer.sharedMaterial.name + " (coop partner)";
                        // Foil 1 turns on only _FoilLevel0, foil 2 turns on only _FoilLevel1, and
                        // 0 leaves both off.
                        mat.SetFloat("_FoilLevel0", foil == 1 ? 1f : 0f);
                        mat.SetFloat("_FoilLevel1", foil == 2 ? 1f : 0f);
                        // Kept in _cardMaterial so ClearCard destroys this copy along with the
                        // card.
                        cs.cardMeshRenderer.sharedMaterial = _cardMaterial = mat;
                    }
                    // No glow or particles; static display.
                    foreach (GameObject g in new[] { cs.canFlipGlow, cs.particlesCommon, cs.particlesUncommon, cs.particlesRare,
                                                     cs.particlesEpic, cs.foilingParticles0, cs.foilingParticles1 })
                        if (g != null) g.SetActive(false);
                }
                // Texts and animators off on the copy.
                foreach (TMPro.TMP_Text t in copy.GetComponentsInChildren<TMPro.TMP_Text>(true)) t.enabled = false;
                // Matches components whose type name is exactly "Animator" and disables them on
                // the copy.
                foreach (Behaviour b in copy.GetComponentsInChildren<Behaviour>(true))
                    if (b != null && b.GetType().Name == "Animator") b.enabled = false;
                VisualCopy.MakeInert(_cardHolder, noShadows: false, readable: false);
                _cardHolder.SetActive(true);
            }
            finally
            {
                // Returning the borrowed card to the pool here means only the copy stays in the
                // scene.
                if (borrowed != null) CardScript.PoolDestroy(borrowed);
            }
        }

        /// <summary>
        /// Copies of the partner's charms, shifted into their half of the room. Only copies: the partner's
        /// actual charms are never touched.
        /// </summary>
        private void BuildCharms()
        {
            // Nothing is built without a list, outside a run, or before the partner half exists.
            // Update's retry path covers those cases later.
            if (_items == null || !CoopSession.LocalInRun || RoomLayout.PartnerHalf == null) return;
            // The build is recorded against the current layout before building, so Update's
            // mismatch check does not fire again for this layout.
            _charmsBuiltFor = RoomLayout.BuildId;
            List<CharmItem> items = _items;
            // The whole set is replaced on every build. There is no per-charm update.
            if (_charmsHolder != null) Destroy(_charmsHolder);
            _charmsHolder = new GameObject("Coop Partner Charms");
            _charmsHolder.SetActive(false); // build the whole set offscreen, appear together
            foreach (CharmItem it in items)
            {
                // Each copy is made from our own instance of the same charm. Charms we cannot look
                // up are skipped.
                var src = PowerupScript.GetPowerup_Quick(it.id);
                if (src == null) continue;
                // Only the visual part is copied, without the charm's root, and its pose is
                // overwritten below.
                GameObject g = Instantiate(Visual(src).gameObject, _charmsHolder.transform, false);
                g.name = "Partner " + it.id;
                g.SetActive(true);
                // Skeleton charms move with the slot machine's shift; the rest by their position.
                float shift = GameRules.IsSkeleton(it.id) ? RoomLayout.SlotMachineShift()
                                                          : RoomLayout.PartnerShiftFor(it.pos);
                // Only x moves into the partner half. A charm at x 2 with a shift of 7 is shown at
                // x 9.
                Vector3 mirrored = it.pos + new Vector3(shift, 0, 0);
                if (!_loggedShift) { _loggedShift = true;
                    Plugin.Log.LogInfo($"PartnerView: partner charm {it.id} at {it.pos} shown at x+{shift:0.00}."); }
                g.transform.SetPositionAndRotation(mirrored, it.rot);
                // The holder has no parent and an identity transform, so setting localScale to the
                // sent lossy scale reproduces the partner's world size.
                g.transform.localScale = it.scale;
                // The charm's own child states and materials, as the partner has them.
                ApplyLook(g.transform, it);
            }
            // The finished set is made inert and then activated at once, so partial builds never
            // show.
            VisualCopy.MakeInert(_charmsHolder, noShadows: false, readable: false);
            _charmsHolder.SetActive(true);
            if (!_loggedCharms) { _loggedCharms = true;
                Plugin.Log.LogInfo($"PartnerView: showing {_charmsHolder.transform.childCount} of the partner's charms (got {items.Count})."); }
        }
    }
}
