// Stand-in for the game's scene (Assembly-CSharp): the room the co-op mod finds by name and path,
// built as blank placeholders (unit boxes with plain materials), with the game's scripts on the
// objects that carry them. StandInGame.LoadRoom plays the scene load, StartRun a new run, EndRun
// the step between two runs.
using System.Collections.Generic;
using Panik;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Builds the room scene in code. Node places empty objects at world offsets from their parent. Box
/// adds a shared cube mesh with its own material and scales it to a given world size. Helpers such
/// as Charm, Poster, BuildSlotTable and BuildTelephone put together the pieces that carry the
/// game's scripts and set those scripts' fields (renderers, materials, anchors, text) before
/// returning. LoadRoom also fills static state that the scripts read: PlatformAPI.instance,
/// DlcContentInRoom, StoreCapsuleScript.storePowerups and PowerupScript.list_EquippedNormal.
/// StartRun calls LoadRoom first, so the room is in place before the GameplayMaster component is
/// added.
/// </summary>
public static class StandInGame
{
    static Mesh _box;

    /// <summary>Whether the DLC's content stands in the loaded room: the platform is asked as the room loads.</summary>
    public static bool DlcContentInRoom { get; private set; }

    /// <summary>Loads the room scene: the Room, its cameras, UI and game scripts. The previous scene goes.</summary>
    public static GameObject LoadRoom()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("Room");
        PlatformAPI.instance = new PlatformAPI_Noone();
        DlcContentInRoom = PlatformAPI.instance.OwnsDlc1_UnholyFusion();
        var room = new GameObject("Room");
        var t = room.transform;

        var shell = Node("STATIC", t, Vector3.zero);
        Box("Mesh_SideWalls", Node("Walls", shell, Vector3.zero), new Vector3(0f, 5f, 0f), new Vector3(8f, 10f, 14f));
        var deco = Node("Decorazioni Muro", shell, Vector3.zero);
        Box("Mesh_Walldecorations", deco, new Vector3(-3.9f, 6f, 0f), new Vector3(0.1f, 1f, 6f));
        Box("Telecamera", deco, new Vector3(3.5f, 9.4f, -6.8f), new Vector3(0.3f, 0.3f, 0.5f));
        Box("Golden Toilet Sticker", deco, new Vector3(3.2f, 4f, -6.96f), new Vector3(0.4f, 0.4f, 0.02f));
        Box("Label Lucky Charms", deco, new Vector3(-2f, 8f, 6.95f), new Vector3(2f, 0.5f, 0.02f));
        var number = Box("Giant Number", deco, new Vector3(1.5f, 8f, 6.95f), new Vector3(1f, 1f, 0.02f)).gameObject.AddComponent<TMPro.TextMeshPro>();
        number.font = TMPro.TMP_Settings.defaultFontAsset;
        Box("Thin One Text", deco, new Vector3(-3.95f, 7f, -3f), new Vector3(0.02f, 0.5f, 2f));
        Box("Real? Text", Node("Decorazioni Varie", shell, Vector3.zero), new Vector3(-1f, 8f, -6.95f), new Vector3(1f, 0.4f, 0.02f));
        Box("Mesh__RaccoinQuad", shell, new Vector3(1f, 6f, 6.95f), new Vector3(1f, 1f, 0.02f));
        var movable = Node("MOVABLE DECORATIONS", shell, Vector3.zero);
        for (int i = 0; i < 2; i++)
        {
            var holder = Node("Mov Decor Holder " + i, movable, Vector3.zero);
            Box("Decorazioni", holder, new Vector3(i == 0 ? -0.8f : 0.8f, 3.2f, 3.4f), new Vector3(0.3f, 0.3f, 0.3f));
            Box("Charms table", holder, new Vector3(i == 0 ? -2.9f : -2.1f, 1f, 4.5f), new Vector3(0.6f, 0.1f, 0.6f));
        }

