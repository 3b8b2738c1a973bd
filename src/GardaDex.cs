/*
 * Adds a command menu for the local player's own companion, driven by a gamepad chord or a
 * configured keyboard shortcut. A postfix on player spawn attaches KvasturInputController to the
 * local player. Its Update advances KvasturCommandMenu, whose static SelectedIndex Execute later
 * reads to toggle follow or stay, retrieve, or open a shop trade. The gamepad path also records
 * the frame number so that the normal interact in that same frame can be suppressed through
 * SuppressInteractThisFrame. Two StoreGui patches keep trading consistent: one ends companion
 * trading when the store hides, and the other relabels a contract item before it is bought from
 * any other trader.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace GardaDex
{
        /// <summary>
        /// Runs after Player.OnSpawned so the input controller is attached once the player object
        /// exists.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static class PlayerSpawnPatch
        {
                [HarmonyPostfix]
                private static void Postfix(Player __instance)
                {
                        // Only the local player gets input handling; every other Player instance
                        // in the scene would otherwise poll the same inputs.
                        if (__instance == null || __instance != Player.m_localPlayer) return;
                        // The presence check stops a second controller from being added if
                        // OnSpawned fires again for the same object, which would make every press
                        // cycle the menu twice.
                        if (__instance.GetComponent<KvasturInputController>() == null)
                        {
                                __instance.gameObject.AddComponent<KvasturInputController>();
                        }
                }
        }

        /// <summary>
        /// Keeps the selected command as a static index into a list that is rebuilt from config
        /// each time it is used, so enabling or disabling a shop takes effect on the next cycle or
        /// execute.
        /// </summary>
        public static class KvasturCommandMenu
        {
                public enum ShopMode
                {
                        Follow,
                        Retrieve,
                        BlackForest,
                        Meadows,
                        Swamp,
                        Kvastur
                }

                /// <summary>
                /// -1 means nothing is chosen yet; the first Cycle lands on 0 (Follow) because (-1
                /// + 1) % count is 0.
                /// </summary>
                public static int SelectedIndex { get; private set; } = -1;

                /// <summary>
                /// The order in which modes are added gives each index its meaning: Follow,
                /// Retrieve, then the enabled biome shops, then Kvastur last.
                /// </summary>
                private static readonly List<ShopMode> CurrentModes = new List<ShopMode>();

                public static void RebuildModes()
                {
                        CurrentModes.Clear();
                        CurrentModes.Add(ShopMode.Follow);
                        CurrentModes.Add(ShopMode.Retrieve);
                        // Each config entry is null-checked, so an entry that is not bound yet
                        // hides that shop.
                        if (Plugin.EnableBlackForestShop != null && Plugin.EnableBlackForestShop.Value) CurrentModes.Add(ShopMode.BlackForest);
                        if (Plugin.EnableMeadowsShop != null && Plugin.EnableMeadowsShop.Value) CurrentModes.Add(ShopMode.Meadows);
                        if (Plugin.EnableSwampShop != null && Plugin.EnableSwampShop.Value) CurrentModes.Add(ShopMode.Swamp);
                        CurrentModes.Add(ShopMode.Kvastur);
                        // Falls back to the first entry when a shop was disabled and the list
                        // shrank; for example, index 4 with only Follow, Retrieve and Kvastur
                        // (count 3) becomes 0. A -1 index is left unchanged.
                        if (SelectedIndex >= CurrentModes.Count)
                        {
                                SelectedIndex = 0;
                        }
                }

                public static void Cycle()
                {
                        RebuildModes();
                        // Wraps around, so with six modes index 5 goes to 0. The list always holds
                        // at least Follow, Retrieve and Kvastur, so the modulus is never zero.
                        SelectedIndex = (SelectedIndex + 1) % CurrentModes.Count;
                        ShowSelectedMessage();
                }

                /// <summary>
                /// Called when the player owns no companion, so the next Cycle starts again at
                /// Follow.
                /// </summary>
                public static void Reset()
                {
                        SelectedIndex = -1;
                }

                private static void ShowSelectedMessage()
                {
                        Player player = Player.m_localPlayer;
                        if (player == null) return;
                        RebuildModes();
                        if (CurrentModes.Count == 0) return;
                        // Maps the mode to a localization key; anything that is not Follow,
                        // Retrieve, BlackForest, Meadows or Swamp uses the Kvastur key.
                        string key = CurrentModes[SelectedIndex] == ShopMode.Follow ? Plugin.COMMAND_FOLLOW
                                : CurrentModes[SelectedIndex] == ShopMode.Retrieve ? Plugin.COMMAND_RETRIEVE
                                : CurrentModes[SelectedIndex] == ShopMode.BlackForest ? Plugin.COMMAND_FOREST
                                : CurrentModes[SelectedIndex] == ShopMode.Meadows ? Plugin.COMMAND_MEADOWS
                                : CurrentModes[SelectedIndex] == ShopMode.Swamp ? Plugin.COMMAND_SWAMP
                                : Plugin.COMMAND_KVASTUR;
                        string message = key;
                        // If localization is missing or throws, the raw key is shown instead.
                        try
                        {
                                if (LocalizationManager.Instance != null) message = LocalizationManager.Instance.GetLocalization().TryTranslate(key);
                        }
                        catch { }
                        player.Message(MessageHud.MessageType.Center, message, 0, null);
                }

                /// <summary>
                /// Acts as a toggle: a companion that is following is told to stay, and otherwise
                /// it is told to follow the given player.
                /// </summary>
                public static void ExecuteFollow(KvasturCompanion companion, Player player)
                {
                        if (companion == null || player == null) return;
                        KvasturInteractable interactable = companion.GetComponent<KvasturInteractable>();
                        // A companion without the interactable component ignores the command.
                        if (interactable == null) return;
                        if (companion.IsFollowing())
                        {
                                interactable.DoStay(player);
                        }
                        else
                        {
                                interactable.DoFollow(player);
                        }
                }

                public static void ExecuteRetrieve(KvasturCompanion companion)
                {
                        if (companion == null) return;
                        KvasturInteractable interactable = companion.GetComponent<KvasturInteractable>();
                        if (interactable == null) return;
                        interactable.DoRetrieve();
                }

                /// <summary>
                /// The mode is handed to OpenTrade unchanged.
                /// </summary>
                public static void ExecuteShop(KvasturCompanion companion, ShopMode mode)
                {
                        if (companion == null) return;
                        KvasturInteractable interactable = companion.GetComponent<KvasturInteractable>();
                        if (interactable == null) return;
                        interactable.OpenTrade(mode);
                }

                public static void Execute(KvasturCompanion companion, Player player)
                {
                        if (companion == null || player == null) return;
                        RebuildModes();
                        // Execute called before any Cycle (index -1) runs the first mode, Follow.
                        if (SelectedIndex < 0 || SelectedIndex >= CurrentModes.Count) SelectedIndex = 0;
                        ShopMode mode = CurrentModes[SelectedIndex];
                        switch (mode)
                        {
                                case ShopMode.Follow:
                                        ExecuteFollow(companion, player);
                                        return;
                                case ShopMode.Retrieve:
                                        ExecuteRetrieve(companion);
                                        return;
                                // BlackForest, Meadows, Swamp and Kvastur all take the shop path.
                                default:
                                        ExecuteShop(companion, mode);
                                        return;
                        }
                }
        }

        public class KvasturInputController : MonoBehaviour
        {
                /// <summary>
                /// Frame number of the last gamepad cycle, or -1 when none is pending.
                /// </summary>
                private static int suppressInteractFrame = -1;

                /// <summary>
                /// Returns true only once, and only in the frame when the bumper chord cycled the
                /// menu. The flag is then cleared, so a second query in that frame returns false.
                /// </summary>
                public static bool SuppressInteractThisFrame()
                {
                        if (suppressInteractFrame == Time.frameCount)
                        {
                                suppressInteractFrame = -1;
                                return true;
                        }
                        return false;
                }

                private void Update()
                {
                        Player player = Player.m_localPlayer;
                        // Input is ignored while the console or menu is open, so typed keys never
                        // cycle commands.
                        if (player == null || Console.IsVisible() || Menu.IsVisible()) return;

                        // The use button alone still interacts normally; it cycles commands only
                        // while the left bumper is held.
                        if (ZInput.GetButton("JoyLBumper") && ZInput.GetButtonDown("JoyUse"))
                        {
                                Character hover = player.GetHoverCreature();
                                if (hover != null)
                                {
                                        KvasturCompanion comp = hover.GetComponent<KvasturCompanion>();
                                        // The chord responds only when hovering the player's own
                                        // companion.
                                        if (comp != null && comp.IsOwner(player))
                                        {
                                                KvasturCommandMenu.Cycle();
                                                suppressInteractFrame = Time.frameCount;
                                        }
                                }
                        }

                        // The keyboard path needs no hover: it acts when FindOwned finds a
                        // companion for this player's ID.
                        if (WasPressed(Plugin.CommandKey.Value))
                        {
                                KvasturCompanion active = KvasturCompanion.FindOwned(player.GetPlayerID());
                                if (active != null)
                                {
                                        KvasturCommandMenu.Cycle();
                                }
                                else
                                {
                                        // With no owned companion, the selection is cleared
                                        // instead of cycled.
                                        KvasturCommandMenu.Reset();
                                }
                        }
                }

                /// <summary>
                /// Needs the main key to go down this frame while every listed modifier is held.
                /// Extra held keys are not checked, so holding Shift as well still matches a Ctrl+K
                /// shortcut.
                /// </summary>
                private static bool WasPressed(BepInEx.Configuration.KeyboardShortcut shortcut)
                {
                        // A shortcut with no main key turns the keyboard path off.
                        if (shortcut.MainKey == KeyCode.None) return false;
                        if (!Input.GetKeyDown(shortcut.MainKey)) return false;
                        foreach (KeyCode modifier in shortcut.Modifiers)
                        {
                                if (!Input.GetKey(modifier)) return false;
                        }
                        return true;
                }
        }

        /// <summary>
        /// The target is looked up by name in TargetMethod; Prepare returns false, so Harmony skips
        /// the patch, when StoreGui has no Hide method.
        /// </summary>
        [HarmonyPatch]
        public static class KvasturStoreGuiPatch
        {
                private static MethodBase TargetMethod()
                {
                        return AccessTools.Method(typeof(StoreGui), "Hide");
                }

                private static bool Prepare()
                {
                        return TargetMethod() != null;
                }

                [HarmonyPostfix]
                private static void Postfix(StoreGui __instance)
                {
                        if (__instance == null) return;
                        // m_trader is private, so it is read through Harmony's Traverse.
                        Trader trader = Traverse.Create(__instance).Field("m_trader").GetValue<Trader>();
                        if (trader == null) return;
                        KvasturCompanion comp = trader.GetComponent<KvasturCompanion>();
                        // Only companion traders are handled; closing an ordinary trader's store
                        // changes nothing here.
                        if (comp != null)
                        {
                                comp.EndTrading();
                                // The companion's Trader component is switched off until something
                                // enables it again.
                                trader.enabled = false;
                        }
                }

                /// <summary>
                /// Compares against the given companion by reference, so a store open for a
                /// different companion reports false.
                /// </summary>
                public static bool IsKvasturStoreOpen(KvasturCompanion companion)
                {
                        if (companion == null || StoreGui.instance == null) return false;
                        Trader trader = Traverse.Create(StoreGui.instance).Field("m_trader").GetValue<Trader>();
                        return trader != null && trader.GetComponent<KvasturCompanion>() == companion;
                }
        }

        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        public static class KvasturContractPurchaseNamePatch
        {
                [HarmonyPrefix]
                private static void Prefix(StoreGui __instance)
                {
                        if (__instance == null) return;
                        // Errors from the reflection lookups are swallowed; the prefix returns
                        // void, so the purchase itself still runs.
                        try
                        {
                                Trader trader = Traverse.Create(__instance).Field("m_trader").GetValue<Trader>();
                                // Companion stores are skipped; only purchases from other traders
                                // are relabeled.
                                if (trader == null || trader.GetComponent<KvasturCompanion>() != null) return;

                                var selectedItem = Traverse.Create(__instance).Field("m_selectedItem").GetValue<Trader.TradeItem>();
                                if (selectedItem == null || selectedItem.m_prefab == null) return;
                                
                                // Matches the prefab name case-insensitively after removing a
                                // clone suffix and surrounding whitespace.
                                if (selectedItem.m_prefab.gameObject.name.Replace("(Clone)", "").Trim().Equals(Plugin.CONTRACT_PREFAB, StringComparison.OrdinalIgnoreCase))
                                {
                                        // Runs as a prefix so the contract name, description and
                                        // drop prefab are set on the prefab's item data before
                                        // BuySelectedItem uses the selected item.
                                        var itemData = selectedItem.m_prefab.m_itemData;
                                        if (itemData != null && itemData.m_shared != null)
                                        {
                                                itemData.m_shared.m_name = Plugin.CONTRACT_NAME;
                                                itemData.m_shared.m_description = Plugin.CONTRACT_DESC;
                                                itemData.m_dropPrefab = selectedItem.m_prefab.gameObject;
                                        }
                                }
                        }
                        catch { }
                }
        }

        /// <summary>
        /// Used as a tag on config entries; a null field leaves the configuration manager's own
        /// behaviour for that setting.
        /// </summary>
        internal sealed class ConfigurationManagerAttributes
        {
                public bool? Browsable;
                public bool? HideDefaultButton;
                public bool? IsAdvanced;
                public int? Order;
                public string DispName;
                public string Description;
                public string Category;
                public bool? ReadOnly;
        }
}
