// Stand-in for the game that loads the plug-in: its network data (ZNet, ZDO, ZNetView), chests,
// inventories, items, the player, the inventory window, the on-screen messages, the text fields
// and the map, its keyboard, localization and item database. Only this machine's peer runs here;
// another peer that owns a chest is played by the owner side of each RPC.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class World
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>
    /// The world loaded, or null while none is.
    /// </summary>
    public static World m_world;

    /// <summary>
    /// This peer's id: data owned by it is this machine's to write.
    /// </summary>
    public long m_sessionId = 1;

    /// <summary>
    /// Other peers that receive RPCs but never answer them.
    /// </summary>
    public readonly HashSet<long> m_mutedPeers = new HashSet<long>();

    private void Awake()
    {
        instance = this;
    }

    public long GetWorldUID()
    {
        return m_world.m_uid;
    }

    public long GetUID()
    {
        return m_sessionId;
    }
}

public struct ZDOID
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

/// <summary>
/// One object's shared data: typed values by key, and the peer that owns it. Every Set moves
/// DataRevision.
/// </summary>
public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;

    public ZDOID m_uid;

    public ZDO(ZDOID id, long owner)
    {
        m_uid = id;
        m_owner = owner;
    }

    public uint DataRevision { get; private set; }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return Get(name, defaultValue);
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return Get(name, defaultValue);
    }

    public long GetLong(string name, long defaultValue = 0)
    {
        return Get(name, defaultValue);
    }

    public string GetString(string name, string defaultValue = "")
    {
        return Get(name, defaultValue);
    }

    public void Set(string name, object value)
    {
        m_values[name] = value;
        DataRevision++;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool HasOwner()
    {
        return m_owner != 0;
    }

    private T Get<T>(string name, T defaultValue)
    {
        return m_values.TryGetValue(name, out object value)
            ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Action<long, object[]>> m_functions =
        new Dictionary<string, Action<long, object[]>>();

    public ZDO m_zdo;

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo.GetOwner() == ZNet.instance.GetUID();
    }

    public bool HasOwner()
    {
        return m_zdo.HasOwner();
    }

    public void Register(string name, Action<long, object[]> handler)
    {
        m_functions[name] = handler;
    }

    /// <summary>
    /// Sends an RPC to the data's owner, whose handler runs with this peer as the sender; a muted
    /// owner drops it.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!ZNet.instance.m_mutedPeers.Contains(m_zdo.GetOwner())
            && m_functions.TryGetValue(method, out Action<long, object[]> handler))
        {
            handler(ZNet.instance.GetUID(), parameters);
        }
    }
}

public class Container : MonoBehaviour
{
    private const string ItemsKey = "items";
    private const string InUseKey = "InUse";

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;

    /// <summary>
    /// The player this chest is private to; 0 for a chest anyone may open.
    /// </summary>
    public long m_privateTo;