        var light = Box("Light", t, new Vector3(0f, 9.5f, 0f), new Vector3(0.6f, 0.2f, 0.6f));
        light.gameObject.AddComponent<Light>();
        Box("Fan", t, new Vector3(0f, 9.8f, 1.5f), new Vector3(1.2f, 0.1f, 1.2f));
        BuildGrate(t);
        BuildSlotTable(t);

        var organizer = Box("Item Organizer", t, new Vector3(2.4f, 3.2f, 3.4f), new Vector3(1f, 0.4f, 0.6f));
        organizer.gameObject.AddComponent<ItemOrganizerScript>().alarmText = Text("Alarm Text", organizer, new Vector3(0f, 0.3f, 0f), "0 / 7");

        var store = Node("Store", t, new Vector3(-2.5f, 0f, 4.5f));
        var storeTable = Box("Store Table Holder", store, Vector3.zero, new Vector3(1.6f, 1f, 1f));
        var storeCharms = new List<PowerupScript>();
        for (int i = 0; i < 3; i++)
            storeCharms.Add(Charm((PowerupScript.Identifier)((int)PowerupScript.Identifier.HorseShoe + i), PowerupScript.Category.Normal, storeTable, new Vector3(-0.5f + 0.5f * i, 0.6f, 0f)));
        // The static store array is filled before the StoreCapsuleScript component is added, so it
        // already holds the three charms when that component exists. The charms are HorseShoe and
        // the two identifiers that follow it in the enum.
        StoreCapsuleScript.storePowerups = storeCharms.ToArray();
        store.gameObject.AddComponent<StoreCapsuleScript>();

        Box("Terminal Table (Old Magazine Table)", t, new Vector3(-3.2f, 0.5f, -2f), new Vector3(1f, 1f, 1.2f));
        Box("Terminal", t, new Vector3(-3.2f, 1.4f, -2f), new Vector3(0.6f, 0.8f, 0.6f));
        Box("TrashBin", t, new Vector3(1.8f, 0.4f, 2f), new Vector3(0.5f, 0.8f, 0.5f));
        Box("Poster Rarity", t, new Vector3(-1f, 6f, 6.95f), new Vector3(1f, 1.4f, 0.02f));

        var cards = Node("Run Modifiers - Cards / Altar / Deck Box", t, new Vector3(-1.5f, 0f, -4f));
        Box("Altar", cards, new Vector3(0f, 0.6f, 0f), new Vector3(1f, 1.2f, 1f));
        var deck = Box("Deck Box", cards, new Vector3(0f, 1.3f, 0f), new Vector3(0.4f, 0.2f, 0.3f));
        deck.gameObject.AddComponent<DeckBoxScript>().summonedCardHolder = Node("Summoned Card Holder", deck, new Vector3(0f, 0.3f, 0f));

        var reward = Box("Reward Box", t, new Vector3(2.6f, 6.6f, -6.8f), new Vector3(0.8f, 0.8f, 0.4f));
        foreach (var n in new[] { "Mesh_rewardBoxCables", "Cable MaskAtm", "Cable MaskAtm (1)", "Cable MaskAtm (2)" })
            Box(n, reward, new Vector3(0f, -1f, 0f), new Vector3(0.05f, 2f, 0.05f));

