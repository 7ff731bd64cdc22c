// The example host: does the game's and the mod loader's part around the plug-in. It builds a
// small world, loads the plug-in as BepInEx does, then plays the player's actions read from
// standard input, one a line, running frames between them as Unity does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimAutostore;
using Object = UnityEngine.Object;

namespace AutoStoreExample
{
    internal static class Program
    {
        /// <summary>
        /// Each Frame advances both clocks by this much, so "wait 1" runs ten frames and every
        /// other action runs one.
        /// </summary>
        private const float FrameSeconds = 0.1f;
        /// <summary>
        /// This is the local player's profile id. Container.Interact sends it with the open request
        /// and CheckAccess compares it with m_privateTo, so "private NAME 1001" leaves the chest
        /// openable while any other nonzero number locks the player out.
        /// </summary>
        private const long OwnPlayerId = 1001;

        /// <summary>
        /// Chests are keyed by the name given to "chest". A second chest with the same name
        /// replaces the entry, and an unknown name throws KeyNotFoundException, which Main reports
        /// as a malformed action.
        /// </summary>
        private static readonly Dictionary<string, Container> Chests = new Dictionary<string, Container>();
        /// <summary>
        /// Frame calls Update on these in list order. The plug-in is inserted at index 0, so it
        /// updates before the inventory window in every frame. Destroyed behaviours stay in the
        /// list and are skipped.
        /// </summary>
        private static readonly List<MonoBehaviour> Updated = new List<MonoBehaviour>();

        private static Player _player;
        private static InventoryGui _gui;
        private static GameObject _plugin;
        /// <summary>
        /// This is the next object id for a placed chest. "world" resets it to 1, so the first
        /// chest of each world again gets id 1:1 with this peer's id 1.
        /// </summary>
        private static uint _nextId = 1;

        private static int Main(string[] args)
        {
            // Exactly one argument, the config folder, is accepted; any other count exits with
            // code 2 before anything is built.
            if (args.Length != 1)
            {
                System.Console.Error.WriteLine("usage: AutoStore.Example <config folder> < actions");
                return 2;
            }
            // ConfigPath must be set before the plug-in component is added, because the
            // BaseUnityPlugin constructor combines it with the GUID to get the settings file path.
            Paths.ConfigPath = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(Paths.ConfigPath);
            // The world is built before the plug-in exists, so every instance field the stubs set
            // in Awake is already in place when the plug-in's component is added.
            BuildWorld();

            _plugin = new GameObject("BepInEx_Manager");
            Updated.Insert(0, _plugin.AddComponent<Plugin>());

            string line;
            // Lines are read until end of input. Blank lines and lines whose first word starts
            // with '#' are skipped without an echo, and every other line is echoed with "> "
            // before it runs.
            while ((line = System.Console.In.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }
                System.Console.Out.WriteLine("> " + line.Trim());
                // A missing word gives IndexOutOfRangeException and a bad number gives
                // FormatException. A "put" with no such item gives InvalidOperationException from
                // First, and an unknown action gives ArgumentException. Such an action is
                // reported, its closing frame is not run, and reading goes on; any other exception
                // ends the program.
                try
                {
                    Act(words);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException
                    || e is KeyNotFoundException || e is ArgumentException || e is InvalidOperationException
                    || e is NullReferenceException)
                {
                    System.Console.Out.WriteLine($"? unknown or malformed action ({e.Message})");
                }
            }
            return 0;
        }

