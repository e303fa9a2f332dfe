/*
 * Drives a scripted world through command strings and checks what it prints, what each chest holds
 * and the saved settings. The commands place chests at coordinates with item stacks, open and
 * close the chest screen, click buttons by caption, hold keys, give or move items, and print a UI
 * subtree with "ui". Each test makes its own World inside a using, so it is disposed at the end.
 * Tests that need unloading pass config text that enables the Unload section.
 */
using System.Linq;
using SmartContainers;
using Xunit;

namespace Tests
{
    public class ChestScreenTests
    {
        /// <summary>
        /// Path of the merge dialog under the screen's root; "ui" with it prints the dialog's tree,
        /// or reports that it is hidden.
        /// </summary>
        const string Dialog = "root/mrgToGroupDialog";

        [Fact]
        public void CreateGroupButtonRegistersAGroupThatRoutingUses()
        {
            using var world = new World();
            // Chest G holds two resin and one feathers, so ☼ registers a group of 2 distinct
            // items, not 3 stacks.
            var printed = world.Run("chest G 5 5 resin*2 feathers", "open G", "click ☼");

            Assert.Contains("[HUD Center] Registered new group of 2 items.", printed);
            Assert.Contains("[Effect] vfx_skill_levelup shown at (5, 0, 5)", printed);
            // The group key starts with "userGroup" and its setting lists the item names in the
            // order the chest held them.
            var group = ItemGroups.Groups.Keys.Single(k => k.StartsWith("userGroup"));
            Assert.Equal("resin,feathers", world.Setting("ItemGroup", group));

            // With G gone, feathers moved into Z land in Y, the chest already holding resin from
            // the same group.
            world.Run("destroy G", "chest Y 2 2 resin", "chest Z 1 1", "open Z", "give feathers", "move feathers");
            Assert.Equal("resin*1 feathers*1", world.Contents("Y"));

            // A chest with one distinct item makes no group.
            printed = world.Run("chest W 3 3 flint*3", "open W", "click ☼");
            Assert.DoesNotContain("[HUD", printed);
            Assert.Single(ItemGroups.Groups.Keys, k => k.StartsWith("userGroup"));

            // A second group made within the same second gets a key of its own.
            world.Run("chest L 4 4 leather_scraps bone_fragments", "open L", "click ☼");
            // Underscores are dropped from the stored names: leather_scraps is saved as
            // leatherscraps.
            Assert.Equal("leatherscraps,bonefragments", world.Setting("ItemGroup", ItemGroups.Groups.Keys.Single(k => k.StartsWith("userGroup") && k != group)));
        }

        [Fact]
        public void MergeDialogExtendsMergesAndSavesTheGroups()
        {
            using var world = new World();
            // Copper ore and tin ore belong to the ore group and stone to rock, while resin is in
            // no group; grouped items show red and free ones green.
            var printed = world.Run("chest M 2 2 copper_ore tin_ore stone resin", "open M", "click ☼", "ui " + Dialog);
            Assert.Contains("Name \"Items from 2 different groups are already presented in this container.\"", printed);
            Assert.Contains("Items in the container: <color=red>copperore</color>,<color=red>tinore</color>,<color=red>stone</color>,<color=green>resin</color>.", printed);
            Assert.Contains("<color=yellow>rock</color>: [<color=red>stone</color>, flint, obsidian]", printed);
            // Without Unload enabled, no unload warning appears.
            Assert.DoesNotContain("'Unloading' filtering", printed);
            Assert.Contains("Selector\n        Text \"--new Group--\"", printed);

            printed = world.Run("click Selector", "ui " + Dialog + "/win_bkg/SelectorDlg/Recipes/ListRoot");
            // The selector lists a new group first, then ore and rock, the two groups the chest's
            // items overlap.
            Assert.Contains("name \"--new Group--\"\n  RecipeElement(Clone)\n    name \"ore\"\n  RecipeElement(Clone)\n    name \"rock\"", printed);

            printed = world.Run("click ore", "click Extend", "ui " + Dialog);
            Assert.Contains("[HUD Center] Added 1 new items to existing group.", printed);
            Assert.Contains(Dialog + " is hidden", printed);
            // Extend appends only resin, the 1 item ore lacked, and closes the dialog.
            Assert.Equal("copperore,flametalore,ironore,silverore,tinore,ironscrap,blackmetalscrap,resin", world.Setting("ItemGroup", "ore"));

            world.Run("chest N 3 3 stone flint amber", "open N", "click ☼", "click Selector", "click rock", "click Extend&Merge");
            // Amber leaves valuables when it is merged into rock.
            Assert.Equal("stone,flint,obsidian,amber", world.Setting("ItemGroup", "rock"));
            Assert.Equal("ruby,coins,amberpearl", world.Setting("ItemGroup", "valuables"));

            printed = world.Run("chest P 4 4 wood ruby", "open P", "click ☼", "click Merge All");
            // Merge All joins wood's group and valuables into one new group of 8 items and empties
            // both old settings.
            Assert.Contains("[HUD Center] Registered new group of 8 items.", printed);
            Assert.Equal("", world.Setting("ItemGroup", "wood"));
            Assert.Equal("", world.Setting("ItemGroup", "valuables"));
        }

