// Stand-in for the Jotunn modding library, not the library itself: its log, the prefab, item and
// localization managers and the config and entity types the mod uses. Written from the mod's calls.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    /// <summary>The level and the message on the console, as the loader's log.</summary>
    public static class Logger
    {
        public static void LogInfo(object data)
        {
            // Each level goes to the host's console with a bracketed tag, whereas Jotunn's logger
            // writes through a BepInEx log source.
            Engine.Print("[Info] " + data);
        }

        public static void LogWarning(object data)
        {
            Engine.Print("[Warning] " + data);
        }

        public static void LogError(object data)
        {
            Engine.Print("[Error] " + data);
        }

        public static void LogDebug(object data)
        {
            Engine.Print("[Debug] " + data);
        }
    }
}

namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        internal readonly List<(string item, int amount)> Requirements = new List<(string item, int amount)>();

        public string Name { get; set; }

        public string Item { get; set; }

        public int Amount { get; set; } = 1;

        public string CraftingStation { get; set; }

        public int MinStationLevel { get; set; } = 1;

        public void AddRequirement(string item, int amount)
        {
            Requirements.Add((item, amount));
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        /// <summary>
        /// The fixReference flag is ignored here; in Jotunn it asks for the prefab's mock
        /// references to be resolved to the game's real objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
    }

    /// <summary>A copy of the base item under the new name, with shared data of its own.</summary>
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName)
        {
            GameObject basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab != null)
            {
                ItemPrefab = Engine.Copy(basePrefab, name, false);
                ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            }
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig config)
        {
            Recipe = new Recipe
            {
                m_name = config.Name,
                m_item = config.Item,
                m_amount = config.Amount,
                m_craftingStation = config.CraftingStation,
                m_minStationLevel = config.MinStationLevel
            };
            Recipe.m_resources.AddRange(config.Requirements);
        }

        public Recipe Recipe { get; }
    }

    /// <summary>Translations per language, keys stored without "$".</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            if (!languages.TryGetValue(language, out Dictionary<string, string> table))
            {
                languages[language] = table = new Dictionary<string, string>();
            }

            foreach (KeyValuePair<string, string> pair in translations)
            {
                table[pair.Key] = pair.Value;
            }
        }

        /// <summary>The game's language, else English, else the token itself.</summary>
        public string TryTranslate(string token)
        {
            return Find(token.TrimStart('$')) ?? token;
        }

        internal string Find(string key)
        {
            foreach (string language in new[] { Localization.Language, "English" })
            {
                if (languages.TryGetValue(language, out Dictionary<string, string> table) && table.TryGetValue(key, out string text))
                {
                    return text;
                }
            }

            return null;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; private set; } = new PrefabManager();

        /// <summary>Raised by the host once the game's prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        internal static void Reset()
        {
            OnVanillaPrefabsAvailable = null;
            Instance = new PrefabManager();
        }

        /// <summary>The mod's prefabs first, then the game's network prefabs and items.</summary>
        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject prefab))
            {
                return prefab;
            }

            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return found != null ? found : ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>An independent copy of the base prefab, kept out of the live scene.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            return basePrefab != null ? Engine.Copy(basePrefab, name, false) : null;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            prefabs[customPrefab.Prefab.name] = customPrefab.Prefab;
        }

        public void RegisterToZNetScene(GameObject prefab)
        {
            ZNetScene.instance.AddPrefab(prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; private set; } = new ItemManager();

        internal static void Reset()
        {
            Instance = new ItemManager();
        }

        /// <summary>Puts the item into ObjectDB and the network scene; false when the name is taken.</summary>
        public bool AddItem(CustomItem item)
        {
            // This stub writes into the current ObjectDB and ZNetScene at once, so both instances
            // must already exist; Jotunn instead keeps added items and registers them when the
            // game sets up its ObjectDB.
            if (item.ItemPrefab == null || ObjectDB.instance.GetItemPrefab(item.ItemPrefab.name) != null)
            {
                return false;
            }

            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ZNetScene.instance.AddPrefab(item.ItemPrefab);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            // Unlike Jotunn, which holds recipes until the ObjectDB is set up, this stub adds the
            // recipe to the current ObjectDB immediately.
            if (ObjectDB.instance.m_recipes.Exists(r => r.m_name == recipe.Recipe.m_name))
            {
                return false;
            }

            ObjectDB.instance.m_recipes.Add(recipe.Recipe);
            return true;
        }
    }

    public class LocalizationManager
    {
        internal readonly List<CustomLocalization> Localizations = new List<CustomLocalization>();

        public static LocalizationManager Instance { get; private set; } = new LocalizationManager();

        internal static void Reset()
        {
            Instance = new LocalizationManager();
        }

        public void AddLocalization(CustomLocalization localization)
        {
            Localizations.Add(localization);
        }

        /// <summary>The mod's own translations (one mod is loaded here).</summary>
        public CustomLocalization GetLocalization()
        {
            if (Localizations.Count == 0)
            {
                Localizations.Add(new CustomLocalization());
            }

            return Localizations[0];
        }
    }
}
