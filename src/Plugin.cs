/*
 * Serves as the BepInEx entry point for the race mod. Awake binds every configuration entry, most
 * of them through Synced so they are marked admin-only, then loads portraits and armor classes and
 * registers effects. Start either switches the mod off because a conflicting plugin is loaded, or
 * applies the Harmony patch classes nested in six host types and sets Started. Once Start has
 * succeeded, Update drives the race menu, the power key and Berserkir state every frame, and runs
 * Effects.Tick about once a second. The static helpers at the end turn the current config values
 * into cooldowns and the text lines shown on the race screen.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace OriginalRaces
{
    /// <summary>
    /// Jotunn's network attributes require every peer to have the mod with a matching minor
    /// version, and always apply admin-only rules to the config entries flagged by Synced.
    /// </summary>
    [BepInPlugin(GUID, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Start.
        /// </summary>
        public const string GUID = "telverel.races";
        public const string ModName = "BraroTro";
        public const string Version = "1.3.2";
        /// <summary>
        /// Plugin GUID checked in Start; when that plugin is loaded, this mod stays disabled for
        /// the whole session.
        /// </summary>
        public const string RacesOfValheimGuid = "com.nandor.racesofvalheim";

        /// <summary>
        /// Assigned in Awake, so it is null until the plugin object has woken.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Set only by Start when the conflicting plugin is present. Update then does nothing, and
        /// OnGUI only draws the disabled notice.
        /// </summary>
        internal static bool Disabled;
        /// <summary>
        /// Becomes true at the end of Start after patching. Update checks it, so no gameplay logic
        /// runs before the patches have been attempted.
        /// </summary>
        internal static bool Started;
        internal static ConfigEntry<KeyboardShortcut> PowerKey;
        internal static ConfigEntry<KeyboardShortcut> MenuKey;
        internal static ConfigEntry<bool> ShowAdrenalineHud;
        internal static ConfigEntry<float> AdrenalineHudX;
        internal static ConfigEntry<float> AdrenalineHudY;
        internal static ConfigEntry<bool> AllowRaceChange;
        internal static ConfigEntry<int> RaceChangeCost;
        internal static ConfigEntry<float> RaceChangeCooldownDays;
        /// <summary>
        /// Keyed by race Id and holding minutes. Awake fills it only for races whose built-in
        /// Cooldown is above zero; Cooldown(RaceDef) converts the value back to seconds.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<float>> CooldownMinutes = new Dictionary<string, ConfigEntry<float>>();
        internal static ConfigEntry<int> BaseHealthBonus;
        internal static ConfigEntry<int> BaseStaminaBonus;
        internal static ConfigEntry<int> SwimBonus;
        internal static ConfigEntry<int> FishingBonus;
        internal static ConfigEntry<int> ToolStaminaPercent;
        internal static ConfigEntry<int> SkillBonus;
        internal static ConfigEntry<int> EitrFromFood;
        internal static ConfigEntry<int> TradeGoldPercent;
        internal static ConfigEntry<int> HealthRegenPercent;
        internal static ConfigEntry<int> StaminaRegenPercent;
        internal static ConfigEntry<int> RawFoodSeconds;
        internal static ConfigEntry<float> LightSpeedPerPiece;
        internal static ConfigEntry<float> MediumArmorPerPiece;
        internal static ConfigEntry<float> AnimalDamage;
        internal static ConfigEntry<float> UndeadDamage;
        internal static ConfigEntry<float> JumpPercent;
        internal static ConfigEntry<float> FallDamagePercent;
        internal static ConfigEntry<string> LightArmor;
        internal static ConfigEntry<string> MediumArmor;
        internal static ConfigEntry<string> HeavyArmor;
        internal static ConfigEntry<string> LightArmorMods;
        internal static ConfigEntry<string> MediumArmorMods;
        internal static ConfigEntry<string> HeavyArmorMods;
        internal static ConfigEntry<int> GlacierSkinSeconds;
        internal static ConfigEntry<int> GlacierSkinArmor;
        internal static ConfigEntry<int> BogveilSeconds;
        internal static ConfigEntry<int> BeastcallSeconds;
        internal static ConfigEntry<int> DeepDelveMinutes;
        internal static ConfigEntry<bool> HomelandBonuses;
        internal static ConfigEntry<float> StarlitDamagePercent;
        internal static ConfigEntry<float> MistClearRadius;
        internal static ConfigEntry<float> PlainsRunStaminaPercent;
        internal static ConfigEntry<string> BeastcallExcluded;
        internal static ConfigEntry<float> CinderBurstRadius;
        internal static ConfigEntry<float> CinderBurstDamage;
        internal static ConfigEntry<float> BeastcallRadius;
        internal static ConfigEntry<float> RuneSightRadius;
        internal static ConfigEntry<float> HearthsongRadius;
        internal static ConfigEntry<float> HearthsongHealPercent;
        internal static ConfigEntry<float> HearthsongHps;
        internal static ConfigEntry<float> DwegirUpgradeBonus;
        internal static ConfigEntry<float> DwegirDurabilityPercent;
        internal static ConfigEntry<float> PouchWeightFactor;
        internal static ConfigEntry<float> DeepDelveDamage;
        internal static ConfigEntry<float> DeepDelveCarry;
        internal static ConfigEntry<float> AdrenalineMax;
        internal static ConfigEntry<float> AdrenalinePerHitDealt;
        internal static ConfigEntry<float> AdrenalinePerHitTaken;
        internal static ConfigEntry<float> AdrenalineDecaySeconds;
        internal static ConfigEntry<float> RageSeconds;
        internal static ConfigEntry<float> RageSpeed;
        internal static ConfigEntry<float> RageHitHpPercent;
        internal static ConfigEntry<float> AxeStaminaPercent;
        internal static ConfigEntry<float> FrenzySpeedPerStack;
        internal static ConfigEntry<float> FrenzyHpPercent;
        internal static ConfigEntry<float> FrenzyDecaySeconds;
        internal static ConfigEntry<int> FrenzyStartHit;
        internal static ConfigEntry<int> FrenzyMaxStacks;
        internal static ConfigEntry<bool> FrenzyAllAxes;

        /// <summary>
        /// A single menu instance that persists for the plugin's lifetime; Update calls its Update
        /// and OnGUI calls its OnGUI.
        /// </summary>
        readonly RaceMenu menu = new RaceMenu();
        /// <summary>
        /// Seconds left until the next Effects.Tick. It starts at 0, so the first tick fires on the
        /// first frame Update gets past its checks.
        /// </summary>
        float tick;

        /// <summary>
        /// Binds an entry whose description carries IsAdminOnly = true, which is the flag Jotunn's
        /// admin-only sync reads. The range is optional: with null, the value is not limited; with
        /// an AcceptableValueRange, BepInEx keeps the value within its bounds.
        /// </summary>
        ConfigEntry<T> Synced<T>(string section, string key, T value, string desc, AcceptableValueBase range = null)
        {
            return Config.Bind(section, key, value, new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// All config entries are bound before Portraits.Load, ArmorClasses.Load and
        /// Effects.Register are called, and before the per-race cooldown loop reads Races.All.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Key and UI entries use Config.Bind directly rather than Synced, so each player keeps
            // their own values and they are not admin-only.
            PowerKey = Config.Bind("Keys", "Race power key", new KeyboardShortcut(KeyCode.G),
                "Uses your race power. Ignored while you look at a creature, so milking (Valheim Cuisine) on G still works.");
            MenuKey = Config.Bind("Keys", "Race screen key", new KeyboardShortcut(KeyCode.F9), "Opens the race screen in the world.");
            ShowAdrenalineHud = Config.Bind("UI", "ShowAdrenalineHud", true,
                "Berserkir: show the adrenaline bar. It is Valheim's own adrenaline bar next to the stamina bar, so it follows the stamina bar wherever the HUD (or SeneaL UI) puts it.");
            AdrenalineHudX = Config.Bind("UI", "AdrenalineHudOffsetX", 0f, "Extra X offset (pixels) for the vanilla adrenaline bar. UI mods that draw their own bar ignore this.");
            AdrenalineHudY = Config.Bind("UI", "AdrenalineHudOffsetY", 0f, "Extra Y offset (pixels) for the vanilla adrenaline bar.");

            // From here on, entries go through Synced, so only admins can change them and the
            // server's values apply to everyone.
            AllowRaceChange = Synced("General", "Allow race change", false,
                "Admin tool: let anyone pick another race on the race screen for free. Normal players change race at Eikthyr's Vegvisir instead (Shift+E).");
            // Limited to 0–100000 coins; the description treats 0 as a free change.
            RaceChangeCost = Synced("General", "Race change cost (coins)", 500, "Coins paid to change race at Eikthyr's Vegvisir (Shift+E on the runestone in the Meadows). 0 = free.",
                new AcceptableValueRange<int>(0, 100000));
            // Given no range, so the value is stored as entered.
            RaceChangeCooldownDays = Synced("General", "Race change cooldown (days)", 0f, "In-game days before a character may change race again at the Vegvisir. 0 = no wait.");
            // The integer bonuses carry ranges, such as 0–50 levels or 0–90 percent. Most float
            // entries below are bound without one.
            BaseHealthBonus = Synced("Bonuses", "Base health bonus", 5, "Extra base health for Dwegir.", new AcceptableValueRange<int>(0, 50));
            BaseStaminaBonus = Synced("Bonuses", "Base stamina bonus", 5, "Extra base stamina for Runeblood.", new AcceptableValueRange<int>(0, 50));
            SwimBonus = Synced("Bonuses", "Mirewalker swim bonus", 10, "Swim skill levels for Mirewalkers.", new AcceptableValueRange<int>(0, 50));
            FishingBonus = Synced("Bonuses", "Mirewalker fishing bonus", 10, "Fishing skill levels for Mirewalkers.", new AcceptableValueRange<int>(0, 50));
            ToolStaminaPercent = Synced("Bonuses", "Hearthfolk tool stamina reduction percent", 10, "Less stamina used by the hammer, hoe and cultivator.", new AcceptableValueRange<int>(0, 90));
            // Applied to a race's skills, except that Swim and Fishing in the third or fourth
            // skill slot use their own entries; see ExtraSkillAmount.
            SkillBonus = Synced("Bonuses", "Skill bonus", 15, "Skill levels each race gets in its skills.", new AcceptableValueRange<int>(0, 50));
            StaminaRegenPercent = Synced("Bonuses", "Frostborn stamina regen percent", 10, "Faster stamina regeneration.", new AcceptableValueRange<int>(0, 200));
            HealthRegenPercent = Synced("Bonuses", "Wildwood kin health regen percent", 25, "Faster health regeneration.", new AcceptableValueRange<int>(0, 200));
            RawFoodSeconds = Synced("Bonuses", "Wildwood kin raw food extra seconds", 120, "Uncooked food (berries, mushrooms, honey...) lasts this much longer at full strength.", new AcceptableValueRange<int>(0, 1800));
            EitrFromFood = Synced("Bonuses", "Runeblood eitr from food", 10, "Extra eitr while you have eitr food.", new AcceptableValueRange<int>(0, 100));
            TradeGoldPercent = Synced("Bonuses", "Hearthfolk trade gold percent", 5, "Extra coins when selling to a trader.", new AcceptableValueRange<int>(0, 50));
            JumpPercent = Synced("Bonuses", "Frostborn jump percent", 25f, "Stronger jumps (the same scale as Valheim's own jump bonus).");
            FallDamagePercent = Synced("Bonuses", "Frostborn fall damage reduction percent", 20f, "Less damage from falling.");
            AnimalDamage = Synced("Bonuses", "Wildwood kin damage vs animals", 5f, "Flat extra damage per hit to animals (boars, deer, wolves, lox... not bosses).");
            UndeadDamage = Synced("Bonuses", "Mirewalker damage vs undead", 5f, "Flat extra damage per hit to undead (skeletons, draugr, ghosts).");
            // These two are fractions, not percents. BonusLines multiplies by 100 and rounds for
            // display, so 0.03 is shown as "3%" and 0.10 as "10%".
            LightSpeedPerPiece = Synced("Bonuses", "Mirewalker speed per light piece", 0.03f, "Movement speed per equipped light armor piece (0.03 = 3%).");
            MediumArmorPerPiece = Synced("Bonuses", "Mirewalker armor per medium piece", 0.10f, "Armor of each equipped medium piece is raised by this fraction (0.10 = 10%).");
            DwegirUpgradeBonus = Synced("Bonuses", "Dwegir upgrade chance bonus", 15f, "Extra success chance (percentage points) when upgrading at the Forge of Potential: 65% becomes 80%. Has no effect if another mod already makes upgrades always succeed.");
            DwegirDurabilityPercent = Synced("Bonuses", "Dwegir crafted durability percent", 15f, "Items a Dwegir crafts get this much more max durability.");
            PouchWeightFactor = Synced("Bonuses", "Dwegir pouch weight factor", 0.5f, "Items in the Dwegir pouch weigh this fraction of their weight (0.5 = half).");

            // Each armor class is a single comma-separated string of prefab names. Built-in and
            // mod lists are kept in separate entries, and ArmorClasses.Load runs later in Awake
            // after all six are bound.
            LightArmor = Synced("Armor classes", "Light", "HelmetTrollLeather,ArmorTrollLeatherChest,ArmorTrollLeatherLegs,CapeTrollHide,HelmetLeather,ArmorLeatherChest,ArmorLeatherLegs,ArmorRagsChest,ArmorRagsLegs",
                "Prefab names of light armor pieces.");
            MediumArmor = Synced("Armor classes", "Medium", "HelmetFenring,ArmorFenringChest,ArmorFenringLegs,HelmetRoot,ArmorRootChest,ArmorRootLegs,CapeLox,HelmetBronze,ArmorBronzeChest,ArmorBronzeLegs,HelmetDrake,ArmorWolfChest,ArmorWolfLegs,CapeWolf",
                "Prefab names of medium armor pieces.");
            HeavyArmor = Synced("Armor classes", "Heavy", "HelmetIron,ArmorIronChest,ArmorIronLegs,HelmetPadded,ArmorPaddedCuirass,ArmorPaddedGreaves,HelmetCarapace,ArmorCarapaceChest,ArmorCarapaceLegs,HelmetMage,ArmorMageChest,ArmorMageLegs",
                "Prefab names of heavy armor pieces.");
            LightArmorMods = Synced("Armor classes", "Light (mods)", "HelmetHunter_TW,ArmorHunterChest_TW,ArmorHunterLegs_TW,HelmetHunterBM_TW,ArmorHunterChestBM_TW,ArmorHunterLegsBM_TW,HelmetHunterCarapace_TW,ArmorHunterChestCarapace_TW,ArmorHunterLegsCarapace_TW,HelmetHunterIron_TW,ArmorHunterChestIron_TW,ArmorHunterLegsIron_TW,HelmetHunterSilver_TW,ArmorHunterChestSilver_TW,ArmorHunterLegsSilver_TW,HelmetRogue_TW,ArmorRogueChest_TW,ArmorRogueLegs_TW,HelmetRogueBM_TW,ArmorRogueBMChest_TW,ArmorRogueBMLegs_TW,HelmetRogueCarapace_TW,ArmorRogueCarapaceChest_TW,ArmorRogueCarapaceLegs_TW,HelmetRogueIron_TW,ArmorRogueIronChest_TW,ArmorRogueIronLegs_TW,HelmetRogueSilver_TW,ArmorRogueSilverChest_TW,ArmorRogueSilverLegs_TW,HelmetLeather_TW,ArmorLeatherChest_TW,ArmorLeatherLegs_TW,CapeTrollBlack_TW",
                "Light armor from other mods (default: Therzie Armory). Names that are not installed are simply ignored.");
            MediumArmorMods = Synced("Armor classes", "Medium (mods)", "HelmetFenrir_TW,ArmorFenrirChest_TW,ArmorFenrirLegs_TW,HelmetFenrirBM_TW,ArmorFenrirBMChest_TW,ArmorFenrirBMLegs_TW,HelmetFenrirCarapace_TW,ArmorFenrirCarapaceChest_TW,ArmorFenrirCarapaceLegs_TW,HelmetRazorback_TW,ArmorRazorbackChest_TW,ArmorRazorbackLegs_TW,HelmetVigorous_TW,ArmorVigorousChest_TW,ArmorVigorousLegs_TW,HelmetVigorousBM_TW,ArmorVigorousBMChest_TW,ArmorVigorousBMLegs_TW,HelmetVigorousCarapace_TW,ArmorVigorousCarapaceChest_TW,ArmorVigorousCarapaceLegs_TW,HelmetVigorousIron_TW,ArmorVigorousIronChest_TW,ArmorVigorousIronLegs_TW,HelmetVigorousSilver_TW,ArmorVigorousSilverChest_TW,ArmorVigorousSilverLegs_TW,HelmetVidar_TW,ArmorVidarChest_TW,ArmorVidarLegs_TW,HelmetVidarBM_TW,ArmorVidarBMChest_TW,ArmorVidarBMLegs_TW,HelmetVidarCarapace_TW,ArmorVidarCarapaceChest_TW,ArmorVidarCarapaceLegs_TW,HelmetVidarFlametal_TW,ArmorVidarFlametalChest_TW,ArmorVidarFlametalLegs_TW,HelmetGrizzlyBear_TW",
                "Medium armor from other mods (default: Therzie Armory).");
            HeavyArmorMods = Synced("Armor classes", "Heavy (mods)", "HelmetWarrior_TW,ArmorWarriorChest_TW,ArmorWarriorLegs_TW,HelmetWarriorBM_TW,ArmorWarriorBMChest_TW,ArmorWarriorBMLegs_TW,HelmetWarriorCarapace_TW,ArmorWarriorCarapaceChest_TW,ArmorWarriorCarapaceLegs_TW,HelmetWarriorFlametal_TW,ArmorWarriorFlametalChest_TW,ArmorWarriorFlametalLegs_TW,HelmetWarriorSilver_TW,ArmorWarriorSilverChest_TW,ArmorWarriorSilverLegs_TW,HelmetBold_TW,ArmorBoldChest_TW,ArmorBoldLegs_TW,HelmetBoldCarapace_TW,ArmorBoldCarapaceChest_TW,ArmorBoldCarapaceLegs_TW,HelmetBoldFlametal_TW,ArmorBoldFlametalChest_TW,ArmorBoldFlametalLegs_TW,HelmetLegion_TW,ArmorLegionChest_TW,ArmorLegionLegs_TW,HelmetLegionFlametal_TW,ArmorLegionFlametalChest_TW,ArmorLegionFlametalLegs_TW",
                "Heavy armor from other mods (default: Therzie Armory).");

            // Power durations are stored as whole seconds, except Deep Delve, which is stored in
            // minutes; PowerText shows them in the same units.
            GlacierSkinSeconds = Synced("Powers", "Glacier Skin seconds", 25, "How long Glacier Skin lasts.");
            GlacierSkinArmor = Synced("Powers", "Glacier Skin armor", 30, "Armor added while Glacier Skin lasts (also resistant to slash, pierce and blunt).");
            BogveilSeconds = Synced("Powers", "Bogveil seconds", 60, "How long Bogveil lasts.");
            BeastcallSeconds = Synced("Powers", "Beastcall seconds", 60, "How long called animals stay at your side.");
            DeepDelveMinutes = Synced("Powers", "Deep Delve minutes", 3, "How long Deep Delve lasts.");

            // Master switch for the per-biome bonuses listed in its description. The three numeric
            // Homeland entries that follow configure individual races' bonuses.
            HomelandBonuses = Synced("Homeland", "Homeland bonuses", true,
                "Each race gets a bonus in its home biome (Frostborn: Mountain and night, Ashkin: Ashlands, Mirewalkers: Swamp, Wildwood kin: Black Forest, Runeblood: Mistlands, Hearthfolk: Meadows, Dwegir: underground, Berserkir: Plains).");
            StarlitDamagePercent = Synced("Homeland", "Frostborn night damage percent", 10f, "Extra damage for Frostborn at night (Starlit Hunt).");
            MistClearRadius = Synced("Homeland", "Runeblood mist clear radius", 25f, "Metres of Mistlands mist cleared around a Runeblood (a Wisplight clears much less).");
            PlainsRunStaminaPercent = Synced("Homeland", "Berserkir plains run stamina percent", 25f, "Less stamina used while running in the Plains.");

            // A comma-separated list of name fragments, not full creature names. The default,
            // "troll", also matches the "(not trolls)" wording that PowerText hard-codes for
            // Beastcall.
            BeastcallExcluded = Synced("Powers", "Beastcall excluded", "troll", "Comma-separated parts of creature names that never answer Beastcall.");

            CinderBurstRadius = Synced("Powers", "Cinder Burst radius", 8f, "Metres.");
            // Only the base value is stored here. The description says 1.5 per Clubs skill level
            // is added on top.
            CinderBurstDamage = Synced("Powers", "Cinder Burst fire damage", 30f, "Base fire damage; 1.5 per Clubs skill level is added.");
            BeastcallRadius = Synced("Powers", "Beastcall radius", 20f, "Metres.");
            RuneSightRadius = Synced("Powers", "Rune-sight radius", 300f, "Metres of map revealed.");
            HearthsongRadius = Synced("Powers", "Hearthsong radius", 15f, "Metres; players inside are healed too.");
            HearthsongHealPercent = Synced("Powers", "Hearthsong heal percent", 50f, "Percent of each player's own max health healed at once.");
            HearthsongHps = Synced("Powers", "Hearthsong heal per second", 5f, "Extra healing per second for 5 seconds after the song.");
            DeepDelveDamage = Synced("Powers", "Deep Delve pickaxe damage percent", 50f, "Extra pickaxe damage while Deep Delve lasts.");
            DeepDelveCarry = Synced("Powers", "Deep Delve carry weight", 100f, "Extra carry weight while Deep Delve lasts.");

            // Berserkir tuning: the adrenaline meter that triggers Rage, the Rage effects
            // themselves, and the stacking axe frenzy.
            AdrenalineMax = Synced("Berserkir", "Adrenaline max", 60f, "Adrenaline needed for Berserkir Rage.");
            AdrenalinePerHitDealt = Synced("Berserkir", "Adrenaline per hit dealt", 1f, "");
            AdrenalinePerHitTaken = Synced("Berserkir", "Adrenaline per hit taken", 1f, "");
            // Sets how often one point is lost out of combat. With the default of 3, a full meter
            // of 60 drains in about 180 seconds.
            AdrenalineDecaySeconds = Synced("Berserkir", "Adrenaline decay seconds", 3f, "Out of combat, 1 adrenaline is lost every this many seconds.");
            RageSeconds = Synced("Berserkir", "Rage seconds", 30f, "How long Berserkir Rage lasts.");
            RageSpeed = Synced("Berserkir", "Rage movement speed", 0.15f, "Movement speed during Rage (0.15 = +15%).");
            // The description states a floor of 1 HP per hit; Penalties and PowerText show this
            // percent as entered.
            RageHitHpPercent = Synced("Berserkir", "Rage HP cost per hit percent", 2f, "Each hit dealt during Rage costs this percent of max HP (never below 1 HP).");
            AxeStaminaPercent = Synced("Berserkir", "Axe stamina reduction percent", 20f, "Less stamina per axe attack.");
            // Counts hits in a row; with the default of 3, stacks begin on the third consecutive
            // hit. BonusLines quotes this number.
            FrenzyStartHit = Synced("Berserkir", "Axe frenzy starts at hit", 3, "Attack speed stacks start on this hit in a row.");
            FrenzyMaxStacks = Synced("Berserkir", "Axe frenzy max stacks", 5, "");
            FrenzySpeedPerStack = Synced("Berserkir", "Axe frenzy speed per stack", 0.05f, "Attack speed per stack (0.05 = 5%).");
            // Cost per new stack, not per hit. Penalties repeats it on the race screen.
            FrenzyHpPercent = Synced("Berserkir", "Axe frenzy HP cost percent", 1f, "Each new stack costs this percent of max HP (never below 1 HP).");
            FrenzyDecaySeconds = Synced("Berserkir", "Axe frenzy decay seconds", 4f, "Stacks are lost after this long without a hit.");
            FrenzyAllAxes = Synced("Berserkir", "Axe frenzy with any axe", true,
                "On: any axe (one-handed, two-handed, Berserkir axes). Off: only dual axes such as the Berserkir axes.");

            // Builds one cooldown entry for each race that has a built-in cooldown.
            // RaceDef.Cooldown is in seconds and is divided by 60 for the default, so a race with
            // 600 s gets an entry defaulting to 10 minutes. Because the key includes def.Name,
            // renaming a race creates a new config key.
            foreach (RaceDef def in Races.All)
            {
                if (def.Cooldown <= 0) continue;
                CooldownMinutes[def.Id] = Synced("Cooldowns", def.Name + " power cooldown (minutes)", def.Cooldown / 60f, def.PowerName + " cooldown.");
            }

            // Called after every config entry is bound.
            Portraits.Load();
            ArmorClasses.Load();
            Effects.Register();
        }

        /// <summary>
        /// Decides whether the mod runs at all and, if it does, installs the Harmony patches.
        /// Update and OnGUI rely on the Disabled and Started flags set here.
        /// </summary>
        void Start()
        {
            if (Chainloader.PluginInfos.ContainsKey(RacesOfValheimGuid))
            {
                // Returning here leaves Started false and applies no patches, so the mod has no
                // gameplay effect for this session.
                Disabled = true;
                Log.LogWarning("Races of Valheim is enabled, so BraroTro stays switched off. Disable Races of Valheim in r2modman to use it.");
                return;
            }
            // One Harmony instance, identified by the plugin GUID, owns every patch applied below.
            var harmony = new Harmony(GUID);
            // Only direct nested types of these six classes are scanned; GetNestedTypes does not
            // descend into types nested more deeply. Adding a new patch container therefore means
            // adding its host class to this array.
            foreach (var c in new[] { typeof(Patches), typeof(ArmorClasses), typeof(Berserkir), typeof(Dwegir), typeof(Homeland), typeof(Respec) })
            {
                foreach (var t in c.GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    // Nested types without a HarmonyPatch attribute, such as helpers or data
                    // types, are skipped instead of being handed to Harmony.
                    if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                    // Each patch class is applied inside its own try, so a class that fails to
                    // patch is logged and the remaining classes are still applied.
                    try
                    {
                        harmony.CreateClassProcessor(t).Patch();
                    }
                    catch (Exception e)
                    {
                        Log.LogError("Could not patch " + c.Name + "." + t.Name + ": " + e.Message);
                    }
                }
            }
            // Set even when some patch classes failed, so the mod runs with whatever patches did
            // apply.
            Started = true;
            Log.LogInfo(ModName + " " + Version + " loaded with " + Races.All.Count + " races. Power key: " + PowerKey.Value + ", race screen: " + MenuKey.Value);
        }

        /// <summary>
        /// Per-frame driver. Everything inside the try shares one handler, so an exception skips
        /// the rest of that frame's steps and the next frame starts fresh.
        /// </summary>
        void Update()
        {
            if (Disabled || !Started) return;
            try
            {
                // Runs before the local-player check, so the menu is updated every frame, even
                // when there is no local player.
                menu.Update();
                Player p = Player.m_localPlayer;
                if (p == null) return;
                // The power is used only when the race menu is closed, the key went down this
                // frame, and Effects.CanTakeKey accepts the key for this player.
                if (!RaceMenu.Open && PowerKey.Value.IsDown() && Effects.CanTakeKey(p)) Effects.TryUsePower(p);
                // Receives the real frame delta every frame, unlike the effects below, which run
                // on a one-second cadence.
                Berserkir.Update(p, Time.deltaTime);
                // Countdown driving the once-per-second Effects.Tick.
                tick -= Time.deltaTime;
                if (tick <= 0f)
                {
                    // Resets to a full second instead of adding one, so any overshoot is dropped.
                    // For example, if tick reached −0.02, the next tick still comes a full second
                    // later, so ticks can slip behind wall time on slow frames.
                    tick = 1f;
                    Effects.Tick(p);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so that a failure in one frame does not stop the
                // plugin.
                Log.LogError(e);
            }
        }

        /// <summary>
        /// When disabled, the normal menu is never drawn. The disabled notice appears only while
        /// FejdStartup.instance is non-null.
        /// </summary>
        void OnGUI()
        {
            if (Disabled)
            {
                if (FejdStartup.instance != null) RaceMenu.DrawDisabledNotice();
                return;
            }
            menu.OnGUI();
        }

        /// <summary>
        /// Returns the power cooldown in seconds. Races without a config entry, meaning those with
        /// a built-in Cooldown of 0 or less, return the built-in value unchanged. Configured
        /// minutes are floored at 0 and then multiplied by 60, so 2.5 gives 150 s and −1 gives 0.
        /// </summary>
        internal static float Cooldown(RaceDef r)
        {
            ConfigEntry<float> c;
            if (!CooldownMinutes.TryGetValue(r.Id, out c)) return r.Cooldown;
            return Mathf.Max(0f, c.Value) * 60f;
        }

        /// <summary>
        /// Swim and Fishing map to their own entries, and every other skill maps to SkillBonus.
        /// BonusLines uses this for skill slots 3 and 4 only, while slots 1 and 2 always show
        /// SkillBonus.
        /// </summary>
        internal static int ExtraSkillAmount(Skills.SkillType s)
        {
            if (s == Skills.SkillType.Swim) return SwimBonus.Value;
            if (s == Skills.SkillType.Fishing) return FishingBonus.Value;
            return SkillBonus.Value;
        }

        /// <summary>
        /// Builds the race screen's bonus text, one line per trait the race has, in a fixed order.
        /// Values are read on each call, so changes to the config appear the next time the list is
        /// built.
        /// </summary>
        internal static List<string> BonusLines(RaceDef r)
        {
            var l = new List<string>();
            if (r.BaseHealth) l.Add("+" + BaseHealthBonus.Value + " base health");
            if (r.BaseStamina) l.Add("+" + BaseStaminaBonus.Value + " base stamina");
            // Resist is nullable; its Value's string form is used directly as the resistance name.
            if (r.Resist != null) l.Add(r.Resist.Value + " resistance");
            // These two lines depend on the exact id strings "mirewalkers" and "frostborn", not on
            // a RaceDef flag.
            if (r.Id == "mirewalkers") l.Add("Never Wet");
            if (r.Id == "frostborn") l.Add("Never Cold");
            // Any multiplier above 1 counts as having the bonus, but the text shows the config
            // percent, not the RaceDef field.
            if (r.HealthRegen > 1f) l.Add("+" + HealthRegenPercent.Value + "% health regen");
            if (r.StaminaRegen > 1f) l.Add("+" + StaminaRegenPercent.Value + "% stamina regen");
            if (r.Skill1 != Skills.SkillType.None) l.Add("+" + SkillBonus.Value + " " + Races.SkillName(r.Skill1));
            if (r.Skill2 != Skills.SkillType.None) l.Add("+" + SkillBonus.Value + " " + Races.SkillName(r.Skill2));
            if (r.Skill3 != Skills.SkillType.None) l.Add("+" + ExtraSkillAmount(r.Skill3) + " " + Races.SkillName(r.Skill3));
            if (r.Skill4 != Skills.SkillType.None) l.Add("+" + ExtraSkillAmount(r.Skill4) + " " + Races.SkillName(r.Skill4));
            if (r.ToolStamina) l.Add("-" + ToolStaminaPercent.Value + "% stamina for tools");
            if (r.Agile) l.Add("+" + JumpPercent.Value + "% jump, -" + FallDamagePercent.Value + "% fall damage");
            if (r.BonusVsAnimals) l.Add("+" + AnimalDamage.Value + " damage to animals");
            if (r.BonusVsUndead) l.Add("+" + UndeadDamage.Value + " damage to undead");
            // Converts seconds to whole minutes. Mathf.RoundToInt rounds halves to the nearest
            // even number, so the default 120 shows "2 min", 150 shows "2 min" and 90 also shows
            // "2 min".
            if (r.RawFoodBonus) l.Add("Raw food lasts +" + Mathf.RoundToInt(RawFoodSeconds.Value / 60f) + " min");
            if (r.EitrFromFood) l.Add("+" + EitrFromFood.Value + " eitr from food");
            if (r.TradeGold) l.Add("+" + TradeGoldPercent.Value + "% gold from trades");
            // Both fractions are scaled to whole percents; with the defaults this shows "+3%
            // speed" and "+10% armor".
            if (r.ArmorStyle) l.Add("Each light armor piece +" + Mathf.RoundToInt(LightSpeedPerPiece.Value * 100) + "% speed, each medium +" + Mathf.RoundToInt(MediumArmorPerPiece.Value * 100) + "% armor");
            if (r.UpgradeLuck) l.Add("+" + DwegirUpgradeBonus.Value + "% Forge of Potential upgrade chance");
            if (r.CraftDurability) l.Add("+" + DwegirDurabilityPercent.Value + "% durability on crafts");
            if (r.Pouch) l.Add("2 pouch slots, half weight");
            // Berserk adds three lines, one of which repeats the frenzy start hit from config.
            if (r.Berserk)
            {
                l.Add("Heavy armor: no slowdown");
                l.Add("Axes: -" + AxeStaminaPercent.Value + "% stamina, faster from hit " + FrenzyStartHit.Value + " (costs HP)");
                l.Add("No trinkets");
            }
            return l;
        }

        /// <summary>
        /// Only the ids "frostborn", "dwegir" and "berserkir" produce penalty lines; any other id
        /// returns an empty list.
        /// </summary>
        internal static List<string> Penalties(RaceDef r)
        {
            var l = new List<string>();
            switch (r.Id)
            {
                case "frostborn":
                    l.Add("Glacier Skin slows you by 5% while it lasts");
                    break;
                case "dwegir":
                    l.Add("Items in the pouch do not count for crafting");
                    l.Add("The pouch empties into your inventory when you die");
                    break;
                case "berserkir":
                    l.Add("Cannot wear trinkets");
                    l.Add("Each axe-frenzy stack costs " + FrenzyHpPercent.Value + "% of max health");
                    l.Add("Each hit during Rage costs " + RageHitHpPercent.Value + "% of max health");
                    break;
            }
            return l;
        }

        /// <summary>
        /// Describes the race's power using the current config values. Any PowerKind without a
        /// case, including a race with no power, returns an empty string.
        /// </summary>
        internal static string PowerText(RaceDef r)
        {
            switch (r.Power)
            {
                case PowerKind.GlacierSkin: return GlacierSkinSeconds.Value + " s: +" + GlacierSkinArmor.Value + " armor and resistant to slash, pierce and blunt.";
                case PowerKind.CinderBurst: return "Fire blast hits every enemy within " + CinderBurstRadius.Value + " m and sets it burning.";
                case PowerKind.Bogveil: return BogveilSeconds.Value + " s near-silent and much harder to spot.";
                case PowerKind.Beastcall: return "Animals within " + BeastcallRadius.Value + " m (not trolls) fight beside you for " + BeastcallSeconds.Value + " s.";
                case PowerKind.RuneSight: return "Reveals the map " + RuneSightRadius.Value + " m around you.";
                // The 5-second duration of the heal-over-time is written into the text, not read
                // from config.
                case PowerKind.Hearthsong: return "Heals you and players within " + HearthsongRadius.Value + " m for " + HearthsongHealPercent.Value + "% health, then " + HearthsongHps.Value + " HP/s for 5 s.";
                case PowerKind.DeepDelve: return DeepDelveMinutes.Value + " min: +" + DeepDelveDamage.Value + "% pickaxe damage, +" + DeepDelveCarry.Value + " carry weight.";
                // RageSpeed is a fraction scaled to a rounded percent; the default 0.15 shows as
                // "+15% speed".
                case PowerKind.BerserkirRage: return "Automatic at " + AdrenalineMax.Value + " adrenaline (hits fill it): " + RageSeconds.Value + " s unkillable, +" + Mathf.RoundToInt(RageSpeed.Value * 100) + "% speed; hits cost " + RageHitHpPercent.Value + "% HP.";
                default: return "";
            }
        }
    }
}