    public ZNetView m_nview;
    public bool m_loading;
    public uint m_lastRevision = uint.MaxValue;

    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_nview.Register("RPC_RequestOpen", (sender, args) => RPC_RequestOpen(sender, (long)args[0]));
        Load();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_nview.GetZDO().GetBool(InUseKey);
    }

    public void SetInUse(bool inUse)
    {
        if (IsInUse() != inUse)
        {
            m_nview.GetZDO().Set(InUseKey, inUse);
        }
    }

    public bool CheckAccess(long playerID)
    {
        return m_privateTo == 0 || m_privateTo == playerID;
    }

    /// <summary>
    /// The player's use key: asks the chest's owner to open it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
        if (!CheckAccess(playerID))
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }

    /// <summary>
    /// Runs as the owner: grants unless the chest is in use or the asker may not open it, hands
    /// the chest's data to the asker, and answers on the asker's side.
    /// </summary>
    private void RPC_RequestOpen(long uid, long playerID)
    {
        long owner = m_nview.GetZDO().GetOwner();
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted)
        {
            m_nview.GetZDO().SetOwner(uid);
        }
        RPC_OpenResponse(owner, granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }
        if (granted)
        {
            InventoryGui.m_instance.Show(this);
        }
        else
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
        }
    }

    /// <summary>
    /// Reads the contents back from the chest's data when its revision has moved.
    /// </summary>
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision)
        {
            return;
        }
        m_lastRevision = zdo.DataRevision;
        m_loading = true;
        try
        {
            m_inventory.Load(zdo.GetString(ItemsKey));
        }
        finally
        {
            m_loading = false;
        }
    }

    /// <summary>
    /// Every change of the contents is saved into the chest's data by its owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnContainerChanged()
    {
        if (m_loading || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ItemsKey, m_inventory.Save());
        m_lastRevision = zdo.DataRevision;
    }

    private void OnDestroy()
    {
        OnDestroyed();
    }

    /// <summary>
    /// The chest is gone: a window open on it closes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
        InventoryGui gui = InventoryGui.m_instance;
        if (gui && gui.m_currentContainer == this)
        {
            gui.CloseContainer();
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>
/// A grid of item stacks, one stack a cell.
/// </summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Action m_onChanged;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    /// <summary>
    /// How many of an item, of one quality or of any (-1); there is one world level here.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            .Sum(item => item.m_stack);
    }

    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        Changed();
    }

    /// <summary>
    /// Moves up to <paramref name="amount"/> of <paramref name="item"/> out of
    /// <paramref name="fromInventory"/> onto cell (x, y): into an empty cell, or onto a stack of
    /// the same item and quality as far as it has room.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == null)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_equipped = false;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else if (target.m_shared.m_name == item.m_shared.m_name && target.m_quality == item.m_quality)
        {
            amount = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (amount <= 0)
            {
                return false;
            }
            target.m_stack += amount;
        }
        else
        {
            return false;
        }
        fromInventory.RemoveItem(item, amount);
        Changed();
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    /// <summary>
    /// The contents as text: <c>prefab,stack,x,y,quality</c> a stack, separated by ';'.
    /// </summary>
    public string Save()
    {
        return string.Join(";", m_inventory.Select(item => string.Join(",", item.m_dropPrefab.name,
            item.m_stack, item.m_gridPos.x, item.m_gridPos.y, item.m_quality)));
    }

    /// <summary>
    /// Replaces the contents with those of a <see cref="Save"/> text, prefabs from ObjectDB.
    /// </summary>
    public void Load(string saved)
    {
        m_inventory.Clear();
        foreach (string stack in saved.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] field = stack.Split(',');
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(field[0]).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = int.Parse(field[1], CultureInfo.InvariantCulture);
            item.m_gridPos = new Vector2i(int.Parse(field[2], CultureInfo.InvariantCulture),
                int.Parse(field[3], CultureInfo.InvariantCulture));
            item.m_quality = int.Parse(field[4], CultureInfo.InvariantCulture);
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
        }
    }
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory()
    {
        return m_inventory;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private void Awake()
    {
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        m_localPlayer = null;
    }

    public long GetPlayerID()
    {
        return Game.instance.GetPlayerProfile().GetPlayerID();
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        MessageHud.instance.ShowMessage(type, msg);
    }
}

public class PlayerProfile
{
    public long m_playerID;

    public long GetPlayerID()
    {
        return m_playerID;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }
}

/// <summary>
/// The inventory window; with a chest open it shows the chest beside the bag.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui m_instance;

    public Button m_stackAllButton;
    public Container m_currentContainer;

    private bool m_visible;

    private void Awake()
    {
        m_instance = this;
    }

    public static bool IsVisible()
    {
        return m_instance && m_instance.m_visible;
    }

    public bool IsContainerOpen()
    {
        return m_currentContainer;
    }

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        container.SetInUse(true);
    }

    public void Hide()
    {
        CloseContainer();
        m_visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_currentContainer)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
    }

    private void Update()
    {
        if (m_visible)
        {
            UpdateContainer(Player.m_localPlayer);
        }
    }

    /// <summary>
    /// Keeps the open chest's contents current with its data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer)
        {
            m_currentContainer.Load();
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    /// <summary>
    /// The top-left message text.
    /// </summary>
    public TMP_Text m_messageText;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Shows a message, a top-left one in <see cref="m_messageText"/>, and prints it.
    /// </summary>
    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        if (type == MessageType.TopLeft && m_messageText)
        {
            m_messageText.text = text;
        }
        System.Console.Out.WriteLine($"[{type}] {text.Replace("\n", " / ")}");
    }
}

public class Chat : MonoBehaviour
{
    public static Chat m_instance;

    public bool m_focused;

    private void Awake()
    {
        m_instance = this;
    }

    public bool HasFocus()
    {
        return m_focused;
    }
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

public static class Minimap
{
    public static bool m_open;

    /// <summary>
    /// Whether the name field of a map pin has focus.
    /// </summary>
    public static bool m_pinNameFocused;

    public static bool IsOpen()
    {
        return m_open;
    }

    public static bool InTextInput()
    {
        return m_pinNameFocused;
    }
}

/// <summary>
/// The game's keyboard: the same keys as <see cref="Input"/>.
/// </summary>
public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return Input.GetKey(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }
}

/// <summary>
/// Shown names of <c>$token</c>s; a token it does not know stays as it is.
/// </summary>
public class Localization
{
    public static Localization instance = new Localization();

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)",
            match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(prefab => prefab.name == name);
    }
}
