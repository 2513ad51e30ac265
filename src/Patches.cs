/*
 * Harmony patches and helpers that connect races to the game. In the new-character flow, the race
 * menu opens and closes with the creator, and the chosen race is stamped onto the preview player
 * and remembered by name before the game saves it. Other patches add race bonuses: food totals,
 * extra coins on sales, longer raw-food duration, flat damage against animals or undead, extra
 * skill levels and a tooltip line. While the race menu is open, the cursor is freed and both
 * player input checks report false. Race lookups go through Effects.GetRace, and the raw-food
 * rules share one cached made-food set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OriginalRaces
{
    internal static class Patches
    {
        // The new-character preview player and its customizer, including inactive panel children.
        internal static Player PreviewPlayer()
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null) return null;
            // m_playerInstance is private, so it is read by reflection. The result is null
            // whenever the start screen or its preview is missing.
            GameObject go = AccessTools.Field(typeof(FejdStartup), "m_playerInstance").GetValue(fs) as GameObject;
            return go != null ? go.GetComponent<Player>() : null;
        }

        internal static PlayerCustomizaton CreatorCustomizer()
        {
            FejdStartup fs = FejdStartup.instance;
            if (fs == null || fs.m_newCharacterPanel == null) return null;
            // The true argument includes inactive children, so the customizer is found even when
            // its panel is hidden.
            return fs.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
        }

        // What the game itself counts as made food: recipe results, cooking station and
        // fermenter outputs, read from the live data.
        private static HashSet<string> madeFood;

        /// <summary>
        /// Builds the set from recipe results and from the cooking station and fermenter
        /// conversions on every ZNetScene prefab. The result is cached only when it is non-empty,
        /// so an early call gets an empty set and a later call builds it again.
        /// </summary>
        internal static HashSet<string> MadeFood()
        {
            if (madeFood != null) return madeFood;
            HashSet<string> names = new HashSet<string>();
            if (ObjectDB.instance != null)
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                    if (r != null && r.m_item != null) names.Add(r.m_item.m_itemData.m_shared.m_name);
            if (ZNetScene.instance != null)
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    CookingStation cs = go.GetComponent<CookingStation>();
                    if (cs != null)
                        foreach (CookingStation.ItemConversion c in cs.m_conversion)
                            if (c != null && c.m_to != null) names.Add(c.m_to.m_itemData.m_shared.m_name);
                    Fermenter f = go.GetComponent<Fermenter>();
                    if (f != null)
                        foreach (Fermenter.ItemConversion c in f.m_conversion)
                            if (c != null && c.m_to != null) names.Add(c.m_to.m_itemData.m_shared.m_name);
                }
            if (names.Count > 0) madeFood = names; // never cache "knew nothing yet"
            return names;
        }

        // Animal: not a boss, and either of the game's animal faction or tameable.
        internal static bool IsAnimal(Character c)
        {
            // A tameable creature counts as an animal whatever its faction, but anything that is a
            // boss by flag or by faction never counts.
            return !c.IsBoss()
                && c.m_faction != Character.Faction.Boss
                && (c.m_faction == Character.Faction.AnimalsVeg
                    || c.GetComponent<Tameable>() != null);
        }

        // Raw food: edible with a burn time, and not something the game's recipes, cooking
        // stations or fermenters make.
        internal static bool IsRawFood(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // Needs a burn time plus at least one positive food value, so an edible item made by a
            // recipe, station or fermenter is still excluded.
            return s.m_foodBurnTime > 0f
                && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
                && !MadeFood().Contains(s.m_name);
        }

        private static readonly AccessTools.FieldRef<Player, List<Player.Food>> Foods =
            AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanChar =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        // Registers the race RPC once the network starts.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class NetStart
        {
            private static void Postfix()
            {
                // The exception is caught and logged so the game's ZNet.Awake still completes.
                try { if (ZRoutedRpc.instance != null) Effects.RegisterRpc(); }
                catch (Exception e) { Plugin.Log.LogError("RPC registration: " + e.Message); }
            }
        }

        // ---- the choose-race screen ----------------------------------------------------------

        [HarmonyPatch(typeof(FejdStartup), "OnCharacterNew")]
        private static class NewCharacter
        {
            private static void Postfix() { RaceMenu.OpenCreator(); }
        }

        [HarmonyPatch(typeof(FejdStartup), "OnNewCharacterCancel")]
        private static class NewCharacterCancel
        {
            private static void Postfix() { RaceMenu.CloseCreator(); }
        }

        // The race is set in the prefix, before the game saves the new character.
        [HarmonyPatch(typeof(FejdStartup), "OnNewCharacterDone")]
        private static class NewCharacterDone
        {
            /// <summary>
            /// A missing preview leaves the race unset, but the Postfix still closes the creator.
            /// </summary>
            private static void Prefix()
            {
                Player preview = PreviewPlayer();
                if (preview == null) return;

                RaceDef chosen = RaceMenu.CreatorChoice;
                // Called even when no race was chosen.
                Effects.SetRace(preview, chosen);
                if (chosen != null) Looks.EnforceLook(preview, chosen, CreatorCustomizer());

                // Remember the race by the new character's name.
                FejdStartup fs = FejdStartup.instance;
                string characterName = fs != null && fs.m_csNewCharacterName != null
                    ? fs.m_csNewCharacterName.text : null;
                // The name may be null if the name field is missing, and it is passed through
                // unchanged.
                if (chosen != null) PendingRace.Remember(characterName, chosen);
                Plugin.Log.LogInfo("New character saved with race: "
                    + (chosen != null ? chosen.Name : "none (choose later in the world)"));
            }

            private static void Postfix() { RaceMenu.CloseCreator(); }
        }

        // ---- food ----------------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class FoodValues
        {
            /// <summary>
            /// Adds flat amounts to the food totals. The eitr bonus applies only when food already
            /// gives some eitr, so a total of 0 stays 0.
            /// </summary>
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                RaceDef r = Effects.GetRace(__instance);
                if (r == null) return;
                if (r.EitrFromFood && eitr > 0f) eitr += Plugin.EitrFromFood.Value;
                if (r.BaseHealth) hp += Plugin.BaseHealthBonus.Value;
                if (r.BaseStamina) stamina += Plugin.BaseStaminaBonus.Value;
            }
        }

        // The bonus follows the coins a sale actually paid, with fractions carried over to the
        // next sale.
        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        private static class Sell
        {
            /// <summary>
            /// Static, so the fraction carries across every sale and every store for the rest of
            /// the session.
            /// </summary>
            private static float carry;

            private static void Prefix(out int __state)
            {
                Player player = Player.m_localPlayer;
                // The value -1 marks "no local player", and the Postfix then returns early.
                __state = player != null ? player.GetInventory().CountItems("$item_coins") : -1;
            }

            private static void Postfix(StoreGui __instance, int __state)
            {
                Player player = Player.m_localPlayer;
                RaceDef r = Effects.GetRace(player);
                if (player == null || __state < 0 || r == null || !r.TradeGold) return;

                // The bonus is based on the change in the coin count, so it ignores the listed
                // price and counts only the coins actually paid.
                int gained = player.GetInventory().CountItems("$item_coins") - __state;
                if (gained <= 0) return;

                // For example, at 10%, a sale for 25 coins gives carry 2.5, a bonus of 2 and 0.5
                // left over. A later sale for 5 raises carry to 1.0 and adds 1 more coin.
                carry += gained * Plugin.TradeGoldPercent.Value / 100f;
                int bonus = Mathf.FloorToInt(carry);
                if (bonus <= 0) return;
                carry -= bonus;
                if (__instance.m_coinPrefab != null
                    && player.GetInventory().AddItem(__instance.m_coinPrefab.gameObject, bonus))
                {
                    player.Message(MessageHud.MessageType.TopLeft, "Hearthfolk bargain: +" + bonus + " coins");
                    Plugin.Log.LogInfo("Hearthfolk trade bonus: sold for " + gained + ", +" + bonus + " coins.");
                }
            }
        }

        // Only food that the game has not cooked, fermented or crafted.
        [HarmonyPatch(typeof(Player), "EatFood")]
        private static class RawFood
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                // Runs only when the game accepted the food, for a race with the raw-food bonus.
                if (!__result || item == null || !Effects.Is(__instance, r => r.RawFoodBonus)) return;
                string name = item.m_shared.m_name;
                // Only the made-food set is checked here, because EatFood has already accepted the
                // item as food.
                if (MadeFood().Contains(name)) return;
                foreach (Player.Food f in Foods(__instance))
                    if (f.m_item != null && f.m_item.m_shared.m_name == name)
                    {
                        // Overwrites the remaining time rather than adding to it. For example, a
                        // burn time of 1200 plus a setting of 600 gives 1800. Every food entry
                        // with that name is reset.
                        f.m_time = f.m_item.m_shared.m_foodBurnTime + Plugin.RawFoodSeconds.Value;
                        Plugin.Log.LogInfo("Wildwood kin: raw " + name + " lasts "
                            + Effects.FormatTime(f.m_time) + ".");
                    }
            }
        }

        // ---- preferred enemy -----------------------------------------------------------------

        // The bonus is one flat amount added to the largest damage type of the hit.
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class BonusDamage
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Players and tamed creatures never get the bonus as targets.
                if (hit == null || __instance == null || __instance.IsPlayer() || __instance.IsTamed()) return;
                // The cast gives null for a creature attacker, and the race lookup receives it
                // unchanged.
                RaceDef r = Effects.GetRace(hit.GetAttacker() as Player);
                if (r == null) return;
                float bonus = 0f;
                // Both bonuses can stack on one hit.
                if (r.BonusVsAnimals && IsAnimal(__instance)) bonus += Plugin.AnimalDamage.Value;
                if (r.BonusVsUndead && __instance.m_faction == Character.Faction.Undead) bonus += Plugin.UndeadDamage.Value;
                if (bonus <= 0f) return;
                // A ref to the struct field, so the changes below write straight into the hit.
                ref HitData.DamageTypes d = ref hit.m_damage;
                float best = d.m_blunt;
                int kind = 0;
                // The strict greater-than keeps the earlier type on a tie, so slash 30 with pierce
                // 30 picks slash.
                if (d.m_slash > best) { best = d.m_slash; kind = 1; }
                if (d.m_pierce > best) { best = d.m_pierce; kind = 2; }
                if (d.m_fire > best) { best = d.m_fire; kind = 3; }
                if (d.m_frost > best) { best = d.m_frost; kind = 4; }
                if (d.m_lightning > best) { best = d.m_lightning; kind = 5; }
                if (d.m_poison > best) { best = d.m_poison; kind = 6; }
                if (d.m_spirit > best) { best = d.m_spirit; kind = 7; }
                // Only these eight types are compared. A hit with none of them above zero gets no
                // bonus.
                if (best <= 0f) return;
                switch (kind)
                {
                    case 0: d.m_blunt += bonus; break;
                    case 1: d.m_slash += bonus; break;
                    case 2: d.m_pierce += bonus; break;
                    case 3: d.m_fire += bonus; break;
                    case 4: d.m_frost += bonus; break;
                    case 5: d.m_lightning += bonus; break;
                    case 6: d.m_poison += bonus; break;
                    case 7: d.m_spirit += bonus; break;
                }
            }
        }

        // ---- the extra skills ----------------------------------------------------------------

        [HarmonyPatch(typeof(SEMan), "ModifySkillLevel")]
        private static class ExtraSkills
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(SEMan __instance, Skills.SkillType skill, ref float level)
            {
                RaceDef r = Effects.GetRace(SemanChar(__instance) as Player);
                if (r == null || skill == Skills.SkillType.None) return;
                // The || check means a race whose Skill3 and Skill4 are the same skill gets the
                // bonus only once.
                if (r.Skill3 == skill || r.Skill4 == skill) level += Plugin.ExtraSkillAmount(skill);
            }
        }

        // ---- tooltip: how long raw food lasts for a Wildwood kin -----------------------------

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static class RawFoodTooltip
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                Player player = Player.m_localPlayer;
                // IsRawFood applies the same burn-time, food-value and made-food rules that eating
                // does.
                if (player == null || !Effects.Is(player, r => r.RawFoodBonus) || !Patches.IsRawFood(item)) return;
                // Shows the full duration for this player and, in brackets, how much of it comes
                // from the bonus.
                float time = item.m_shared.m_foodBurnTime + Plugin.RawFoodSeconds.Value;
                __result += "\n<color=#9fd08a>Wildwood kin: lasts " + Effects.FormatTime(time) + " for you (+"
                    + Effects.FormatTime(Plugin.RawFoodSeconds.Value) + ")</color>";
            }
        }

        // ---- the race window: while it is open it owns the cursor and the game takes no input --

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class MouseCapture
        {
            private static bool Prefix()
            {
                // Skipping the camera's own capture while the menu is open leaves the cursor
                // unlocked and visible.
                if (!RaceMenu.Open) return true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class ControllerInput
        {
            /// <summary>
            /// The override runs after the game's check, so the controller ignores input while the
            /// menu is open.
            /// </summary>
            private static void Postfix(ref bool __result) { if (RaceMenu.Open) __result = false; }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class PlayerInput
        {
            /// <summary>
            /// Forcing Player.TakeInput to false blocks the player's own input in the same way.
            /// </summary>
            private static void Postfix(ref bool __result) { if (RaceMenu.Open) __result = false; }
        }
    }
}
