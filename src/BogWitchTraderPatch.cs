/*
 * Appends the mod's contract item to the Bog Witch's own trade list as a Harmony postfix on the
 * game's Trader.Start. The trader is recognised by its GameObject name with "(Clone)" removed. The
 * contract prefab is resolved through ObjectDB first and Jotunn's PrefabManager second, and the
 * configured name and description are written onto its shared item data. One trade entry priced
 * from config is then added, and only if the list does not already hold it.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace GardaDex
{
    // Add the Kvastur contract directly to Bog Witch's own trade list when
    // Bog Witch initializes. This is separate from the mod's private shop UI.
    [HarmonyPatch(typeof(Trader), "Start")]
    public static class BogWitchTraderPatch
    {
        /// <summary>
        /// Runs after Start on every Trader in the game, so the name check below is what narrows it
        /// to the Bog Witch alone.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Trader __instance)
        {
            if (__instance == null || __instance.m_items == null)
            {
                return;
            }

            // Instantiated objects carry a "(Clone)" suffix, so "X(Clone)" becomes "X" before the
            // case-insensitive compare; a null name becomes empty and never matches.
            string traderName = (__instance.gameObject.name ?? "").Replace("(Clone)", "").Trim();
            if (!string.Equals(traderName, Plugin.BOGWITCH_PREFAB, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Prefer the game's ObjectDB item lookup first. At Bog Witch Start time,
            // PrefabManager registration can be fine, but ObjectDB is what trading uses.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Plugin.CONTRACT_PREFAB);
            if (prefab == null)
            {
                prefab = PrefabManager.Instance.GetPrefab(Plugin.CONTRACT_PREFAB);
            }

            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("Kvastur contract prefab not ready at Bog Witch Trader.Start.");
                return;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                return;
            }

            if (itemDrop.m_itemData != null &&
                itemDrop.m_itemData.m_shared != null)
            {
                // m_shared belongs to the prefab, so this name and description apply wherever the
                // item's data is read, not only in this shop.
                itemDrop.m_itemData.m_shared.m_name = Plugin.CONTRACT_NAME;
                itemDrop.m_itemData.m_shared.m_description = Plugin.CONTRACT_DESC;
            }

            // Avoid duplicates.
            foreach (var item in __instance.m_items)
            {
                // Matched by ItemDrop reference, so a second Start on the same trader, or an entry
                // already present, adds nothing.
                if (item != null && item.m_prefab == itemDrop)
                {
                    return;
                }
            }

            var tradeItem = new Trader.TradeItem();
            tradeItem.m_prefab = itemDrop;
            // A negative config value is clamped, e.g. -50 gives 0; when the config entry itself
            // is null the price is 1000.
            tradeItem.m_price = Plugin.ContractPrice != null
                ? Mathf.Max(0, Plugin.ContractPrice.Value)
                : 1000;
            tradeItem.m_stack = 1;
            tradeItem.m_requiredGlobalKey = string.Empty;
            tradeItem.m_levelUpEffect = false;
            tradeItem.m_buyPlayerEffects = new EffectList();
            tradeItem.m_icon = null;

            if (itemDrop.m_itemData != null &&
                itemDrop.m_itemData.m_shared != null)
            {
                // Read after the overwrite above, so the entry shows the contract's configured
                // name and description.
                tradeItem.m_name = itemDrop.m_itemData.m_shared.m_name ?? string.Empty;
                tradeItem.m_tooltip = itemDrop.m_itemData.m_shared.m_description ?? string.Empty;
            }
            else
            {
                tradeItem.m_name = string.Empty;
                tradeItem.m_tooltip = string.Empty;
            }

            tradeItem.m_buyKey = string.Empty;
            tradeItem.m_incrementKey = string.Empty;
            tradeItem.m_incrementAmount = 0;

            __instance.m_items.Add(tradeItem);

            Jotunn.Logger.LogInfo("Added Kvastur contract to Bog Witch.");
        }
    }
}
