/*
 * Checks the rules under the jobs: how the command cycle rebuilds when shops are switched or the
 * broom is gone, the fallback for a missing selection, key modifiers, price fallback and clamping,
 * filtering of the shop lists, ownership, a full inventory, commands while a store is open, and a
 * death seen twice. Tests change live settings with Game.Set, edit prices through
 * EditConfigAndRestart, or change trader prefabs and call game methods by reflection. Each test
 * then reads the logged lines that its actions produce.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace GardaDex.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests : GameTest
    {
        [Fact]
        public void TheCommandCycleFollowsTheShopSwitchesAndStartsOverWhenItsPlaceIsGone()
        {
            // With every shop on, the full cycle has six entries, and the seventh press wraps back
            // to Follow.
            Game.Set("Shop - Black Forest", "EnableBlackForestShop", "true");
            Game.Set("Shop - Meadows", "EnableMeadowsShop", "true");
            DropBroom();
            Assert.Equal(new[] { "[HUD] My Kvastur: Follow", "[HUD] My Kvastur: Retrieve", "[HUD] Black Forest Magic Shop", "[HUD] Meadows Magic Shop",
                "[HUD] Swamp Magic Shop", "[HUD] Kvastur Shop", "[HUD] My Kvastur: Follow" }, PressF4(7));

            // After twelve presses the selection is the sixth entry, Kvastur Shop. With two shops
            // off only four entries remain, and the next press shows Retrieve, the second entry,
            // so the cycle counts from its start and not from Kvastur Shop.
            PressF4(5);
            Game.Set("Shop - Black Forest", "EnableBlackForestShop", "false");
            Game.Set("Shop - Swamp", "EnableSwampShop", "false");
            Assert.Equal(new[] { "[HUD] My Kvastur: Retrieve" }, PressF4(1));

            // Use on Retrieve stores the broom, after which F4 shows nothing. A newly spawned
            // broom starts its cycle at Follow again.
            Game.Use();
            Assert.Empty(PressF4(1));
            DropBroom();
            Assert.Equal(new[] { "[HUD] My Kvastur: Follow" }, PressF4(1));
        }

        [Fact]
        public void AnUnsetOrVanishedSelectionRunsFollow()
        {
            // With no selection yet, Use falls back to Follow.
            DropBroom();
            Assert.Contains("[HUD] My Kvastur will follow you.", Run(Game.Use));

            // Four presses select Kvastur Shop, the fourth entry. Turning off Swamp leaves three
            // entries, so that selection is gone and Use falls back to Follow, which makes a broom
            // that is already following stay.
            PressF4(4);
            Game.Set("Shop - Swamp", "EnableSwampShop", "false");
            Assert.Contains("[HUD] My Kvastur will stay here.", Run(Game.Use));
        }

        [Fact]
        public void TheCommandKeyNeedsItsModifiers()
        {
            DropBroom();
            // Once a modifier is set, F4 alone does nothing, and only F4 with LeftControl cycles.
            Game.Set("Controls", "CommandKey", "F4 + LeftControl");
            Assert.Empty(PressF4(1));
            Assert.Contains("[HUD] My Kvastur: Follow", Run(() => Game.Key(KeyCode.F4, KeyCode.LeftControl)));
        }

        [Fact]
        public void ShopPricesComeFromTheShopsOwnTableElseTheSourceAndNeverGoBelowZero()
        {
            // The trailing newline keeps the Replace from matching a longer value such as
            // "SapPrice = 10".
            EditConfigAndRestart("com.brinolix.my.kvastur.kvasturprices", "SapPrice = 1\n", "SapPrice = -5\n");
            DropBroom();

            PressF4(3);
            List<string> swamp = Run(Game.Use);
            // The Swamp shop uses its own table, so Sap stays at 30 and the contract uses
            // ContractPrice.
            Assert.Contains("[Store]   1. Sap x1 - 30 coins", swamp);
            Assert.Contains("[Store]   4. My Kvastur x1 - 1000 coins", swamp);
            Game.Close();

            Game.Set("General", "ContractPrice", "-50");
            PressF4(1);
            List<string> kvastur = Run(Game.Use);
            // In the Kvastur Shop, both the negative ContractPrice and the edited Sap price of -5
            // show as 0.
            Assert.Contains("[Store]   1. My Kvastur x1 - 0 coins", kvastur);
            Assert.Contains("[Store]   2. Sap x1 - 0 coins", kvastur);
        }

        [Fact]
        public void ShopListsDropDuplicatesKeepPocketUpgradesAndKeepTheContractFromHaldorAndHildir()
        {
            // A second Bog Witch and extra Haldor entries (a contract, an entry with an
            // inventory-slot tooltip and an entry with no prefab) must leave the Black Forest and
            // Swamp lists exactly as before.
            Object.Instantiate(ZNetScene.instance.GetPrefab("BogWitch"), new Vector3(50f, 0f, 50f), Quaternion.identity);
            Trader.TradeItem contract = new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab(Contract).GetComponent<ItemDrop>(), m_price = 5 };
            List<Trader.TradeItem> haldor = ZNetScene.instance.GetPrefab("Haldor").GetComponent<Trader>().m_items;
            haldor.Add(contract);
            haldor.Add(new Trader.TradeItem { m_name = "$pocket_again", m_tooltip = "$hud_extrainvslot1" });
            haldor.Add(new Trader.TradeItem { m_name = "$no_prefab" });
            ZNetScene.instance.GetPrefab("Hildir").GetComponent<Trader>().m_items.Add(contract);
            Game.Set("Shop - Black Forest", "EnableBlackForestShop", "true");
            Game.Set("Shop - Meadows", "EnableMeadowsShop", "true");
            DropBroom();

            PressF4(3);
            Assert.Equal(new[] { "Travel Belt", "Forest Lantern", "Forge Hammer", "Wider Pockets", "Deeper Pockets" }, StoreItems(Run(Game.Use)));
            Game.Close();
            PressF4(1);
            // The contract added to Hildir must not appear in the Meadows list.
            Assert.DoesNotContain("My Kvastur", StoreItems(Run(Game.Use)));
            Game.Close();
            PressF4(1);
            Assert.Equal(new[] { "Sap", "Witch Brew", "Swamp Charm", "My Kvastur" }, StoreItems(Run(Game.Use)));
        }

        [Fact]
        public void AnotherPlayerCannotCommandTheBroomButMaySpawnTheirOwn()
        {
            // The broom belongs to the first player, so the second player's Use shows only the
            // ownership message and no effect.
            DropBroom();
            Game.SwitchPlayer("Other");
            List<string> used = Run(Game.Use);
            Assert.Contains("[HUD] This Kvastur does not belong to you.", used);
            Assert.DoesNotContain(used, l => l.StartsWith("[Effect]"));
            // The controller combo gives only that same message, and F4 shows nothing, since this
            // player owns no broom.
            Assert.Equal(new[] { "[HUD] This Kvastur does not belong to you." }, Run(Game.Pad).Where(l => l.StartsWith("[HUD]")));
            Assert.Empty(PressF4(1));

            // A contract dropped by the new player spawns a second broom that this player owns and
            // can command.
            Game.Give(Contract, 1);
            Game.Drop(Contract);
            Assert.Equal(2, Object.FindObjectsOfType<Humanoid>().Count(h => h.name == "GardaDex(Clone)"));
            Assert.Equal(new[] { "[HUD] My Kvastur: Follow" }, PressF4(1));
        }

        [Fact]
        public void RetrieveWithAFullInventoryKeepsTheBroom()
        {
            DropBroom();
            PressF4(2);
            // Five thousand leather scraps fill the inventory, so Retrieve fails, the broom stays
            // in the world and no contract is added.
            Game.Give("LeatherScraps", 5000);
            Assert.Contains("[HUD] Your inventory is full.", Run(Game.Use));
            Assert.NotNull(Broom);
            Assert.Equal(0, Count(Contract));
        }

        [Fact]
        public void NoCommandRunsWhileAStoreIsOpen()
        {
            // Four presses select Kvastur Shop, and the first Use opens its store. While that
            // store is open, a second Use runs nothing, opens no store and shows no effect.
            DropBroom();
            PressF4(4);
            Game.Use();
            List<string> again = Run(Game.Use);
            Assert.DoesNotContain(again, l => l.Contains("Kvastur command executed") || l.StartsWith("[Store]") || l.StartsWith("[Effect]"));
        }

        [Fact]
        public void ADeathSeenTwiceIsHandledOnce()
        {
            DropBroom();
            // Calling the non-public OnDeath twice by reflection, then waiting briefly, must still
            // produce one HUD message and one log line.
            MethodInfo onDeath = typeof(Character).GetMethod("OnDeath", BindingFlags.Instance | BindingFlags.NonPublic);
            Character broom = Broom.GetComponent<Character>();
            List<string> seen = Run(() =>
            {
                onDeath.Invoke(broom, null);
                onDeath.Invoke(broom, null);
                Game.Wait(0.1f);
            });
            Assert.Single(seen, l => l.StartsWith("[HUD] Your Kvastur was destroyed"));
            Assert.Single(seen, l => l == "[Info] Kvastur companion died; magical ownership cleared.");
        }
    }
}
