/*
 * Drives ctrl-click moves through World commands and checks which chest each moved stack lands in.
 * Each test builds chests at coordinates, gives items to the player, opens one chest and issues
 * move commands. It then reads chest contents back from the show output.
 */
using SmartContainers;
using Xunit;

namespace Tests
{
    public class RoutingTests
    {
        [Fact]
        public void CtrlClickRoutesToANearbyChestWithTheSameItem()
        {
            using var world = new World();
            // B at (3, 3) and C at (30, 30) both hold copper ore, but only B receives it.
            var printed = world.Run("chest A 1 1 resin", "chest B 3 3 copper_ore*5 resin", "chest C 30 30 copper_ore",
                "give copper_ore*20 flint resin*2", "open A", "move copper_ore", "move flint", "move resin");

            Assert.Contains("[Console] copper ore routed because target container has same item", printed);
            Assert.Contains("[HUD TopLeft] <copper_ore> copper ore Routed to another Chest x20", printed);
            Assert.Contains("[Effect] vfx_skill_levelup shown at (3, 0, 3)", printed);
            Assert.Contains("[Effect] sfx_lootspawn(Clone) played at (0, 1, 0)", printed);
            // B's five copper ore plus the twenty moved make 25, and C keeps its one.
            Assert.Equal("copper_ore*25 resin*1", world.Contents("B"));
            Assert.Equal("copper_ore*1", world.Contents("C"));
            // No nearby chest holds flint, and the open chest already holds resin: the game's move stands.
            Assert.Equal("resin*3 flint*1", world.Contents("A"));
            // Every given item left the player, whether it was routed or not.
            Assert.Empty(Player.m_localPlayer.GetInventory().m_inventory);
        }

        [Fact]
        public void GroupingRoutesByUserGroupSystemGroupPrefixPostfixAndItemType()
        {
            // onlyStackableItems is turned off so tools can route, and myGroup ties resin to the
            // antler pickaxe.
            using var world = new World("[General]\nonlyStackableItems = false\n[ItemGroup]\nmyGroup = resin,pickaxe_antler\n");
            world.Run("chest L 2 2 axe_bronze:Tool:1", "chest U 2 3 resin", "chest O 2 4 copper_ore", "chest T 2 5 trophy_deer:Trophie",
                "chest S 2 6 carrot_seeds", "chest X 1 1", "open X",
                "give pickaxe_antler:Tool:1 hammer:Tool:1 tin_ore trophy_boar:Trophie turnip_seeds");
            foreach (var item in new[] { "pickaxe_antler", "hammer", "tin_ore", "trophy_boar", "turnip_seeds" })
            {
                world.Run("move " + item);
            }

            // The user group wins over the item type, though the Tool chest L comes first.
            Assert.Equal("resin*1 pickaxe_antler*1", world.Contents("U"));
            Assert.Equal("axe_bronze*1 hammer*1", world.Contents("L"));
            // Tin ore, the boar trophy and the turnip seeds each join the chest that holds a
            // related item: copper ore, the deer trophy and the carrot seeds.
            Assert.Equal("copper_ore*1 tin_ore*1", world.Contents("O"));
            Assert.Equal("trophy_deer*1 trophy_boar*1", world.Contents("T"));
            Assert.Equal("carrot_seeds*1 turnip_seeds*1", world.Contents("S"));

            // With the modifier set to LeftControl + LeftShift, iron ore moved without LeftShift
            // gets no grouping and stays in X. Silver ore moved with it held joins the ores in O.
            world.Run("set Grouping groupingKeyModifier LeftControl + LeftShift", "give iron_ore silver_ore", "move iron_ore", "hold LeftShift", "move silver_ore");
            Assert.Equal("iron_ore*1", world.Contents("X"));
            Assert.Equal("copper_ore*1 tin_ore*1 silver_ore*1", world.Contents("O"));
        }

        [Fact]
        public void OnlyStackableItemsAndOnlyWhereTheWholeStackFits()
        {
            using var world = new World();
            // Under the default onlyStackableItems, the axe is not routed even though B holds one.
            world.Run("chest A 1 1", "chest B 3 3 axe_bronze:Tool:1 copper_ore*440", "open A", "give axe_bronze:Tool:1 copper_ore*50",
                "move axe_bronze", "move copper_ore");

            // B has room for ten more copper ore only, so the stack of fifty stays whole in the open chest.
            Assert.Equal("axe_bronze*1 copper_ore*50", world.Contents("A"));
        }

        [Fact]
        public void ChestsOpenedByOthersFollowTheConcurrencyOption()
        {
            using var world = new World();
            world.Run("chest A 1 1", "chest B 2 2 copper_ore", "chest C 3 3 copper_ore", "inuse B", "open A");

            // Under the default option, B is passed over because it is open elsewhere, so C gets
            // the two: 1 + 2 = 3.
            world.Run("give copper_ore*2", "move copper_ore");
            Assert.Equal("copper_ore*3", world.Contents("C"));

            // None ignores the other user, so B takes the stack: 1 + 2 = 3.
            world.Run("set General concurrentChestModificationWorkaround None", "give copper_ore*2", "move copper_ore");
            Assert.Equal("copper_ore*3", world.Contents("B"));

            // This option cancels routing while B is open elsewhere, so the two ore stay in A.
            world.Run("set General concurrentChestModificationWorkaround BlockIfOtherContainersAreOpened", "give copper_ore*2", "move copper_ore");
            Assert.Equal("copper_ore*2", world.Contents("A"));
        }
    }
}
