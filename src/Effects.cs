/*
 * Gives each player a race-based passive status effect and a race power on a key, with a cooldown.
 * Register builds the shared status-effect templates once, so it must run before Tick, TryUsePower
 * or ShowRecharge use them. Tick runs per player. It keeps only the current race's passive on the
 * player, restores the recharge countdown, and ends Beastcall tames that have run out. TryUsePower
 * checks the race and the stored ready time, runs DoPower, and on success stamps the next ready
 * time into the player's custom data. Fx sends visual effects as a routed RPC, and SpawnFx on each
 * peer turns them into local visuals.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OriginalRaces
{
    // The real things each race and its powers do.
    internal static class Effects
    {
        /// <summary>
        /// Key in the player's m_customData under which the chosen race's Id is stored as a string.
        /// </summary>
        internal const string RaceKey = "RotR.Race";
        /// <summary>
        /// Key for the game time, in seconds, at which the power is usable again, stored as an
        /// invariant-culture number string.
        /// </summary>
        private const string ReadyKey = "RotR.PowerReadyAt";
        /// <summary>
        /// ZDO long holding the Beastcall end time in milliseconds of game time; 0 or absent means
        /// the creature is not under Beastcall.
        /// </summary>
        private const string BeastKey = "RotR.BeastcallUntil";
        private const string FxRpc = "RotR_Fx";

        /// <summary>
        /// Shared templates created in Register; DoPower writes config values into their fields on
        /// every cast, just before adding them, so config changes take effect on the next use.
        /// </summary>
        private static SE_Stats glacier, bogveil, recharge, hearthsong, deepDelve;
        /// <summary>
        /// One passive effect per race Id; Tick walks this map to add the matching one and remove
        /// every other.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> passives
            = new Dictionary<string, SE_Stats>();
        /// <summary>
        /// Set once the Hearthsong visual lookup has run, so it happens only once after a ZNetScene
        /// exists.
        /// </summary>
        private static bool hearthVfx;

        /// <summary>
        /// Counts Tick calls so the look rule runs on every fifth call instead of every tick.
        /// </summary>
        private static int lookTick;

        /// <summary>
        /// Returns null when there is no player, no custom data or no stored race; otherwise
        /// resolves the stored Id through Races.Get.
        /// </summary>
        internal static RaceDef GetRace(Player p)
        {
            if (p == null || p.m_customData == null) return null;
            string id;
            return p.m_customData.TryGetValue(RaceKey, out id) ? Races.Get(id) : null;
        }

        /// <summary>
        /// False when the player has no race; otherwise the predicate's result for that race.
        /// </summary>
        internal static bool Is(Player p, System.Func<RaceDef, bool> test)
        {
            RaceDef r = GetRace(p);
            return r != null && test(r);
        }

        /// <summary>
        /// A null race clears the stored key; status effects are not touched here, and the next
        /// Tick adds or removes the passive to match.
        /// </summary>
        internal static void SetRace(Player p, RaceDef r)
        {
            if (r == null) p.m_customData.Remove(RaceKey);
            else p.m_customData[RaceKey] = r.Id;
        }

        /// <summary>
        /// Builds an SE_Stats with the asset name "RotR_" + id and the race portrait as icon;
        /// callers set the stats and may replace the icon afterwards.
        /// </summary>
        private static SE_Stats NewSE(string id, string name, string tooltip, string icon)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "RotR_" + id;
            se.m_name = name;
            se.m_tooltip = tooltip;
            se.m_icon = Portraits.Icon(icon);
            return se;
        }

        /// <summary>
        /// Registers the effect through Jotunn's ItemManager so it is known to the game by name.
        /// </summary>
        private static void Add(StatusEffect se)
            => Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                new Jotunn.Entities.CustomStatusEffect(se, false));

        /// <summary>
        /// Passives come first, one per race in Races.All. Then the four power effects, the
        /// recharge countdown, the rage effect and Homeland's own registration follow.
        /// </summary>
        internal static void Register()
        {
            foreach (RaceDef r in Races.All)
            {
                // The tooltip starts empty; FillPassive writes it from the race's data.
                SE_Stats se = NewSE(r.Id, r.Name, "", r.Id);
                FillPassive(se, r);
                passives[r.Id] = se;
                Add(se);
            }

            glacier = NewSE("GlacierSkin", "Glacier Skin",
                "Ice hardens over your skin.", "frostborn");
            // Glacier Skin costs 5% speed and makes slash, pierce and blunt resisted; its duration
            // and armor come from config in DoPower.
            glacier.m_speedModifier = -0.05f;
            glacier.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt,  m_modifier = HitData.DamageModifier.Resistant },
            };
            glacier.m_icon = Portraits.PowerIcon(PowerKind.GlacierSkin);
            Add(glacier);

            bogveil = NewSE("Bogveil", "Bogveil", "Marsh-mist clings to you.", "mirewalkers");
            // Negative modifiers lower the noise and stealth values for as long as Bogveil lasts.
            bogveil.m_noiseModifier = -0.8f;
            bogveil.m_stealthModifier = -0.7f;
            bogveil.m_icon = Portraits.PowerIcon(PowerKind.Bogveil);
            Add(bogveil);

            hearthsong = NewSE("Hearthsong", "Hearthsong", "A warm song mends your wounds.", "hearthfolk");
            // A 5 s window that heals once per second. DoPower sets the total as HearthsongHps ×
            // 5, so 4 hps gives 20 health over five ticks.
            hearthsong.m_ttl = 5f;
            hearthsong.m_healthOverTimeDuration = 5f;
            hearthsong.m_healthOverTimeInterval = 1f;
            hearthsong.m_icon = Portraits.PowerIcon(PowerKind.Hearthsong);
            Add(hearthsong);

            deepDelve = NewSE("DeepDelve", "Deep Delve",
                "The stone gives way to you.", "dwegir");
            // Ties the effect to pickaxe attacks, so the damage modifier DoPower sets applies to
            // pickaxe use.
            deepDelve.m_modifyAttackSkill = Skills.SkillType.Pickaxes;
            deepDelve.m_icon = Portraits.PowerIcon(PowerKind.DeepDelve);
            Add(deepDelve);

            recharge = NewSE("Recharge", "Race power recharging",
                "Your race power can be used again when this runs out.", "frostborn");
            // Shown as a cooldown icon; the name, icon and real duration are filled in per race by
            // ShowRecharge.
            recharge.m_cooldownIcon = true;
            recharge.m_ttl = 60f; // ShowRecharge sets the real remaining time
            Add(recharge);
            Add(Berserkir.BuildRage());
            Homeland.Register();
        }

        /// <summary>
        /// Writes the tooltip and stats of one race's passive from config. It is called at
        /// registration and again each time the passive is added in Tick.
        /// </summary>
        private static void FillPassive(SE_Stats se, RaceDef r)
        {
            // Drops bonus lines for resistance, regen, jump and the exact "+bonus skill" text of
            // Skill1 and Skill2, since those are set as stats on the effect below.
            List<string> lines = Plugin.BonusLines(r).Where(l =>
                    !l.EndsWith(" resistance") && !l.Contains(" regen") && !l.Contains("% jump")
                    && !(r.Skill1 != Skills.SkillType.None && l == "+" + Plugin.SkillBonus.Value + " " + Races.SkillName(r.Skill1))
                    && !(r.Skill2 != Skills.SkillType.None && l == "+" + Plugin.SkillBonus.Value + " " + Races.SkillName(r.Skill2))).ToList();
            // Races with a cooldown get a "Power (key): name" line; races without one get a line
            // saying the power comes with full adrenaline.
            se.m_tooltip = r.Tagline + "\n"
                + (r.Cooldown > 0f
                    ? "Power (" + Plugin.PowerKey.Value + "): " + r.PowerName
                    : r.PowerName + " comes with full adrenaline.") + "\n"
                + string.Join("\n", lines);
            // A ttl of 0 keeps the passive from running out; only Tick removes it.
            se.m_ttl = 0f;
            // Adds one Resistant entry when the race has a resistance type, otherwise an empty
            // list.
            se.m_mods = r.Resist.HasValue
                ? new List<HitData.DamageModPair>
                  {
                      new HitData.DamageModPair { m_type = r.Resist.Value, m_modifier = HitData.DamageModifier.Resistant },
                  }
                : new List<HitData.DamageModPair>();
            // The race values only act as switches above 1; the amount comes from config, so 25
            // percent gives a multiplier of 1.25.
            se.m_healthRegenMultiplier = r.HealthRegen > 1f
                ? 1f + Plugin.HealthRegenPercent.Value / 100f : 1f;
            se.m_staminaRegenMultiplier = r.StaminaRegen > 1f
                ? 1f + Plugin.StaminaRegenPercent.Value / 100f : 1f;
            // Agile races jump higher by JumpPercent/100 on the vertical axis (20 gives 0.2) and
            // take FallDamagePercent less fall damage.
            se.m_jumpModifier = r.Agile
                ? new Vector3(0f, Plugin.JumpPercent.Value / 100f, 0f) : Vector3.zero;
            se.m_fallDamageModifier = r.Agile ? -Plugin.FallDamagePercent.Value / 100f : 0f;
            // Tool stamina use drops by ToolStaminaPercent when the race has ToolStamina.
            se.m_homeItemStaminaUseModifier = r.ToolStamina
                ? -Plugin.ToolStaminaPercent.Value / 100f : 0f;
            // Only Skill1 and Skill2 get the bonus here; SkillReport also lists Skill3 and Skill4.
            se.m_skillLevel = r.Skill1;
            se.m_skillLevelModifier = r.Skill1 != Skills.SkillType.None ? Plugin.SkillBonus.Value : 0f;
            se.m_skillLevel2 = r.Skill2;
            se.m_skillLevelModifier2 = r.Skill2 != Skills.SkillType.None ? Plugin.SkillBonus.Value : 0f;
        }

        // -------------------------------------------------------------- upkeep

        internal static void Tick(Player p)
        {
            PendingRace.Tick(p);
            SEMan sem = p.GetSEMan();
            RaceDef race = GetRace(p);

            // Adds the passive only to a living player whose race matches the key, and removes any
            // other passive the player still has.
            foreach (var kv in passives)
            {
                bool should = race != null && kv.Key == race.Id;
                bool has = sem.HaveStatusEffect(kv.Value.NameHash());
                if (should && !has && !p.IsDead())
                {
                    // Refilled before adding so tooltip and stats reflect the current config
                    // values.
                    FillPassive(kv.Value, race);
                    sem.AddStatusEffect(kv.Value);
                    Plugin.Log.LogInfo("Race effect active on " + p.GetPlayerName() + ": "
                        + race.Name + " [" + string.Join(", ", Plugin.BonusLines(race)) + "]"
                        + SkillReport(p, race));
                }
                else if (!should && has)
                {
                    sem.RemoveStatusEffect(kv.Value.NameHash(), true);
                }
            }

            // These upkeep steps run on every tick, even for a player without a race.
            EnsureHearthVfx();
            Dwegir.Tick(p);
            // Any exception from the armor check is swallowed so the rest of the tick still runs.
            try { ArmorClasses.Validate(); } catch { }
            Homeland.Tick(p, race);
            ExpireBeasts();

            if (race == null) return;
            // If more than a second of cooldown remains but the recharge effect is missing, it is
            // shown again with the time left from the stored stamp.
            double left = ReadyAt(p, race) - Now();
            if (left > 1 && !sem.HaveStatusEffect(recharge.NameHash()))
                ShowRecharge(p, race, (float)left);

            // With the counter at 5, the look rule is checked on every fifth Tick.
            if (++lookTick >= 5)
            {
                lookTick = 0;
                if (Looks.EnforceLook(p, race, null)) Plugin.Log.LogInfo(race.Name + " look rule applied to " + p.GetPlayerName() + ".");
            }
        }

        /// <summary>
        /// For each race skill, reports the raw level and the level after status effects modify it,
        /// e.g. " | name 20 -&gt; 30".
        /// </summary>
        private static string SkillReport(Player p, RaceDef r)
        {
            string s = "";
            foreach (Skills.SkillType skill in new[] { r.Skill1, r.Skill2, r.Skill3, r.Skill4 })
            {
                if (skill == Skills.SkillType.None) continue;
                float lvl = p.GetSkills().GetSkillLevel(skill);
                float eff = lvl;
                p.GetSEMan().ModifySkillLevel(skill, ref eff);
                s += " | " + Races.SkillName(skill) + " " + lvl.ToString("0") + " -> " + eff.ToString("0");
            }
            return s;
        }

        /// <summary>
        /// Tries three health prefabs in order and attaches the first one found as Hearthsong's
        /// start effect. The flag is set before searching, so a miss is not retried.
        /// </summary>
        private static void EnsureHearthVfx()
        {
            if (hearthVfx || ZNetScene.instance == null) return;
            hearthVfx = true;
            foreach (string pref in new[] { "vfx_Potion_health_medium", "vfx_Potion_health_minor", "vfx_HealthUpgrade" })
            {
                GameObject go = ZNetScene.instance.GetPrefab(pref);
                if (go == null) continue;
                hearthsong.m_startEffects = new EffectList
                {
                    m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = go, m_enabled = true, m_attach = true } },
                };
                Plugin.Log.LogInfo("Hearthsong effect: " + pref);
                return;
            }
        }

        /// <summary>No game input should reach a power: chat, a console/GUI screen
        /// or a crafting station have the keyboard.</summary>
        internal static bool CanTakeKey(Player p)
        {
            if (p.IsDead() || p.InIntro() || p.IsTeleporting()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || TextInput.IsVisible()) return false;
            if (StoreGui.IsVisible() || TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
            GameObject hover = p.GetHoverObject();
            // Also refuses while the crosshair is over a creature or player.
            if (hover != null && hover.GetComponentInParent<Character>() != null) return false;
            return true;
        }

        // ----------------------------------- power cooldown (server-side stamp)

        internal static double Now()
            => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>
        /// Returns 0, meaning ready, when the stamp is missing or unparsable. It also returns 0
        /// when the stamp lies further ahead than cooldown + 5 s: with a 300 s cooldown, a stamp
        /// 400 s in the future is ignored.
        /// </summary>
        private static double ReadyAt(Player p, RaceDef r)
        {
            string s;
            double d;
            if (!p.m_customData.TryGetValue(ReadyKey, out s) || !double.TryParse(s,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out d)) return 0;
            if (d - Now() > Plugin.Cooldown(r) + 5f) return 0; // stale stamp from another world
            return d;
        }

        /// <summary>
        /// Clears the stamp and removes the countdown, so the power is usable at once.
        /// </summary>
        internal static void ResetPower(Player p)
        {
            p.m_customData.Remove(ReadyKey);
            if (recharge != null)
                p.GetSEMan().RemoveStatusEffect(recharge.NameHash(), true);
        }

        /// <summary>
        /// Positive while recharging, zero or negative once ready.
        /// </summary>
        internal static double PowerSecondsLeft(Player p, RaceDef r)
            => ReadyAt(p, r) - Now();

        /// <summary>
        /// Runs when the power key is used. Without a race, or for the adrenaline-driven rage, it
        /// only shows a message; while recharging it shows the time left.
        /// </summary>
        internal static void TryUsePower(Player p)
        {
            RaceDef race = GetRace(p);
            if (race == null)
            {
                p.Message(MessageHud.MessageType.Center,
                    "You have no race yet. Press " + Plugin.MenuKey.Value + " to choose one.");
                return;
            }

            if (race.Power == PowerKind.BerserkirRage)
            {
                p.Message(MessageHud.MessageType.Center,
                    "Berserkir Rage comes by itself when your adrenaline is full ("
                    + Mathf.FloorToInt(Berserkir.Adrenaline) + "/" + Plugin.AdrenalineMax.Value + ")");
                return;
            }

            double left = ReadyAt(p, race) - Now();
            if (left > 0)
            {
                p.Message(MessageHud.MessageType.Center,
                    race.PowerName + " is ready in " + FormatTime(left));
                return;
            }

            bool did;
            // A throwing power counts as not used, so no cooldown is stamped.
            try { did = DoPower(p, race); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(race.PowerName + " failed: " + ex);
                did = false;
            }
            if (!did) return;

            float seconds = Plugin.Cooldown(race);
            // Stored as invariant text to match ReadyAt's parse. With a cooldown of 0 the stamp
            // equals now, so the power is ready again immediately.
            p.m_customData[ReadyKey] = (Now() + seconds)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only powers that recharge show the countdown.
            if (seconds > 0f) ShowRecharge(p, race, seconds);
            Plugin.Log.LogInfo(p.GetPlayerName() + " used " + race.PowerName
                + " (cooldown " + FormatTime(seconds) + ").");
        }

        /// <summary>
        /// Renames and re-icons the shared recharge template for this race, then adds it with
        /// reset. It sets the returned instance's ttl and zeroes its private m_time by reflection,
        /// so the countdown starts full.
        /// </summary>
        private static void ShowRecharge(Player p, RaceDef race, float seconds)
        {
            recharge.m_name = race.PowerName + " recharging";
            recharge.m_icon = Portraits.PowerIcon(race.Power) ?? Portraits.Icon(race.Id);
            StatusEffect se = p.GetSEMan().AddStatusEffect(recharge, true);
            if (se != null)
            {
                se.m_ttl = seconds;
                AccessTools.Field(typeof(StatusEffect), "m_time").SetValue(se, 0f);
            }
        }

        /// <summary>
        /// Rounds up to whole seconds: 42.3 gives "43 s", 59.2 gives "1:00" and 125 gives "2:05".
        /// </summary>
        internal static string FormatTime(double s)
        {
            int t = Mathf.CeilToInt((float)s);
            return t < 60 ? t + " s" : (t / 60) + ":" + (t % 60).ToString("00");
        }

        // ------------------------------------------------------------- powers

        private static bool DoPower(Player p, RaceDef race)
        {
            // Returns true only when the power took effect, which is what triggers the cooldown.
            // Beastcall with no creature, RuneSight without a minimap and unknown kinds return
            // false.
            SEMan sem = p.GetSEMan();
            switch (race.Power)
            {
                case PowerKind.GlacierSkin:
                    glacier.m_ttl = Plugin.GlacierSkinSeconds.Value;
                    glacier.m_addArmor = Plugin.GlacierSkinArmor.Value;
                    sem.AddStatusEffect(glacier, true);
                    Fx(p, "vfx_Frost", "fx_iceshard_hit", "vfx_HitSparks");
                    p.Message(MessageHud.MessageType.Center, "Glacier Skin");
                    return true;

                case PowerKind.Bogveil:
                    bogveil.m_ttl = Plugin.BogveilSeconds.Value;
                    sem.AddStatusEffect(bogveil, true);
                    Fx(p, "vfx_Smoke", "vfx_Puke");
                    p.Message(MessageHud.MessageType.Center, "Bogveil");
                    return true;

                case PowerKind.DeepDelve:
                    // Minutes become seconds; a damage setting of 50 gives a multiplier of 1.5.
                    deepDelve.m_ttl = Plugin.DeepDelveMinutes.Value * 60f;
                    deepDelve.m_damageModifier = 1f + Plugin.DeepDelveDamage.Value / 100f;
                    deepDelve.m_addMaxCarryWeight = Plugin.DeepDelveCarry.Value;
                    sem.AddStatusEffect(deepDelve, true);
                    Fx(p, "vfx_RockHit", "vfx_HitSparks");
                    p.Message(MessageHud.MessageType.Center, "Deep Delve");
                    return true;

                case PowerKind.CinderBurst:
                {
                    float radius = Plugin.CinderBurstRadius.Value;
                    // Fire damage grows with Clubs level: a base of 30 at Clubs 20 gives 30 + 30 =
                    // 60.
                    float damage = Plugin.CinderBurstDamage.Value
                        + 1.5f * p.GetSkills().GetSkillLevel(Skills.SkillType.Clubs);
                    int struck = 0;
                    // Iterates a copy, so changes to the live character list while dealing damage
                    // do not break the loop.
                    foreach (Character c in Character.GetAllCharacters().ToList())
                    {
                        // Skips the caster, players, the dead, tamed creatures, player-side
                        // factions and beasts under Beastcall. Then it keeps only those in range
                        // that the game treats as enemies of the caster.
                        if (c == null || c == p || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                        if (c.m_faction == Character.Faction.Players || c.m_faction == Character.Faction.PlayerSpawned) continue;
                        ZNetView nview = c.GetComponent<ZNetView>();
                        if (nview != null && nview.IsValid() && nview.GetZDO().GetLong(BeastKey, 0L) > 0L) continue;
                        if (Vector3.Distance(c.transform.position, p.transform.position) > radius) continue;
                        if (!BaseAI.IsEnemy(p, c)) continue;
                        HitData hit = new HitData();
                        hit.m_damage.m_fire = damage;
                        hit.m_point = c.GetCenterPoint();
                        hit.m_dir = (c.transform.position - p.transform.position).normalized;
                        hit.m_pushForce = 30f;
                        hit.SetAttacker(p);
                        c.Damage(hit);
                        struck++;
                    }
                    Fx(p, "fx_fireball_staff_explosion", "vfx_FireballHit", "vfx_HitSparks");
                    p.Message(MessageHud.MessageType.Center, "Cinder Burst (" + struck + " hit)");
                    Plugin.Log.LogInfo("Cinder Burst: " + damage.ToString("0") + " fire damage to " + struck + " enemies.");
                    return true;
                }

                case PowerKind.Beastcall:
                {
                    float radius = Plugin.BeastcallRadius.Value;
                    // End time in seconds; it is stored on the creature as milliseconds in a long.
                    double until = Now() + Plugin.BeastcallSeconds.Value;
                    // Comma-separated, lowercased and trimmed names. Each one excludes any
                    // creature whose prefab name plus display name contains it, so "wolf" excludes
                    // every creature with wolf in either name.
                    string[] excluded = (Plugin.BeastcallExcluded.Value ?? "").ToLowerInvariant()
                        .Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                    int tamed = 0;
                    foreach (Character c in Character.GetAllCharacters().ToList())
                    {
                        if (c == null || c.IsPlayer() || c.IsDead() || c.IsBoss() || c.IsTamed()) continue;
                        if (c.m_faction == Character.Faction.Boss || c.m_faction == Character.Faction.Players) continue;
                        // Only creatures with a Tameable component, or in the AnimalsVeg faction,
                        // can answer.
                        if (c.GetComponent<Tameable>() == null && c.m_faction != Character.Faction.AnimalsVeg) continue;
                        string cname = (Utils.GetPrefabName(c.gameObject) + " " + c.m_name).ToLowerInvariant();
                        if (excluded.Any(x => cname.Contains(x))) continue;
                        if (Vector3.Distance(c.transform.position, p.transform.position) > radius) continue;
                        ZNetView nview = c.GetComponent<ZNetView>();
                        if (nview == null || !nview.IsValid()) continue;
                        // Taking ownership first lets this client write the tame flag and end
                        // time; ExpireBeasts later acts only on creatures its client owns.
                        nview.ClaimOwnership();
                        c.SetTamed(true);
                        nview.GetZDO().Set(BeastKey, (long)(until * 1000.0));
                        MonsterAI ai = c.GetComponent<MonsterAI>();
                        if (ai != null) ai.SetFollowTarget(p.gameObject);
                        tamed++;
                    }
                    // With no creature tamed the power fails and no cooldown is spent.
                    if (tamed == 0) { p.Message(MessageHud.MessageType.Center, "No beast answers your call."); return false; }
                    p.Message(MessageHud.MessageType.Center, "Beastcall: " + tamed + " beast" + (tamed == 1 ? "" : "s") + " at your side");
                    Plugin.Log.LogInfo("Beastcall: " + tamed + " creatures follow for " + Plugin.BeastcallSeconds.Value + " s.");
                    return true;
                }

                case PowerKind.RuneSight:
                    if (Minimap.instance == null) return false;
                    // Calls Minimap.Explore(Vector3, float) by reflection to reveal the configured
                    // radius around the player.
                    AccessTools.Method(typeof(Minimap), "Explore",
                            new[] { typeof(Vector3), typeof(float) }, null)
                        .Invoke(Minimap.instance, new object[] { p.transform.position, Plugin.RuneSightRadius.Value });
                    Fx(p, "vfx_Potion_eitr_minor", "vfx_HitSparks");
                    p.Message(MessageHud.MessageType.Center, "Rune-sight: the land around you is revealed");
                    return true;

                case PowerKind.Hearthsong:
                {
                    // heal everyone standing close, then hang a regen over them
                    var group = new List<Player>();
                    // Collects players in range and adds the caster if the range query left them
                    // out.
                    Player.GetPlayersInRange(p.transform.position, Plugin.HearthsongRadius.Value, group);
                    if (!group.Contains(p)) group.Add(p);
                    // Total healing over the 5 s window is the per-second value times the
                    // duration.
                    hearthsong.m_healthOverTime = Plugin.HearthsongHps.Value * hearthsong.m_healthOverTimeDuration;
                    foreach (Player mate in group)
                    {
                        mate.Heal(mate.GetMaxHealth() * Plugin.HearthsongHealPercent.Value / 100f, true);
                        // The caster gets the configured template; other players get the
                        // registered effect looked up by its name hash.
                        if (mate == p) sem.AddStatusEffect(hearthsong, true);
                        else mate.GetSEMan().AddStatusEffect(hearthsong.NameHash(), true);
                    }
                    p.Message(MessageHud.MessageType.Center, "Hearthsong (" + group.Count + " healed)");
                    return true;
                }
            }
            return false;
        }

        /// <summary>Drops the follow link on beasts whose Beastcall has run out
        /// (the soft tame expires with it and the creature answers again).</summary>
        private static void ExpireBeasts()
        {
            // Compared in milliseconds, the unit Beastcall stored.
            double now = Now() * 1000.0;
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer()) continue;
                ZNetView nview = c.GetComponent<ZNetView>();
                // Only the owner of a creature's network object clears its Beastcall.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                long until = nview.GetZDO().GetLong(BeastKey, 0);
                // Creatures that were never called, or whose time has not run out, are left alone.
                if (until <= 0 || now < until) continue;
                // The stamp is cleared even for dead creatures; only living ones are untamed and
                // lose their follow target.
                nview.GetZDO().Set(BeastKey, 0L);
                if (!c.IsDead())
                {
                    c.SetTamed(false);
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    if (ai != null) ai.SetFollowTarget(null);
                    Plugin.Log.LogInfo("Beastcall ended for " + c.m_name + ".");
                }
            }
        }

        /// <summary>
        /// Must be registered on a peer before that peer can receive Fx messages. The handler reads
        /// the position and the '|'-joined prefab names written by Fx.
        /// </summary>
        internal static void RegisterRpc()
        {
            ZRoutedRpc.instance.Register<ZPackage>(FxRpc, (sender, pkg) =>
            {
                try
                {
                    Vector3 pos = pkg.ReadVector3();
                    string[] names = pkg.ReadString().Split('|');
                    SpawnFx(pos, names);
                }
                catch (System.Exception ex) { Plugin.Log.LogWarning("Effect message: " + ex.Message); }
            });
        }

        /// <summary>
        /// Plays the effect one unit above the player's feet. With networking it is routed to every
        /// peer; without it, it is spawned locally.
        /// </summary>
        internal static void Fx(Player p, params string[] names)
        {
            Vector3 pos = p.transform.position + Vector3.up;
            if (ZRoutedRpc.instance != null)
            {
                var pkg = new ZPackage();
                pkg.Write(pos);
                pkg.Write(string.Join("|", names));
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, FxRpc, pkg);
            }
            else
            {
                SpawnFx(pos, names);
            }
        }

        /// <summary>
        /// Spawns only the first name that resolves to a prefab without a ZNetView; later names are
        /// fallbacks. It strips damage, projectile, fire and spawn components by type name so only
        /// visuals remain, and destroys the copy after 8 s.
        /// </summary>
        private static void SpawnFx(Vector3 pos, string[] names)
        {
            if (ZNetScene.instance == null) return;
            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null || prefab.GetComponentInChildren<ZNetView>(true) != null) continue;
                GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    string t = c.GetType().Name;
                    if (t == "Aoe" || t == "CinderSpawner" || t == "Projectile"
                        || t == "Fireplace" || t == "SpawnAbility" || t == "Cinder")
                        Object.Destroy(c);
                }
                Object.Destroy(go, 8f);
                return;
            }
        }
    }
}
