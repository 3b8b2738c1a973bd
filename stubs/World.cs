// The stand-in game's content, in its plainest form: items, the three traders, the Kvastur creature
// and its trophy, the Boar with its pet effect, the player, a workbench, and the live world of one
// Bog Witch and one workbench. Shared by the example and the tests through GameHost.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Host
{
    internal static class World
    {
        internal static readonly HashSet<string> GlobalKeys = new HashSet<string>();
        internal static Random Random = new Random(1);

        private static readonly string[] Materials =
        {
            "Coins", "MeadEitrMinor", "LeatherScraps", "FineWood",
            "Sap", "SurtlingCore", "MoltenCore", "Bloodbag", "Entrails", "MushroomMagecap", "AncientSeed", "Iron",
            "DvergrNeedle", "FlametalNew", "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "BlackCore", "FrostCore", "Gold",
            "BarleyWine", "MeadBugRepellent", "MeadBzerker", "MeadEitrLingering", "MeadFrostResist", "MeadHasty",
            "MeadHealthLingering", "MeadHealthMajor", "MeadHealthMedium", "MeadHealthMinor", "MeadLightfoot", "MeadPoisonResist",
            "MeadStaminaLingering", "MeadStaminaMedium", "MeadStaminaMinor", "MeadStrength", "MeadSwimmer", "MeadTamer",
            "MeadTasty", "MeadTrollPheromones",
            "WitchBrew", "SwampCharm", "TravelBelt", "ForestLantern", "ForgeHammer", "MeadowDress", "StrawHat", "PartyRocket"
        };

        internal static GameObject PlayerPrefab;

        internal static void Reset()
        {
            GlobalKeys.Clear();
            Random = new Random(1);
        }

        /// <summary>The game's main object (network, items, store window), its prefabs and the live world.</summary>
        internal static void Build()
        {
            GameObject main = new GameObject("_GameMain");
            ZNetScene scene = main.AddComponent<ZNetScene>();
            ObjectDB db = main.AddComponent<ObjectDB>();
            main.AddComponent<StoreGui>();

            foreach (string name in Materials)
            {
                // Display names are plain text, split before each capital that follows a lowercase
                // letter (MeadEitrMinor gives Mead Eitr Minor), whereas the game's items use $
                // tokens resolved through its localization.
                db.m_items.Add(Item(name, Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " "), name == "Coins" ? 999 : 50, ItemDrop.ItemData.ItemType.Material));
            }

            GameObject trophy = Item("TrophyKvastur", "Kvastur Trophy", 20, ItemDrop.ItemData.ItemType.Trophy);
            trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_trophyPos = new Vector2Int { x = 2, y = 1 };
            db.m_items.Add(trophy);
            scene.m_prefabs.AddRange(db.m_items);

            GameObject kvastur = new GameObject("BogWitchKvastur", false);
            Humanoid creature = kvastur.AddComponent<Humanoid>();
            creature.m_name = "Kvastur";
            creature.m_faction = Character.Faction.ForestMonsters;
            kvastur.AddComponent<MonsterAI>();
            kvastur.AddComponent<ZNetView>();
            kvastur.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy });

            GameObject boar = new GameObject("Boar", false);
            boar.AddComponent<Character>().m_name = "Boar";
            boar.AddComponent<Tameable>().m_petEffect = Effect("vfx_boar_love");

            PlayerPrefab = new GameObject("Player", false);
            PlayerPrefab.AddComponent<Player>();
            GameObject workbench = new GameObject("piece_workbench", false);
            workbench.AddComponent<CraftingStation>().m_name = "Workbench";

            GameObject bogWitch = TraderPrefab("BogWitch", "Bog Witch", ("Sap", 30, ""), ("WitchBrew", 80, ""), ("SwampCharm", 150, "defeated_swampboss"));
            GameObject haldor = TraderPrefab("Haldor", "Haldor", ("TravelBelt", 900, ""), ("ForestLantern", 120, ""), ("ForgeHammer", 300, "defeated_forestboss"));
            Trader traderHaldor = haldor.GetComponent<Trader>();
            traderHaldor.m_items.Add(new Trader.TradeItem { m_name = "$hud_extrainvslot1", m_price = 1000, m_buyKey = "WiderPockets" });
            traderHaldor.m_items.Add(new Trader.TradeItem { m_name = "$hud_extrainvslot2", m_price = 2000, m_buyKey = "DeeperPockets" });
            GameObject hildir = TraderPrefab("Hildir", "Hildir", ("MeadowDress", 350, ""), ("StrawHat", 200, ""), ("PartyRocket", 50, "hildir_quest"));
            scene.m_prefabs.AddRange(new[] { kvastur, boar, PlayerPrefab, workbench, bogWitch, haldor, hildir });

            UnityEngine.Object.Instantiate(bogWitch, new Vector3(2f, 0f, 2f), Quaternion.identity);
            UnityEngine.Object.Instantiate(workbench, new Vector3(-3f, 0f, 0f), Quaternion.identity);
        }

        private static GameObject Item(string name, string displayName, int maxStack, ItemDrop.ItemData.ItemType type)
        {
            GameObject prefab = new GameObject(name, false);
            prefab.AddComponent<ZNetView>();
            ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = displayName;
            data.m_shared.m_description = displayName + ".";
            data.m_shared.m_itemType = type;
            data.m_shared.m_maxStackSize = maxStack;
            data.m_dropPrefab = prefab;
            return prefab;
        }

        /// <summary>An effect whose prefab carries a sound.</summary>
        private static EffectList Effect(string name)
        {
            GameObject prefab = new GameObject(name, false);
            prefab.AddComponent<AudioSource>();
            return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };
        }

        private static GameObject TraderPrefab(string name, string displayName, params (string item, int price, string key)[] stock)
        {
            GameObject prefab = new GameObject(name, false);
            Trader trader = prefab.AddComponent<Trader>();
            trader.m_name = displayName;
            trader.m_randomStartTrade.Add("Take a look.");
            trader.m_randomBuy.Add("A fine choice.");
            trader.m_randomBuyFX = Effect("sfx_coins_placed");
            foreach ((string item, int price, string key) in stock)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(item);
                trader.m_items.Add(new Trader.TradeItem { m_prefab = itemPrefab.GetComponent<ItemDrop>(), m_price = price, m_requiredGlobalKey = key });
            }

            return prefab;
        }
    }
}
