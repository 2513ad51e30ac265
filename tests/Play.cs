// What the tests share: the plug-in started the host's way in a fresh config folder, and a player in a small world.
using System.IO;
using System.Linq;
using Example;
using OriginalRaces;
using UnityEngine;

namespace OriginalRaces.Tests
{
    internal static class Play
    {
        internal static string ConfigDir;

        /// <summary>Starts the plug-in as the host does, with a fresh config folder (optionally holding a config file).</summary>
        internal static Plugin Start(string cfgText = null)
        {
            ConfigDir = Path.Combine(Path.GetTempPath(), "races-tests", System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigDir);
            if (cfgText != null) File.WriteAllText(Path.Combine(ConfigDir, Plugin.GUID + ".cfg"), cfgText);
            return Host.LoadPlugin(ConfigDir);
        }

        /// <summary>The plug-in started, a small world, and a local player of that race (null: none) after its first tick.</summary>
        internal static Player Arrive(string raceId, string name = "Tester")
        {
            if (Plugin.Instance == null) Start();
            Host.World();
            Player p = Host.Spawn(new PlayerProfile(name, 7), Vector3.zero);
            if (raceId != null) Effects.SetRace(p, Races.Get(raceId));
            Engine.Run(1.1f);
            return p;
        }

        internal static bool Logged(string part) => Host.Log.Any(l => l != null && l.Contains(part));
        internal static bool Shown(string part) => MessageHud.instance.m_shown.Any(m => m.Contains(part));
        internal static bool Drawn(string part) => GUI.Drawn.Any(d => d.Text != null && d.Text.Contains(part));

        internal static void Press(params KeyCode[] keys)
        {
            Input.Press(keys);
            Engine.Frame();
        }
    }
}
