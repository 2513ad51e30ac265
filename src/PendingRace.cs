using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace OriginalRaces
{
    // Survives another mod wiping a fresh character's custom data.
    // The chosen race is recorded in the mod's own config directory and reasserted on the
    // player's frames if it is missing. The record is deleted once the race has been present
    // for a sustained stretch.
    internal static class PendingRace
    {
        // Ticks the race must be continuously present before the record is deleted as spent.
        private const float SettleTicks = 60f;

        private static readonly Dictionary<string, float> keptFor = new Dictionary<string, float>();

        private static string Dir
        {
            get { return Path.Combine(Paths.ConfigPath, "EmberskaldRaces", "pending"); }
        }

        private static string FileFor(string name)
        {
            return Path.Combine(Dir, Sanitize(name) + ".race");
        }

        private static string Sanitize(string name)
        {
            // Names differing only in case, surrounding spaces or invalid filename characters map
            // to the same file; an empty result becomes "_" so the path keeps a filename.
            name = (name ?? "").Trim().ToLowerInvariant();
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Length == 0 ? "_" : name;
        }

        // Called right after the character creator stamps a brand-new character.
        internal static void Remember(string characterName, RaceDef race)
        {
            if (string.IsNullOrWhiteSpace(characterName) || race == null) return;
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FileFor(characterName), race.Id);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not remember the creator race: " + ex.Message);
            }
        }

        // Called for the local player. Makes the race present if it is missing, and keeps the
        // record until it has stayed present for SettleTicks ticks.
        internal static void Tick(Player p)
        {
            string path;
            try
            {
                path = FileFor(p.GetPlayerName());
                // Without a record there is nothing to restore; a failure building the path also
                // skips the tick.
                if (!File.Exists(path)) return;
            }
            catch
            {
                return;
            }

            if (Effects.GetRace(p) != null)
            {
                // Counts Tick calls, not elapsed time, so deletion happens on the 60th consecutive
                // present call.
                keptFor.TryGetValue(path, out float kept);
                keptFor[path] = kept += 1f;
                if (kept >= SettleTicks)
                {
                    // If deletion fails, the count still resets, so another 60 present calls pass
                    // before retrying.
                    try { File.Delete(path); } catch { }
                    keptFor[path] = 0f;
                }
                return;
            }

            // Restarts the count so presence must be uninterrupted.
            keptFor[path] = 0f;
            RaceDef race = Races.Get(File.ReadAllText(path).Trim());
            // An unknown id keeps the record, retried every tick.
            if (race == null) return;

            Effects.SetRace(p, race);
            Plugin.Log.LogWarning("Race " + race.Name + " from the character creator was missing on " + p.GetPlayerName() +
                                  " (another mod cleared the character's custom data) and has been restored.");
        }
    }
}
