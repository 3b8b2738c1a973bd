/*
 * Drives a Kvastur companion's hover text and use-key interaction, and builds shops inside a
 * private Trader that is kept disabled and shown through the game's StoreGui. Interact checks the
 * player and ownership, then hands off to KvasturCommandMenu.Execute. OpenTrade rebuilds the item
 * list for a chosen category before showing the store. The BlackForest, Meadows and Swamp shops
 * copy entries from another trader found by name: a live scene Trader, or a hidden probe built
 * from a prefab and destroyed after copying. The Kvastur shop builds a fixed list instead, and
 * every entry is deduplicated, priced through KvasturPriceBridge and clamped to zero or more.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GardaDex
{
    /// <summary>
    /// Implementing Interactable and Hoverable is what lets the game route the player's use key and
    /// crosshair hover to this component.
    /// </summary>
    public class KvasturInteractable : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Member names are sent as strings to KvasturPriceBridge through ToString, so renaming one
        /// changes the key used for price lookup.
        /// </summary>
        private enum ShopCategory
        {
            BlackForest,
            Meadows,
            Swamp,
            Kvastur
        }

        /// <summary>
        /// May stay null if no KvasturCompanion sits on this object; Interact then does nothing and
        /// returns false.
        /// </summary>
        private KvasturCompanion companion;
        private Trader trader;
        /// <summary>
        /// Static and shared by every companion; it holds hidden probe GameObjects made by
        /// FindTraderPrefab until CleanupTemporaryTraderProbes destroys them.
        /// </summary>
        private static readonly List<GameObject> temporaryTraderProbeObjects = new List<GameObject>();

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Can run more than once: it reuses an existing Trader, adds one only when absent, and
        /// resets all its lists on every call through ConfigureTrader.
        /// </summary>
        public void Initialize()
        {
            companion = GetComponent<KvasturCompanion>();
            trader = GetComponent<Trader>();

            if (trader == null)
            {
                trader = gameObject.AddComponent<Trader>();
            }

            // Kept disabled; the component serves only as the item and name holder that
            // StoreGui.Show reads.
            trader.enabled = false;
            ConfigureTrader();
        }

        private void ConfigureTrader()
        {
            if (trader == null)
            {
                return;
            }

            // Every effect and dialogue field receives a fresh empty instance, so anything reading
            // this Trader finds empty collections, not nulls or the defaults of an added
            // component.
            trader.m_name = Plugin.CONTRACT_NAME;
            trader.m_standRange = 3.5f;
            trader.m_greetRange = 7f;
            trader.m_byeRange = 8f;
            trader.m_randomTalkInterval = 18f;

            trader.m_randomTalkFX = new EffectList();
            trader.m_randomGreetFX = new EffectList();
            trader.m_randomGoodbyeFX = new EffectList();
            trader.m_randomStartTradeFX = new EffectList();
            trader.m_randomBuyFX = new EffectList();
            trader.m_randomSellFX = new EffectList();

            trader.m_randomTalk = new List<string>();
            trader.m_randomGreets = new List<string>();
            trader.m_randomGoodbye = new List<string>();
            trader.m_randomStartTrade = new List<string>();
            trader.m_randomBuy = new List<string>();
            trader.m_randomSell = new List<string>();
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
        }

        public string GetHoverText()
        {
            // Both the companion name and the trade text are passed through Jotunn's localization,
            // joined by a line break and the use-key prompt.
            return Jotunn.Managers.LocalizationManager.Instance.GetLocalization().TryTranslate(Plugin.CONTRACT_NAME) +
                   "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                   Jotunn.Managers.LocalizationManager.Instance.GetLocalization().TryTranslate(Plugin.TRADE_TEXT);
        }

        public string GetHoverName()
        {
            return Jotunn.Managers.LocalizationManager.Instance.GetLocalization().TryTranslate(Plugin.CONTRACT_NAME);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // References are re-fetched if they are missing at use time, e.g. when Awake ran
            // before a KvasturCompanion was present.
            if (companion == null || trader == null)
            {
                Initialize();
            }

            // Only a single press acts; holding the use key returns false, so the interaction is
            // left unhandled.
            if (hold || companion == null)
            {
                return false;
            }

            // No command runs while the store, inventory or menu is open, which also keeps a
            // second store from opening over the first.
            if (StoreGui.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible())
            {
                return false;
            }

            Player player = user as Player;
            if (player == null)
            {
                return false;
            }

            // A non-owner gets a centre-screen message, and true is returned so the press counts
            // as handled without running a command.
            if (!companion.IsOwner(player))
            {
                player.Message(MessageHud.MessageType.Center, Plugin.NOT_OWNER);
                return true;
            }

            // The pet effect spawns half a unit above the companion's position with its rotation,
            // before the command runs.
            KvasturCompanion.KvasturPetEffect.Create(
                companion.transform.position + Vector3.up * 0.5f,
                companion.transform.rotation);

            Jotunn.Logger.LogInfo($"Kvastur command executed: index={KvasturCommandMenu.SelectedIndex}.");
            // Which command runs depends on KvasturCommandMenu's current selection, which is
            // logged just before it.
            KvasturCommandMenu.Execute(companion, player);
            return true;
        }

        /// <summary>
        /// Maps the menu's shop modes onto this class's categories; any mode not listed falls
        /// through to the Kvastur shop.
        /// </summary>
        private ShopCategory ToShopCategory(KvasturCommandMenu.ShopMode mode)
        {
            switch (mode)
            {
                case KvasturCommandMenu.ShopMode.BlackForest:
                    return ShopCategory.BlackForest;
                case KvasturCommandMenu.ShopMode.Meadows:
                    return ShopCategory.Meadows;
                case KvasturCommandMenu.ShopMode.Swamp:
                    return ShopCategory.Swamp;
                default:
                    return ShopCategory.Kvastur;
            }
        }

        public void OpenTrade(KvasturCommandMenu.ShopMode mode)
        {
            if (companion == null || trader == null)
            {
                Initialize();
            }

            // The item list is rebuilt before the StoreGui check, so the trader's list changes
            // even when the window then fails to open.
            EnsureTraderItems(ToShopCategory(mode));

            if (StoreGui.instance == null || trader == null)
            {
                Jotunn.Logger.LogWarning("Kvastur trade UI could not open: StoreGui or Trader is null.");
                return;
            }

            // The game's own trade window triggers dialogue when opened.
            // Keep the companion's trader disabled so vanilla merchants do not talk
            // while this Kvastur window is active.
            companion.BeginTrading();
            trader.enabled = false;

            // If Show throws, the trading state begun above is ended again and the error is
            // logged, instead of the exception leaving this method.
            try
            {
                StoreGui.instance.Show(trader);
                Jotunn.Logger.LogInfo("Kvastur trade UI opened.");
            }
            catch (Exception ex)
            {
                trader.enabled = false;
                companion.EndTrading();
                Jotunn.Logger.LogError($"Kvastur StoreGui.Show failed: {ex}");
            }
        }

        /// <summary>
        /// Sets the companion to follow, then messages the player only when one is given; null
        /// skips the message.
        /// </summary>
        public void DoFollow(Player player)
        {
            companion.Follow();
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, Plugin.FOLLOW_ON);
            }
        }

        public void DoStay(Player player)
        {
            // Stops the companion for the command before setting it to stay in place; as with
            // DoFollow, a null player gets no message.
            companion.StopForCommand();
            companion.StayHere();
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, Plugin.STAY_TEXT);
            }
        }

        public void DoRetrieve()
        {
            companion.Retrieve();
        }

        /// <summary>
        /// Returning false means no item used on the companion is ever handled here.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private void EnsureTraderItems(ShopCategory category)
        {
            if (trader == null)
            {
                return;
            }

            // A new list on every call, so entries from the previously opened category never carry
            // over into this one.
            trader.m_items = new List<Trader.TradeItem>();

            switch (category)
            {
                case ShopCategory.BlackForest:
                    // FindTraderPrefab runs first as the argument and may create a hidden probe;
                    // AddTraderItemsFromSource destroys it in its finally block after copying.
                    AddTraderItemsFromSource(trader.m_items, FindTraderPrefab("Haldor"), ShopCategory.BlackForest);
                    break;
                case ShopCategory.Meadows:
                    AddTraderItemsFromSource(trader.m_items, FindTraderPrefab("Hildir"), ShopCategory.Meadows);
                    break;
                case ShopCategory.Swamp:
                    // Swamp copies the Bog Witch's items first; the contract added next is dropped
                    // by AddPricedShopItem's prefab check when the copied list already has it.
                    AddTraderItemsFromSource(trader.m_items, FindTraderPrefab(Plugin.BOGWITCH_PREFAB), ShopCategory.Swamp);
                    AddKvasturContractToShop(trader.m_items, ShopCategory.Swamp);
                    break;
                case ShopCategory.Kvastur:
                    AddKvasturShopItems(trader.m_items);
                    break;
            }

            string sourceName = category == ShopCategory.Meadows
                ? "Hildir"
                : category == ShopCategory.BlackForest ? "Haldor" : Plugin.BOGWITCH_PREFAB;
            Trader liveSource = FindLiveTrader(sourceName);
            trader.m_randomTalkFX = new EffectList();
            trader.m_randomGreetFX = new EffectList();
            trader.m_randomGoodbyeFX = new EffectList();
            trader.m_randomStartTradeFX = new EffectList();
            trader.m_randomBuyFX = new EffectList();
            trader.m_randomSellFX = new EffectList();
            // m_name takes the category's command text, so the open store reflects which shop was
            // chosen.
            trader.m_name = GetShopDisplayName(category);
        }

        private void AddTraderItemsFromSource(List<Trader.TradeItem> target, Trader source, ShopCategory category)
        {
            if (target == null || source == null)
            {
                return;
            }

            // Iterates a snapshot, so a change to the source's list during copying cannot break
            // the loop.
            var sourceItemList = source.m_items != null ? new List<Trader.TradeItem>(source.m_items) : new List<Trader.TradeItem>();
            foreach (var sourceItem in sourceItemList)
            {
                if (sourceItem == null)
                {
                    continue;
                }

                // This name serves as both the filter key and the price key: the prefab's object
                // name without "(Clone)", or for prefab-less slot upgrades a config name such as
                // "WiderPockets".
                string sourcePrefabName = sourceItem.m_prefab != null
                    ? sourceItem.m_prefab.gameObject.name.Replace("(Clone)", "").Trim()
                    : GetInventoryUpgradeConfigName(sourceItem);

                // Entries with no prefab are kept only when they are inventory-slot upgrades; any
                // other prefab-less entry is skipped.
                if (sourceItem.m_prefab == null && !IsInventoryUpgradeTradeItem(sourceItem))
                {
                    continue;
                }

                // The contract is never copied into the BlackForest or Meadows shops; Swamp and
                // Kvastur keep it.
                if (string.Equals(sourcePrefabName, Plugin.CONTRACT_PREFAB, StringComparison.OrdinalIgnoreCase)
                    && category != ShopCategory.Swamp
                    && category != ShopCategory.Kvastur)
                {
                    continue;
                }

                AddSourceShopItem(target, sourceItem, category);
            }

            // Second pass: every other live Trader with the same cleaned name as the source is
            // also merged, e.g. the scene NPC when the source was a probe; AddSourceShopItem drops
            // duplicates.
            try
            {
                var traders = UnityEngine.Object.FindObjectsOfType<Trader>();
                foreach (var liveTrader in traders)
                {
                    if (liveTrader == null || liveTrader == source)
                    {
                        continue;
                    }

                    string liveName = liveTrader.gameObject.name.Replace("(Clone)", "").Trim();
                    string sourceName = source.gameObject.name.Replace("(Clone)", "").Trim();
                    if (!string.Equals(liveName, sourceName, StringComparison.OrdinalIgnoreCase)
                        || liveTrader.m_items == null)
                    {
                        continue;
                    }

                    foreach (var sourceItem in new List<Trader.TradeItem>(liveTrader.m_items))
                    {
                        if (sourceItem == null ||
                            (sourceItem.m_prefab == null && !IsInventoryUpgradeTradeItem(sourceItem)))
                        {
                            continue;
                        }

                        string sourcePrefabName = sourceItem.m_prefab != null
                            ? sourceItem.m_prefab.gameObject.name.Replace("(Clone)", "").Trim()
                            : GetInventoryUpgradeConfigName(sourceItem);

                        // The same contract filter as the first pass, written as the condition for
                        // adding.
                        if (!string.Equals(sourcePrefabName, Plugin.CONTRACT_PREFAB, StringComparison.OrdinalIgnoreCase)
                            || category == ShopCategory.Swamp
                            || category == ShopCategory.Kvastur)
                        {
                            AddSourceShopItem(target, sourceItem, category);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged at debug level; entries already copied by the
                // first pass stay in the list.
                Jotunn.Logger.LogDebug($"Failed to read {category} trader m_items: {ex.Message}");
            }
            finally
            {
                // Do not keep BogWitch/Haldor/Hildir probe objects alive between
                // Kvastur commands. Each command refreshes a stable shop anyway.
                CleanupTemporaryTraderProbes();
            }
        }

        private static void CleanupTemporaryTraderProbes()
        {
            // Object.Destroy takes effect at the end of the frame; by then the copied entries in
            // the target list are new TradeItems that do not depend on the probe.
            if (temporaryTraderProbeObjects.Count == 0)
            {
                return;
            }

            foreach (var probe in temporaryTraderProbeObjects)
            {
                if (probe != null)
                {
                    UnityEngine.Object.Destroy(probe);
                }
            }
            temporaryTraderProbeObjects.Clear();
        }

        /// <summary>
        /// Returns the first live Trader whose cleaned name matches case-insensitively, or null for
        /// an empty name, no match, or a failed lookup.
        /// </summary>
        private Trader FindLiveTrader(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            try
            {
                var all = UnityEngine.Object.FindObjectsOfType<Trader>();
                foreach (var liveTrader in all)
                {
                    if (liveTrader == null)
                    {
                        continue;
                    }

                    string name = liveTrader.gameObject.name.Replace("(Clone)", "").Trim();
                    if (string.Equals(name, prefabName, StringComparison.OrdinalIgnoreCase))
                    {
                        return liveTrader;
                    }
                }
            }
            catch
            {
                // Lookup only.
            }

            return null;
        }

        /// <summary>
        /// Lookup order is live scene Trader, then ZNetScene prefab, then Jotunn prefab. A live
        /// Trader is returned as it is; a prefab yields a hidden probe copy; null if none is found.
        /// </summary>
        private Trader FindTraderPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            // First check scene-loaded NPCs. Bog Witch/Haldor/Hildir often already exist,
            // and using their runtime component is safer than instantiating probe prefabs.
            try
            {
                var loaded = UnityEngine.Object.FindObjectsOfType<Trader>();
                foreach (var liveTrader in loaded)
                {
                    if (liveTrader == null)
                    {
                        continue;
                    }

                    string liveName = liveTrader.gameObject.name.Replace("(Clone)", "").Trim();
                    if (string.Equals(liveName, prefabName, StringComparison.OrdinalIgnoreCase))
                    {
                        return liveTrader;
                    }
                }
            }
            catch
            {
                // Runtime lookup is best effort only.
            }

            // Resolve by name. On a dedicated server, the prefab/component may not be loaded in this
            // scene yet; components are component-only probes, never instantiated as NPCs.
            GameObject sourcePrefab = null;
            try
            {
                if (ZNetScene.instance != null)
                {
                    sourcePrefab = ZNetScene.instance.GetPrefab(prefabName);
                }
            }
            catch
            {
                // GetPrefab can return null before ZNetScene prefab list is ready.
            }

            if (sourcePrefab == null)
            {
                try
                {
                    sourcePrefab = PrefabManager.Instance.GetPrefab(prefabName);
                }
                catch
                {
                    // Jotunn prefab lookup is best effort only.
                }
            }

            if (sourcePrefab == null)
            {
                return null;
            }

            try
            {
                // Build a detached Trader component holder so original prefab component is not touched.
                var holder = new GameObject(prefabName);
                // HideAndDontSave keeps the holder out of the hierarchy and out of saves. It must
                // be destroyed by hand, which is why it is tracked at once, before Start can throw.
                holder.hideFlags = HideFlags.HideAndDontSave;
                // Track so probes can be destroyed after a one-shot trade list refresh.
                temporaryTraderProbeObjects.Add(holder);
                // The holder is deactivated before AddComponent, so Unity runs no lifecycle method
                // of the new Trader on its own; Start is invoked by hand below.
                holder.SetActive(false);
                var target = holder.AddComponent<Trader>();
                Trader sourceTrader = sourcePrefab.GetComponent<Trader>();

                // The list is new, but the TradeItem objects in it are the prefab's own; the copy
                // into the shop only reads them.
                target.m_items = sourceTrader != null && sourceTrader.m_items != null
                    ? new List<Trader.TradeItem>(sourceTrader.m_items)
                    : new List<Trader.TradeItem>();

                // Call Start once so Trader internals are initialized. No action frame loop,
                // no interaction path, and no active visible world object.
                var start = AccessTools.Method(typeof(Trader), "Start");
                // AccessTools.Method returns null when Trader has no Start method, and the call is
                // then skipped.
                start?.Invoke(target, null);

                return target;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogDebug($"Kvastur trader probe failed for {prefabName}: {ex.Message}");
            }

            return null;
        }

        private bool IsTradeItemAvailable(Trader.TradeItem item)
        {
            if (item == null || item.m_prefab == null)
            {
                return false;
            }

            return true;
        }

        private bool IsInventoryUpgradeTradeItem(Trader.TradeItem item)
        {
            if (item == null)
            {
                return false;
            }

            // Upgrades are recognised by a slot token found anywhere in the name or tooltip,
            // case-insensitively; null text counts as empty.
            string name = item.m_name ?? string.Empty;
            string tooltip = item.m_tooltip ?? string.Empty;

            return name.IndexOf("hud_extrainvslot1", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("hud_extrainvslot2", StringComparison.OrdinalIgnoreCase) >= 0
                || tooltip.IndexOf("hud_extrainvslot1", StringComparison.OrdinalIgnoreCase) >= 0
                || tooltip.IndexOf("hud_extrainvslot2", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private string GetInventoryUpgradeConfigName(Trader.TradeItem item)
        {
            string name = item?.m_name ?? string.Empty;
            string tooltip = item?.m_tooltip ?? string.Empty;

            // Slot 1 is checked first, so text holding both tokens maps to "WiderPockets"; text
            // with neither maps to "InventoryUpgrade".
            if (name.IndexOf("hud_extrainvslot1", StringComparison.OrdinalIgnoreCase) >= 0
                || tooltip.IndexOf("hud_extrainvslot1", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "WiderPockets";
            }

            if (name.IndexOf("hud_extrainvslot2", StringComparison.OrdinalIgnoreCase) >= 0
                || tooltip.IndexOf("hud_extrainvslot2", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "DeeperPockets";
            }

            return "InventoryUpgrade";
        }

        private void AddSourceShopItem(
            List<Trader.TradeItem> target,
            Trader.TradeItem sourceItem,
            ShopCategory category)
        {
            if (target == null || sourceItem == null)
            {
                return;
            }

            bool isUpgradeItem = IsInventoryUpgradeTradeItem(sourceItem);
            if (sourceItem.m_prefab == null && !isUpgradeItem)
            {
                return;
            }

            // Duplicates are dropped in two ways: the same prefab reference, or, for slot
            // upgrades, the same config name on an existing upgrade entry.
            foreach (var existing in target)
            {
                if (existing == null)
                {
                    continue;
                }

                if (sourceItem.m_prefab != null && existing.m_prefab == sourceItem.m_prefab)
                {
                    return;
                }

                if (isUpgradeItem
                    && IsInventoryUpgradeTradeItem(existing)
                    && string.Equals(
                        GetInventoryUpgradeConfigName(existing),
                        GetInventoryUpgradeConfigName(sourceItem),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            string sourceName = sourceItem.m_prefab != null
                ? sourceItem.m_prefab.gameObject.name.Replace("(Clone)", "").Trim()
                : GetInventoryUpgradeConfigName(sourceItem);

            // The source's own price is only the default, e.g. an item priced 60 by its trader
            // stays 60 unless KvasturPriceBridge returns another value for this category and name.
            int configuredPrice = GetShopPrice(category, sourceName, sourceItem.m_price);

            // Stack, effects, icon, texts and increment fields are copied from the source, with
            // nulls replaced by empty strings or a new EffectList.
            var purchase = new Trader.TradeItem
            {
                m_prefab = sourceItem.m_prefab,
                m_stack = sourceItem.m_stack,
                m_price = Mathf.Max(0, configuredPrice),
                m_requiredGlobalKey = string.Empty,
                m_levelUpEffect = sourceItem.m_levelUpEffect,
                m_buyPlayerEffects = sourceItem.m_buyPlayerEffects ?? new EffectList(),
                m_icon = sourceItem.m_icon,
                m_name = sourceItem.m_name ?? string.Empty,
                m_tooltip = sourceItem.m_tooltip ?? string.Empty,
                m_buyKey = sourceItem.m_buyKey ?? string.Empty,
                m_incrementKey = sourceItem.m_incrementKey ?? string.Empty,
                m_incrementAmount = sourceItem.m_incrementAmount
            };

            target.Add(purchase);
            Jotunn.Logger.LogInfo(
                $"Kvastur: added {sourceName} from {category} shop. " +
                $"prefab={(sourceItem.m_prefab != null ? sourceItem.m_prefab.gameObject.name : "<special>")}, " +
                $"buyKey={sourceItem.m_buyKey}, incrementKey={sourceItem.m_incrementKey}, incrementAmount={sourceItem.m_incrementAmount}, " +
                $"price={configuredPrice}.");
        }

        private void AddKvasturContractToShop(List<Trader.TradeItem> target, ShopCategory category)
        {
            if (target == null)
            {
                return;
            }

            // Resolves through ObjectDB when it exists and falls back to Jotunn's PrefabManager;
            // with neither prefab nor ItemDrop nothing is added.
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(Plugin.CONTRACT_PREFAB)
                : null;

            if (prefab == null)
            {
                prefab = PrefabManager.Instance.GetPrefab(Plugin.CONTRACT_PREFAB);
            }

            if (prefab == null)
            {
                return;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                return;
            }

            // Same rule as the Bog Witch patch: the config value is clamped at zero, or 1000 when
            // the entry is missing.
            int contractPrice = Plugin.ContractPrice != null
                ? Mathf.Max(0, Plugin.ContractPrice.Value)
                : 1000;

            AddPricedShopItem(target, itemDrop, category, contractPrice);
        }

        private void AddKvasturShopItems(List<Trader.TradeItem> target)
        {
            AddKvasturContractToShop(target, ShopCategory.Kvastur);

            // All Upgrader levels are explicitly for sale from Kvastur, across both
            // weapon and armor upgrader mods. The prefab existence check keeps missing
            // upgrade mods from producing broken shop entries.
            string[] upgraderPrefabs =
            {
                "Upgrader0Weapon", "Upgrader0Armor",
                "Upgrader1Weapon", "Upgrader1Armor",
                "Upgrader2Weapon", "Upgrader2Armor",
                "Upgrader3Weapon", "Upgrader3Armor",
                "Upgrader4Weapon", "Upgrader4Armor",
                "Upgrader5Weapon", "Upgrader5Armor",
                "Upgrader6Weapon", "Upgrader6Armor",
                "Upgrader7Weapon", "Upgrader7Armor"
            };

            // An upgrader that resolves to no prefab or ItemDrop is skipped, so the shop lists
            // only those that exist.
            foreach (string upgraderPrefab in upgraderPrefabs)
            {
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(upgraderPrefab)
                    : null;

                if (prefab == null)
                {
                    prefab = PrefabManager.Instance.GetPrefab(upgraderPrefab);
                }

                if (prefab == null)
                {
                    continue;
                }

                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    continue;
                }

                // The table price is only the default passed on; AddPricedShopItem asks
                // GetShopPrice for the configured value.
                int defaultPrice = GetKvasturDefaultPrice(upgraderPrefab);
                AddPricedShopItem(target, itemDrop, ShopCategory.Kvastur, defaultPrice);
            }

            // Kvastur-only sale items, independent of inventory. These are sold solely
            // from Kvastur's shop. The prefab existence check prevents missing mods
            // from producing broken/untradeable shop entries.
            string[] kvasturSalePrefabs =
            {
                "Sap",
                "SurtlingCore",
                "MoltenCore",
                "Bloodbag",
                "Entrails",
                "MushroomMagecap",
                "AncientSeed",
                "Iron",
                "DvergrNeedle",
                "FlametalNew",
                "GemstoneRed",
                "GemstoneBlue",
                "GemstoneGreen",
                "BlackCore",
                "FrostCore",
                "Gold",
                "BarleyWine",
                "MeadBugRepellent",
                "MeadBzerker",
                "MeadEitrLingering",
                "MeadEitrMinor",
                "MeadFrostResist",
                "MeadHasty",
                "MeadHealthLingering",
                "MeadHealthMajor",
                "MeadHealthMedium",
                "MeadHealthMinor",
                "MeadLightfoot",
                "MeadPoisonResist",
                "MeadStaminaLingering",
                "MeadStaminaMedium",
                "MeadStaminaMinor",
                "MeadStrength",
                "MeadSwimmer",
                "MeadTamer",
                "MeadTasty",
                "MeadTrollPheromones"
            };

            // Same resolve-and-skip pattern as the upgrader loop, keyed by each sale prefab name.
            foreach (string salePrefab in kvasturSalePrefabs)
            {
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(salePrefab)
                    : null;

                if (prefab == null)
                {
                    prefab = PrefabManager.Instance.GetPrefab(salePrefab);
                }

                if (prefab == null)
                {
                    continue;
                }

                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    continue;
                }

                int defaultPrice = GetKvasturDefaultPrice(salePrefab);
                AddPricedShopItem(target, itemDrop, ShopCategory.Kvastur, defaultPrice);
            }
        }

        /// <summary>
        /// Any name not listed gets 10, e.g. BarleyWine and every Mead entry; each Weapon and Armor
        /// upgrader pair shares one price, rising from 500 at tier 0 to 2500 at tier 7.
        /// </summary>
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
        /// Builds a fresh single-item entry from an ItemDrop, skipping prefabs already in the list;
        /// its name and tooltip come from the shared item data, or are empty when that is missing.
        /// </summary>
        private void AddPricedShopItem(List<Trader.TradeItem> target, ItemDrop prefab, ShopCategory category, int defaultPrice)
        {
            if (target == null || prefab == null)
            {
                return;
            }

            // Avoid duplicates.
            foreach (var existing in target)
            {
                if (existing != null && existing.m_prefab == prefab)
                {
                    return;
                }
            }

            string sourceName = prefab.gameObject.name.Replace("(Clone)", "").Trim();
            // E.g. Gold in the Kvastur shop: default 1000 is passed with category "Kvastur" and
            // name "Gold", and the result is then clamped at zero.
            int configuredPrice = GetShopPrice(category, sourceName, defaultPrice);

            string itemName = string.Empty;
            string itemTooltip = string.Empty;
            if (prefab.m_itemData != null && prefab.m_itemData.m_shared != null)
            {
                itemName = prefab.m_itemData.m_shared.m_name ?? string.Empty;
                itemTooltip = prefab.m_itemData.m_shared.m_description ?? string.Empty;
            }

            var shopItem = new Trader.TradeItem
            {
                m_prefab = prefab,
                m_stack = 1,
                m_price = Mathf.Max(0, configuredPrice),
                m_requiredGlobalKey = string.Empty,
                m_levelUpEffect = false,
                m_buyPlayerEffects = new EffectList(),
                m_icon = null,
                m_name = itemName,
                m_tooltip = itemTooltip,
                m_buyKey = string.Empty,
                m_incrementKey = string.Empty,
                m_incrementAmount = 0
            };

            target.Add(shopItem);
        }

        private int GetShopPrice(ShopCategory category, string prefabName, int defaultPrice)
        {
            // The category becomes its member name, e.g. "BlackForest", and that string is the
            // bridge's category key.
            return KvasturPriceBridge.GetPrice(category.ToString(), prefabName, defaultPrice);
        }

        /// <summary>
        /// Each category maps to its own command text; Kvastur and any unknown value use
        /// COMMAND_KVASTUR.
        /// </summary>
        private string GetShopDisplayName(ShopCategory category)
        {
            switch (category)
            {
                case ShopCategory.BlackForest:
                    return Plugin.COMMAND_FOREST;
                case ShopCategory.Meadows:
                    return Plugin.COMMAND_MEADOWS;
                case ShopCategory.Swamp:
                    return Plugin.COMMAND_SWAMP;
                default:
                    return Plugin.COMMAND_KVASTUR;
            }
        }

        private static void CopyTraderEffects(Trader source, Trader target)
        {
            if (source == null || target == null)
            {
                return;
            }

            target.m_randomTalkFX = source.m_randomTalkFX;
            target.m_randomGreetFX = source.m_randomGreetFX;
            target.m_randomGoodbyeFX = source.m_randomGoodbyeFX;
            target.m_randomStartTradeFX = source.m_randomStartTradeFX;
            target.m_randomBuyFX = source.m_randomBuyFX;
            target.m_randomSellFX = source.m_randomSellFX;
        }

        private Trader FindBogWitchTrader()
        {
            Trader[] traders = UnityEngine.Object.FindObjectsOfType<Trader>();

            foreach (var trader in traders)
            {
                if (trader == null
                    || trader == this.trader)
                {
                    continue;
                }

                string name = trader.gameObject.name.Replace("(Clone)", "").Trim();
                if (string.Equals(name, Plugin.BOGWITCH_PREFAB, StringComparison.OrdinalIgnoreCase))
                {
                    return trader;
                }
            }

            // Fallback. Do not instantiate every trader prefab looking for BogWitch.
            try
            {
                GameObject sourcePrefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(Plugin.BOGWITCH_PREFAB)
                    : null;

                if (sourcePrefab != null)
                {
                    Trader prefabTrader = sourcePrefab.GetComponent<Trader>();
                    if (prefabTrader != null)
                    {
                        return prefabTrader;
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogDebug($"Failed to read Bog Witch prefab trader: {ex.Message}");
            }

            try
            {
                GameObject registeredPrefab = PrefabManager.Instance.GetPrefab(Plugin.BOGWITCH_PREFAB);
                Trader registeredTrader = registeredPrefab != null
                    ? registeredPrefab.GetComponent<Trader>()
                    : null;

                if (registeredTrader != null)
                {
                    return registeredTrader;
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogDebug($"Failed to read Bog Witch registered prefab trader: {ex.Message}");
            }

            // Do not instantiate every trader prefab here. Some mod/server traders run
            // setup logic on Awake/Start and can crash a dedicated server when instantiated
            // even briefly just to inspect their card list.
            return null;
        }
    }
}
