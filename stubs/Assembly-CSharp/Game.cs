// Stand-in for the game's own scripts (Assembly-CSharp): the types, fields and methods the co-op
// mod reads, writes and patches, holding plain state. No gameplay runs here: a method does the
// one plain thing its name says, so the mod's patches have something real to wrap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Panik;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class GameplayData
{
    public static GameplayData Instance { get; set; }

    private BigInteger coins = 12;
    private BigInteger depositedCoins = 30;
    private BigInteger interestEarned = 0;
    private long cloverTickets = 3;
    private long debtIndex = 0;
    private BigInteger debtOutOfRangeMult = 1;
    private int roundOfDeadline = 3;
    private int roundDeadlineTrail = 0;
    private int roundDeadlineTrail_AtDeadlineBegin = 0;
    private RunModifierScript.Identifier runModifier = RunModifierScript.Identifier.NONE;
    private bool runModifierPicked;
    public List<AbilityScript.Identifier> phoneAbilitiesPickHistory = new List<AbilityScript.Identifier>();

    public GameplayData() { }

    public static BigInteger CoinsGet() => Instance?.coins ?? 0;
    public static BigInteger DepositGet() => Instance?.depositedCoins ?? 0;
    public static bool HasDepositedSomething() => DepositGet() > 30;

    public static void CoinsAdd(BigInteger value) { if (Instance != null) Instance.coins += value; }
    public static void CloverTicketsAdd(long value, bool addToStats) { if (Instance != null) Instance.cloverTickets += value; }

    public static long DebtIndexGet() => Instance?.debtIndex ?? 0;
    public static void DebtIndexSet(long value) { if (Instance != null) Instance.debtIndex = value; }
    /// <summary>The debt of a deadline: 100 coins more each deadline, times the out-of-range multiplier.</summary>
    public static BigInteger DebtGetExt(BigInteger debtIndex) => (debtIndex + 1) * 100 * (Instance?.debtOutOfRangeMult ?? 1);
    public static BigInteger DebtGet() => DebtGetExt(DebtIndexGet());
    public static int RoundsLeftToDeadline() => Instance == null ? 0 : Instance.roundOfDeadline - Instance.roundDeadlineTrail;

    public static BigInteger DeadlineReward_CoinsGet(BigInteger debtIndex) => (debtIndex + 1) * 10;
    public static long DeadlineReward_CloverTickets(int roundsLeft) => Math.Max(0, roundsLeft) + 1;

    /// <summary>Interest this deadline would pay: a tenth of the deposit.</summary>
    public static BigInteger InterestEarnedHypotetically() => DepositGet() / 10;
    public static void InterestEarnedGrow() => InterestEarnedGrow_Manual(InterestEarnedHypotetically());
    public static void InterestEarnedGrow_Manual(BigInteger value) { if (Instance != null) Instance.interestEarned += value; }

    public static bool RunModifier_AlreadyPicked() => Instance != null && Instance.runModifierPicked;
    public static RunModifierScript.Identifier RunModifier_GetCurrent() => Instance?.runModifier ?? RunModifierScript.Identifier.NONE;
    public static void RunModifier_SetCurrent(RunModifierScript.Identifier identifier, bool setByPlayer)
    {
        if (Instance == null) return;
        Instance.runModifier = identifier;
        Instance.runModifierPicked = identifier != RunModifierScript.Identifier.NONE;
        if (setByPlayer) RunModifierScript.OnRunModifierSet(identifier);
    }

    public static int MaxEquippablePowerupsGet(bool considerModifiers) => 7;

    public static List<SymbolScript.Kind> SymbolsAvailable_GetAll(bool includeSpecial) =>
        Enum.GetValues(typeof(SymbolScript.Kind)).Cast<SymbolScript.Kind>().Where(k => k != SymbolScript.Kind.Undefined && k != SymbolScript.Kind.Count).ToList();
    public static BigInteger Symbol_CoinsValue_GetBasic(SymbolScript.Kind kind) => (int)kind + 1;
    public static float Symbol_Chance_GetBasic(SymbolScript.Kind kind) => 1f;
    public static List<PatternScript.Kind> PatternsAvailable_GetAll() => Enum.GetValues(typeof(PatternScript.Kind)).Cast<PatternScript.Kind>().ToList();
    public static double Pattern_Value_GetBasic(PatternScript.Kind kind) => 1.0 + (int)kind * 0.5;

    private void _Phone_PrepareForSerialization() { }
    /// <summary>What the game writes into its save: the phone picks as they stand.</summary>
    public List<AbilityScript.Identifier> SaveSnapshot() { _Phone_PrepareForSerialization(); return new List<AbilityScript.Identifier>(phoneAbilitiesPickHistory); }
}

