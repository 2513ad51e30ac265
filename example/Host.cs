// The host's part: loads the plug-in as BepInEx does, and plays the game's part (start screen, world, player)
// through the stand-ins in stubs/.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using OriginalRaces;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// Receives the text of every event from any ManualLogSource once LoadPlugin has
        /// subscribed, and Program prints it at the end. An event whose Data is null adds a null
        /// entry. Each further call to LoadPlugin adds another handler, so every event would then
        /// be logged once per call.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// This is the inactive template that StartScreen makes and Spawn clones. It stays null
        /// until StartScreen has run, and Spawn builds a start screen itself in that case.
        /// </summary>
        public static GameObject PlayerPrefab;

        /// <summary>BepInEx: the manager object gets the plug-in (Awake), then the engine's first frame runs Start.</summary>
        public static Plugin LoadPlugin(string configPath)
        {
            Paths.ConfigPath = configPath;
            // The subscription comes before the plug-in's object exists, so messages written
            // during its Awake are caught too.
            ManualLogSource.AnyLogEvent += (s, e) => Log.Add(e.Data?.ToString());
            // The config path is set on the line above, before this AddComponent. The summary says
            // AddComponent runs the plug-in's Awake, so anything it reads from Paths.ConfigPath
            // there already sees the new folder.
            Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Chainloader.PluginInfos[Plugin.GUID] = plugin.Info;
            Engine.Frame();
            return plugin;
        }

        /// <summary>The game's item data, shared by the start screen and the world.</summary>
        public static ObjectDB Items()
        {
            // Item adds every prefab to ObjectDB.instance, so the ObjectDB must exist before the
            // first Item call.
            ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            // The loop runs from 0 to 40 inclusive, giving 41 hair and 41 beard items, and the
            // display name pads the number to two digits. For example, n = 7 gives prefab "Hair7"
            // with name "$customization_hair07", and n = 40 gives "Beard40" with
            // "$customization_beard40".
            for (int n = 0; n <= 40; n++)
            {
                Item("Hair" + n, "$customization_hair" + n.ToString("00"), ItemDrop.ItemData.ItemType.Customization);
                Item("Beard" + n, "$customization_beard" + n.ToString("00"), ItemDrop.ItemData.ItemType.Customization);
            }
            Item("BeardNone", "$customization_beardnone", ItemDrop.ItemData.ItemType.Customization);
            // The returned item data is changed in place, so the registered Coins prefab stacks to
            // 999. World hands this prefab to StoreGui as its coin.
            Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material).m_shared.m_maxStackSize = 999;
            return db;
        }

        /// <summary>
        /// Builds a bare GameObject carrying an ItemDrop, fills in the shared name and type, and
        /// registers the object in ObjectDB.instance.m_items. It returns the item data so callers
        /// can set more shared fields. ObjectDB.instance must already be set, which Items makes
        /// sure of.
        /// </summary>
        public static ItemDrop.ItemData Item(string prefab, string name, ItemDrop.ItemData.ItemType type)
        {
            GameObject go = new GameObject(prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = type;
            // The drop prefab points back at the item's own object, so the item data leads to the
            // prefab it came from.
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            return drop.m_itemData;
        }

        /// <summary>The start screen: the new-character panel with its customizer, name field and preview player.</summary>
        public static FejdStartup StartScreen()
        {
            // Items runs only when no ObjectDB exists yet. Calling StartScreen after World, or
            // twice, therefore never registers the items a second time.
            if (ObjectDB.instance == null) Items();
            PlayerPrefab = new GameObject("Player");
            // The template is deactivated before any component is added. Unity defers Awake on an
            // inactive object, so the template's Player never registers itself as a character or
            // player. Each copy made by Spawn does so when it is activated.
            PlayerPrefab.SetActive(false);
            PlayerPrefab.AddComponent<Player>();
            PlayerPrefab.AddComponent<PlayerController>();
            GameObject visual = new GameObject("Visual");
            // The Visual object is made a child of the player because CharacterAnimEvent looks up
            // its Character with GetComponentInParent. Placed anywhere else, it would find none.
            visual.transform.SetParent(PlayerPrefab.transform, false);
            visual.AddComponent<Animator>();
            visual.AddComponent<CharacterAnimEvent>();

            FejdStartup fs = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            fs.m_playerPrefab = PlayerPrefab;
            fs.m_newCharacterPanel = new GameObject("NewCharacterPanel");
            fs.m_newCharacterPanel.SetActive(false);
            fs.m_csNewCharacterName = new GameObject("CharacterName").AddComponent<InputField>();
            GameObject custom = new GameObject("Customization");
            // The customizer sits under the new-character panel, so it is hidden and shown
            // together with that panel.
            custom.transform.SetParent(fs.m_newCharacterPanel.transform, false);
            PlayerCustomizaton pc = custom.AddComponent<PlayerCustomizaton>();
            pc.m_skinColor0 = new Color(1f, 0.87f, 0.77f);
            pc.m_skinColor1 = new Color(0.3f, 0.18f, 0.12f);
            pc.m_hairColor0 = new Color(1f, 0.9f, 0.6f);
            pc.m_hairColor1 = new Color(0.4f, 0.25f, 0.12f);
            pc.m_skinHue = new GameObject("SkinHue").AddComponent<Slider>();
            pc.m_hairTone = new GameObject("HairTone").AddComponent<Slider>();
            pc.m_hairLevel = new GameObject("HairLevel").AddComponent<Slider>();
            // This relies on the BeardNone item that Items registers above.
            pc.m_noBeard = ObjectDB.instance.GetItemPrefab("BeardNone").GetComponent<ItemDrop>();
            return fs;
        }

        /// <summary>A small world: network, prefabs, the day, the Meadows, the HUD and the game's windows.</summary>
        public static void World()
        {
            // The start screen is removed before the world is built. Unity's Object.Destroy takes
            // effect at the end of the frame, not at once.
            if (FejdStartup.instance != null) Object.Destroy(FejdStartup.instance.gameObject);
            if (ObjectDB.instance == null) Items();
            GameObject net = new GameObject("_NetSceneRoot");
            net.AddComponent<ZNet>();
            ZNetScene scene = net.AddComponent<ZNetScene>();
            // Each name becomes an empty GameObject in ZNetScene's prefab list, so a lookup by one
            // of these names finds an object.
            foreach (string fx in new[] { "vfx_Frost", "fx_fireball_staff_explosion", "vfx_Smoke", "vfx_RockHit", "vfx_Potion_eitr_minor", "vfx_Potion_health_medium", "fx_DragonRoar", "vfx_HitSparks" })
                scene.m_prefabs.Add(new GameObject(fx));
            GameObject hud = new GameObject("Hud");
            hud.AddComponent<EnvMan>();
            hud.AddComponent<MessageHud>();
            hud.AddComponent<Minimap>();
            hud.AddComponent<Chat>();
            hud.AddComponent<Console>();
            hud.AddComponent<Menu>();
            hud.AddComponent<TextInput>();
            hud.AddComponent<TextViewer>();
            hud.AddComponent<GameCamera>();
            Hud h = hud.AddComponent<Hud>();
            // The adrenaline bar root is made with a RectTransform so that
            // GetComponent<RectTransform>() finds one.
            h.m_adrenalineBarRoot = new GameObject("AdrenalineBar", typeof(RectTransform)).GetComponent<RectTransform>();
            StoreGui store = hud.AddComponent<StoreGui>();
            store.m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();
            InventoryGui gui = hud.AddComponent<InventoryGui>();
            GameObject grid = new GameObject("PlayerGrid", typeof(RectTransform));
            // The grid's object sits under an InventoryPanel, and its Root sits under the grid,
            // giving the chain panel, grid, root.
            grid.transform.SetParent(new GameObject("InventoryPanel", typeof(RectTransform)).transform, false);
            gui.m_playerGrid = grid.AddComponent<InventoryGrid>();
            gui.m_playerGrid.m_gridRoot = new GameObject("Root", typeof(RectTransform)).GetComponent<RectTransform>();
            gui.m_playerGrid.m_gridRoot.SetParent(grid.transform, false);
            // A fresh Localization replaces any earlier instance and holds only these two key
            // translations.
            Localization.instance = new Localization();
            Localization.instance.m_translations["KEY_Use"] = "E";
            Localization.instance.m_translations["KEY_AltPlace"] = "Left Shift";
            // One Meadows heightmap of width 2000 is centred on the origin, so the example's spawn
            // at Vector3.zero lies on it.
            Land(Heightmap.Biome.Meadows, Vector3.zero, 2000f);
        }

        public static Heightmap Land(Heightmap.Biome biome, Vector3 centre, float width)
        {
            GameObject go = new GameObject("Heightmap " + biome);
            go.transform.position = centre;
            Heightmap h = go.AddComponent<Heightmap>();
            h.m_biome = biome;
            h.m_width = width;
            return h;
        }

        /// <summary>Spawns a saved character as the local player, as the game does on arrival.</summary>
        public static Player Spawn(PlayerProfile profile, Vector3 position)
        {
            // The template is cloned at the given position and then activated, which runs the
            // Player's Awake. The profile is loaded only after that, so it works on a fully set-up
            // player.
            GameObject go = Object.Instantiate(PlayerPrefab ?? StartScreen().m_playerPrefab, position, Quaternion.identity);
            go.SetActive(true);
            Player p = go.GetComponent<Player>();
            profile.LoadPlayerData(p);
            // Making this the local player lets its Update react to the E key and lets its Message
            // calls reach MessageHud.
            p.SetLocalPlayer();
            return p;
        }

        public static Character Creature(string prefab, string name, Character.Faction faction, Vector3 position, float health = 100f)
        {
            GameObject go = new GameObject(prefab);
            go.transform.position = position;
            // ZNetView and MonsterAI are added before Character because Character's Awake fetches
            // the ZNetView with GetComponent.
            go.AddComponent<ZNetView>();
            go.AddComponent<MonsterAI>();
            Character c = go.AddComponent<Character>();
            c.m_name = name;
            c.m_faction = faction;
            // Awake has already set current health from the default m_health of 10. With health =
            // 100, m_health becomes 100 here, and SetHealth(100) then gives min(100, 100) = 100.
            c.m_health = health;
            c.SetHealth(health);
            return c;
        }

        /// <summary>The text lines of what the last GUI pass drew, without rich-text tags.</summary>
        public static IEnumerable<string> ScreenText()
            => GUI.Drawn.Where(d => !string.IsNullOrEmpty(d.Text)).Select(d => (d.IsButton ? "[" : "") + Regex.Replace(d.Text, "<[^>]+>", "") + (d.IsButton ? "]" : ""));

        /// <summary>Clicks the first button with this text drawn after the label `after` (or anywhere), then runs a frame.</summary>
        public static bool Click(string button, string after = null)
        {
            // With no label given, matching starts at the first drawn item.
            bool seen = after == null;
            foreach (GUI.DrawnItem d in GUI.Drawn)
            {
                // The label must match exactly. The label item itself is never taken as the
                // button; only items drawn after it are.
                if (!seen) { seen = d.Text == after; continue; }
                if (!d.IsButton || d.Text != button) continue;
                // The click lands at the centre of the button's drawn rectangle. It returns false
                // when the label is never drawn or no matching button follows it.
                GUI.Click(d.Screen.center);
                Engine.Frame();
                return true;
            }
            return false;
        }
    }
}
