// The character creator's jobs, and the remembered race and the look rules in the world.
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OriginalRaces.Tests
{
    public class CreatorTests
    {
        /// <summary>
        /// Opens a fresh start screen and starts a new character. The frame after that lets the
        /// race menu open, so the tests can read it or click it.
        /// </summary>
        static FejdStartup Creator()
        {
            Play.Start();
            FejdStartup fs = Host.StartScreen();
            fs.OnCharacterNew();
            Engine.Frame();
            return fs;
        }

        /// <summary>
        /// Runs a frame first so the menu draws its current state, then joins all drawn text with
        /// newlines for substring checks.
        /// </summary>
        static string Screen()
        {
            Engine.Frame();
            return string.Join("\n", Host.ScreenText());
        }

        /// <summary>
        /// The preview character is a private field of FejdStartup, read through Harmony's
        /// Traverse.
        /// </summary>
        static Player Preview(FejdStartup fs) => Traverse.Create(fs).Field<GameObject>("m_playerInstance").Value.GetComponent<Player>();
        static Vector3 Look(Player p, string field) => Traverse.Create(p).Field<Vector3>(field).Value;
        /// <summary>
        /// Pending race records sit under the config folder as name.race. The tests expect the name
        /// lower-cased and trimmed, so " Astrid " gives astrid.race.
        /// </summary>
        static string Record(string name) => Path.Combine(Play.ConfigDir, "EmberskaldRaces", "pending", name + ".race");
        /// <summary>
        /// Counts look-rule log lines for every race, since each one ends with the same text.
        /// </summary>
        static int LookLogs() => Host.Log.Count(l => l.Contains("look rule applied to Tester."));

        // Update restarts its 1 s countdown, dropping the overshoot: a tick per 51 frames.
        static void Ticks(int n)
        {
            for (int i = 0; i < 51 * n; i++) Engine.Frame();
        }

        [Fact]
        public void NewCharacterOpensACardPerRaceAndOverflowingBonusesPointToDetails()
        {
            // Eight races give eight cards with a Choose button each, and at eight no card needs
            // the overflow note.
            Creator();
            Assert.True(RaceMenu.Open);
            string s = Screen();
            Assert.StartsWith("Choose your people\n", s);
            Assert.Contains("\nFrostborn\nScout & night hunter\nShines: Mid game in the Mountains, and every night\n+ Frost resistance\n+ Never Cold\n+ +10% stamina regen\n+ +15 Bows\n+ +25% jump, -20% fall damage\nHome: Mountain\nGlacier Skin  (G, 10 min)\n25 s: +30 armor and resistant to slash, pierce and blunt.\n[Details]\n[Choose]\nAshkin\n", s);
            Assert.Contains("\nBerserkir Rage  (automatic)\n", s);
            Assert.Equal(8, Host.ScreenText().Count(t => t == "[Choose]"));
            Assert.DoesNotContain("more in Details", s);
            Assert.EndsWith("\n[Decide later]", s);

            // Once a ninth card is added, a card whose bonus list no longer fits ends in a "+N
            // more in Details" note before its Home line.
            Races.All.Add(new RaceDef { Id = "ninth", Name = "Ninth" });
            s = Screen();
            Assert.Equal(9, Host.ScreenText().Count(t => t == "[Details]"));
            Assert.Contains("\n+ Never Wet\n+6 more in Details\nHome: Swamp\n", s);
            // The last line may use the room kept for the note.
            Assert.Contains("\n+ +15 Pickaxes\nHome: Ashlands\n", s);
            Assert.True(Host.Click("Decide later"));
            Assert.False(RaceMenu.Open);
        }

        [Fact]
        public void ChoosingGivesThePreviewTheRaceAndItsLookAndTheRaceButtonReopens()
        {
            FejdStartup fs = Creator();
            Player preview = Preview(fs);
            PlayerCustomizaton pc = fs.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>();
            // Choosing stores the race id in the preview's custom data under RotR.Race and gives
            // it the race's hair, beard, skin slider and colours at once.
            preview.SetPlayerModel(1);
            Assert.True(Host.Click("Choose", "Ashkin"));
            Assert.False(RaceMenu.Open);
            Assert.Equal("ashkin", preview.m_customData["RotR.Race"]);
            Assert.Equal(("Hair5", ""), (preview.GetHair(), preview.GetBeard()));
            Assert.Equal(1f, pc.m_skinHue.value);
            Assert.True(Look(preview, "m_skinColor") == new Vector3(0.3f, 0.18f, 0.12f));

            // Once a race is chosen, the creator shows a button naming it that reopens the menu;
            // choosing again replaces both race and look.
            Assert.Contains("[Race: Ashkin  (change)]", Screen());
            Assert.True(Host.Click("Race: Ashkin  (change)"));
            Assert.True(RaceMenu.Open);
            preview.SetPlayerModel(0);
            Screen();
            Assert.True(Host.Click("Choose", "Frostborn"));
            Assert.Equal("frostborn", preview.m_customData["RotR.Race"]);
            Assert.Equal(("Hair6", "Beard1"), (preview.GetHair(), preview.GetBeard()));
            Assert.Equal(0.05f, pc.m_skinHue.value);
            Assert.True(Look(preview, "m_skinColor") == new Vector3(0.965f, 0.8355f, 0.7375f));
            Assert.True(Look(preview, "m_hairColor") == new Vector3(0.46795f, 0.3318625f, 0.18336f));

            // The race button is drawn only while the new-character panel is active.
            fs.m_newCharacterPanel.SetActive(false);
            Assert.DoesNotContain("Race:", Screen());
        }

        [Fact]
        public void DetailsShowsTheRacePageBackReturnsAndItsChooseButtonChooses()
        {
            FejdStartup fs = Creator();
            Assert.True(Host.Click("Details", "Dwegir"));
            string s = Screen();
            // The Details page draws the race portrait 300 px wide. It lists Shines, role, Best
            // at, Not built for, lore, Bonuses, Power, Home and Costs, and ends with Back and a
            // Choose button for that race.
            Assert.Contains(GUI.Drawn, d => d.Texture == Portraits.Get("dwegir") && d.Screen.width == 300);
            Assert.StartsWith("Dwegir\nDelvers and smiths of the deep stone\nShines\nAll game long", s);
            Assert.Contains("\nRole in a team: Miner & smith\nDigs the ore", s);
            Assert.Contains("\nBest at\n+ Mining and hauling ore\n+ Durable crafted gear and better upgrades\n+ Caves, crypts and mines\nNot built for\n- Few combat bonuses\n", s);
            Assert.Contains("\n" + Races.Get("dwegir").Lore + "\nBonuses\n+ +5 base health\n", s);
            Assert.Contains("\nPower: Deep Delve\nKey G, cooldown 15 min. 3 min: +50% pickaxe damage, +100 carry weight.\nHome: Underground\nIn caves", s);
            Assert.Contains("\nCosts\n- Items in the pouch do not count for crafting\n- The pouch empties into your inventory when you die\n[Back]\n[Choose Dwegir]", s);

            // Back is clicked once with "Race screen: F9" as the second argument and once without
            // it. Each time the card list comes back, and Details is reopened for the next pass.
            foreach (string before in new[] { "Race screen: F9", null })
            {
                Assert.True(Host.Click("Back", before));
                Assert.StartsWith("Choose your people", Screen());
                Host.Click("Details", "Dwegir");
                Screen();
            }
            Assert.True(Host.Click("Choose Dwegir"));
            Assert.False(RaceMenu.Open);
            Assert.Equal("dwegir", Preview(fs).m_customData["RotR.Race"]);
            Assert.Equal("Beard18", Preview(fs).GetBeard());
        }

        [Fact]
        public void CancelClosesOnlyACreatorScreen()
        {
            FejdStartup fs = Creator();
            // Cancel closes the menu from the card list and from a Details page alike.
            fs.OnNewCharacterCancel();
            Assert.False(RaceMenu.Open);
            fs.OnCharacterNew();
            Screen();
            Assert.True(Host.Click("Details", "Ashkin"));
            fs.OnNewCharacterCancel();
            Assert.False(RaceMenu.Open);

            // In the world F9 opens the menu, and cancelling a new character on a start screen
            // leaves it open.
            Play.Arrive(null);
            Play.Press(KeyCode.F9);
            Assert.True(RaceMenu.Open);
            Host.StartScreen().OnNewCharacterCancel();
            Assert.True(RaceMenu.Open);
        }

        [Fact]
        public void DoneSavesTheChosenRaceWithItsLookAndRemembersItByName()
        {
            FejdStartup fs = Creator();
            fs.m_csNewCharacterName.text = "Bjorn";
            // With no race chosen, the save is logged as race none and no record is written, as
            // the missing bjorn.race shows below.
            fs.OnNewCharacterDone();
            Assert.True(Play.Logged("New character saved with race: none (choose later in the world)"));

            fs.OnCharacterNew();
            Screen();
            Host.Click("Choose", "Runeblood");
            Player preview = Preview(fs);
            // Emptying the preview's custom data does not lose the choice: the log and the record
            // below still name Runeblood.
            preview.m_customData.Clear();
            preview.SetBeard("Beard3");
            fs.m_csNewCharacterName.text = " Astrid ";
            // The record holds the race id, under the trimmed, lower-cased name.
            fs.OnNewCharacterDone();
            Assert.True(Play.Logged("New character saved with race: Runeblood"));
            Assert.Equal("runeblood", File.ReadAllText(Record("astrid")));
            Assert.False(File.Exists(Record("bjorn")));

            Host.World();
            // In the world, the character saved without a race spawns with no custom data. Astrid
            // gets her race back, and the Runeblood look replaces the Beard3 set in the creator.
            Assert.Empty(Host.Spawn(fs.m_profiles[0], Vector3.zero).m_customData);
            Player astrid = Host.Spawn(fs.m_profiles[1], Vector3.zero);
            Assert.Equal("runeblood", astrid.m_customData["RotR.Race"]);
            Assert.Equal("BeardNone", astrid.GetBeard());
        }

        [Fact]
        public void AClearedRaceIsRestoredFromTheRecordUntilItStaysSixtyTicks()
        {
            FejdStartup fs = Creator();
            Host.Click("Choose", "Wildwood kin");
            fs.m_csNewCharacterName.text = "Eir";
            fs.OnNewCharacterDone();
            Host.World();
            Player p = Host.Spawn(fs.m_profiles[0], Vector3.zero);
            p.m_customData.Clear();
            // A record naming no known race restores nothing.
            File.WriteAllText(Record("eir"), "nope");
            Ticks(1);
            Assert.Empty(p.m_customData);

            // With a valid id, the race is put back on the next tick and the restore is logged.
            File.WriteAllText(Record("eir"), "wildwood");
            Ticks(1);
            Assert.Equal("wildwood", p.m_customData["RotR.Race"]);
            Assert.True(Play.Logged("Race Wildwood kin from the character creator was missing on Eir (another mod cleared the character's custom data) and has been restored."));

            // The record is deleted only once the race has stayed for 60 ticks. Clearing it after
            // 30 restarts the count, so the record outlives the next 60 ticks and goes on the
            // 61st.
            Ticks(30);
            p.m_customData.Clear();
            Ticks(60);
            Assert.True(File.Exists(Record("eir")));
            Ticks(1);
            Assert.False(File.Exists(Record("eir")));

            // Each record has its own count: 40 ticks of Eir's leave the next character's record its 60.
            File.WriteAllText(Record("eir"), "wildwood");
            Ticks(40);
            Object.Destroy(p.gameObject);
            Effects.SetRace(Host.Spawn(new PlayerProfile("Ask", 8), Vector3.zero), Races.Get("ashkin"));
            File.WriteAllText(Record("ask"), "ashkin");
            Ticks(59);
            Assert.True(File.Exists(Record("ask")));
            Ticks(1);
            Assert.False(File.Exists(Record("ask")));
        }

        [Fact]
        public void EveryFifthTickTheLookRulesPutBackTheRaceLook()
        {
            // Frostborn does not keep Hair3 and Beard3. They are still there after two ticks, and
            // the third tick here is the one on which the rule puts back Hair6 and Beard1.
            Player p = Play.Arrive("frostborn");
            p.SetHair("Hair3");
            p.SetBeard("Beard3");
            Ticks(2);
            Assert.Equal("Hair3", p.GetHair());
            Ticks(1);
            Assert.Equal(("Hair6", "Beard1"), (p.GetHair(), p.GetBeard()));
            Assert.True(Play.Logged("Frostborn look rule applied to Tester."));
            // Hair11 is left as it is through a full five-tick cycle, and no second log line is
            // written.
            p.SetHair("Hair11");
            Ticks(5);
            Assert.Equal("Hair11", p.GetHair());
            Assert.Equal(1, LookLogs());

            // After a race change the new race's rule applies: Runeblood removes the beard, which
            // is the second logged application.
            Effects.SetRace(p, Races.Get("runeblood"));
            p.SetBeard("Beard3");
            Ticks(5);
            Assert.Equal("BeardNone", p.GetBeard());

            Effects.SetRace(p, Races.Get("ashkin"));
            p.SetSkinColor(new Vector3(0.405f, 0.2835f, 0.2175f));   // darkness 0.85 on the ramp
            // That dark a skin is accepted for Ashkin, so the count stays at 2; pure white is not,
            // and is replaced by the Ashkin colour.
            Ticks(5);
            Assert.Equal(2, LookLogs());
            p.SetSkinColor(Vector3.one);
            Ticks(5);
            Assert.True(Look(p, "m_skinColor") == new Vector3(0.3f, 0.18f, 0.12f));
            Assert.True(Play.Logged("Ashkin look rule applied to Tester."));
        }
    }
}