public static class NumberFormatExtensions
{
    public static string ToStringSmart(this double v, string format, IFormatProvider provider) => v.ToString(format, provider);
}

public class GameplayMaster : MonoBehaviour
{
    public enum GamePhase { Undefined, Intro, Playing, SLOT_MACHINE_ROUND, Player_Death, Win }
    public enum DeathCause { Undefined, Debt, Rounds }

    public static GameplayMaster instance;
    public GamePhase phase = GamePhase.Playing;
    public Action onDeathLastChance;
    private static bool _deathCountdown;

    private void Start()
    {
        instance = this;
        GameplayData.Instance = new GameplayData();
    }

    private void OnDestroy() { if (instance == this) { instance = null; GameplayData.Instance = null; } }

    public static GamePhase GetGamePhase() => instance != null ? instance.phase : GamePhase.Undefined;

    /// <summary>Ends the run; true when it did.</summary>
    public bool DieTry(DeathCause cause, bool callLastChanceCallback)
    {
        if (callLastChanceCallback && onDeathLastChance != null) { onDeathLastChance(); return false; }
        phase = GamePhase.Player_Death;
        return true;
    }

    /// <summary>Out of rounds with the debt unpaid.</summary>
    public static bool IsDeathCondition(bool considerRounds) =>
        GameplayData.Instance != null && considerRounds && GameplayData.RoundsLeftToDeadline() <= 0 && GameplayData.CoinsGet() < GameplayData.DebtGet();

    public bool DoorOpened { get; private set; }
    public void FCall_DoorOpenTry() { if (DoorScript.IsInConditionToUnlock()) { DoorOpened = true; phase = GamePhase.Win; } }

    public static bool DeathCountdownHasStarted() => _deathCountdown;
    public static void DeathCountdownResetRequest(bool reset) { if (reset) _deathCountdown = false; }
}

public class DoorScript : MonoBehaviour
{
    /// <summary>The door opens for a player holding its key.</summary>
    public static bool hasKey;
    public static bool IsInConditionToUnlock() => hasKey;
}

public class ATMScript : MonoBehaviour
{
    public static ATMScript instance;
    private static bool _cutscene;
    public string roundsText = "";
    private void Awake() { instance = this; }
    public static bool DebtClearCutsceneIsPlaying() => _cutscene;
    public static void DebtClearCutsceneStart() => _cutscene = true;
    public static void DebtClearCutsceneEnd() => _cutscene = false;
    private void UpdateStrings() => roundsText = GameplayData.RoundsLeftToDeadline().ToString();
    public void Refresh() => UpdateStrings();
}

public class DialogueScript : MonoBehaviour
{
    public static bool enabledNow;
    public static bool IsEnabled() => enabledNow;
}

public class SlotMachineScript : MonoBehaviour
{
    public enum State { Idle, Starting, Spinning, Stopping, ToDebt }
    public static SlotMachineScript instance;
    public State state = State.Idle;
    public Renderer meshRendererSlotMachine;
    public Renderer meshRendererLever;
    public Material[] materialBurningSlotMachine = new Material[0];
    public Light goldenKnobLight;
    public RectTransform[] columnsRectTr = new RectTransform[0];
    private void Awake() { instance = this; }
    public static State StateGet() => instance != null ? instance.state : State.Idle;
    public static bool IsSpinning() => instance != null && instance.state == State.Spinning;
}

public class PowerupScript : MonoBehaviour
{
    public enum Category { Normal, Skeleton }
    public enum Identifier { undefined = -1, Head, Arm_Left, Arm_Right, Leg_Left, Leg_Right, HorseShoe, FourLeafClover, LuckyCat, Dice, Coin, Count }

