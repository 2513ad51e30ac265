/*
 * Checks each race's active power on key G: the effect it applies, its area targets, taming, map
 * reveal and healing. It also checks the recharge stored as an invariant-culture time in the
 * player's "RotR.PowerReadyAt" custom data, which survives a relog, and the conditions that leave
 * the key alone. Visual effects are sent through the "RotR_Fx" RPC with damaging components
 * stripped. The static p is set by every test and read by Stamp, so each test must assign it
 * before using Stamp.
 */
using System.Globalization;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using F = Character.Faction;

namespace OriginalRaces.Tests
{
    // Damaging parts a game effect prefab may carry; the plug-in strips them by type name.
    public class Aoe : MonoBehaviour { }
    public class Cinder : MonoBehaviour { }
    /// <summary>
    /// Glow is the control: the effects test expects it to stay on the spawned copy while Aoe and
    /// Cinder are stripped.
    /// </summary>
    public class Glow : MonoBehaviour { }

    public class PowerTests
    {
        static Player p;

        /// <summary>
        /// Arrives as the given race, presses the power key once and returns the resulting effect,
        /// or null if it is absent.
        /// </summary>
        static SE_Stats Use(string race, string se)
        {
            p = Play.Arrive(race);
            Play.Press(KeyCode.G);
            return (SE_Stats)p.GetSEMan().GetStatusEffect(("RotR_" + se).GetStableHashCode());
        }

        static Character Mob(string prefab, F f, float x)
            => Host.Creature(prefab, prefab, f, new Vector3(x, 0f, 0f));

        /// <summary>
        /// Another player from the same prefab, activated so the powers can reach it.
        /// </summary>
        static Player Mate(float x)
        {
            GameObject go = Object.Instantiate(Host.PlayerPrefab, new Vector3(x, 0f, 0f), Quaternion.identity);
            go.SetActive(true);
            return go.GetComponent<Player>();
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, and the name match relies on Unity's
        /// "(Clone)" suffix for instantiated copies.
        /// </summary>
        static GameObject[] Spawned(string name)
            => Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name + "(Clone)").ToArray();

        /// <summary>
        /// A null stamp means the power was never spent, which is how refused presses are detected.
        /// </summary>
        static string Stamp => p.m_customData.TryGetValue("RotR.PowerReadyAt", out string s) ? s : null;
        static double Now => ZNet.instance.GetTimeSeconds();

        [Fact]
        public void GlacierSkinHardensTheSkinFor25Seconds()
        {
            SE_Stats se = Use("frostborn", "GlacierSkin");
            Assert.Equal((25f, 30f, -0.05f), (se.m_ttl, se.m_addArmor, se.m_speedModifier));
            var hit = new HitData();
            hit.m_damage.m_slash = hit.m_damage.m_pierce = hit.m_damage.m_blunt = 10f;
            float hp = p.GetHealth();
            p.Damage(hit);
            // Three 10-point hits total 30, but only 15 health is lost with the 30 added armor.
            Assert.Equal(hp - 15f, p.GetHealth(), 3);
            Assert.True(Play.Shown("Glacier Skin"));
        }

        [Fact]
        public void CinderBurstBurnsOnlyLivingUntamedEnemiesInRange()
        {
            p = Play.Arrive("ashkin");
            // The foe at 7 is struck and the one at 9 is not, so the burst reaches between 7 and
            // 9. The tamed wolf, the Dverger, the beast-called boar and the other player all stand
            // inside that range.
            Character foe = Mob("Greydwarf", F.ForestMonsters, 7f), far = Mob("Neck", F.ForestMonsters, 9f),
                tame = Mob("Wolf", F.MountainMonsters, 2f), friend = Mob("Dverger", F.Dverger, 2f),
                called = Mob("Boar", F.AnimalsVeg, 3f);
            tame.SetTamed(true);
            // Even a stored time of 1 ms, long past, is enough to spare a beast-called creature.
            called.GetComponent<ZNetView>().GetZDO().Set("RotR.BeastcallUntil", 1L);
            Player mate = Mate(2f);
            p.GetSkills().CheatRaiseSkill("Clubs", 20f);
            Play.Press(KeyCode.G);
            Assert.Equal(100f - 60f, foe.GetHealth(), 3);
            Assert.All(new Character[] { far, tame, friend, called, mate }, c => Assert.Equal(c.GetMaxHealth(), c.GetHealth()));
            Assert.True(Play.Shown("Cinder Burst (1 hit)"));
        }