        [Fact]
        public void OneOverlappingGroupIsPreselectedAndUnloadGroupsAreWarnedOf()
        {
            using var world = new World("[Unload]\nenabled = true\n");
            var printed = world.Run("chest M 2 2 copper_ore tin_ore resin", "open M", "click ☼", "ui " + Dialog);
            // Only ore overlaps here, so the selector starts on ore.
            Assert.Contains("Name \"copper ore,tin ore are already members of an existing group of 7 items. \"", printed);
            Assert.Contains("! Please note that groups [ore] are used for 'Unloading' filtering.", printed);
            Assert.Contains("Selector\n        Text \"ore\"", printed);

            printed = world.Run("close", "chest A 3 3 copper_ore tin_ore", "open A", "click ☼", "ui " + Dialog);
            // When every item is already in one group, the dialog stays hidden and only a message
            // shows.
            Assert.Contains("[HUD Center] Group ore already contains these items", printed);
            Assert.Contains(Dialog + " is hidden", printed);
        }

        [Fact]
        public void CreateGroupButtonWithModifiersFillsTheUnloadLists()
        {
            using var world = new World("[Unload]\nenabled = true\n");
            // Shift+click fills the unload items list; a held gamepad trigger fills the skip list
            // instead.
            var printed = world.Run("chest M 2 2 wood finewood", "open M", "hold LeftShift", "click ☼", "release", "hold JoyLTrigger", "click ☼");

            Assert.Contains("[HUD Center] Added 2 items to unload-items filter", printed);
            Assert.Contains("[HUD Center] Added 2 items to unload-skip-items list", printed);
            Assert.Equal("wood,finewood", world.Setting("Unload", "itemsList"));
            Assert.Equal("wood,finewood", world.Setting("Unload", "itemsSkipList"));
        }

        [Fact]
        public void UnloadAllMovesEligibleItemsIntoNearbyChests()
        {
            using var world = new World("[Unload]\nenabled = true\nitemsList = arrowwood\nitemsSkipList = resin\ngroupsList = ore,cookedMeat\n");
            var printed = world.Run("chest A 1 1", "chest B 3 3 copper_ore arrow_wood:Ammo:100 fish_cooked:Consumable:10", "chest T 3 4 trophy_boar:Trophie", "chest R 3 5 resin", "open A",
                "give copper_ore*10 tin_ore*3 trophy_deer:Trophie*2 resin*4 mead_minor:Consumable:10*2 flint arrow_wood:Ammo:100*20! trophy_eikthyr:Trophie:1 fish_cooked:Consumable:10*2",
                "click ⇓⇓⇓");

            // The whole unload plays a single loot sound.
            Assert.Single(printed.Split('\n'), l => l.StartsWith("[Effect] sfx_lootspawn"));
            // B gains 10 copper ore and 2 cooked fish, and takes all 3 tin ore; the arrow stack
            // marked ! stays with the player.
            Assert.Equal("copper_ore*11 arrow_wood*1 fish_cooked*3 tin_ore*3", world.Contents("B"));
            Assert.Equal("trophy_boar*1 trophy_deer*2", world.Contents("T"));
            // Skip-listed, not eligible, taken by no chest, equipped, and single items stay.
            Assert.Equal("resin*1", world.Contents("R"));
            Assert.Contains("player: resin*4 mead_minor*2 flint*1 arrow_wood*20! trophy_eikthyr*1\n", world.Run("show"));
        }

        [Fact]
        public void ClosingTheScreenHidesTheMergeDialog()
        {
            using var world = new World();
            world.Run("chest M 2 2 copper_ore stone", "open M", "click ☼");
            Assert.DoesNotContain("hidden", world.Run("ui " + Dialog));
            // Closing the screen hides the dialog as well.
            Assert.Contains(Dialog + " is hidden", world.Run("close", "ui " + Dialog));
        }
    }
}
