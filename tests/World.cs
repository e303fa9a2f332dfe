using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using SmartContainers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One world a test, made by the host the example uses, in a game folder of its own (with a
    /// settings file written beforehand when given); the host's output is kept, and the plugin and
    /// the world are destroyed after the test.
    /// </summary>
    public sealed class World : IDisposable
    {
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = System.Console.Out;
        readonly string folder = Directory.CreateTempSubdirectory("smartcontainers").FullName;

        public World(string settings = null)
        {
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllText(ConfigFile, settings);
            }
            System.Console.SetOut(output);
            // A fresh game process starts with the plugin's static flag unset.
            Mod.ignoreUpdate = false;
            Host = new GameHost(folder);
        }

        public GameHost Host { get; }

        public string Log => output.ToString();

        public string ConfigFile => Path.Combine(folder, "BepInEx", "config", "ralnodex.SmartContainers.cfg");

        /// <summary>
        /// Runs the commands and returns what they printed.
        /// </summary>
        public string Run(params string[] commands)
        {
            var start = output.GetStringBuilder().Length;
            foreach (var command in commands)
            {
                Host.Execute(command);
            }
            var printed = output.ToString().Substring(start);
            Assert.DoesNotContain("[Exception]", printed);
            return printed;
        }

        /// <summary>
        /// A chest's items as the host's show command prints them.
        /// </summary>
        public string Contents(string chest)
        {
            var line = Run("show").Split('\n').Single(l => l.StartsWith($"chest {chest} at "));
            return line.Substring(line.IndexOf(": ") + 2).TrimEnd();
        }

        /// <summary>
        /// A setting's text in the settings file, or null when the file lacks it.
        /// </summary>
        public string Setting(string section, string key)
        {
            var current = "";
            foreach (var line in File.ReadAllLines(ConfigFile))
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
            }
            return null;
        }

        public static string[] PatchedMethods()
        {
            return Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Any()).Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
        }

        public void Dispose()
        {
            Host.Quit();
            System.Console.SetOut(console);
            Directory.Delete(folder, true);
        }
    }
}
