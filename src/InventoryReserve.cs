using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ValheimAutostore;

/// <summary>
/// Goods the player keeps back for themselves, parsed out of
/// <see cref="Plugin.KeepInInventory"/> and consulted on every move.
///
/// "<c>Wood:40</c>, <c>Stone:250</c>, <c>all:10</c>": a list of goods to <b>keep</b>, not
/// to send.
///
/// Keyed by item token (the shared name, e.g. <c>$item_wood</c>). Entries may name a token
/// directly, a prefab name or a localized name; the latter two are resolved through ObjectDB.
/// The list is rebuilt whenever the raw text changes.
/// </summary>
internal static class InventoryReserve
{
    /// <summary>
    /// The name that means "every item" rather than one.
    /// </summary>
    internal const string AllKeyword = "all";

    private static readonly Dictionary<string, int> ByToken =
        new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// A reserve of 0 means keep nothing back; Spare treats it as no reserve.
    /// </summary>
    private const int NoReserve = 0;

    /// <summary>
    /// The amount given to "all": it applies to every good without its own entry, and 0 when there
    /// is no "all" entry.
    /// </summary>
    private static int _all = NoReserve;

    /// <summary>What the list above was parsed out of, so it is re-read only when it changes.</summary>
    private static string _source;

    /// <summary>
    /// Set when names could not be resolved because ObjectDB was not available yet, so the next
    /// read parses again.
    /// </summary>
    private static bool _pendingNames;

    /// <summary>
    /// Reserved amount for this filter, or <see cref="NoReserve"/> when the filter is empty.
    /// </summary>
    internal static int For(string filter)
    {
        EnsureParsed();

        if (string.IsNullOrEmpty(filter))
            return NoReserve;

        // An explicit entry overrides "all", even when its amount is 0.
        if (ByToken.TryGetValue(filter, out int amount))
            return amount;

        return _all;
    }

    /// <summary>
    /// How many of <paramref name="filter"/> are spare above their reserve, counted across
    /// <paramref name="bag"/>. <c>int.MaxValue</c> for an item with no reserve.
    /// </summary>
    internal static int Spare(Inventory bag, string filter)
    {
        int reserve = For(filter);
        // With no reserve or no bag nothing is held back, so the whole amount is spare.
        if (reserve <= 0 || bag == null)
            return int.MaxValue;

        int held = bag.CountItems(filter, -1, false);
        // For example, 60 wood held with a reserve of 40 gives 20 spare; 30 held gives 0, never a
        // negative number.
        return Math.Max(0, held - reserve);
    }

    private static void EnsureParsed()
    {
        string raw = Plugin.KeepInInventory != null
            ? (Plugin.KeepInInventory.Value ?? string.Empty)
            : string.Empty;

        // The text is parsed again only when it has changed, or when names were left unresolved
        // because ObjectDB was missing.
        if (!_pendingNames && string.Equals(raw, _source, StringComparison.Ordinal))
            return;

        Parse(raw);
    }

    private static void Parse(string raw)
    {
        ByToken.Clear();
        _all = NoReserve;
        // The source is recorded before parsing, so a text that only produces warnings is not
        // parsed again and logged every frame.
        _source = raw;
        _pendingNames = false;

        if (string.IsNullOrEmpty(raw))
            return;

        Dictionary<string, string> names = null;
        bool namesBuilt = false;
        List<string> rejected = null;

        foreach (string part in raw.Split(','))
        {
            string entry = part.Trim();
            if (entry.Length == 0)
                continue;

            // An entry like "Wood:40" splits at its last colon; "Wood", "Wood:" and ":40" are
            // rejected.
            if (!SplitEntry(entry, out string name, out int amount))
            {
                rejected ??= new List<string>();
                rejected.Add(entry);
                continue;
            }

            // A later "all" entry replaces an earlier one; in the same way, a later entry for a
            // token replaces an earlier one.
            if (string.Equals(name, AllKeyword, StringComparison.OrdinalIgnoreCase))
            {
                _all = amount;
                continue;
            }

            // A name starting with '$' is already a token and does not need ObjectDB.
            if (name[0] == '$')
            {
                ByToken[name] = amount;
                continue;
            }

            // The name map is built at most once per parse, and only if some entry needs it.
            if (!namesBuilt)
            {
                names = BuildNameMap();
                namesBuilt = true;
            }

            if (names == null)
            {
                // ObjectDB not ready yet: try again on the next read.
                _pendingNames = true;
                continue;
            }

            if (names.TryGetValue(name, out string token))
            {
                ByToken[token] = amount;
            }
            else
            {
                rejected ??= new List<string>();
                rejected.Add(entry);
            }
        }

        Report(rejected);
    }

    /// <summary>Splits "Name:Amount"; a negative amount counts as 0.</summary>
    private static bool SplitEntry(string entry, out string name, out int amount)
    {
        name = null;
        amount = 0;

        int colon = entry.LastIndexOf(':');
        if (colon <= 0 || colon == entry.Length - 1)
            return false;

        name = entry.Substring(0, colon).Trim();
        if (name.Length == 0)
            return false;

        if (!int.TryParse(entry.Substring(colon + 1).Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out amount))
            return false;

        // A negative amount becomes 0, which is the same as keeping nothing back for that good.
        if (amount < 0)
            amount = 0;

        return true;
    }

    /// <summary>
    /// Prefab names and localized names to item tokens, or null while ObjectDB is not loaded.
    /// </summary>
    private static Dictionary<string, string> BuildNameMap()
    {
        ObjectDB db = ObjectDB.instance;
        if (!db)
            return null;

        List<GameObject> items = db.m_items;
        if (items == null)
            return null;

        // Names are matched ignoring case, so "wood" finds the Wood prefab.
        var map = new Dictionary<string, string>(items.Count * 2, StringComparer.OrdinalIgnoreCase);
        var tokens = new List<string>(items.Count);

        foreach (GameObject prefab in items)
        {
            if (!prefab)
                continue;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (!drop || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                continue;

            string token = drop.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(token))
                continue;

            // When two prefabs have the same name, the later one wins.
            map[prefab.name] = token;
            tokens.Add(token);
        }

        Localization localization = Localization.instance;
        if (localization != null)
        {
            foreach (string token in tokens)
            {
                string localized = localization.Localize(token);
                // Prefab names take priority over localized names that are spelled the same.
                if (!string.IsNullOrEmpty(localized) && !map.ContainsKey(localized))
                    map[localized] = token;
            }
        }

        return map;
    }

    private static void Report(List<string> rejected)
    {
        if (rejected == null || rejected.Count == 0)
            return;

        Plugin.Log.LogWarning(
            "KeepInInventory: ignoring " + string.Join(", ", rejected) +
            ". Expected Item:Amount, with Item a prefab name like Wood, FineWood or Coins " +
            "(or all for every item).");
    }
}
