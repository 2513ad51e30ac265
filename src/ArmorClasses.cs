/*
 * Sorts armor prefabs into Light, Medium and Heavy classes from six comma-separated config lists,
 * then changes movement speed and body armor for races by the class of each worn piece. Load fills
 * one lookup table, and on its first call subscribes to every list, so any edit reloads the table
 * and lets Validate report again. Validate checks the listed names against the game's item
 * database once that database has items. Worn reads the four armor slots, and the two patches pass
 * each worn piece through Of to find its class.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace OriginalRaces
{
    internal static class ArmorClasses
    {
        /// <summary>
        /// Keys ignore case. A name that appears in two lists keeps the class of the list filled
        /// last. Mod lists are filled after the base lists, so a mod entry overrides a base entry
        /// for the same name.
        /// </summary>
        internal static readonly Dictionary<string, ArmorCategory> ByPrefab =
            new Dictionary<string, ArmorCategory>(System.StringComparer.OrdinalIgnoreCase);

        private static bool hooked;
        private static bool validated;

        internal static void Load()
        {
            // Clearing first means a name removed from the config stops counting on reload.
            ByPrefab.Clear();
            Fill(Plugin.LightArmor.Value, ArmorCategory.Light);
            Fill(Plugin.MediumArmor.Value, ArmorCategory.Medium);
            Fill(Plugin.HeavyArmor.Value, ArmorCategory.Heavy);
            Fill(Plugin.LightArmorMods.Value, ArmorCategory.Light);
            Fill(Plugin.MediumArmorMods.Value, ArmorCategory.Medium);
            Fill(Plugin.HeavyArmorMods.Value, ArmorCategory.Heavy);
            // Without this guard, every reload triggered by SettingChanged would add six more
            // handlers.
            if (hooked) return;
            hooked = true;
            ConfigEntry<string>[] lists = { Plugin.LightArmor, Plugin.MediumArmor, Plugin.HeavyArmor,
                Plugin.LightArmorMods, Plugin.MediumArmorMods, Plugin.HeavyArmorMods };
            // Each handler reloads the table, then clears validated so the next Validate call
            // reports on the edited lists.
            foreach (ConfigEntry<string> l in lists)
                l.SettingChanged += (s, a) => { Load(); validated = false; };
        }

        private static void Fill(string list, ArmorCategory cat)
        {
            // A null list counts as empty. Entries are trimmed and blanks are skipped, so " A, ,B
            // " yields A and B.
            foreach (string raw in (list ?? "").Split(','))
            {
                string name = raw.Trim();
                if (name.Length > 0) ByPrefab[name] = cat;
            }
        }

        internal static ArmorCategory Of(ItemDrop.ItemData item)
        {
            // A missing item, or one without a drop prefab, is treated the same as an unlisted
            // piece.
            if (item == null || item.m_dropPrefab == null) return ArmorCategory.None;
            ArmorCategory cat;
            return ByPrefab.TryGetValue(item.m_dropPrefab.name, out cat) ? cat : ArmorCategory.None;
        }

        /// <summary>Logs the class list once, after ObjectDB is up, so a typo shows immediately instead of silently
        /// granting no bonus.</summary>
        internal static void Validate()
        {
            // While ObjectDB is absent or empty this returns without setting validated, so an
            // early call is retried later.
            if (validated || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            validated = true;
            HashSet<string> names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (UnityEngine.GameObject go in ObjectDB.instance.m_items)
                if (go != null) names.Add(go.name);
            List<string> baseListed = new List<string>();
            foreach (string list in new[] { Plugin.LightArmor.Value, Plugin.MediumArmor.Value, Plugin.HeavyArmor.Value })
                foreach (string raw in (list ?? "").Split(','))
                {
                    string n = raw.Trim();
                    if (n.Length > 0) baseListed.Add(n);
                }
            // Only base-list names are reported as missing. An absent mod-list name only lowers
            // the present count below.
            List<string> missing = baseListed.FindAll(n => !names.Contains(n));
            int present = 0;
            // Counts the merged keys, so a name listed twice is counted once.
            foreach (string n in ByPrefab.Keys) if (names.Contains(n)) present++;
            if (missing.Count > 0)
                Plugin.Log.LogWarning("Armor classes: no item named " + string.Join(", ", missing));
            Plugin.Log.LogInfo("Armor classes: " + present + " of " + ByPrefab.Count
                + " listed armor pieces are in this game (mod pieces count only when that mod is installed).");
        }

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        /// <summary>
        /// Yields helmet, chest, legs and shoulder in that order, skipping empty slots. Slots are
        /// read as the caller iterates.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> Worn(Humanoid h)
        {
            ItemDrop.ItemData p;
            p = Helmet(h); if (p != null) yield return p;
            p = Chest(h); if (p != null) yield return p;
            p = Legs(h); if (p != null) yield return p;
            p = Shoulder(h); if (p != null) yield return p;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
        private static class MoveSpeed
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, ref float __result)
            {
                RaceDef r = Effects.GetRace(__instance);
                if (r == null) return;
                // Berserk is checked before ArmorStyle, so a race with both flags gets only this
                // branch. Subtracting a negative modifier cancels it: a heavy piece at -0.05
                // raises the result by 0.05. Each light piece instead adds a flat
                // LightSpeedPerPiece.
                if (r.Berserk)
                {
                    // Berserkir ignore weight instead, heavy pieces just don't slow them
                    foreach (ItemDrop.ItemData piece in Worn(__instance))
                        if (Of(piece) == ArmorCategory.Heavy && piece.m_shared.m_movementModifier < 0f)
                            __result -= piece.m_shared.m_movementModifier;
                }
                else if (r.ArmorStyle)
                    foreach (ItemDrop.ItemData piece in Worn(__instance))
                        if (Of(piece) == ArmorCategory.Light)
                            __result += Plugin.LightSpeedPerPiece.Value;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        private static class BodyArmor
        {
            /// <summary>Each worn Medium piece adds a share of its own armor on top of the body armor.</summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, ref float __result)
            {
                // For example, a medium piece with armor 20 and MediumArmorPerPiece 0.25 adds 5 to
                // the body armor.
                if (!Effects.Is(__instance, r => r.ArmorStyle)) return;
                foreach (ItemDrop.ItemData piece in Worn(__instance))
                    if (Of(piece) == ArmorCategory.Medium)
                        __result += piece.GetArmor() * Plugin.MediumArmorPerPiece.Value;
            }
        }
    }
}
