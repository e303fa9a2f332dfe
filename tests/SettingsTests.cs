/*
 * Checks how settings are read, migrated, changed at run time and cleaned up on quit. Tests seed
 * the settings file through World and read it back with Setting. They also watch the plugin's
 * static state: Mod.range, ItemGroups.Groups, UnloadItems.unloadAllGroupsList and
 * ContainersTracker.containerList.
 */
using System.IO;
using System.Linq;
using SmartContainers;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void OldKeysMigrateAndHandMadeGroupsAreBound()
        {
            // The file puts groupingEnabled and createGroupBtnPos under General, where the plugin
            // moves them to Grouping, and it has a coockedMeat group key that the plugin drops.
            using var world = new World("[General]\ngroupingEnabled = false\ncreateGroupBtnPos = -10, 0.4\nrange = 20\n\n"
                + "[ItemGroup]\ncoockedMeat = CookedLoxMeat\nmyGroup = Resin, Feathers\n");

            Assert.Equal("false", world.Setting("Grouping", "enabled"));
            Assert.Equal("-10, 0.4", world.Setting("Grouping", "createGroupBtnPos"));
            Assert.Null(world.Setting("General", "groupingEnabled"));
            Assert.Null(world.Setting("General", "createGroupBtnPos"));
            Assert.Null(world.Setting("ItemGroup", "coockedMeat"));
            // A value in the file wins over the default.
            Assert.Equal(20, Mod.range.Value);
            // Group entries are trimmed and lower-cased, so "Resin, Feathers" becomes feathers and
            // resin.
            Assert.Equal(new[] { "feathers", "resin" }, ItemGroups.Groups["myGroup"].OrderBy(n => n));
        }

        [Fact]
        public void ChangedSettingsTakeEffectAtOnceButThePluginsOwnChangeIsIgnored()
        {
            using var world = new World();
            world.Run("chest M 2 2 feathers leather_scraps", "chest H 3 3 hammer:Tool:5", "open M");
            var printed = world.Run("set Grouping createGroupBtnPos -10, 0.4", "set ItemGroup rock stone,resin", "set Unload enabled true",
                "set Unload itemsList hammer", "set General range 200", "ui root/Container");

            Assert.Equal(new Vector2(-10, 0.4f), ((RectTransform)InventoryGui.instance.m_takeAllButton.transform.parent.Find("createGroupBtn")).pivot);
            Assert.Contains("storeAllButton", printed);
            Assert.Contains("resin", ItemGroups.Groups["rock"]);
            // A range of 200 is brought down to 99, and the file is rewritten with 99.
            Assert.Equal(99, Mod.range.Value);
            Assert.Equal("99", world.Setting("General", "range"));
            // With hammer in the unload list, the button sends both given hammers to H, which then
            // holds 1 + 2 = 3.
            world.Run("give hammer:Tool:5*2", "click ⇓⇓⇓");
            Assert.Equal("hammer*3", world.Contents("H"));

            // The ☼ click makes the plugin write ItemGroup.userGroup itself. That change is logged
            // as ignored and does not rebuild the UI, while a user's change of createGroupBtnPos
            // does.
            printed = world.Run("click ☼");
            Assert.Contains("SettingChangedEventArgs (ignored) ItemGroup.userGroup", printed);
            Assert.DoesNotContain("Cleaned up UI extensions.", printed);
            Assert.Contains("Cleaned up UI extensions.", world.Run("set Grouping createGroupBtnPos 1.5, 10.7"));
        }

        [Fact]
        public void NewSessionDropsTheButtonsAndQuitCleansUp()
        {
            using var world = new World("[Unload]\nenabled = true\n");
            world.Run("chest M 2 2 resin", "open M");
            // A new Game object starts a new session, after which the open container shows no
            // createGroupBtn.
            new GameObject("_Game").AddComponent<Game>();
            Assert.DoesNotContain("createGroupBtn", world.Run("ui root/Container"));

            // The file is edited on disk before Quit. After Quit, Mod.range shows the edited 30,
            // and the patches and static lists are empty.
            File.WriteAllText(world.ConfigFile, File.ReadAllText(world.ConfigFile).Replace("range = 14", "range = 30"));
            world.Host.Quit();
            Assert.Equal(30, Mod.range.Value);
            Assert.Empty(World.PatchedMethods());
            Assert.Empty(ItemGroups.Groups);
            Assert.Empty(UnloadItems.unloadAllGroupsList);
            Assert.Empty(ContainersTracker.containerList);
        }
    }
}
