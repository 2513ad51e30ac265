/*
 * Start-up tests check that settings are written, bound and bounded, that art and effects are
 * registered, and that the full set of patches is applied. With the other race mod present, the
 * mod must apply no patches and draw only its notice on the new-character screen. The example
 * program is run as a separate process for every race and must exit cleanly.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OriginalRaces.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBindsSettingsLoadsArtRegistersEffectsAndAppliesEveryPatch()
        {
            Play.Start("[General]\nRace change cost (coins) = 200000\n");
            string cfg = File.ReadAllText(Path.Combine(Play.ConfigDir, "telverel.races.cfg"));
            foreach (string key in new[] { "Race power key", "ShowAdrenalineHud", "Allow race change", "Light (mods)", "Beastcall excluded", "Axe frenzy with any axe", "Dwegir power cooldown (minutes)" })
                Assert.Contains(key + " = ", cfg);
            // The configured 200000 reads back as 100000, so the cost setting is held to that
            // upper bound.
            Assert.Equal(100000, Plugin.RaceChangeCost.Value);
            Assert.Equal(8, Portraits.Get("dwegir").width);
            Assert.NotNull(Portraits.PowerIcon(PowerKind.Hearthsong));
            Assert.Equal(ArmorCategory.Heavy, ArmorClasses.ByPrefab["ArmorIronChest"]);
            Host.World();
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("RotR_Hearthsong".GetStableHashCode()));

            // Distinct patch classes are counted from the prefixes and postfixes owned by this
            // plugin's GUID. Adding or removing a patch class changes the expected 33.
            var patchClasses = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes)).Where(p => p.owner == Plugin.GUID)
                .Select(p => p.PatchMethod.DeclaringType).Distinct();
            Assert.Equal(33, patchClasses.Count());
            Assert.False(Play.Logged("Could not patch"));
            Assert.True(Play.Logged("BraroTro 1.3.2 loaded with 8 races. Power key: G, race screen: F9"));
        }

        [Fact]
        public void WithTheOtherRaceModLoadedTheModStaysOffAndOnlyDrawsItsNotice()
        {
            // Registering a PluginInfo under the other mod's GUID before Start makes it appear
            // loaded.
            Chainloader.PluginInfos[Plugin.RacesOfValheimGuid] = new BepInEx.PluginInfo();
            Play.Start();
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID));
            Assert.True(Play.Logged("stays switched off"));
            Engine.Frame();
            Assert.Empty(GUI.Drawn);

            FejdStartup fs = Host.StartScreen();
            fs.OnCharacterNew();
            Engine.Frame();
            // The notice is the only thing drawn, and only on the new-character screen.
            Assert.Single(GUI.Drawn);
            Assert.Contains("switched off", GUI.Drawn[0].Text);

            Object.Destroy(fs.gameObject);
            Host.World();
            Host.Spawn(new PlayerProfile("Tester", 1), Vector3.zero);
            // Even in a world with a spawned player, F9 and the prompt delay draw nothing and
            // start no race effect.
            Play.Press(KeyCode.F9);
            Engine.Run(6f);
            Assert.Empty(GUI.Drawn);
            Assert.False(Play.Logged("Race effect active"));
        }

        [Fact]
        public void TheExampleRunsToItsEndForEveryRace()
        {
            foreach (RaceDef race in Races.All)
            {
                // The assembly path is quoted in case it contains spaces, and the race id is
                // passed as the argument.
                var run = Process.Start(new ProcessStartInfo("dotnet", "\"" + typeof(Program).Assembly.Location + "\" " + race.Id) { RedirectStandardOutput = true });
                // Standard output is read to the end before waiting, so a full output pipe cannot
                // stall the child process.
                string output = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Astrid is " + race.Name, output);
            }
        }
    }
}
