/*
 * Gives a new or existing character its race's look and then keeps that look. The ends of the skin
 * and hair colour ramps are learned from a live character customizer when one can be found, and
 * built-in fallbacks are used otherwise. ApplyPreset, which the creator screen can call with its
 * customizer, sets skin, hair colour, hair and beard and then runs EnforceLook. EnforceLook checks
 * the hair and beard whitelists, the beardless rule and a minimum skin darkness, and reports
 * whether it changed anything. ApplyInWorld runs only the checks, with no customizer. Item keys
 * and prefab names are translated through ObjectDB.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OriginalRaces
{
    internal static class Looks
    {
        // Fallback ends of the skin and hair ramps, replaced by the customizer's own once known.
        private static Color skin0 = new Color(1f, 0.85f, 0.75f);
        private static Color skin1 = new Color(0.35f, 0.2f, 0.14f);
        private static Color hair0 = new Color(1f, 0.9f, 0.6f);
        private static Color hair1 = new Color(0.5f, 0.3f, 0.15f);
        /// <summary>
        /// The hair level slider maps into this range and scales the hair colour's brightness.
        /// </summary>
        private static float hairMin = 0.1f;
        private static float hairMax = 1f;
        /// <summary>
        /// Set once a customizer has been read, so that EnforceLook stops searching for one.
        /// </summary>
        private static bool colorsKnown;

        private static PlayerCustomizaton Customizer()
        {
            // FindObjectsOfTypeAll also finds inactive objects. The first customizer that has a
            // skin hue slider wins, or null is returned when there is none.
            return Resources.FindObjectsOfTypeAll<PlayerCustomizaton>()
                .FirstOrDefault(c => c != null && c.m_skinHue != null);
        }

        // Learned while a customizer is alive, so clamping still works later when the
        // customizer is gone.
        private static void LearnColors(PlayerCustomizaton pc)
        {
            // With no customizer the current ramp values stay as they are.
            if (pc == null) return;
            skin0 = pc.m_skinColor0; skin1 = pc.m_skinColor1;
            hair0 = pc.m_hairColor0; hair1 = pc.m_hairColor1;
            hairMin = pc.m_hairMinLevel; hairMax = pc.m_hairMaxLevel;
            colorsKnown = true;
        }

        private static float Lum(Color c)
        {
            // Weighted luminance. For the fallback ramp ends, skin0 gives 0.3 + 0.5015 + 0.0825 =
            // 0.884 and skin1 gives 0.105 + 0.118 + 0.0154 ≈ 0.238.
            return 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
        }

        // The ramp's order is not assumed: ask which end is darker.
        private static bool Skin1IsDarker { get { return Lum(skin1) < Lum(skin0); } }
        /// <summary>
        /// With the fallback ramps skin1 is darker, so a darkness of 0.9 becomes slider 0.9. With
        /// the ramp reversed it would become 0.1.
        /// </summary>
        private static float SkinSlider(float darkness) { return Skin1IsDarker ? darkness : 1f - darkness; }

        private static Vector3 V(Color c) { return new Vector3(c.r, c.g, c.b); }

        // The darkness actually produced by a skin vector.
        private static float Darkness(Vector3 skin)
        {
            float d0 = Lum(skin0), d1 = Lum(skin1);
            float lum = 0.3f * skin.x + 0.59f * skin.y + 0.11f * skin.z;
            // Luminance is linear along the ramp, so this inverts SetSkin. With the fallbacks,
            // darkness 0.9 gives lum ≈ 0.884 − 0.9 × 0.646 ≈ 0.303, and InverseLerp returns 0.9.
            // If both ends have equal luminance, t is 0 and the result is 1.
            float t = Mathf.Approximately(d0, d1) ? 0f : Mathf.InverseLerp(d0, d1, lum);
            return Skin1IsDarker ? t : 1f - t;
        }

        // Prefab name for an item's display name.
        private static string PrefabFor(string key)
        {
            if (ObjectDB.instance == null || key == null) return null;
            // A linear scan that matches the shared display-name key and returns the first prefab
            // found, or null.
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_name == key) return go.name;
            }
            return null;
        }

        private static string KeyFor(string prefab)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab)) return null;
            // An empty prefab name, or an item that is unknown, gives null.
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        // The engine's own name for its no-beard item, with a fallback.
        private static string NoBeardName()
        {
            PlayerCustomizaton pc = Customizer();
            return (pc != null && pc.m_noBeard != null) ? pc.m_noBeard.name : "BeardNone";
        }

        private static void SetSkin(Player p, PlayerCustomizaton pc, float darkness)
        {
            float t = SkinSlider(darkness);
            if (pc != null && pc.m_skinHue != null) pc.m_skinHue.value = t;
            // Sets the UI slider when one exists, and always sets the player's colour directly
            // from the same slider position.
            p.SetSkinColor(V(Color.Lerp(skin0, skin1, t)));
        }

        // The race's preset look: skin, hair colour, hair and beard, then the invariants.
        internal static void ApplyPreset(Player p, RaceDef r, PlayerCustomizaton pc)
        {
            pc = pc ?? Customizer();
            LearnColors(pc);

            SetSkin(p, pc, r.SkinDarkness);
            if (pc != null && pc.m_hairTone != null) pc.m_hairTone.value = r.HairTone;
            if (pc != null && pc.m_hairLevel != null) pc.m_hairLevel.value = r.HairLevel;
            // The tone picks the colour and the level scales its brightness. With the fallbacks,
            // tone 0.5 and level 0.5 give (0.75, 0.6, 0.375) × 0.55 ≈ (0.41, 0.33, 0.21).
            p.SetHairColor(V(
                Color.Lerp(hair0, hair1, r.HairTone) * Mathf.Lerp(hairMin, hairMax, r.HairLevel)));

            string hair = PrefabFor(r.PresetHair);
            if (hair != null) p.SetHair(hair);
            string beard = PrefabFor(r.PresetBeard);
            // The beard is set only for player model 0.
            if (beard != null && p.GetPlayerModel() == 0) p.SetBeard(beard);

            EnforceLook(p, r, pc);
        }

        // The invariants that keep a kin recognisable.
        internal static bool EnforceLook(Player p, RaceDef r, PlayerCustomizaton pc)
        {
            bool changed = false;

            // Any hair outside the list is replaced with the preset, including hair that maps to
            // no item, since that gives a null key that is checked like any other.
            if (r.RequiredHair != null && !r.RequiredHair.Contains(KeyFor(p.GetHair())))
            {
                string hair = PrefabFor(r.PresetHair);
                // changed becomes true only when the preset resolves to a prefab.
                if (hair != null) { p.SetHair(hair); changed = true; }
            }

            if (r.RequiredBeard != null && p.GetPlayerModel() == 0
                && !r.RequiredBeard.Contains(KeyFor(p.GetBeard())))
            {
                string beard = PrefabFor(r.PresetBeard);
                if (beard != null) { p.SetBeard(beard); changed = true; }
            }

            // A beardless race wears the engine's no-beard item.
            if (r.NoBeard && p.GetPlayerModel() == 0)
            {
                string none = NoBeardName();
                string beard = p.GetBeard();
                // An empty beard name is already accepted as beardless.
                if (!string.IsNullOrEmpty(beard) && beard != none) { p.SetBeard(none); changed = true; }
            }

            // Dark skin is checked against the skin colour actually set.
            if (r.RequireDarkSkin)
            {
                // In the world no customizer is passed in, so one is searched for only until the
                // ramp colours have been learned.
                if (pc == null && !colorsKnown) LearnColors(Customizer());
                // Reads the player's private stored skin colour, so the check uses what is
                // actually applied.
                FieldInfo skinField = AccessTools.Field(typeof(Player), "m_skinColor");
                Vector3 skin = (Vector3)skinField.GetValue(p);
                // For example, a stored darkness of 0.9 passes, while 0.5 is reset to the race's
                // preset darkness.
                if (Darkness(skin) < 0.8f)
                {
                    SetSkin(p, pc, r.SkinDarkness);
                    changed = true;
                }
            }

            return changed;
        }

        internal static void ApplyInWorld(Player p, RaceDef r)
        {
            // The changed flag is discarded here.
            EnforceLook(p, r, null);
        }
    }
}
