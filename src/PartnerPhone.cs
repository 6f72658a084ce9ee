/*
 * Shares the local toy-phone ability picks with the partner and lets the player browse the
 * partner's picks. Update sends the local pick history at most once a second, only when it
 * changed, and resends it every 10 seconds anyway. Receive stores the partner's list. A click on
 * the partner's phone copy swaps the partner's list into GameplayData and opens the phone UI.
 * GiveBack restores the player's own list once the UI closes, GameplayData is replaced, an error
 * occurs, or the game prepares the phone data for saving. The lent list and its owner are static
 * so the Harmony save prefix can restore them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Panik;
using CloverPitCoop.Net;

namespace CloverPitCoop
{
    internal class PartnerPhone : MonoBehaviour
    {
        public static PartnerPhone Instance { get; private set; }
        /// <summary>
        /// Caps both the count sent and the count accepted, so the length always fits the ushort
        /// prefix.
        /// </summary>
        const int MaxAbilities = 256;

        CoopSession S => CoopSession.Instance;

        void Awake()
        {
            Instance = this;
        }

        void SendIfChanged()
        {
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;
            var gd = GameplayData.Instance;
            // Nothing is sent while the partner's list is lent in, since the history then holds
            // the partner's picks.
            if (gd == null || _ours != null) return;
            var list = gd.phoneAbilitiesPickHistory;
            int h = 17;
            // Order-sensitive hash of the pick list; an unchanged hash still sends once the
            // 10-second resend time has passed.
            foreach (var a in list) h = unchecked(h * 31 + (int)a);
            if (h == _lastHash && Time.unscaledTime < _nextResend) return;
            _lastHash = h;
            _nextResend = Time.unscaledTime + 10f;
            var (ms, w) = Msg.Begin(MsgType.PhoneHistory);
            int n = Mathf.Min(list.Count, MaxAbilities);
            w.Write((ushort)n);
            for (int i = 0; i < n; i++) w.Write((int)list[i]);
            S.Send(ms, false);
        }

        /// <summary>
        /// Clearing the hash makes the next check send the list, and the old partner's list is
        /// dropped.
        /// </summary>
        public void OnLinked()
        {
            _lastHash = 0;
            _partnerList = null;
        }

        public void Receive(BinaryReader r)
        {
            // A count above the cap drops the whole message; ids not defined in the enum are
            // skipped one by one.
            int n = r.ReadUInt16();
            if (n > MaxAbilities) return;
            var list = new List<AbilityScript.Identifier>(n);
            for (int i = 0; i < n; i++)
            {
                var a = (AbilityScript.Identifier)r.ReadInt32();
                if (Enum.IsDefined(typeof(AbilityScript.Identifier), a)) list.Add(a);
            }
            _partnerList = list;
        }

        void Update()
        {
            try
            {
                if (_ours != null)
                {
                    // The player's own list is restored when the UI is closed and either it was
                    // seen open or more than a second has passed since Open. It is also restored
                    // when the GameplayData instance changes. The one-second grace covers the UI
                    // not yet reporting as open right after PickUp.
                    if (!ToyPhoneUIScript.IsEnabled() && (_opened || Time.unscaledTime - _openedAt > 1f)
                        || GameplayData.Instance != _lentTo)
                        GiveBack();
                }
                if (_ours != null && ToyPhoneUIScript.IsEnabled()) _opened = true;
                if (S == null || !S.IsLinked || !CoopSession.LocalInRun) return;
                SendIfChanged();
                if (_ours == null) CheckClick();
            }
            catch (Exception e)
            {
                // On any error the player's own list is restored first; the error is logged only
                // once.
                GiveBack();
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogError("PartnerPhone: " + e);
                }
            }
        }

        /// <summary>
        /// Opens the partner's phone when Interact is pressed and a ray from the cursor, or from
        /// the screen centre when the cursor is hidden, hits the bounds of an enabled renderer on
        /// the phone copy within 10 units.
        /// </summary>
        void CheckClick()
        {
            if (_partnerList == null || _partnerList.Count == 0) return;
            if (ToyPhoneUIScript.instance == null) return;
            if (ToyPhoneUIScript.IsEnabled()) return;
            if (ToyPhoneScript.instance == null) return;
            if (!Panik.Controls.ActionButton_PressedGet(0, Panik.Controls.InputAction.Interact, true)) return;
            var phone = RoomLayout.CopyOf(ToyPhoneScript.instance.transform);
            if (phone == null) return;
            var cam = CameraGame.firstInstance != null ? CameraGame.firstInstance.myCamera : Camera.main;
            if (cam == null) return;
            var cp = VirtualCursors.IsCursorVisible(0, true) ? VirtualCursors.CursorPositionNormalizedGet(0) : new Vector2(0.5f, 0.5f);
            var ray = cam.ViewportPointToRay(new Vector3(cp.x, cp.y, 0f));
            bool hit = false;
            foreach (var r in phone.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                var b = r.bounds;
                // Expanding the bounds by 0.15 in size gives a slightly larger click target.
                b.Expand(0.15f);
                if (b.IntersectRay(ray, out float dist) && dist < 10f) { hit = true; break; }
            }
            if (!hit) return;
            Open();
        }

        void Open()
        {
            var gd = GameplayData.Instance;
            if (gd == null) return;
            _ours = gd.phoneAbilitiesPickHistory;
            _lentTo = gd;
            _opened = false;
            _openedAt = Time.unscaledTime;
            // A copy is swapped in so changes made through the UI never alter the stored partner
            // list.
            gd.phoneAbilitiesPickHistory = new List<AbilityScript.Identifier>(_partnerList);
            S.Toast(string.Format("{0}'s voicemail ({1} picked).", S.Partner.Name, _partnerList.Count));
            ToyPhoneUIScript.instance.PickUp();
        }

        static void GiveBack()
        {
            if (_ours == null) return;
            // The list goes back to the instance it was taken from, even if GameplayData.Instance
            // has changed since.
            if (_lentTo != null) _lentTo.phoneAbilitiesPickHistory = _ours;
            _ours = null;
            _lentTo = null;
            try { ToyPhoneScript.instance?.UpdateLabelText(); } catch { }
        }

        List<AbilityScript.Identifier> _partnerList;
        int _lastHash;
        float _nextCheck;
        float _nextResend;
        static List<AbilityScript.Identifier> _ours;
        static GameplayData _lentTo;
        bool _opened, _logged;
        float _openedAt;

        /// <summary>
        /// Runs before the game serializes phone data, so the partner's picks are never saved as
        /// the player's own.
        /// </summary>
        [HarmonyPatch(typeof(GameplayData), "_Phone_PrepareForSerialization")]
        static class SavePatch
        {
            static void Prefix() { PartnerPhone.GiveBack(); }
        }
    }
}
