// Stand-in for the game's own types (global namespace), not the game itself: characters and their
// death drops, creature movement, the player and its inventory, items, traders and the store
// window, the network scene of this single-player host, effects and text display. Written from the
// mod's calls; the methods the mod patches keep their names and parameter lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Host;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public static class MessageHud
{
    public enum MessageType
    {
        Center = 2
    }
}

public static class InventoryGui
{
    public static bool IsVisible()
    {
        // Always false in this stub, so the mod never sees the inventory window open; in the game
        // it is true while that window is shown.
        return false;
    }
}

public static class Menu
{
    public static bool IsVisible()
    {
        // Always false here, unlike the game, where it is true while the menu is open.
        return false;
    }
}

/// <summary>The game's console; it stays in the global namespace, where the mod resolves it.</summary>
public static class Console
{
    public static bool IsVisible()
    {
        // Always false here; the game's console reports true while it is open.
        return false;
    }
}

/// <summary>Buttons are what the host pressed (down this frame) or holds.</summary>
public static class ZInput
{
    internal static readonly HashSet<string> Down = new HashSet<string>();
    internal static readonly HashSet<string> Held = new HashSet<string>();

    public static bool GetButton(string name)
    {
        return Held.Contains(name) || Down.Contains(name);
    }

    public static bool GetButtonDown(string name)
    {
        return Down.Contains(name);
    }
}

/// <summary>The game's text display: "$Key" tokens in the game's language, rich-text tags removed.</summary>
public static class Localization
{
    internal static string Language = "English";

    private static readonly Dictionary<string, string> GameTexts = new Dictionary<string, string>
    {
        { "KEY_Use", "E" },
        { "hud_extrainvslot1", "Wider Pockets" },
        { "hud_extrainvslot2", "Deeper Pockets" }
    };

    internal static string Localize(string text)
    {
        string translated = Regex.Replace(text ?? string.Empty, @"\$(\w+)", match =>
        {
            if (GameTexts.TryGetValue(match.Groups[1].Value, out string own))
            {
                return own;
            }

            return Jotunn.Managers.LocalizationManager.Instance.Localizations
                .Select(l => l.Find(match.Groups[1].Value)).FirstOrDefault(t => t != null) ?? match.Value;
        });
        return Regex.Replace(translated, "<[^>]*>", string.Empty);
    }
}

public struct ZDOID
{
}

public class ZDO
{
    internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    private readonly int prefab;

    internal ZDO(int prefab)
    {
        this.prefab = prefab;
    }

    public int GetPrefab()
    {
        return prefab;
    }

    public void Set(string name, long value)
    {
        Values[name] = value;
    }

    public void Set(string name, float value)
    {
        Values[name] = value;
    }

    public void Set(string name, bool value)
    {
        Values[name] = value;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return Values.TryGetValue(name, out object value) && value is long found ? found : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return Values.TryGetValue(name, out object value) && value is float found ? found : defaultValue;
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return Values.TryGetValue(name, out object value) && value is bool found ? found : defaultValue;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.FirstOrDefault(p => p.name == name);
    }

    public GameObject GetPrefab(int hash)
    {
        return m_prefabs.FirstOrDefault(p => StableHash(p.name) == hash);
    }

    public void Destroy(GameObject go)
    {
        UnityEngine.Object.Destroy(go);
    }

    internal void AddPrefab(GameObject prefab)
    {
        if (GetPrefab(prefab.name) == null)
        {
            m_prefabs.Add(prefab);
        }
    }

    internal void Track(ZDO zdo, ZNetView view)
    {
        if (view != null)
        {
            m_instances[zdo] = view;
        }
        else
        {
            m_instances.Remove(zdo);
        }
    }

    internal static int StableHash(string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }
    }
}

