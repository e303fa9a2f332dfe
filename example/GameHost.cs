/*
 * Runs a text-command session: Run reads lines until input ends or a quit command, Execute echoes
 * and splits each line, and Command dispatches on its first word. Every line except quit ends with
 * EndFrame, which also happens on empty lines and failed commands. The constructor must set
 * Paths.ConfigPath before LoadPlugin, because the plugin's settings path is built when its
 * component is created. Chests and item prefabs are shared through two name-keyed dictionaries.
 * Held keys live in the static Input.keysHeld and ZInput.buttonsHeld collections, which hold,
 * release, Move and Quit change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SmartContainers;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plugin as BepInEx does, builds the game world with the stand-ins and
    /// turns typed commands into the player's actions, ending a frame after each.
    /// </summary>
    public class GameHost
    {
        /// <summary>
        /// Stored as the creator of every chest whose name does not start with Treasure;
        /// ContainersTracker.IsPlayerBuilt counts only chests with a nonzero creator.
        /// </summary>
        const long playerId = 1L;
        /// <summary>
        /// Keyed by the chest command's name. A second chest with the same name replaces the entry.
        /// A destroyed chest stays in but compares equal to null, so Chest and show treat it as
        /// gone.
        /// </summary>
        readonly Dictionary<string, Container> chests = new Dictionary<string, Container>();
        /// <summary>
        /// One inactive object per item name, reused as the drop prefab of every item with that
        /// name.
        /// </summary>
        readonly Dictionary<string, GameObject> itemPrefabs = new Dictionary<string, GameObject>();
        readonly InventoryGui gui;
        readonly Player player;
        GameObject pluginObject;

        public GameHost(string gameFolder)
        {
            // Set first because the plugin's base constructor builds its settings path from it: a
            // folder 'game' gives game/BepInEx/config/ followed by the GUID and '.cfg'.
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            // The component is added to an active object, so its Awake and Start run here, before
            // the scene, the GUI, Game and the Player exist.
            LoadPlugin();
            ZNetScene.Create("sfx_lootspawn");
            gui = InventoryGui.Create();
            new GameObject("_Game").AddComponent<Game>();
            player = new GameObject("Player").AddComponent<Player>();
            EndFrame();
        }

        public Mod Plugin => pluginObject.GetComponent<Mod>();

        /// <summary>
        /// As BepInEx does: a GameObject with the plugin's component (its constructor, then Start).
        /// </summary>
        public void LoadPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Mod), typeof(BepInPlugin));
            System.Console.WriteLine($"[Info: BepInEx] Loading [{info.Name} {info.Version}]");
            pluginObject = new GameObject("BepInEx_Manager");
            pluginObject.AddComponent<Mod>();
        }

        /// <summary>
        /// As when the game closes: the plugin's object is destroyed and its OnDestroy runs.
        /// </summary>
        public void UnloadPlugin()
        {
            UnityEngine.Object.Destroy(pluginObject);
            EndFrame();
        }

        public void Run(TextReader input)
        {
            string line;
            // Stops at end of input or when Execute reports quit; Quit runs in both cases.
            while ((line = input.ReadLine()) != null && Execute(line))
            {
            }
            Quit();
        }

        /// <summary>
        /// The game closes: the plugin first, then the whole world.
        /// </summary>
        public void Quit()
        {
            UnloadPlugin();
            // FindObjectsOfType returns a new array, so destroying roots inside the loop is
            // allowed; destroying a root releases its whole subtree.
            foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null))
            {
                UnityEngine.Object.Destroy(root.gameObject);
            }
            // These collections are static, so they are cleared here to keep keys from staying
            // held after the game closes.
            Input.keysHeld.Clear();
            ZInput.buttonsHeld.Clear();
            EndFrame();
        }

        /// <summary>
        /// Prints the command, runs it and ends the frame; false when the game should close.
        /// </summary>
        public bool Execute(string line)
        {
            System.Console.WriteLine("> " + line);
            // Empty words are dropped, so '  give   Wood ' becomes give and Wood; a blank line
            // runs no command but still ends a frame.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // Only quit gives false. A HostError prints its message alone, and any other
                // exception, such as an index error from missing arguments, prints with its type
                // name; the session then goes on.
                if (words.Length > 0 && !Command(words[0], words.Skip(1).ToArray())) return false;
            }
            catch (HostError e)
            {
                System.Console.WriteLine(e.Message);
            }
            catch (Exception e)
            {
                System.Console.WriteLine($"[Exception] {e.GetType().Name}: {e.Message}");
            }
            EndFrame();
            return true;
        }

        bool Command(string command, string[] args)
        {
            switch (command)
            {
                case "chest":
                    // The form is chest NAME X Z ITEM...; coordinates are read with the invariant
                    // culture, so '2.5' means two and a half in any locale, and the chest stands
                    // at height 0.
                    BuildChest(args[0], float.Parse(args[1], CultureInfo.InvariantCulture), float.Parse(args[2], CultureInfo.InvariantCulture), args.Skip(3));
                    break;
                case "give":
                    foreach (var item in args) Add(player.GetInventory(), item);
                    break;
                case "open":
                    gui.Show(Chest(args[0]));
                    break;
                case "close":
                    gui.Hide();
                    break;
                case "move":
                    Move(args[0]);
                    break;
                case "hold":
                    foreach (var key in args) Hold(key);
                    break;
                case "release":
                    Input.keysHeld.Clear();
                    ZInput.buttonsHeld.Clear();
                    break;
                case "click":
                    // The label is rejoined with spaces, so 'click Take all' looks for 'Take all'.
                    Click(string.Join(" ", args));
                    break;
                case "ui":
                    PrintUi(args[0]);
                    break;
                case "inuse":
                    Chest(args[0]).SetInUse(true);
                    break;
                case "destroy":
                    AccessTools.Method(typeof(Container), "OnDestroyed").Invoke(Chest(args[0]), null);
                    break;
                case "teleport":
                    player.m_teleporting = true;
                    break;
                case "set":
                    // The form is set SECTION KEY VALUE...; the value is the rest of the line and
                    // may hold spaces, e.g. 'LeftControl + LeftShift'. An unbound key gives null
                    // and so a HostError.
                    var entry = Plugin.Config[args[0], args[1]] ?? throw new HostError($"no setting [{args[0]}] {args[1]}");
                    entry.SetSerializedValue(string.Join(" ", args.Skip(2)));
                    break;
                case "show":
                    System.Console.WriteLine("player: " + Items(player.GetInventory()));
                    // Destroyed chests compare equal to null and are skipped.
                    foreach (var chest in chests.Where(c => c.Value != null))
                    {
                        System.Console.WriteLine($"chest {chest.Key} at {chest.Value.transform.position}: {Items(chest.Value.GetInventory())}");
                    }
                    break;
                case "quit":
                    return false;
                default:
                    throw new HostError($"unknown command {command}");
            }
            return true;
        }

        public Container Chest(string name)
        {
            return chests.TryGetValue(name, out var chest) && chest != null ? chest : throw new HostError($"no chest {name}");
        }

        /// <summary>
        /// A chest built in the world; one named Treasure... has no creator.
        /// </summary>
        void BuildChest(string name, float x, float z, IEnumerable<string> items)
        {
            var chest = new GameObject(name);
            chest.transform.position = new Vector3(x, 0, z);
            var view = chest.AddComponent<ZNetView>();
            // Treasure chests get no creator, so IsPlayerBuilt leaves them out.
            if (!name.StartsWith("Treasure")) view.GetZDO().Set("creator".GetStableHashCode(), playerId);
            var container = chest.AddComponent<Container>();
            foreach (var item in items) Add(container.GetInventory(), item);
            chests[name] = container;
        }

        /// <summary>
        /// ITEM is NAME[:TYPE[:MAXSTACK]][*COUNT][!].
        /// </summary>
        void Add(Inventory inventory, string text)
        {
            // Example: 'Wood:Material:100*30!' loses the '!', splits into 'Wood:Material:100' and
            // '30', and gives $item_Wood of type Material, max stack 100, stack 30, equipped.
            // Without those parts, the defaults are Material, 50 and 1.
            var parts = text.TrimEnd('!').Split('*');
            var spec = parts[0].Split(':');
            if (!itemPrefabs.TryGetValue(spec[0], out var prefab))
            {
                prefab = itemPrefabs[spec[0]] = new GameObject(spec[0]);
                prefab.SetActive(false);
            }
            var item = new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = "$item_" + spec[0],
                    m_itemType = spec.Length > 1 ? Enum.Parse<ItemDrop.ItemData.ItemType>(spec[1]) : ItemDrop.ItemData.ItemType.Material,
                    m_maxStackSize = spec.Length > 2 ? int.Parse(spec[2]) : 50,
                    m_icon = new Sprite { name = spec[0] }
                },
                m_stack = parts.Length > 1 ? int.Parse(parts[1]) : 1,
                m_equiped = text.EndsWith("!"),
                m_dropPrefab = prefab
            };
            // A full inventory makes the command fail with a message.
            if (!inventory.AddItem(item)) throw new HostError($"no room for {text}");
        }

        /// <summary>
        /// A ctrl+click on the player's item: LeftControl is held for the click.
        /// </summary>
        void Move(string name)
        {
            // Takes the first stack whose name is '$item_' plus the given name.
            var item = player.GetInventory().m_inventory.FirstOrDefault(i => i.m_shared.m_name == "$item_" + name)
                ?? throw new HostError($"no item {name} in the player's inventory");
            // pressed is true only when this call added LeftControl, so the finally block removes
            // it only then, and a LeftControl held with hold stays held.
            var pressed = Input.keysHeld.Add(KeyCode.LeftControl);
            try
            {
                gui.MoveToContainer(item);
            }
            finally
            {
                if (pressed) Input.keysHeld.Remove(KeyCode.LeftControl);
            }
        }

        static void Hold(string key)
        {
            // KeyCode names are tried first, and numeric text also parses since Enum.TryParse
            // accepts numbers; other words starting with Joy go to the ZInput buttons.
            if (Enum.TryParse<KeyCode>(key, out var code)) Input.keysHeld.Add(code);
            else if (key.StartsWith("Joy")) ZInput.buttonsHeld.Add(key);
            else throw new HostError($"unknown key {key}");
        }

        /// <summary>
        /// Clicks the last active button, in hierarchy order, whose object name or label is the label.
        /// </summary>
        void Click(string label)
        {
            // Tree lists objects in pre-order, so LastOrDefault picks the match that comes last in
            // that order. The label is compared with the first Text found on the button or below
            // it.
            var button = Tree(gui.transform).Select(t => t.GetComponent<Button>())
                .LastOrDefault(b => b != null && b.gameObject.activeInHierarchy && (b.name == label || b.GetComponentInChildren<Text>()?.text == label))
                ?? throw new HostError($"no button {label}");
            button.onClick.Invoke();
        }

        void PrintUi(string path)
        {
            // The path is relative to the GUI's root and may reach hidden objects. For a hidden
            // target only the hidden notice prints, since its whole subtree fails the
            // activeInHierarchy filter.
            var target = gui.transform.Find(path) ?? throw new HostError($"no object {path}");
            if (!target.gameObject.activeInHierarchy) System.Console.WriteLine($"{path} is hidden");
            foreach (var t in Tree(target).Where(t => t.gameObject.activeInHierarchy))
            {
                var depth = 0;
                // Depth counts parents up to the target: a grandchild gets depth 2 and four spaces
                // of indent.
                for (var p = t; p != target; p = p.parent) depth++;
                var text = t.GetComponent<Text>();
                System.Console.WriteLine(new string(' ', depth * 2) + t.name + (text != null ? $" \"{text.text}\"" : ""));
            }
        }

        static IEnumerable<Transform> Tree(Transform root)
        {
            // Pre-order: the root, then each child's subtree in child order; null children are
            // skipped.
            return Enumerable.Range(0, root.childCount).Select(root.GetChild).Where(c => c != null).SelectMany(Tree).Prepend(root);
        }

        static string Items(Inventory inventory)
        {
            // For example, an equipped stack of 30 named $item_Wood prints as Wood*30!.
            return string.Join(" ", inventory.m_inventory.Select(i => $"{i.m_shared.m_name.Replace("$item_", "")}*{i.m_stack}{(i.m_equiped ? "!" : "")}"));
        }

        void EndFrame()
        {
            // Calls the local player's UpdateTeleport with 0.02 when a player exists, then lets
            // destroyed objects leave their parents.
            if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateTeleport(0.02f);
            UnityEngine.Object.EndFrame();
        }

        /// <summary>
        /// A command that names what is not there; the host says so and goes on.
        /// </summary>
        class HostError : Exception
        {
            public HostError(string message) : base(message)
            {
            }
        }
    }
}
