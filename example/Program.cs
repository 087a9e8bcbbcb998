// The start: does BepInEx's part (adds the plug-in to a GameObject) and the game's part (a small
// server-and-client world with the local player Bjorn), then passes each line read from standard
// input to the game's console and prints what the console and the HUD say.
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public static ValheimRacesPlugin Plugin;
    public static GameObject PlayerPrefab;

    // BepInEx's chainloader: config folder, log listeners, the plug-in on its manager GameObject.
    public static ValheimRacesPlugin LoadPlugin(string root)
    {
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
        BepInEx.Logging.Logger.Listeners.Add(new DiskLogListener(Path.Combine(root, "BepInEx", "LogOutput.log")));
        GameObject manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        return Plugin = manager.AddComponent<ValheimRacesPlugin>();
    }

    static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = EngineHost.MarkPrefab(new GameObject(name));
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    static GameObject Item(string name, PieceTable table = null)
    {
        GameObject go = Prefab(name, typeof(ItemDrop));
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        return go;
    }

    // The game: ZNet (server), ZNetScene with the workbench, ObjectDB with the items the mod asks for,
    // the console, the chat and the HUD. Lists are filled before Awake, as Unity's scene would.
    public static void BuildWorld()
    {
        new GameObject("_ZNet").AddComponent<ZNet>();
        GameObject workbench = Prefab("piece_workbench", typeof(CraftingStation), typeof(Piece));

        GameObject sceneGo = new GameObject("_ZNetScene");
        sceneGo.SetActive(false);
        sceneGo.AddComponent<ZNetScene>().m_prefabs.Add(workbench);

        GameObject tableGo = new GameObject("_HammerPieceTable");
        PieceTable table = tableGo.AddComponent<PieceTable>();
        GameObject dbGo = new GameObject("_ObjectDB");
        dbGo.SetActive(false);
        dbGo.AddComponent<ObjectDB>().m_items.AddRange(new[] {
            Item("Hammer", table), Item("Wood"), Item("Stone"), Item("Coins"), Item("TrophySeekerQueen"),
            Item("SwordCheat"), Item("StaffFireball"), Item("FireArrow") });
        sceneGo.SetActive(true);
        dbGo.SetActive(true);

        new GameObject("_Console").AddComponent<Console>();
        new GameObject("_Chat").AddComponent<Chat>();
        new GameObject("_MessageHud").AddComponent<MessageHud>();

        PlayerPrefab = Prefab("Player", typeof(ZNetView), typeof(Player), typeof(Skills), typeof(VisEquipment), typeof(PlayerController));
        Transform visual = new GameObject("Visual").transform;
        visual.SetParent(PlayerPrefab.transform, false);
        Transform bone = visual;
        foreach (string name in new[] { "Armature", "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head" })
        {
            Transform next = new GameObject(name).transform;
            next.SetParent(bone, false);
            bone = next;
        }
        GameObject body = new GameObject("body");
        body.transform.SetParent(visual, false);
        SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMaterial = new Material(Shader.Find("Standard")) { name = "PlayerMaterial" };
        smr.rootBone = visual.Find("Armature/Hips");
        VisEquipment vis = PlayerPrefab.GetComponent<VisEquipment>();
        vis.m_bodyModel = smr;
        vis.m_helmet = bone;
        vis.m_skinColor = new Vector3(0.8f, 0.65f, 0.55f);
    }

    // A player object of the world, as the game spawns it.
    public static Player SpawnPlayer(string name, long playerID, bool local)
    {
        Player p = Object.Instantiate(PlayerPrefab).GetComponent<Player>();
        p.SetPlayerID(playerID, name);
        if (local) Player.m_localPlayer = p;
        p.OnSpawned();
        return p;
    }

    public static void Main(string[] args)
    {
        LoadPlugin(AppDomain.CurrentDomain.BaseDirectory);
        BuildWorld();
        SpawnPlayer("Bjorn", 12345L, !Array.Exists(args, a => a == "-nographics"));
        EngineHost.Frames(50, 0.1f);
        int shownLines = 0, shownMessages = 0;
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0) Console.instance.TryRunCommand(line.Trim());
            EngineHost.Frames(30, 0.1f);
            for (; shownLines < Console.instance.m_chatBuffer.Count; shownLines++) System.Console.WriteLine("> " + Console.instance.m_chatBuffer[shownLines]);
            for (; shownMessages < MessageHud.s_messages.Count; shownMessages++) System.Console.WriteLine("HUD: " + MessageHud.s_messages[shownMessages]);
        }
    }
}