/// <summary>A live networked object gets its ZDO when it wakes; this host owns every ZDO.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO zdo;

    private void Awake()
    {
        zdo = new ZDO(ZNetScene.StableHash(gameObject.name.Replace("(Clone)", "")));
        ZNetScene.instance.Track(zdo, this);
    }

    private void OnDestroy()
    {
        ZNetScene.instance.Track(zdo, null);
    }

    public bool IsValid()
    {
        return zdo != null;
    }

    public bool IsOwner()
    {
        // Every view with a ZDO counts as owner in this stub; in the game another peer can own the
        // object, and IsOwner is then false.
        return zdo != null;
    }

    public ZDO GetZDO()
    {
        return zdo;
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    /// <summary>Makes each effect prefab at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdoid = default(ZDOID))
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs.Where(e => e.m_prefab != null))
        {
            Engine.Print("[Effect] " + effect.m_prefab.name + " at " + basePos);
            made.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
        }

        return made.ToArray();
    }
}

public class Tameable : MonoBehaviour
{
    public EffectList m_petEffect = new EffectList();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.FirstOrDefault(i => i.name == name);
    }
}

public class Recipe
{
    public string m_name;
    public string m_item;
    public int m_amount = 1;
    public string m_craftingStation;
    public int m_minStationLevel = 1;
    public List<(string item, int amount)> m_resources = new List<(string item, int amount)>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;

        public enum ItemType
        {
            Material,
            Trophy,
            Misc
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public Vector2Int m_trophyPos;
            public bool m_questItem;
            public int m_maxStackSize = 1;
        }
    }

    /// <summary>Makes the item's drop prefab in the world, carrying the item's data.</summary>
    internal static ItemDrop Drop(ItemData item, int amount, Vector3 position)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, Quaternion.identity).GetComponent<ItemDrop>();
        drop.m_itemData = (ItemData)Engine.CopyValue(item);
        drop.m_itemData.m_stack = amount;
        Engine.Print("[World] " + Localization.Localize(item.m_shared.m_name) + " x" + amount + " lies at " + position);
        return drop;
    }
}

/// <summary>A fixed number of slots, each stacking one item up to its m_maxStackSize.</summary>
public class Inventory
{
    internal readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int slots;

    /// <summary>
    /// Only a slot count, with no grid positions, unlike the game's inventory, which is a
    /// width-by-height grid.
    /// </summary>
    internal Inventory(int slots)
    {
        this.slots = slots;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }

