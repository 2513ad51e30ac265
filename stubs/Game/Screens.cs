// Stand-in for the game's start screen, character creator, inventory screen, trader and other screens, written for
// this project: each keeps the state its callers read (open or not, focus, selected items) and does the plain work.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A saved character: its name and the player data written by Player.Save.</summary>
public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;
    private byte[] m_playerData;

    public PlayerProfile(string name, long id)
    {
        m_playerName = name;
        m_playerID = id;
    }

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_newCharacterPanel;
    public InputField m_csNewCharacterName;
    public GameObject m_playerPrefab;
    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    private GameObject m_playerInstance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Opens the new-character panel with a fresh preview player.</summary>
    public void OnCharacterNew()
    {
        m_newCharacterPanel.SetActive(true);
        m_csNewCharacterName.text = "";
        ClearPreview();
        m_playerInstance = Instantiate(m_playerPrefab, Vector3.zero, Quaternion.identity);
        m_playerInstance.SetActive(true);
    }

    public void OnNewCharacterCancel()
    {
        m_newCharacterPanel.SetActive(false);
        ClearPreview();
    }

    /// <summary>Saves the preview player as a new character under the typed name.</summary>
    public void OnNewCharacterDone()
    {
        string name = m_csNewCharacterName.text.Trim();
        if (name.Length < 3 || m_playerInstance == null) return;
        PlayerProfile profile = new PlayerProfile(name, m_profiles.Count + 1);
        profile.SavePlayerData(m_playerInstance.GetComponent<Player>());
        m_profiles.Add(profile);
        m_newCharacterPanel.SetActive(false);
        ClearPreview();
    }

    private void ClearPreview()
    {
        if (m_playerInstance != null) Destroy(m_playerInstance);
        m_playerInstance = null;
    }
}

public class PlayerCustomizaton : MonoBehaviour
{
    public Color m_skinColor0 = Color.white, m_skinColor1 = Color.white;
    public Color m_hairColor0 = Color.white, m_hairColor1 = Color.white;
    public float m_hairMaxLevel = 1f, m_hairMinLevel = 0.1f;
    public Slider m_skinHue, m_hairLevel, m_hairTone;
    public ItemDrop m_noBeard;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private bool m_visible;

    private void Awake() => instance = this;

    // The host hands over the player grid after AddComponent, so its slots are wired to the handlers here.
    private void Start()
    {
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show()
    {
        m_visible = true;
        if (Player.m_localPlayer != null) UpdateInventory(Player.m_localPlayer);
    }

    public void Hide() => m_visible = false;

    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null) UpdateInventory(Player.m_localPlayer);
    }

    public void UpdateInventory(Player player) => m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);

    /// <summary>Makes the chosen recipe: a new item carrying the crafter, or the upgrade item one quality higher.</summary>
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality++;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            return;
        }
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        item.m_stack = m_craftRecipe.m_amount;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        player.GetInventory().AddItem(item);
    }

    // A click picks an item up; the next click puts it down in the clicked grid's slot.
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem == null)
        {
            m_dragItem = item;
            m_dragInventory = grid.GetInventory();
            return;
        }
        Inventory to = grid.GetInventory();
        if (to.GetItemAt(pos.x, pos.y) == null && m_dragInventory.RemoveItem(m_dragItem) && !to.AddItem(m_dragItem, pos.x, pos.y))
            m_dragInventory.AddItem(m_dragItem);
        m_dragItem = null;
        m_dragInventory = null;
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.EquipItem(item);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows the inventory: one slot object per grid cell under the grid root.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int cells = inventory.GetWidth() * inventory.GetHeight();
        if (m_gridRoot.childCount == cells) return;
        for (int i = m_gridRoot.childCount - 1; i >= 0; i--) Destroy(m_gridRoot.GetChild(i).gameObject);
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
                new GameObject("slot " + x + "," + y).transform.SetParent(m_gridRoot, false);
    }

    public void OnLeftClick(Vector2i pos, Modifier mod = Modifier.Select)
        => m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);

    public void OnRightClick(Vector2i pos) => m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_adrenalineBarRoot;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add(text);
        System.Console.WriteLine("[" + type + "] " + text);
    }
}

/// <summary>A window of the game that takes the keyboard while it is open (the chat: while it has focus).</summary>
public abstract class GameWindow<T> : MonoBehaviour where T : GameWindow<T>
{
    public static T instance;
    public bool m_visible;

    private void Awake() => instance = (T)this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : GameWindow<Chat>
{
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class Console : GameWindow<Console> { }

public class Menu : GameWindow<Menu> { }

public class TextInput : GameWindow<TextInput> { }

public class TextViewer : GameWindow<TextViewer>
{
    public new bool IsVisible() => m_visible;
}

public class StoreGui : GameWindow<StoreGui>
{
    public ItemDrop m_coinPrefab;

    /// <summary>Sells the first item the trader will buy from the local player's inventory for its value in coins.</summary>
    public void SellItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        ItemDrop.ItemData item = player.GetInventory().GetAllItems().Find(i => i.m_shared.m_value > 0 && i.m_shared.m_name != m_coinPrefab.m_itemData.m_shared.m_name);
        if (item == null) return;
        int coins = item.m_shared.m_value * item.m_stack;
        player.GetInventory().RemoveItem(item);
        player.GetInventory().AddItem(m_coinPrefab.gameObject, coins);
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_largeOpen;
    public float m_pixelSize = 12f;
    public int m_textureSize = 512;
    private bool[] m_explored;

    private void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_largeOpen;

    // The map is a grid of m_pixelSize-metre cells centred on the world origin.
    private void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Cell(p.x), cy = Cell(p.z);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    m_explored[y * m_textureSize + x] = true;
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        int x = Cell(worldPoint.x), y = Cell(worldPoint.z);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_explored[y * m_textureSize + x];
    }

    private int Cell(float v) => Mathf.FloorToInt(v / m_pixelSize) + m_textureSize / 2;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
    private void Update() => UpdateMouseCapture();

    /// <summary>In play the mouse steers the camera, so the cursor is locked and hidden; on any window it is freed.</summary>
    public void UpdateMouseCapture()
    {
        bool free = Player.m_localPlayer == null || !PlayerController.NoWindowHasKeyboard();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public class PlayerController : MonoBehaviour
{
    public bool TakeInput() => NoWindowHasKeyboard();

    /// <summary>True unless the chat has focus or a window that takes the keyboard is open.</summary>
    public static bool NoWindowHasKeyboard()
    {
        return !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible()
            && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
    }
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Replaces each $word it has a translation for (key names such as $KEY_Use included).</summary>
    public string Localize(string text)
        => System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
}
