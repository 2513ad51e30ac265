/*
 * Lets the local player change race at Eikthyr's Vegvisir. A Harmony postfix adds a prompt to the
 * stone's hover text. A prefix catches alternate use and opens the race menu instead of the
 * stone's normal action. TryChange checks the game-time cooldown kept in the player's custom data,
 * then checks the coins and takes them. It then sets the race, resets the power, saves the change
 * time and refreshes looks and effects. The saved timestamp is the only state that TryChange and
 * CooldownLeft share.
 */
using System;
using UnityEngine;

namespace OriginalRaces
{
    // A race change is a trip to Eikthyr's Vegvisir: stand there, pay coins, confirm.
    // The cost and the cooldown between changes come from the config.
    internal static class Respec
    {
        /// <summary>
        /// The value stored under this key is Effects.Now() written as an invariant-culture string,
        /// and CooldownLeft parses it with the same culture. This keeps the decimal separator
        /// matching whatever the system locale is.
        /// </summary>
        private const string LastKey = "RotR.LastRaceChange";
        /// <summary>
        /// The item name used both to count coins and to remove them.
        /// </summary>
        private const string Coins = "$item_coins";

        /// <summary>
        /// A stone counts as Eikthyr's if its GameObject name, or any of its location names,
        /// contains "eikthyr" in any letter case. A null stone returns false, and null locations or
        /// names are skipped.
        /// </summary>
        private static bool IsEikthyrStone(Vegvisir v)
        {
            if (v == null) return false;
            if (v.gameObject.name.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (v.m_locations != null)
                foreach (var loc in v.m_locations)
                    if (loc != null && loc.m_locationName != null
                        && loc.m_locationName.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
            return false;
        }

        /// <summary>
        /// Negative config values are clamped to 0. For example, -50 gives a cost of 0, which makes
        /// the change free and skips the coin removal.
        /// </summary>
        internal static int Cost { get { return Mathf.Max(0, Plugin.RaceChangeCost.Value); } }

        internal static int CoinsOf(Player p)
        {
            return p.GetInventory().CountItems(Coins);
        }

        // seconds of Valheim game time left, 0 if none
        internal static double CooldownLeft(Player p)
        {
            // Returns 0 in three cases: the cooldown is 0 or less (switched off), the player has
            // no stored change time, or the stored time doesn't parse.
            float days = Plugin.RaceChangeCooldownDays.Value;
            string s;
            double last;
            if (days <= 0f || !p.m_customData.TryGetValue(LastKey, out s)
                || !double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out last))
                return 0;
            // Falls back to 1800 seconds per day when EnvMan.instance is null.
            double day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800;
            // Example: days=2, day=1800, last=10000 and now=12000 give left = 10000 + 3600 - 12000
            // = 1600 seconds.
            double left = last + days * day - Effects.Now();
            // guard against a clock that jumped backwards
            return left > days * day + 5 ? 0 : Math.Max(0, left);
        }

        // called from RaceMenu's confirm
        internal static bool TryChange(Player p, RaceDef to)
        {
            var from = Effects.GetRace(p);
            // Compares by reference, so choosing the current race, or no race, returns false
            // without a message and without a charge.
            if (to == null || to == from) return false;

            // The cooldown is checked before the coins, and nothing is charged until both checks
            // pass.
            double left = CooldownLeft(p);
            if (left > 0)
            {
                p.Message(MessageHud.MessageType.Center, "You can change race again in " + Effects.FormatTime(left));
                return false;
            }
            int coins = CoinsOf(p);
            if (coins < Cost)
            {
                p.Message(MessageHud.MessageType.Center,
                    "Changing race costs " + Cost + " coins (you have " + coins + ")");
                return false;
            }
            // No removal happens when Cost is 0.
            if (Cost > 0)
                p.GetInventory().RemoveItem(Coins, Cost);

            // The coins are already gone before the race is set. The timestamp is written right
            // after, so the next CooldownLeft measures from this change.
            Effects.SetRace(p, to);
            Effects.ResetPower(p);
            // Saved in invariant culture so that CooldownLeft can parse it back.
            p.m_customData[LastKey] = Effects.Now().ToString(System.Globalization.CultureInfo.InvariantCulture);
            Looks.ApplyInWorld(p, to);
            Effects.Tick(p);
            Effects.Fx(p, "vfx_Potion_eitr_minor", "vfx_HitSparks");
            p.Message(MessageHud.MessageType.Center,
                "You are reborn as " + to.Name + (Cost > 0 ? " (-" + Cost + " coins)" : ""));
            Plugin.Log.LogInfo(p.GetPlayerName() + " changed race at Eikthyr's Vegvisir: "
                + (from != null ? from.Name : "none") + " -> " + to.Name + ", paid " + Cost + " coins.");
            return true;
        }

        /// <summary>
        /// Harmony postfix on Vegvisir.GetHoverText. It appends the race-change prompt to the
        /// stone's existing text.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Vegvisir), "GetHoverText")]
        private static class Hover
        {
            /// <summary>
            /// With low priority, this postfix runs after postfixes of normal priority, so its line
            /// is added late.
            /// </summary>
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Low)]
            private static void Postfix(Vegvisir __instance, ref string __result)
            {
                // Adds nothing unless this is Eikthyr's stone and a local player exists.
                if (!IsEikthyrStone(__instance) || Player.m_localPlayer == null) return;
                string line = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Change race"
                    + (Cost > 0 ? " (" + Cost + " coins)" : "");
                // $KEY_AltPlace and $KEY_Use are localized into key names when
                // Localization.instance exists; otherwise the raw line is appended.
                __result += Localization.instance != null ? Localization.instance.Localize(line) : line;
            }
        }

        /// <summary>
        /// Harmony prefix on Vegvisir.Interact that takes over only the alternate, non-hold use by
        /// the local player.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Vegvisir), "Interact")]
        private static class Use
        {
            private static bool Prefix(Vegvisir __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Returning true lets the original Interact run for plain use, hold, other
                // characters and other stones.
                if (!alt || hold || character != Player.m_localPlayer || !IsEikthyrStone(__instance)) return true;
                RaceMenu.OpenRespec();
                __result = true;
                // Setting __result to true and returning false skips the original Interact and
                // reports the interaction as handled.
                return false;
            }
        }
    }
}