        [Fact]
        public void BogveilHidesFor60Seconds()
        {
            SE_Stats se = Use("mirewalkers", "Bogveil");
            Assert.Equal((60f, -0.8f, -0.7f), (se.m_ttl, se.m_noiseModifier, se.m_stealthModifier));
        }

        [Fact]
        public void BeastcallTamesNearAnimalsForAMinuteAndCostsNothingWhenNoneAnswers()
        {
            // With nothing to call, the power shows a message and sets no stamp, so the recharge
            // is not spent.
            Use("wildwood", "Beastcall");
            Assert.True(Play.Shown("No beast answers your call."));
            Assert.Null(Stamp);
            // The boar, a forest monster with a Tameable, and the deer at 19 answer. The troll,
            // the boss, the Neck at 21 and the untameable Greydwarf do not.
            Character boar = Mob("Boar", F.ForestMonsters, 5f), deer = Mob("Deer", F.AnimalsVeg, 19f);
            Character troll = Mob("Troll", F.AnimalsVeg, 3f), boss = Mob("Eikthyr", F.AnimalsVeg, 3f),
                far = Mob("Neck", F.AnimalsVeg, 21f), grey = Mob("Greydwarf", F.ForestMonsters, 3f);
            boar.gameObject.AddComponent<Tameable>();
            boss.m_boss = true;
            // The expiry is stored in milliseconds: the current time plus 60 s, times 1000.
            long until = (long)((Now + 60) * 1000.0);
            Play.Press(KeyCode.G);
            Assert.True(Play.Shown("Beastcall: 2 beasts at your side"));
            foreach (Character c in new[] { boar, deer })
            {
                Assert.True(c.IsTamed());
                Assert.Same(p.gameObject, c.GetComponent<MonsterAI>().GetFollowTarget());
                Assert.Equal(until, c.GetComponent<ZNetView>().GetZDO().GetLong("RotR.BeastcallUntil"));
            }
            Assert.DoesNotContain(new[] { troll, boss, far, grey }, c => c.IsTamed());
            // Handing the deer's ZDO to another owner shows that this client leaves the expiry of
            // non-owned creatures alone.
            deer.GetComponent<ZNetView>().GetZDO().SetOwner(2);
            // At 58 s the boar is still tamed. By 60.5 s it is untamed and no longer follows.
            Engine.Run(58f);
            Assert.True(boar.IsTamed());
            Engine.Run(2.5f);
            Assert.False(boar.IsTamed());
            Assert.Null(boar.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.True(deer.IsTamed());
        }

        [Fact]
        public void RuneSightRevealsTheMapAroundAndIsRefusedWithoutAMap()
        {
            p = Play.Arrive("runeblood");
            Object.Destroy(Minimap.instance);
            // One frame lets the destroy take effect before the key is pressed.
            Engine.Frame();
            Play.Press(KeyCode.G);
            Assert.Null(Stamp);
            Minimap map = new GameObject("Map").AddComponent<Minimap>();
            p.transform.position = new Vector3(500f, 0f, 0f);
            Play.Press(KeyCode.G);
            // From x = 500, points 290 and 280 away are revealed, while points 330 and 500 away
            // are not.
            Assert.True(map.IsExplored(new Vector3(790f, 0f, 0f)) && map.IsExplored(new Vector3(500f, 0f, -280f)));
            Assert.False(map.IsExplored(new Vector3(830f, 0f, 0f)) || map.IsExplored(Vector3.zero));
            Assert.NotNull(Stamp);
        }

        [Fact]
        public void HearthsongHealsTheCasterAndPlayersNearby()
        {
            p = Play.Arrive("hearthfolk");
            // The near player at 14 is healed and the far one at 16 is not, so the song reaches
            // between 14 and 16.
            Player near = Mate(14f), far = Mate(16f);
            foreach (Player x in new[] { p, near, far }) x.SetHealth(1f);
            Play.Press(KeyCode.G);
            int hot = "RotR_Hearthsong".GetStableHashCode();
            foreach (Player x in new[] { p, near })
            {
                // Each healed player gets 12.5 at once plus a 5 s effect carrying 25 health over
                // time.
                Assert.Equal(1f + 12.5f, x.GetHealth(), 3);
                var se = (SE_Stats)x.GetSEMan().GetStatusEffect(hot);
                Assert.Equal((5f, 25f), (se.m_ttl, se.m_healthOverTime));
            }
            Assert.Equal(1f, far.GetHealth());
            Assert.False(far.GetSEMan().HaveStatusEffect(hot));
            Assert.True(Play.Shown("Hearthsong (2 healed)"));
        }

        [Fact]
        public void DeepDelveStrengthensThePickaxeAndTheBackFor3Minutes()
        {
            SE_Stats se = Use("dwegir", "DeepDelve");
            Assert.Equal((180f, Skills.SkillType.Pickaxes, 1.5f, 100f), (se.m_ttl, se.m_modifyAttackSkill, se.m_damageModifier, se.m_addMaxCarryWeight));
        }

        [Fact]
        public void AUsedPowerRechargesForTheSetMinutesAcrossARelog()
        {
            Play.Start("[Cooldowns]\nFrostborn power cooldown (minutes) = 2\n");
            // The German culture writes decimals with a comma, so the stamp must still come out in
            // the invariant format.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            p = Play.Arrive("frostborn");
            double used = Now;
            Play.Press(KeyCode.G);
            // The stamp is the use time plus the configured 2 minutes.
            Assert.Equal((used + 120).ToString(CultureInfo.InvariantCulture), Stamp);
            StatusEffect cd = p.GetSEMan().GetStatusEffect("RotR_Recharge".GetStableHashCode());
            Assert.Equal(("Glacier Skin recharging", 120f), (cd.m_name, cd.m_ttl));
            Engine.Run(10f);
            Play.Press(KeyCode.G);
            // After 10 s the refusal reports the remaining 110 s as 1:50.
            Assert.True(Play.Shown("Glacier Skin is ready in 1:50"));

            var profile = new PlayerProfile("Tester", 7);
            profile.SavePlayerData(p);
            Object.Destroy(p.gameObject);
            p = Host.Spawn(profile, Vector3.zero);
            Engine.Run(1.1f);
            cd = p.GetSEMan().GetStatusEffect("RotR_Recharge".GetStableHashCode());
            // After the relog the recharge effect is rebuilt from the stamp: 120 - 10 - 1.1 leaves
            // about 108.9 s.
            Assert.InRange(cd.GetRemaningTime(), 107f, 109f);

            // A stamp 124 s ahead is reported as 2:04. After the stamp 126 s ahead, Glacier Skin
            // is expected to be active.
            foreach (int ahead in new[] { 124, 126 })
            {
                p.m_customData["RotR.PowerReadyAt"] = (Now + ahead).ToString(CultureInfo.InvariantCulture);
                Play.Press(KeyCode.G);
            }
            Assert.True(Play.Shown("Glacier Skin is ready in 2:04"));
            Assert.True(p.GetSEMan().HaveStatusEffect("RotR_GlacierSkin".GetStableHashCode()));
        }

        [Fact]
        public void WithoutARaceOrAsBerserkirThePowerKeyOnlyExplains()
        {
            p = Play.Arrive(null);
            Play.Press(KeyCode.G);
            Assert.True(Play.Shown("You have no race yet. Press F9 to choose one."));
            Effects.SetRace(p, Races.Get("berserkir"));
            Engine.Run(1.1f);
            // The count shows that the Berserkir press adds no effect.
            int effects = p.GetSEMan().GetStatusEffects().Count;
            Play.Press(KeyCode.G);
            Assert.Equal("Berserkir Rage comes by itself when your adrenaline is full (0/60)", MessageHud.instance.m_shown.Last());
            Assert.Equal(effects, p.GetSEMan().GetStatusEffects().Count);
            Assert.Null(Stamp);
        }

        [Fact]
        public void TheKeyIsLeftAloneWhileAnythingElseHasIt()
        {
            p = Play.Arrive("frostborn");
            GameObject wolf = Mob("Wolf", F.MountainMonsters, 30f).gameObject, mate = Mate(30f).gameObject;
            Chat chat = Chat.instance;
            // Each blocker sets one state that should make the key do nothing: a menu, a text
            // field, teleporting, the intro, or hovering a creature or player. F9 opens the race
            // menu, and the pair of calls presses it again to close it, as the RaceMenu.Open check
            // confirms.
            var blockers = new System.Action<bool>[]
            {
                b => p.m_intro = b, b => p.m_teleporting = b, b => chat.m_focused = b, b => Console.instance.m_visible = b,
                b => Menu.instance.m_visible = b, b => { if (b) InventoryGui.instance.Show(); else InventoryGui.instance.Hide(); },
                b => Minimap.instance.m_largeOpen = b, b => TextInput.instance.m_visible = b, b => StoreGui.instance.m_visible = b,
                b => TextViewer.instance.m_visible = b, b => p.m_hovering = b ? wolf : null, b => p.m_hovering = b ? mate : null,
                b => Play.Press(KeyCode.F9),
            };
            foreach (var block in blockers)
            {
                block(true);
                Play.Press(KeyCode.G);
                block(false);
                Assert.Null(Stamp);
            }
            Assert.False(RaceMenu.Open);
            Play.Press(KeyCode.G);
            Assert.NotNull(Stamp);
            // Once the player is dead, a press shows no message at all.
            int shown = MessageHud.instance.m_shown.Count;
            var hit = new HitData();
            hit.m_damage.m_blunt = 1000f;
            p.Damage(hit);
            Play.Press(KeyCode.G);
            Assert.True(p.IsDead());
            Assert.Equal(shown, MessageHud.instance.m_shown.Count);
        }

        [Fact]
        public void PowerEffectsPlayOnEveryClientWithoutDamagingParts()
        {
            p = Play.Arrive("frostborn");
            // vfx_Frost is given a ZNetView and is expected never to spawn.
            ZNetScene.instance.GetPrefab("vfx_Frost").AddComponent<ZNetView>();
            GameObject sparks = ZNetScene.instance.GetPrefab("vfx_HitSparks"), part = new GameObject("Part");
            part.transform.SetParent(sparks.transform, false);
            // Aoe on a child and Cinder on the root must be stripped, while Glow stays.
            part.AddComponent<Aoe>();
            sparks.AddComponent<Cinder>();
            sparks.AddComponent<Glow>();
            Play.Press(KeyCode.G);
            GameObject fx = Assert.Single(Spawned("vfx_HitSparks"));
            // The effect appears one unit above the player, who stands at the origin.
            Assert.Equal(Vector3.up, fx.transform.position);
            Assert.Empty(Spawned("vfx_Frost"));
            Assert.Null(fx.GetComponentInChildren<Aoe>(true) ?? (Component)fx.GetComponent<Cinder>());
            Assert.NotNull(fx.GetComponent<Glow>());
            // The spawned copy is gone after 8.1 s.
            Engine.Run(8.1f);
            Assert.Empty(Spawned("vfx_HitSparks"));

            // The RPC carries a position and a pipe-separated list of effect names. The unknown
            // vfx_None is skipped, vfx_Smoke spawns at the position, and vfx_RockHit is expected
            // not to appear.
            var pkg = new ZPackage();
            pkg.Write(new Vector3(5f, 0f, 0f));
            pkg.Write("vfx_None|vfx_Smoke|vfx_RockHit");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RotR_Fx", pkg);
            Assert.Equal(new Vector3(5f, 0f, 0f), Assert.Single(Spawned("vfx_Smoke")).transform.position);
            Assert.Empty(Spawned("vfx_RockHit"));

            // With ZNet destroyed, a reset power still plays its effect locally.
            Object.Destroy(ZNet.instance);
            Engine.Frame();
            Effects.ResetPower(p);
            Play.Press(KeyCode.G);
            Assert.Single(Spawned("vfx_HitSparks"));
        }
    }
}
