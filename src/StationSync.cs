/*
 * Sends the local station's visual state to the partner as change-only records, and applies the
 * partner's records to its copy here. BuildNodes walks every prop from RoomLayout into a flat list
 * of Nodes, each with an id, prop index and path. Update rebuilds that list when the build id
 * changes, rescans for late children every quarter second, and calls SendChanges at the configured
 * rate. Each record holds an id, a flag byte and only the fields that differ from the values last
 * sent; ResendAll clears those cached values. Receive maps ids to Targets, which are resolved by
 * prop index and path and may create "(Clone)" children, and applies values only after range and
 * length checks. LateUpdate hides renderers and graphics of the partner's half that sit off stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using CloverPitCoop.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CloverPitCoop
{
    /// <summary>
    /// Mirrors the look of our station to the partner. Every part under the shared prop list gets an id
    /// and is sent only when it changes: pose, active state, text, renderer state and, as the sync
    /// settings allow, colors, sprites, lights, particles and materials. What the partner sends is
    /// applied to the matching parts here, and missing "(Clone)" children are made on demand.
    /// </summary>
    internal class StationSync : MonoBehaviour
    {
        /// <summary>
        /// Bits of the per-record flag byte. Each set bit means one more field follows, in the
        /// fixed order that SendChanges writes and Receive reads. For example, flags 3 (pose and
        /// active) means a pose, then an active bool. FExtra means an extra byte follows, holding
        /// the X bits below.
        /// </summary>
        const byte FPose = 1, FActive = 2, FText = 4, FRenderer = 8, FDefine = 16, FExtra = 0x80;
        /// <summary>
        /// Bits of the extra byte, which is written only when FExtra is set. Their fields follow in
        /// this order: color, sprite, light, particle, material.
        /// </summary>
        const byte XColor = 1, XSprite = 2, XLight = 4, XParticle = 8, XMaterial = 16;
        /// <summary>
        /// Caps both the number of local nodes, since AddNewChildren stops adding at it, and the
        /// number of received ids kept in _targets.
        /// </summary>
        const int MaxTargets = 50000;
        /// <summary>
        /// Matches opening and closing font, material, link, page and anchor tags in received text.
        /// The 50 ms timeout makes SafeText drop the text instead of stalling.
        /// </summary>
        static readonly Regex BlockedTags = new Regex(@"</?\s*(font|material|link|page|a)\b[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

        /// <summary>
        /// One watched local part. It holds its cached components, the prop index and path that
        /// identify it to the partner, and the values last sent, which SendChanges compares
        /// against.
        /// </summary>
        class Node
        {
            /// <summary>
            /// Index into _nodes, and also the wire id the partner keys its Target on.
            /// </summary>
            public int Id;
            public int Prop;
            /// <summary>
            /// "." for a prop root; otherwise the slash-joined Seg names below the prop.
            /// </summary>
            public string Path;
            public Transform T;
            /// <summary>
            /// The parent at build time. A node whose transform has since been reparented is not
            /// sent.
            /// </summary>
            public Transform Parent;
            public TMP_Text Text;
            public Renderer R;
            public Graphic G;
            public SpriteRenderer SR;
            public Image Img;
            public Light L;
            public ParticleSystem PS;
            /// <summary>
            /// The last seen sprite and material objects, kept with their names, so a name is read
            /// only when the reference changes.
            /// </summary>
            public Sprite LastSpr;
            public string LastSprName = "";
            public Material LastMat;
            public string LastMatName = "";
            public Color ColorValue;
            public string SpriteValue;
            public string MaterialValue;
            public bool LightOn;
            public bool Emitting;
            public float LightIntensity;
            public Color LightColor;
            /// <summary>
            /// Defined means prop and path have been sent. Known means every tracked value has been
            /// sent once; while it is false, every field the part has is sent.
            /// </summary>
            public bool Defined;
            public bool Known;
            /// <summary>
            /// Child count at the last scan. A different count makes AddNewChildren scan this part
            /// again.
            /// </summary>
            public int Kids;
            /// <summary>
            /// A NaN in Scale.x marks a part whose pose is never sent; see IsPoseMarked.
            /// </summary>
            public Vector3 Pos, Scale;
            public Quaternion Rot;
            public bool Active, REnabled;
            public string TextValue;
        }
        /// <summary>
        /// The partner's part for one received id, resolved locally from prop index and path. Its
        /// component fields stay null when resolution fails.
        /// </summary>
        class Target
        {
            public int Prop;
            public string Path;
            public Transform T;
            public TMP_Text Text;
            public Renderer R;
            public Graphic G;
            public SpriteRenderer SR;
            public Image Img;
            public Light L;
            public ParticleSystem PS;
        }

        public static StationSync Instance { get; private set; }
        CoopSession S => CoopSession.Instance;

        readonly List<Node> _nodes = new List<Node>();
        /// <summary>
        /// The RoomLayout.BuildId the nodes were built for. Starting at -1 forces a build on the
        /// first linked frame.
        /// </summary>
        int _builtFor = -1;
        readonly HashSet<Transform> _nodeSet = new HashSet<Transform>();
        /// <summary>
        /// Powerup transforms left out of the walk. They are kept so that AddNewChildren skips the
        /// same ones later.
        /// </summary>
        HashSet<Transform> _skip = new HashSet<Transform>();
        /// <summary>
        /// Build id for which the idle countdown was last started.
        /// </summary>
        int _idleBuild = -1;
        /// <summary>
        /// Received ids mapped to targets. Entries outlive builds and are re-resolved by
        /// ResolveTargets.
        /// </summary>
        readonly Dictionary<int, Target> _targets = new Dictionary<int, Target>();
        /// <summary>
        /// _next is the earliest time of the next send; _nextNewScan is the earliest time of the
        /// next child rescan.
        /// </summary>
        float _next, _nextNewScan;
        bool _wasLinked;
        float _idleAt;

        void Awake() => Instance = this;

        /// <summary>
        /// A fresh partner has nothing yet, so every part is marked unsent.
        /// </summary>
        public void OnLinked()
        {
            ResendAll();
        }

        /// <summary>
        /// Marks every part as unsent, so the next send carries all of them in full.
        /// </summary>
        public void ResendAll()
        {
            // Clearing both flags makes SendChanges write the prop and path again, plus every
            // field the part has, whatever the cached values are.
            foreach (Node n in _nodes)
            {
                n.Defined = false;
                n.Known = false;
            }
        }

        /// <summary>
        /// Rebuilds the node list from scratch. Ids are handed out in walk order: each prop root,
        /// then its children depth first. The partner resolves each id by prop and path, not by the
        /// id itself.
        /// </summary>
        void BuildNodes()
        {
            _nodes.Clear();
            _nodeSet.Clear();
            // Recorded before the walk, so Update does not rebuild again for this build id.
            _builtFor = RoomLayout.BuildId;
            // Powerups and their meshes are left out of the walk.
            HashSet<Transform> skip = _skip = new HashSet<Transform>();
            // Null entries in PowerupScript.all are passed over.
            foreach (PowerupScript p in PowerupScript.all)
            {
                if (p != null)
                {
                    skip.Add(p.transform);
                    if (p.meshHolder != null) skip.Add(p.meshHolder.transform);
                }
            }
            // A prop index whose prop is null gets no node, but later props still send their own
            // index i, so prop numbering matches on both sides.
            for (int i = 0; i < RoomLayout.PropCount; i++)
            {
                // skipPose covers only the prop root and its direct children; Walk passes false
                // below that.
                var (holder, prop, skipPose) = RoomLayout.GetProp(i);
                if (prop == null) continue;
                // Every prop root gets a NaN scale, so root poses are never sent.
                _nodes.Add(new Node
                {
                    Id = _nodes.Count,
                    Prop = i,
                    Path = ".",
                    T = prop,
                    Parent = prop.parent,
                    Text = prop.GetComponent<TMP_Text>(),
                    R = prop.GetComponent<Renderer>(),
                    G = prop.GetComponent<Graphic>(),
                    SR = prop.GetComponent<SpriteRenderer>(),
                    Img = prop.GetComponent<Image>(),
                    L = prop.GetComponent<Light>(),
                    PS = prop.GetComponent<ParticleSystem>(),
                    Scale = new Vector3(float.NaN, 0, 0),
                    Kids = prop.childCount,
                });
                _nodeSet.Add(prop);
                // Seg gives each child a name that is unique within its parent.
                for (int c = 0; c < prop.childCount; c++)
                    Walk(prop.GetChild(c), i, Seg(prop, prop.GetChild(c)), skipPose, skip);
            }
            Plugin.Log.LogInfo($"StationSync: watching {_nodes.Count} parts of our station.");
        }

        /// <summary>
        /// Depth-first walk that adds one node per transform. A transform in the skip set drops its
        /// whole subtree.
        /// </summary>
        void Walk(Transform t, int prop, string path, bool skipPose, HashSet<Transform> skip)
        {
            if (skip.Contains(t)) return;
            var n = new Node
            {
                Id = _nodes.Count,
                Prop = prop,
                Path = path,
                T = t,
                Parent = t.parent,
                Text = t.GetComponent<TMP_Text>(),
                R = t.GetComponent<Renderer>(),
                G = t.GetComponent<Graphic>(),
                SR = t.GetComponent<SpriteRenderer>(),
                Img = t.GetComponent<Image>(),
                L = t.GetComponent<Light>(),
                PS = t.GetComponent<ParticleSystem>(),
            };
            // Marks the pose as not synced for direct children of a skipPose prop.
            if (skipPose) n.Scale = new Vector3(float.NaN, 0, 0);
            n.Kids = t.childCount;
            _nodes.Add(n);
            _nodeSet.Add(t);
            for (int i = 0; i < t.childCount; i++)
                Walk(t.GetChild(i), prop, path + "/" + Seg(t, t.GetChild(i)), false, skip);
        }

        /// <summary>
        /// Parts can appear late. Any part whose child count changed is scanned again; new children get
        /// the next ids, up to the cap.
        /// </summary>
        void AddNewChildren()
        {
            // The bound is taken before the loop, so nodes added in this pass are not scanned
            // again; their Kids already match.
            int n = _nodes.Count;
            for (int i = 0; i < n && _nodes.Count < MaxTargets; i++)
            {
                Node node = _nodes[i];
                if (node.T == null) continue;
                // Only a change in child count triggers a rescan of this part.
                if (node.T.childCount == node.Kids) continue;
                node.Kids = node.T.childCount;
                for (int c = 0; c < node.T.childCount; c++)
                {
                    Transform ch = node.T.GetChild(c);
                    // Children already watched or excluded are passed over. The rest are walked
                    // and get new ids at the end of _nodes.
                    if (_nodeSet.Contains(ch) || _skip.Contains(ch)) continue;
                    // The root's path is ".", so its children get a bare segment instead of
                    // "./name".
                    Walk(ch, node.Prop, (node.Path == "." ? "" : node.Path + "/") + Seg(node.T, ch), false, _skip);
                }
            }
        }

        // A child is named by its name plus how many siblings came earlier with the same name - unique
        // within the parent, and deterministic for matching builds.
        static string Seg(Transform parent, Transform child)
        {
            // Counts earlier siblings with the same name. With children A, B, A, the first A gets
            // "A" and the second gets "A#1".
            int dupes = 0;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform c = parent.GetChild(i);
                if (c == child) break;
                if (c.name == child.name) dupes++;
            }
            // Resolve splits on the last '#' to read the index back.
            return dupes == 0 ? child.name : child.name + "#" + dupes;
        }

        /// <summary>
        /// Runs each frame. While unlinked it handles the idle countdown; while linked it rebuilds,
        /// rescans and sends at a set rate.
        /// </summary>
        void Update()
        {
            // While unlinked, the partner's half is set idle a second after a new build or after the
            // link drops.
            if (S != null && S.IsLinked)
            {
                _wasLinked = true;
            }
            else if (RoomLayout.PartnerHalf != null && CoopSession.LocalInRun)
            {
                // Restarts the one-second countdown once per new build id, or once after the link
                // is lost.
                if (_idleBuild != RoomLayout.BuildId || _wasLinked)
                {
                    _idleBuild = RoomLayout.BuildId;
                    _wasLinked = false;
                    _idleAt = Time.unscaledTime + 1f;
                }
                // An _idleAt of 0 means no countdown is pending, so PartnerIdle.Apply runs once
                // per countdown.
                if (_idleAt > 0 && Time.unscaledTime >= _idleAt)
                {
                    _idleAt = 0;
                    PartnerIdle.Apply();
                }
            }
            if (S == null || !S.IsLinked) return;
            // A new build makes the old ids meaningless. Nodes are rebuilt, stored targets are
            // re-resolved against the new layout, and the partner is asked to resend everything.
            if (RoomLayout.BuildId != _builtFor && RoomLayout.PropCount > 0 && CoopSession.LocalInRun)
            {
                BuildNodes();
                ResolveTargets();
                RequestAll();
            }
            if (Time.unscaledTime >= _nextNewScan && _nodes.Count > 0)
            {
                _nextNewScan = Time.unscaledTime + 0.25f;
                AddNewChildren();
            }
            if (Time.unscaledTime < _next || !CoopSession.LocalInRun || _nodes.Count == 0) return;
            // A stationPerSecond of 20 gives one send every 0.05 s. The next slot is set before
            // sending, so a send that throws is tried again only at the next slot.
            _next = Time.unscaledTime + 1f / Plugin.Cfg.sync.stationPerSecond;
            try { SendChanges(); }
            catch (Exception e) { Plugin.Log.LogError("StationSync send: " + e); }
        }

        /// <summary>
        /// Builds change records for all nodes into StationState messages and sends them. Each
        /// node's cached values are updated as its record is written, so the next pass carries only
        /// what changed since.
        /// </summary>
        void SendChanges()
        {
            // The message is started only when the first record is needed, so nothing goes out
            // when nothing changed.
            MemoryStream ms = null;
            BinaryWriter w = null;
            int count = 0;
            long countPos = 0;
            foreach (Node n in _nodes)
            {
                // Destroyed or reparented parts are passed over and keep their cached values.
                if (n.T == null || n.T.parent != n.Parent) continue;
                byte flags = 0;
                Vector3 p = n.T.localPosition, sc = n.T.localScale;
                Quaternion r = n.T.localRotation;
                if (!n.Defined) flags |= FDefine;
                // The pose goes out when it is unknown or has moved past small thresholds: 0.001
                // units of position or scale (squared distance 1e-6), or 0.05 degrees of rotation.
                if (!IsPoseMarked(n) && (!n.Known || (p - n.Pos).sqrMagnitude > 1e-6f
                    || Quaternion.Angle(r, n.Rot) > 0.05f || (sc - n.Scale).sqrMagnitude > 1e-6f)) flags |= FPose;
                bool act = n.T.gameObject.activeSelf;
                if (!n.Known || act != n.Active) flags |= FActive;
                string text = n.Text != null ? n.Text.text : null;
                if (n.Text != null && (!n.Known || text != n.TextValue)) flags |= FText;
                bool hasR = n.R != null || n.G != null;
                // A Renderer takes priority, and a Graphic is used only when there is no Renderer.
                // Receive applies the state in the same order.
                bool rOn = n.R != null ? n.R.enabled : n.G != null && n.G.enabled;
                if (hasR && (!n.Known || rOn != n.REnabled)) flags |= FRenderer;

                // Sprite and material names are cached per object so the scan stays cheap.
                var sync = Plugin.Cfg.sync;
                byte extra = 0;
                bool wantColor = sync.syncColors && (n.G != null || n.SR != null);
                // Color reads the Graphic first, then the SpriteRenderer, matching the order
                // Receive applies it in.
                Color color = n.G != null ? n.G.color : (n.SR != null ? n.SR.color : default);
                if (wantColor && (!n.Known || color != n.ColorValue)) extra |= XColor;
                Sprite spr = n.Img != null ? n.Img.sprite : (n.SR != null ? n.SR.sprite : null);
                // Casting to object makes this a plain reference compare that skips Unity's
                // overloaded equality. The name is read only when the reference changes.
                if ((object)spr != (object)n.LastSpr) { n.LastSpr = spr; n.LastSprName = spr != null ? spr.name : ""; }
                string spriteName = n.LastSprName;
                if (sync.syncSprites && (n.Img != null || n.SR != null)
                    && (!n.Known || spriteName != n.SpriteValue)) extra |= XSprite;
                // Light state counts only when a Light exists. Intensity changes of 0.01 or less
                // are ignored.
                bool wantLight = n.L != null && n.L.enabled;
                float li = n.L != null ? n.L.intensity : 0;
                Color lc = n.L != null ? n.L.color : default;
                if (sync.syncLights && n.L != null && (!n.Known || wantLight != n.LightOn
                    || Mathf.Abs(li - n.LightIntensity) > 0.01f || lc != n.LightColor)) extra |= XLight;
                bool wantPlay = n.PS != null && n.PS.isEmitting;
                if (sync.syncParticles && n.PS != null && (!n.Known || wantPlay != n.Emitting)) extra |= XParticle;
                string matName = null;
                // Particle system renderers are left out of material sync.
                if (sync.syncMaterials && n.R != null && !(n.R is ParticleSystemRenderer))
                {
                    Material mt = n.R.sharedMaterial;
                    if ((object)mt != (object)n.LastMat) { n.LastMat = mt; n.LastMatName = mt != null ? mt.name : ""; }
                    matName = n.LastMatName;
                    if (!n.Known || matName != n.MaterialValue) extra |= XMaterial;
                }
                // FExtra and the extra byte are written only when at least one extra bit is set.
                if (extra != 0) flags |= FExtra;

                if (flags == 0) continue;
                // Opens the message and writes a zero int32 as a placeholder for the record count.
                // Its position is kept so Flush can fill in the real count.
                if (ms == null) { (ms, w) = Msg.Begin(MsgType.StationState); countPos = ms.Position; w.Write(0); }
                w.Write(n.Id);
                w.Write(flags);
                // The define carries the prop index and path, so the partner can resolve this id.
                if ((flags & FDefine) != 0) { w.Write(n.Prop); w.Write(n.Path); n.Defined = true; }
                // Position, rotation and scale are written and cached together.
                if ((flags & FPose) != 0) { Msg.Write(w, p); Msg.Write(w, r); Msg.Write(w, sc);
                    if (!IsPoseMarked(n)) { n.Pos = p; n.Rot = r; n.Scale = sc; } }
                if ((flags & FActive) != 0) { w.Write(act); n.Active = act; }
                // A null text is sent as an empty string.
                if ((flags & FText) != 0) { w.Write(text ?? ""); n.TextValue = text; }
                if ((flags & FRenderer) != 0) { w.Write(rOn); n.REnabled = rOn; }
                if ((flags & FExtra) != 0)
                {
                    w.Write(extra);
                    if ((extra & XColor) != 0) { WriteColor(w, color); n.ColorValue = color; }
                    if ((extra & XSprite) != 0) { w.Write(spriteName); n.SpriteValue = spriteName; }
                    if ((extra & XLight) != 0) { w.Write(wantLight); w.Write(li); WriteColor(w, lc);
                        n.LightOn = wantLight; n.LightIntensity = li; n.LightColor = lc; }
                    if ((extra & XParticle) != 0) { w.Write(wantPlay); n.Emitting = wantPlay; }
                    if ((extra & XMaterial) != 0) { w.Write(matName); n.MaterialValue = matName; }
                }
                // After a node's first record, only its changed fields are sent.
                n.Known = true;
                count++;
                // Once a message passes 60000 bytes it is sent, and a new one starts at the next
                // record, so each message holds only whole records.
                if (ms.Length > 60000)
                {
                    Flush(ms, w, countPos, count);
                    ms = null;
                    count = 0;
                }
            }
            if (ms != null) Flush(ms, w, countPos, count);
        }

        /// <summary>
        /// NaN never equals itself, so the marker has to be tested with IsNaN rather than compared.
        /// </summary>
        static bool IsPoseMarked(Node n) => float.IsNaN(n.Scale.x);

        /// <summary>
        /// Writes the record count into the placeholder, moves back to the end so the whole stream
        /// is sent, and then hands the stream to the session.
        /// </summary>
        void Flush(MemoryStream ms, BinaryWriter w, long countPos, int count)
        {
            w.Flush();
            long end = ms.Position;
            ms.Position = countPos;
            w.Write(count);
            w.Flush();
            ms.Position = end;
            S.Send(ms, true);
        }

        static void WriteColor(BinaryWriter w, Color c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
        static Color ReadColor(BinaryReader r) => new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// Rejects NaN, infinity and any magnitude of 10000 or more. Every received float passes
        /// through this before use.
        /// </summary>
        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && Mathf.Abs(v) < 1e4f;
        static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
        static bool Finite(Quaternion q) => Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w);
        static bool Finite(Color c) => Finite(c.r) && Finite(c.g) && Finite(c.b) && Finite(c.a);
        const int MaxTextLength = 4096;
        /// <summary>Caps the length and strips font, material, link and page tags from received text.</summary>
        static string SafeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (text.Length > MaxTextLength) text = text.Substring(0, MaxTextLength);
            try { return BlockedTags.Replace(text, ""); }
            catch (RegexMatchTimeoutException) { return ""; }
        }
        // Sprites are looked up by name among all loaded ones; on a miss the cache is rebuilt at most
        // every two seconds.
        static Dictionary<string, Sprite> _sprites;
        static float _nextSpriteScan;
        /// <summary>
        /// A null or empty name returns null without scanning. When several sprites share a name,
        /// the first one found is kept.
        /// </summary>
        static Sprite FindSprite(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_sprites != null && _sprites.TryGetValue(name, out Sprite s)) return s;
            // After a miss, further misses within two seconds return null without scanning again.
            if (_sprites != null && Time.unscaledTime < _nextSpriteScan) return null;
            _nextSpriteScan = Time.unscaledTime + 2f;
            _sprites = new Dictionary<string, Sprite>();
            foreach (Sprite sp in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sp != null && !_sprites.ContainsKey(sp.name)) _sprites[sp.name] = sp;
            _sprites.TryGetValue(name, out s);
            return s;
        }

        // Most clones made per build.
        const int MaxClones = 256;

        /// <summary>
        /// Asks the partner to resend its state. The message carries only its header.
        /// </summary>
        void RequestAll()
        {
            if (S == null || !S.IsLinked) return;
            S.Send(Msg.Begin(MsgType.StationRequest).ms, false);
        }

        void ResolveTargets()
        {
            foreach (Target t in _targets.Values) Resolve(t);
        }

        /// <summary>
        /// Clears all component references first, so a failed resolve leaves a target that Receive
        /// skips.
        /// </summary>
        static void Resolve(Target t)
        {
            t.T = null;
            t.Text = null;
            t.R = null;
            t.G = null;
            t.SR = null;
            t.Img = null;
            t.L = null;
            t.PS = null;
            // A prop index out of range resolves to nothing.
            if (t.Prop < 0 || t.Prop >= RoomLayout.PropCount) return;
            Transform cur = RoomLayout.GetProp(t.Prop).Item1;
            if (cur == null) return;
            if (t.Path != ".")
            {
                string[] segs = t.Path.Split('/');
                for (int i = 0; i < segs.Length; i++)
                {
                    string name = segs[i];
                    // "Lamp#2" becomes the name "Lamp" with index 2, while "Lamp" keeps index 0.
                    // If the text after '#' is not a number, the segment stays whole.
                    int index = 0, h = name.LastIndexOf('#');
                    if (h > 0 && int.TryParse(name.Substring(h + 1), out index)) name = name.Substring(0, h);
                    // Reel columns are left to their own sync.
                    if (SlotScreenSync.IsReelColumn(cur)) return;
                    // A missing "(Clone)" child is made on demand.
                    Transform next = null;
                    int left = index;
                    for (int c = 0; c < cur.childCount; c++)
                    {
                        Transform ch = cur.GetChild(c);
                        if (ch.name != name) continue;
                        // Picks the child whose zero-based position among same-named siblings
                        // equals index.
                        if (left-- == 0) { next = ch; break; }
                    }
                    // Only "(Clone)" names can be created. Any other miss leaves the target
                    // unresolved.
                    if (next == null) next = MakeClone(cur, name, index);
                    if (next == null) return;
                    cur = next;
                }
            }
            t.T = cur;
            t.Text = cur.GetComponent<TMP_Text>();
            t.R = cur.GetComponent<Renderer>();
            t.G = cur.GetComponent<Graphic>();
            t.SR = cur.GetComponent<SpriteRenderer>();
            t.Img = cur.GetComponent<Image>();
            t.L = cur.GetComponent<Light>();
            t.PS = cur.GetComponent<ParticleSystem>();
        }

        // Clones under a live screen are made from the first sibling with the original name and start
        // inactive until the partner's state switches them on.
        static Transform MakeClone(Transform parent, string name, int index)
        {
            // Clones are made only under a parent on a live screen.
            if (!name.EndsWith("(Clone)") || !VisualCopy.InLiveScreen(parent)) return null;
            // The counter resets for each build id, so the MaxClones cap applies per build.
            if (_clonesBuild != RoomLayout.BuildId) { _clonesBuild = RoomLayout.BuildId; _clonesMade = 0; }
            // The template name is the clone name without its suffix: "Coin (Clone)" gives "Coin".
            string itemName = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
            Transform template = null;
            int made = 0;
            for (int c = 0; c < parent.childCount; c++)
            {
                Transform ch = parent.GetChild(c);
                // The first sibling with the template name becomes the template, and made counts
                // the clones that already exist.
                if (ch.name == itemName && template == null) template = ch;
                if (ch.name == name) made++;
            }
            // An index of 64 or more never creates clones.
            if (template == null || index >= 64) return null;
            Transform cur = null;
            // Clones are made until one exists at the wanted position or the per-build cap is
            // reached. Each starts inactive.
            while (made <= index && _clonesMade < MaxClones)
            {
                cur = Object.Instantiate(template.gameObject, parent, false).transform;
                cur.name = name;
                cur.gameObject.SetActive(false);
                made++;
                _clonesMade++;
            }
            // If the cap stops creation before the wanted position, nothing is returned.
            if (made <= index) return null;
            int left = index;
            for (int c = 0; c < parent.childCount; c++)
                if (parent.GetChild(c).name == name && left-- == 0) return parent.GetChild(c);
            return cur;
        }

        /// <summary>
        /// Reads records in the order SendChanges writes them. Every field is read even when the
        /// record will not be applied, so the next record starts at the right byte.
        /// </summary>
        public void Receive(BinaryReader r)
        {
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt32();
                byte flags = r.ReadByte();
                Target tg;
                // A new id gets an unresolved target until its define arrives. Negative ids, and
                // new ids beyond the cap, get no target; their records are read and discarded.
                if (!_targets.TryGetValue(id, out tg) && id >= 0 && _targets.Count < MaxTargets)
                {
                    tg = new Target { Prop = -1, Path = "" };
                    _targets[id] = tg;
                }
                int prop = -1;
                string path = null;
                if ((flags & FDefine) != 0) { prop = r.ReadInt32(); path = r.ReadString(); }
                Vector3 p = default, sc = default;
                Quaternion rot = default;
                bool act = false, rOn = false;
                string text = null;
                if ((flags & FPose) != 0) { p = Msg.ReadVector3(r); rot = Msg.ReadQuaternion(r); sc = Msg.ReadVector3(r); }
                if ((flags & FActive) != 0) act = r.ReadBoolean();
                if ((flags & FText) != 0) text = r.ReadString();
                if ((flags & FRenderer) != 0) rOn = r.ReadBoolean();
                byte extra = 0;
                Color color = default, lightColor = default;
                string spriteName = null, matName = null;
                bool lightOn = false, playing = false;
                float li = 0;
                if ((flags & FExtra) != 0)
                {
                    extra = r.ReadByte();
                    if ((extra & XColor) != 0) color = ReadColor(r);
                    if ((extra & XSprite) != 0) spriteName = r.ReadString();
                    if ((extra & XLight) != 0) { lightOn = r.ReadBoolean(); li = r.ReadSingle(); lightColor = ReadColor(r); }
                    if ((extra & XParticle) != 0) playing = r.ReadBoolean();
                    if ((extra & XMaterial) != 0) matName = r.ReadString();
                }
                if (tg == null) continue;
                // A path longer than 1024 characters is ignored, and the target keeps its earlier
                // resolution.
                if ((flags & FDefine) != 0 && path.Length <= 1024)
                {
                    tg.Prop = prop;
                    tg.Path = path;
                    Resolve(tg);
                }
                // An unresolved or destroyed target ignores all values.
                if (tg.T == null) continue;
                // A pose is applied only when every component is finite and under 10000.
                if ((flags & FPose) != 0 && Finite(p) && Finite(rot) && Finite(sc))
                {
                    tg.T.localPosition = p;
                    tg.T.localRotation = rot;
                    tg.T.localScale = sc;
                }
                // SetActive is called only when the state actually differs.
                if ((flags & FActive) != 0 && tg.T.gameObject.activeSelf != act) tg.T.gameObject.SetActive(act);
                if ((flags & FText) != 0 && tg.Text != null) tg.Text.text = SafeText(text);
                if ((flags & FRenderer) != 0)
                {
                    // Partner state never switches an off-stage renderer, so the sweep's hiding
                    // stays in place. A Graphic is switched only when it is within 25 units of the
                    // origin or on a live screen.
                    if (tg.R != null && !IsHiddenOffStage(tg.R)) tg.R.enabled = rOn;
                    else if (tg.R == null && tg.G != null &&
                        (tg.G.transform.position.magnitude <= OffStage || VisualCopy.InLiveScreen(tg.G.transform)))
                        tg.G.enabled = rOn;
                }
                if (extra != 0)
                {
                    if ((extra & XColor) != 0 && Finite(color))
                    {
                        if (tg.G != null) tg.G.color = color;
                        else if (tg.SR != null) tg.SR.color = color;
                    }
                    // Sprite names longer than 256 characters are ignored. An empty name clears
                    // the sprite, and an unknown name leaves the current sprite as it is.
                    if ((extra & XSprite) != 0 && spriteName.Length <= MaxClones)
                    {
                        Sprite s = spriteName.Length == 0 ? null : FindSprite(spriteName);
                        if (s != null || spriteName.Length == 0)
                        {
                            if (tg.Img != null) tg.Img.sprite = s;
                            else if (tg.SR != null) tg.SR.sprite = s;
                        }
                    }
                    // An empty name never clears a material.
                    if ((extra & XMaterial) != 0 && tg.R != null && matName.Length > 0
                        && matName.Length <= MaxClones)
                    {
                        // Materials are looked up by name; the partner's own tinted ones are left alone.
                        Material cur = tg.R.sharedMaterial;
                        // Materials whose name contains "(coop partner)" are skipped. A lookup is
                        // also skipped when the names already match once " (Instance)" is removed,
                        // so "Gold (Instance)" counts as "Gold".
                        if (!(cur != null && cur.name.Contains("(coop partner)")) &&
                            (cur == null || cur.name.Replace(" (Instance)", "") != matName.Replace(" (Instance)", "")))
                        {
                            Material m0 = PartnerView.FindMaterial(matName);
                            if (m0 != null) tg.R.sharedMaterial = m0;
                        }
                    }
                    // Light values are applied only when both intensity and color pass the range
                    // check.
                    if ((extra & XLight) != 0 && tg.L != null && Finite(li) && Finite(lightColor))
                    {
                        tg.L.enabled = lightOn;
                        tg.L.intensity = li;
                        tg.L.color = lightColor;
                    }
                    // Particles are driven only within 25 units of the origin or on a live screen.
                    // Stopping with StopEmitting lets particles already emitted finish.
                    if ((extra & XParticle) != 0 && tg.PS != null
                        && (tg.PS.transform.position.magnitude <= OffStage || VisualCopy.InLiveScreen(tg.PS.transform)))
                    {
                        if (playing && !tg.PS.isEmitting) tg.PS.Play(false);
                        else if (!playing && tg.PS.isEmitting) tg.PS.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    }
                }
            }
        }

        // Anything this far from the origin that is not on a live screen belongs to the partner's copy
        // and stays hidden.
        const float OffStage = 25f;
        /// <summary>
        /// The part counts as off stage when either its transform or its bounds center is more than
        /// 25 units from the origin.
        /// </summary>
        static bool IsHiddenOffStage(Renderer r) => (r.transform.position.magnitude > OffStage ||
            r.bounds.center.magnitude > OffStage) && !VisualCopy.InLiveScreen(r.transform);

        // Renderers and graphics of the partner's half that sit off stage and are not on a live screen
        // are switched off, checked ten times a second.
        GameObject _sweptHalf;
        /// <summary>
        /// Components of the partner's half are cached, inactive ones included. Whether each is on
        /// a live screen is decided once, when the half changes.
        /// </summary>
        Renderer[] _sweepR;
        Graphic[] _sweepG;
        bool[] _liveR, _liveG;
        float _nextSweep;
        /// <summary>
        /// Counters for MakeClone, static because MakeClone is static: the build id they count for
        /// and the clones made in it.
        /// </summary>
        static int _clonesBuild = -1;
        static int _clonesMade;
        bool _sweepLogged;

        /// <summary>
        /// Every 0.1 s, disables enabled renderers and graphics of the partner's half that sit
        /// beyond 25 units and are not on a live screen. The component arrays are gathered only
        /// when the half object changes, so parts added later are not swept.
        /// </summary>
        void LateUpdate()
        {
            GameObject half = RoomLayout.PartnerHalf;
            if (half == null || Time.unscaledTime < _nextSweep) return;
            _nextSweep = Time.unscaledTime + 0.1f;
            if (half != _sweptHalf)
            {
                _sweptHalf = half;
                _sweepR = half.GetComponentsInChildren<Renderer>(true);
                _sweepG = half.GetComponentsInChildren<Graphic>(true);
                _liveR = new bool[_sweepR.Length];
                _liveG = new bool[_sweepG.Length];
                for (int i = 0; i < _sweepR.Length; i++)
                    _liveR[i] = _sweepR[i] != null && VisualCopy.InLiveScreen(_sweepR[i].transform);
                for (int i = 0; i < _sweepG.Length; i++)
                    _liveG[i] = _sweepG[i] != null && VisualCopy.InLiveScreen(_sweepG[i].transform);
            }
            int hid = 0;
            for (int i = 0; i < _sweepR.Length; i++)
            {
                Renderer r = _sweepR[i];
                // Destroyed, already disabled and live-screen entries are passed over.
                if (r == null || !r.enabled || _liveR[i]) continue;
                // A renderer stays on only when both its transform and its bounds center are
                // within 25 units.
                if ((r.transform.position.magnitude <= OffStage && r.bounds.center.magnitude <= OffStage)) continue;
                r.enabled = false;
                hid++;
                if (!_sweepLogged) Plugin.Log.LogInfo("StationSync: hid off-stage copy piece " + r.name);
            }
            for (int i = 0; i < _sweepG.Length; i++)
            {
                Graphic g = _sweepG[i];
                if (g == null || !g.enabled || _liveG[i]) continue;
                // Graphics are tested by transform position alone.
                if (g.transform.position.magnitude <= OffStage) continue;
                g.enabled = false;
                hid++;
                if (!_sweepLogged) Plugin.Log.LogInfo("StationSync: hid off-stage copy graphic " + g.name);
            }
            // Logging for each hidden piece stops after the first sweep that hides anything.
            if (hid > 0) _sweepLogged = true;
        }
    }
}
