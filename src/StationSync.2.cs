/*
 * Keeps the other player's copy of our station in step with ours by streaming only the parts that
 * changed. The sender builds a list of watched transforms from the current room layout, rebuilding
 * it whenever the layout's build id changes. At the configured rate it compares each one with the
 * values it last sent and packs the differences into StationState messages. The receiver maps each
 * sender id to a transform in its own copy by prop index and name path, then applies the values
 * after range checks. A separate sweep switches off pieces of the partner's half that sit far from
 * the origin, and while unlinked the partner's half is put into its idle state. Receive must read
 * fields in exactly the order SendChanges writes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using CloverPitCoop.Net;
using UnityEngine;
using UnityEngine.UI;

namespace CloverPitCoop
{
    /// <summary>
    /// Mirrors the pieces of our station to the other players: pose, presence, text,
    /// renderer state, colors, sprites, lights, particles and materials, a few times a
    /// second, and only what changed.
    ///
    /// The sender walks every prop of the room layout and polls each transform for changes;
    /// the receiver walks the same path in its own copy. Sprites and materials travel by
    /// name, text and renderer state by value.
    /// </summary>
    class StationSync : MonoBehaviour
    {
        /// <summary>
        /// One watched transform on the sender side, holding the components found when the list was
        /// built and the values last sent for it. Id is its index in _nodes, and the receiver keys
        /// its Target on that number.
        /// </summary>
        class Node
        {
            public int Id;
            public int Prop;
            public string Path;
            public Transform T;
            public Transform Parent;
            public TMPro.TMP_Text Text;
            public Renderer R;
            public Graphic G;
            public SpriteRenderer SR;
            public UnityEngine.UI.Image Img;
            public Light L;
            public ParticleSystem PS;
            public Color ColorValue;
            public string SpriteValue, MaterialValue;
            public bool LightOn, Emitting;
            public float LightIntensity;
            public Color LightColor;
            /// <summary>
            /// True once the receiver has been sent this node's prop index and path; ResendAll
            /// clears it so the next sweep defines the node again.
            /// </summary>
            public bool Defined;
            /// <summary>
            /// While false, every field that applies to this node is sent regardless of the cached
            /// values below; set true after the node's first record is written.
            /// </summary>
            public bool Known;
            /// <summary>
            /// A NaN in Scale.x doubles as the marker for nodes whose pose is never sent (see
            /// IsPoseMarked). ResendAll leaves the mark in place because it only clears Defined and
            /// Known.
            /// </summary>
            public Vector3 Pos, Scale;
            public Quaternion Rot;
            public bool Active;
            public bool REnabled;
            public string TextValue;
        }

        /// <summary>
        /// Assigned in Awake, so Instance returns whichever StationSync woke last.
        /// </summary>
        static StationSync instance;
        public static StationSync Instance { get { return instance; } }

        /// <summary>
        /// Bits of the per-node flags byte; FExtra means an extras byte built from the X bits
        /// follows. Payload order is Define, Pose, Active, Text, Renderer, Extra, which is not bit
        /// order.
        /// </summary>
        const byte FPose = 1, FActive = 2, FText = 4, FRenderer = 8, FDefine = 16, FExtra = 128;
        const byte XColor = 1, XSprite = 2, XLight = 4, XParticle = 8, XMaterial = 16;
        /// <summary>
        /// Limit on distinct ids the receiver keeps. Records for further new ids are still read,
        /// then dropped.
        /// </summary>
        const int MaxTargets = 50000;

        readonly List<Node> _nodes = new List<Node>();
        /// <summary>
        /// Room build id the node list belongs to; -1 forces a build on the first linked run frame.
        /// </summary>
        int _builtFor = -1;
        float _next;
        bool _wasLinked;
        /// <summary>
        /// Idle scheduling while unlinked: _idleBuild is the build the timer was armed for, and
        /// _idleAt is the unscaled time to apply it, with 0 meaning nothing pending.
        /// </summary>
        int _idleBuild = -1;
        float _idleAt;
        /// <summary>
        /// Receiver state keyed by the sender's node Id. It survives local rebuilds and is
        /// re-resolved by ResolveTargets.
        /// </summary>
        readonly Dictionary<int, Target> _targets = new Dictionary<int, Target>();

        float _nextSweep;
        /// <summary>
        /// The partner half whose renderers and graphics were last cached. Both arrays are fetched
        /// again only when a different half object appears.
        /// </summary>
        GameObject _sweptHalf;
        Renderer[] _sweepR;
        Graphic[] _sweepG;
        bool _sweepLogged;

        CoopSession S { get { return CoopSession.Instance; } }

        void Awake()
        {
            instance = this;
        }

        public void OnLinked()
        {
            // After a new link the partner knows nothing about our nodes, so everything is marked
            // to be sent again.
            ResendAll();
        }

        // Clear the bookkeeping so the next sweep sends the whole current state.
        public void ResendAll()
        {
            foreach (Node n in _nodes)
            {
                n.Defined = false;
                n.Known = false;
            }
        }

        /// <summary>
        /// Must run before SendChanges can send anything, because it assigns the Ids the receiver
        /// will key on. Each call replaces the list, so Ids restart at 0 and every node starts
        /// undefined.
        /// </summary>
        void BuildNodes()
        {
            _nodes.Clear();
            _builtFor = RoomLayout.BuildId;
            // Powerup objects and their meshes are not mirrored.
            HashSet<Transform> skip = new HashSet<Transform>();
            foreach (PowerupScript pu in PowerupScript.all)
            {
                if (pu == null) continue;
                skip.Add(pu.transform);
                if (pu.meshHolder != null) skip.Add(pu.meshHolder.transform);
            }
            for (int p = 0; p < RoomLayout.PropCount; p++)
            {
                // The sender walks the second element of the prop tuple; Resolve on the receiving
                // side starts from the first.
                var (_, w, skipPose) = RoomLayout.GetProp(p);
                if (w == null) continue;
                _nodes.Add(new Node
                {
                    Id = _nodes.Count, Prop = p, Path = ".", T = w, Parent = w.parent,
                    Text = w.GetComponent<TMPro.TMP_Text>(), R = w.GetComponent<Renderer>(),
                    G = w.GetComponent<Graphic>(),
                    SR = w.GetComponent<SpriteRenderer>(), Img = w.GetComponent<UnityEngine.UI.Image>(),
                    L = w.GetComponent<Light>(), PS = w.GetComponent<ParticleSystem>(),
                    // The prop root's pose is never sent.
                    Scale = new Vector3(float.NaN, 0, 0)
                });
                // Child paths start at the prop root without a leading dot, for example "Lid" or
                // "Lid#1".
                for (int i = 0; i < w.childCount; i++) Walk(w.GetChild(i), p, Seg(w, w.GetChild(i)), skipPose, skip);
            }
            Plugin.Log.LogInfo($"StationSync: watching {_nodes.Count} parts of our station.");
        }

        void Walk(Transform t, int prop, string path, bool skipPose, HashSet<Transform> skip)
        {
            // Returning here also leaves out the whole subtree, since Walk does not descend into a
            // skipped transform.
            if (skip.Contains(t)) return;
            _nodes.Add(new Node
            {
                Id = _nodes.Count, Prop = prop, Path = path, T = t, Parent = t.parent,
                Text = t.GetComponent<TMPro.TMP_Text>(), R = t.GetComponent<Renderer>(), G = t.GetComponent<Graphic>(),
                SR = t.GetComponent<SpriteRenderer>(), Img = t.GetComponent<UnityEngine.UI.Image>(),
                L = t.GetComponent<Light>(), PS = t.GetComponent<ParticleSystem>()
            });
            // Direct children of such props don't send their pose; presence, text and looks still go.
            if (skipPose) nodeMarkSkip(_nodes[_nodes.Count - 1]);
            // skipPose is passed on as false, so only the first level below the prop is marked.
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), prop, path + "/" + Seg(t, t.GetChild(i)), false, skip);
        }

        void nodeMarkSkip(Node n) { n.Scale = new Vector3(float.NaN, 0, 0); }

        // Child names repeat, so segments carry their index among same-named siblings.
        static string Seg(Transform parent, Transform child)
        {
            // Counts earlier siblings that share the child's name. With children Lid, Knob, Lid,
            // the second Lid has one same-named sibling before it and becomes "Lid#1", while the
            // first stays "Lid".
            int idx = 0;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform c = parent.GetChild(i);
                if (c == child) break;
                if (c.name == child.name) idx++;
            }
            return idx == 0 ? child.name : child.name + "#" + idx;
        }

        void Update()
        {
            // Remembering that we were linked lets the unlinked branch restart its timer when the
            // link drops.
            if (S != null && S.IsLinked) _wasLinked = true;
            else if (RoomLayout.PartnerHalf != null && CoopSession.LocalInRun)
            {
                // Not linked: after a second the partner's half is put into its idle state.
                if (_idleBuild != RoomLayout.BuildId || _wasLinked) { _idleBuild = RoomLayout.BuildId; _wasLinked = false; _idleAt = Time.unscaledTime + 1f; }
                // Uses unscaled time so a paused or slowed game clock does not delay it.
                if (_idleAt > 0 && Time.unscaledTime >= _idleAt) { _idleAt = 0; PartnerIdle.Apply(); }
            }
            if (S == null || !S.IsLinked) return;
            // Rebuild per run: the room is recreated between rounds and its contents with it.
            if (RoomLayout.BuildId != _builtFor && RoomLayout.PropCount > 0 && CoopSession.LocalInRun)
            {
                BuildNodes();
                // Ids the partner defined earlier now point at transforms of the previous room, so
                // they are looked up again in the new one.
                ResolveTargets();
                // Sends an empty StationRequest message to the partner.
                RequestAll();
            }
            if (Time.unscaledTime < _next) return;
            if (!CoopSession.LocalInRun || _nodes.Count == 0) return;
            // The interval is the inverse of the configured rate; at 5 per second the next sweep
            // is 0.2 s later.
            _next = Time.unscaledTime + 1f / Plugin.Cfg.sync.stationPerSecond;
            // An exception is logged so a failing sweep does not stop Update from running later
            // sweeps.
            try { SendChanges(); }
            catch (Exception e) { Plugin.Log.LogError("StationSync send: " + e); }
        }

        /// <summary>
        /// Polls every node, works out a flags byte and an extras byte from what differs from the
        /// cached values, and writes one record per changed node. Cached values are updated only
        /// for the fields actually written.
        /// </summary>
        void SendChanges()
        {
            MemoryStream ms = null;
            BinaryWriter w = null;
            int count = 0;
            long countPos = 0;

            foreach (Node n in _nodes)
            {
                if (n.T == null || n.T.parent != n.Parent) continue; // gone or moved to another parent
                byte flags = 0;
                Vector3 pos = n.T.localPosition, scale = n.T.localScale;
                Quaternion rot = n.T.localRotation;
                if (!n.Defined) flags |= FDefine;
                // A pose counts as changed when position or scale moves more than 0.001 units
                // (squared distance above 1e-6) or rotation turns more than 0.05 degrees.
                if (!IsPoseMarked(n) && (!n.Known || (pos - n.Pos).sqrMagnitude > 1e-6f ||
                    Quaternion.Angle(rot, n.Rot) > 0.05f || (scale - n.Scale).sqrMagnitude > 1e-6f)) flags |= FPose;
                bool act = n.T.gameObject.activeSelf;
                if (!n.Known || act != n.Active) flags |= FActive;
                string txt = n.Text != null ? n.Text.text : null;
                if (n.Text != null && (!n.Known || txt != n.TextValue)) flags |= FText;
                bool hasR = n.R != null || n.G != null;
                // The Renderer takes precedence; a UI Graphic's enabled state is used only when
                // there is no Renderer.
                bool ren = n.R != null ? n.R.enabled : (n.G != null && n.G.enabled);
                if (hasR && (!n.Known || ren != n.REnabled)) flags |= FRenderer;

                // Extras: colors, sprites, lights, particles and materials, each when enabled in the settings.
                SyncSettings S = Plugin.Cfg.sync;
                byte ex = 0;
                bool hasColor = S.syncColors && (n.G != null || n.SR != null);
                // A Graphic's color wins over a SpriteRenderer's when both exist.
                Color col = n.G != null ? n.G.color : (n.SR != null ? n.SR.color : default(Color));
                if (hasColor && (!n.Known || col != n.ColorValue)) ex |= XColor;
                Sprite sp = n.Img != null ? n.Img.sprite : (n.SR != null ? n.SR.sprite : null);
                // No sprite is sent as an empty name, which the receiver takes as "clear the
                // sprite".
                string spr = sp != null ? sp.name : "";
                if (S.syncSprites && (n.Img != null || n.SR != null) && (!n.Known || spr != n.SpriteValue)) ex |= XSprite;
                bool lOn = n.L != null && n.L.enabled; float lInt = n.L != null ? n.L.intensity : 0f;
                Color lCol = n.L != null ? n.L.color : default(Color);
                if (S.syncLights && n.L != null && (!n.Known || lOn != n.LightOn || Mathf.Abs(lInt - n.LightIntensity) > 0.01f || lCol != n.LightColor)) ex |= XLight;
                bool em = n.PS != null && n.PS.isEmitting;
                if (S.syncParticles && n.PS != null && (!n.Known || em != n.Emitting)) ex |= XParticle;
                string mat = null;
                // Particle renderers are left out of material syncing. mat stays null when
                // materials are not synced, but it is written only when XMaterial is set, which
                // needs this branch.
                if (S.syncMaterials && n.R != null && !(n.R is ParticleSystemRenderer))
                {
                    Material m = n.R.sharedMaterial;
                    mat = m != null ? m.name : "";
                    if (!n.Known || mat != n.MaterialValue) ex |= XMaterial;
                }
                if (ex != 0) flags |= FExtra;

                // Nothing changed, so the node adds no bytes and the message is not even started.
                if (flags == 0) continue;

                // The message is begun only when the first changed node is found, so a quiet sweep
                // sends nothing.
                if (ms == null)
                {
                    var m = Msg.Begin(MsgType.StationState);
                    ms = m.Item1; w = m.Item2;
                    countPos = ms.Position;
                    // Placeholder for the record count; Flush seeks back to countPos and
                    // overwrites it.
                    w.Write(0); // patched at flush
                }
                w.Write(n.Id);
                w.Write(flags);
                if ((flags & FDefine) != 0)
                {
                    w.Write(n.Prop);
                    w.Write(n.Path);
                    // Marked defined as soon as the definition is written. ResendAll or a rebuild
                    // is what clears it.
                    n.Defined = true;
                }
                if ((flags & FPose) != 0)
                {
                    Msg.Write(w, pos); Msg.Write(w, rot); Msg.Write(w, scale);
                    if (!IsPoseMarked(n)) { n.Pos = pos; n.Rot = rot; n.Scale = scale; }
                }
                if ((flags & FActive) != 0) { w.Write(act); n.Active = act; }
                if ((flags & FText) != 0) { w.Write(txt ?? ""); n.TextValue = txt; }
                if ((flags & FRenderer) != 0) { w.Write(ren); n.REnabled = ren; }
                if ((flags & FExtra) != 0)
                {
                    w.Write(ex);
                    if ((ex & XColor) != 0) { WriteColor(w, col); n.ColorValue = col; }
                    if ((ex & XSprite) != 0) { w.Write(spr); n.SpriteValue = spr; }
                    if ((ex & XLight) != 0) { w.Write(lOn); w.Write(lInt); WriteColor(w, lCol); n.LightOn = lOn; n.LightIntensity = lInt; n.LightColor = lCol; }
                    if ((ex & XParticle) != 0) { w.Write(em); n.Emitting = em; }
                    if ((ex & XMaterial) != 0) { w.Write(mat); n.MaterialValue = mat; }
                }
                // Known is set after any record, so the next sweep compares against the values
                // just written.
                n.Known = true;
                count++;

                // The size check runs after a node is written, so a message can end up one record
                // over 60000 bytes. The next changed node then starts a fresh message with its own
                // count.
                if (ms.Length > 60000) { Flush(ms, w, countPos, count); ms = null; count = 0; }
            }
            if (ms != null) Flush(ms, w, countPos, count);
        }

        /// <summary>
        /// True for prop roots and for the direct children of skipPose props; these never get
        /// FPose.
        /// </summary>
        static bool IsPoseMarked(Node n) { return float.IsNaN(n.Scale.x); }

        /// <summary>
        /// Flushes the writer so its buffered bytes land in the stream, writes the real count over
        /// the placeholder, then returns to the end so the stream is sent whole.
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
        static Color ReadColor(BinaryReader r) { return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        /// <summary>
        /// Also rejects any component whose magnitude reaches 10000, so a position of 12000 on one
        /// axis makes the whole pose be ignored.
        /// </summary>
        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Mathf.Abs(v) < 10000f; }
        static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        static bool Finite(Quaternion q) { return Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w); }
        static bool Finite(Color c) { return Finite(c.r) && Finite(c.g) && Finite(c.b) && Finite(c.a); }

        // Sprite lookup by name; cached, rescanned at most every two seconds since
        // Resources.FindObjectsOfTypeAll is expensive.
        static Dictionary<string, Sprite> _sprites;
        static float _nextSpriteScan;
        /// <summary>
        /// A name found in the cache returns immediately. A miss rescans all loaded sprites unless
        /// the last scan was less than two seconds ago. The very first call always scans because
        /// the cache is null.
        /// </summary>
        static Sprite FindSprite(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Sprite s;
            if (_sprites != null && _sprites.TryGetValue(name, out s)) return s;
            if (_sprites != null && Time.unscaledTime < _nextSpriteScan) return null;
            _nextSpriteScan = Time.unscaledTime + 2f;
            _sprites = new Dictionary<string, Sprite>();
            // When several sprites share a name, the first one returned by the scan is kept.
            foreach (Sprite o in Resources.FindObjectsOfTypeAll<Sprite>())
                if (o != null && !_sprites.ContainsKey(o.name)) _sprites[o.name] = o;
            _sprites.TryGetValue(name, out s);
            return s;
        }

        void RequestAll()
        {
            if (S == null || !S.IsLinked) return;
            S.Send(Msg.Begin(MsgType.StationRequest).Item1, false);
        }

        // --- receiver ---
        class Target
        {
            /// <summary>
            /// Receiver-side counterpart of Node: the prop index and path the partner defined, plus
            /// the transform and components they resolved to here. T is null while unresolved.
            /// </summary>
            public int Prop;
            public string Path;
            public Transform T;
            public TMPro.TMP_Text Text;
            public Renderer R;
            public Graphic G;
            public SpriteRenderer SR;
            public UnityEngine.UI.Image Img;
            public Light L;
            public ParticleSystem PS;
        }

        void ResolveTargets()
        {
            foreach (Target t in _targets.Values) Resolve(t);
        }

        static void Resolve(Target t)
        {
            t.T = null; t.Text = null; t.R = null; t.G = null; t.SR = null; t.Img = null; t.L = null; t.PS = null;
            // A new target starts with Prop -1, so it stays unresolved until a define record
            // arrives.
            if (t.Prop < 0 || t.Prop >= RoomLayout.PropCount) return;
            Transform cur = RoomLayout.GetProp(t.Prop).Item1;
            if (cur == null) return;
            // "." means the prop root itself; any other path is followed one segment at a time
            // from the root.
            if (t.Path != ".")
            {
                foreach (string seg in t.Path.Split('/'))
                {
                    string name = seg;
                    int idx = 0, hash = seg.LastIndexOf('#');
                    // A suffix after the last '#' that parses as a number is the sibling index,
                    // and the rest is the name. If the suffix does not parse, TryParse leaves idx
                    // at 0 and the whole segment is matched as the name.
                    if (hash > 0 && int.TryParse(seg.Substring(hash + 1), out idx)) { name = seg.Substring(0, hash); }
                    Transform found = null;
                    for (int i = 0; i < cur.childCount; i++)
                    {
                        Transform c = cur.GetChild(i);
                        if (c.name != name) continue;
                        // Skips idx earlier same-named children. For "Lid#1" the first Lid drops
                        // idx from 1 to 0, and the second Lid is taken.
                        if (idx-- == 0) { found = c; break; }
                    }
                    // A missing segment leaves every reference null, so later records for this id
                    // are skipped until it is defined again.
                    if (found == null) return;
                    cur = found;
                }
            }
            t.T = cur;
            t.Text = cur.GetComponent<TMPro.TMP_Text>();
            t.R = cur.GetComponent<Renderer>();
            t.G = cur.GetComponent<Graphic>();
            t.SR = cur.GetComponent<SpriteRenderer>();
            t.Img = cur.GetComponent<UnityEngine.UI.Image>();
            t.L = cur.GetComponent<Light>();
            t.PS = cur.GetComponent<ParticleSystem>();
        }

        /// <summary>
        /// Reads a count followed by that many records in the layout SendChanges writes. Each
        /// record is read completely before anything is applied, so the reader stays aligned even
        /// when a record is discarded.
        /// </summary>
        public void Receive(BinaryReader r)
        {
            int n = r.ReadInt32();
            for (int k = 0; k < n; k++)
            {
                int id = r.ReadInt32();
                byte flags = r.ReadByte();
                Target t;
                // Negative ids, or new ids beyond MaxTargets, leave t null; their fields are still
                // consumed below.
                if (!_targets.TryGetValue(id, out t) && id >= 0 && _targets.Count < MaxTargets)
                    _targets[id] = t = new Target { Prop = -1, Path = "" };

                int prop = -1;
                string path = null;
                if ((flags & FDefine) != 0) { prop = r.ReadInt32(); path = r.ReadString(); }

                Vector3 pos = default(Vector3), scale = default(Vector3);
                Quaternion rot = default(Quaternion);
                bool act = false, ren = false;
                string txt = null;
                if ((flags & FPose) != 0) { pos = Msg.ReadVector3(r); rot = Msg.ReadQuaternion(r); scale = Msg.ReadVector3(r); }
                if ((flags & FActive) != 0) act = r.ReadBoolean();
                if ((flags & FText) != 0) txt = r.ReadString();
                if ((flags & FRenderer) != 0) ren = r.ReadBoolean();

                byte ex = 0;
                Color col = default(Color), lCol = default(Color);
                string spr = null, mat = null;
                bool lOn = false, em = false;
                float lInt = 0f;
                if ((flags & FExtra) != 0)
                {
                    ex = r.ReadByte();
                    if ((ex & XColor) != 0) col = ReadColor(r);
                    if ((ex & XSprite) != 0) spr = r.ReadString();
                    if ((ex & XLight) != 0) { lOn = r.ReadBoolean(); lInt = r.ReadSingle(); lCol = ReadColor(r); }
                    if ((ex & XParticle) != 0) em = r.ReadBoolean();
                    if ((ex & XMaterial) != 0) mat = r.ReadString();
                }

                // The record has been fully read at this point, so dropping it does not shift the
                // next one.
                if (t == null) continue;
                // A define with a path longer than 1024 characters is ignored, and the target
                // keeps its previous prop and path.
                if ((flags & FDefine) != 0 && path.Length <= 1024)
                {
                    t.Prop = prop; t.Path = path;
                    Resolve(t);
                }
                // Values for a target that did not resolve in our copy are dropped.
                if (t.T == null) continue;

                // Position, rotation and scale are applied together or not at all, so one
                // out-of-range component rejects the whole pose.
                if ((flags & FPose) != 0 && Finite(pos) && Finite(rot) && Finite(scale))
                {
                    t.T.localPosition = pos; t.T.localRotation = rot;
                    t.T.localScale = scale;
                }
                // SetActive is called only when the state actually differs.
                if ((flags & FActive) != 0 && t.T.gameObject.activeSelf != act) t.T.gameObject.SetActive(act);
                if ((flags & FText) != 0 && t.Text != null) t.Text.text = txt;
                // Off-stage renderers are not switched back on here, so they stay as the
                // LateUpdate sweep left them. A Graphic is only touched when there is no Renderer
                // and it lies within 25 units of the origin.
                if ((flags & FRenderer) != 0 && t.R != null && !IsHiddenOffStage(t.R)) t.R.enabled = ren;
                else if ((flags & FRenderer) != 0 && t.R == null && t.G != null &&
                    t.G.transform.position.magnitude <= 25f) t.G.enabled = ren;

                if (ex != 0)
                {
                    if ((ex & XColor) != 0 && Finite(col))
                    {
                        // As on the sender, a Graphic takes the color before a SpriteRenderer.
                        if (t.G != null) t.G.color = col;
                        else if (t.SR != null) t.SR.color = col;
                    }
                    if ((ex & XSprite) != 0 && spr.Length <= 256)
                    {
                        // A sprite we don't have leaves the current one as it was.
                        Sprite sp = spr.Length == 0 ? null : FindSprite(spr);
                        // An empty name clears the sprite, a known name sets it, and an unknown
                        // name changes nothing.
                        if (sp != null || spr.Length == 0)
                        {
                            if (t.Img != null) t.Img.sprite = sp;
                            else if (t.SR != null) t.SR.sprite = sp;
                        }
                    }
                    // Names are compared with the " (Instance)" suffix removed, so "Metal
                    // (Instance)" against "Metal" counts as the same and causes no swap. A
                    // material that cannot be found leaves the current one.
                    if ((ex & XMaterial) != 0 && t.R != null && mat.Length > 0 && mat.Length <= 256 &&
                        // A partner material put on by the partner view stays.
                        !(t.R.sharedMaterial != null && t.R.sharedMaterial.name.Contains("(coop partner)")) &&
                        (t.R.sharedMaterial == null || t.R.sharedMaterial.name.Replace(" (Instance)", "") != mat.Replace(" (Instance)", "")))
                    {
                        Material m = PartnerView.FindMaterial(mat);
                        if (m != null)
                        {
                            t.R.sharedMaterial = m;
                        }
                    }
                    if ((ex & XLight) != 0 && t.L != null && Finite(lInt) && Finite(lCol))
                    {
                        // Enabled state, intensity and color are applied together, and only when
                        // intensity and every color channel pass Finite.
                        t.L.enabled = lOn; t.L.intensity = lInt; t.L.color = lCol;
                    }
                    // Only particle systems within 25 units of the origin are started or stopped.
                    if ((ex & XParticle) != 0 && t.PS != null &&
                        t.PS.transform.position.magnitude <= 25f)
                    {
                        // Play(false) leaves child systems alone. StopEmitting lets particles
                        // already alive finish instead of clearing them.
                        if (em && !t.PS.isEmitting) t.PS.Play(false);
                        else if (!em && t.PS.isEmitting) t.PS.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                    }
                }
            }
        }

        /// <summary>
        /// Either the transform or the centre of the renderer's bounds being beyond 25 units is
        /// enough to count as off stage.
        /// </summary>
        static bool IsHiddenOffStage(Renderer r)
        {
            // The stage lies within 25 units of the origin; anything farther is off stage.
            return r.transform.position.magnitude > 25f || r.bounds.center.magnitude > 25f;
        }

        void LateUpdate()
        {
            // Pieces of the partner's half that sit off stage are switched off, ten times a second.
            GameObject partner = RoomLayout.PartnerHalf;
            // Runs at most every 0.1 s of unscaled time, and only while a partner half exists.
            if (partner == null || Time.unscaledTime < _nextSweep) return;
            _nextSweep = Time.unscaledTime + 0.1f;
            if (partner != _sweptHalf)
            {
                _sweptHalf = partner;
                // The true argument includes inactive children, so pieces that are switched on
                // later are also covered.
                _sweepR = partner.GetComponentsInChildren<Renderer>(true);
                _sweepG = partner.GetComponentsInChildren<Graphic>(true);
            }
            int hidden = 0;
            foreach (Renderer rend in _sweepR)
            {
                if (rend == null || !rend.enabled || !IsHiddenOffStage(rend)) continue;
                rend.enabled = false;
                hidden++;
                if (!_sweepLogged) Plugin.Log.LogInfo("StationSync: hid off-stage copy piece " + rend.name);
            }
            foreach (Graphic g in _sweepG)
            {
                // Graphics are judged by their transform position only, without the bounds test
                // used for renderers.
                if (g == null || !g.enabled || g.transform.position.magnitude <= 25f) continue;
                g.enabled = false;
                hidden++;
                if (!_sweepLogged) Plugin.Log.LogInfo("StationSync: hid off-stage copy graphic " + g.name);
            }
            // Every piece hidden in the first sweep that hid anything is logged; later sweeps hide
            // silently.
            if (hidden > 0) _sweepLogged = true;
        }
    }
}
