// The example: a new character picks a race in the creator, arrives in a small world and uses the race power.
// Usage: dotnet run --project example [race id]   (default: the first race)
using System;
using System.IO;
using System.Linq;
using OriginalRaces;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 after listing the known race ids when the id is unknown, and 0 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            // Without an argument, the first race in Races.All is used.
            string id = args.Length > 0 ? args[0] : Races.All[0].Id;
            RaceDef race = Races.Get(id);
            if (race == null)
            {
                System.Console.WriteLine("Unknown race id " + id + ". Race ids: " + string.Join(", ", Races.All.Select(r => r.Id)));
                return 2;
            }
            // The config folder lies under the system temp path, so its files stay there between
            // runs.
            string config = Path.Combine(Path.GetTempPath(), "races-example", "config");
            Host.LoadPlugin(config);

            FejdStartup fs = Host.StartScreen();
            fs.OnCharacterNew();
            // The frame after opening the panel lets the GUI draw before ScreenText reads what was
            // drawn.
            Engine.Frame();
            System.Console.WriteLine("---- the race screen ----");
            foreach (string line in Host.ScreenText()) System.Console.WriteLine(line);
            // The click's result is not checked, so an unmatched button goes unnoticed here.
            Host.Click("Choose", race.Name);
            fs.m_csNewCharacterName.text = "Astrid";
            fs.OnNewCharacterDone();
            Engine.Frame();

            Host.World();
            Host.Creature("Greyling", "$enemy_greyling", Character.Faction.ForestMonsters, new Vector3(4f, 0f, 0f));
            // The newest profile is taken as the character just created on the start screen.
            Player player = Host.Spawn(fs.m_profiles.Last(), Vector3.zero);
            Engine.Run(1.5f);
            Input.Press(KeyCode.G);
            Engine.Frame();
            Engine.Run(1f);

            // TryGetValue leaves chosen null when no race was stored under that key.
            player.m_customData.TryGetValue("RotR.Race", out string chosen);
            System.Console.WriteLine("---- " + player.GetPlayerName() + " is " + Races.Get(chosen)?.Name + " ----");
            System.Console.WriteLine("---- messages ----");
            foreach (string m in MessageHud.instance.m_shown) System.Console.WriteLine(m);
            System.Console.WriteLine("---- log ----");
            foreach (string l in Host.Log) System.Console.WriteLine(l);
            return 0;
        }
    }
}
