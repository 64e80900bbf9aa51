// Stand-in for the game Valheim (its types stand in the global namespace, as in the game), which no
// registry serves. Only the members that Reef Client calls or patches, and what they need to work:
// one process plays a client joined to a server, where every object is owned here; a patched method
// does the game's own work, plainly, and is never inlined so that Harmony sees it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash that is the same in every run (FNV-1a), unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        // The game's own stable hash is a different function, so a hash from here does not equal
        // the game's for the same string.
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class Utils
{
    // "Beech_Stub(Clone)" → "Beech_Stub".
    public static string GetPrefabName(GameObject go)
    {
        int i = go.name.IndexOf('(');
        return i < 0 ? go.name : go.name.Substring(0, i).Trim();
    }
}

public static class ZInput
{
    /// <summary>
    /// logWarning is ignored. GetButtonDown below knows only Use on E and gives false for any other
    /// button name, unlike the game's rebindable keyboard and gamepad bindings.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    // A button by its default key: Use is E.
    public static bool GetButtonDown(string name) => name == "Use" && Input.GetKeyDown(KeyCode.E);
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
}

// An object's networked values, by name hash.
public class ZDO
{
    public const long Local = 1;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    public long m_owner = Local;

    public bool IsOwner() => m_owner == Local;
    public void SetOwner(long uid) => m_owner = uid;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
    /// <summary>
    /// All types share one table here, so reading a key with another type than it was set with
    /// throws InvalidCastException. The game keeps a store for each type and gives the default in
    /// that case.
    /// </summary>
    public int GetInt(int hash, int defaultValue = 0) => values.TryGetValue(hash, out object v) ? (int)v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => values.TryGetValue(hash, out object v) ? (float)v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => values.TryGetValue(hash, out object v) ? (bool)v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => values.TryGetValue(hash, out object v) ? (string)v : defaultValue;
}

// Calls by name: a handler's first argument is the sender; the others are converted to its types.
internal class RpcTable
{
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    public void Add(string name, Delegate handler) => handlers[name] = handler;

    public bool Call(string name, long sender, object[] args)
    {
        if (!handlers.TryGetValue(name, out Delegate d)) return false;
        var types = d.Method.GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
        if (types.Length != args.Length) throw new ArgumentException($"{name} takes {types.Length} argument(s), got {args.Length}");
        d.DynamicInvoke(new object[] { sender }.Concat(args.Select((a, i) => Convert.ChangeType(a, types[i], CultureInfo.InvariantCulture))).ToArray());
        return true;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private RpcTable m_rpcs;

    private void Awake()
    {
        m_zdo = new ZDO();
        m_rpcs = new RpcTable();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDO.Local);
    public void Register(string name, Action<long> f) => m_rpcs.Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => m_rpcs.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_rpcs.Add(name, f);

    // Every object is owned here, so the call reaches this object's own handler.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(string method, params object[] parameters) => m_rpcs.Call(method, ZDO.Local, parameters);
}

public class ZRoutedRpc
{
    public const long ServerID = 0;
    public static ZRoutedRpc instance;
    private readonly RpcTable handlers = new RpcTable();
    public readonly List<KeyValuePair<string, object[]>> m_sentToServer = new List<KeyValuePair<string, object[]>>();

    public void Register<T>(string name, Action<long, T> f) => handlers.Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => handlers.Add(name, f);
    /// <summary>
    /// Nothing is delivered to any handler: the call is only recorded in m_sentToServer, while the
    /// game sends it over the network.
    /// </summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => m_sentToServer.Add(new KeyValuePair<string, object[]>(methodName, parameters));

    // A call from the server reaches the handler registered here; false when there is none.
    public bool FromServer(string methodName, params object[] parameters) => handlers.Call(methodName, ServerID, parameters);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer, m_isDedicated;   // set before the object is activated
    public double m_netTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void Update() => m_netTime += Time.deltaTime;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public double GetTimeSeconds() => m_netTime;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_items = new List<GameObject>(other.m_items);

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake() => m_itemData = m_itemData.Clone();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        // One for all the items of a prefab.
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_movementModifier;
        }
    }
}