        var door = Box("Porta", t, new Vector3(-3.95f, 2f, 5.5f), new Vector3(0.1f, 4f, 1.6f));
        door.gameObject.AddComponent<DoorScript>();
        BuildTelephone(t);
        Poster("Poster Symbols", t, new Vector3(-3.98f, 6.25f, 5.6f), PosterScript.PosterKind.Symbols);
        Poster("Poster Patterns", t, new Vector3(-3.98f, 6.25f, 3.15f), PosterScript.PosterKind.Patterns);
        var surgery = Box("Surgery Machine", t, new Vector3(-2.6f, 1f, -5.6f), new Vector3(1.2f, 2f, 1f));
        Node("Screen", surgery, new Vector3(0f, 1.2f, 0f)).gameObject.AddComponent<Canvas>();
        Box("Magazine Stand & Magazines", t, new Vector3(-3.4f, 0.8f, 1f), new Vector3(0.6f, 1.6f, 0.6f));
        var wc = Box("WC", t, new Vector3(3f, 0.5f, -6f), new Vector3(0.8f, 1f, 1f));
        Box("ToiletPaper", wc, new Vector3(0.6f, 0.4f, 0f), new Vector3(0.2f, 0.2f, 0.2f));
        var atm = Box("ATM", t, new Vector3(-3.5f, 2f, 6.4f), new Vector3(1f, 2.5f, 0.6f));
        atm.gameObject.AddComponent<ATMScript>();
        Box("Mesh_DeadlineMonitor", Node("Deadline Monitor", t, Vector3.zero), new Vector3(-3.6f, 7.4f, 6.8f), new Vector3(1.2f, 0.8f, 0.1f));
        Box("Ticket Machine", t, new Vector3(3.5f, 4.5f, -6.8f), new Vector3(0.6f, 0.8f, 0.4f));

        var bonus = Box("Deadline Bonus Screen", null, new Vector3(2.8f, 4.9f, -6.9f), new Vector3(0.8f, 0.5f, 0.05f));
        bonus.gameObject.AddComponent<DeadlineBonusScreen>();
        Box("Cable Bonus", bonus, new Vector3(0f, -1f, 0f), new Vector3(0.05f, 2f, 0.05f));

        var camRoot = new GameObject("Camera Controller").transform;
        var cc = camRoot.gameObject.AddComponent<CameraController>();
        cc.ATMTransform = Node("ATM Anchor", camRoot, new Vector3(-2.5f, 4f, 5.5f));
        cc.ATMStraightTransform = Node("ATM Straight Anchor", camRoot, new Vector3(-2.5f, 4f, 5f));
        cc.deadlineBonusTransform = Node("Deadline Bonus Anchor", camRoot, new Vector3(2.8f, 4.9f, -5.5f));
        cc.cloverTicketsMachineTransform = Node("Tickets Anchor", camRoot, new Vector3(3.5f, 4.5f, -5.5f));
        cc.rewardBoxTransform = Node("Reward Box Anchor", camRoot, new Vector3(2.6f, 6f, -5.5f));
        cc.wcPiss = Node("WC Piss Anchor", camRoot, new Vector3(3f, 4f, -5f));
        cc.wcPoop = Node("WC Poop Anchor", camRoot, new Vector3(2.4f, 3f, -5.6f));
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.SetParent(camRoot, false);
        cam.transform.localPosition = new Vector3(0f, 5.5f, -1f);
        cam.AddComponent<Camera>();
        cam.AddComponent<CameraGame>();
        new GameObject("Player").AddComponent<PlayerScript>();

        var ui = new GameObject("Game UI", typeof(RectTransform));
        ui.AddComponent<Canvas>();
        var side = ui.AddComponent<SlotSideUIScript>();
        side.leftPromptHolder = (RectTransform)new GameObject("Left Prompt", typeof(RectTransform)).transform;
        side.leftPromptHolder.SetParent(ui.transform, false);
        side.rightPromptHolder = (RectTransform)new GameObject("Right Prompt", typeof(RectTransform)).transform;
        side.rightPromptHolder.SetParent(ui.transform, false);
        new GameObject("Toy Phone UI").AddComponent<ToyPhoneUIScript>();