    public static List<PowerupScript> all = new List<PowerupScript>();
    public static List<PowerupScript> list_EquippedNormal = new List<PowerupScript>();
    public static List<PowerupScript> list_EquippedSkeleton = new List<PowerupScript>();
    public static PowerupScript[] array_InDrawer = new PowerupScript[4];
    private static bool _ignoreSpace;

    public Identifier identifier;
    public Category category;
    public GameObject meshHolder;

    private void Awake() { if (!all.Contains(this)) all.Add(this); }
    private void OnDestroy() { all.Remove(this); list_EquippedNormal.Remove(this); list_EquippedSkeleton.Remove(this); }

    public static PowerupScript GetPowerup_Quick(Identifier id) => all.FirstOrDefault(p => p != null && p.identifier == id);
    public static bool IsEquipped(Identifier id) => list_EquippedNormal.Concat(list_EquippedSkeleton).Any(p => p != null && p.identifier == id);
    public static void EquipFlag_IgnoreSpaceCondition() => _ignoreSpace = true;

    public static bool Equip(Identifier identifier, bool isInitializationCall, bool forceEquip)
    {
        var p = GetPowerup_Quick(identifier);
        bool ignore = _ignoreSpace; _ignoreSpace = false;
        if (p == null || IsEquipped(identifier)) return false;
        var list = p.category == Category.Skeleton ? list_EquippedSkeleton : list_EquippedNormal;
        if (!ignore && !forceEquip && p.category == Category.Normal && list.Count >= GameplayData.MaxEquippablePowerupsGet(true)) return false;
        list.Add(p);
        for (int i = 0; i < array_InDrawer.Length; i++) if (array_InDrawer[i] == p) array_InDrawer[i] = null;
        return true;
    }

    public static bool PutInDrawer(Identifier identifier, bool isInitializationCall, int drawerIndex)
    {
        var p = GetPowerup_Quick(identifier);
        if (p == null || drawerIndex < 0 || drawerIndex >= array_InDrawer.Length || array_InDrawer[drawerIndex] != null) return false;
        list_EquippedNormal.Remove(p); list_EquippedSkeleton.Remove(p);
        array_InDrawer[drawerIndex] = p;
        return true;
    }

    public static bool ThrowAway(Identifier identifier, bool isInitializationCall)
    {
        var p = GetPowerup_Quick(identifier);
        if (p == null) return false;
        list_EquippedNormal.Remove(p); list_EquippedSkeleton.Remove(p);
        for (int i = 0; i < array_InDrawer.Length; i++) if (array_InDrawer[i] == p) array_InDrawer[i] = null;
        return true;
    }
}

public class StoreCapsuleScript : MonoBehaviour
{
    public static PowerupScript[] storePowerups = new PowerupScript[0];
}

public class RunModifierScript : MonoBehaviour
{
    public enum Identifier
    {
        NONE = 0, card_01 = 1, card_02, card_03, card_04, card_05, card_06, card_07, card_08,
        Bookmark = 10, BatteryCharger = 11,
        dlc_card_01 = 20, dlc_card_02, dlc_card_03, dlc_card_04, dlc_card_05, dlc_card_06, dlc_card_07,
    }
    public static string GetCardPrefabName(Identifier id) => id == Identifier.NONE ? "" : "Card " + id;
    /// <summary>A card's grant on being picked: 50 coins and 2 tickets.</summary>
    public static void OnRunModifierSet(Identifier id)
    {
        if (GameplayData.Instance == null || id == Identifier.NONE) return;
        GameplayData.CoinsAdd(50);
        GameplayData.CloverTicketsAdd(2, false);
    }
}

public class AbilityScript : MonoBehaviour
{
    public enum Identifier { undefined = -1, ExtraRound, ExtraCoins, ExtraTickets, LuckUp, Reroll, Count }
}

