/*
 * Drives the Berserkir race through the game host. A player arrives as berserkir, hits are dealt
 * by calling Damage with slash-only HitData, and time moves with Engine.Frame and Engine.Run. The
 * tests then check the plug-in's state (Berserkir.Adrenaline, FrenzyStacks, InRage) and the game's
 * own Player values. Every hit names its attacker, so the plug-in can tell hits dealt from hits
 * taken. Foes get a million health by default, so long runs of swings never kill them. Rage,
 * trinket removal and bar updates only show after a frame has run, so most steps are followed by
 * Engine.Frame.
 */
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OriginalRaces.Tests
{
    public class BerserkirTests
    {
        /// <summary>
        /// Harmony reference to the Player's private m_adrenaline, the value the game's own bar
        /// draws; the tests compare it with Berserkir.Adrenaline, the plug-in's bank.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, float> Field = AccessTools.FieldRefAccess<Player, float>("m_adrenaline");

        static HitData Hit(Character from, float dmg)
        {
            var h = new HitData();
            h.m_damage.m_slash = dmg;
            h.SetAttacker(from);
            return h;
        }

        static Character Foe(float hp = 1e6f) => Host.Creature("Wolf", "$enemy_wolf", Character.Faction.ForestMonsters, Vector3.one, hp);

        static ItemDrop.ItemData Weapon(string prefab, Skills.SkillType skill, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            var w = Host.Item(prefab, "$" + prefab, type);
            w.m_shared.m_skillType = skill;
            return w;
        }

        /// <summary>
        /// Each swing is a one-damage hit, and each counts as one point however much damage it
        /// does, so n swings give n points until the cap.
        /// </summary>
        static void Swings(Player p, Character foe, int n)
        {
            for (int i = 0; i < n; i++) foe.Damage(Hit(p, 1f));
        }

        [Fact]
        public void AdrenalineComesFromHitsDealtAndTakenUpToTheMaxNotFromTheGameAndDrainsOutOfCombat()
        {
            Player p = Play.Arrive("berserkir");
            Character wolf = Foe();
            // Only two of these five hits count: the one dealt to the wolf and the one taken from
            // it. A hit on oneself, a zero-damage hit and the hit on the one-health foe leave the
            // bank alone, which gives the 2 asserted below.
            wolf.Damage(Hit(p, 5f));
            p.Damage(Hit(wolf, 5f));
            p.Damage(Hit(p, 5f));
            p.Damage(Hit(wolf, 0f));
            Foe(1f).Damage(Hit(p, 5f));
            Engine.Frame();
            float shown = Field(p);
            // Adrenaline the game itself adds goes nowhere: the bank stays 2 and the game's field
            // keeps the value the plug-in set on the frame.
            p.AddAdrenaline(10f);
            Assert.Equal(2f, Berserkir.Adrenaline);
            Assert.Equal(shown, Field(p));

            // Draining waits while out of combat: the bank is still 2 after 7.8 s, down to 1 by
            // 8.2 s and empty by 11.2 s.
            Engine.Run(7.8f);
            Assert.Equal(2f, Berserkir.Adrenaline);
            Engine.Run(0.4f);
            Assert.Equal(1f, Berserkir.Adrenaline);
            Engine.Run(3f);
            Assert.Equal(0f, Berserkir.Adrenaline);

            // Seventy hits with no frame in between stop at the cap of 60.
            Swings(p, wolf, 70);
            Assert.Equal(60f, Berserkir.Adrenaline);
        }

        [Fact]
        public void AFullBankStartsRageThatKeepsThePlayerAliveCostsHealthPerHitAndEmptiesTheBank()
        {
            Player p = Play.Arrive("berserkir");
            Character wolf = Foe();
            // Sixty hits fill the bank, and the frame after them starts rage.
            Swings(p, wolf, 60);
            Engine.Frame();
            int hash = "RotR_BerserkirRage".GetStableHashCode();
            var se = (SE_Stats)p.GetSEMan().GetStatusEffect(hash);
            Assert.Equal(0.15f, se.m_speedModifier);
            Assert.Equal(30f, se.m_ttl);
            se.m_ttl = 0f; // the plug-in, not the effect's own timer, must take it off
            Assert.True(Play.Shown("BERSERKIR RAGE"));
            Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "fx_DragonRoar(Clone)");

            // While raging, lethal damage leaves the player at 1 health instead of killing them.
            p.Damage(Hit(wolf, 1000f));
            Assert.Equal(1f, p.GetHealth());
            Assert.False(p.IsDead());
            p.SetHealth(20f);
            // Each hit dealt in rage costs 0.5 health (20 to 19.5), but the cost stops at 1
            // health: from 1.2 only 0.2 is taken.
            wolf.Damage(Hit(p, 1f));
            Assert.Equal(19.5f, p.GetHealth());
            p.SetHealth(1.2f);
            wolf.Damage(Hit(p, 1f));
            Assert.Equal(1f, p.GetHealth());

            // Rage lasts 30 s from its start even though the effect's timer was set to 0 above.
            // Once it ends the bank is empty, the effect is gone and damage can kill again.
            Engine.Run(29.9f);
            Assert.True(Berserkir.InRage);
            Engine.Run(0.2f);
            Assert.False(Berserkir.InRage);
            Assert.Equal(0f, Berserkir.Adrenaline);
            Assert.False(p.GetSEMan().HaveStatusEffect(hash));
            p.Damage(Hit(wolf, 1000f));
            Assert.True(p.IsDead());
        }

        [Fact]
        public void AxeHitsBuildFrenzyStacksThatCostHealthSpeedUpTheSwingAndFallOff()
        {
            Player p = Play.Arrive("berserkir");
            // 100 health makes the per-stack cost easy to read: 99 after one stack, 95 after five.
            p.m_baseHP = 100f;
            p.SetHealth(100f);
            p.EquipItem(Weapon("AxeBronze", Skills.SkillType.Axes));
            Animator an = p.GetComponentInChildren<Animator>();
            // A speed other than 1 checks that frenzy multiplies the animator's current speed and
            // later puts that same value back.
            an.speed = 0.6f;
            // A second player instance whose Animator must stay at 1, so frenzy touches only the
            // berserkir's own animator.
            GameObject other = Object.Instantiate(Host.PlayerPrefab);
            other.SetActive(true);
            Character wolf = Foe();
            // The first stack comes on the third axe hit and one more with each hit after it,
            // capped at 5: nine hits give 5, not 7. The race page test sees 3 stacks after five
            // hits.
            Swings(p, wolf, 2);
            Assert.Equal(0, Berserkir.FrenzyStacks);
            Swings(p, wolf, 1);
            Assert.Equal(1, Berserkir.FrenzyStacks);
            Assert.Equal(99f, p.GetHealth());
            Swings(p, wolf, 6);
            Assert.Equal(5, Berserkir.FrenzyStacks);
            Assert.Equal(95f, p.GetHealth());

            // During an attack the swing runs 5% faster per stack, here 0.6 × 1.25 for 5 stacks.
            // By 1.1 s the attack is over and the speed is back to 0.6.
            p.StartAttack(wolf, false);
            Engine.Frame();
            Assert.Equal(0.6f * 1.25f, an.speed, 4);
            Assert.Equal(1f, other.GetComponentInChildren<Animator>().speed);
            Engine.Run(1.1f);
            Assert.Equal(0.6f, an.speed);
            Assert.Equal(5, Berserkir.FrenzyStacks);
            // Stacks outlast the attack but are gone by 4.1 s after the last hit.
            Engine.Run(3f);
            Assert.Equal(0, Berserkir.FrenzyStacks);
        }

        [Fact]
        public void WithoutAnyAxeOnlyLeftHandTwoHandedAxesAndBerzerkrPrefabsBuildFrenzy()
        {
            Player p = Play.Arrive("berserkir");
            // With the all-axes option off, a plain axe builds no frenzy. A left-hand two-handed
            // weapon builds it only when it is an axe, and the AxeBerzerkr prefab builds it on its
            // own.
            Plugin.FrenzyAllAxes.Value = false;
            Character wolf = Foe();
            foreach (var (w, frenzy) in new[] {
                (Weapon("AxeIron", Skills.SkillType.Axes), false),
                (Weapon("SwordIron", Skills.SkillType.Swords, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft), false),
                (Weapon("AxeBerzerkr", Skills.SkillType.Axes), true),
                (Weapon("AxeDual", Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft), true) })
            {
                p.UnequipItem(p.GetCurrentWeapon());
                p.EquipItem(w);
                // Waiting 4.1 s lets stacks from the previous weapon fall off, so each case starts
                // at 0 and three hits show either 1 stack or none.
                Engine.Run(4.1f);
                Swings(p, wolf, 3);
                Assert.Equal(frenzy ? 1 : 0, Berserkir.FrenzyStacks);
            }
        }

        [Fact]
        public void AxeAttacksCostLessStaminaOnlyForBerserkir()
        {
            Player p = Play.Arrive("berserkir");
            var axe = Weapon("AxeBronze", Skills.SkillType.Axes);
            var sword = Weapon("SwordIron", Skills.SkillType.Swords);
            // Stamina spent by one attack: the attack starts with no target and runs for 1.1 s, so
            // it finishes before the cost is read.
            float Cost(ItemDrop.ItemData w)
            {
                p.EquipItem(w);
                float before = p.GetStamina();
                Assert.True(p.StartAttack(null, false));
                Engine.Run(1.1f);
                return before - p.GetStamina();
            }
            // A berserkir's axe costs 8 where the sword costs 10, 20% less; after switching to
            // dwegir the same axe costs the full 10.
            Assert.Equal(8f, Cost(axe));
            Assert.Equal(10f, Cost(sword));
            Effects.SetRace(p, Races.Get("dwegir"));
            Assert.Equal(10f, Cost(axe));
        }

        [Fact]
        public void BerserkirCannotEquipTrinketsAndLoseOneAlreadyWorn()
        {
            // Arriving with no race lets the trinket be equipped first, so the race change has to
            // take off one already worn.
            Player p = Play.Arrive(null);
            var trinket = Host.Item("TrinketRing", "$trinket", ItemDrop.ItemData.ItemType.Trinket);
            Assert.True(p.EquipItem(trinket));
            Effects.SetRace(p, Races.Get("berserkir"));
            Engine.Frame();
            Assert.False(trinket.m_equipped);
            Assert.True(Play.Shown("Berserkir cannot wear trinkets"));
            // Clearing the shown messages proves that the second refusal shows the message again.
            MessageHud.instance.m_shown.Clear();
            Assert.False(p.EquipItem(trinket));
            Assert.False(trinket.m_equipped);
            Assert.True(Play.Shown("Berserkir cannot wear trinkets"));
        }

        [Fact]
        public void TheGamesAdrenalineBarShowsTheBankOrRageTimeMovesOnceAndIsClearedWhenHiddenOrRaceChanges()
        {
            // Config offsets for the game's adrenaline bar; the bar's root must be moved by them
            // exactly once.
            Play.Start("[UI]\nAdrenalineHudOffsetX = 10\nAdrenalineHudOffsetY = -5\n");
            Player p = Play.Arrive("berserkir");
            Character wolf = Foe();
            Swings(p, wolf, 3);
            Engine.Frame();
            // Outside rage the game's field shows the bank, 3 out of a max of 60.
            Assert.Equal(3f, Field(p));
            Assert.Equal(60f, p.GetMaxAdrenaline());
            Assert.Equal(new Vector2(10f, -5f), Hud.instance.m_adrenalineBarRoot.anchoredPosition);

            Swings(p, wolf, 57);
            Engine.Frame();
            // During rage the bar shows time left scaled to the max of 60: with 15 of 30 s left it
            // reads 30.
            Engine.Run(15f);
            Assert.Equal(30f, Field(p), 1);

            // Hiding the bar sets both the game's value and its max to 0; showing it again fills
            // them on the next frame.
            Plugin.ShowAdrenalineHud.Value = false;
            Engine.Frame();
            Assert.Equal(0f, Field(p));
            Assert.Equal(0f, p.GetMaxAdrenaline());
            Plugin.ShowAdrenalineHud.Value = true;
            Engine.Frame();
            Assert.NotEqual(0f, Field(p));
            // Changing race clears the bar and ends rage, and the bar root stays at the offset
            // instead of being moved a second time.
            Effects.SetRace(p, Races.Get("dwegir"));
            Engine.Frame();
            Assert.Equal(0f, Field(p));
            Assert.False(p.GetSEMan().HaveStatusEffect("RotR_BerserkirRage".GetStableHashCode()));
            Assert.Equal(new Vector2(10f, -5f), Hud.instance.m_adrenalineBarRoot.anchoredPosition);
        }

        [Fact]
        public void TheRacePageShowsAdrenalineOrRageTheFrenzyAndTheBar()
        {
            Player p = Play.Arrive("berserkir");
            p.EquipItem(Weapon("AxeBronze", Skills.SkillType.Axes));
            Character wolf = Foe();
            Swings(p, wolf, 5);
            // F9 opens the race page. Its bar is 12 px high and 518 px wide when full, scaled by
            // the bank: 5 of 60 draws 518 × 5/60 ≈ 43.2 px.
            Play.Press(KeyCode.F9);
            Assert.Contains("Adrenaline 5 / 60   Axe frenzy: 3 (+15% attack speed)", Host.ScreenText());
            Assert.Contains(GUI.Drawn, d => d.Kind == "texture" && d.Screen.height == 12f && Mathf.Approximately(d.Screen.width, 518f * 5f / 60f));

            // At 60 the page shows rage time left instead, and the bar is drawn at full width.
            Swings(p, wolf, 55);
            Engine.Frame();
            Assert.Contains(Host.ScreenText(), l => l.StartsWith("RAGE: 30 s left"));
            Assert.Contains(GUI.Drawn, d => d.Kind == "texture" && d.Screen.height == 12f && d.Screen.width == 518f);
        }
    }
}
