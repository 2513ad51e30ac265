/*
 * Gives each race a homeland status effect that is active only while its player stands in that
 * race's land, and gives Frostborn a separate night effect. Register builds every effect once,
 * stores it in the homes table and in starlit, and hands each one to Jotunn. It must run before
 * Tick, which reads those fields. Tick compares the player's race, biome, interior state and night
 * with the config switch, adds or removes effects through SetEffect, clears Cold and Wet, and
 * keeps one shared demister object for Runeblood. A Harmony prefix on SEMan.AddStatusEffect stops
 * Cold, Freezing and Wet from being applied in the first place.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OriginalRaces
{
    internal static class Homeland
    {
        // A kin's own land and what it gives there.
        internal struct Home
        {
            /// <summary>
            /// Ignored when Underground is true, because AtHome then only checks whether the player
            /// is indoors.
            /// </summary>
            public Heightmap.Biome Biome;
            public bool Underground;
            public string Name;
            public string Text;
        }

        /// <summary>
        /// Builds the home description fresh on every call, so the Frostborn, Runeblood and
        /// Berserkir texts show the config values at the moment of the call. Register calls it
        /// once, so the tooltips keep the values from startup.
        /// </summary>
        internal static Home Of(RaceDef r)
        {
            switch (r.Id)
            {
                case "frostborn":
                    return new Home { Biome = Heightmap.Biome.Mountain, Name = "Mountain",
                        Text = "No Freezing. At night: never Cold, +" + Plugin.StarlitDamagePercent.Value + "% damage, +10% stamina regen (anywhere)." };
                case "ashkin":
                    return new Home { Biome = Heightmap.Biome.AshLands, Name = "Ashlands", Text = "+15% damage, +10% stamina regen." };
                case "mirewalkers":
                    return new Home { Biome = Heightmap.Biome.Swamp, Name = "Swamp", Text = "+10% movement speed." };
                case "wildwood":
                    return new Home { Biome = Heightmap.Biome.BlackForest, Name = "Black Forest", Text = "Harder to spot, +10% stamina regen." };
                case "runeblood":
                    return new Home { Biome = Heightmap.Biome.Mistlands, Name = "Mistlands", Text = "The mist clears " + Plugin.MistClearRadius.Value + " m around you, +25% eitr regen." };
                case "hearthfolk":
                    return new Home { Biome = Heightmap.Biome.Meadows, Name = "Meadows", Text = "+25% health regen, +10% stamina regen." };
                case "dwegir":
                    return new Home { Underground = true, Name = "Underground", Text = "In caves, crypts and mines: +15% damage, +10% stamina regen." };
                case "berserkir":
                    return new Home { Biome = Heightmap.Biome.Plains, Name = "Plains", Text = "-" + Plugin.PlainsRunStaminaPercent.Value + "% stamina used while running." };
            }
            // An id that matches no case gives an empty Home, whose Name and Text are null.
            return default;
        }

        /// <summary>
        /// Keyed by race id and filled by Register. Tick walks the whole table so that every race's
        /// effect is checked, not only the current race's effect.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> homes = new Dictionary<string, SE_Stats>();
        private static SE_Stats starlit;
        /// <summary>
        /// A single static object, so only one player can hold the mist-clearing sphere at a time.
        /// </summary>
        private static GameObject demister;

        /// <summary>
        /// Reads SEMan's private m_character field, which is how the prefix finds the player behind
        /// a status manager.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanChar =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        private static void Add(StatusEffect se)
        {
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }

        internal static void Register()
        {
            foreach (RaceDef r in Races.All)
            {
                Home h = Of(r);
                SE_Stats s = ScriptableObject.CreateInstance<SE_Stats>();
                // SetEffect finds the effect again through its NameHash, so each race needs its
                // own distinct name.
                s.name = "RotR_Home_" + r.Id;
                s.m_name = "Homeland: " + h.Name;
                s.m_tooltip = r.Name + " are at home here.\n" + h.Text;
                s.m_icon = Portraits.Icon(r.Id);
                // A ttl of zero gives no timer, so the effect stays until SetEffect removes it.
                s.m_ttl = 0;
                // Frostborn and Berserkir get no stats here. The Berserkir run drain is written in
                // Tick from config, and the Frostborn benefits come from the Cold and Freezing
                // blocking and from starlit.
                switch (r.Id)
                {
                    case "ashkin":
                        s.m_modifyAttackSkill = Skills.SkillType.All;
                        s.m_damageModifier = 1.15f;
                        s.m_staminaRegenMultiplier = 1.1f;
                        break;
                    // The speed modifier is an added fraction, so 0.1 is the +10% movement speed.
                    case "mirewalkers": s.m_speedModifier = 0.1f; break;
                    case "wildwood":
                        s.m_stealthModifier = -0.3f;
                        s.m_staminaRegenMultiplier = 1.1f;
                        break;
                    case "runeblood": s.m_eitrRegenMultiplier = 1.25f; break;
                    case "hearthfolk":
                        s.m_healthRegenMultiplier = 1.25f;
                        s.m_staminaRegenMultiplier = 1.1f;
                        break;
                    case "dwegir":
                        s.m_modifyAttackSkill = Skills.SkillType.All;
                        s.m_damageModifier = 1.15f;
                        s.m_staminaRegenMultiplier = 1.1f;
                        break;
                }
                homes[r.Id] = s;
                Add(s);
            }

            // The damage multiplier is left unset here because Tick writes it from config on every
            // call.
            starlit = ScriptableObject.CreateInstance<SE_Stats>();
            starlit.name = "RotR_Starlit";
            starlit.m_name = "Starlit Hunt";
            starlit.m_tooltip = "The cold of night only sharpens a Frostborn.";
            starlit.m_icon = Portraits.Icon("frostborn");
            starlit.m_modifyAttackSkill = Skills.SkillType.All;
            starlit.m_staminaRegenMultiplier = 1.1f;
            Add(starlit);
        }

        /// <summary>
        /// For a surface race, a cave or building inside its own biome does not count as home. For
        /// Dwegir, any interior counts, whatever the biome.
        /// </summary>
        internal static bool AtHome(Player p, RaceDef r)
        {
            Home h = Of(r);
            return h.Underground ? p.InInterior() : (!p.InInterior() && p.GetCurrentBiome() == h.Biome);
        }

        internal static bool IsNight()
        {
            // The null check keeps this false when no environment manager exists, so nothing
            // dereferences a missing EnvMan.
            return EnvMan.instance != null && EnvMan.IsNight();
        }

        internal static void Tick(Player p, RaceDef race)
        {
            SEMan seman = p.GetSEMan();
            // When allowed is false, every want below is false, so all of this player's homeland
            // effects, starlit and the demister are removed.
            bool allowed = Plugin.HomelandBonuses.Value && race != null && !p.IsDead();

            foreach (KeyValuePair<string, SE_Stats> kv in homes)
            {
                // Only the entry for the player's own race can be wanted. Every other entry is
                // removed if it is present.
                bool want = allowed && kv.Key == race.Id && AtHome(p, race);
                // Written before SetEffect so the asset carries the current config value. For
                // example, a setting of 20 gives -20/100 = -0.2.
                if (want && kv.Key == "berserkir") kv.Value.m_runStaminaDrainModifier = -Plugin.PlainsRunStaminaPercent.Value / 100f;
                // Log lines are produced only for the player's own race, so removing other races'
                // entries stays silent.
                SetEffect(seman, kv.Value, want, race != null && kv.Key == race.Id ? "Homeland " + Of(race).Name : null);
            }

            // Starlit depends only on night and not on biome, which matches the "(anywhere)" in
            // the Frostborn text.
            bool starlitWant = allowed && race.Id == "frostborn" && IsNight();
            // For example, a setting of 20 gives a multiplier of 1 + 20/100 = 1.2.
            starlit.m_damageModifier = 1f + Plugin.StarlitDamagePercent.Value / 100f;
            SetEffect(seman, starlit, starlitWant, "Starlit Hunt");

            // Only the vanilla Cold and Wet statuses are removed.
            if (Plugin.HomelandBonuses.Value && race != null && race.Id == "frostborn") seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            // This runs whatever the biome, so it clears a Cold or Wet status that was added
            // before the prefix below could stop it.
            if (Plugin.HomelandBonuses.Value && race != null && race.Id == "mirewalkers") seman.RemoveStatusEffect(SEMan.s_statusEffectWet, true);

            UpdateDemister(p, allowed && race.Id == "runeblood" && AtHome(p, race));
        }

        // Blocks Cold for Frostborn (and Freezing in their homeland) and Wet for Mirewalkers.
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new[] {
            typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class BlockEnvironment
        {
            // Returning false skips the game's AddStatusEffect and leaves __result null, so
            // callers see that nothing was added. Frostborn lose Cold everywhere but Freezing only
            // at home. For a non-player character the cast gives null, which is passed to
            // Effects.GetRace unchanged.
            private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
            {
                if (!Plugin.HomelandBonuses.Value) return true;
                Player player = SemanChar(__instance) as Player;
                RaceDef race = Effects.GetRace(player);
                if (race == null) return true;

                bool blockCold = race.Id == "frostborn"
                    && (nameHash == SEMan.s_statusEffectCold
                        || (nameHash == SEMan.s_statusEffectFreezing && AtHome(player, race)));
                bool blockWet = race.Id == "mirewalkers" && nameHash == SEMan.s_statusEffectWet;
                if (!blockCold && !blockWet) return true;

                __result = null; // not applied
                return false;
            }
        }

        /// <summary>
        /// Acts only when the wanted state differs from the current one. Calling it every tick
        /// therefore neither stacks copies nor spams the log, and it logs only real changes.
        /// </summary>
        private static void SetEffect(SEMan seman, StatusEffect se, bool want, string logName)
        {
            bool have = seman.HaveStatusEffect(se.NameHash());
            if (want && !have)
            {
                seman.AddStatusEffect(se, false, 0, 0f, -1);
                if (logName != null) Plugin.Log.LogInfo(logName + " bonus on.");
            }
            else if (!want && have)
            {
                seman.RemoveStatusEffect(se.NameHash(), true);
                if (logName != null) Plugin.Log.LogInfo(logName + " bonus off.");
            }
        }

        // Mistlands mist clearing through the game's own demister component.
        private static void UpdateDemister(Player p, bool want)
        {
            // Unity's overloaded null test also treats an object that was already destroyed as
            // null.
            if (!want)
            {
                if (demister != null) { UnityEngine.Object.Destroy(demister); demister = null; }
                return;
            }

            // The existing object is reused only while it is still parented to this player. A
            // different player, or a destroyed object, leads to a fresh one below.
            if (demister != null && demister.transform.parent == p.transform)
            {
                // Follow changes to the configured radius.
                ParticleSystemForceField live = demister.GetComponent<ParticleSystemForceField>();
                // The approximate comparison avoids writing the radius on every tick when it has
                // not changed.
                if (live != null && !Mathf.Approximately(live.endRange, Plugin.MistClearRadius.Value))
                    live.endRange = Plugin.MistClearRadius.Value;
                return;
            }
            if (demister != null) UnityEngine.Object.Destroy(demister);
            demister = new GameObject("RotR_RunebloodDemister");
            demister.SetActive(false);
            demister.transform.SetParent(p.transform, false);
            // The sphere is centred one metre above the player's pivot.
            demister.transform.localPosition = Vector3.up;

            ParticleSystemForceField field = demister.AddComponent<ParticleSystemForceField>();
            // A sphere from zero out to the configured radius, with no gravity and no direction,
            // so it marks a region without pushing particles itself.
            field.shape = ParticleSystemForceFieldShape.Sphere;
            field.startRange = 0f;
            field.endRange = Plugin.MistClearRadius.Value;
            field.gravity = 0f;
            field.directionX = field.directionY = field.directionZ = 0f;
            Demister script = demister.AddComponent<Demister>();
            script.m_forceField = field;
            script.m_disableForcefieldDelay = 0f;
            demister.SetActive(true);
            Plugin.Log.LogInfo("Runeblood mist sight on (" + Plugin.MistClearRadius.Value + " m).");
        }
    }
}
