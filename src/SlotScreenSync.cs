/*
 * Mirrors the partner's slot reels on the local screen in both directions. Update throttles Send,
 * which hashes the visible symbols of the five columns and sends a ScreenSymbols message only on
 * change or on a two-second resend. Receive validates that message and hands it to Apply, which
 * finds the copied columns through FindColumns, hides their own children and places pooled clones
 * built by Take from per-kind templates made in GetTemplate. A Harmony postfix on the game's pool
 * spawner feeds OnLocalEffect, and ReceiveEffect replays those effects under the screen camera
 * with per-second and live-count caps. FindColumns must succeed before clones or effects are
 * placed, and a layout rebuild destroys every clone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CloverPitCoop.Net;
using HarmonyLib;
using UnityEngine;

namespace CloverPitCoop
{
    // The partner's reels, built from the game's own symbol prefabs.
    //
    // The sender walks the five reel columns, keeps the active symbols that sit near the screen
    // camera's viewport, and hashes their kind, modifier, row, scale, animation state and material.
    // A message goes out only when that hash changes, or every two seconds as a resend.
    //
    // The receiver copies the columns of the local screen, hides everything in them that is not
    // ours, and places pooled clones of per-kind templates. Templates are inert instances of the
    // symbol prefab with every modifier holder switched off, plus an extra outline child that
    // shows while the partner's symbol is animating. Clones are pooled per kind and reused.
    //
    // Local screen effects spawned from the game's pool are forwarded as well, relative to the
    // screen camera, and replayed on the partner's side with a per-second and live-count cap.
    internal class SlotScreenSync : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static entry points IsReelColumn and the pool patch reach the
        /// component through it and do nothing while it is null.
        /// </summary>
        public static SlotScreenSync Instance { get; private set; }
        private CoopSession S { get { return CoopSession.Instance; } }
        private const int Columns = 5;
        /// <summary>
        /// Five columns of 48 give the 240-item ceiling that Receive enforces on incoming messages.
        /// </summary>
        private const int MaxPerColumn = 48;
        private const int MaxClonesPerKind = 64;
        private const int MaxEffectNameLength = 64;
        private const int MaxLiveEffects = 48;
        private const int MaxEffectsPerSecond = 60;

        void Awake() { Instance = this; }

        /// <summary>
        /// Earliest unscaled time at which Update may call Send again.
        /// </summary>
        private float _next;
        /// <summary>
        /// Hash of the last symbol state that was sent; with _nextResend it decides whether Send
        /// writes a message.
        /// </summary>
        private int _lastHash;
        private float _nextResend;
        private GameObject _templateHolder;
        private string _lastDiag;
        private float _nextDiag;
        private static Camera _ourScreenCam;
        private float _fxWindow;
        private int _fxCount;
        // the visible symbols per column, rebuilt by Send()
        private readonly List<(int column, SymbolScript sym)> _visible = new List<(int, SymbolScript)>();
        private readonly Dictionary<SymbolScript.Kind, Template> _templates = new Dictionary<SymbolScript.Kind, Template>();
        private readonly List<Clone> _clones = new List<Clone>();
        /// <summary>
        /// RoomLayout.BuildId that _cols were copied for; -1 forces the first FindColumns call to
        /// copy them.
        /// </summary>
        private int _builtFor = -1;
        private readonly Transform[] _cols = new Transform[Columns];
        /// <summary>
        /// Every clone this component instantiated, so Apply can tell its own children apart from
        /// the copied screen's original symbols.
        /// </summary>
        private readonly HashSet<GameObject> _ours = new HashSet<GameObject>();
        private readonly Dictionary<string, GameObject> _fxTemplates = new Dictionary<string, GameObject>();
        private readonly List<GameObject> _liveFx = new List<GameObject>();
        private readonly HashSet<string> _logged = new HashSet<string>();
        /// <summary>
        /// Cache of each symbol's first SkinnedMeshRenderer, shared by all instances and cleared
        /// wholesale once it passes 1024 entries.
        /// </summary>
        private static readonly Dictionary<Component, SkinnedMeshRenderer> _mainR = new Dictionary<Component, SkinnedMeshRenderer>();

        void Update()
        {
            try
            {
                // Sending needs a linked session, a local run in progress and the rebuild option
                // on; otherwise nothing is hashed or sent.
                if (S == null || !S.IsLinked || !CoopSession.LocalInRun
                    || !Plugin.Cfg.sync.rebuildPartnerScreen)
                    return;
                if (Time.unscaledTime < _next) return;
                // The configured rate is clamped to at least one per second, so 10 gives a send
                // every 0.1 s and 0 or a negative value gives one per second.
                _next = Time.unscaledTime + 1f / Mathf.Max(1f, Plugin.Cfg.sync.stationPerSecond);
                Send();
            }
            catch (Exception e) { LogOnce("send", e); }
        }
        private void Send()
        {
            var game = SlotMachineScript.instance;
            if (game == null || game.columnsRectTr == null || game.columnsRectTr.Length < Columns)
                return;
            // The camera is only used to drop symbols far outside the view; if none is found,
            // every active symbol is kept.
            var cam = ScreenCamera(game.columnsRectTr[0]);
            _visible.Clear();
            // The hash covers each column's scroll position and every kept symbol; multiplying by
            // 31 wraps around under C#'s default unchecked arithmetic rather than failing.
            int h = 17;
            for (int i = 0; i < Columns; i++)
            {
                var col = game.columnsRectTr[i];
                // A missing column aborts the whole send, so no partial state goes out.
                if (col == null) return;
                h = h * 31 + Quantize(col.localPosition.y);
                // n counts kept symbols only, so at most 48 per column are written no matter how
                // many children a column has.
                for (int k = 0, n = 0; k < col.childCount && n < MaxPerColumn; k++)
                {
                    var ct = col.GetChild(k);
                    if (!ct.gameObject.activeSelf) continue;
                    var s = ct.GetComponent<SymbolScript>();
                    if (s == null) continue;
                    if (cam != null)
                    {
                        var vp = cam.WorldToViewportPoint(ct.position);
                        // Symbols are kept up to 35% of the viewport height above or below the
                        // visible area, so ones scrolling in or out still reach the partner.
                        if (vp.y < -0.35f || vp.y > 1.35f) continue;
                    }
                    _visible.Add((i, s));
                    n++;
                    h = h * 31 + (int)s.kind * 7 + (int)s.ModifierGet() * 13 + Quantize(ct.localPosition.y)
                      + Quantize(ct.localScale.y) * 3 + (s.IsAnimationPlaying() ? 5 : 0);
                    var m = MainRenderer(s);
                    // The material's instance ID is part of the hash, so a material change
                    // triggers a send even when kind, modifier and position stay the same.
                    if (m != null && m.sharedMaterial != null) h = h * 7 + m.sharedMaterial.GetInstanceID();
                }
            }

            // Unchanged state is skipped until the resend time passes, so a partner who missed or
            // discarded a message catches up within two seconds.
            if (h == _lastHash && Time.unscaledTime < _nextResend) return;
            _lastHash = h;
            _nextResend = Time.unscaledTime + 2f;
            var (ms, w) = Msg.Begin(MsgType.ScreenSymbols);
            // Column positions go first, then a count and the symbols in the order they were
            // collected, matching what Receive reads.
            for (int i = 0; i < Columns; i++) Msg.Write(w, game.columnsRectTr[i].localPosition);
            w.Write((ushort)_visible.Count);
            foreach (var (col, s) in _visible)
            {
                var ct = s.transform;
                w.Write((byte)col);
                w.Write((short)s.kind);
                w.Write((short)s.ModifierGet());
                Msg.Write(w, ct.localPosition);
                Msg.Write(w, ct.localScale);
                w.Write(s.IsAnimationPlaying());
                var r = MainRenderer(s);
                // The material is sent by name, because instance IDs mean nothing on the other
                // machine; an empty string tells the receiver to leave the clone's material alone.
                w.Write(r != null && r.sharedMaterial != null ? r.sharedMaterial.name : "");
            }
            S.Send(ms, bulk: true);
        }
        /// <summary>
        /// Quantizes to 1/200 of a unit, so y = 0.123 becomes round(24.6) = 25 and jitter smaller
        /// than that does not change the hash.
        /// </summary>
        private static int Quantize(float v) { return Mathf.RoundToInt(v * 200f); }

        /// <summary>
        /// Prefers the camera of the enclosing canvas, then falls back to any camera found among
        /// the column's parents.
        /// </summary>
        private static Camera ScreenCamera(Transform column)
        {
            var canvas = column.GetComponentInParent<Canvas>();
            if (canvas != null && canvas.worldCamera != null) return canvas.worldCamera;
            return column.GetComponentInParent<Camera>();
        }

        private static SkinnedMeshRenderer MainRenderer(Component s)
        {
            SkinnedMeshRenderer r;
            // A cached renderer is reused only while it still exists and is active in the
            // hierarchy; otherwise it is looked up again.
            if (_mainR.TryGetValue(s, out r) && r != null && r.gameObject.activeInHierarchy) return r;
            if (_mainR.Count > 1024) _mainR.Clear();
            r = s.GetComponentInChildren<SkinnedMeshRenderer>();
            if (r != null) _mainR[s] = r;
            return r;
        }

        public void Receive(BinaryReader r)
        {
            var colPos = new Vector3[Columns];
            for (int i = 0; i < Columns; i++) colPos[i] = Msg.ReadVector3(r);
            int count = r.ReadUInt16();
            // More than 5 × 48 = 240 items cannot come from a well-formed sender, so the whole
            // message is dropped before anything is allocated.
            if (count > Columns * MaxPerColumn) return;
            var items = new List<(int col, SymbolScript.Kind kind, SymbolScript.Modifier mod,
                Vector3 lp, Vector3 scale, bool anim, string mat)>(count);
            for (int i = 0; i < count; i++)
            {
                // Every field is read even for items that are later rejected, so the reader stays
                // aligned on the next item.
                int col = r.ReadByte();
                var kind = (SymbolScript.Kind)r.ReadInt16();
                var mod = (SymbolScript.Modifier)r.ReadInt16();
                var lp = Msg.ReadVector3(r);
                var scale = Msg.ReadVector3(r);
                bool anim = r.ReadBoolean();
                string mat = r.ReadString();
                // An item is skipped when its column is out of range, its position or scale is not
                // finite, its scale is longer than 20, its material name is longer than 128
                // characters, or its kind is not a real symbol kind.
                if (col >= Columns || !Finite(lp) || !Finite(scale) || scale.magnitude > 20f || mat.Length > 128
                    || !Enum.IsDefined(typeof(SymbolScript.Kind), kind)
                    || kind == SymbolScript.Kind.Undefined || kind == SymbolScript.Kind.Count)
                    continue;
                // An unknown modifier is shown as Empty instead of dropping the symbol.
                if (!Enum.IsDefined(typeof(SymbolScript.Modifier), mod)) mod = SymbolScript.Modifier.Empty;
                items.Add((col, kind, mod, lp, scale, anim, mat));
            }
            try { Apply(colPos, items); }
            catch (Exception e) { LogOnce("apply", e); }
        }

        // public so a patch can tell whether a transform is one of this screen's copied reel columns
        public static bool IsReelColumn(Transform t)
        {
            var inst = Instance;
            // Answers false without touching anything when sync is off or the transform is not in
            // the live screen copy.
            if (inst == null || t == null || !Plugin.Cfg.sync.rebuildPartnerScreen
                || !VisualCopy.InLiveScreen(t)) return false;
            // FindColumns may rebuild the columns and destroy all clones as a side effect; any
            // exception counts as "not a reel column".
            try { if (!inst.FindColumns()) return false; } catch { return false; }
            return Array.IndexOf(inst._cols, t) >= 0;
        }

        // ---------------------------------------------------------------- the partner's cloned columns

        private bool FindColumns()
        {
            // The copies stay valid while the room layout build is unchanged; _cols[0] is nulled
            // on failure, so a failed lookup is retried on the next call.
            if (_builtFor == RoomLayout.BuildId && _cols[0] != null) return true;
            // A new layout invalidates every clone, so all are destroyed and each template's Made
            // count restarts at zero, letting Take build up to 64 per kind again.
            foreach (var c in _clones) if (c.Go != null) Destroy(c.Go);
            _clones.Clear();
            foreach (var t in _templates.Values) t.Made = 0;
            _builtFor = RoomLayout.BuildId;
            var game = SlotMachineScript.instance;
            if (game == null || game.columnsRectTr == null || game.columnsRectTr.Length < Columns)
                return false;
            for (int i = 0; i < Columns; i++)
            {
                _cols[i] = RoomLayout.CopyOf(game.columnsRectTr[i]);
                // Every copied column must exist and sit in the live screen; one failure marks the
                // set invalid and no column is used.
                if (_cols[i] == null || !VisualCopy.InLiveScreen(_cols[i])) { _cols[0] = null; return false; }
            }
            return true;
        }

        private void Apply(Vector3[] colPos, List<(int col, SymbolScript.Kind kind, SymbolScript.Modifier mod,
            Vector3 lp, Vector3 scale, bool anim, string mat)> items)
        {
            if (!FindColumns()) return;
            var lay = VisualCopy.ScreenLayer;
            // Columns take the host's positions; everything in them that is not ours hides.
            for (int c = 0; c < Columns; c++)
            {
                // Column positions are applied only when finite, so a bad vector leaves the column
                // where it was.
                if (Finite(colPos[c])) _cols[c].localPosition = colPos[c];
                for (int k = 0; k < _cols[c].childCount; k++)
                {
                    var g = _cols[c].GetChild(k).gameObject;
                    // The copied screen's original symbols are hidden; clones in _ours are left
                    // alone here and handled by the Used pass below.
                    if (g.activeSelf && !IsOurs(g)) g.SetActive(false);
                }
            }
            // Every clone starts the frame unused; Take hands out unused clones of the right kind,
            // and those still unused at the end are hidden.
            foreach (var g in _clones) g.Used = false;
            foreach (var it in items)
            {
                var t = Take(it.kind, lay);
                // A null clone means the kind has no prefab or has reached 64 clones, and that
                // symbol is simply not shown.
                if (t == null) continue;
                t.Used = true;
                var ln = t.Go.transform;
                // Take creates clones under column 0, so a clone moves to its column here and may
                // move again when reused for another column.
                if (ln.parent != _cols[it.col]) ln.SetParent(_cols[it.col], false);
                ln.localPosition = it.lp;
                ln.localRotation = Quaternion.identity;
                ln.localScale = it.scale;
                if (!t.Go.activeSelf) t.Go.SetActive(true);
                foreach (var m in t.Mods)
                    if (m.Value != null && m.Value.activeSelf != (m.Key == it.mod)) m.Value.SetActive(m.Key == it.mod);
                if (t.Main != null && it.mat.Length > 0
                    && (t.Main.sharedMaterial == null || t.Main.sharedMaterial.name != it.mat))
                {
                    // The material is only looked up when its name differs from the current one,
                    // so steady state costs no lookup.
                    var mat = PartnerView.FindMaterial(it.mat);
                    if (mat != null) t.Main.sharedMaterial = mat;
                }
                // The playAnim trigger fires only when animation starts, not on every message
                // while it stays on; Animating holds the previous state.
                if (it.anim && !t.Animating)
                {
                    foreach (var a in t.Anims) if (a != null) { a.enabled = true; a.SetTrigger("playAnim"); }
                }
                if (t.Outline != null && t.Outline.activeSelf != it.anim) t.Outline.SetActive(it.anim);
                t.Animating = it.anim;
            }
            foreach (var c in _clones)
            {
                if (!c.Used && c.Go != null && c.Go.activeSelf)
                {
                    c.Go.SetActive(false);
                    // A hidden clone loses its Animating flag, so the next time it animates the
                    // trigger fires again.
                    c.Animating = false;
                }
            }
            Diagnose(items.Count);
        }

        private void Diagnose(int count)
        {
            // Diagnostics run at most every three seconds, and the timer only advances when a new
            // message is logged.
            if (Time.unscaledTime < _nextDiag) return;
            Clone first = null;
            foreach (var c in _clones)
                if (c.Used && c.Go != null) { first = c; break; }
            string msg = string.Format("{0} symbols, columns active={1} col0 y={2:0.00}",
                count, _cols[0].gameObject.activeInHierarchy, _cols[0].localPosition.y);
            if (first != null)
            {
                var r = first.Main;
                var cam = ScreenCamera(_cols[0]);
                var vp = cam != null ? cam.WorldToViewportPoint(first.Go.transform.position) : Vector3.zero;
                msg += string.Format("; first {0} active={1} layer={2} local={3} scale={4}",
                        first.Kind, first.Go.activeInHierarchy, first.Go.layer,
                        first.Go.transform.localPosition, first.Go.transform.lossyScale)
                    + " renderer=" + (r != null
                        ? r.enabled + "/" + r.gameObject.activeInHierarchy + "/" + r.gameObject.layer
                          + "/" + (r.sharedMaterial != null ? r.sharedMaterial.name : "none")
                        : "none")
                    + string.Format(" cam={0} viewport={1}",
                        cam != null ? cam.name + " on=" + cam.isActiveAndEnabled + " mask=" + cam.cullingMask : "none",
                        vp);
            }
            // An identical summary is not logged again.
            if (msg == _lastDiag) return;
            _lastDiag = msg;
            _nextDiag = Time.unscaledTime + 3f;
            Plugin.Log.LogInfo("SlotScreenSync: partner reels " + msg);
        }

        // ---------------------------------------------------------------- clone production

        private bool IsOurs(GameObject g) { return _ours.Contains(g); }

        private Clone Take(SymbolScript.Kind kind, int layer)
        {
            // Any unused clone of the same kind is reused before a new one is made, so the pool
            // grows only to the largest count of one kind shown at once.
            foreach (var c in _clones) if (!c.Used && c.Kind == kind && c.Go != null) return c;
            var tmpl = GetTemplate(kind);
            // Made counts clones created since the last rebuild, capping each kind at 64.
            if (tmpl == null || tmpl.Made >= MaxClonesPerKind) return null;
            tmpl.Made++;
            var go = Instantiate(tmpl.Go, _cols[0], false);
            go.name = "Partner symbol " + kind;
            // Every child is moved to the screen layer so the screen camera renders the clone; a
            // negative layer leaves the prefab's layers as they are.
            if (layer >= 0) foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            var clone = new Clone { Go = go, Kind = kind,
                Main = go.GetComponentInChildren<SkinnedMeshRenderer>(true),
                Anims = go.GetComponentsInChildren<Animator>(true),
                Mods = new Dictionary<SymbolScript.Modifier, GameObject>() };
            // Modifier holders and the outline are found by paths recorded on the template,
            // because the clone's objects are new instances.
            foreach (var p in tmpl.ModPaths)
            {
                var m = go.transform.Find(p.Value);
                if (m != null) clone.Mods[p.Key] = m.gameObject;
            }
            if (tmpl.OutlinePath != null)
            {
                var o = go.transform.Find(tmpl.OutlinePath);
                if (o != null) clone.Outline = o.gameObject;
            }
            // the clones sit in a copied screen the game's culling does not know about
            foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                r.updateWhenOffscreen = true;
            // New clones start hidden; Apply activates them once position, scale and modifier are
            // set.
            go.SetActive(false);
            _clones.Add(clone);
            _ours.Add(go);
            return clone;
        }

        private Template GetTemplate(SymbolScript.Kind kind)
        {
            Template tp;
            if (_templates.TryGetValue(kind, out tp)) return tp;
            // A null entry is stored first, so a kind whose prefab cannot be found is not looked
            // up again.
            _templates[kind] = null;
            string prefabName = SymbolScript.GetPrefabName(kind);
            var prefab = string.IsNullOrEmpty(prefabName) ? null : Panik.AssetMaster.GetPrefab(prefabName);
            if (prefab == null) return null;
            EnsureTemplateHolder();
            // The instance sits under the inactive holder, so the template itself is never
            // rendered.
            var go = Instantiate(prefab, _templateHolder.transform, false);
            // Records where a modifier holder sits relative to the template root and turns it off,
            // so clones start with no modifier showing.
            void Mod(SymbolScript.Modifier m, GameObject holder)
            {
                if (holder == null) return;
                tp.ModPaths[m] = PathFrom(go.transform, holder.transform);
                holder.SetActive(false);
            }
            var sym = go.GetComponent<SymbolScript>();
            tp = new Template { Go = go, ModPaths = new Dictionary<SymbolScript.Modifier, string>() };
            if (sym != null)
            {
                Mod(SymbolScript.Modifier.InstantReward, sym.modifierHolder_InstantReward);
                Mod(SymbolScript.Modifier.Ticket, sym.modifierHolder_Ticket);
                Mod(SymbolScript.Modifier.Golden, sym.modifierHolder_Golden);
                Mod(SymbolScript.Modifier.Repetition, sym.modifierHolder_Repetition);
                Mod(SymbolScript.Modifier.Battery, sym.modifierHolder_Battery);
                Mod(SymbolScript.Modifier.Chain, sym.modifierHolder_Chain);
                Mod(SymbolScript.Modifier.Revenge, sym.modifierHolder_Revenge);
                Mod(SymbolScript.Modifier.SMult, sym.modifierHolder_SMult);
                Mod(SymbolScript.Modifier.Interest, sym.modifierHolder_Interest);
                Mod(SymbolScript.Modifier.Copy, sym.modifierHolder_Copy);
            }
            // Outline: a copy of the animated body just behind it, in the game's rainbow material,
            // shown while the partner's symbol animates.
            var anim = go.GetComponentInChildren<Animator>(true);
            if (anim != null)
            {
                var outline = Instantiate(anim.gameObject, anim.transform.parent, false);
                outline.name = "Coop outline";
                // The outline is pushed 2.5 units along local z from the animated body.
                outline.transform.localPosition = anim.transform.localPosition + new Vector3(0f, 0f, 2.5f);
                outline.transform.localRotation = anim.transform.localRotation;
                outline.transform.localScale = anim.transform.localScale;
                try
                {
                    var mat = Panik.Colors.GetMaterial_RainbowPausable();
                    foreach (var r in outline.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        if (mat != null) r.sharedMaterial = mat;
                }
                catch { }
                outline.SetActive(false);
                // The outline is stored as a path and switched off, so Take can find it in every
                // clone and Apply can turn it on while animating.
                tp.OutlinePath = PathFrom(go.transform, outline.transform);
            }
            VisualCopy.MakeInert(go, false, false);
            _templates[kind] = tp;
            return tp;
        }

        private void EnsureTemplateHolder()
        {
            if (_templateHolder != null) return;
            _templateHolder = new GameObject("CloverPitCoop.SymbolTemplates");
            _templateHolder.SetActive(false);
            // The holder is inactive, so templates under it never render, and it survives scene
            // loads so cached templates stay usable.
            DontDestroyOnLoad(_templateHolder);
        }

        /// <summary>
        /// Builds a slash-separated path of child names below root, such as "Body/Holder", for
        /// Transform.Find on a copy; it is empty when t is root itself.
        /// </summary>
        private static string PathFrom(Transform root, Transform t)
        {
            var names = new List<string>();
            for (; t != null && t != root; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names);
        }

        // ---------------------------------------------------------------- screen effects

        private void OnLocalEffect(string name, Vector3 pos)
        {
            // Only pool spawns whose names start with "Effect " and are at most 64 characters long
            // are forwarded.
            if (name == null || !name.StartsWith("Effect ") || name.Length > MaxEffectNameLength) return;
            if (S == null || !S.IsLinked || !CoopSession.LocalInRun || !Plugin.Cfg.sync.rebuildPartnerScreen)
                return;
            var game = SlotMachineScript.instance;
            if (game == null || game.columnsRectTr == null || game.columnsRectTr.Length == 0
                || game.columnsRectTr[0] == null)
                return;
            // The screen camera is found once and kept in a static field.
            if (_ourScreenCam == null) _ourScreenCam = ScreenCamera(game.columnsRectTr[0]);
            if (_ourScreenCam == null) return;
            // The position is sent relative to the screen camera, because world positions differ
            // between the two screens.
            var local = _ourScreenCam.transform.InverseTransformPoint(pos);
            // Anything farther than 30 units (30² = 900) from the camera is not treated as a
            // screen effect.
            if (local.sqrMagnitude > 900f) return;
            var (ms, w) = Msg.Begin(MsgType.ScreenEffect);
            w.Write(name);
            Msg.Write(w, local);
            S.Send(ms, bulk: true);
        }

        public void ReceiveEffect(BinaryReader r)
        {
            string name = r.ReadString();
            var local = Msg.ReadVector3(r);
            // Incoming effects get the same name and distance checks as outgoing ones, plus a
            // finiteness check.
            if (name.Length > MaxEffectNameLength || !name.StartsWith("Effect ") || !Finite(local)
                || local.sqrMagnitude > 900f)
                return;
            // A fixed window restarts once more than a second has passed since it began; the count
            // still rises for dropped effects, so at most 60 are played per window.
            if (Time.unscaledTime - _fxWindow > 1f)
            {
                _fxWindow = Time.unscaledTime;
                _fxCount = 0;
            }
            if (++_fxCount > MaxEffectsPerSecond) return;
            try
            {
                if (!FindColumns()) return;
                var cam = ScreenCamera(_cols[0]);
                if (cam == null) return;
                var tmpl = FxTemplate(name);
                if (tmpl == null) return;
                // Entries already destroyed by their six-second timer show as null and are removed
                // before counting.
                _liveFx.RemoveAll(g => g == null);
                if (_liveFx.Count >= MaxLiveEffects)
                {
                    // At 48 live effects the oldest is destroyed to make room, so a burst replaces
                    // effects instead of piling up.
                    Destroy(_liveFx[0]);
                    _liveFx.RemoveAt(0);
                }
                // Parenting to the camera makes the received camera-relative position land at the
                // same spot on this screen.
                var fx = Instantiate(tmpl, cam.transform, false);
                fx.name = "Partner " + name;
                fx.transform.localPosition = local;
                fx.transform.localRotation = Quaternion.identity;
                int lay = VisualCopy.ScreenLayer;
                if (lay >= 0)
                    foreach (var t in fx.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = lay;
                fx.SetActive(true);
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var em = ps.emission;
                    em.enabled = true;
                    // Emission is switched on and every particle system is started; the loop
                    // already visits each child system, so Play(false) does not need to reach
                    // children itself.
                    ps.Play(false);
                }
                _liveFx.Add(fx);
                // Each effect removes itself after six seconds even if the live cap is never
                // reached.
                Destroy(fx, 6f);
            }
            catch (Exception e) { LogOnce("effect", e); }
        }

        private GameObject FxTemplate(string name)
        {
            GameObject t;
            if (_fxTemplates.TryGetValue(name, out t)) return t;
            // As with symbol templates, a null entry caches names whose prefab is missing.
            _fxTemplates[name] = null;
            // After 64 distinct names, new names get a cached null and are never instantiated.
            if (_fxTemplates.Count > MaxClonesPerKind) return null;
            var prefab = Panik.AssetMaster.GetPrefab(name);
            if (prefab == null) return null;
            EnsureTemplateHolder();
            t = Instantiate(prefab, _templateHolder.transform, false);
            VisualCopy.MakeInert(t, true, false);
            _fxTemplates[name] = t;
            return t;
        }

        /// <summary>
        /// Rejects NaN and infinities, and any vector of length 10000 or more (squared length 1e8).
        /// </summary>
        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z)
                && v.sqrMagnitude < 1e8f;
        }

        /// <summary>
        /// Each key is logged once for the component's lifetime, so an error repeated every frame
        /// does not flood the log.
        /// </summary>
        private void LogOnce(string what, Exception e)
        {
            if (_logged.Add(what)) Plugin.Log.LogError(string.Format("SlotScreenSync {0}: {1}", what, e));
        }

        /// <summary>
        /// One pooled copy of a symbol; Used is valid only during an Apply pass, and Animating
        /// holds the last received animation state.
        /// </summary>
        private class Clone
        {
            public GameObject Go;
            public SymbolScript.Kind Kind;
            public SkinnedMeshRenderer Main;
            public Animator[] Anims;
            public GameObject Outline;
            public Dictionary<SymbolScript.Modifier, GameObject> Mods;
            public bool Animating;
            public bool Used;
        }

        /// <summary>
        /// A hidden, inert prefab instance per kind, with the paths of its modifier holders and
        /// outline and the number of clones made since the last rebuild.
        /// </summary>
        private class Template
        {
            public GameObject Go;
            public Dictionary<SymbolScript.Modifier, string> ModPaths;
            public string OutlinePath;
            public int Made;
        }

        /// <summary>
        /// Every call to the game's pool spawner with a name, position and parent is reported to
        /// OnLocalEffect after it completes.
        /// </summary>
        [HarmonyPatch(typeof(Panik.Spawn), "FromPool", new Type[] { typeof(string), typeof(Vector3), typeof(Transform) })]
        private static class FromPoolPatch
        {
            private static void Postfix(string prefabName, Vector3 position)
            {
                // Exceptions are swallowed so a failure here never disturbs the game's own spawn.
                try { Instance?.OnLocalEffect(prefabName, position); }
                catch { }
            }
        }
    }
}
