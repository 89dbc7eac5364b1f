/*
 * Checks that loading the plug-in patches 24 methods and writes 24 settings to its config file. It
 * then edits the file and loads a second plug-in instance, which must read the edited value back
 * and keep it in the file. Game's static constructor made the working folder, so the config path
 * below is built from Game.Folder.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LagFix.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadsWithEveryPatchAndReadsAnEditedSettingBack()
        {
            Game.Load();
            var harmony = new Harmony(LagFixPlugin.PluginGuid);
            string path = Path.Combine(Game.Folder, "BepInEx", "config", LagFixPlugin.PluginGuid + ".cfg");
            string text = File.ReadAllText(path);
            // Each setting in the file is a "## " description line, a "# Default value:" line,
            // then a "key = " line. The regex counts these blocks.
            Assert.Equal(24, harmony.GetPatchedMethods().Count());
            Assert.Equal(24, Regex.Matches(text, @"^## .+\n# Default value: .+\n\w+ = ", RegexOptions.Multiline).Count);

            // The next run reads the edited file and keeps the value in it.
            File.WriteAllText(path, text.Replace("ThornStackCap = 50", "ThornStackCap = 7"));
            // All patches are removed first so that the second load patches everything anew, and
            // the count afterwards is again 24 rather than doubled.
            harmony.UnpatchAll(LagFixPlugin.PluginGuid);
            try
            {
                // Adding the component loads the plug-in again, which reads the edited file. Its
                // console output is captured so the load message can be checked.
                string log = Game.Logged(() => new GameObject("LagFix").AddComponent<LagFixPlugin>());
                Assert.Equal(7, LagFixPlugin.ThornStackCap.Value);
                Assert.Contains("ThornStackCap = 7", File.ReadAllText(path));
                Assert.Contains("LagFix 1.4.0 loaded", log);
                Assert.DoesNotContain("Не удалось пропатчить", log);
                Assert.Equal(24, harmony.GetPatchedMethods().Count());
            }
            finally
            {
                // The cap is set back so that tests running later see the default of 50.
                LagFixPlugin.ThornStackCap.Value = 50;
            }
        }
    }
}