        /// <summary>
        /// The game around the player: network, world, item database, messages, the inventory
        /// window with its stack-all button, and the player with a bag whose row 0 is the hotbar.
        /// </summary>
        private static void BuildWorld()
        {
            // ZNet's Awake sets ZNet.instance, while the world is a static field and is set on its
            // own, with uid 1 until a "world" action replaces it.
            new GameObject("ZNet", typeof(ZNet));
            ZNet.m_world = new World { m_uid = 1 };
            new GameObject("Game", typeof(Game)).GetComponent<Game>().m_playerProfile.m_playerID = OwnPlayerId;
            new GameObject("Chat", typeof(Chat));

            ObjectDB db = new GameObject("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
            // Each tuple is the prefab name, the localization token, the shown name and the
            // largest stack.
            foreach (var (prefab, word, shown, stack) in new[]
            {
                ("Wood", "item_wood", "Wood", 50), ("Stone", "item_stone", "Stone", 50),
                ("Resin", "item_resin", "Resin", 50), ("Coins", "item_coins", "Coins", 999),
                ("ArrowWood", "item_arrowwood", "Wood arrow", 100), ("Club", "item_club", "Club", 1),
            })
            {
                var item = new GameObject(prefab, typeof(ItemDrop));
                ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
                // The "$" prefix makes Localization.Localize swap the token for the shown name, so
                // "$item_wood" is shown as "Wood".
                data.m_shared.m_name = "$" + word;
                data.m_shared.m_maxStackSize = stack;
                // The item points back at its own prefab, so Inventory.Save writes the prefab name
                // and Inventory.Load finds the same prefab again through ObjectDB.GetItemPrefab.
                data.m_dropPrefab = item;
                db.m_items.Add(item);
                Localization.instance.m_translations[word] = shown;
            }
            // These are the texts for the two messages Container shows when an open is refused for
            // access or for being in use.
            Localization.instance.m_translations["msg_inuse"] = "Chest is in use";
            Localization.instance.m_translations["msg_cantopen"] = "You can't open this";

            MessageHud hud = new GameObject("MessageHud", typeof(MessageHud)).GetComponent<MessageHud>();
            // "print message" reports this text's anchored position, (20, -20), together with its
            // current text.
            var text = new GameObject("TopLeftMessage", typeof(RectTransform), typeof(TMP_Text));
            ((RectTransform)text.transform).anchoredPosition = new Vector2(20f, -20f);
            hud.m_messageText = text.GetComponent<TMP_Text>();

            _gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
            // The stack-all button sits under a panel named "Container", and Buttons() lists that
            // panel's children. Any button placed beside it as a sibling is therefore found by
            // "click" and "print buttons".
            var panel = new GameObject("Container", typeof(RectTransform));
            var stackAll = new GameObject("StackAll", typeof(RectTransform), typeof(Button));
            var rect = (RectTransform)stackAll.transform;
            rect.SetParent(panel.transform);
            // With a left-middle pivot the button spans x 300 to 400 from its anchored position,
            // and it is 30 high.
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(300f, -40f);
            rect.sizeDelta = new Vector2(100f, 30f);
            var label = new GameObject("Text", typeof(RectTransform), typeof(TMP_Text));
            label.transform.SetParent(stackAll.transform);
            label.GetComponent<TMP_Text>().text = "Stack all";
            _gui.m_stackAllButton = stackAll.GetComponent<Button>();
            // The window's Update calls UpdateContainer, which reloads the open chest each frame
            // when the chest's data revision has moved.
            Updated.Add(_gui);

            // The player is created last; Player.Awake sets m_localPlayer, and the bag is 8 x 4 as
            // set in Humanoid.
            _player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        }

        /// <summary>
        /// Plays one action, then runs a frame.
        /// </summary>
        private static void Act(string[] words)
        {
            // The bag is fetched once here, and every case shares it.
            Inventory bag = _player.GetInventory();
            switch (words[0])
            {
                case "quit":
                    // Once the plug-in's object is destroyed, Frame skips it, and later actions
                    // still run against the game alone.
                    Object.Destroy(_plugin);
                    System.Console.Out.WriteLine("quit: plug-in unloaded");
                    break;
                case "world":
                    // Destroying a chest runs Container.OnDestroyed, which closes the window if
                    // that chest was open.
                    foreach (Container chest in Chests.Values)
                    {
                        Object.Destroy(chest.gameObject);
                    }
                    Chests.Clear();
                    _gui.Hide();
                    _nextId = 1;
                    ZNet.m_world = new World { m_uid = Long(words[1]) };
                    break;
                case "chest":
                    PlaceChest(words);
                    break;
                case "give":
                    Give(words);
                    break;
                case "equip":
                    // equip X Y: an empty cell gives null here, so the action fails as malformed.
                    bag.GetItemAt(Int(words[1]), Int(words[2])).m_equipped = true;
                    break;
                case "put":
                    // put CHEST ITEM AMOUNT X Y: this moves from the first bag stack of that
                    // prefab. MoveItemToThis clamps the amount to the stack and to the room on a
                    // matching target, and a refused move is silently ignored.
                    Inventory into = Chests[words[1]].GetInventory();
                    ItemDrop.ItemData from = bag.GetAllItems().First(item => item.m_dropPrefab.name == words[2]);
                    into.MoveItemToThis(bag, from, Int(words[3]), Int(words[4]), Int(words[5]));
                    break;
                case "take":
                    // take CHEST X Y: the whole stack goes to the bag's first free slot, and a
                    // full bag fails with ArgumentException from FreeSlot.
                    Inventory chestItems = Chests[words[1]].GetInventory();
                    ItemDrop.ItemData taken = chestItems.GetItemAt(Int(words[2]), Int(words[3]));
                    Vector2i free = FreeSlot(bag);
                    bag.MoveItemToThis(chestItems, taken, taken.m_stack, free.x, free.y);
                    break;
                case "move":
                    _player.transform.position = new Vector3(Float(words[1]), Float(words[2]), Float(words[3]));
                    break;
                case "open":
                    // This only sends the open request, so when the chest's owner is muted nothing
                    // opens and no message appears.
                    Chests[words[1]].Interact(_player, false, false);
                    break;
                case "close":
                    _gui.Hide();
                    break;
                case "key":
                    // key LeftControl+Q: names are matched ignoring case. The keys are held and
                    // pressed for exactly one frame and then cleared, and the return skips the
                    // closing frame so the press is seen only once.
                    KeyCode[] keys = words[1].Split('+').Select(key => Enum.Parse<KeyCode>(key, true)).ToArray();
                    Input.Held.UnionWith(keys);
                    Input.PressedThisFrame.UnionWith(keys);
                    Frame();
                    Input.Held.Clear();
                    Input.PressedThisFrame.Clear();
                    return;
                case "click":
                    Button button = AutostoreButtonClone();
                    // The test is Unity's bool conversion, so a missing button and a destroyed one
                    // both fall through to the message.
                    if (button && button.gameObject.activeSelf)
                    {
                        button.onClick.Invoke();
                    }
                    else
                    {
                        System.Console.Out.WriteLine("no AStr button to click");
                    }
                    break;
                case "wait":
                    // With 0.1-second frames, "wait 1" runs frames at waited = 0, 0.1, ... 0.9,
                    // which is ten frames. The 0.001 margin keeps float drift from adding an
                    // eleventh.
                    for (float waited = 0f; waited < Float(words[1]) - 0.001f; waited += FrameSeconds)
                    {
                        Frame();
                    }
                    return;
                case "set":
                    // As a settings manager does: the setting's value is set and the file saved.
                    _plugin.GetComponent<Plugin>().Config[words[1], words[2]]
                        .SetSerializedValue(string.Join(" ", words.Skip(3)));
                    break;
                case "focus":
                    // Each flag is set only by its own word, so any other word, such as "game",
                    // clears them all; "pin" also opens the map.
                    Chat.m_instance.m_focused = words[1] == "chat";
                    Console.m_visible = words[1] == "console";
                    TextInput.m_visible = words[1] == "text";
                    Minimap.m_pinNameFocused = words[1] == "pin";
                    Minimap.m_open = words[1] == "map" || words[1] == "pin";
                    break;
                case "owner":
                    // This peer's id is 1, so any other owner makes the chest another peer's. Then
                    // its changes are no longer saved into its data, and open requests go to that
                    // peer.
                    Chests[words[1]].m_nview.GetZDO().SetOwner(Long(words[2]));
                    break;
                case "hold":
                case "release":
                    // SetInUse writes only when the flag changes, so a repeated "hold" leaves the
                    // data revision where it is.
                    Chests[words[1]].SetInUse(words[0] == "hold");
                    break;
                case "private":
                    // A value of 0 makes the chest open to anyone again.
                    Chests[words[1]].m_privateTo = Long(words[2]);
                    break;
                case "mute":
                    ZNet.instance.m_mutedPeers.Add(Long(words[1]));
                    break;
                case "unmute":
                    ZNet.instance.m_mutedPeers.Remove(Long(words[1]));
                    break;
                case "data":
                    // Another player's client writing the chest's data.
                    string value = words[3];
                    // The value is stored as a bool, else as a long, else as text: "true" becomes
                    // true, "12" becomes 12 and "a,b" stays text. Each Set moves DataRevision, so
                    // writing "items" makes an open window reload the chest.
                    Chests[words[1]].m_nview.GetZDO().Set(words[2],
                        bool.TryParse(value, out bool flag) ? flag
                        : long.TryParse(value, out long number) ? number : value);
                    break;
                case "print":
                    Print(words[1], words.Length > 2 ? words[2] : null);
                    break;
                default:
                    throw new ArgumentException("no action " + words[0]);
            }
            // Every action except "key" and "wait" ends with exactly one frame.
            Frame();
        }

        /// <summary>
        /// One frame: the clock moves on and every live behaviour gets its Update.
        /// </summary>
        private static void Frame()
        {
            Time.time += FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            foreach (MonoBehaviour behaviour in Updated)
            {
                // A destroyed behaviour tests false through Unity's bool conversion and is
                // skipped, so the plug-in gets no Update after "quit".
                if (behaviour)
                {
                    GameObject.Call(behaviour, "Update");
                }
            }
        }

        /// <summary>
        /// chest NAME X Y Z [WIDTH HEIGHT]: a chest of this peer's, 5 x 2 unless given.
        /// </summary>
        private static void PlaceChest(string[] words)
        {
            var chest = new GameObject(words[1]);
            // The object stays inactive until the view, its data and the size are set, and
            // activating it at the end lets Container.Awake read them.
            chest.SetActive(false);
            chest.transform.position = new Vector3(Float(words[2]), Float(words[3]), Float(words[4]));
            // The chest is owned by this peer, so its first id is 1:1, its next 1:2, and so on.
            long peer = ZNet.instance.GetUID();
            chest.AddComponent<ZNetView>().m_zdo = new ZDO(new ZDOID(peer, _nextId++), peer);
            Container container = chest.AddComponent<Container>();
            container.m_name = words[1];
            // The size is used only when both WIDTH and HEIGHT are given; a lone WIDTH is ignored.
            if (words.Length > 6)
            {
                container.m_width = Int(words[5]);
                container.m_height = Int(words[6]);
            }
            chest.SetActive(true);
            Chests[words[1]] = container;
        }

        /// <summary>
        /// give ITEM COUNT [X Y]: new stacks of the item into the bag, the first at the slot given, the
        /// others in the first free ones below the hotbar.
        /// </summary>
        private static void Give(string[] words)
        {
            Inventory bag = _player.GetInventory();
            ItemDrop.ItemData prefab = ObjectDB.instance.GetItemPrefab(words[1]).GetComponent<ItemDrop>().m_itemData;
            // Stacks are cut at the item's largest stack: "give Wood 120" adds stacks of 50, 50
            // and 20, and a count of 0 adds nothing.
            for (int left = Int(words[2]); left > 0; left -= prefab.m_shared.m_maxStackSize)
            {
                ItemDrop.ItemData item = prefab.Clone();
                item.m_stack = Math.Min(left, prefab.m_shared.m_maxStackSize);
                // Only the first pass, where left still equals the full count, uses the given
                // slot. FreeSlot runs before AddItem, so each later stack sees the ones already
                // placed.
                item.m_gridPos = words.Length > 4 && left == Int(words[2]) ? new Vector2i(Int(words[3]), Int(words[4])) : FreeSlot(bag);
                bag.AddItem(item);
            }
        }

        /// <summary>
        /// The first empty slot of the bag below the hotbar, else on the hotbar.
        /// </summary>
        private static Vector2i FreeSlot(Inventory bag)
        {
            // Indices run from width to width * (height + 1) - 1, and the modulo sends the last
            // row's worth back to row 0. In the 8 x 4 bag, i = 8 gives (0,1) and i = 32 gives
            // (0,0), so the hotbar is used last.
            for (int i = bag.GetWidth(); i < bag.GetWidth() * (bag.GetHeight() + 1); i++)
            {
                int x = i % bag.GetWidth();
                int y = (i / bag.GetWidth()) % bag.GetHeight();
                if (bag.GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
            throw new ArgumentException("the bag is full");
        }

        private static Button AutostoreButtonClone()
        {
            return Buttons().FirstOrDefault(button => button.gameObject.name == "AutostoreToggle");
        }

        private static IEnumerable<Button> Buttons()
        {
            Transform panel = _gui.m_stackAllButton.transform.parent;
            // Children without a Button component give null here and are filtered out.
            return Enumerable.Range(0, panel.childCount).Select(i => panel.GetChild(i).gameObject.GetComponent<Button>())
                .Where(button => button);
        }

        private static void Print(string what, string name)
        {
            switch (what)
            {
                case "chest":
                    Container chest = Chests[name];
                    ZDO zdo = chest.m_nview.GetZDO();
                    // Only these keys are listed, with refs 0 to 7. GetString converts each stored
                    // value to text, so a stored true prints as "True", and keys that read as
                    // empty are left out.
                    var data = new[] { "autostore_enabled", "autostore_slots", "autostore_uid" }
                        .Concat(Enumerable.Range(0, 8).Select(i => "autostore_ref_" + i))
                        .Where(key => zdo.GetString(key).Length > 0)
                        .Select(key => key + "=" + zdo.GetString(key));
                    System.Console.Out.WriteLine($"chest {name} owner {zdo.GetOwner()}: {string.Join(" ", data)}");
                    PrintItems(chest.GetInventory());
                    break;
                case "bag":
                    PrintItems(_player.GetInventory());
                    break;
                case "buttons":
                    foreach (Button button in Buttons())
                    {
                        var rect = (RectTransform)button.transform;
                        TMP_Text label = button.gameObject.GetComponentInChildren<TMP_Text>();
                        System.Console.Out.WriteLine($"button {button.gameObject.name} \"{label.text}\" at "
                            + $"{rect.anchoredPosition} size {rect.sizeDelta} pivot {rect.pivot} "
                            + (button.gameObject.activeSelf ? "shown" : "hidden"));
                    }
                    break;
                case "message":
                    TMP_Text text = MessageHud.instance.m_messageText;
                    System.Console.Out.WriteLine($"message at {text.rectTransform.anchoredPosition}: {text.text.Replace("\n", " / ")}");
                    break;
                default:
                    throw new ArgumentException("nothing to print called " + what);
            }
        }

        private static void PrintItems(Inventory inventory)
        {
            // Sorting on y * 100 + x lists the cells row by row, left to right, for grids narrower
            // than 100.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().OrderBy(item => item.m_gridPos.y * 100 + item.m_gridPos.x))
            {
                System.Console.Out.WriteLine($"  ({item.m_gridPos.x},{item.m_gridPos.y}) {item.m_dropPrefab.name} x{item.m_stack}"
                    + (item.m_equipped ? " equipped" : ""));
            }
        }

        private static int Int(string text)
        {
            // Invariant culture makes "0.5" and "-20" parse the same whatever the machine's
            // culture is.
            return int.Parse(text, CultureInfo.InvariantCulture);
        }

        private static long Long(string text)
        {
            return long.Parse(text, CultureInfo.InvariantCulture);
        }

        private static float Float(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
