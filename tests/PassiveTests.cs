/*
 * Checks each race's passive effect, named "RotR_" plus the race id: its stats, resistance, skill
 * bonuses, tooltip and log line. It also checks that the effect is removed on a race change or
 * death and restored after a respawn from a saved profile. The remaining tests cover race-specific
 * hooks: skill slots, food totals, the Hearthfolk sale bonus, the longer Wildwood raw food, extra
 * damage against animals or undead, and armor classes read from config. Most tests pick a race
 * with Effects.SetRace and run the engine just past one second, so the next tick rebuilds the
 * passive.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;
using Kind = ItemDrop.ItemData.ItemType;
using Sk = Skills.SkillType;

namespace OriginalRaces.Tests
{
    public class PassiveTests
    {
        /// <summary>
        /// The hard cast throws if an effect with that name is not an SE_Stats, while a missing
        /// effect stays null.
        /// </summary>
        static SE_Stats Passive(Player p, string id) => (SE_Stats)p.GetSEMan().GetStatusEffect(("RotR_" + id).GetStableHashCode());

        /// <summary>
        /// Reads the base skill level and then lets every status effect adjust it through
        /// ModifySkillLevel, so the result includes the race bonus: Bows raised to 10 reads 25 for
        /// Frostborn.
        /// </summary>
        static float Skill(Player p, Sk s)
        {
            float l = p.GetSkills().GetSkillLevel(s);
            p.GetSEMan().ModifySkillLevel(s, ref l);
            return l;
        }

        /// <summary>
        /// The 600 s burn time is the baseline that the Wildwood test compares against.
        /// </summary>
        static ItemDrop.ItemData Food(string prefab, float hp, float eitr = 0f)
        {
            ItemDrop.ItemData f = Host.Item(prefab, "$item_" + prefab, Kind.Consumable);
            f.m_shared.m_food = hp;
            f.m_shared.m_foodEitr = eitr;
            f.m_shared.m_foodBurnTime = 600f;
            return f;
        }

        [Fact]
        public void TheNextTickAddsTheRacesPassiveAndARaceChangeOrDeathTakesItAway()
        {
            // The profile is made first so the player can later be saved into it and respawned
            // from it.
            var profile = new PlayerProfile("Tester", 7);
            Player p = Play.Arrive(null);
            // Bows is raised before a race is chosen, so the log line can show the bonus on top of
            // it, as 10 -> 25.
            p.GetSkills().CheatRaiseSkill("Bows", 10);
            Effects.SetRace(p, Races.Get("frostborn"));
            Engine.Run(1.1f);
            SE_Stats se = Passive(p, "frostborn");
            Assert.Equal(HitData.DamageType.Frost, Assert.Single(se.m_mods).m_type);
            // In order: stamina regen +10%, health regen unchanged, jump +25%, fall damage -20%,
            // and no home item stamina change.
            Assert.Equal((1.1f, 1f, 0.25f, -0.2f, 0f), (se.m_staminaRegenMultiplier, se.m_healthRegenMultiplier, se.m_jumpModifier.y, se.m_fallDamageModifier, se.m_homeItemStaminaUseModifier));
            Assert.Equal(25f, Skill(p, Sk.Bows));
            Assert.EndsWith("\nNever Cold", se.m_tooltip);
            Assert.True(Play.Logged("Race effect active on Tester: Frostborn [Frost resistance, Never Cold, +10% stamina regen, +15 Bows, +25% jump, -20% fall damage] | Bows 10 -> 25"));
            // A 20 frost hit leaves the player at 15 health, so the frost resistance is in effect.
            p.Damage(new HitData { m_damage = { m_frost = 20f } });
            Assert.Equal(15f, p.GetHealth());

            // Ashkin resist fire and Mirewalkers resist poison, each as the only damage mod.
            foreach (var (id, resist) in new[] { ("ashkin", HitData.DamageType.Fire), ("mirewalkers", HitData.DamageType.Poison) })
            {
                Effects.SetRace(p, Races.Get(id));
                Engine.Run(1.1f);
                Assert.Equal(resist, Assert.Single(Passive(p, id).m_mods).m_type);
            }
            Effects.SetRace(p, Races.Get("wildwood"));
            Engine.Run(1.1f);
            se = Passive(p, "wildwood");
            // The previous race's passive is gone after the tick, not stacked.
            Assert.Null(Passive(p, "mirewalkers"));
            Assert.Equal((1.25f, 1f), (se.m_healthRegenMultiplier, se.m_staminaRegenMultiplier));
            Assert.Empty(se.m_mods);
            Assert.Equal(15f, Skill(p, Sk.Blocking));
            // The tooltip names the animal damage and the raw food time, yet it never mentions
            // regen even though health regen is 1.25.
            Assert.Contains("+5 damage to animals\nRaw food lasts +2 min", se.m_tooltip);
            Assert.DoesNotContain("regen", se.m_tooltip);
            Effects.SetRace(p, Races.Get("hearthfolk"));
            Engine.Run(1.1f);
            Assert.Null(Passive(p, "wildwood"));
            Assert.Equal(-0.1f, Passive(p, "hearthfolk").m_homeItemStaminaUseModifier);

            // Saving before death is what lets the respawn below restore the race from the
            // profile.
            profile.SavePlayerData(p);
            p.Damage(new HitData { m_damage = { m_blunt = 1000f } });
            // 2.1 s covers both the death handling and a following tick, so the passive is checked
            // after its removal.
            Engine.Run(2.1f);
            Assert.True(p.IsDead());
            Assert.Null(Passive(p, "hearthfolk"));
            Object.Destroy(p.gameObject);
            // The fresh player from the saved profile regains the Hearthfolk passive on the next
            // tick.
            p = Host.Spawn(profile, Vector3.zero);
            Engine.Run(1.1f);
            Assert.NotNull(Passive(p, "hearthfolk"));
        }

        [Fact]
        public void MirewalkersGetSwimAndFishingAndNoRaceGetsABonusForAnUnsetSkillSlot()
        {
            Player p = Play.Arrive("mirewalkers");
            Assert.Equal((10f, 10f, 15f, 15f), (Skill(p, Sk.Swim), Skill(p, Sk.Fishing),
                Skill(p, Sk.Knives), Skill(p, Sk.Sneak)));
            // The log lists skills in the race's slot order: Knives, Sneak, Swim, Fishing.
            Assert.True(Play.Logged("| Knives 0 -> 15 | Sneak 0 -> 15 | Swim 0 -> 10 | Fishing 0 -> 10"));
            Effects.SetRace(p, Races.Get("frostborn"));
            Engine.Run(1.1f);
            // Skill None reads 0, so an unset slot grants nothing. Frostborn has no Swim bonus,
            // and Bows reads 15 because this player never raised it.
            Assert.Equal((0f, 0f, 15f), (Skill(p, Sk.None), Skill(p, Sk.Swim), Skill(p, Sk.Bows)));
        }

        [Fact]
        public void RunebloodGetEitrOnlyWithEitrFoodAndStaminaAndDwegirGetHealth()
        {
            Player p = Play.Arrive("runeblood");
            p.EatFood(Food("Raspberry", 10f));
            p.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            // Raspberry carries no eitr, so Runeblood eitr stays 0.
            Assert.Equal((35f, 55f, 0f), (hp, stamina, eitr));
            p.EatFood(Food("Sap", 0f, 20f));
            // Sap's 20 food eitr yields a maximum of 30.
            Assert.Equal(30f, p.GetMaxEitr());
            // With the same foods, Dwegir total 40 health, 50 stamina and 20 eitr: more health and
            // less stamina than Runeblood's 35 and 55.
            Effects.SetRace(p, Races.Get("dwegir"));
            p.GetTotalFoodValue(out hp, out stamina, out eitr);
            Assert.Equal((40f, 50f, 20f), (hp, stamina, eitr));
        }

        [Fact]
        public void HearthfolkGetFivePercentOfEachSaleWithFractionsCarriedAndOthersNothing()
        {
            Player p = Play.Arrive("hearthfolk");
            // Makes a one-off Gem item worth the given value, adds it, sells it through StoreGui
            // and returns the coins gained.
            int Sell(int value)
            {
                int before = p.GetInventory().CountItems("$item_coins");
                Host.Item("Gem" + value, "$item_gem", Kind.Material).m_shared.m_value = value;
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Gem" + value), 1);
                StoreGui.instance.SellItem();
                return p.GetInventory().CountItems("$item_coins") - before;
            }
            // At 5%, the first 10 earns 0.5, kept as a fraction, for 10 coins. The next 10 adds
            // 0.5 to reach 1, giving 11. The 30 earns 1.5, paying 1 and keeping 0.5, for 31. The
            // last 10 reaches 1 again, giving 11. That makes three bargain messages.
            Assert.Equal((10, 11, 31, 11), (Sell(10), Sell(10), Sell(30), Sell(10)));
            Assert.Equal(Enumerable.Repeat("Hearthfolk bargain: +1 coins", 3), MessageHud.instance.m_shown.Where(m => m.StartsWith("Hearth")));
            Effects.SetRace(p, Races.Get("dwegir"));
            // Other races get the plain value with no fraction paid.
            Assert.Equal(100, Sell(100));
        }

        [Fact]
        public void WildwoodRawFoodLastsTwoMinutesLongerAndSaysSoInItsTooltip()
        {
            Player p = Play.Arrive("wildwood");
            // Four food slots let all four test foods be eaten at once.
            p.m_maxFoods = 4;
            ItemDrop.ItemData raw = Food("Mushroom", 10f), baked = Food("Bread", 20f), cooked = Food("CookedMeat", 20f), mead = Food("Mead", 5f);
            ItemDrop Drop(ItemDrop.ItemData i) => i.m_dropPrefab.GetComponent<ItemDrop>();
            // Bread comes from a recipe, CookedMeat from the cooking station and Mead from the
            // fermenter. Only Mushroom is the output of none of them, so it alone counts as raw.
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = Drop(baked);
            ObjectDB.instance.m_recipes.Add(recipe);
            var station = new GameObject("piece_cookingstation");
            station.AddComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion { m_to = Drop(cooked) });
            station.AddComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_to = Drop(mead) });
            ZNetScene.instance.m_prefabs.Add(station);
            foreach (var f in new[] { raw, baked, cooked, mead }) Assert.True(p.EatFood(f));
            // Only the raw Mushroom gets 600 + 120 = 720 s.
            Assert.Equal(new[] { 720f, 600f, 600f, 600f }, p.GetFoods().Select(f => f.m_time));
            Assert.Contains("\n<color=#9fd08a>Wildwood kin: lasts 12:00 for you (+2:00)</color>", raw.GetTooltip());
            Assert.DoesNotContain("Wildwood", baked.GetTooltip() + cooked.GetTooltip() + mead.GetTooltip());
            Effects.SetRace(p, Races.Get("hearthfolk"));
            Assert.DoesNotContain("Wildwood", raw.GetTooltip());
            // After the change to Hearthfolk, the same raw food lasts only the base 600 s.
            p.EatFood(raw);
            Assert.Equal(600f, p.GetFoods()[0].m_time);
        }

        [Fact]
        public void WildwoodHitAnimalsAndMirewalkersHitUndeadFiveHarderOnTheLargestType()
        {
            Player p = Play.Arrive("wildwood");
            Character Beast(Character.Faction f) => Host.Creature("Beast", "$beast", f, Vector3.one, 1000f);
            // Returns the hit's damage after Damage has run, so it shows the values as the race
            // changed them.
            HitData.DamageTypes Hit(Character c, float slash, float pierce = 0f, float fire = 0f, float chop = 0f)
            {
                var hit = new HitData { m_damage = { m_slash = slash, m_pierce = pierce, m_fire = fire, m_chop = chop } };
                hit.SetAttacker(p);
                c.Damage(hit);
                return hit.m_damage;
            }
            Character boar = Beast(Character.Faction.AnimalsVeg), wolf = Beast(Character.Faction.ForestMonsters), boss = Beast(Character.Faction.AnimalsVeg),
                tamed = Beast(Character.Faction.AnimalsVeg), draugr = Beast(Character.Faction.Undead);
            wolf.gameObject.AddComponent<Tameable>();
            boss.m_boss = true;
            tamed.SetTamed(true);
            // Slash 20 and pierce 20 tie, and the +5 goes to slash, making 25.
            Assert.Equal(new HitData.DamageTypes { m_slash = 25f, m_pierce = 20f }, Hit(boar, 20f, 20f));
            // A forest monster with a Tameable counts as an animal. Fire 12 is the largest type
            // and becomes 17.
            Assert.Equal(new HitData.DamageTypes { m_pierce = 10f, m_fire = 17f }, Hit(wolf, 0f, 10f, 12f));
            // A chop-only hit stays 30, so chop never takes the bonus.
            Assert.Equal(new HitData.DamageTypes { m_chop = 30f }, Hit(boar, 0f, chop: 30f));
            // Bosses, tamed creatures and undead get no Wildwood bonus.
            Assert.Equal((20f, 20f, 20f), (Hit(boss, 20f).m_slash, Hit(tamed, 20f).m_slash, Hit(draugr, 20f).m_slash));
            Effects.SetRace(p, Races.Get("mirewalkers"));
            // Mirewalkers add 5 against undead but not against animals.
            Assert.Equal(25f, Hit(draugr, 20f).m_slash);
            Assert.Equal(20f, Hit(boar, 20f).m_slash);
        }

        [Fact]
        public void ArmorClassesSpeedUpMirewalkersInLightAndArmorThemInMediumAndFreeBerserkirInHeavy()
        {
            Play.Start();
            Host.Items();
            // Registers an armor item with the given armor and movement modifier under its prefab
            // name.
            ItemDrop.ItemData Piece(string prefab, Kind slot, float armor, float move)
            {
                ItemDrop.ItemData i = Host.Item(prefab, prefab, slot);
                (i.m_shared.m_armor, i.m_shared.m_movementModifier) = (armor, move);
                return i;
            }
            var worn = new[] { Piece("HelmetLeather", Kind.Helmet, 2f, -0.01f), Piece("armorleatherlegs", Kind.Legs, 2f, 0f),
                Piece("ArmorBronzeChest", Kind.Chest, 20f, -0.02f), Piece("CapeLox", Kind.Shoulder, 10f, 0f) };
            ItemDrop.ItemData iron = Piece("ArmorIronChest", Kind.Chest, 30f, -0.05f);
            Player p = Play.Arrive("mirewalkers");
            // The log names listed pieces that are absent from this game, as each test run
            // registers only five.
            Assert.True(Play.Logged("Armor classes: no item named HelmetTrollLeather, ArmorTrollLeatherChest, ArmorTrollLeatherLegs, CapeTrollHide, ArmorLeatherChest, ArmorRagsChest,"));
            Assert.True(Play.Logged("Armor classes: 5 of 139 listed armor pieces are in this game"));
            foreach (var i in worn) p.EquipItem(i);
            // The worn pieces add up to -0.03 movement and 34 armor. As Mirewalkers they read
            // +0.03 movement and 37 armor.
            Assert.Equal(0.03f, p.GetEquipmentMovementModifier(), 5);
            Assert.Equal(37f, p.GetBodyArmor(), 5);

            Effects.SetRace(p, Races.Get("berserkir"));
            // With the iron chest replacing the bronze one, the raw sums are -0.06 movement and 44
            // armor. Berserkir read -0.01 with the armor unchanged.
            p.EquipItem(iron);
            Assert.Equal(-0.01f, p.GetEquipmentMovementModifier(), 5);
            Assert.Equal(44f, p.GetBodyArmor());
            string cfg = Path.Combine(Play.ConfigDir, Plugin.GUID + ".cfg");
            // Rewrites the Light (mods) line to list only ArmorIronChest and reloads the config,
            // after which the Berserkir movement penalty is back to the full -0.06.
            File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), @"(?m)^Light \(mods\) = .*$", "Light (mods) = ArmorIronChest"));
            Plugin.Instance.Config.Reload();
            Assert.Equal(-0.06f, p.GetEquipmentMovementModifier(), 5);
            Engine.Run(1.1f);
            // The next tick logs the new listed count of 105.
            Assert.True(Play.Logged("Armor classes: 5 of 105 listed"));
        }
    }
}