public class CardScript : MonoBehaviour
{
    public RunModifierScript.Identifier identifier;
    public Transform meshHolder;
    public Renderer cardMeshRenderer;
    public GameObject canFlipGlow, particlesCommon, particlesUncommon, particlesRare, particlesEpic, foilingParticles0, foilingParticles1;
    /// <summary>Takes a card of that kind out of the pool: a blank card placeholder.</summary>
    public static CardScript PoolSpawn(RunModifierScript.Identifier id, float scale, Transform parent)
    {
        var go = new GameObject(RunModifierScript.GetCardPrefabName(id));
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localScale = Vector3.one * scale;
        var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mesh.name = "Mesh";
        mesh.transform.SetParent(go.transform, false);
        mesh.GetComponent<Renderer>().sharedMaterial.name = "Card";
        var c = go.AddComponent<CardScript>();
        c.identifier = id;
        c.meshHolder = mesh.transform;
        c.cardMeshRenderer = mesh.GetComponent<Renderer>();
        return c;
    }
    public static void PoolDestroy(CardScript card) { if (card != null) Destroy(card.gameObject); }
}

public class DeckBoxScript : MonoBehaviour
{
    public static DeckBoxScript instance;
    public Transform summonedCardHolder;
    private void Awake() { instance = this; }
}

public class SymbolScript : MonoBehaviour
{
    public enum Kind { Undefined = -1, Lemon, Cherry, Clover, Bell, Diamond, Treasure, Seven, Count }
    public enum Modifier { Empty, Golden, Chain, Copy, Battery, InstantReward, Interest, Repetition, Revenge, SMult, Ticket }
    public Kind kind;
    public Modifier modifier;
    public bool animationPlaying;
    public GameObject modifierHolder_InstantReward, modifierHolder_Ticket, modifierHolder_Golden, modifierHolder_Repetition, modifierHolder_Battery,
        modifierHolder_Chain, modifierHolder_Revenge, modifierHolder_SMult, modifierHolder_Interest, modifierHolder_Copy;
    public Modifier ModifierGet() => modifier;
    public bool IsAnimationPlaying() => animationPlaying;
    public static string GetPrefabName(Kind k) => "Symbol " + k;
}

public class PatternScript : MonoBehaviour
{
    public enum Kind { Horizontal2, Horizontal3, Vertical, Diagonal, Jackpot }
    public static string GetPatterTranslatedName_Short(Kind k) => k.ToString();
}

public class PosterScript : MonoBehaviour
{
    public enum PosterKind { Symbols, Patterns, Rarity }
    public PosterKind posterKind;
    public Component text;
}

public class ItemOrganizerScript : MonoBehaviour
{
    public static ItemOrganizerScript instance;
    public Component alarmText;
    private void Awake() { instance = this; }
}

public class RedButtonScript : MonoBehaviour
{
    public static RedButtonScript instance;
    public Material buttonMaterial_Off;
    public Renderer buttonRenderer, buttonBaseRenderer;
    private void Awake() { instance = this; }
}

public class CameraController : MonoBehaviour
{
    public enum PositionKind { Free, Slot, ATM, Store, LegL, LegR, MouthAny, TailAny }
    public static CameraController instance;
    public PositionKind positionKind;
    public Transform ATMTransform, ATMStraightTransform, deadlineBonusTransform, cloverTicketsMachineTransform, rewardBoxTransform, wcPiss, wcPoop;
    private void Awake() { instance = this; }
    public static PositionKind GetPositionKind() => instance != null ? instance.positionKind : PositionKind.Free;
}

public class DeadlineBonusScreen : MonoBehaviour
{
    public static DeadlineBonusScreen instance;
    private void Awake() { instance = this; }
}

public class PlayerScript : MonoBehaviour
{
    public static PlayerScript instanceP1;
    private void Awake() { if (instanceP1 == null) instanceP1 = this; }
}

public class SlotSideUIScript : MonoBehaviour
{
    public static SlotSideUIScript instance;
    public RectTransform leftPromptHolder, rightPromptHolder;
    private void Awake() { instance = this; }
}

public class ToyPhoneScript : MonoBehaviour
{
    public static ToyPhoneScript instance;
    public string labelText = "";
    private void Awake() { instance = this; }
    public void UpdateLabelText() => labelText = string.Join(", ", GameplayData.Instance?.phoneAbilitiesPickHistory ?? new List<AbilityScript.Identifier>());
}

