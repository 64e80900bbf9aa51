// The game's stand-in session start, shared by the host example and the tests: a client joined to a
// server, the ObjectDB and ZNetScene with a few items and prefabs, the HUD's singletons, the local
// player ("me") and another player ("Astrid"). World objects are kept by the names the host gives them.
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedPortals;
using SeedBed;
using TMPro;
using UnityEngine;

/// <summary>
/// Builds the shared world. Start makes the prefab holder inactive, then brings up each singleton
/// through Awoken, which fills in a component on an inactive object and only then activates it.
/// Items are registered in the ObjectDB and pieces in ZNetScene as prefabs under that holder, and
/// both players are spawned from the Player prefab. Spawn clones a registered prefab and records
/// the clone in Objects under the caller's key, replacing any earlier entry with that key. Wait
/// runs whole frames of FrameSeconds with its counter starting half a frame in, so Wait(3.1) runs
/// exactly 31 frames.
/// </summary>
public static class GameSession
{
    public const float FrameSeconds = 0.1f;
    public static readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();
    private static GameObject s_prefabs;

    public static Player Local => Player.m_localPlayer;

    public static void Wait(float seconds)
    {
        for (float t = FrameSeconds / 2; t < seconds; t += FrameSeconds) Time.Frame(FrameSeconds);
    }

    // A prefab of this world: sits under an inactive holder, so it never wakes; copies of it do.
    private static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform, false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    private static T Awoken<T>(string name, Action<T> setUp) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        setUp(c);
        go.SetActive(true);
        return c;
    }

    private static ItemDrop.ItemData.SharedData Item(ObjectDB db, string name, int maxStack = 50, int maxQuality = 1)
    {
        var shared = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_maxStackSize = maxStack;
        shared.m_maxQuality = maxQuality;
        db.m_items.Add(s_prefabs.transform.Find(name).gameObject);
        return shared;
    }

    private static T Piece<T>(string name, Action<T> setUp = null) where T : Component
    {
        GameObject go = Prefab(name, new[] { typeof(ZNetView), typeof(Collider), typeof(T) }.Distinct().ToArray());
        ZNetScene.instance.m_prefabs.Add(go);
        setUp?.Invoke(go.GetComponent<T>());
        return go.GetComponent<T>();
    }

    public static void Start(bool dedicated = false)
    {
        s_prefabs = new GameObject("Prefabs");
        s_prefabs.SetActive(false);
        Awoken<ZNet>("ZNet", n => { n.m_isServer = n.m_isDedicated = dedicated; n.m_netTime = 1800 * 1.3; });
        Awoken<ObjectDB>("ObjectDB", db =>
        {
            foreach (string name in new[] { "Wood", "Stone", "Honey", "CarrotSeeds" }) Item(db, name);
            foreach (var food in new[] { Tuple.Create("Raspberry", 7f, 20f, 0f, 600f), Tuple.Create("YggdrasilPorridge", 27f, 13f, 80f, 1800f) })
            {
                var sh = Item(db, food.Item1, 10);
                sh.m_food = food.Item2; sh.m_foodStamina = food.Item3; sh.m_foodEitr = food.Item4; sh.m_foodBurnTime = food.Item5;
            }
            Item(db, "SwordIron", 1, 3);
            Item(db, "ShieldBronzeBuckler", 1, 5);
            foreach (string kind in new[] { "", "BM", "Carapace" })
            {
                Item(db, "HelmetFenrir" + kind + "_TW", 1, 4);
                Item(db, "ArmorFenrir" + kind + "Chest_TW", 1, 4).m_movementModifier = 0.02f;
                Item(db, "ArmorFenrir" + kind + "Legs_TW", 1, 4).m_movementModifier = 0.02f;
            }
        });
        Awoken<ZNetScene>("ZNetScene", scene => { });
        GameObject Items(string name) => ObjectDB.instance.GetItemPrefab(name);
        Piece<Container>("piece_chest_wood");
        Piece<PrivateArea>("guard_stone");
        Piece<Pickable>("Pickable_Raspberry", p => p.m_itemPrefab = Items("Raspberry"));
        Piece<Pickable>("Pickable_Stone", p => p.m_itemPrefab = Items("Stone"));
        Piece<Beehive>("Beehive", b => b.m_honeyItem = Items("Honey"));
        Piece<Fermenter>("fermenter");
        Piece<Collider>("UpgradeStation");
        Piece<Fireplace>("piece_groundtorch_wood", f => { f.m_maxFuel = 4f; f.m_secPerFuel = 20f; });
        Piece<Fireplace>("fire_pit");
        Piece<Destructible>("Beech_Stub", d => d.m_health = 40f).gameObject.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed =
            new DropTable { m_dropChance = 0.5f, m_drops = { new DropTable.DropData { m_item = Items("Wood"), m_stackMin = 2, m_stackMax = 3 } } };
        Piece<Destructible>("Rock_3", d => d.m_health = 50f);
        Piece<TeleportWorld>("portal_wood").gameObject.AddComponent<AdvancedPortal>().AllowedItems.Add("Wood");
        Piece<Germination>("piece_seedbed");
        Piece<Player>("Player");

        var map = Awoken<Minimap>("Minimap", m => m.m_smallRoot = new GameObject("small", typeof(RectTransform)));
        map.m_smallRoot.transform.SetParent(map.transform, false);
        map.m_biomeNameSmall = new GameObject("biome", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        Awoken<EnvMan>("EnvMan", e => { });
        Awoken<InventoryGui>("InventoryGui", g => { });
        Awoken<MessageHud>("MessageHud", h => { });
        Awoken<Chat>("Chat", c => { });

        Player.m_localPlayer = SpawnPlayer("me", "Ragnar", 1001, 0f);
        SpawnPlayer("Astrid", "Astrid", 1002, 2f);
    }

    private static Player SpawnPlayer(string key, string name, long id, float x)
    {
        var p = Spawn("Player", key, x, 0f).GetComponent<Player>();
        p.m_playerName = name;
        p.m_playerID = id;
        p.OnSpawned(false);
        return p;
    }

    // A copy of a ZNetScene prefab at (x, 0, z), kept under `name`; null for an unknown prefab.
    public static GameObject Spawn(string prefab, string name, float x, float z)
    {
        GameObject template = ZNetScene.instance.GetPrefab(prefab);
        if (template == null) return null;
        return Objects[name] = UnityEngine.Object.Instantiate(template, new Vector3(x, 0f, z), Quaternion.identity);
    }
}
