/*
 * Checks the plugin's start-up and its chest tracking through World, which builds a fresh host for
 * each test and disposes it afterwards. The first test starts once with no settings file and once
 * with the plugin disabled. The second builds, destroys, unloads and reloads chests, reading
 * ContainersTracker.containerList after each step.
 */
using System.IO;
using System.Linq;
using SmartContainers;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void StartLoadsThePluginWritesItsSettingsAndPatchesTheGame()
        {
            using (var world = new World())
            {
                Assert.Matches(@"Loading \[.+ 1\.6\.0\]", world.Log);
                var settings = File.ReadAllText(world.ConfigFile);
                foreach (var section in new[] { "General", "Grouping", "PrefixedItemGroups", "PostfixedItemGroups", "ItemGroup", "Unload" })
                {
                    Assert.Contains($"[{section}]", settings);
                }
                // PatchedMethods sorts by name, so this expected list is alphabetical.
                Assert.Equal(new[] { "Container.Awake", "Container.OnDestroyed", "Game.Start", "Inventory.MoveItemToThis", "InventoryGui.Hide", "InventoryGui.Show", "Player.UpdateTeleport" }, World.PatchedMethods());
                // Only B is opened and nothing is moved, so the given tin ore leaves B's five
                // copper ore alone.
                world.Run("chest B 3 3 copper_ore*5", "give tin_ore", "open B");
                Assert.Equal("copper_ore*5", world.Contents("B"));
            }

            // Disabled, the plugin still writes defaults for the other sections but parses no
            // groups and patches nothing.
            using (var world = new World("[General]\nenabled = false\n"))
            {
                Assert.Equal("false", world.Setting("General", "enabled"));
                Assert.Equal("valuables,ore,wood,mushrooms", world.Setting("Unload", "groupsList"));
                Assert.DoesNotContain("parsed items group", world.Log);
                Assert.Empty(World.PatchedMethods());
            }
        }

        [Fact]
        public void TracksPlayerBuiltChestsUntilTheyAreGone()
        {
            using var world = new World();
            // TreasureT is built like the others but is never expected in the list.
            world.Run("chest A 1 1", "chest B 2 2", "chest TreasureT 1 2");
            Assert.Equal(new[] { "A", "B" }, Tracked());

            world.Run("destroy A");
            Assert.Equal(new[] { "B" }, Tracked());

            // B's zone unloads: its object is gone without OnDestroyed, so the next teleport drops it.
            UnityEngine.Object.Destroy(world.Host.Chest("B").gameObject);
            world.Run("chest C 3 3");
            Assert.Equal(new[] { "B", "C" }, Tracked());
            world.Run("teleport");
            Assert.Equal(new[] { "C" }, Tracked());

            // Chests built while the plugin was not loaded are found when it starts.
            world.Host.UnloadPlugin();
            world.Run("chest D 4 4", "chest TreasureU 4 5");
            world.Host.LoadPlugin();
            Assert.Equal(new[] { "C", "D" }, Tracked());
        }

        /// <summary>
        /// Sorting the names keeps these asserts independent of tracking order.
        /// </summary>
        static string[] Tracked() => ContainersTracker.containerList.Select(c => c.name).OrderBy(n => n).ToArray();
    }
}
