/*
 * Checks that each race gets a "Homeland" stat bonus only while in its home land. It also checks
 * the Frostborn night-only Starlit Hunt, the Frostborn and Mirewalkers shedding of cold, freezing
 * and wet, the Runeblood demister in the Mistlands, and the config switch that turns all of these
 * off. At paints a test column of the wanted biome. Go changes race and place and then runs the
 * engine just past one second, so the next periodic check sees the new state. Effects are looked
 * up by the stable hash of their name, the key SEMan stores them under.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using B = Heightmap.Biome;

namespace OriginalRaces.Tests
{
    public class HomelandTests
    {
        /// <summary>
        /// The tests use this height as "indoors". It is the Dwegir home (logged as Underground),
        /// and added to another race's home it keeps the biome but takes that race's bonus away.
        /// </summary>
        static readonly Vector3 Up = new Vector3(0f, 5000f, 0f);

        /// <summary>
        /// Gives each biome flag its own x column, 200 apart, from the flag's bit index: a flag
        /// value of 8 has Log2 3 and lands at x = 2600. Host.Land paints the biome there only when
        /// the heightmap doesn't already report it, so repeated calls reuse the same spot.
        /// </summary>
        static Vector3 At(B biome)
        {
            Vector3 c = new Vector3(2000f + 200f * (int)System.Math.Log2((int)biome), 0f, 0f);
            if (Heightmap.FindBiome(c) != biome) Host.Land(biome, c, 100f);
            return c;
        }

        /// <summary>
        /// Returns null both when the effect is absent and when it is not an SE_Stats, so tests can
        /// assert its removal with Assert.Null.
        /// </summary>
        static SE_Stats Se(Player p, string name) => p.GetSEMan().GetStatusEffect(name.GetStableHashCode()) as SE_Stats;

        /// <summary>
        /// Counts every homeland effect plus Starlit Hunt, so a single assertion catches both a
        /// missing bonus and a stale one left from an earlier race.
        /// </summary>
        static int Bonuses(Player p) => p.GetSEMan().GetStatusEffects().Count(s => s.name.StartsWith("RotR_Home") || s.name == "RotR_Starlit");

        /// <summary>
        /// A null race leaves the current race unchanged. The 1.1 s run covers one check interval.
        /// Returning the player lets a test chain Go onto Play.Arrive.
        /// </summary>
        static Player Go(Player p, Vector3 to, string race = null)
        {
            if (race != null) Effects.SetRace(p, Races.Get(race));
            p.transform.position = to;
            Engine.Run(1.1f);
            return p;
        }

        [Fact]
        public void AtHomeEachRaceHasItsBonusesAndLosesThemAway()
        {
            Player p = Play.Arrive(null);
            ZNet.instance.SetNetTime(600); // day: no Starlit Hunt
            // race, home, name, damage, stamina regen, speed, stealth, eitr regen, health regen, run drain
            foreach (var (id, b, name, dmg, sta, spd, ste, eitr, hp, run) in new[] {
                ("frostborn", B.Mountain, "Mountain", 1f, 1f, 0f, 0f, 1f, 1f, 0f),
                ("ashkin", B.AshLands, "Ashlands", 1.15f, 1.1f, 0f, 0f, 1f, 1f, 0f),
                ("mirewalkers", B.Swamp, "Swamp", 1f, 1f, 0.1f, 0f, 1f, 1f, 0f),
                ("wildwood", B.BlackForest, "Black Forest", 1f, 1.1f, 0f, -0.3f, 1f, 1f, 0f),
                ("runeblood", B.Mistlands, "Mistlands", 1f, 1f, 0f, 0f, 1.25f, 1f, 0f),
                ("hearthfolk", B.Meadows, "Meadows", 1f, 1.1f, 0f, 0f, 1f, 1.25f, 0f),
                ("dwegir", B.None, "Underground", 1.15f, 1.1f, 0f, 0f, 1f, 1f, 0f),
                ("berserkir", B.Plains, "Plains", 1f, 1f, 0f, 0f, 1f, 1f, -0.25f) })
            {
                // Dwegir live at the height, Meadows folk at the origin, and every other race at
                // its painted biome column.
                Vector3 home = b == B.None ? Up : b == B.Meadows ? Vector3.zero : At(b);
                Go(p, home, id);
                Engine.Run(1.1f); // a second tick at home logs nothing
                SE_Stats se = Se(p, "RotR_Home_" + id);
                Assert.Equal("Homeland: " + name, se.m_name);
                // Multipliers of 1 and modifiers of 0 mean the field is untouched. Each row must
                // match all seven fields exactly, not only the one it changes.
                Assert.Equal(new[] { dmg, sta, spd, ste, eitr, hp, run }, new[] { se.m_damageModifier, se.m_staminaRegenMultiplier,
                    se.m_speedModifier, se.m_stealthModifier, se.m_eitrRegenMultiplier, se.m_healthRegenMultiplier, se.m_runStaminaDrainModifier });
                // Only bonuses that raise damage are tied to an attack skill, and All makes them
                // apply to every weapon.
                if (dmg > 1f) Assert.Equal(Skills.SkillType.All, se.m_modifyAttackSkill);
                Assert.Equal(1, Bonuses(p));
                // Assert.Single over the whole log shows that the extra tick at home added no
                // second "on" line.
                Assert.Single(Host.Log, "Homeland " + name + " bonus on.");
                // Away: the same land indoors, or for the Dwegir outdoors.
                Go(p, b == B.None ? Vector3.zero : home + Up);
                Assert.Null(Se(p, "RotR_Home_" + id));
                Assert.Single(Host.Log, "Homeland " + name + " bonus off.");
                Go(p, home); // back home: the next race change must take it away
            }
            // A race change takes the old home away; a dead player gets none back.
            Go(p, At(B.Plains), "ashkin");
            Assert.Equal(0, Bonuses(p));
            Go(p, At(B.AshLands));
            // Death is checked while standing in the Ashlands, so the only thing that can withhold
            // the bonus is the player being dead.
            p.SetHealth(0f);
            p.CheckDeath();
            Engine.Run(1.1f);
            Assert.Null(Se(p, "RotR_Home_ashkin"));
        }

        [Fact]
        public void AFrostbornHasStarlitHuntAtNightOnly()
        {
            // The config value of 30 percent becomes the 1.3 damage modifier asserted below. The
            // player arrives at the default net time, when the effect is already on.
            Play.Start("[Homeland]\nFrostborn night damage percent = 30\n");
            Player p = Play.Arrive("frostborn");
            SE_Stats se = Se(p, "RotR_Starlit");
            Assert.Equal("Starlit Hunt", se.m_name);
            Assert.Equal((1.3f, 1.1f, Skills.SkillType.All), (se.m_damageModifier, se.m_staminaRegenMultiplier, se.m_modifyAttackSkill));
            Assert.True(Play.Logged("Starlit Hunt bonus on."));
            // Net time 600 is day, as the first test also uses it, so Starlit Hunt must be gone
            // after one tick.
            ZNet.instance.SetNetTime(600);
            Engine.Run(1.1f);
            Assert.Null(Se(p, "RotR_Starlit"));
            ZNet.instance.SetNetTime(1100);
            // With the clock moved to 1100, changing to Ashkin must still leave no Starlit Hunt,
            // because it belongs only to Frostborn.
            Go(p, At(B.Plains), "ashkin");
            Assert.Null(Se(p, "RotR_Starlit"));
        }

        /// <summary>
        /// AddStatusEffect returns null when the effect is refused, which is how these tests detect
        /// immunity.
        /// </summary>
        static StatusEffect Add(Character c, int hash) => c.GetSEMan().AddStatusEffect(hash);

        [Fact]
        public void FrostbornShedColdAndMountainFreezingMirewalkersShedWet()
        {
            Player p = Play.Arrive("ashkin");
            int cold = SEMan.s_statusEffectCold, freezing = SEMan.s_statusEffectFreezing, wet = SEMan.s_statusEffectWet;
            // Registers bare effects named Cold, Freezing and Wet in ObjectDB, so AddStatusEffect
            // can resolve the SEMan hashes to something to add.
            foreach (string n in new[] { "Cold", "Freezing", "Wet" })
            {
                StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
                se.name = n;
                ObjectDB.instance.m_StatusEffects.Add(se);
            }
            int[] all = { cold, freezing, wet };
            // Reports presence in the order cold, freezing, wet.
            bool[] Has() => all.Select(p.GetSEMan().HaveStatusEffect).ToArray();
            // As Ashkin the player has no immunity, so all three effects stick first.
            Assert.All(all, h => Assert.NotNull(Add(p, h)));
            Go(p, Vector3.zero, "frostborn");
            // After becoming Frostborn away from the Mountain, only Cold is shed and refused.
            // Freezing is still allowed there.
            Assert.Equal(new[] { false, true, true }, Has());
            Assert.Null(Add(p, cold));
            Assert.NotNull(Add(p, freezing));
            // In the Mountain, Freezing is refused as well.
            Go(p, At(B.Mountain));
            Assert.Null(Add(p, freezing));
            Assert.Null(Add(p, cold));
            // Changing to Mirewalkers drops the Frostborn rules and sheds Wet instead. Cold and
            // Freezing can then be added again.
            Go(p, At(B.Mountain), "mirewalkers");
            Assert.Equal(new[] { false, true, false }, Has());
            Assert.Null(Add(p, wet));
            Assert.All(new[] { cold, freezing }, h => Assert.NotNull(Add(p, h)));
            // A creature standing at the same origin still takes Cold, so the immunity applies
            // only to the race-bearing player.
            Assert.NotNull(Add(Host.Creature("Wolf", "$enemy_wolf", Character.Faction.MountainMonsters, Vector3.zero), cold));
        }

        [Fact]
        public void ARunebloodInTheMistlandsClearsTheMistAroundHim()
        {
            Player p = Go(Play.Arrive("runeblood"), At(B.Mistlands));
            Demister d = p.GetComponentInChildren<Demister>();
            ParticleSystemForceField f = d.m_forceField;
            // The demister is a child of the player one unit up and active, so it moves with him.
            Assert.Equal((p.transform, Vector3.up, true), (d.transform.parent, d.transform.localPosition, d.gameObject.activeSelf));
            // The mist is cleared by a sphere force field on the demister's own object, with a
            // default end range of 25.
            Assert.Equal((ParticleSystemForceFieldShape.Sphere, 25f, f.gameObject), (f.shape, f.endRange, d.gameObject));
            // Assert.Same below shows that a config change resizes the existing field on the next
            // tick rather than replacing the demister.
            Plugin.MistClearRadius.Value = 40f;
            Engine.Run(1.1f);
            Assert.Equal(40f, f.endRange);
            Assert.Same(d, p.GetComponentInChildren<Demister>());
            Go(p, Vector3.zero);
            // Unity's bool operator is false for a destroyed object, so leaving the Mistlands
            // destroys the demister.
            Assert.False(d);
            Go(p, At(B.Mistlands));
            // A new demister is created on return and picks up the current radius of 40, not the
            // default.
            d = p.GetComponentInChildren<Demister>();
            Assert.Equal(40f, d.m_forceField.endRange);
            // A race change destroys it even while standing in the Mistlands.
            Go(p, At(B.Mistlands), "ashkin");
            Assert.False(d);
        }

        [Fact]
        public void WithHomelandBonusesOffNoneApplies()
        {
            // With bonuses off, a Frostborn in the Mountain gets no bonus and Cold still sticks,
            // so the immunity is switched off too.
            Play.Start("[Homeland]\nHomeland bonuses = false\n");
            Player p = Play.Arrive("frostborn");
            StatusEffect cold = ScriptableObject.CreateInstance<StatusEffect>();
            cold.name = "Cold";
            ObjectDB.instance.m_StatusEffects.Add(cold);
            Go(p, At(B.Mountain));
            Assert.Equal(0, Bonuses(p));
            Assert.NotNull(Add(p, SEMan.s_statusEffectCold));
            Go(p, At(B.Mistlands), "runeblood");
            Assert.Null(p.GetComponentInChildren<Demister>());
            // Switching the setting at runtime takes effect on the next tick both ways. Turning it
            // back off removes the bonus and destroys the demister.
            Plugin.HomelandBonuses.Value = true;
            Engine.Run(1.1f);
            Assert.NotNull(Se(p, "RotR_Home_runeblood"));
            Demister d = p.GetComponentInChildren<Demister>();
            Plugin.HomelandBonuses.Value = false;
            Engine.Run(1.1f);
            Assert.Equal(0, Bonuses(p));
            Assert.False(d);
        }
    }
}