public class ToyPhoneUIScript : MonoBehaviour
{
    public static ToyPhoneUIScript instance;
    private bool _open;
    /// <summary>The picks the phone showed when it was last opened.</summary>
    public List<AbilityScript.Identifier> shownPicks = new List<AbilityScript.Identifier>();
    private void Awake() { instance = this; }
    public static bool IsEnabled() => instance != null && instance._open;
    public void PickUp() { _open = true; shownPicks = new List<AbilityScript.Identifier>(GameplayData.Instance?.phoneAbilitiesPickHistory ?? new List<AbilityScript.Identifier>()); }
    public void HangUp() => _open = false;
}

namespace Panik
{
    public class CameraGame : MonoBehaviour
    {
        public static CameraGame firstInstance;
        public Camera myCamera;
        private void Awake() { if (firstInstance == null) firstInstance = this; myCamera = GetComponent<Camera>(); }
    }

    public class Data
    {
        public static Data game = new Data();
        public Dictionary<RunModifierScript.Identifier, int> foilLevels = new Dictionary<RunModifierScript.Identifier, int>();
        public int RunModifier_FoilLevel_Get(RunModifierScript.Identifier id) => foilLevels.TryGetValue(id, out var l) ? l : 0;
    }

    public static class AssetMaster
    {
        static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, AudioClip> _sounds = new Dictionary<string, AudioClip>();
        /// <summary>The game's prefabs by name: blank placeholders, made once, kept inactive.</summary>
        public static GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!_prefabs.TryGetValue(name, out var go) || go == null)
            {
                if (name.StartsWith("Symbol ")) go = StandInGame.SymbolPrefab(name);
                else go = new GameObject(name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                _prefabs[name] = go;
                if (name.StartsWith("Symbol ")) return go;
                go.SetActive(false);
                var fx = new GameObject("Particles");
                fx.transform.SetParent(go.transform, false);
                fx.AddComponent<ParticleSystem>();
                fx.AddComponent<ParticleSystemRenderer>();
            }
            return go;
        }
        /// <summary>The game's sound clips by name; the stand-in holds those listed in Sound.Clips.</summary>
        public static AudioClip GetSound(string name)
        {
            if (name == null || Array.IndexOf(Sound.Clips, name) < 0) return null;
            if (!_sounds.TryGetValue(name, out var c)) _sounds[name] = c = new AudioClip { name = name, length = 0.5f };
            return c;
        }
    }

    public static class Sound
    {
        public static readonly string[] Clips =
        {
            "SoundRedButton", "SoundPowerup", "SoundStoreBuy", "SoundTerminal", "SoundPhone", "SoundToyPhone",
            "SoundSlotLever", "SoundSlotReel", "SoundSlotWin", "SoundCoin", "SoundDoor", "SoundAtm",
        };
        /// <summary>Every sound played, newest last: (clip, 3d, position, volume, pitch).</summary>
        public static readonly List<(string clip, bool _3d, Vector3 position, float vol, float pitch)> Played = new List<(string, bool, Vector3, float, float)>();
        public static void Play(string name, float vol = 1f, float pitch = 1f) => _Play(AssetMaster.GetSound(name), false, Vector3.zero, vol, pitch);
        public static void Play3D(string name, Vector3 position, float distance, float vol, float pitch, AudioRolloffMode rolloff) =>
            _Play(AssetMaster.GetSound(name), true, position, vol, pitch);
        private static void _Play(AudioClip sound, bool _3d, Vector3 position, float vol, float pitch)
        {
            if (sound == null) return;
            // This stub only adds the play to Played and sends nothing to an audio output, unlike
            // the game, where a played sound is heard.
            Played.Add((sound.name, _3d, position, vol, pitch));
        }
    }

    public static class Spawn
    {
        /// <summary>Makes a copy of the named prefab at a position.</summary>
        public static GameObject FromPool(string prefabName, Vector3 position, Transform parent)
        {
            var prefab = AssetMaster.GetPrefab(prefabName);
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, parent);
            go.transform.position = position;
            go.SetActive(true);
            return go;
        }
    }

    public static class Colors
    {
        static Material _rainbow;
        public static Material GetMaterial_RainbowPausable() => _rainbow ??= new Material(Shader.Find("Standard")) { name = "Rainbow" };
    }

    public static class Translation
    {
        public static string Get(string key) => key;
    }

    public static class Strings
    {
        public enum SantizationKind { ExactMatch, Partial }
        public static string GetSpriteString_SlotMachineSymbol(SymbolScript.Kind k) => "<sprite name=\"" + k + "\">";
        public static string GetSpriteString_SlotMachinePattern(PatternScript.Kind k) => "<sprite name=\"" + k + "\">";
        public static string Sanitize(SantizationKind kind, string s) => s.Replace("<", "").Replace(">", "");
    }

    public static class VirtualCursors
    {
        public static bool IsCursorVisible(int player, bool considerMouse) => Cursor.visible;
        public static Vector2 CursorPositionNormalizedGet(int player) => new Vector2(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height);
    }

    public static class Controls
    {
        public enum InputAction { Interact, Back, Pause, MoveUp, MoveDown, MoveLeft, MoveRight }
        public class PlayerExt { public int index; }
        static readonly PlayerExt[] _players = { new PlayerExt { index = 0 }, new PlayerExt { index = 1 } };
        static KeyCode KeyOf(InputAction a) => a switch
        {
            InputAction.Interact => KeyCode.E, InputAction.Back => KeyCode.Backspace, InputAction.Pause => KeyCode.P,
            InputAction.MoveUp => KeyCode.W, InputAction.MoveDown => KeyCode.S, InputAction.MoveLeft => KeyCode.A, _ => KeyCode.D,
        };

        public static bool ActionButton_PressedGet(PlayerExt player, InputAction action, bool considerMouse) => Input.GetKeyDown(KeyOf(action));
        /// <summary>
        /// Fixed at false in this stub, so a button release is never reported, unlike the game,
        /// where this reports a button being let go.
        /// </summary>
        public static bool ActionButton_ReleasedGet(PlayerExt player, InputAction action, bool considerMouse) => false;
        public static bool ActionButton_HoldGet(PlayerExt player, InputAction action, bool considerMouse) => Input.GetKey(KeyOf(action));
        public static float ActionAxis_GetValue(PlayerExt player, InputAction action) => Input.GetKey(KeyOf(action)) ? 1f : 0f;
        public static float ActionAxisPair_GetValue(PlayerExt player, InputAction negative, InputAction positive) => ActionAxis_GetValue(player, positive) - ActionAxis_GetValue(player, negative);
        /// <summary>
        /// Mouse and joystick axes are fixed at zero in this stub, unlike the game, where they
        /// follow the device's movement.
        /// </summary>
        public static float MouseAxis_ValueGet(PlayerExt player, int axis) => 0f;
        public static float JoystickAxis_ValueGet(PlayerExt player, int axis) => 0f;

        public static bool ActionButton_PressedGet(int player, InputAction action, bool considerMouse) => ActionButton_PressedGet(_players[player], action, considerMouse);
        public static float ActionAxisPair_GetValue(int player, InputAction negative, InputAction positive) => ActionAxisPair_GetValue(_players[player], negative, positive);
    }

    public class PlatformAPI
    {
        public static PlatformAPI instance;
        /// <summary>Whether this player owns the DLC. Nobody does here; only a test's own call sets it.</summary>
        public static bool dlcOwnedForTests;
        public virtual bool OwnsDlc1_UnholyFusion() => false;
        public static bool leaderboardUploaded;
        /// <summary>
        /// This stub only sets leaderboardUploaded and uploads nothing, unlike the game, where the
        /// score is sent to the platform's leaderboard.
        /// </summary>
        public bool Leaderboards_PlayerHighcoreSet_Try(BigInteger score) { leaderboardUploaded = true; return true; }
    }

    public class PlatformAPI_Steam : PlatformAPI
    {
        public override bool OwnsDlc1_UnholyFusion() => dlcOwnedForTests;
    }

    public class PlatformAPI_Noone : PlatformAPI
    {
        public override bool OwnsDlc1_UnholyFusion() => dlcOwnedForTests;
    }
}
