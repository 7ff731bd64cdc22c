/*
 * Loads the mod as a BepInEx plugin and holds every setting the mod reads. Awake binds each
 * setting to the plugin's config file, applies every Harmony patch in this assembly and logs the
 * reach and stack limit in effect. Update then drives the mod's per-frame work in a fixed order:
 * the two key handlers, the ownership handshake's watchdog and pump, the known-container pump,
 * message placement and finally the autostore loop. The settings are static fields that other
 * classes read directly. They stay null until BindConfig has run, which is why some callers test
 * them for null.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace ValheimAutostore
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also passed as the Harmony id in Awake, so UnpatchSelf in OnDestroy removes only the
        /// patches applied under it.
        /// </summary>
        public const string PluginGuid = "dornetec.autostore";
        public const string PluginName = "AutoStore";
        public const string PluginVersion = "0.4.6";

        /// <summary>
        /// Both are set at the start of Awake, and every patch and handler reaches the plugin and
        /// its logger through these statics.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Bound once in BindConfig and read through .Value on each use, so a change made through
        /// the entry, as ToggleInput does with Enabled, is seen on the next read. They are null
        /// before Awake, hence the null tests on Enabled and DebugLogging in ReferenceSlots and the
        /// container patches.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> SearchRadius;
        internal static ConfigEntry<float> VerticalRange;
        internal static ConfigEntry<float> CheckInterval;
        internal static ConfigEntry<int> StackLimit;
        internal static ConfigEntry<KeyboardShortcut> DesignateKey;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<bool> ShowMessages;
        internal static ConfigEntry<float> MessageOffsetY;
        internal static ConfigEntry<bool> IgnoreHotbar;
        internal static ConfigEntry<string> KeepInInventory;
        internal static ConfigEntry<float> RearmDistance;
        internal static ConfigEntry<float> RearmDelay;
        internal static ConfigEntry<float> HandshakeTimeout;
        internal static ConfigEntry<float> RequestCooldown;
        internal static ConfigEntry<bool> DebugLogging;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Runs before BindConfig, so whatever it does to the config file is in place before
            // any entry is bound and its value read.
            FormerGuid.Adopt(Config);
            BindConfig();

            // Applies every class in this assembly marked with HarmonyPatch, such as the container
            // and inventory window patches, under the plugin's GUID as Harmony id.
            _harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), PluginGuid);

            // This must follow BindConfig because it reads the bound entries. A StackLimit of 0 is
            // printed as unlimited, so the defaults log "limit unlimited".
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded - reach {SearchRadius.Value} m around " +
                        $"and {VerticalRange.Value} m up or down, " +
                        $"limit {(StackLimit.Value == 0 ? "unlimited" : StackLimit.Value.ToString())}.");
        }

        /// <summary>
        /// Every handler is called each frame with no test of Enabled here. ToggleInput has to run
        /// even while the mod is off, since it is how the mod is turned back on.
        /// </summary>
        private void Update()
        {
            DesignationInput.Update();
            ToggleInput.Update();
            OwnershipHandshake.Watchdog();
            OwnershipHandshake.Pump();
            KnownContainers.Pump();
            MessagePlacement.Update();
            AutostoreLoop.Update();
        }

        /// <summary>
        /// Ends any ownership wait still in flight and removes the patches.
        /// </summary>
        private void OnDestroy()
        {
            OwnershipHandshake.Reset();
            // The null-conditional covers an Awake that failed before Harmony was created.
            _harmony?.UnpatchSelf();
        }

        private void BindConfig()
        {
            // Each Bind takes the stored value, or the default when the key is absent. A range
            // given through AcceptableValueRange clamps the value into that range.
            Enabled = Config.Bind(
                "General", "Enabled", true,
                "Turns the autostore on or off.");

            SearchRadius = Config.Bind(
                "General", "SearchRadius", 2f,
                new ConfigDescription(
                    "How close you must be, in meters, for an autostore chest to pull items from you. " +
                    "Measured flat on the ground, as on a map: how high the chest sits is handled on its own " +
                    "by VerticalRange.",
                    new AcceptableValueRange<float>(0.5f, 50f)));

            // Reach and height are separate tests in Proximity.Within. With the defaults of 2 and
            // 4, a chest 1.5 m away on the ground and 3.9 m up is in reach, while one 2.1 m away
            // at the same height is not.
            VerticalRange = Config.Bind(
                "General", "VerticalRange", 4f,
                new ConfigDescription(
                    "How far above or below you, in meters, a chest may sit and still pull items. This is " +
                    "the height that goes with SearchRadius: a chest on a shelf over your head, or the top one " +
                    "of a stack, is close on the ground but high up. The default of 4 m covers a whole " +
                    "storey, so a chest right above or below you does reach you through the floor. Lower it to " +
                    "about 2 m to keep each floor to itself.",
                    new AcceptableValueRange<float>(0.5f, 50f)));

            CheckInterval = Config.Bind(
                "General", "CheckInterval", 0.5f,
                new ConfigDescription(
                    "Seconds between two scans of nearby chests. Lower is more responsive but costs more.",
                    new AcceptableValueRange<float>(0.1f, 5f)));

            // 0 is the no-limit value, not a cap of zero, so any comparison with this setting must
            // test for 0 first.
            StackLimit = Config.Bind(
                "General", "StackLimit", 0,
                new ConfigDescription(
                    "Maximum amount of one item a chest will accept. 0 means unlimited: fill it up.",
                    new AcceptableValueRange<int>(0, 100000)));

            // KeyboardShortcut takes the main key first and then its modifiers: Q must be pressed
            // while LeftControl is held.
            DesignateKey = Config.Bind(
                "Controls", "DesignateKey", new KeyboardShortcut(KeyCode.Q, KeyCode.LeftControl),
                "Shortcut, with a chest open, that does what the AStr button of its window does: each " +
                "press moves the chest one step along OFF, 1, 2... reference slots, up to the width of " +
                "its top row, then back to OFF. The reference slots are the first slots of the top row, " +
                "and whatever sits in them decides what the chest accepts. The chest remembers what each " +
                "of them held: take the whole stack, or let another mod take it, and it still fills that " +
                "slot with the same item next time. Put something else in a slot to change its filter; " +
                "lower the count and close the chest to forget one. The count belongs to the chest and is " +
                "shared with every player.");

            // A lone main key with no modifiers. Setting its main key to None makes ToggleInput's
            // IsPressed always false, which leaves the toggle unbound.
            ToggleKey = Config.Bind(
                "Controls", "ToggleKey", new KeyboardShortcut(KeyCode.F6),
                "Key that turns the whole mod off, and back on, while playing. It flips the Enabled " +
                "setting above, so the mod stays off until you press it again, even after a restart. A " +
                "message in the middle of the screen confirms each press. Does nothing while the map is open.");

            ShowMessages = Config.Bind(
                "Feedback", "ShowMessages", true,
                "Show an on-screen message when items are stored automatically.");

            MessageOffsetY = Config.Bind(
                "Feedback", "MessageOffsetY", 50f,
                new ConfigDescription(
                    "Move the top-left message area down, in pixels. Use it when something covers those " +
                    "messages, such as a hotbar moved up there by another mod. This shifts EVERY message in " +
                    "that corner, the game's own included. Takes effect right away, so you can tune it " +
                    "while playing. 0 leaves the game untouched.",
                    new AcceptableValueRange<float>(0f, 600f)));

            IgnoreHotbar = Config.Bind(
                "Filters", "IgnoreHotbar", true,
                "Never take items sitting on the hotbar (the first row of your inventory).");

            // Bound as one free-text string, and nothing here checks its Item:Amount format. The
            // empty default keeps nothing back.
            KeepInInventory = Config.Bind(
                "Filters", "KeepInInventory", "",
                "How much of an item to always keep on you. Chests only take the surplus above it. " +
                "Format: one Item:Amount entry per item, separated by commas, for example " +
                "Wood:20, Stone:10, Coins:100. Name items the way the console does (Wood, FineWood, " +
                "ArrowWood, Coins); the name shown in game works too. Write all:10 to set a default for " +
                "every item, and Item:0 to exempt one item from that default. Everything you carry counts " +
                "towards the reserve, including your hotbar and what you have equipped. Leave empty to keep nothing back.");

            RearmDistance = Config.Bind(
                "General", "RearmDistance", 4f,
                new ConfigDescription(
                    "How far you must walk away, in meters, before a chest can store again. A chest that just " +
                    "stored stays idle until you leave this radius - that is what lets you take an item back out " +
                    "without it going straight back in. Always forced above SearchRadius.",
                    new AcceptableValueRange<float>(1f, 100f)));

            RearmDelay = Config.Bind(
                "General", "RearmDelay", 5f,
                new ConfigDescription(
                    "Seconds before a chest that just stored becomes active again. The countdown only starts " +
                    "once you have left RearmDistance, then runs on its own: coming back before it ends does not " +
                    "stop it. 0 means the chest wakes up as soon as you have left.",
                    new AcceptableValueRange<float>(0f, 300f)));

            HandshakeTimeout = Config.Bind(
                "Multiplayer", "HandshakeTimeout", 2f,
                new ConfigDescription(
                    "Seconds to wait after asking another player for ownership of a chest. Past that, the " +
                    "chest is skipped until the next attempt. The owner may legitimately never answer if they " +
                    "stopped being the owner in the meantime.",
                    new AcceptableValueRange<float>(0.5f, 10f)));

            RequestCooldown = Config.Bind(
                "Multiplayer", "RequestCooldown", 2f,
                new ConfigDescription(
                    "Minimum seconds between two ownership requests for the same chest. Keeps the traffic and " +
                    "the noise in the owner's log down, including when they do not have the mod.",
                    new AcceptableValueRange<float>(0.5f, 30f)));

            DebugLogging = Config.Bind(
                "Debug", "DebugLogging", false,
                "Log why the proximity loop is not storing anything: range, designation, enrollment, filters, " +
                "stack limit, rearming, hotbar exclusions. Messages are deduplicated - only a change of state " +
                "is written, not one per scan. Turn this on to find out why a chest is not storing.");
        }
    }
}
