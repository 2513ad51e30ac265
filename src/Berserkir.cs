using HarmonyLib;
using UnityEngine;

namespace OriginalRaces
{
    /// <summary>
    /// Berserkir bank their own adrenaline from hits dealt and taken; the native adrenaline gain is blocked. A full bank
    /// starts Rage: health cannot fall below 1 and every landed hit costs health. When Rage ends the bank is empty.
    /// Axe hits build frenzy stacks that speed up the attack animation and fall off when the swings stop.
    /// Axes cost less stamina, and trinkets cannot be worn.
    /// </summary>
    internal static class Berserkir
    {
        /// <summary>
        /// The native field is written only to mirror the bank on the HUD bar.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> AdrenalineField =
            AccessTools.FieldRefAccess<Player, float>("m_adrenaline");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketField =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        /// <summary>
        /// These are statics, so there is a single bank and frenzy state, driven by the local
        /// player's hooks.
        /// </summary>
        internal static float Adrenaline;
        private static float decayTimer;
        private static bool raging;
        private static bool mirrored;
        private static float rageEnds;
        /// <summary>
        /// Starting far in the past makes the first decay checks treat combat as long over.
        /// </summary>
        private static float lastCombat = -999f;

        // Axe frenzy: every landed hit with a frenzy weapon counts toward a streak; from the start hit on, each hit adds
        // a stack (paid in health) that speeds up the attack animation. Stacks fall off when the hits stop.
        private static int streak;
        private static int stacks;
        private static float lastHit = -999f;

        internal static bool InRage { get { return raging; } }
        /// <summary>
        /// Stays at 0 between rageEnds passing and the next Update that ends Rage.
        /// </summary>
        internal static float RageSecondsLeft { get { return raging ? Mathf.Max(0f, rageEnds - Time.time) : 0f; } }
        internal static int FrenzyStacks { get { return stacks; } }

        private static SE_Stats rage;

        /// <summary>Builds the Rage status effect.</summary>
        internal static StatusEffect BuildRage()
        {
            // Kept so each Rage start can set duration and speed from the current config.
            rage = ScriptableObject.CreateInstance<SE_Stats>();
            rage.name = "RotR_BerserkirRage";
            rage.m_name = "Berserkir Rage";
            rage.m_tooltip = "Nothing can kill you while the rage lasts. Every blow costs blood.";
            rage.m_icon = Portraits.PowerIcon(PowerKind.BerserkirRage) ?? Portraits.Icon("berserkir");
            return rage;
        }

        private static bool IsBerserk(Player p)
        {
            return p != null && Effects.Is(p, r => r.Berserk);
        }

        /// <summary>Axes only. Unless every axe is allowed, only left-hand two-handed axes and berzerkr prefabs
        /// build frenzy.</summary>
        private static bool IsFrenzyWeapon(ItemDrop.ItemData w)
        {
            if (w == null || w.m_shared.m_skillType != Skills.SkillType.Axes)
                return false;
            if (Plugin.FrenzyAllAxes.Value) return true;
            // The name match ignores case.
            return w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || (w.m_dropPrefab != null && w.m_dropPrefab.name.ToLowerInvariant().Contains("berzerkr"));
        }

        /// <summary>Pays a percentage of max health, never going below 1.</summary>
        private static void PayHp(Player p, float percent)
        {
            // At 200 max health and 5%, the cost is 10. At 8 health the result is 1, not -2.
            float cost = p.GetMaxHealth() * percent / 100f;
            p.SetHealth(Mathf.Max(1f, p.GetHealth() - cost));
        }

