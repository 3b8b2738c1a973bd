/*
 * Plays each feature of the mod end to end: loading and config defaults, item registration, buying
 * the contract, spawning an owned broom, the F4 command cycle, following, patrolling, retrieval,
 * the magic shops, death, repair, Japanese text and hover text. Every test starts from the fresh
 * game and folder that GameTest builds. It drives the game with the host's input calls and reads
 * the results mainly from the text lines the host logs, which Run slices per action. Live setting
 * changes go through Game.Set and are expected to take effect without a restart, while price-table
 * edits go through EditConfigAndRestart.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GardaDex.Tests
{
    /// <summary>One test for each job of the mod, played through the host as a person would.</summary>
    public class JobTests : GameTest
    {
        /// <summary>
        /// Counts only methods whose patch info still lists at least one owner, so a method whose
        /// patches were all removed adds nothing to the total.
        /// </summary>
        private static int LivePatches()
        {
            return Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0);
        }

        [Fact]
        public void LoadingRunsFivePluginsWithTheirDefaultsAndQuittingRemovesThePatches()
        {
            // Each plugin logs one "Loading [" line, so five such lines means five plugins ran,
            // and the mod's own is expected to load first.
            List<string> loading = Game.Lines.Where(l => l.StartsWith("[Info] Loading [")).ToList();
            Assert.Equal(5, loading.Count);
            Assert.Equal("[Info] Loading [GardaDex 1.0.8]", loading[0]);
            Assert.Contains("[Info] GardaDex 1.0.8 loaded.", Game.Lines);
            // The loaded plugins together are expected to leave ten patched methods; Quit must
            // bring this back to zero at the end of the test.
            Assert.Equal(10, LivePatches());

            // Loading writes one .cfg per plugin with its default values, so five files are
            // expected, and the main file holds the General, AI, shop and Controls settings
            // checked below.
            string config = Path.Combine(Folder, "BepInEx", "config");
            Assert.Equal(5, Directory.GetFiles(config, "*.cfg").Length);
            string main = File.ReadAllText(Path.Combine(config, "com.brinolix.my.kvastur.cfg"));
            foreach (string setting in new[] { "ContractPrice = 1000", "PatrolRadius = 10", "ReturnDistance = 20", "EnableBlackForestShop = false",
                "EnableMeadowsShop = false", "EnableSwampShop = true", "CommandKey = F4" })
            {
                Assert.Contains(setting, main);
            }

            // Each price table has its own defaults for the same item: Wider Pockets costs 1000 in
            // the Haldor table but 1 in the Bog Witch table.
            Assert.Contains("SapPrice = 1", File.ReadAllText(Path.Combine(config, "com.brinolix.my.kvastur.kvasturprices.cfg")));
            Assert.Contains("WiderPocketsPrice = 1000", File.ReadAllText(Path.Combine(config, "com.brinolix.my.kvastur.haldorprices.cfg")));
            Assert.Contains("MeadowDressPrice = 350", File.ReadAllText(Path.Combine(config, "com.brinolix.my.kvastur.hildirprices.cfg")));
            Assert.Contains("WiderPocketsPrice = 1", File.ReadAllText(Path.Combine(config, "com.brinolix.my.kvastur.bogwitchprices.cfg")));

            // Quit runs before the patch count is checked, because unpatching is expected to
            // happen on quitting.
            Game.Quit();
            Assert.Equal(0, LivePatches());
        }

        [Fact]
        public void RegistrationAddsTheBroomContractBrokenBroomAndRecipeAndLeavesTheBaseItemsAlone()
        {
            // Each registration step is expected to log its own line; Contains with a predicate
            // matches a fragment anywhere in a line.
            foreach (string logged in new[] { "Registered custom Kvastur prefab 'GardaDex'", "Kvastur contract registered.", "Broken broom item registered.",
                "Kvastur repair recipe registered: True", "Configured My Kvastur death drop" })
            {
                Assert.Contains(Game.Lines, l => l.Contains(logged));
            }

            // The base Kvastur prefab must keep its single trophy drop, its forest-monster faction
            // and no companion component, so the mod's changes are confined to its own "GardaDex"
            // prefab.
            GameObject vanilla = ZNetScene.instance.GetPrefab("BogWitchKvastur");
            Assert.Equal("TrophyKvastur", vanilla.GetComponent<CharacterDrop>().m_drops.Single().m_prefab.name);
            Assert.Equal(Character.Faction.ForestMonsters, vanilla.GetComponent<Humanoid>().m_faction);
            Assert.Null(vanilla.GetComponent("KvasturCompanion"));
            ItemDrop.ItemData trophy = ObjectDB.instance.GetItemPrefab("TrophyKvastur").GetComponent<ItemDrop>().m_itemData;
            Assert.Equal("Kvastur Trophy", trophy.m_shared.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.Trophy, trophy.m_shared.m_itemType);
        }

        [Fact]
        public void TheBogWitchSellsTheContractAtContractPrice()
        {
            // The player starts near the Bog Witch, so Use opens her store, and the contract sits
            // third at the default price of 1000.
            List<string> store = Run(Game.Use);
            Assert.Contains("[Store]   3. My Kvastur x1 - 1000 coins", store);

            Assert.Contains("[Say] Bog Witch: A fine choice.", Run(() => Game.Buy(3)));
            // Buying at 1000 leaves 4000 coins, so the player starts with 5000.
            Assert.Equal(4000, Count("Coins"));
            Assert.Equal(1, Count(Contract));
        }

        [Fact]
        public void ChangingContractPriceWhileRunningRepricesHerLiveList()
        {
            // The price is read when the store opens, so the reopened store shows 1500 without a
            // restart.
            Game.Set("General", "ContractPrice", "1500");
            Assert.Contains("[Store]   3. My Kvastur x1 - 1500 coins", Run(Game.Use));
            Game.Close();

            // A negative price is shown as 0 coins.
            Game.Set("General", "ContractPrice", "-50");
            Assert.Contains("[Store]   3. My Kvastur x1 - 0 coins", Run(Game.Use));
        }

        [Fact]
        public void ADroppedContractBecomesAnOwnedBroomAtHomeAndASecondStaysASpare()
        {
            // The broom spawns one unit in front of the drop spot at z = 1, and its ZDO records a
            // nonzero owner and that spot as home.
            DropBroom();
            List<string> look = Run(Game.Look);
            Assert.Equal("GardaDex(Clone) at (-20.00, 0.00, 1.00)", look[0]);
            Assert.Contains(look, l => l.StartsWith("  GardaDex_Owner = ") && !l.EndsWith(" 0"));
            Assert.Contains("  GardaDex_HomeX = -20", look);
            Assert.Equal(0, Count(Contract));

            // A second contract dropped by the same owner stays on the ground as an item, and
            // exactly one broom exists afterwards.
            Game.Give(Contract, 1);
            Assert.Contains("[HUD] You already have a magical Kvastur. This broom remains as a spare.", Run(() => Game.Drop(Contract)));
            Assert.Single(Object.FindObjectsOfType<Humanoid>(), h => h.name == "GardaDex(Clone)");
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.name == "GardaDexContract(Clone)");
        }

        [Fact]
        public void F4AndTheControllerComboCycleTheCommands()
        {
            // Before any broom exists, F4 shows nothing.
            Assert.DoesNotContain(PressF4(1), l => l.StartsWith("[HUD]"));
            DropBroom();
            // With only the Swamp shop enabled by default, the cycle has four entries, and the
            // fifth press wraps back to Follow.
            Assert.Equal(new[] { "[HUD] My Kvastur: Follow", "[HUD] My Kvastur: Retrieve", "[HUD] Swamp Magic Shop", "[HUD] Kvastur Shop", "[HUD] My Kvastur: Follow" }, PressF4(5));

            // Enabling Meadows mid-cycle inserts its shop right after Retrieve, so the next press
            // after Retrieve goes to the new entry.
            Game.Set("Shop - Meadows", "EnableMeadowsShop", "true");
            Assert.Equal(new[] { "[HUD] My Kvastur: Retrieve", "[HUD] Meadows Magic Shop" }, PressF4(2));

            // The controller combo advances the selection one step, from Meadows to Swamp, like F4
            // does, but it neither runs the command nor opens a store.
            List<string> pad = Run(Game.Pad);
            Assert.Contains("[HUD] Swamp Magic Shop", pad);
            Assert.DoesNotContain(pad, l => l.Contains("Kvastur command executed") || l.StartsWith("[Store]"));
        }

        [Fact]
        public void UsingTheBroomRunsTheSelectedCommandWithASilentPetEffect()
        {
            // Nothing has been selected yet, so Use runs Follow, which shows the pet effect and
            // plays no sound.
            DropBroom();
            List<string> used = Run(Game.Use);
            Assert.Contains(used, l => l.StartsWith("[Effect] vfx_boar_love"));
            Assert.DoesNotContain(used, l => l.StartsWith("[Sound]"));
            Assert.Contains("[HUD] My Kvastur will follow you.", used);
        }

        [Fact]
        public void AFollowingBroomWalksAfterItsOwnerAndStayMakesItsSpotHome()
        {
            // After Follow, the broom must catch up to within 3.5 units of the player's new spot
            // in ten seconds.
            DropBroom();
            Game.Use();
            Game.Goto(40f, 0f);
            Game.Wait(10f);
            Assert.InRange(Distance(Broom, new Vector3(40f, 0f, 0f)), 0f, 3.5f);

            // Follow is still selected, so a second Use switches the broom to stay, storing false
            // in the ZDO and making its current x the new home.
            Assert.Contains("[HUD] My Kvastur will stay here.", Run(Game.Use));
            ZDO zdo = Broom.GetComponent<ZNetView>().GetZDO();
            Assert.False(zdo.GetBool("GardaDex_Follow"));
            Assert.Equal(Broom.transform.position.x, zdo.GetFloat("GardaDex_HomeX"));
        }

        [Fact]
        public void AStayingBroomPatrolsNearHomeRunsBackAndStandsStillWhileTrading()
        {
            // The broom takes forty one-second samples of its distance from home. A maximum
            // between 1 and 10.5 shows that it wandered and stayed within the default PatrolRadius
            // of 10 plus slack.
            DropBroom();
            Vector3 home = new Vector3(-20f, 0f, 1f);
            List<float> patrol = new List<float>();
            for (int i = 0; i < 40; i++)
            {
                Game.Wait(1f);
                patrol.Add(Distance(Broom, home));
            }

            Assert.InRange(patrol.Max(), 1f, 10.5f);

            // With ReturnDistance lowered to 3, it gets three seconds to come back and must then
            // stay within 4 units for twenty seconds.
            Game.Set("AI", "ReturnDistance", "3");
            Game.Wait(3f);
            for (int i = 0; i < 40; i++)
            {
                Game.Wait(0.5f);
                Assert.InRange(Distance(Broom, home), 0f, 4f);
            }

            // A home saved by another client, as its StayHere does, is the one the broom returns to.
            Vector3 moved = new Vector3(-30f, 0f, 1f);
            // Writing HomeX straight into the ZDO stands for a change made elsewhere; the broom
            // must go to the new home within ten seconds.
            Broom.GetComponent<ZNetView>().GetZDO().Set("GardaDex_HomeX", moved.x);
            Game.Wait(10f);
            Assert.InRange(Distance(Broom, moved), 0f, 4f);

            // Three presses select the Swamp shop (Follow, Retrieve, Swamp), and while that store
            // is open the broom's position must not change at all.
            Game.Goto(Broom.transform.position.x, Broom.transform.position.z);
            PressF4(3);
            Game.Use();
            Vector3 trading = Broom.transform.position;
            Game.Wait(10f);
            Assert.Equal(trading, Broom.transform.position);
        }

        [Fact]
        public void RetrieveStoresTheBroomAsAContract()
        {
            // Two presses select Retrieve, which removes the broom from the world and puts one
            // contract into the inventory.
            DropBroom();
            PressF4(2);
            Assert.Contains("[HUD] The Kvastur was stored in your inventory.", Run(Game.Use));
            Assert.Null(Broom);
            Assert.Equal(1, Count(Contract));
        }

        [Fact]
        public void EachMagicShopSellsItsTradersStockSilentlyAndTheBroomMovesAgainAfterClosing()
        {
            // With all three shops on, the cycle is Follow, Retrieve, Black Forest, Meadows,
            // Swamp, Kvastur Shop. The first shop needs three presses and each later one needs one
            // more press.
            Game.Set("Shop - Black Forest", "EnableBlackForestShop", "true");
            Game.Set("Shop - Meadows", "EnableMeadowsShop", "true");
            DropBroom();
            var shops = new (int presses, string title, string[] items)[]
            {
                (3, "Black Forest Magic Shop", new[] { "Travel Belt", "Forest Lantern", "Forge Hammer", "Wider Pockets", "Deeper Pockets" }),
                (1, "Meadows Magic Shop", new[] { "Meadow Dress", "Straw Hat", "Party Rocket" }),
                (1, "Swamp Magic Shop", new[] { "Sap", "Witch Brew", "Swamp Charm", "My Kvastur" })
            };
            foreach ((int presses, string title, string[] items) in shops)
            {
                PressF4(presses);
                List<string> store = Run(Game.Use);
                Assert.Contains("[Store] " + title, store);
                Assert.Equal(items, StoreItems(store));

                int coins = Count("Coins");
                // Buying the second item shows the pet effect, shows no trader speech and plays no
                // sound, and it costs coins.
                List<string> bought = Run(() => Game.Buy(2));
                Assert.Contains(bought, l => l.StartsWith("[Effect] vfx_boar_love"));
                Assert.DoesNotContain(bought, l => l.StartsWith("[Say]") || l.StartsWith("[Sound]"));
                Assert.True(Count("Coins") < coins);
                Game.Close();
            }

            // One more press after Swamp reaches the Kvastur Shop, whose 38 items start with the
            // contract.
            PressF4(1);
            List<string> kvastur = StoreItems(Run(Game.Use));
            Assert.Equal(38, kvastur.Count);
            Assert.Equal("My Kvastur", kvastur[0]);
            Assert.Contains("Mead Troll Pheromones", kvastur);

            // Once the store is closed, the broom resumes moving within thirty seconds.
            Vector3 trading = Broom.transform.position;
            Game.Close();
            Game.Wait(30f);
            Assert.NotEqual(trading, Broom.transform.position);
        }

        [Fact]
        public void AnEditedPriceTableIsUsedAfterARestart()
        {
            // The Swamp shop reads the Bog Witch price table, so after a restart, editing its
            // SapPrice from 30 to 7 shows Sap at 7.
            EditConfigAndRestart("com.brinolix.my.kvastur.bogwitchprices", "SapPrice = 30", "SapPrice = 7");
            DropBroom();
            PressF4(3);
            Assert.Contains("[Store]   1. Sap x1 - 7 coins", Run(Game.Use));
        }

        [Fact]
        public void AKilledBroomLeavesOneOrdinaryBroomAndNoBroomToCommand()
        {
            // A kill shows the loss message and produces exactly one world-drop line, which can be
            // picked up as an Ordinary Broom. After that, F4 has no broom to command.
            DropBroom();
            List<string> death = Run(Game.Kill);
            Assert.Contains("[HUD] Your Kvastur was destroyed and its magic was lost. Use a spare broom to make a new contract.", death);
            Assert.Single(death, l => l.StartsWith("[World]"));
            Assert.Contains("Picked up Ordinary Broom x1.", Run(Game.Pickup));
            Assert.DoesNotContain(PressF4(1), l => l.StartsWith("[HUD]"));
        }

        [Fact]
        public void RepairTurnsTheBrokenBroomAndMaterialsIntoAContract()
        {
            // After a death and pickup, the player holds the broken broom that the repair recipe
            // needs.
            DropBroom();
            Game.Kill();
            Game.Pickup();
            // Without materials, the recipe lists what is missing and makes no contract.
            Assert.Contains("[HUD] You need 1 MeadEitrMinor, 10 LeatherScraps, 10 FineWood.", Run(() => Game.Craft("GardaDex_Repair")));
            Assert.Equal(0, Count(Contract));
            Game.Give("MeadEitrMinor", 1);
            Game.Give("LeatherScraps", 10);
            Game.Give("FineWood", 10);

            // Crafting uses up the broken broom and all three materials, and it yields one
            // contract.
            Assert.Contains("Crafted My Kvastur x1.", Run(() => Game.Craft("GardaDex_Repair")));
            Assert.Equal(1, Count(Contract));
            Assert.Equal(0, Count("GardaDex_BrokenBroom") + Count("MeadEitrMinor") + Count("LeatherScraps") + Count("FineWood"));
        }

        [Fact]
        public void JapaneseShowsTheMessagesInJapanese()
        {
            // Restarting with Japanese changes the HUD text of the command cycle.
            Restart("Japanese");
            DropBroom();
            Assert.Contains("[HUD] ボグウィッチのほうき：追従", PressF4(1));
        }

        [Fact]
        public void LookingAtTheBroomShowsItsHoverText()
        {
            DropBroom();
            List<string> look = Run(Game.Look);
            // The second line of Look holds the broom's display name and the trade prompt.
            Assert.Equal("  My Kvastur\n  [E] Trade", look[1]);
        }
    }
}
