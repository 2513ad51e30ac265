/*
 * Tests drive the race screen through simulated key presses, button clicks and engine time. Each
 * test starts from a player with a known race (or none) and checks what the screen draws, the
 * messages shown, the log and the player's resulting state. The screen is opened by F9 or by Left
 * Shift + E on Eikthyr's Vegvisir, and paid rebirth goes through Respec. The tests cover the live
 * info lines, the first-arrival prompt countdown, input capture, and rebirth refusals for coins,
 * cooldown and the race already held.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using static OriginalRaces.Tests.Play;

namespace OriginalRaces.Tests
{
    public class RaceScreenTests
    {
        /// <summary>
        /// Status effects are looked up by the stable hash of "RotR_" plus the name, so Has(p,
        /// "Recharge") checks "RotR_Recharge".
        /// </summary>
        static bool Has(Player p, string se) => p.GetSEMan().HaveStatusEffect(("RotR_" + se).GetStableHashCode());
        static void Coins(Player p, int n) => p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), n);
        /// <summary>
        /// Each string is its own assertion message, so a failure names the text that was not
        /// drawn.
        /// </summary>
        static void AllDrawn(params string[] parts) { foreach (string s in parts) Assert.True(Drawn(s), s); }

        /// <summary>
        /// Location and pin name are the same string. The player is made to hover the stone, so E
        /// and Left Shift + E act on it.
        /// </summary>
        static Vegvisir Stone(Player p, string name, string location)
        {
            Vegvisir v = new GameObject(name).AddComponent<Vegvisir>();
            v.m_locations.Add(new Vegvisir.VegvisrLocation { m_locationName = location, m_pinName = location });
            p.m_hovering = v.gameObject;
            return v;
        }

        [Fact]
        public void RaceKeyOpensOwnPageWithLiveLinesAndClosesButNotOverConsoleOrChat()
        {
            Player p = Arrive("frostborn");
            p.GetSkills().CheatRaiseSkill("Bows", 10);
            // F9 is pressed once with the console visible and once with chat focused. The single
            // assertion after both proves neither press opened the screen.
            Console.instance.m_visible = true;
            Press(KeyCode.F9);
            Console.instance.m_visible = false;
            Chat.instance.m_focused = true;
            Press(KeyCode.F9);
            Assert.False(RaceMenu.Open);
            Chat.instance.m_focused = false;
            Press(KeyCode.F9);
            Assert.True(RaceMenu.Open);
            // The Bows line shows the current level and the boosted level together.
            AllDrawn("Frostborn  <size=18><color=#b8a888>(you)", "What your blood gives you", "(your Bows: 10 -> 25)", "Ready - press G", "You are in Meadows: no home bonus here.");
            Host.Click("Compare all races");
            // A frame is run so the newly chosen page is drawn before its text is checked.
            Engine.Frame();
            AllDrawn("Choose your people", "Your race: Frostborn");
            Press(KeyCode.F9);
            Assert.False(RaceMenu.Open);
        }

        [Fact]
        public void LiveLinesShowArmorWornPouchUseRechargeAndHome()
        {
            Player p = Arrive("mirewalkers");
            // Both pieces have 20 armor. The leather chest counts as light and the bronze helmet
            // as medium, giving the expected "1 light, 1 medium" summary.
            foreach (var (prefab, type) in new[] { ("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest), ("HelmetBronze", ItemDrop.ItemData.ItemType.Helmet) })
            {
                ItemDrop.ItemData item = Host.Item(prefab, "$" + prefab, type);
                item.m_shared.m_armor = 20f;
                p.EquipItem(item);
            }
            Press(KeyCode.F9);
            AllDrawn("(wearing 1 light, 1 medium: +3% speed, +2 armor)");
            // Each page is closed before the race changes so that the next F9 draws the new race's
            // lines.
            Press(KeyCode.F9);
            Effects.SetRace(p, Races.Get("dwegir"));
            Engine.Run(1.1f);
            Dwegir.Pouch.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 5);
            Press(KeyCode.F9);
            // One stack of 5 coins fills one of the two pouch slots.
            AllDrawn("(pouch: 1/2 used)");
            Press(KeyCode.F9);
            Effects.SetRace(p, Races.Get("hearthfolk"));
            // Using the power with G starts the 10:00 recharge. The spawn point counts as this
            // race's home.
            Press(KeyCode.G);
            Press(KeyCode.F9);
            AllDrawn("Recharging: 10:00", "You are home: the bonus is active.");
        }

        [Fact]
        public void NewPlayerWithoutRaceIsPromptedFourSecondsAfterArrivingOncePerPlayerObject()
        {
            // The player is spawned directly rather than through Arrive, so it has no race and the
            // prompt timer runs from spawn.
            Start();
            Host.World();
            Player p = Host.Spawn(new PlayerProfile("A", 1), Vector3.zero);
            // While m_intro is set, the countdown does not run. After the intro ends, the prompt
            // appears between 3.9 and 4.1 seconds.
            p.m_intro = true;
            Engine.Run(5f);
            Assert.False(RaceMenu.Open);
            p.m_intro = false;
            Engine.Run(3.9f);
            Assert.False(RaceMenu.Open);
            Engine.Run(0.2f);
            Assert.True(RaceMenu.Open);
            AllDrawn("This character has no race yet. Every race is strong at something");
            // "Decide later" closes the prompt, and it does not return for the same player object.
            Host.Click("Decide later");
            Engine.Run(5f);
            Assert.False(RaceMenu.Open);

            Object.Destroy(p.gameObject);
            p = Host.Spawn(new PlayerProfile("B", 2), Vector3.zero);
            // A 1000 blunt hit kills B before its four seconds end, and no prompt follows.
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 1000f;
            p.Damage(hit);
            Engine.Run(5f);
            Assert.False(RaceMenu.Open);
            Object.Destroy(p.gameObject);
            // A fresh player object gets its own countdown.
            p = Host.Spawn(new PlayerProfile("C", 3), Vector3.zero);
            Engine.Run(4.1f);
            Assert.True(RaceMenu.Open);

            // A countdown stopped by a race chosen on F9, or by leaving, starts over for the next player.
            Host.Click("Decide later");
            Object.Destroy(p.gameObject);
            p = Host.Spawn(new PlayerProfile("D", 4), Vector3.zero);
            // If D's countdown carried over after its race was chosen, the prompt would fire 2.5 s
            // into E's life. Staying closed at 3.9 s shows E started fresh.
            Engine.Run(1.5f);
            Press(KeyCode.F9);
            Host.Click("Choose", "Frostborn");
            Object.Destroy(p.gameObject);
            // Destruction is deferred to the end of the frame, so a frame runs before the next
            // spawn.
            Engine.Frame();
            p = Host.Spawn(new PlayerProfile("E", 5), Vector3.zero);
            Engine.Run(3.9f);
            Assert.False(RaceMenu.Open);
            // E leaves before its four seconds are up. F must then wait its own full countdown.
            Object.Destroy(p.gameObject);
            Engine.Run(1f);
            Host.Spawn(new PlayerProfile("F", 6), Vector3.zero);
            Engine.Run(3.9f);
            Assert.False(RaceMenu.Open);
            Engine.Run(0.2f);
            Assert.True(RaceMenu.Open);
        }

        [Fact]
        public void ChooseInWorldSetsRaceLookAndPassiveOnlyWithoutRaceOrWhenChangeIsAllowed()
        {
            Player p = Arrive(null);
            Press(KeyCode.F9);
            Host.Click("Choose", "Frostborn");
            Assert.Equal("frostborn", Effects.GetRace(p).Id);
            // Choosing also applies the race look, seen here as the hair style.
            Assert.Equal("Hair6", p.GetHair());
            Assert.True(Has(p, "frostborn"));
            Assert.True(Shown("You are Frostborn. Power: Glacier Skin (G)"));
            Assert.True(Logged("Tester chose race Frostborn."));
            Assert.False(RaceMenu.Open);

            Press(KeyCode.F9);
            Host.Click("Compare all races");
            Engine.Frame();
            // The button exists and the click succeeds. While race change is disallowed, the race
            // stays Frostborn and the screen stays open.
            Assert.True(Host.Click("Choose", "Ashkin"));
            Assert.Equal("frostborn", Effects.GetRace(p).Id);
            Assert.True(RaceMenu.Open);
            Plugin.AllowRaceChange.Value = true;
            Host.Click("Choose", "Ashkin");
            // Switching removes the old passive effect and adds the new one.
            Assert.True(Has(p, "ashkin") && !Has(p, "frostborn"));
            Assert.True(Logged("Tester chose race Ashkin (was Frostborn)."));
            Press(KeyCode.F9);
            Host.Click("Close");
            Assert.False(RaceMenu.Open);
        }

        [Fact]
        public void OpenScreenFreesCursorTakesGameInputAndPowerKeyAndShowsBlocker()
        {
            Player p = Arrive("frostborn");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Press(KeyCode.F9);
            Press(KeyCode.G);
            Assert.True(Cursor.lockState == CursorLockMode.None && Cursor.visible);
            Assert.False(p.GetComponent<PlayerController>().TakeInput() || p.TakeInput());
            Assert.False(Logged("used Glacier Skin"));
            // FindObjectsOfTypeAll also returns inactive canvases. Single requires exactly one
            // blocker to exist.
            GameObject blocker = Resources.FindObjectsOfTypeAll<Canvas>().Single(c => c.name == "RotR_RaceScreenBlocker").gameObject;
            Assert.True(blocker.activeSelf);

            Press(KeyCode.F9);
            // After closing, the same G press reaches the power.
            Press(KeyCode.G);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.True(p.GetComponent<PlayerController>().TakeInput() && p.TakeInput());
            Assert.True(Logged("used Glacier Skin"));
            Assert.False(blocker.activeSelf);

            Press(KeyCode.F9);
            // Destroying the player while the screen is open closes it within a tenth of a second.
            Object.Destroy(p.gameObject);
            Engine.Run(0.1f);
            Assert.False(RaceMenu.Open);
        }

        [Fact]
        public void AltUseOnEikthyrsVegvisirRebirthsForCoinsAndResetsThePower()
        {
            Player p = Arrive(null);
            Vegvisir other = Stone(p, "Vegvisir", "GDKing");
            // Only Eikthyr's stone offers rebirth.
            Assert.DoesNotContain("Change race", other.GetHoverText());
            Vegvisir v = Stone(p, "Vegvisir", "Eikthyrnir");
            Assert.EndsWith("\n[<color=yellow><b>Left Shift + E</b></color>] Change race (500 coins)", v.GetHoverText());
            // Without localization, the key names stay as raw $KEY_ tokens. The stone is also
            // recognised by the object name vegvisir_EIKTHYR when its location name is empty.
            Localization.instance = null;
            Assert.EndsWith("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Change race (500 coins)", Stone(p, "vegvisir_EIKTHYR", "").GetHoverText());
            p.m_hovering = v.gameObject;

            // A player without a race gets the choose page rather than the paid rebirth page.
            Press(KeyCode.LeftShift, KeyCode.E);
            AllDrawn("Choose your people", "This character has no race yet.");
            Host.Click("Decide later");
            Effects.SetRace(p, Races.Get("frostborn"));
            p.SetBeard("Beard3");
            Coins(p, 600);
            Press(KeyCode.G);
            Assert.True(Effects.PowerSecondsLeft(p, Races.Get("runeblood")) > 0 && Has(p, "Recharge"));
            // Plain E keeps the stone's normal pin-adding use and opens no screen.
            Press(KeyCode.E);
            Assert.False(v.Interact(p, true, true));
            Assert.True(Shown("$msg_pin_added: Eikthyrnir") && !RaceMenu.Open);

            MessageHud.instance.m_shown.Clear();
            Press(KeyCode.LeftShift, KeyCode.E);
            Assert.Empty(MessageHud.instance.m_shown);
            AllDrawn("Be reborn", "You are Frostborn. A new race costs 500 coins (you have 600).");
            Host.Click("Choose", "Runeblood");
            Assert.Equal("runeblood", Effects.GetRace(p).Id);
            // 600 coins minus the 500 cost leaves 100.
            Assert.Equal(100, Respec.CoinsOf(p));
            Assert.True(Effects.PowerSecondsLeft(p, Races.Get("runeblood")) <= 0 && !Has(p, "Recharge"));
            // Rebirth stamps the change time in custom data and applies the new race's look, which
            // here means no beard.
            Assert.True(p.m_customData.ContainsKey("RotR.LastRaceChange"));
            Assert.Equal("BeardNone", p.GetBeard());
            Assert.True(Has(p, "runeblood"));
            Assert.True(Shown("You are reborn as Runeblood (-500 coins)"));
            Assert.True(Logged("Tester changed race at Eikthyr's Vegvisir: Frostborn -> Runeblood, paid 500 coins."));
            Assert.False(RaceMenu.Open);
        }

        [Fact]
        public void RebirthIsRefusedWithoutCoinsDuringCooldownAndForTheRaceHeld()
        {
            Start("[General]\nRace change cooldown (days) = 1\n");
            Player p = Arrive("frostborn");
            // A cooldown of 1 day with 600-second days is 600 seconds, drawn as 10:00.
            EnvMan.instance.m_dayLengthSec = 600;
            Coins(p, 499);
            Stone(p, "Vegvisir_Eikthyr", "");
            Press(KeyCode.LeftShift, KeyCode.E);
            // The race already held shows a "Chosen" button instead of "Choose".
            Assert.True(Host.Click("Chosen"));
            Host.Click("Choose", "Ashkin");
            // With 499 coins against a cost of 500, the change is refused with a single message
            // and no coins are taken.
            Assert.True(Shown("Changing race costs 500 coins (you have 499)"));
            Assert.Equal(1, MessageHud.instance.m_shown.Count);
            Assert.Equal(499, Respec.CoinsOf(p));
            Assert.Equal("frostborn", Effects.GetRace(p).Id);
            Assert.True(RaceMenu.Open);

            // This brings the balance to 1000. Changing to the race already held is refused.
            Coins(p, 501);
            Assert.False(Respec.TryChange(p, Races.Get("frostborn")));
            // Ashkin succeeds and leaves 500 coins, which starts the cooldown.
            Host.Click("Choose", "Ashkin");
            Press(KeyCode.LeftShift, KeyCode.E);
            Host.Click("Choose", "Mirewalkers");
            // The next change is refused by the cooldown, with coins and race left unchanged.
            Assert.True(Shown("You can change race again in 10:00"));
            Assert.Equal(500, Respec.CoinsOf(p));
            Assert.Equal("ashkin", Effects.GetRace(p).Id);
            Assert.True(RaceMenu.Open);
            AllDrawn("You can change race again in 10:00.");
        }
    }
}
