/*
 * Registers a companion broom creature, a contract item that summons it and a broken-broom item
 * that turns back into a contract, and links them in a loop. Dropping a contract spawns the
 * creature, the creature's death drops a broken broom, and a workbench recipe turns that broom
 * back into a contract. Plugin binds config and translations in Awake, then builds its prefabs
 * once Jotunn reports the vanilla prefabs as available, and each handler unsubscribes itself when
 * it reaches its end. KvasturContractDrop sits on the contract prefab and does the spawning on the
 * client that owns the dropped item, writing owner and home into the creature's ZDO. The contract
 * price setting is pushed into loaded trader entries whenever it changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GardaDex
{
    /// <summary>
    /// BepInEx loads this class as the plugin entry point. The dependency attribute makes the
    /// loader require Jotunn and load it first, since every registration below goes through Jotunn
    /// managers.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID, so UnpatchSelf in OnDestroy removes only the
        /// patches applied under this ID.
        /// </summary>
        public const string PluginGUID = "com.brinolix.my.kvastur";
        public const string PluginName = "GardaDex";
        public const string PluginVersion = "1.0.8";

        /// <summary>
        /// The contract and broken broom are item clones of TROPHY_PREFAB, and the creature is a
        /// clone of VANILLA_KVASTUR_PREFAB. Lookups in this file match on these exact strings.
        /// </summary>
        public const string CONTRACT_PREFAB = "GardaDexContract";
        public const string KVASTUR_PREFAB = "GardaDex";
        public const string VANILLA_KVASTUR_PREFAB = "BogWitchKvastur";
        public const string BROKEN_BROOM_PREFAB = "GardaDex_BrokenBroom";
        public const string BROKEN_BROOM_NAME = "$GardaDex_BrokenBroomName";
        public const string BROKEN_BROOM_DESC = "$GardaDex_BrokenBroomDesc";

        public const string TROPHY_PREFAB = "TrophyKvastur";
        public const string BOGWITCH_PREFAB = "BogWitch";

        /// <summary>
        /// Strings starting with $ are localization tokens, resolved against the keys registered in
        /// SetupLocalization without the $. For example, CONTRACT_NAME "$GardaDex_Name" maps to key
        /// "GardaDex_Name", shown as "My Kvastur" in English.
        /// </summary>
        public const string CONTRACT_NAME = "$GardaDex_Name";
        public const string CONTRACT_DESC = "$GardaDex_Desc";
        public const string TRADE_TEXT = "$GardaDex_Trade";
        public const string MENU_TRADE = "$GardaDex_MenuTrade";
        public const string MENU_FOLLOW = "$GardaDex_MenuFollow";
        public const string MENU_STAY = "$GardaDex_MenuStay";
        public const string MENU_RETRIEVE = "$GardaDex_MenuRetrieve";
        public const string COMMAND_FOLLOW_STAY = "$GardaDex_CommandFollowStay";
        public const string COMMAND_FOLLOW = "$GardaDex_CommandFollow";
        public const string COMMAND_STAY = "$GardaDex_CommandStay";
        public const string COMMAND_RETRIEVE = "$GardaDex_CommandRetrieve";

        public const string COMMAND_SWEEP = "$GardaDex_CommandSweep";
        public const string COMMAND_FOREST = "$GardaDex_CommandForest";
        public const string COMMAND_MEADOWS = "$GardaDex_CommandMeadows";
        public const string COMMAND_SWAMP = "$GardaDex_CommandSwamp";
        public const string COMMAND_KVASTUR = "$GardaDex_CommandKvastur";

        public const string FOLLOW_ON = "$GardaDex_FollowOn";
        public const string FOLLOW_OFF = "$GardaDex_FollowOff";
        public const string STAY_TEXT = "$GardaDex_Stay";
        public const string RETRIEVED_TEXT = "$GardaDex_Retrieved";
        public const string NOT_OWNER = "$GardaDex_NotOwner";
        public const string NO_KVASTUR = "$GardaDex_NoKvastur";
        public const string INVENTORY_FULL = "$GardaDex_InventoryFull";
        public const string NOT_ENOUGH_ITEM = "$GardaDex_NotEnoughItem";
        public const string SOLD_TEXT = "$GardaDex_Sold";
        public const string ALREADY_OWNED = "$GardaDex_AlreadyOwned";
        public const string DEATH_TEXT = "$GardaDex_Death";

        /// <summary>
        /// These are static so other classes can read settings without a Plugin reference. They
        /// stay null until SetupConfig runs in Awake, which is why OnContractPriceChanged checks
        /// ContractPrice for null.
        /// </summary>
        internal static ConfigEntry<int> ContractPrice;
        internal static ConfigEntry<float> PatrolRadius;
        internal static ConfigEntry<float> ReturnDistance;
        internal static ConfigEntry<bool> EnableBlackForestShop;
        internal static ConfigEntry<bool> EnableMeadowsShop;
        internal static ConfigEntry<bool> EnableSwampShop;
        internal static ConfigEntry<KeyboardShortcut> CommandKey;
        internal static ConfigFile ConfigInstance;

        /// <summary>
        /// Kept so that OnDestroy can undo the patches applied in Awake.
        /// </summary>
        private Harmony harmony;

        private int GetKvasturDefaultPrice(string prefabName)
        {
            switch (prefabName)
            {
                case "Sap":
                    return 1;
                case "SurtlingCore":
                    return 10;
                case "MoltenCore":
                    return 20;
                case "Bloodbag":
                    return 10;
                case "Entrails":
                    return 10;
                case "MushroomMagecap":
                    return 10;
                case "AncientSeed":
                    return 20;
                case "Iron":
                    return 10;
                case "DvergrNeedle":
                    return 500;
                case "FlametalNew":
                    return 150;
                case "GemstoneBlue":
                case "GemstoneRed":
                case "GemstoneGreen":
                    return 200;
                case "BlackCore":
                    return 600;
                case "FrostCore":
                    return 1000;
                case "Gold":
                    return 1000;
                case "Upgrader0Weapon":
                case "Upgrader0Armor":
                    return 500;
                case "Upgrader1Weapon":
                case "Upgrader1Armor":
                    return 700;
                case "Upgrader2Weapon":
                case "Upgrader2Armor":
                    return 900;
                case "Upgrader3Weapon":
                case "Upgrader3Armor":
                    return 1200;
                case "Upgrader4Weapon":
                case "Upgrader4Armor":
                    return 1500;
                case "Upgrader5Weapon":
                case "Upgrader5Armor":
                    return 1700;
                case "Upgrader6Weapon":
                case "Upgrader6Armor":
                    return 2000;
                case "Upgrader7Weapon":
                case "Upgrader7Armor":
                    return 2500;
                default:
                    return 10;
            }
        }

        /// <summary>
        /// Pushes a new contract price into traders that are already loaded. It scans every Trader
        /// found in the loaded scene and rewrites the price of each trade entry whose prefab is the
        /// contract. Traders not loaded at that moment are not touched by this handler.
        /// </summary>
        private static void OnContractPriceChanged(object sender, EventArgs e)
        {
            if (ContractPrice == null)
            {
                return;
            }

            // Negative settings are clamped, so -50 becomes 0 while 1000 stays 1000.
            int price = Mathf.Max(0, ContractPrice.Value);

            try
            {
                // FindObjectsOfType returns only active objects in loaded scenes, so the scan
                // covers only what is currently loaded.
                Trader[] traders = UnityEngine.Object.FindObjectsOfType<Trader>();
                foreach (Trader trader in traders)
                {
                    if (trader == null || trader.m_items == null)
                    {
                        continue;
                    }

                    foreach (Trader.TradeItem tradeItem in trader.m_items)
                    {
                        if (tradeItem == null || tradeItem.m_prefab == null)
                        {
                            continue;
                        }

                        // Spawned instances carry a "(Clone)" suffix, so "GardaDexContract(Clone)"
                        // is reduced to "GardaDexContract" before the case-insensitive comparison.
                        string prefabName = tradeItem.m_prefab.gameObject.name.Replace("(Clone)", "").Trim();
                        if (!string.Equals(prefabName, CONTRACT_PREFAB, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Only the price changes; the entry's other fields are left as they are.
                        tradeItem.m_price = price;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the scan is logged and swallowed, so it does not throw out
                // of the config event. Entries updated before the failure keep the new price.
                Jotunn.Logger.LogWarning("Failed to refresh Kvastur contract price: " + ex.Message);
            }

            // This sits after the try, so it is logged even when the scan failed.
            Jotunn.Logger.LogInfo("Kvastur contract price changed to " + price + ".");
        }

        /// <summary>
        /// Runs once when BepInEx loads the plugin. Config is bound first, so the static entries
        /// are set before patching. The three prefab handlers are only subscribed here and run
        /// later, when Jotunn raises OnVanillaPrefabsAvailable.
        /// </summary>
        private void Awake()
        {
            SetupConfig();
            SetupLocalization();
            harmony = new Harmony(PluginGUID);
            harmony.PatchAll();

            // Subscription order matters. RegisterBrokenBroomItem ends by configuring the
            // creature's death drop, which finds the creature only if RegisterKvasturCreature has
            // already created it. Otherwise it returns without adding a drop.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterKvasturCreature;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterContractItem;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterBrokenBroomItem;
            Jotunn.Logger.LogInfo("GardaDex " + PluginVersion + " loaded.");
        }

        private void SetupConfig()
        {
            ConfigInstance = Config;
            // The handler is attached after Bind, so the bound initial value does not pass through
            // it. Only later changes to the entry reach loaded traders.
            ContractPrice = Config.Bind("General", "ContractPrice", 1000, "Price of the Kvastur contract at the Bog Witch.");
            ContractPrice.SettingChanged += OnContractPriceChanged;
            PatrolRadius = Config.Bind("AI", "PatrolRadius", 10f, "Normal roaming radius around Kvastur's home position.");
            ReturnDistance = Config.Bind("AI", "ReturnDistance", 20f, "Distance from home before Kvastur returns.");
            EnableBlackForestShop = Config.Bind("Shop - Black Forest", "EnableBlackForestShop", false, "Add the Black Forest (Haldor) shop to the F4 selection cycle.");
            EnableMeadowsShop = Config.Bind("Shop - Meadows", "EnableMeadowsShop", false, "Add the Meadows (Hildir) shop to the F4 selection cycle.");
            EnableSwampShop = Config.Bind("Shop - Swamp", "EnableSwampShop", true, "Add the Swamp (Bog Witch) shop to the F4 selection cycle.");
            // KeyboardShortcut holds a main key plus optional modifiers; the default is F4 with no
            // modifier.
            CommandKey = Config.Bind("Controls", "CommandKey", new KeyboardShortcut(KeyCode.F4), "Kvastur command selection key. F4 cycles through enabled commands and shops. Press Use/E near your Kvastur to execute. Default: F4.");
        }

        /// <summary>
        /// Builds one CustomLocalization with an English and a Japanese table and hands it to
        /// Jotunn. The keys are the token names without the leading $ used by the constants above.
        /// </summary>
        private void SetupLocalization()
        {
            var localization = new CustomLocalization();

            localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "GardaDex_Name", "My Kvastur" },
                { "GardaDex_Desc", "While it sweeps, it can also use magic to place orders with the Bog Witch. You may keep several, but only one can be magically active at a time. If it breaks, it becomes just an ordinary broom. Take good care of it." },
                { "GardaDex_BrokenBroomName", "Ordinary Broom" },
                { "GardaDex_BrokenBroomDesc", "Just an ordinary broom now. Let’s fix it up." },
                { "GardaDex_MenuTrade", "Trade" },
                { "GardaDex_MenuFollow", "Follow" },
                { "GardaDex_MenuStay", "Stay" },
                { "GardaDex_MenuRetrieve", "Retrieve" },
                { "GardaDex_CommandFollowStay", "My Kvastur: Follow / Stay" },
                { "GardaDex_CommandFollow", "My Kvastur: Follow" },
                { "GardaDex_CommandStay", "My Kvastur: Stay" },
                { "GardaDex_CommandRetrieve", "My Kvastur: Retrieve" },
                { "GardaDex_CommandSweep", "My Kvastur: Sweep" },
                { "GardaDex_CommandForest", "Black Forest Magic Shop" },
                { "GardaDex_CommandMeadows", "Meadows Magic Shop" },
                { "GardaDex_CommandSwamp", "Swamp Magic Shop" },
                { "GardaDex_CommandKvastur", "Kvastur Shop" },
                { "GardaDex_Trade", "Trade" },
                { "GardaDex_FollowOn", "My Kvastur will follow you." },
                { "GardaDex_FollowOff", "My Kvastur will stay here." },
                { "GardaDex_Stay", "My Kvastur will stay here." },
                { "GardaDex_Retrieved", "The Kvastur was stored in your inventory." },
                { "GardaDex_NotOwner", "This Kvastur does not belong to you." },
                { "GardaDex_NoKvastur", "You do not have a Kvastur nearby." },
                { "GardaDex_InventoryFull", "Your inventory is full." },
                { "GardaDex_NotEnoughItem", "You do not have that item." },
                { "GardaDex_Sold", "Sold for" },
                { "GardaDex_AlreadyOwned", "You already have a magical Kvastur. This broom remains as a spare." },
                { "GardaDex_Death", "Your Kvastur was destroyed and its magic was lost. Use a spare broom to make a new contract." },
                { "GardaDex_Talk1", "Hmm." },
                { "GardaDex_Talk2", "What do you need?" },
                { "GardaDex_Greet", "Come closer." },
                { "GardaDex_Goodbye", "Until next time." },
                { "GardaDex_StartTrade", "Take a look." },
                { "GardaDex_Buy", "It’s here!" },
                { "GardaDex_Delivered", "It’s here!" },
                { "GardaDex_Sell", "I can use that." },
                { "GardaDex_SellButton", "Sell" },
                { "GardaDex_FollowLabel", "Follow" },
                { "GardaDex_StayLabel", "Stay" },
                { "GardaDex_RetrieveLabel", "Retrieve Contract" }
            });

            localization.AddTranslation("Japanese", new Dictionary<string, string>
            {
                { "GardaDex_Name", "ボグウィッチのほうき" },
                { "GardaDex_Desc", "魔法のほうき。魔法の力でアイテムをお取り寄せしてくれる。魔女から授かったものなので、怒らせてはいけない。壊れたらただのほうきになる。大事に使おう。" },
                { "GardaDex_BrokenBroomName", "ただのほうき" },
                { "GardaDex_BrokenBroomDesc", "ただのほうきになってしまった。修理してあげよう。" },
                { "GardaDex_Trade", "取引" },

                { "GardaDex_FollowOn", "ボグウィッチのほうきはついてきます。" },
                { "GardaDex_FollowOff", "ボグウィッチのほうきはここに留まります。" },
                { "GardaDex_Stay", "ボグウィッチのほうきはここに留まります。" },
                { "GardaDex_Retrieved", "クヴァシルを荷物に収納しました。" },
                { "GardaDex_CommandSweep", "ボグウィッチのほうき：お掃除" },
                { "GardaDex_CommandForest", "森の魔法通販" },
                { "GardaDex_CommandMeadows", "草原の魔法通販" },
                { "GardaDex_CommandSwamp", "沼の魔法通販" },
                { "GardaDex_CommandKvastur", "クヴァシルのお取り寄せ" },
                { "GardaDex_NotOwner", "このクヴァシルはあなたのものではありません。" },
                { "GardaDex_NoKvastur", "近くにあなたのクヴァシルはいません。" },
                { "GardaDex_InventoryFull", "インベントリがいっぱいです。" },
                { "GardaDex_NotEnoughItem", "そのアイテムを持っていません。" },
                { "GardaDex_Sold", "売却しました：" },
                { "GardaDex_AlreadyOwned", "すでに魔法のクヴァシルを持っています。このほうきは予備として残ります。" },
                { "GardaDex_Death", "クヴァシルが壊れ、魔力を失いました。予備のほうきがあれば、もう一度契約できます。" },
                { "GardaDex_MenuTrade", "取引" },
                { "GardaDex_MenuFollow", "ついてくる" },
                { "GardaDex_MenuStay", "待機" },
                { "GardaDex_MenuRetrieve", "回収" },
                { "GardaDex_CommandFollowStay", "ボグウィッチのほうき：追従／待機" },
                { "GardaDex_CommandFollow", "ボグウィッチのほうき：追従" },
                { "GardaDex_CommandStay", "ボグウィッチのほうき：待機" },
                { "GardaDex_CommandRetrieve", "ボグウィッチのほうき：回収" },

                { "GardaDex_Talk1", "ふむ。" },
                { "GardaDex_Talk2", "何か用か？" },
                { "GardaDex_Greet", "近くへどうぞ。" },
                { "GardaDex_Goodbye", "また会おう。" },
                { "GardaDex_StartTrade", "見ていってくれ。" },
                { "GardaDex_Buy", "届いたよ" },
                { "GardaDex_Delivered", "届いたよ" },
                { "GardaDex_Sell", "これは使えそうだ。" },
                { "GardaDex_SellButton", "売る" },
                { "GardaDex_FollowLabel", "追従" },
                { "GardaDex_StayLabel", "待機" },
                { "GardaDex_RetrieveLabel", "荷物に収納" }
            });

            LocalizationManager.Instance.AddLocalization(localization);
        }

        /// <summary>
        /// Creates the companion creature as a separate prefab cloned from the vanilla one, so the
        /// edits below change only the clone. It stops if the vanilla source is missing. It also
        /// skips if the clone is already registered, so a second raise of the event cannot create a
        /// duplicate.
        /// </summary>
        private void RegisterKvasturCreature()
        {
            try
            {
                // The early returns inside this try leave the method before the unsubscribe at its
                // end. In those cases the handler stays subscribed and runs again the next time
                // the event is raised.
                if (PrefabManager.Instance.GetPrefab(VANILLA_KVASTUR_PREFAB) == null)
                {
                    Jotunn.Logger.LogError("Base Kvastur prefab '" + VANILLA_KVASTUR_PREFAB + "' was not found.");
                    return;
                }

                if (PrefabManager.Instance.GetPrefab(KVASTUR_PREFAB) != null)
                {
                    Jotunn.Logger.LogInfo("Custom Kvastur prefab '" + KVASTUR_PREFAB + "' is already registered.");
                    return;
                }

                // CreateClonedPrefab takes the new name first and the source name second; a null
                // result means no clone exists to edit.
                GameObject customKvastur = PrefabManager.Instance.CreateClonedPrefab(KVASTUR_PREFAB, VANILLA_KVASTUR_PREFAB);
                if (customKvastur == null)
                {
                    Jotunn.Logger.LogError("Failed to clone '" + VANILLA_KVASTUR_PREFAB + "' into '" + KVASTUR_PREFAB + "'.");
                    return;
                }

                var customCreature = new CustomPrefab(customKvastur, true);

                // Name and faction are set on the prefab here, and SpawnKvastur sets them again on
                // each spawned instance. The name is the contract's token, so the creature and the
                // item show the same name.
                Humanoid humanoid = customKvastur.GetComponent<Humanoid>();
                if (humanoid != null)
                {
                    humanoid.m_name = CONTRACT_NAME;
                    humanoid.m_faction = Character.Faction.Players;
                }

                MonsterAI monsterAI = customKvastur.GetComponent<MonsterAI>();
                if (monsterAI != null)
                {
                    // Clearing the sound and zeroing its chance and interval silences the idle
                    // sound inherited from the vanilla creature.
                    monsterAI.m_idleSound = null;
                    monsterAI.m_idleSoundChance = 0f;
                    monsterAI.m_idleSoundInterval = 0f;
                }

                Character character = customKvastur.GetComponent<Character>();
                if (character != null)
                {
                    character.m_faction = Character.Faction.Players;
                }

                // A broken Kvastur drops only Broken Broom. No Kvastur, Trophy, or magic contract.
                RemoveKvasturTrophyDrop(customKvastur);

                // The components are added to the prefab so every instance carries them. The null
                // checks keep a clone that already has one from getting a second copy.
                if (customKvastur.GetComponent<KvasturCompanion>() == null)
                {
                    customKvastur.AddComponent<KvasturCompanion>();
                }

                if (customKvastur.GetComponent<KvasturInteractable>() == null)
                {
                    customKvastur.AddComponent<KvasturInteractable>();
                }

                // AddPrefab registers the clone with Jotunn. The direct ZNetScene registration is
                // attempted separately, and its failure is only logged at debug level, so it does
                // not abort the registration.
                PrefabManager.Instance.AddPrefab(customCreature);
                try
                {
                    PrefabManager.Instance.RegisterToZNetScene(customKvastur);
                }
                catch (Exception zEx)
                {
                    Jotunn.Logger.LogDebug("Kvastur current ZNetScene registration skipped/failed: " + zEx.Message);
                }
                Jotunn.Logger.LogInfo("Registered custom Kvastur prefab '" + KVASTUR_PREFAB + "' as a separate clone of '" + VANILLA_KVASTUR_PREFAB + "'. No vanilla Kvastur was modified.");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Kvastur prefab registration failed: " + ex);
            }

            // Once control reaches here, whether the work succeeded or threw, the handler
            // unsubscribes and becomes one-shot.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterKvasturCreature;
        }

        /// <summary>
        /// Clears every drop entry inherited from the vanilla creature. ConfigureKvasturDeathDrop
        /// later refills the list with the broken broom; if that never runs, the creature drops
        /// nothing.
        /// </summary>
        private void RemoveKvasturTrophyDrop(GameObject prefab)
        {
            try
            {
                CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                if (drop == null || drop.m_drops == null)
                {
                    return;
                }

                drop.m_drops.Clear();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Failed to remove Kvastur Trophy drop: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the creature prefab exactly one guaranteed drop, a single broken broom. It is
        /// called from RegisterBrokenBroomItem only after that item registers, because the drop
        /// must reference the item's prefab.
        /// </summary>
        private void ConfigureKvasturDeathDrop()
        {
            try
            {
                GameObject kvastur = PrefabManager.Instance.GetPrefab(KVASTUR_PREFAB);
                if (kvastur == null)
                {
                    return;
                }

                // A CharacterDrop is added if the clone has none, so the drop list below always
                // has a component to live on.
                CharacterDrop drop = kvastur.GetComponent<CharacterDrop>();
                if (drop == null)
                {
                    drop = kvastur.AddComponent<CharacterDrop>();
                }

                // ObjectDB is tried first, with PrefabManager as the fallback when ObjectDB is
                // absent or lacks the item.
                GameObject brokenBroom = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(BROKEN_BROOM_PREFAB) : null;
                if (brokenBroom == null)
                {
                    brokenBroom = PrefabManager.Instance.GetPrefab(BROKEN_BROOM_PREFAB);
                }

                if (brokenBroom == null)
                {
                    Jotunn.Logger.LogWarning("Broken broom prefab was not available while configuring Kvastur drops.");
                    return;
                }

                // Clearing first keeps the list at one entry even if this runs again. Min 1, max 1
                // and chance 1 give one broom on every death, not repeated per player and not
                // scaled by creature level.
                drop.m_drops.Clear();
                drop.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = brokenBroom,
                    m_amountMin = 1,
                    m_amountMax = 1,
                    m_chance = 1f,
                    m_onePerPlayer = false,
                    m_levelMultiplier = false
                });

                Jotunn.Logger.LogInfo("Configured My Kvastur death drop: 1x Broken Broom only.");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Failed to configure Kvastur death drop: " + ex);
            }
        }

        /// <summary>
        /// Registers the contract as a clone of the trophy item, with its own name, description and
        /// behaviour. The KvasturContractDrop component on its prefab turns a dropped contract into
        /// a creature.
        /// </summary>
        private void RegisterContractItem()
        {
            try
            {
                var customItem = new CustomItem(CONTRACT_PREFAB, TROPHY_PREFAB);

                ItemDrop itemDrop = customItem.ItemDrop;
                if (itemDrop == null)
                {
                    Jotunn.Logger.LogError("Kvastur contract ItemDrop could not be created.");
                    return;
                }

                itemDrop.m_itemData.m_shared.m_name = CONTRACT_NAME;
                itemDrop.m_itemData.m_shared.m_description = CONTRACT_DESC;
                // Misc replaces the type inherited from the trophy source, and the zeroed trophy
                // position clears the inherited value. Max stack 1 keeps each contract a separate
                // item, so a drop always holds exactly one.
                itemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                itemDrop.m_itemData.m_shared.m_trophyPos = Vector2Int.zero;
                itemDrop.m_itemData.m_shared.m_questItem = false;
                itemDrop.m_itemData.m_shared.m_maxStackSize = 1;
                // Points the drop prefab at this clone, so dropping the item places the contract
                // prefab carrying KvasturContractDrop rather than the source trophy.
                itemDrop.m_itemData.m_dropPrefab = customItem.ItemPrefab;

                if (customItem.ItemPrefab.GetComponent<KvasturContractDrop>() == null)
                {
                    customItem.ItemPrefab.AddComponent<KvasturContractDrop>();
                }

                // The unsubscribe at the end is skipped only by the early return above; a failed
                // AddItem is logged and still unsubscribes.
                bool added = ItemManager.Instance.AddItem(customItem);
                if (!added)
                {
                    Jotunn.Logger.LogError("Failed to register Kvastur contract.");
                }
                else
                {
                    Jotunn.Logger.LogInfo("Kvastur contract registered.");
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Kvastur contract registration failed: " + ex);
            }

            PrefabManager.OnVanillaPrefabsAvailable -= RegisterContractItem;
        }

        /// <summary>
        /// Registers the broken broom, another trophy clone that stacks to 20. The repair recipe
        /// and the creature's death drop are added only when this registration succeeds, since both
        /// reference this item's prefab.
        /// </summary>
        private void RegisterBrokenBroomItem()
        {
            try
            {
                var customItem = new CustomItem(BROKEN_BROOM_PREFAB, TROPHY_PREFAB);

                ItemDrop itemDrop = customItem.ItemDrop;
                if (itemDrop == null)
                {
                    Jotunn.Logger.LogError("Broken broom ItemDrop could not be created.");
                    return;
                }

                itemDrop.m_itemData.m_shared.m_name = BROKEN_BROOM_NAME;
                itemDrop.m_itemData.m_shared.m_description = BROKEN_BROOM_DESC;
                itemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                itemDrop.m_itemData.m_shared.m_trophyPos = Vector2Int.zero;
                itemDrop.m_itemData.m_shared.m_questItem = false;
                itemDrop.m_itemData.m_shared.m_maxStackSize = 20;
                itemDrop.m_itemData.m_dropPrefab = customItem.ItemPrefab;

                bool added = ItemManager.Instance.AddItem(customItem);
                if (!added)
                {
                    Jotunn.Logger.LogError("Failed to register broken broom item.");
                }
                else
                {
                    Jotunn.Logger.LogInfo("Broken broom item registered.");
                    RegisterRepairRecipe();
                    ConfigureKvasturDeathDrop();
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Broken broom registration failed: " + ex);
            }

            PrefabManager.OnVanillaPrefabsAvailable -= RegisterBrokenBroomItem;
        }

        /// <summary>
        /// Adds a workbench recipe, usable at station level 1 or above. It turns 1 broken broom, 1
        /// MeadEitrMinor, 10 LeatherScraps and 10 FineWood into 1 contract, closing the loop from a
        /// destroyed creature back to a new contract. The result of AddRecipe is only logged.
        /// </summary>
        private void RegisterRepairRecipe()
        {
            try
            {
                RecipeConfig recipe = new RecipeConfig
                {
                    Name = "GardaDex_Repair",
                    Item = CONTRACT_PREFAB,
                    Amount = 1,
                    CraftingStation = "piece_workbench",
                    MinStationLevel = 1
                };

                recipe.AddRequirement(BROKEN_BROOM_PREFAB, 1);
                recipe.AddRequirement("MeadEitrMinor", 1);
                recipe.AddRequirement("LeatherScraps", 10);
                recipe.AddRequirement("FineWood", 10);

                CustomRecipe customRecipe = new CustomRecipe(recipe);
                bool added = ItemManager.Instance.AddRecipe(customRecipe);
                Jotunn.Logger.LogInfo("Kvastur repair recipe registered: " + added);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Kvastur repair recipe registration failed: " + ex);
            }
        }

        /// <summary>
        /// Removes handlers that never fired or stayed subscribed after an early return, and undoes
        /// this plugin's Harmony patches. The null-conditional covers a destroy before Awake
        /// created the instance.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterKvasturCreature;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterContractItem;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterBrokenBroomItem;
            harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// Sits on the contract prefab and acts once per dropped contract instance, in Start. It spawns
    /// the owner's creature at the drop point and then removes the contract.
    /// </summary>
    public class KvasturContractDrop : MonoBehaviour
    {
        /// <summary>
        /// Set before any other check, so this component attempts its work at most once.
        /// </summary>
        private bool processed;

        private void Start()
        {
            if (processed)
            {
                return;
            }

            processed = true;

            // Only the network owner of the dropped contract, the client that dropped it, spawns
            // the broom, so each dropped contract produces at most one broom in a networked
            // session. The owner is taken from that client's local player, so this path does
            // nothing when there is no local player.
            ZNetView contractView = GetComponent<ZNetView>();
            if (contractView == null || !contractView.IsValid() || !contractView.IsOwner())
            {
                return;
            }

            Player local = Player.m_localPlayer;
            if (local == null)
            {
                Jotunn.Logger.LogWarning("Kvastur contract dropped, but local player was not found.");
                return;
            }

            // A player can have one active creature. If FindOwned returns one for this player ID,
            // the contract stays on the ground as a spare.
            if (KvasturCompanion.FindOwned(local.GetPlayerID()) != null)
            {
                local.Message(MessageHud.MessageType.Center, Plugin.ALREADY_OWNED);
                Jotunn.Logger.LogInfo("Player already owns a Kvastur; spare contract was left untouched.");
                return;
            }

            // The contract is removed only after a successful spawn, so any failure leaves it in
            // the world to be picked up again.
            if (SpawnKvastur(transform.position, local))
            {
                // Destroying through ZNetScene removes the networked object rather than just the
                // local GameObject. The plain Destroy covers the case where no ZNetScene exists.
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                else
                {
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// Instantiates the registered clone at the drop position with the owner's rotation. It
        /// records ownership and home in the ZDO before initializing the components. It returns
        /// false, destroying the instance, when there is no valid ZNetView or ZDO, so the caller
        /// keeps the contract.
        /// </summary>
        private bool SpawnKvastur(Vector3 position, Player owner)
        {
            if (owner == null)
            {
                return false;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab(Plugin.KVASTUR_PREFAB);
            if (prefab == null)
            {
                Jotunn.Logger.LogError("Custom Kvastur prefab '" + Plugin.KVASTUR_PREFAB + "' was not found. No broom was spawned.");
                return false;
            }

            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, owner.transform.rotation);
            if (spawned == null)
            {
                return false;
            }

            ZNetView netView = spawned.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
            {
                Jotunn.Logger.LogError("Spawned " + Plugin.KVASTUR_PREFAB + " has no valid ZNetView.");
                UnityEngine.Object.Destroy(spawned);
                return false;
            }

            ZDO zdo = netView.GetZDO();
            if (zdo == null)
            {
                Jotunn.Logger.LogError("Spawned " + Plugin.KVASTUR_PREFAB + " has no ZDO.");
                UnityEngine.Object.Destroy(spawned);
                return false;
            }

            // Owner and home are stored in the ZDO so they stay with the networked object. The
            // home is the drop point split into three floats: a drop at (100, 30, -20) stores
            // HomeX 100, HomeY 30 and HomeZ -20. Follow starts as false.
            zdo.Set("GardaDex_Owner", owner.GetPlayerID());
            zdo.Set("GardaDex_HomeX", position.x);
            zdo.Set("GardaDex_HomeY", position.y);
            zdo.Set("GardaDex_HomeZ", position.z);
            zdo.Set("GardaDex_Follow", false);

            KvasturCompanion companion = spawned.GetComponent<KvasturCompanion>();
            if (companion == null)
            {
                companion = spawned.AddComponent<KvasturCompanion>();
            }
            // Initialize receives the same owner ID and home position written to the ZDO just
            // above, so the component and the stored values agree from the start.
            companion.Initialize(owner.GetPlayerID(), position);

            KvasturInteractable interactable = spawned.GetComponent<KvasturInteractable>();
            if (interactable == null)
            {
                interactable = spawned.AddComponent<KvasturInteractable>();
            }
            interactable.Initialize();

            // Repeats on the instance the name and faction edits made to the prefab in
            // RegisterKvasturCreature.
            Humanoid humanoid = spawned.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_faction = Character.Faction.Players;
                humanoid.m_name = Plugin.CONTRACT_NAME;
            }

            Jotunn.Logger.LogInfo("Spawned custom " + Plugin.KVASTUR_PREFAB + " at " + position + " for player " +
                owner.GetPlayerID() + ". Vanilla " + Plugin.VANILLA_KVASTUR_PREFAB + " was not touched.");

            return true;
        }
    }
}