        ItemDrop.ItemData item = (ItemDrop.ItemData)Engine.CopyValue(drop.m_itemData);
        item.m_dropPrefab = item.m_dropPrefab != null ? item.m_dropPrefab : prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>All or nothing: false, and nothing added, when the amount does not fit.</summary>
    internal bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        List<ItemDrop.ItemData> stacks = m_inventory.Where(i => Name(i) == Name(item)).ToList();
        if ((slots - m_inventory.Count) * max + stacks.Sum(i => max - i.m_stack) < item.m_stack)
        {
            return false;
        }

        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int put = Math.Min(left, Math.Max(0, max - stack.m_stack));
            stack.m_stack += put;
            left -= put;
        }

        while (left > 0)
        {
            ItemDrop.ItemData stack = (ItemDrop.ItemData)Engine.CopyValue(item);
            stack.m_stack = Math.Min(left, max);
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }

        return true;
    }

    internal int CountItems(string name)
    {
        return m_inventory.Where(i => Name(i) == name).Sum(i => i.m_stack);
    }

    internal void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => Name(i) == name).Reverse().ToList())
        {
            int take = Math.Min(amount, stack.m_stack);
            stack.m_stack -= take;
            amount -= take;
            if (stack.m_stack == 0)
            {
                m_inventory.Remove(stack);
            }
        }
    }

    /// <summary>Items are told apart by the prefab they drop as.</summary>
    internal static string Name(ItemDrop.ItemData item)
    {
        return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters
    }

    public string m_name = string.Empty;
    public Faction m_faction = Faction.AnimalsVeg;
    private bool dead;

    /// <summary>Shown on the HUD, translated, when this is the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this == Player.m_localPlayer)
        {
            Engine.Print("[HUD] " + Localization.Localize(msg));
        }
    }

    /// <summary>Drops the CharacterDrop items and removes the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (dead)
        {
            return;
        }

        dead = true;
        CharacterDrop drops = GetComponent<CharacterDrop>();
        foreach (CharacterDrop.Drop drop in drops != null ? drops.m_drops : new List<CharacterDrop.Drop>())
        {
            if (drop.m_prefab != null && World.Random.NextDouble() < drop.m_chance)
            {
                // m_onePerPlayer and m_levelMultiplier are ignored, so an amount is never scaled
                // by the creature's level as in the game.
                ItemDrop.Drop(drop.m_prefab.GetComponent<ItemDrop>().m_itemData, World.Random.Next(drop.m_amountMin, drop.m_amountMax + 1), transform.position);
            }
        }

        ZNetScene.instance.Destroy(gameObject);
    }

    internal void Kill()
    {
        OnDeath();
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal const float LookRange = 20f;
    internal static readonly List<Player> Players = new List<Player>();
    internal Inventory m_inventory = new Inventory(32);
    internal readonly HashSet<string> m_uniqueKeys = new HashSet<string>();
    internal long m_playerID;

    private void Awake()
    {
        Players.Add(this);
    }

    private void OnDestroy()
    {
        Players.Remove(this);
    }

    public static List<Player> GetAllPlayers()
    {
        return Players;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        Message(MessageHud.MessageType.Center, "Welcome, " + m_name + ".");
    }

    /// <summary>The nearest creature, trader or usable thing within sight.</summary>
    internal GameObject GetHoverObject()
    {
        // Picks the nearest object within 20 units in any direction, unlike the game, which takes
        // what the player's aim points at.
        return Engine.Scene
            .Where(go => go.activeInHierarchy && go != gameObject && Vector3.Distance(go.transform.position, transform.position) <= LookRange
                && (go.GetComponent<Hoverable>() != null || go.GetComponent<Interactable>() != null || go.GetComponent<Character>() != null))
            .OrderBy(go => Vector3.Distance(go.transform.position, transform.position))
            .FirstOrDefault();
    }

    public Character GetHoverCreature()
    {
        GameObject hover = GetHoverObject();
        return hover != null ? hover.GetComponent<Character>() : null;
    }
}

/// <summary>Walks (or runs) its character toward the point it was last sent to.</summary>
public class BaseAI : MonoBehaviour
{
    internal const float WalkSpeed = 3f;
    internal const float RunSpeed = 7f;
    public float m_randomMoveRange = 5f;
    public float m_randomMoveInterval = 5f;
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundChance = 0.5f;
    public float m_idleSoundInterval = 5f;
    private Vector3? moveTarget;
    private float moveDistance;
    private bool moveRun;
    private Vector3? randomTarget;
    private float nextRandomMove;

    /// <summary>
    /// Movement here goes in a straight line in FixedUpdate and dt is unused, unlike the game's
    /// BaseAI, which finds a path.
    /// </summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Vector3.Distance(transform.position, point) <= dist)
        {
            StopMoving();
            return true;
        }

        moveTarget = point;
        moveDistance = dist;
        moveRun = run;
        return false;
    }

    /// <summary>Every m_randomMoveInterval seconds a new random point within distance of the point.</summary>
    protected void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        if (randomTarget == null || Time.time >= nextRandomMove)
        {
            double angle = World.Random.NextDouble() * 2 * Math.PI;
            float radius = (float)World.Random.NextDouble() * distance;
            randomTarget = point + new Vector3((float)Math.Cos(angle) * radius, 0f, (float)Math.Sin(angle) * radius);
            nextRandomMove = Time.time + m_randomMoveInterval;
        }

        MoveTo(dt, randomTarget.Value, 0.5f, run);
    }

    protected void StopMoving()
    {
        moveTarget = null;
    }

    protected virtual void FixedUpdate()
    {
        if (moveTarget == null)
        {
            return;
        }

        Vector3 toTarget = moveTarget.Value - transform.position;
        float step = (moveRun ? RunSpeed : WalkSpeed) * Time.deltaTime;
        float left = toTarget.magnitude - moveDistance;
        transform.position += toTarget * (Math.Min(step, left) / toTarget.magnitude);
        if (left <= step)
        {
            moveTarget = null;
        }
    }
}

