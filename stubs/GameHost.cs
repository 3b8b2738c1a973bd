// The stand-in game as a host: it loads the mod's plug-ins as the loader does, builds the world,
// runs frames and offers the operations a player has (keys, use, look, move, items, store, kill,
// craft, settings, another character). Everything a player would see is printed through one
// output. The example drives it by typed commands, the tests directly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Host
{
    public sealed class GameHost : IDisposable
    {
        private const int StartingCoins = 5000;
        private readonly Action<string> output;
        private readonly GameObject manager;
        private readonly Dictionary<string, Inventory> characters = new Dictionary<string, Inventory>();
        private bool useThisFrame;
        private bool closed;

        /// <summary>
        /// Starts the game in gameFolder (BepInEx/config lives there). Each start loads the mod's
        /// assembly afresh, as a new game process would.
        /// </summary>
        public GameHost(string gameFolder, string language = "English", Action<string> output = null)
        {
            this.output = output ?? (text => { });
            Engine.Reset();
            Engine.Output = Show;
            ZNetScene.instance = null;
            ObjectDB.instance = null;
            StoreGui.instance = null;
            Player.m_localPlayer = null;
            Player.Players.Clear();
            ZInput.Down.Clear();
            ZInput.Held.Clear();
            PrefabManager.Reset();
            ItemManager.Reset();
            LocalizationManager.Reset();
            ConfigFile.Opened.Clear();
            World.Reset();
            Localization.Language = language;
            Paths.GameRootPath = gameFolder;

            manager = new GameObject("BepInEx_Manager");
            Chainloader.LoadPlugins(LoadMod(Path.Combine(AppContext.BaseDirectory, "GardaDex.dll")), manager);
            World.Build();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            SpawnPlayer("Viking", new Vector3(0f, 0f, 0f));
            Frame();
        }

        /// <summary>
        /// Loads a fresh copy of the mod's assembly under a module id of its own: Harmony finds patch
        /// methods again by module id, and two copies sharing one would be confused.
        /// </summary>
        private static Assembly LoadMod(string path)
        {
            byte[] image = File.ReadAllBytes(path);
            using (PEReader reader = new PEReader(new MemoryStream(image)))
            {
                MetadataReader metadata = reader.GetMetadataReader();
                byte[] mvid = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
                Guid.NewGuid().ToByteArray().CopyTo(image, image.AsSpan().IndexOf(mvid));
            }

            return new AssemblyLoadContext("mod " + Guid.NewGuid()).LoadFromStream(new MemoryStream(image));
        }

        public List<string> Lines { get; } = new List<string>();

        private static Player Local
        {
            get { return Player.m_localPlayer; }
        }

        private void Show(string text)
        {
            Lines.Add(text);
            output(text);
        }

        private void Frame()
        {
            Engine.Frame(PlayerUse);
            ZInput.Down.Clear();
        }

        /// <summary>The player's use of what it looks at comes after the frame's Update calls.</summary>
        private void PlayerUse()
        {
            if (!useThisFrame)
            {
                return;
            }

            useThisFrame = false;
            GameObject hover = Local.GetHoverObject();
            Interactable target = hover != null ? hover.GetComponent<Interactable>() : null;
            if (target == null)
            {
                Show("Nothing to use here.");
                return;
            }

            target.Interact(Local, false, false);
        }

        public void Wait(float seconds)
        {
            for (int i = 0; i < Math.Ceiling(seconds / Engine.FrameSeconds); i++)
            {
                Frame();
            }
        }

        /// <summary>Presses a key for one frame while holding the given modifier keys.</summary>
        public void Key(KeyCode key, params KeyCode[] held)
        {
            Input.Down.Add(key);
            Input.Held.UnionWith(held);
            Frame();
            Input.Held.Clear();
        }

        /// <summary>Holds the left bumper and presses Use for one frame.</summary>
        public void Pad()
        {
            ZInput.Held.Add("JoyLBumper");
            ZInput.Down.Add("JoyUse");
            useThisFrame = true;
            Frame();
            ZInput.Held.Remove("JoyLBumper");
        }

        public void Use()
        {
            ZInput.Down.Add("Use");
            useThisFrame = true;
            Frame();
        }

        /// <summary>What the player looks at: name, position, hover text and network values.</summary>
        public void Look()
        {
            GameObject hover = Local.GetHoverObject();
            if (hover == null)
            {
                Show("You see nothing nearby.");
                return;
            }

            Show(hover.name + " at " + hover.transform.position);
            Hoverable hoverable = hover.GetComponent<Hoverable>();
            if (hoverable != null)
            {
                Show("  " + Localization.Localize(hoverable.GetHoverText()).Replace("\n", "\n  "));
            }

            ZNetView view = hover.GetComponent<ZNetView>();
            foreach (KeyValuePair<string, object> value in view != null && view.IsValid() ? view.GetZDO().Values : new Dictionary<string, object>())
            {
                Show("  " + value.Key + " = " + ConfigEntryBase.ToText(value.Value));
            }
        }

        public void Goto(float x, float z)
        {
            Local.transform.position = new Vector3(x, 0f, z);
            Show("You are at " + Local.transform.position);
            Frame();
        }

        public void Give(string item, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null)
            {
                Show("No item named " + item + ".");
                return;
            }

            int given = 0;
            while (given < amount && Local.GetInventory().AddItem(prefab, 1))
            {
                given++;
            }

            Show("Given " + given + " " + item + ".");
            Frame();
        }

        /// <summary>Drops one of the item a step in front of the player.</summary>
        public void Drop(string item)
        {
            ItemDrop.ItemData stack = Local.GetInventory().m_inventory.FirstOrDefault(i => Inventory.Name(i) == item);
            if (stack == null)
            {
                Show("You have no " + item + ".");
                return;
            }

            // The dropped item is always placed one unit along world z from the player, whichever
            // way the player faces. In the game, a dropped item lands in front of the way the
            // player faces.
            ItemDrop.Drop(stack, 1, Local.transform.position + new Vector3(0f, 0f, 1f));
            Local.GetInventory().RemoveItem(item, 1);
            Frame();
        }

        /// <summary>Picks up the nearest item lying within sight.</summary>
        public void Pickup()
        {
            ItemDrop nearest = UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                .Where(d => Vector3.Distance(d.transform.position, Local.transform.position) <= Player.LookRange)
                .OrderBy(d => Vector3.Distance(d.transform.position, Local.transform.position))
                .FirstOrDefault();
            if (nearest == null)
            {
                Show("Nothing to pick up.");
                return;
            }

            if (!Local.GetInventory().AddItem((ItemDrop.ItemData)Engine.CopyValue(nearest.m_itemData)))
            {
                Local.Message(MessageHud.MessageType.Center, "Your inventory is full.");
                return;
            }

            Show("Picked up " + Localization.Localize(nearest.m_itemData.m_shared.m_name) + " x" + nearest.m_itemData.m_stack + ".");
            UnityEngine.Object.Destroy(nearest.gameObject);
            Frame();
        }

        public void ShowInventory()
        {
            List<ItemDrop.ItemData> items = Local.GetInventory().m_inventory;
            Show("Inventory (" + items.Count + " slots used):");
            foreach (ItemDrop.ItemData item in items)
            {
                Show("  " + Localization.Localize(item.m_shared.m_name) + " [" + Inventory.Name(item) + "] x" + item.m_stack);
            }
        }

        /// <summary>Buys the Nth item (from 1) of the open store.</summary>
        public void Buy(int number)
        {
            List<Trader.TradeItem> offered = StoreGui.IsVisible() ? StoreGui.instance.Offered() : new List<Trader.TradeItem>();
            if (number < 1 || number > offered.Count)
            {
                Show(StoreGui.IsVisible() ? "The store has no item " + number + "." : "No store is open.");
                return;
            }

            StoreGui.instance.Buy(offered[number - 1]);
            Frame();
        }

        public void Close()
        {
            if (StoreGui.IsVisible())
            {
                StoreGui.instance.Close();
            }

            Frame();
        }

        /// <summary>Kills the creature the player looks at.</summary>
        public void Kill()
        {
            Character target = Local.GetHoverCreature();
            if (target == null)
            {
                Show("Nothing to kill here.");
                return;
            }

            target.Kill();
            Frame();
        }

        /// <summary>Crafts a recipe at its station nearby: the requirements leave the inventory, the result enters it.</summary>
        public void Craft(string name)
        {
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_name == name);
            if (recipe == null)
            {
                Show("No recipe named " + name + ".");
                return;
            }

            Inventory inventory = Local.GetInventory();
            bool atStation = UnityEngine.Object.FindObjectsOfType<CraftingStation>().Any(s => s.gameObject.name.Replace("(Clone)", "") == recipe.m_craftingStation
                && Vector3.Distance(s.transform.position, Local.transform.position) <= Player.LookRange);
            List<string> missing = recipe.m_resources.Where(r => inventory.CountItems(r.item) < r.amount).Select(r => r.amount + " " + r.item).ToList();
            if (!atStation || missing.Count > 0)
            {
                Local.Message(MessageHud.MessageType.Center, !atStation ? "You need a " + recipe.m_craftingStation + " nearby." : "You need " + string.Join(", ", missing) + ".");
                return;
            }

            GameObject result = ObjectDB.instance.GetItemPrefab(recipe.m_item);
            if (!inventory.AddItem(result, recipe.m_amount))
            {
                Local.Message(MessageHud.MessageType.Center, "Your inventory is full.");
                return;
            }

            foreach ((string item, int amount) in recipe.m_resources)
            {
                inventory.RemoveItem(item, amount);
            }

            Show("Crafted " + Localization.Localize(result.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + " x" + recipe.m_amount + ".");
            Frame();
        }

        /// <summary>Changes a loaded plug-in's setting while the game runs, as a settings window does.</summary>
        public void Set(string section, string key, string value)
        {
            ConfigEntryBase entry = ConfigFile.Opened.Select(f => f.Find(section, key)).FirstOrDefault(e => e != null);
            if (entry == null)
            {
                Show("No setting [" + section + "] " + key + ".");
                return;
            }

            try
            {
                entry.SetSerializedValue(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                Show("'" + value + "' is not a valid " + entry.SettingType.Name + ".");
                return;
            }

            Show("[" + section + "] " + key + " = " + entry.GetSerializedValue());
            Frame();
        }

        /// <summary>
        /// The local player leaves and the character NAME, with its own lasting id and inventory, spawns
        /// in its place.
        /// </summary>
        public void SwitchPlayer(string name)
        {
            Vector3 position = Local.transform.position;
            UnityEngine.Object.Destroy(Local.gameObject);
            Player.m_localPlayer = null;
            Frame();
            SpawnPlayer(name, position);
            Frame();
        }

        private void SpawnPlayer(string name, Vector3 position)
        {
            Player player = UnityEngine.Object.Instantiate(World.PlayerPrefab, position, Quaternion.identity).GetComponent<Player>();
            player.m_name = name;
            unchecked
            {
                // The character's id is a hash of its name, masked to stay non-negative, so the
                // same name gets the same id every time the host starts. In the game, the id comes
                // from the character's saved profile instead.
                long id = (long)14695981039346656037;
                foreach (char c in name)
                {
                    id = (id ^ c) * 1099511628211;
                }

                player.m_playerID = id & long.MaxValue;
            }

            // Inventories are kept only in this host's dictionary, so a new GameHost gives every
            // character an empty inventory plus StartingCoins. In the game, a character's
            // inventory is saved with its profile, and a new character starts with no coins.
            if (characters.TryGetValue(name, out Inventory inventory))
            {
                player.m_inventory = inventory;
            }
            else
            {
                characters[name] = player.m_inventory;
                player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(StoreGui.Coins), StartingCoins);
            }

            Player.m_localPlayer = player;
            player.OnSpawned();
        }

        /// <summary>Destroys the plug-ins (their OnDestroy runs) and ends the game.</summary>
        public void Quit()
        {
            if (closed)
            {
                return;
            }

            closed = true;
            UnityEngine.Object.Destroy(manager);
            Frame();
            Show("[Info] Plug-ins unloaded; Harmony patches left: " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0) + ".");
        }

        public void Dispose()
        {
            Quit();
        }
    }
}