// A grid of stacks.
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, int w, int h) { m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }

    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    // The first free slot from the given row on, left to right; null when the grid is full.
    public Vector2i? FindEmptySlot(int fromRow = 0)
    {
        for (int y = fromRow; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return null;
    }

    // Tops up stacks of the same item first, then takes a free slot from the given row on; what
    // does not fit stays on the item.
    public bool AddItem(ItemDrop.ItemData item, int fromRow = 0)
    {
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int n = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += n;
            item.m_stack -= n;
            if (item.m_stack == 0) return true;
        }
        Vector2i? slot = FindEmptySlot(fromRow);
        if (slot == null) return false;
        item.m_gridPos = slot.Value;
        m_inventory.Add(item);
        return true;
    }

    // Adds `stack` of an ObjectDB item; false when some did not fit.
    public bool AddItem(string name, int stack, int fromRow = 0)
    {
        ItemDrop.ItemData template = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>().m_itemData;
        if (template == null) return false;
        for (; stack > 0; stack -= template.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData item = template.Clone();
            item.m_stack = Math.Min(stack, template.m_shared.m_maxStackSize);
            if (!AddItem(item, fromRow)) return false;
        }
        return true;
    }
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public struct DamageTypes
{
    public float m_damage, m_chop, m_pickaxe;
    public float GetTotalDamage() => m_damage + m_chop + m_pickaxe;
}

public class HitData
{
    public DamageTypes m_damage;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    protected float m_health, m_maxHealth;
    public bool m_dead;

    public float GetHealth() => m_health;
    public void SetHealth(float health) => m_health = health;
    public float GetMaxHealth() => m_maxHealth;
    /// <summary>
    /// Always false here, so Interact is never blocked; in the game these follow the character's
    /// attack and dodge state.
    /// </summary>
    public bool InAttack() => false;
    public bool InDodge() => false;

    // Damage takes the hit from the health; at zero the character dies.
    public void Damage(HitData hit)
    {
        // The whole total comes off the health at once: there are no resistances, armour, stagger
        // or network routing, which the game applies.
        if (m_dead) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) OnDeath();
    }

    protected virtual void OnDeath() => m_dead = true;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_baseHP = 25f, m_baseStamina = 50f, m_maxAdrenaline = 100f;
    public AnimationCurve m_adrenalineDegen = AnimationCurve.Linear(0f, 1f, 1f, 4f);
    public AnimationCurve m_adrenalineDegenDelay = AnimationCurve.Linear(0f, 10f, 1f, 6f);
    public string m_playerName = "";
    public long m_playerID;
    public GameObject m_hovering;
    public float m_maxStamina, m_maxEitr, m_guardianPowerCooldown, m_guardianPowerSeconds = 1200f;
    private List<Food> m_foods;

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_inventory = new Inventory("Inventory", 8, 4);
        m_foods = new List<Food>();
        m_health = m_maxHealth = m_baseHP;
    }

    // The game's frame, for the local player: foods burn, the maxima follow them, the power cools down.
    private void Update()
    {
        if (this != m_localPlayer) return;
        foreach (Food food in m_foods)
        {
            food.m_time -= Time.deltaTime;
            float left = Mathf.Clamp01(food.m_time / food.m_item.m_shared.m_foodBurnTime);
            food.m_health = food.m_item.m_shared.m_food * left;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * left;
            food.m_eitr = food.m_item.m_shared.m_foodEitr * left;
        }
        m_foods.RemoveAll(f => f.m_time <= 0f);
        GetTotalFoodValue(out m_maxHealth, out m_maxStamina, out m_maxEitr);
        m_guardianPowerCooldown = Math.Max(0f, m_guardianPowerCooldown - Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        // spawnValkyrie is ignored, and there is no arrival sequence as in the game.
        m_dead = false;
        m_health = m_maxHealth;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public List<Food> GetFoods() => m_foods;
    public float GetMaxStamina() => m_maxStamina;
    public float GetMaxEitr() => m_maxEitr;
    public GameObject GetHoverObject() => m_hovering;

    /// <summary>
    /// Always an empty string here; the game builds the text from the hovered object.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "";

    public void EatFood(ItemDrop.ItemData item) =>
        m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    // Only the local player sees a message.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool tutorial = false)
    {
        // amount, icon and tutorial are ignored, so a message shows only its type and text.
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (InAttack() || InDodge()) return;
        go.GetComponentInParent<Interactable>()?.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "The power is not ready");
            return false;
        }
        m_guardianPowerCooldown = m_guardianPowerSeconds;
        Message(MessageHud.MessageType.Center, "Guardian power started");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_dead = true;
        m_health = 0f;
        Message(MessageHud.MessageType.Center, "You died");
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public string m_debugEnv = "";
    public long m_dayLengthSec = 1800;
    public bool m_debugWind;
    public float m_debugWindAngle, m_debugWindIntensity;

    private void Awake() => instance = this;

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind() => m_debugWind = false;

    public float GetDayFraction() => (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public GameObject m_smallRoot;
    public TMP_Text m_biomeNameSmall;
    private void Awake() => instance = this;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();
    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => m_shown.Add(type + ": " + text);
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() => instance = this;
    /// <summary>
    /// SendText below records only the type and text; the game's chat message also carries the
    /// sender's position and identity.
    /// </summary>
    public bool HasFocus() => m_focus;

    // The line goes to everybody through the server.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text) => ZRoutedRpc.instance.InvokeRoutedRPC("ChatMessage", (int)type, text);
}

// The game's console is never open here.
public class Console : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>
    /// CheckAccess below ignores flash and wardCheck, counts every ward whether enabled or not, and
    /// gives the ward's creator no access unless listed in m_permitted; in the game the creator
    /// always has access.
    /// </summary>
    public float m_radius = 32f;
    public List<long> m_permitted = new List<long>();

    // False inside a ward that the local player is not permitted in.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !FindObjectsOfType<PrivateArea>().Any(a => Vector3.Distance(a.transform.position, point) <= a.m_radius + radius
            && !a.m_permitted.Contains(Player.m_localPlayer.GetPlayerID()));
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public bool m_checkGuardStone = true, m_inUse;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public long m_creator;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || playerID == m_creator;
}

