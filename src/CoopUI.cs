/*
 * Draws a co-op overlay built entirely in code: a status line in the corner, a list of toasts, and
 * a two-page menu that opens and closes. The menu rows start hosting, joining, disconnecting,
 * kicking, banning and DLC-rule changes through the shared CoopSession. Update retries each frame
 * until a font is found and the canvas is built, then handles input and calls Refresh, which
 * rewrites every row label from its lambda so the text follows live session state. Both pages'
 * rows sit in one list, and ShowPage copies the current page's rows into the working list that
 * selection, hit-testing and arrow keys index. Text fields keep edits locally, reload from config
 * on open and are saved on close or before a direct host or join.
 */
using System;
using System.Collections.Generic;
using CloverPitCoop.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CloverPitCoop
{
    /// Co-op panel, built in code.
    ///
    /// The text uses a TextMeshPro font taken from the game's own UI, with a copied
    /// material, on an overlay canvas sorted above everything else.
    internal class CoopUI : MonoBehaviour
    {
        /// <summary>
        /// Colours are RGBA in 0..1: the panel is near-black at 92% opacity, and unselected rows
        /// get only a 4% white wash so they read as faint bands.
        /// </summary>
        static readonly Color PanelColor = new Color(0.04f, 0.05f, 0.04f, 0.92f);
        static readonly Color RowColor = new Color(1, 1, 1, 0.04f);
        static readonly Color SelColor = new Color(0.95f, 0.55f, 0.1f, 0.9f);
        static readonly Color TextColor = new Color(0.92f, 0.9f, 0.8f);
        static readonly Color AccentColor = new Color(0.45f, 0.85f, 0.35f);

        GameObject _canvasGo, _panel;
        TextMeshProUGUI _status, _toasts, _hint;
        /// <summary>
        /// Holds the current page's rows in build order; _sel indexes into it, so it must not be
        /// empty while the panel is open.
        /// </summary>
        readonly List<Row> _rows = new List<Row>();
        int _page;
        TextMeshProUGUI _title;
        readonly List<Row> _allRows = new List<Row>();
        Row _armed;          // a destructive row that needs a second click
        /// <summary>
        /// Unscaled time until which _armed counts; after it passes, the armed row silently lapses,
        /// even though the field still points at it.
        /// </summary>
        float _armedUntil;

        /// <summary>
        /// One menu entry. Label and Activate are closures run on every refresh or activation, so
        /// they read live state, not snapshots. Any Edit flag makes the row a text field that takes
        /// typed characters and turns Enter into "move down". Page is 0 for the main menu and 1 for
        /// the players page; Text and Back stay null until EnsureBuilt creates them.
        /// </summary>
        class Row
        {
            public Func<string> Label;
            public Action Activate;
            public Func<bool> Visible = () => true;
            public bool EditIp, EditPort, EditPass;
            public int Page;
            public bool Confirm;   // needs a second click
            public TextMeshProUGUI Text;
            public Image Back;
        }

        int _sel;
        bool _open;
        /// <summary>
        /// Raw field buffers, so partial input such as an empty port can be shown; only TryPort and
        /// SaveAddress parse them.
        /// </summary>
        string _ip, _port, _pass;
        /// <summary>
        /// Set after a Steam host request; Update polls it and opens the invite once the lobby
        /// exists, then clears it so the invite fires once.
        /// </summary>
        bool _openInviteWhenReady;

        TMP_FontAsset _font;
        Material _textMat;
        /// <summary>
        /// Cursor state captured on open and restored on close, because LateUpdate overrides the
        /// cursor every frame while the panel is open.
        /// </summary>
        bool _savedVisible;
        CursorLockMode _savedLock;
        /// <summary>
        /// Previous mouse position, so HandleMouse can tell real movement from a pointer resting
        /// over a row.
        /// </summary>
        Vector3 _lastMouse;

        /// <summary>
        /// Update returns early while this is null, so every other method may assume the session
        /// exists.
        /// </summary>
        CoopSession S => CoopSession.Instance;

        void Start()
        {
            // A null saved password becomes empty, so later Length checks on _pass never see null.
            _ip = Plugin.Cfg.connection.directJoinAddress;
            _port = Plugin.Cfg.connection.directPort.ToString();
            _pass = Plugin.Cfg.connection.directPassword ?? "";
            // The UI itself is built later, from Update(), once the game's font can be found.
        }

        /// <summary>
        /// Called from Update() rather than Start(), so the font lookup happens after the
        /// game has made some UI. Returns false until it's ready.
        /// </summary>
        bool EnsureBuilt()
        {
            if (_canvasGo != null) return true;
            _font = FindGameFont();
            // The font lookup falls back to TMP's default font, so a null here means neither was
            // available; Update tries again next frame.
            if (_font == null) return false;

            // Copy it rather than borrowing, so the tweaks below don't touch the font's own material.
            _textMat = new Material(_font.material);

            // If the font's shader isn't a TextMeshPro one, fall back to Unity's generic
            // distance-field TMP shader. Try Mobile first since it's the cheapest.
            var tmpShader = Shader.Find("TextMeshPro/Mobile/Distance Field")
                         ?? Shader.Find("TextMeshPro/Distance Field");
            // A material whose shader name already starts with "TextMeshPro" keeps its shader; the
            // swap happens only if a fallback shader was found.
            if (tmpShader != null && !_textMat.shader.name.StartsWith("TextMeshPro"))
                _textMat.shader = tmpShader;
            // Reset face colour, outline, underlay and glow, so the vertex colour alone decides the look.
            foreach (var p in new[] { "_FaceColor", "_Color" })
                if (_textMat.HasProperty(p)) _textMat.SetColor(p, Color.white);
            foreach (var p in new[] { "_OutlineWidth", "_UnderlayDilate", "_GlowPower" })
                if (_textMat.HasProperty(p)) _textMat.SetFloat(p, 0f);
            if (_textMat.HasProperty("_UnderlayColor")) _textMat.SetColor("_UnderlayColor", new Color(0, 0, 0, 0));
            // 3000 is Unity's Transparent render queue, so this copy draws with other transparent
            // geometry.
            _textMat.renderQueue = 3000;
            Plugin.Log.LogInfo("CoopUI: font " + _font.name + ", material shader " + _textMat.shader.name);

            _canvasGo = new GameObject("CloverPitCoop.UI");
            UnityEngine.Object.DontDestroyOnLoad(_canvasGo);
            var canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This high order places the overlay above other overlay canvases with lower sorting
            // orders.
            canvas.sortingOrder = 32000;
            var scaler = _canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Matching fully on height scales by screen height alone: on a 1440-pixel-tall screen
            // every unit becomes 1440/1080 ≈ 1.33 pixels, whatever the width.
            scaler.matchWidthOrHeight = 1f;

            // Status line, top-right corner, small. Blank when [UI] showStatus = false.
            _status = MakeText(_canvasGo.transform, "Status", 22, TextAlignmentOptions.TopRight);
            Place(_status.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -16), new Vector2(1200, 40));

            // Toast messages, bottom-left.
            _toasts = MakeText(_canvasGo.transform, "Toasts", 26, TextAlignmentOptions.BottomLeft);
            Place(_toasts.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 24), new Vector2(1400, 200));

            _panel = new GameObject("Panel", typeof(RectTransform));
            _panel.transform.SetParent(_canvasGo.transform, false);
            var panelImg = _panel.AddComponent<Image>(); panelImg.color = PanelColor;
            var rt = (RectTransform)_panel.transform;
            BuildRows();
            // Size the panel to the page with the most rows, so it doesn't grow as you drill in.
            int maxRows = 0;
            // Only pages 0 and 1 are counted, so a row with any other Page value would not affect
            // the size.
            for (int p = 0; p <= 1; p++)
            {
                int n = 0; foreach (var row in _allRows) if (row.Page == p) n++;
                maxRows = Mathf.Max(maxRows, n);
            }
            // Height is 100 units for the title, 56 per row and 80 for the hint; page 0 has 11
            // rows against 7 on page 1, giving 100 + 616 + 80 = 796.
            Place(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760, 100 + 56 * maxRows + 80));
            var outline = _panel.AddComponent<Outline>();
            outline.effectColor = SelColor; outline.effectDistance = new Vector2(3, -3);

            _title = MakeText(rt, "Title", 40, TextAlignmentOptions.Top);
            _title.text = "CO-OP"; _title.color = SelColor;
            Place(_title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -20), new Vector2(700, 56));

            // Each page has its own y, so adding a page doesn't shift the others.
            var yOfPage = new[] { -100f, -100f };

            for (int i = 0; i < _allRows.Count; i++)
            {
                var row = _allRows[i];
                // y is the row's top edge below the panel top: -100, -156, -212 and so on, so
                // 48-tall rows leave 8-unit gaps.
                float y = yOfPage[row.Page];
                yOfPage[row.Page] -= 56;

                // Back does double duty: a solid colour for the selected row, and the rect
                // used for mouse hit-testing.
                var go = new GameObject("Row", typeof(RectTransform));
                go.transform.SetParent(rt, false);
                row.Back = go.AddComponent<Image>();
                row.Back.color = RowColor;
                Place((RectTransform)go.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, y), new Vector2(680, 48));

                row.Text = MakeText(go.transform, "Label", 28, TextAlignmentOptions.MidlineLeft);
                // The left-middle pivot makes the x offset of 18 a left inset inside the row.
                Place(row.Text.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(18, 0), new Vector2(644, 44), new Vector2(0, 0.5f));
                // 28 by default, shrinking down to 16 for long labels before they get an ellipsis.
                row.Text.enableAutoSizing = true;
                row.Text.fontSizeMax = 28;
                row.Text.fontSizeMin = 16;
                row.Text.overflowMode = TextOverflowModes.Ellipsis;
            }

            // Hides the other page's rows and makes page 0 the working list before the panel is
            // ever shown.
            ShowPage(0);

            _hint = MakeText(rt, "Hint", 20, TextAlignmentOptions.Bottom);
            _hint.color = new Color(0.7f, 0.7f, 0.65f);
            Place(_hint.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 16), new Vector2(720, 60));

            // Built hidden, matching _open being false; SetOpen shows it.
            _panel.SetActive(false);
            return true;
        }

        /// <summary>
        /// Rebuilds _rows in _allRows order, resets the selection to the first row and drops any
        /// armed confirmation, so a row armed on one page can't be confirmed after switching.
        /// </summary>
        void ShowPage(int page)
        {
            _page = page;
            _rows.Clear();
            foreach (var r in _allRows)
            {
                bool vis = r.Page == page;
                if (r.Back != null) r.Back.gameObject.SetActive(vis);
                if (vis) _rows.Add(r);
            }
            _sel = 0;
            _armed = null;
            if (_title != null) _title.text = page == 0 ? "CO-OP" : "CO-OP  /  PLAYERS";
        }

        void Activate(Row r)
        {
            // A first activation arms the row and returns without acting. So does a click on a
            // different row or one after the 4-second window. Example: click Kick at t=10 arms it
            // until 14; a second click at 12 kicks, but one at 15 only re-arms.
            if (r.Confirm)
            {
                if (_armed != r || Time.unscaledTime > _armedUntil)
                {
                    _armed = r; _armedUntil = Time.unscaledTime + 4f;
                    return;
                }
            }
            // Every completed activation clears arming, so arming one row and then choosing
            // another drops the first.
            _armed = null;
            r.Activate();
        }

        /// <summary>
        /// Same window test as Activate; the labels use it to show the "click again" prompt.
        /// </summary>
        bool Armed(Row r) => r != null && _armed == r && Time.unscaledTime <= _armedUntil;

        Row Add(Row r) { _allRows.Add(r); return r; }

        /// <summary>
        /// Goes from least to most connected: no transport, a transport without a link, then the
        /// partner's name with the transport's partner id in grey rich text when that id isn't
        /// empty.
        /// </summary>
        string PartnerLine()
        {
            if (S.Transport == null) return "Not connected";
            if (!S.IsLinked) return "No partner yet";
            string id = S.Transport.PartnerId;
            return S.Partner.Name + (string.IsNullOrEmpty(id) ? "" : "   <color=#888>" + id + "</color>");
        }

        bool HasPartner => S.Transport != null && S.IsLinked;

        void BuildPlayerRows()
        {
            // Declared before the rows are built so each label lambda can pass its own row to
            // Armed; the closures read the variable after Add assigns it.
            Row kick = null, banS = null, banP = null, clearS = null, clearP = null;

            // Info line, so you know who your partner is before choosing anything.
            Add(new Row { Page = 1, Label = () => "Partner:  " + PartnerLine(), Activate = () => { } });

            // For a non-host the label reads "Leave the game", but the row still calls
            // RemovePartner with Kick. Without a partner a click still arms it, yet the confirmed
            // action does nothing because the lambda checks HasPartner again.
            kick = Add(new Row { Page = 1, Confirm = true, Label = () => !HasPartner ? "Kick  <color=#888>(no partner)</color>"
                                                                      : Armed(kick) ? "Kick: click again to confirm"
                                                                      : CoopSession.IsHost ? "Kick" : "Leave the game",
                                      Activate = () => { if (HasPartner) S.RemovePartner(CoopSession.RemoveKind.Kick); } });
            banS = Add(new Row { Page = 1, Confirm = true, Label = () => !HasPartner ? "Ban for this session  <color=#888>(no partner)</color>"
                                                                       : Armed(banS) ? "Ban for this session: click again to confirm"
                                                                       : "Ban for this session",
                                       Activate = () => { if (HasPartner) S.RemovePartner(CoopSession.RemoveKind.BanSession); } });
            banP = Add(new Row { Page = 1, Confirm = true, Label = () => !HasPartner ? "Ban permanently  <color=#888>(no partner)</color>"
                                                                       : Armed(banP) ? "Ban permanently: click again to confirm"
                                                                       : "Ban permanently",
                                       Activate = () => { if (HasPartner) S.RemovePartner(CoopSession.RemoveKind.BanPermanent); } });
            // Clearing bans needs no partner; the counts in the labels are read from BanList on
            // every refresh.
            clearS = Add(new Row { Page = 1, Confirm = true,
                                       Label = () => Armed(clearS) ? "Clear session bans: click again to confirm" : $"Clear session bans  <color=#888>({BanList.SessionCount})</color>",
                                       Activate = () => { BanList.ClearSession(); S.Toast("Session bans cleared."); } });
            clearP = Add(new Row { Page = 1, Confirm = true,
                                       Label = () => Armed(clearP) ? "Clear permanent bans: click again to confirm" : $"Clear permanent bans  <color=#888>({BanList.PermanentCount})</color>",
                                       Activate = () => { BanList.ClearPermanent(); S.Toast("Permanent bans cleared."); } });
            // Returns to page 0, as Esc does on this page.
            Add(new Row { Page = 1, Label = () => "Back", Activate = () => ShowPage(0) });
        }

        void BuildRows()
        {
            // Cleared first so calling it again can't duplicate rows; page 0 rows leave Page at
            // its default of 0.
            _allRows.Clear();
            // ----- Page 0: the menu -----

            Add(new Row { Label = () => S.Transport is SteamTransport { IsHost: true }
                                       ? "Invite a Steam friend" : "Host with Steam",
                          Activate = () =>
                          {
                              // The match holds only for a SteamTransport that reports IsHost, so
                              // a direct host falls to the host-with-Steam branch. A successful
                              // host request arms _openInviteWhenReady rather than inviting at
                              // once.
                              if (S.Transport is SteamTransport { IsHost: true }) S.InviteSteamFriend();
                              else if (!SteamTransport.SteamAvailable)
                                  S.Toast("Steam isn't running. Use a direct connection.");
                              else { S.HostSteam(); _openInviteWhenReady = true; S.Toast("Hosting a Steam lobby. The invite window opens when it's ready."); }
                          } });
            // Only shows a toast; the join itself comes through Steam's invite.
            Add(new Row { Label = () => "Join with Steam: accept a friend's invite",
                          Activate = () => S.Toast("Open Steam (Shift+Tab) and accept your friend's game invite.") });

            // Edit rows do nothing when activated; "_" is appended only while Blink reports this
            // field focused and in the visible half-second.
            Add(new Row { Label = () => "Direct IP:   " + _ip + (Blink(0) ? "_" : ""), EditIp = true, Activate = () => { } });
            Add(new Row { Label = () => "Port:   " + _port + (Blink(1) ? "_" : ""), EditPort = true, Activate = () => { } });
            // Shows one asterisk per character, never the text. When empty and unfocused the label
            // shows the grey placeholder; when focused it shows just the cursor.
            Add(new Row { Label = () => "Password:   " + (_pass.Length == 0 && !_rows[_sel].EditPass ? "<color=#888>none (anyone can join)</color>" : new string('*', _pass.Length)) + (Blink(2) ? "_" : ""), EditPass = true, Activate = () => { } });

            // An invalid port shows a toast and stops before saving. Otherwise the address is
            // saved before HostDirect runs, so it persists whatever the connection does.
            Add(new Row { Label = () => "Host direct game",
                          Activate = () => { if (TryPort(out int p)) { SaveAddress(); S.HostDirect(p); S.Toast($"Hosting a direct game on port {p}."); } } });
            // The address is trimmed for the join, while the toast echoes _ip as typed.
            Add(new Row { Label = () => "Join direct game",
                          Activate = () => { if (TryPort(out int p)) { SaveAddress(); S.JoinDirect(_ip.Trim(), p); S.Toast($"Joining {_ip}:{p}..."); } } });
            Add(new Row { Label = () => S.Transport != null ? "Disconnect" : "Disconnect (not connected)",
                          Activate = () => { if (S.Transport != null) { S.Disconnect(); S.Toast("Disconnected."); } } });

            // Drills into the Players page, where Kick and Ban live.
            Add(new Row { Label = () => "Players" + (HasPartner ? "  <color=#888>(" + S.Partner.Name + ")</color>" : ""),
                          Activate = () => ShowPage(1) });

            // While the host's settings apply, the toggle refuses with a toast. Otherwise it flips
            // forceDisableDlc and saves it, which the label says takes effect from the next run.
            Add(new Row { Label = () => (Plugin.Cfg.rules.forceDisableDlc ? "DLC: forced off" : "DLC: on for owners")
                                       + (Plugin.Cfg.UsingHostSettings ? "  <color=#888>(host's rule)</color>" : "  <color=#888>(from next run)</color>"),
                          Activate = () =>
                          {
                              if (Plugin.Cfg.UsingHostSettings) { S.Toast("The host decides this while you're in their game."); return; }
                              bool force = !Plugin.Cfg.rules.forceDisableDlc;
                              Plugin.Cfg.SaveForceDisableDlc(force);
                              S.Toast(force ? "DLC forced off for everyone in your games, from the next run." : "DLC on for players who own it, from the next run.");
                          } });
            Add(new Row { Label = () => "Close", Activate = () => SetOpen(false) });

            // Added last, so _allRows holds all page 0 rows, then page 1.
            BuildPlayerRows();
        }

        /// <summary>
        /// 0 is the IP field, 1 the port, anything else the password. This indexes _rows[_sel], so
        /// it relies on a valid selection.
        /// </summary>
        bool Blink(int which)
        {
            // Only the focused field blinks a cursor.
            var r = _rows[_sel];
            bool focused = which == 0 ? r.EditIp : which == 1 ? r.EditPort : r.EditPass;
            // Unscaled time keeps the cursor blinking while the game is paused: visible for the
            // first half of each second.
            return focused && (Time.unscaledTime % 1f) < 0.5f;
        }

        bool TryPort(out int port)
        {
            // Accepts 1..65535; "", "0" and "70000" all fail. The five-digit field cap still lets
            // 99999 through to this check.
            if (int.TryParse(_port, out port) && port > 0 && port < 65536) return true;
            S.Toast("That port isn't valid."); return false;
        }

        void SaveAddress()
        {
            // A non-numeric port field falls back to the saved port; this parse has no range
            // check, so any number typed is saved as is. Exceptions are swallowed, so closing the
            // panel goes on even if saving throws.
            try { Plugin.Cfg.SaveConnection(_ip.Trim(), int.TryParse(_port, out var p) ? p : Plugin.Cfg.connection.directPort, _pass); } catch { }
        }

        // ---------- text plumbing ----------

        // Take the font of the first game text found, inactive objects included; TMP's
        // default font otherwise.
        static TMP_FontAsset FindGameFont()
        {
            // Screen-space UGUI text is searched first, then world-space TextMeshPro; with
            // SortMode.None, which object counts as first is unspecified.
            foreach (var t in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.font != null) return t.font;
            foreach (var t in UnityEngine.Object.FindObjectsByType<TextMeshPro>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.font != null) return t.font;
            return TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Every label shares the one copied material. Raycast targeting is off because rows are
        /// hit-tested by rectangle, and wrapping is off so each label stays on one line.
        /// </summary>
        TextMeshProUGUI MakeText(Transform parent, string name, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.font = _font;
            t.fontSharedMaterial = _textMat;
            t.fontSize = size;
            t.alignment = align;
            t.color = TextColor;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            return t;
        }

        /// <summary>
        /// Both anchors sit on one point, so sizeDelta is the absolute size and pos the offset from
        /// that point. Example: the status text anchored at (1,1) with pos (-24,-16) has its
        /// top-right corner 24 units left of and 16 down from the screen's corner.
        /// </summary>
        static void Place(RectTransform rt, Vector2 anchor, Vector2 pivotIgnored, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            // Pivot defaults to the anchor.
            rt.pivot = pivot ?? anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        void SetOpen(bool open)
        {
            // The early return stops a repeated open from re-saving the cursor state after
            // LateUpdate has already forced it visible.
            if (open == _open) return;
            _open = open;
            InputBlock.Blocked = open;   // gameplay won't see these keys while the panel is up
            if (_panel != null) _panel.SetActive(open);
            if (open)
            {
                // Reloads the fields from config each time the panel opens; edits are saved on
                // close, so they survive a reopen.
                _ip = Plugin.Cfg.connection.directJoinAddress;
                _port = Plugin.Cfg.connection.directPort.ToString();
                _pass = Plugin.Cfg.connection.directPassword ?? "";
                _savedVisible = Cursor.visible;
                _savedLock = Cursor.lockState;
                _lastMouse = Input.mousePosition;
            }
            else
            {
                // Saves before restoring the cursor, so typed connection details persist even when
                // no host or join happened.
                SaveAddress();
                // Put the cursor back the way the game had it.
                Cursor.visible = _savedVisible;
                Cursor.lockState = _savedLock;
            }
        }

        void LateUpdate()
        {
            // Runs after other scripts' Update, so anything the game set this frame is overridden.
            if (!_open) return;
            // Keep the cursor free and visible while the panel is open, whatever was set this frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Hit-tests each row's Back rect in screen space; the null camera suits the screen-space
        /// overlay canvas.
        /// </summary>
        void HandleMouse()
        {
            Vector3 mp = Input.mousePosition;
            // A squared distance above 0.5 means under about 0.7 pixels of movement is treated as
            // still.
            bool moved = (mp - _lastMouse).sqrMagnitude > 0.5f;
            _lastMouse = mp;

            int hovered = -1;
            for (int i = 0; i < _rows.Count; i++)
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_rows[i].Back.transform, mp, null)) { hovered = i; break; }

            // Only follow the mouse when it actually moved, otherwise arrow-key navigation
            // would fight with a mouse sitting still over a different row.
            if (hovered >= 0 && moved) _sel = hovered;

            if (Input.GetMouseButtonDown(0))
            {
                // Clicking an edit field only focuses it; other rows activate, and confirm rows
                // arm on the first click.
                if (hovered >= 0) { _sel = hovered; if (!IsEdit(_rows[hovered])) Activate(_rows[hovered]); }
                // Clicking outside the panel closes it.
                else if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_panel.transform, mp, null)) SetOpen(false);
            }
        }

        void Update()
        {
            if (S == null) return;
            // Until the font is found, nothing is built or drawn, and the menu key is ignored.
            if (!EnsureBuilt()) return;   // the game's font isn't loaded yet, try again next frame

            // Log input errors rather than letting them skip Refresh().
            try { HandleInput(); }
            catch (Exception e) { Plugin.Log.LogError("CoopUI input: " + e); }

            if (_openInviteWhenReady)
            {
                // HostSteam returns before the lobby exists, so the invite waits for it. Once the
                // link is no longer that Steam host, the wait is dropped.
                var steam = S.Transport as SteamTransport;
                if (steam == null || !steam.IsHost) _openInviteWhenReady = false;
                else if (steam.HasLobby)
                {
                    _openInviteWhenReady = false;
                    S.InviteSteamFriend();
                }
            }

            // Runs whether the panel is open or not, because the status line and toasts are always
            // on screen.
            Refresh();
        }

        void HandleInput()
        {
            // The menu key toggles and ends input for the frame, so the same press can't also act
            // on a row.
            if (Input.GetKeyDown(MenuKey)) { SetOpen(!_open); return; }
            if (!_open) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Esc first steps back from the players page; only on page 0 does it close.
                if (_page != 0) { ShowPage(0); return; }
                SetOpen(false); return;
            }

            HandleMouse();
            if (!_open) return;   // the mouse step may have closed it

            // Wraps both ways: with 11 rows, Down from 10 gives 0 and Up from 0 gives (0 + 11 - 1)
            // % 11 = 10.
            if (Input.GetKeyDown(KeyCode.DownArrow)) _sel = (_sel + 1) % _rows.Count;
            if (Input.GetKeyDown(KeyCode.UpArrow)) _sel = (_sel + _rows.Count - 1) % _rows.Count;

            var r = _rows[_sel];
            if (IsEdit(r))
            {
                // inputString holds this frame's typed characters, with Backspace as '\b'. The IP
                // accepts letters, dots, hyphens and colons, so host names fit too. The IP and
                // password cap at 64 characters and the port at five digits.
                foreach (char c in Input.inputString)
                {
                    if (c == '\b')
                    {
                        if (r.EditIp && _ip.Length > 0) _ip = _ip.Substring(0, _ip.Length - 1);
                        if (r.EditPort && _port.Length > 0) _port = _port.Substring(0, _port.Length - 1);
                        if (r.EditPass && _pass.Length > 0) _pass = _pass.Substring(0, _pass.Length - 1);
                    }
                    else if (r.EditPass) { if (!char.IsControl(c) && _pass.Length < CoopConfig.MaxPasswordLength) _pass += c; }
                    else if (r.EditIp) { if ((char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == ':') && _ip.Length < 64) _ip += c; }
                    else if (r.EditPort && char.IsDigit(c) && _port.Length < 5) _port += c;
                }
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // On an edit field Enter moves on; otherwise it activates.
                if (IsEdit(r)) _sel = (_sel + 1) % _rows.Count;
                else Activate(r);
            }
        }

        static bool IsEdit(Row r) => r.EditIp || r.EditPort || r.EditPass;

        /// <summary>
        /// Read from config on every call, with F6 passed as the fallback, so a changed key applies
        /// without rebuilding.
        /// </summary>
        static KeyCode MenuKey => CoopConfig.Key(Plugin.Cfg.ui.menuKey, KeyCode.F6);

        // ---------- rendering ----------

        void Refresh()
        {
            // Three states: linked shows the partner and their run progress, a transport alone
            // shows its own status, and otherwise a grey hint names the menu key.
            string status = S.IsLinked
                ? "<color=#7CD957>CO-OP</color>  with " + S.Partner.Name
                    + (Plugin.Cfg.UsingHostSettings ? "  |  host's rules" : "")
                    + (S.Partner.InRun ? $"  |  their rounds left: {S.Partner.RoundsLeft}" + (S.Partner.HasDoorKey ? "  |  has key" : "") : "  |  not in a run")
                : S.Transport != null ? "<color=#F08C1A>CO-OP</color>  " + S.Transport.Status
                : $"<color=#888>CO-OP  not connected ({MenuKey})</color>";
            // Hiding clears the text but keeps the element, so turning the option back on shows
            // the status again.
            if (!Plugin.Cfg.ui.showStatus) status = "";
            // Text is assigned only when it changes, so TextMeshPro isn't asked to rebuild the
            // same text every frame.
            if (_status.text != status) _status.text = status;

            // The toast size follows config live instead of being fixed at build time.
            if (_toasts.fontSize != Plugin.Cfg.ui.toastFontSize) _toasts.fontSize = Plugin.Cfg.ui.toastFontSize;
            var toasts = S.Toasts;
            string toastText = toasts.Count == 0 ? "" : string.Join("\n", toasts);
            if (_toasts.text != toastText) _toasts.text = toastText;

            // Rows are refreshed only while the panel is open; the status and toasts above always
            // are.
            if (!_open) return;

            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                bool sel = i == _sel;
                string text = (sel ? "> " : "  ") + r.Label();
                if (r.Text.text != text) r.Text.text = text;
                // Selected row: solid orange bar with black text.
                r.Back.color = sel ? SelColor : RowColor;
                r.Text.color = sel ? Color.black : TextColor;
            }

            var cur = _rows[_sel];
            // The hint follows the selected row, listing the text-field keys or the menu keys.
            _hint.text = IsEdit(cur)
                ? "Type to edit  |  Backspace to delete  |  Enter: next  |  Esc: close"
                : $"Click or Enter: choose  |  Up/Down: move  |  Esc or {MenuKey}: close";
        }

        /// <summary>
        /// The canvas was marked DontDestroyOnLoad and isn't a child of this object, so it has to
        /// be destroyed here or it would outlive this component.
        /// </summary>
        void OnDestroy() { if (_canvasGo != null) UnityEngine.Object.Destroy(_canvasGo); }
    }
}
