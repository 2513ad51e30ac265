/*
 * Defines the data record for a playable race and a fixed list of eight races. Each race carries
 * its stats, behaviour flags, power, appearance profile and tooltip text. Other code finds an
 * entry with Get, either by its string id or through the list itself, and then reads its fields
 * directly. SkillName turns a skill type into the label shown to the player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OriginalRaces
{
    /// <summary>
    /// A plain mutable record that the object initializers in Races.All fill in. Any field a race
    /// leaves out keeps its default: null strings and arrays, false flags, 0 floats, and the zero
    /// value of Skills.SkillType for the skill fields.
    /// </summary>
    public class RaceDef
    {
        public string Id, Name, Tagline, Lore, PowerName;
        public PowerKind Power;
        /// <summary>
        /// HealthRegen and StaminaRegen default to 1f, not 0. A race that leaves them out still
        /// ends up with 1f. Only Frostborn sets StaminaRegen (1.10f) and only Wildwood sets
        /// HealthRegen (1.25f).
        /// </summary>
        public float Cooldown, HealthRegen = 1f, StaminaRegen = 1f;
        /// <summary>
        /// Nullable, so null means no resistance. Only Frostborn (Frost), Ashkin (Fire) and
        /// Mirewalkers (Poison) set it; the other five races leave it null.
        /// </summary>
        public HitData.DamageType? Resist;
        /// <summary>
        /// A race may set only Skill1. Frostborn, Dwegir and Berserkir do this, so their Skill2
        /// keeps the enum's zero value and code that reads Skill2 has to handle that.
        /// </summary>
        public Skills.SkillType Skill1, Skill2;
        // behaviour flags
        public bool EitrFromFood, TradeGold, RawFoodBonus, ArmorStyle, ToolStamina;
        /// <summary>
        /// Each flag is set to true only by the races that list it, so a race that doesn't mention
        /// a flag has it false. Dwegir, for example, sets CraftDurability and Pouch, and Berserkir
        /// sets only Berserk.
        /// </summary>
        public bool CraftDurability, Pouch, Berserk, BonusVsAnimals, BonusVsUndead, NoBeard;
        public bool UpgradeLuck, Agile, BaseHealth, BaseStamina;
        /// <summary>
        /// Only Mirewalkers set these two (Swim and Fishing); every other race keeps the zero value
        /// here.
        /// </summary>
        public Skills.SkillType Skill3, Skill4;
        // visual profile (applied to the player's own humanoid model)
        public float SkinDarkness, HairTone, HairLevel;
        /// <summary>
        /// Both are $-prefixed customization keys. Runeblood sets NoBeard and gives no PresetBeard,
        /// so its PresetBeard stays null.
        /// </summary>
        public string PresetHair, PresetBeard;
        /// <summary>
        /// Only Frostborn fills these lists; every other race leaves them null. The Frostborn
        /// PresetHair and PresetBeard are the first entries of their lists.
        /// </summary>
        public string[] RequiredHair, RequiredBeard;
        /// <summary>
        /// Only Ashkin sets this, and Ashkin also has the highest SkinDarkness, 1.0f.
        /// </summary>
        public bool RequireDarkSkin;
        /// <summary>
        /// Built with the three-argument UnityEngine Color constructor, which sets alpha to 1.
        /// </summary>
        public Color Accent;
        // ---- tooltip content (strengths in the context of play, not just "+Skill") ----
        public string Role, RoleText, Shines;
        /// <summary>
        /// Every race in the list sets Role, RoleText, Shines, Strengths and WeakSpots. Most arrays
        /// have two or three lines.
        /// </summary>
        public string[] Strengths, WeakSpots;
    }

    /// <summary>
    /// Static registry of races. It has no setup step, because the list is built when the class is
    /// first used.
    /// </summary>
    public static class Races
    {
        /// <summary>
        /// Only the field is readonly; the List itself can still be changed. The entries keep the
        /// order written here, and Get returns the first match in that order.
        /// </summary>
        public static readonly List<RaceDef> All = new List<RaceDef>
        {
            new RaceDef {
                // Each entry is one object initializer with a unique lowercase Id. Cooldown values
                // range from 0 for Berserkir to 1200 for Wildwood.
                Id="frostborn", Name="Frostborn", Tagline="The Mountain clans",
                Shines="Mid game in the Mountains, and every night",
                Role="Scout & night hunter",
                RoleText="Leads the way through the mountains and the night. Strong bows, high jumps and no fear of the cold make the Frostborn the team's eyes and ranged cover.",
                Strengths=new[]{ "Mountain and night expeditions", "Ranged support with bows", "Climbing, jumping and surviving falls" },
                WeakSpots=new[]{ "Little help with building, farming or trade", "No fire or poison protection" },
                Agile=true,
                Lore="When the world-tree shook, some souls fell not on the Meadows but on the high ice. They hunt drakes by starlight, sleep in the snow, and wear beard and hair long against the wind.",
                Resist=HitData.DamageType.Frost, StaminaRegen=1.10f,
                Skill1=Skills.SkillType.Bows,
                PowerName="Glacier Skin", Power=PowerKind.GlacierSkin, Cooldown=600,
                SkinDarkness=0.05f, HairTone=0.85f, HairLevel=0.95f,
                PresetHair="$customization_hair06", PresetBeard="$customization_beard01",
                RequiredHair=new[]{ "$customization_hair06", "$customization_hair11", "$customization_hair01", "$customization_hair30",
                    "$customization_hair13", "$customization_hair04", "$customization_hair02", "$customization_hair16",
                    "$customization_hair18", "$customization_hair27", "$customization_hair35", "$customization_hair37" },
                RequiredBeard=new[]{ "$customization_beard01", "$customization_beard02", "$customization_beard04", "$customization_beard05",
                    "$customization_beard06", "$customization_beard08", "$customization_beard11", "$customization_beard12",
                    "$customization_beard16", "$customization_beard18", "$customization_beard19" },
                Accent=new Color(0.62f, 0.82f, 1f)
            },
            new RaceDef {
                Id="ashkin", Name="Ashkin", Tagline="Children of the Surtling forge",
                Shines="Late game in the Ashlands",
                Role="Vanguard & ore breaker",
                RoleText="Stands in front with club and hammer, breaks enemy groups with Cinder Burst and mines the hard ores of the burning south.",
                Strengths=new[]{ "Holding the front against groups", "Mining (Pickaxes)", "The fire-heavy south" },
                WeakSpots=new[]{ "No ranged or stealth bonuses", "No healing or support for others" },
                Lore="Their forefathers tended the fire-pits of the burning south until the ash darkened their skin for good. Ashkin trust the hammer over the blade, and embers still sleep in their blood.",
                Resist=HitData.DamageType.Fire, Skill1=Skills.SkillType.Clubs, Skill2=Skills.SkillType.Pickaxes,
                PowerName="Cinder Burst", Power=PowerKind.CinderBurst, Cooldown=300,
                SkinDarkness=1.0f, HairTone=0.15f, HairLevel=0.05f, RequireDarkSkin=true,
                PresetHair="$customization_hair05", PresetBeard="$customization_beard17",
                Accent=new Color(1f, 0.55f, 0.25f)
            },
            new RaceDef {
                Id="mirewalkers", Name="Mirewalkers", Tagline="Keepers of the sunken crypts",
                Shines="Early to mid game in the Swamp",
                Role="Crypt delver & fisher",
                RoleText="Clears the sunken crypts for iron, slips past what the team cannot fight yet, and keeps the larder full of fish.",
                Strengths=new[]{ "Undead and swamp crypts", "Stealth and knives", "Fishing and swimming" },
                WeakSpots=new[]{ "Fragile in open, stand-up fights", "Armor bonuses only in light and medium armor" },
                Lore="Born where the old dead lie half-drowned, Mirewalkers learn early that silence keeps you alive. They move through fog as if it were made for them, in hide light enough to run in.",
                Resist=HitData.DamageType.Poison,
                Skill1=Skills.SkillType.Knives, Skill2=Skills.SkillType.Sneak,
                ArmorStyle=true, BonusVsUndead=true,
                Skill3=Skills.SkillType.Swim, Skill4=Skills.SkillType.Fishing,
                PowerName="Bogveil", Power=PowerKind.Bogveil, Cooldown=480,
                SkinDarkness=0.30f, HairTone=0.30f, HairLevel=0.20f,
                PresetHair="$customization_hair11", PresetBeard="$customization_beard03",
                Accent=new Color(0.55f, 0.8f, 0.45f)
            },
            new RaceDef {
                Id="wildwood", Name="Wildwood kin", Tagline="Grove-folk of the Black Forest",
                Shines="Early game in the Black Forest; hunting all game long",
                Role="Hunter & provider",
                RoleText="Brings home meat, hides and trophies for the whole team: more damage to animals, beasts that fight at their side, and raw food that lasts longer.",
                Strengths=new[]{ "Meat, hides and trophies from animals", "Holding the line with spear and shield", "Long trips living off the land" },
                WeakSpots=new[]{ "No resistances", "No magic or building bonuses" },
                Lore="Raised under the oldest pines, the Wildwood kin live off what the forest gives and mend like it after fire. They hold the line with spear and shield, and an old pact lets them call beasts to their side.",
                HealthRegen=1.25f,
                Skill1=Skills.SkillType.Spears, Skill2=Skills.SkillType.Blocking,
                RawFoodBonus=true, BonusVsAnimals=true,
                PowerName="Beastcall", Power=PowerKind.Beastcall, Cooldown=1200,
                SkinDarkness=0.45f, HairTone=0.70f, HairLevel=0.5f,
                PresetHair="$customization_hair01", PresetBeard="$customization_beard02",
                Accent=new Color(0.45f, 0.75f, 0.35f)
            },
            new RaceDef {
                Id="runeblood", Name="Runeblood", Tagline="Seers of the Mist",
                Shines="Late game in the Mistlands, once you have eitr food",
                Role="Mage & pathfinder",
                RoleText="Strikes with elemental and blood magic from range, reveals the land ahead and walks the Mistlands where others lose their way.",
                Strengths=new[]{ "Elemental and blood magic", "Mapping new land (Rune-sight)", "Exploring the Mistlands" },
                WeakSpots=new[]{ "Needs eitr food to shine", "Fragile up close" },
                BaseStamina=true,
                Lore="They drank the dark sap that seeps from the bones of fallen giants and woke with runes under their skin. Runeblood draw more eitr from every meal and read the land as others read a carved stone.",
                Skill1=Skills.SkillType.ElementalMagic, Skill2=Skills.SkillType.BloodMagic,
                EitrFromFood=true,
                PowerName="Rune-sight", Power=PowerKind.RuneSight, Cooldown=900,
                SkinDarkness=0.10f, HairTone=0.9f, HairLevel=1f,
                PresetHair="$customization_hair06", NoBeard=true,
                Accent=new Color(0.75f, 0.6f, 1f)
            },
            new RaceDef {
                Id="hearthfolk", Name="Hearthfolk", Tagline="Farmers and traders of the Meadows",
                Shines="From day one at the base; farming and trade all game long",
                Role="Base keeper & organiser",
                RoleText="Builds, farms, cooks and trades for the clan, and heals everyone with Hearthsong when they come home. The one who keeps the base running.",
                Strengths=new[]{ "Building, farming and cooking (tools cost less stamina)", "Trading (more coins)", "Healing the whole group" },
                WeakSpots=new[]{ "Weakest in combat", "No resistances" },
                Lore="The first to sow barley in Valheim's soil and the first to haggle with the wandering merchant. Hearthfolk feed the clan, strike the better bargain, and their songs mend tired bodies.",
                Skill1=Skills.SkillType.Cooking, Skill2=Skills.SkillType.Farming,
                TradeGold=true, ToolStamina=true,
                PowerName="Hearthsong", Power=PowerKind.Hearthsong, Cooldown=600,
                SkinDarkness=0.35f, HairTone=0.65f, HairLevel=0.6f,
                PresetHair="$customization_hair13", PresetBeard="$customization_beard17",
                Accent=new Color(1f, 0.82f, 0.4f)
            },
            new RaceDef {
                Id="dwegir", Name="Dwegir", Tagline="Delvers and smiths of the deep stone",
                Shines="All game long wherever there is ore; strongest underground",
                Role="Miner & smith",
                RoleText="Digs the ore, carries more of it home and turns it into gear that lasts longer and upgrades better at the Forge of Potential.",
                Strengths=new[]{ "Mining and hauling ore", "Durable crafted gear and better upgrades", "Caves, crypts and mines" },
                WeakSpots=new[]{ "Few combat bonuses", "Pouch items do not count for crafting" },
                BaseHealth=true, UpgradeLuck=true,
                Lore="The Dwegir dug their halls where the roots of the world meet rock, and they still listen to the stone before they strike it. What a Dwegir forges outlasts its maker, and they carry their best finds close in a smith's pouch.",
                Skill1=Skills.SkillType.Pickaxes,
                CraftDurability=true, Pouch=true,
                PowerName="Deep Delve", Power=PowerKind.DeepDelve, Cooldown=900,
                SkinDarkness=0.40f, HairTone=0.25f, HairLevel=0.35f,
                PresetHair="$customization_hair05",
                PresetBeard="$customization_beard18",
                Accent=new Color(0.85f, 0.68f, 0.45f)
            },
            new RaceDef {
                Id="berserkir", Name="Berserkir", Tagline="Storm-blooded raiders",
                Shines="Mid game on the Plains",
                Role="Shock trooper",
                RoleText="Charges in with axes, gets faster with every hit and cannot die while the rage lasts, paid for with their own blood.",
                Strengths=new[]{ "Fast axe damage", "Heavy armor without slowdown", "Surviving the worst fights (Rage)" },
                WeakSpots=new[]{ "Burns their own health", "Cannot wear trinkets", "Needs a healer or good food" },
                Lore="Berserkir go into battle with two axes and little else; trinkets and charms only slow the rage that carries them. Each blow feeds the storm in their blood until no wound can stop them.",
                Skill1=Skills.SkillType.Unarmed,
                Berserk=true,
                PowerName="Berserkir Rage", Power=PowerKind.BerserkirRage, Cooldown=0,
                SkinDarkness=0.25f, HairTone=0.60f, HairLevel=0.5f,
                PresetHair="$customization_hair24", PresetBeard="$customization_beard05",
                Accent=new Color(0.9f, 0.3f, 0.25f)
            },
        };

        /// <summary>
        /// Does a linear scan of All and compares ids with ==, which is ordinal and case-sensitive.
        /// So Get("frostborn") finds the first entry, while Get("Frostborn") or any unknown id
        /// returns null.
        /// </summary>
        public static RaceDef Get(string id)
        {
            // Null or empty returns null before the loop, so callers only need one null check.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var r in All) if (r.Id == id) return r;
            return null;
        }

        // A few skill names read ugly in the UI; other skills already display fine.
        public static string SkillName(Skills.SkillType s)
        {
            // Only the three cases below get custom text.
            switch (s)
            {
                case Skills.SkillType.ElementalMagic: return "Elemental Magic";
                case Skills.SkillType.BloodMagic: return "Blood Magic";
                case Skills.SkillType.Unarmed: return "Fists";
                // Returns the enum member name, so Skills.SkillType.Pickaxes gives "Pickaxes". An
                // unset skill field passes through here too and gives the name of the zero member.
                default: return s.ToString();
            }
        }
    }
}