        internal static void Update(Player p, float dt)
        {
            // The native field is zeroed only if this code wrote it, so a non-Berserk player keeps
            // their own adrenaline.
            if (!IsBerserk(p))
            {
                if (mirrored) { AdrenalineField(p) = 0f; mirrored = false; }
                Adrenaline = 0f; stacks = 0; streak = 0;
                if (raging) p.GetSEMan().RemoveStatusEffect(rage.NameHash(), true);
                raging = false;
                return;
            }
            float now = Time.time;
            // With a floor of 1, a zero or negative setting cannot start Rage on an empty bank.
            float max = Mathf.Max(1f, Plugin.AdrenalineMax.Value);
            // Stacks also fall off here when no further hit arrives, since OnHitDealt only checks
            // decay on a hit.
            if (stacks > 0 || streak > 0)
                if (now - lastHit > Plugin.FrenzyDecaySeconds.Value) { stacks = 0; streak = 0; }
            // A dead player never starts Rage. The start check runs before the end check.
            if (!raging && Adrenaline >= max && !p.IsDead())
            {
                raging = true;
                rageEnds = now + Plugin.RageSeconds.Value;
                // The duration and speed are set on every start, so config changes apply to the
                // next Rage.
                rage.m_ttl = Plugin.RageSeconds.Value;
                rage.m_speedModifier = Plugin.RageSpeed.Value;
                p.GetSEMan().AddStatusEffect(rage, resetTime: true);
                Effects.Fx(p, "fx_DragonRoar", "vfx_HitSparks");
                p.Message(MessageHud.MessageType.Center, "BERSERKIR RAGE");
                Plugin.Log.LogInfo("Berserkir Rage started (" + Plugin.RageSeconds.Value + " s).");
            }
            // Rage ends on timeout or death, and the bank is emptied either way.
            if (raging && (now >= rageEnds || p.IsDead()))
            {
                raging = false;
                Adrenaline = 0f;
                p.GetSEMan().RemoveStatusEffect(rage.NameHash(), true);
                Plugin.Log.LogInfo("Berserkir Rage ended; adrenaline reset.");
            }
            // Five seconds after the last combat, the bank drains one point per configured interval.
            if (!raging && Adrenaline > 0f && now - lastCombat > 5f)
            {
                // Time carries over between frames. With a 2 s step and a 5 s frame, 2 points
                // drain and 1 s is kept. The 0.1 floor keeps the loop finite for a zero step.
                decayTimer += dt;
                float step = Mathf.Max(0.1f, Plugin.AdrenalineDecaySeconds.Value);
                while (decayTimer >= step)
                {
                    decayTimer -= step;
                    Adrenaline = Mathf.Max(0f, Adrenaline - 1f);
                }
            }
            else decayTimer = 0f;
            // The HUD bar mirrors the bank; during Rage it shows the time left.
            if (Plugin.ShowAdrenalineHud.Value)
            {
                // During Rage the bar shows the fraction of time left. With max 100, 20 s Rage and
                // 5 s left, it reads 25.
                AdrenalineField(p) = raging
                    ? max * Mathf.Clamp01((rageEnds - now) / Mathf.Max(1f, Plugin.RageSeconds.Value))
                    : Adrenaline;
                // Marks the native field as holding our value, so it is zeroed when the bar is
                // hidden or the race changes.
                mirrored = true;
            }
            else if (mirrored) { AdrenalineField(p) = 0f; mirrored = false; }
            ApplyHudOffset();
            // Trinket slots are theirs to lose: nothing sits there any more.
            ItemDrop.ItemData t = TrinketField(p);
            // This removes a trinket that is already worn. The EquipItem prefix only blocks new
            // equips.
            if (t != null) { p.UnequipItem(t, false); p.Message(MessageHud.MessageType.Center, "Berserkir cannot wear trinkets"); }
        }

        /// <summary>
        /// Moves the adrenaline bar by the configured offset from the position it had when first seen.
        /// </summary>
        private static Vector2? hudOrigin;
        private static void ApplyHudOffset()
        {
            Hud h = Hud.instance;
            // Forgetting the origin lets a rebuilt HUD be measured afresh.
            if (h == null || h.m_adrenalineBarRoot == null) { hudOrigin = null; return; }
            RectTransform rt = h.m_adrenalineBarRoot;
            // The origin is captured once, so the offset does not add up frame after frame.
            if (!hudOrigin.HasValue) hudOrigin = rt.anchoredPosition;
            Vector2 want = hudOrigin.Value + new Vector2(Plugin.AdrenalineHudX.Value, Plugin.AdrenalineHudY.Value);
            if (rt.anchoredPosition != want) rt.anchoredPosition = want;
        }

        private static void OnHitDealt(Player p)
        {
            float now = Time.time;
            lastCombat = now;
            // During Rage, hits cost health instead of filling the bank.
            if (!raging)
                Adrenaline = Mathf.Min(Plugin.AdrenalineMax.Value, Adrenaline + Plugin.AdrenalinePerHitDealt.Value);
            else
                PayHp(p, Plugin.RageHitHpPercent.Value);
            if (IsFrenzyWeapon(p.GetCurrentWeapon()))
            {
                // Decay is checked here too, because Update may not have run since the last hit.
                if (now - lastHit > Plugin.FrenzyDecaySeconds.Value) { streak = 0; stacks = 0; }
                streak++;
                // With FrenzyStartHit 3, hits 1 and 2 add nothing and hit 3 adds the first stack.
                // Once at max stacks, hits cost no extra health.
                if (streak >= Plugin.FrenzyStartHit.Value && stacks < Plugin.FrenzyMaxStacks.Value)
                {
                    stacks++;
                    PayHp(p, Plugin.FrenzyHpPercent.Value);
                    Plugin.Log.LogDebug("Axe frenzy stack " + stacks + " (+" + (stacks * Plugin.FrenzySpeedPerStack.Value * 100f).ToString("0") + "% attack speed)");
                }
            }
            // Any landed hit refreshes this, whatever the weapon, which keeps stacks from
            // decaying.
            lastHit = now;
        }

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimField =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharField =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        private static float lastBase = 1f;
        // The speed we set last, so our own value is not taken for a new base speed.
        private static float lastSet;
        /// <summary>While attacking with a frenzy weapon, the local player's animator runs faster per stack; otherwise
        /// the base speed is restored.</summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
        private static class FrenzySpeed
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(CharacterAnimEvent __instance)
            {
                Player p = Player.m_localPlayer;
                // Only the local player's animator is changed.
                if (p == null || AnimCharField(__instance) != p) return;
                Animator an = AnimField(__instance);
                if (an == null) return;
                if (stacks > 0 && p.InAttack() && IsFrenzyWeapon(p.GetCurrentWeapon()))
                {
                    // A stopped animator is not taken as the base speed.
                    if (an.speed < 0.01f) return;
                    if (!Mathf.Approximately(an.speed, lastSet)) lastBase = an.speed; // not our value: the new base
                    // With base 1.0, 3 stacks and 0.1 per stack, the speed is 1.3.
                    lastSet = lastBase * (1f + stacks * Plugin.FrenzySpeedPerStack.Value);
                    an.speed = lastSet;
                }
                else if (lastSet > 0f)
                {
                    // The base is restored only if the speed is still our value. Otherwise the
                    // newer value is left alone.
                    if (Mathf.Approximately(an.speed, lastSet)) an.speed = lastBase;
                    lastSet = 0f;
                }
            }
        }