        foreach (var (id, pos) in new[] { (PowerupScript.Identifier.Head, new Vector3(-0.5f, 3.6f, 2.5f)), (PowerupScript.Identifier.Arm_Left, new Vector3(0.5f, 3.6f, 2.5f)),
                                          (PowerupScript.Identifier.Arm_Right, new Vector3(-1f, 3.6f, 2.5f)), (PowerupScript.Identifier.Leg_Left, new Vector3(0.3f, 3.3f, 2.5f)),
                                          (PowerupScript.Identifier.Leg_Right, new Vector3(-0.3f, 3.3f, 2.5f)) })
            Charm(id, PowerupScript.Category.Skeleton, null, pos);
        PowerupScript.list_EquippedNormal.Add(Charm(PowerupScript.Identifier.Dice, PowerupScript.Category.Normal, organizer, new Vector3(-0.3f, 0.3f, 0f)));
        return room;
    }

    /// <summary>Starts a run as the game does: the room scene is loaded afresh, with the game's master
    /// object, whose Start opens the run data.</summary>
    public static GameplayMaster StartRun()
    {
        LoadRoom();
        return new GameObject("GameplayMaster").AddComponent<GameplayMaster>();
    }

    /// <summary>Ends the run as the game does between two runs: the run's scene goes for the menu,
    /// where no run is in progress until StartRun is called after at least one frame.</summary>
    public static void EndRun() => UnityEngine.SceneManagement.SceneManager.LoadScene("Menu");

    static void BuildGrate(Transform room)
    {
        var grata = Node("Grata", room, new Vector3(2f, 0f, 3.5f));
        var meshObj = Node("Mesh_Grata", grata, Vector3.zero);
        var bones = Node("Grata", meshObj, Vector3.zero);
        var b1 = Node("B1", bones, new Vector3(0f, 3.5f, 0f));
        var b2 = Node("B2", bones, new Vector3(0f, -3.5f, 0f));
        var skin = new GameObject("Cube.029").AddComponent<SkinnedMeshRenderer>();
        skin.transform.SetParent(meshObj, false);
        var m = new Mesh { name = "Grata" };
        // The grate plate near the floor, and a junction box high above it.
        m.SetVertices(new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(0, 0, 1), new Vector3(0, 3.6f, 0), new Vector3(0.3f, 3.9f, 0), new Vector3(0, 3.9f, 0.3f) });
        m.SetTriangles(new[] { 0, 1, 2, 3, 4, 5 }, 0);
        skin.sharedMesh = m;
        skin.bones = new[] { b1, b2 };
        skin.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Grata" };
    }

    static void BuildSlotTable(Transform room)
    {
        var table = Node("SLOT TABLE", room, new Vector3(0f, 0f, 3f));
        Box("Desk", table, new Vector3(0f, 1.5f, 0f), new Vector3(3f, 3f, 1.5f));
        var slot = Node("SlotMachine", table, new Vector3(0f, 3f, 0.3f));
        var s = slot.gameObject.AddComponent<SlotMachineScript>();
        var body = Box("Mesh_SlotMachine", slot, new Vector3(0f, 1f, 0f), new Vector3(1.6f, 2f, 1f));
        s.meshRendererSlotMachine = body.GetComponent<Renderer>();
        s.meshRendererLever = Box("Mesh_Lever", slot, new Vector3(1f, 1f, 0f), new Vector3(0.1f, 0.6f, 0.1f)).GetComponent<Renderer>();
        s.materialBurningSlotMachine = new[] { new Material(Shader.Find("Standard")) { name = "Slot Machine Burning" } };
        s.goldenKnobLight = Node("Golden Knob Light", slot, new Vector3(1f, 1.4f, 0f)).gameObject.AddComponent<Light>();

        // The reels are drawn by a camera far below the room into the screen's render texture,
        // which the machine shows through a material of its own after the body's.
        var feed = new RenderTexture(256, 192, 16) { name = "SlotScreen" };
        feed.Create();
        var screen = new Material(Shader.Find("Standard")) { name = "Slot Machine Screen" };
        screen.SetTexture("_MainTex", feed);
        s.meshRendererSlotMachine.sharedMaterials = new[] { s.meshRendererSlotMachine.sharedMaterial, screen };
        var particles = Node("Particle System", slot, new Vector3(0f, 2.2f, -0.5f)).gameObject;
        particles.AddComponent<ParticleSystem>();
        particles.AddComponent<ParticleSystemRenderer>();
        var rig = Node("Screen Rig", slot, new Vector3(0f, -60f, 0f));
        var cam = rig.gameObject.AddComponent<Camera>();
        cam.targetTexture = feed;
        var canvasGo = new GameObject("Screen Canvas", typeof(RectTransform));
        canvasGo.transform.SetParent(rig, false);
        canvasGo.transform.localPosition = new Vector3(0f, 0f, 5f);
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = cam;
        var cols = new List<RectTransform>();
        for (int c = 0; c < 5; c++)
        {
            var col = new GameObject("Column " + c, typeof(RectTransform)).transform;
            col.SetParent(canvasGo.transform, false);
            col.localPosition = new Vector3(-2f + c, 0f, 0f);
            cols.Add((RectTransform)col);
            for (int k = 0; k < 3; k++)
            {
                // Each column cycles through the symbol kinds by (c + k) modulo Kind.Count, so
                // column 1 shows the kinds at enum positions 1, 2 and 3 when Count is above 3.
                // Every symbol is a copy of a pooled prefab, made active once it is placed.
                var sym = AssetMaster.GetPrefab(SymbolScript.GetPrefabName((SymbolScript.Kind)((c + k) % (int)SymbolScript.Kind.Count)));
                var go = Object.Instantiate(sym, col, false);
                go.transform.localPosition = new Vector3(0f, 1f - k, 0f);
                go.SetActive(true);
            }
        }
        s.columnsRectTr = cols.ToArray();

        var phone = Box("Toy Phone", table, new Vector3(1.2f, 3.1f, -0.3f), new Vector3(0.3f, 0.15f, 0.5f));
        phone.gameObject.AddComponent<ToyPhoneScript>();
        Box("Deck Box & Altar", table, new Vector3(-1.2f, 3.1f, 0f), new Vector3(0.4f, 0.3f, 0.4f));

        var red = Box("Red Button", table, new Vector3(0.9f, 3.05f, -0.6f), new Vector3(0.2f, 0.1f, 0.2f));
        var rb = red.gameObject.AddComponent<RedButtonScript>();
        rb.buttonRenderer = red.GetComponent<Renderer>();
        rb.buttonBaseRenderer = Box("Red Button Base", red, Vector3.zero, new Vector3(0.3f, 0.05f, 0.3f)).GetComponent<Renderer>();
        rb.buttonMaterial_Off = new Material(Shader.Find("Standard")) { name = "Red Button Off" };
    }

    /// <summary>A symbol as the game's pool holds it: body, modifier holders, the script.</summary>
    internal static GameObject SymbolPrefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var s = go.AddComponent<SymbolScript>();
        // The kind is parsed from the text after "Symbol " in the prefab name, and a name that
        // does not parse gives Undefined.
        s.kind = System.Enum.TryParse<SymbolScript.Kind>(name.Substring("Symbol ".Length), out var k) ? k : SymbolScript.Kind.Undefined;
        var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(go.transform, false);
        body.sharedMesh = BoxMesh();
        body.sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        GameObject Holder(string n) { var h = new GameObject(n); h.transform.SetParent(go.transform, false); h.SetActive(false); return h; }
        s.modifierHolder_InstantReward = Holder("Modifier InstantReward");
        s.modifierHolder_Ticket = Holder("Modifier Ticket");
        s.modifierHolder_Golden = Holder("Modifier Golden");
        s.modifierHolder_Repetition = Holder("Modifier Repetition");
        s.modifierHolder_Battery = Holder("Modifier Battery");
        s.modifierHolder_Chain = Holder("Modifier Chain");
        s.modifierHolder_Revenge = Holder("Modifier Revenge");
        s.modifierHolder_SMult = Holder("Modifier SMult");
        s.modifierHolder_Interest = Holder("Modifier Interest");
        s.modifierHolder_Copy = Holder("Modifier Copy");
        return go;
    }

    static void BuildTelephone(Transform room)
    {
        var phone = Node("Telephone", room, new Vector3(-3.9f, 4f, -1f));
        var holder = Node("Meshes Holder", phone, Vector3.zero);
        var scaler = Node("Scaler", holder, Vector3.zero);
        Box("With Cornetta", scaler, Vector3.zero, new Vector3(0.2f, 0.5f, 0.3f));
        Box("Without Cornetta", scaler, Vector3.zero, new Vector3(0.2f, 0.4f, 0.3f)).gameObject.SetActive(false);
        Node("Effects Holder", holder, Vector3.zero);
        var glow = new GameObject("Light Glow").AddComponent<SpriteRenderer>();
        glow.transform.SetParent(phone, false);
        glow.sprite = Sprite.Create(new Texture2D(4, 4) { name = "Light Glow" }, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        glow.enabled = false;
    }

    static void Poster(string name, Transform room, Vector3 pos, PosterScript.PosterKind kind)
    {
        var p = Box(name, room, pos, new Vector3(0.02f, 1.4f, 1f));
        var ps = p.gameObject.AddComponent<PosterScript>();
        ps.posterKind = kind;
        ps.text = Text("Text", p, new Vector3(0.02f, 0f, 0f), kind.ToString());
    }

    static PowerupScript Charm(PowerupScript.Identifier id, PowerupScript.Category cat, Transform parent, Vector3 pos)
    {
        var go = Node("Powerup " + id, parent, pos).gameObject;
        var mesh = Box("Mesh Holder", go.transform, Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f));
        var p = go.AddComponent<PowerupScript>();
        p.identifier = id;
        p.category = cat;
        p.meshHolder = mesh.gameObject;
        return p;
    }

    static TMPro.TextMeshPro Text(string name, Transform parent, Vector3 local, string text)
    {
        var go = Node(name, parent, local).gameObject;
        var t = go.AddComponent<TMPro.TextMeshPro>();
        t.text = text;
        t.font = TMPro.TMP_Settings.defaultFontAsset;
        go.AddComponent<MeshRenderer>();
        return t;
    }

    /// <summary>An empty object placed at an offset (in room units) from its parent's position.</summary>
    static Transform Node(string name, Transform parent, Vector3 offset)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // The offset is added to the parent's world position along world axes, so the parent's
        // rotation and scale neither turn nor stretch it. With no parent, the offset is measured
        // from the origin. For example, a parent at (0, 3, 0.3) with offset (1, 1, 0) gives (1, 4,
        // 0.3).
        go.transform.position = (parent != null ? parent.position : Vector3.zero) + offset;
        return go.transform;
    }

    internal static Mesh BoxMesh()
    {
        // The cube mesh is taken once from a temporary primitive, which is destroyed at once. The
        // mesh is then cached in _box and shared by every box and every symbol body.
        if (_box != null) return _box;
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        _box = g.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(g);
        return _box;
    }

    /// <summary>A blank placeholder: a box of the given size (in room units) at an offset from its parent's position.</summary>
    static Transform Box(string name, Transform parent, Vector3 offset, Vector3 size)
    {
        var go = Node(name, parent, offset).gameObject;
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        var ps = parent != null ? parent.lossyScale : Vector3.one;
        // Dividing by the parent's lossy scale makes size the box's world size. For example, Red
        // Button Base, with size (0.3, 0.05, 0.3), sits under Red Button, which is scaled (0.2,
        // 0.1, 0.2), so it gets a local scale of (1.5, 0.5, 1.5).
        go.transform.localScale = new Vector3(size.x / ps.x, size.y / ps.y, size.z / ps.z);
        return go.transform;
    }
}