public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        if (zdo.GetBool(ZDOVars.s_picked)) return false;
        zdo.Set(ZDOVars.s_picked, true);
        return character.GetInventory().AddItem(m_itemPrefab.name, m_amount);
    }
}

public class Beehive : MonoBehaviour, Interactable
{
    public GameObject m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 600f;
    private float m_sinceUnit;

    public int GetHoneyLevel() => GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level);

    private void Update()
    {
        if ((m_sinceUnit += Time.deltaTime) < m_secPerUnit) return;
        m_sinceUnit = 0f;
        GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, Math.Min(m_maxHoney, GetHoneyLevel() + 1));
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        int level = GetHoneyLevel();
        if (level < 1) return false;
        GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 0);
        return character.GetInventory().AddItem(m_honeyItem.name, level);
    }
}

public class TeleportWorld : MonoBehaviour
{
    public bool m_hadTarget;
    private void Update() => UpdatePortal();

    // Looks for the portal it is tagged to; no portal is connected here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal() => m_hadTarget = false;
}

// Takes one item to ferment; RPC_AddItem in the 1.0 shape: the item's name hash and the cheated flag.
public class Fermenter : MonoBehaviour
{
    private void Awake() => GetComponent<ZNetView>().Register<int, bool>("RPC_AddItem", RPC_AddItem);

    private void RPC_AddItem(long sender, int itemHash, bool cheated)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        GameObject item = ObjectDB.instance.GetItemPrefab(itemHash);
        if (item != null && zdo.GetString(ZDOVars.s_content) == "") zdo.Set(ZDOVars.s_content, item.name);
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f, m_secPerFuel = 30f, m_startFuel = 2f;
    private double m_lastTime = -1;

    private void Awake() => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    private void Update() => UpdateFireplace();

    // The owner burns the fuel for the time passed since the last call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace()
    {
        ZNetView nview = GetComponent<ZNetView>();
        double now = ZNet.instance.GetTimeSeconds();
        if (!nview.IsOwner()) return;
        if (m_lastTime >= 0)
        {
            float fuel = nview.GetZDO().GetFloat(ZDOVars.s_fuel) - (float)(now - m_lastTime) / m_secPerFuel;
            nview.GetZDO().Set(ZDOVars.s_fuel, Math.Max(0f, fuel));
        }
        m_lastTime = now;
    }
}

public class DropTable
{
    /// <summary>
    /// The fixed seed gives the same rolls in each run, unlike the game's Unity random.
    /// </summary>
    private static readonly System.Random s_random = new System.Random(1);
    public List<DropData> m_drops = new List<DropData>();
    public float m_dropChance = 1f;

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
    }

    public DropTable Clone() => new DropTable { m_drops = new List<DropData>(m_drops), m_dropChance = m_dropChance };

    // One roll: nothing, or each drop with a stack in its range, an item prefab per unit.
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        // A single chance roll then yields every entry. The game's table also rolls how many drops
        // to take, weights the entries and can give each only once.
        if (s_random.NextDouble() >= m_dropChance) return list;
        foreach (DropData d in m_drops) list.AddRange(Enumerable.Repeat(d.m_item, s_random.Next(d.m_stackMin, d.m_stackMax + 1)));
        return list;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    private void Awake() => m_dropWhenDestroyed = m_dropWhenDestroyed.Clone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnDestroyed()
    {
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList()) Instantiate(item, transform.position, Quaternion.identity);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    // The hit's total comes off the health kept in the object's ZDO; at zero it drops and is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // There is no minimum tool tier or resistance check as in the game: any hit counts in
        // full.
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        Destroy(gameObject);
    }
}