        /// <summary>Berserkir cannot equip trinkets.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class NoTrinkets
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Anything that is not a trinket goes through unchanged.
                if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket) return true;
                Player p = __instance as Player;
                if (!IsBerserk(p)) return true;
                if (p == Player.m_localPlayer) p.Message(MessageHud.MessageType.Center, "Berserkir cannot wear trinkets");
                // Reports the equip as failed and skips the original method.
                __result = false;
                return false;
            }
        }
        /// <summary>Native adrenaline gain is off for Berserkir; they use their own bank.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.AddAdrenaline))]
        private static class BlockNativeAdrenaline
        {
            /// <summary>
            /// Returning false skips the native gain only for Berserkir.
            /// </summary>
            private static bool Prefix(Player __instance) { return !IsBerserk(__instance); }
        }

        /// <summary>With the HUD bar shown, its maximum is the Berserkir bank's maximum.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxAdrenaline))]
        private static class MaxAdrenaline
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, ref float __result)
            {
                // This matches the bank's cap. Update additionally floors its own max at 1.
                if (IsBerserk(__instance) && Plugin.ShowAdrenalineHud.Value) __result = Plugin.AdrenalineMax.Value;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class HitDealt
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Character __instance, HitData hit)
            {
                Player me = Player.m_localPlayer;
                // Counts only the local Berserkir hitting others. Targets that are dead after the
                // call give nothing.
                if (me == null || __instance == me || hit == null || !IsBerserk(me)) return;
                if (hit.GetAttacker() != me || __instance.IsDead()) return;
                OnHitDealt(me);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class HitTaken
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Character __instance, HitData hit)
            {
                Player me = Player.m_localPlayer;
                if (me == null || __instance != me || !IsBerserk(me)) return;
                // Health is held at 1 before the attacker checks, so even self or zero-damage hits
                // during Rage cannot leave it lower.
                if (raging && me.GetHealth() < 1f) me.SetHealth(1f);
                // Self hits and zero-damage hits do not count as combat and do not feed the bank.
                if (hit == null || hit.GetAttacker() == me || hit.GetTotalDamage() <= 0f) return;
                lastCombat = Time.time;
                if (!raging)
                    Adrenaline = Mathf.Min(Plugin.AdrenalineMax.Value, Adrenaline + Plugin.AdrenalinePerHitTaken.Value);
            }
        }

        // While raging, the local player cannot die: health at or below 0 is set back to 1 and the death check is skipped.
        [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
        private static class NoDeathInRage
        {
            private static bool Prefix(Character __instance)
            {
                // While raging, returning false skips the native death check for the local player
                // entirely.
                if (!raging || __instance != Player.m_localPlayer) return true;
                if (__instance.GetHealth() <= 0f) __instance.SetHealth(1f);
                return false;
            }
        }

        // Berserkir pay less stamina for axe attacks.
        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static class AxeStamina
        {
            private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackChar =
                AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
            private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
                AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Attack __instance, ref float __result)
            {
                Player p = AttackChar(__instance) as Player;
                ItemDrop.ItemData w = AttackWeapon(__instance);
                if (p == null || w == null || w.m_shared.m_skillType != Skills.SkillType.Axes) return;
                if (!IsBerserk(p)) return;
                // At 30% the cost is multiplied by 0.7. The clamp makes 100% or more free and
                // keeps a negative setting from raising the cost.
                __result *= Mathf.Clamp01(1f - Plugin.AxeStaminaPercent.Value / 100f);
            }
        }
    }
}