public class MonsterAI : BaseAI
{
    private const float FollowDistance = 3f;
    private GameObject followTarget;

    public void SetFollowTarget(GameObject go)
    {
        followTarget = go;
    }

    /// <summary>A follow target is walked after, and run after from afar.</summary>
    protected override void FixedUpdate()
    {
        if (followTarget != null)
        {
            float distance = Vector3.Distance(followTarget.transform.position, transform.position);
            MoveTo(Time.deltaTime, followTarget.transform.position, FollowDistance, distance > 10f);
        }

        base.FixedUpdate();
    }
}

public class Trader : MonoBehaviour, Interactable
{
    public string m_name = string.Empty;
    public float m_standRange = 2f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public float m_randomTalkInterval = 30f;
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public EffectList m_randomTalkFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = string.Empty;
        public bool m_levelUpEffect;
        public EffectList m_buyPlayerEffects = new EffectList();
        public Sprite m_icon;
        public string m_name = string.Empty;
        public string m_tooltip = string.Empty;
        public string m_buyKey = string.Empty;
        public string m_incrementKey = string.Empty;
        public int m_incrementAmount;
    }

    [Serializable]
    public class TraderUseItem
    {
    }

    /// <summary>
    /// Empty in this stub, so no random talk runs; the game's Trader schedules its repeating random
    /// talk from Start.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    /// <summary>Using a trader opens its store.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }

        StoreGui.instance.Show(this);
        Say(m_randomStartTrade, "Talk");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Say(List<string> texts, string trigger)
    {
        if (texts != null && texts.Count > 0)
        {
            Say(texts[World.Random.Next(texts.Count)], trigger);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Say(string text, string trigger)
    {
        Engine.Print("[Say] " + Localization.Localize(m_name) + ": " + Localization.Localize(text));
    }

    /// <summary>Says one of m_randomBuy and plays m_randomBuyFX.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBought(TradeItem item)
    {
        Say(m_randomBuy, "Buy");
        m_randomBuyFX.Create(transform.position, Quaternion.identity);
    }
}

/// <summary>
/// The store window: lists the trader's items whose required global key is empty or set, and buys
/// the selected one for Coins.
/// </summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    internal const string Coins = "Coins";
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;
    private bool visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.visible;
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_selectedItem = null;
        visible = true;
        Engine.Print("[Store] " + Localization.Localize(trader.m_name));
        int number = 1;
        foreach (Trader.TradeItem item in Offered())
        {
            Engine.Print("[Store]   " + number++ + ". " + ItemName(item) + " x" + item.m_stack + " - " + item.m_price + " coins");
        }
    }

    internal List<Trader.TradeItem> Offered()
    {
        return m_trader.m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || World.GlobalKeys.Contains(i.m_requiredGlobalKey)).ToList();
    }

    internal static string ItemName(Trader.TradeItem item)
    {
        return Localization.Localize(item.m_prefab != null ? item.m_prefab.m_itemData.m_shared.m_name : item.m_name);
    }

    internal void Buy(Trader.TradeItem item)
    {
        m_selectedItem = item;
        BuySelectedItem();
    }

    internal void Close()
    {
        Hide();
    }

    /// <summary>Closes the window; m_trader is left as it was.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Hide()
    {
        visible = false;
        Engine.Print("[Store] closed");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        Trader.TradeItem item = m_selectedItem;
        Inventory inventory = player.GetInventory();
        if (inventory.CountItems(Coins) < item.m_price)
        {
            player.Message(MessageHud.MessageType.Center, "Not enough coins.");
            return;
        }

        if (item.m_prefab != null)
        {
            if (!inventory.AddItem(item.m_prefab.gameObject, item.m_stack))
            {
                player.Message(MessageHud.MessageType.Center, "Your inventory is full.");
                return;
            }
        }
        else
        {
            player.m_uniqueKeys.Add(item.m_buyKey);
        }

        inventory.RemoveItem(Coins, item.m_price);
        Engine.Print("[Store] bought " + ItemName(item) + " x" + item.m_stack + " for " + item.m_price + " coins");
        m_trader.OnBought(item);
    }
}
