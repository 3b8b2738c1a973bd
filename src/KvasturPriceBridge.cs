/*
 * Exposes each shop item's purchase price as a BepInEx config entry, with one plugin per shop, and
 * routes price lookups by shop category. Three plugins wait for Jotunn's vanilla-prefabs event,
 * read a vanilla trader's stock and bind one int entry per stocked prefab, using the trader's own
 * price as the default. The Kvastur shop plugin binds a fixed list in Awake with built-in
 * defaults. Each plugin fills a static Bound map, so until binding has run, and for any prefab
 * that is not bound, GetPrice returns the caller's default. Prefab names are matched
 * case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;

namespace GardaDex
{
        /// <summary>
        /// The category switch is case-sensitive: only exactly "BlackForest", "Meadows" and "Swamp"
        /// pick a biome table. Any other string, null included, uses the Kvastur shop table.
        /// </summary>
        internal static class KvasturPriceBridge
        {
                public static int GetPrice(string category, string prefabName, int defaultPrice)
                {
                        switch (category)
                        {
                                case "BlackForest":
                                        return KvasturHaldorPrices.Get(prefabName, defaultPrice);
                                case "Meadows":
                                        return KvasturHildirPrices.Get(prefabName, defaultPrice);
                                case "Swamp":
                                        return KvasturBogWitchPrices.Get(prefabName, defaultPrice);
                                default:
                                        return KvasturShopPrices.Get(prefabName, defaultPrice);
                        }
                }
        }

        /// <summary>
        /// Shared binding helpers; each price plugin is its own BaseUnityPlugin, so each gets its
        /// own Config file keyed by its plugin GUID.
        /// </summary>
        internal abstract class KvasturPricePluginBase : BaseUnityPlugin
        {
                /// <summary>
                /// Per-instance cache, so binding the same prefab again returns the existing entry
                /// instead of calling Config.Bind a second time.
                /// </summary>
                protected readonly Dictionary<string, ConfigEntry<int>> Prices = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);

                protected ConfigEntry<int> BindPrice(string section, string prefabName, int defaultPrice, string description)
                {
                        // Returns the cached entry even when the section or default differs from
                        // the first call, so the first binding of a name wins.
                        if (Prices.TryGetValue(prefabName, out ConfigEntry<int> entry)) return entry;
                        // The config key is the prefab name plus "Price"; for example, "Sap"
                        // becomes "SapPrice" in the given section.
                        entry = Config.Bind(section, prefabName + "Price", defaultPrice, description);
                        Prices[prefabName] = entry;
                        return entry;
                }

                /// <summary>
                /// Returns fallback as given; the section and prefab name do not change the result.
                /// </summary>
                protected int LegacyDefault(string section, string prefabName, int fallback)
                {
                        return fallback;
                }

                /// <summary>
                /// Removes the clone suffix and whitespace so that instances and prefabs map to one
                /// key; a null prefab yields an empty string.
                /// </summary>
                protected static string CleanPrefabName(GameObject prefab)
                {
                        return prefab == null ? string.Empty : prefab.name.Replace("(Clone)", "").Trim();
                }
        }

        [BepInPlugin("com.brinolix.my.kvastur.haldorprices", "Brinolix's My Kvastur - Haldor Prices", "1.0.0")]
        [BepInDependency(Plugin.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
        [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
        internal sealed class KvasturHaldorPrices : KvasturPricePluginBase
        {
                /// <summary>
                /// Static so the static Get can read values bound by the plugin instance; it is
                /// filled alongside the base class's instance cache.
                /// </summary>
                private static readonly Dictionary<string, ConfigEntry<int>> Bound = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);

                private void Awake()
                {
                        // Binding waits for vanilla prefabs because the defaults come from the
                        // trader prefab's item list.
                        PrefabManager.OnVanillaPrefabsAvailable += BindPrices;
                }

                private void BindPrices()
                {
                        BindTrader("Haldor", "Shop - Black Forest");
                }

                private void BindTrader(string traderPrefabName, string section)
                {
                        // Looks in ZNetScene first and then in Jotunn's PrefabManager.
                        GameObject traderPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(traderPrefabName) : null;
                        if (traderPrefab == null) traderPrefab = PrefabManager.Instance.GetPrefab(traderPrefabName);
                        Trader trader = traderPrefab != null ? traderPrefab.GetComponent<Trader>() : null;
                        // If no trader or item list is found, this early return also skips the two
                        // pocket entries below, and Get hands back caller fallbacks for
                        // everything.
                        if (trader == null || trader.m_items == null) return;

                        foreach (Trader.TradeItem item in trader.m_items)
                        {
                                if (item == null || item.m_prefab == null) continue;
                                string name = CleanPrefabName(item.m_prefab.gameObject);
                                // Repeated prefabs in the trader list are skipped, so the first
                                // listed entry's price becomes the default.
                                if (!Bound.ContainsKey(name))
                                {
                                        // Negative vanilla prices are clamped to 0 for the
                                        // default: -5 becomes 0, and 250 stays 250.
                                        Bound[name] = BindPrice(section, name, LegacyDefault(section, name, Mathf.Max(0, item.m_price)), "Haldor purchase price for one item.");
                                }
                        }
                        // Extra entries that are not in the trader's stock; each is skipped if a
                        // stocked item already has that name.
                        if (!Bound.ContainsKey("WiderPockets")) Bound["WiderPockets"] = BindPrice(section, "WiderPockets", 1000, "Kvastur Black Forest shop price for Wider Pockets.");
                        if (!Bound.ContainsKey("DeeperPockets")) Bound["DeeperPockets"] = BindPrice(section, "DeeperPockets", 2000, "Kvastur Black Forest shop price for Deeper Pockets.");
                }

                /// <summary>
                /// Before BindPrices has run, every lookup returns the fallback.
                /// </summary>
                public static int Get(string prefabName, int fallback)
                {
                        return Bound.TryGetValue(prefabName, out ConfigEntry<int> entry) ? entry.Value : fallback;
                }
        }

        [BepInPlugin("com.brinolix.my.kvastur.hildirprices", "Brinolix's My Kvastur - Hildir Prices", "1.0.0")]
        [BepInDependency(Plugin.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
        [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
        internal sealed class KvasturHildirPrices : KvasturPricePluginBase
        {
                private static readonly Dictionary<string, ConfigEntry<int>> Bound = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);

                private void Awake()
                {
                        PrefabManager.OnVanillaPrefabsAvailable += BindPrices;
                }

                private void BindPrices()
                {
                        // Same two-step prefab lookup as the Black Forest binder, but this binder
                        // has no extra entries after the loop.
                        GameObject traderPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Hildir") : null;
                        if (traderPrefab == null) traderPrefab = PrefabManager.Instance.GetPrefab("Hildir");
                        Trader trader = traderPrefab != null ? traderPrefab.GetComponent<Trader>() : null;
                        if (trader == null || trader.m_items == null) return;

                        foreach (Trader.TradeItem item in trader.m_items)
                        {
                                if (item == null || item.m_prefab == null) continue;
                                string name = CleanPrefabName(item.m_prefab.gameObject);
                                if (!Bound.ContainsKey(name))
                                {
                                        // Bound in the "Shop - Meadows" section, with the vanilla
                                        // price clamped at 0 as the default.
                                        Bound[name] = BindPrice("Shop - Meadows", name, LegacyDefault("Shop - Meadows", name, Mathf.Max(0, item.m_price)), "Hildir purchase price for one item.");
                                }
                        }
                }

                public static int Get(string prefabName, int fallback)
                {
                        return Bound.TryGetValue(prefabName, out ConfigEntry<int> entry) ? entry.Value : fallback;
                }
        }

        [BepInPlugin("com.brinolix.my.kvastur.bogwitchprices", "Brinolix's My Kvastur - Bog Witch Prices", "1.0.0")]
        [BepInDependency(Plugin.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
        [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
        internal sealed class KvasturBogWitchPrices : KvasturPricePluginBase
        {
                private static readonly Dictionary<string, ConfigEntry<int>> Bound = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);

                private void Awake()
                {
                        PrefabManager.OnVanillaPrefabsAvailable += BindPrices;
                }

                private void BindPrices()
                {
                        GameObject traderPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Plugin.BOGWITCH_PREFAB) : null;
                        if (traderPrefab == null) traderPrefab = PrefabManager.Instance.GetPrefab(Plugin.BOGWITCH_PREFAB);
                        Trader trader = traderPrefab != null ? traderPrefab.GetComponent<Trader>() : null;
                        // Unlike the Black Forest binder, a missing trader skips only the stocked
                        // items; the pocket entries below are still bound.
                        if (trader != null && trader.m_items != null)
                        {
                                foreach (Trader.TradeItem item in trader.m_items)
                                {
                                        if (item == null || item.m_prefab == null) continue;
                                        string name = CleanPrefabName(item.m_prefab.gameObject);
                                        if (!Bound.ContainsKey(name))
                                        {
                                                Bound[name] = BindPrice("Shop - Swamp", name, LegacyDefault("Shop - Swamp", name, Mathf.Max(0, item.m_price)), "Bog Witch purchase price for one item.");
                                        }
                                }
                        }

                        // These default to 1, while the Black Forest section uses 1000 and 2000;
                        // each section keeps its own entry.
                        if (!Bound.ContainsKey("WiderPockets")) Bound["WiderPockets"] = BindPrice("Shop - Swamp", "WiderPockets", 1, "Kvastur magic mail-order price for Wider Pockets.");
                        if (!Bound.ContainsKey("DeeperPockets")) Bound["DeeperPockets"] = BindPrice("Shop - Swamp", "DeeperPockets", 1, "Kvastur magic mail-order price for Deeper Pockets.");
                }

                public static int Get(string prefabName, int fallback)
                {
                        return Bound.TryGetValue(prefabName, out ConfigEntry<int> entry) ? entry.Value : fallback;
                }
        }

        [BepInPlugin("com.brinolix.my.kvastur.kvasturprices", "Brinolix's My Kvastur - Kvastur Shop Prices", "1.0.0")]
        [BepInDependency(Plugin.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
        [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
        internal sealed class KvasturShopPrices : KvasturPricePluginBase
        {
                private static readonly Dictionary<string, ConfigEntry<int>> Bound = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);
                /// <summary>
                /// Fixed stock list that does not depend on any trader prefab, so it can be bound
                /// directly in Awake.
                /// </summary>
                private static readonly string[] Prefabs = new[]
                {
                        "Sap", "SurtlingCore", "MoltenCore", "Bloodbag", "Entrails", "MushroomMagecap", "AncientSeed", "Iron", "DvergrNeedle", "FlametalNew",
                        "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "BlackCore", "FrostCore", "Gold",
                        "Upgrader0Weapon", "Upgrader0Armor", "Upgrader1Weapon", "Upgrader1Armor", "Upgrader2Weapon", "Upgrader2Armor",
                        "Upgrader3Weapon", "Upgrader3Armor", "Upgrader4Weapon", "Upgrader4Armor", "Upgrader5Weapon", "Upgrader5Armor",
                        "Upgrader6Weapon", "Upgrader6Armor", "Upgrader7Weapon", "Upgrader7Armor",
                        "BarleyWine", "MeadBugRepellent", "MeadBzerker", "MeadEitrLingering", "MeadEitrMinor", "MeadFrostResist", "MeadHasty",
                        "MeadHealthLingering", "MeadHealthMajor", "MeadHealthMedium", "MeadHealthMinor", "MeadLightfoot", "MeadPoisonResist",
                        "MeadStaminaLingering", "MeadStaminaMedium", "MeadStaminaMinor", "MeadStrength", "MeadSwimmer", "MeadTamer",
                        "MeadTasty", "MeadTrollPheromones"
                };

                private void Awake()
                {
                        foreach (string name in Prefabs)
                        {
                                // No ContainsKey check here; a repeated name would still get the
                                // same entry back from BindPrice's cache.
                                Bound[name] = BindPrice("Shop - Kvastur", name, LegacyDefault("Shop - Kvastur", name, GetDefault(name)), "Kvastur purchase price for one item.");
                        }
                }

                /// <summary>
                /// Any listed name without its own case, such as BarleyWine and all the meads,
                /// defaults to 10.
                /// </summary>
                private static int GetDefault(string prefabName)
                {
                        switch (prefabName)
                        {
                                case "Sap": return 1;
                                case "SurtlingCore": return 10;
                                case "MoltenCore": return 20;
                                case "Bloodbag": case "Entrails": case "MushroomMagecap": return 10;
                                case "AncientSeed": return 20;
                                case "Iron": return 10;
                                case "DvergrNeedle": return 500;
                                case "FlametalNew": return 150;
                                case "GemstoneBlue": case "GemstoneRed": case "GemstoneGreen": return 200;
                                case "BlackCore": return 600;
                                case "FrostCore": return 1000;
                                case "Gold": return 1000;
                                case "Upgrader0Weapon": case "Upgrader0Armor": return 500;
                                case "Upgrader1Weapon": case "Upgrader1Armor": return 700;
                                case "Upgrader2Weapon": case "Upgrader2Armor": return 900;
                                case "Upgrader3Weapon": case "Upgrader3Armor": return 1200;
                                case "Upgrader4Weapon": case "Upgrader4Armor": return 1500;
                                case "Upgrader5Weapon": case "Upgrader5Armor": return 1700;
                                case "Upgrader6Weapon": case "Upgrader6Armor": return 2000;
                                case "Upgrader7Weapon": case "Upgrader7Armor": return 2500;
                                default: return 10;
                        }
                }

                /// <summary>
                /// Any prefab outside the fixed list always gets the fallback.
                /// </summary>
                public static int Get(string prefabName, int fallback)
                {
                        return Bound.TryGetValue(prefabName, out ConfigEntry<int> entry) ? entry.Value : fallback;
                }
        }
}
