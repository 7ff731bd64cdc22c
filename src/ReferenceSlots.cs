using System.Collections.Generic;
using UnityEngine;

namespace ValheimAutostore
{
    /// <summary>
    /// The chest's reference slots: the first slots of its top row, counted from
    /// the left; a stack there names what the chest takes.
    /// </summary>
    internal static class ReferenceSlots
    {
        /// <summary>
        /// The reference slots always sit in row 0, the top row of the grid.
        /// </summary>
        internal const int Row = 0;

        /// <summary>
        /// The slot count of chests that carry no autostore_slots value.
        /// </summary>
        internal const int LegacyCount = 2;

        /// <summary>
        /// Caps both the count and the number of memory keys; raising it changes which ZDO keys
        /// exist.
        /// </summary>
        internal const int MaxCount = 8;

        /// <summary>
        /// The ZDO keys the reference slots are remembered under, one per slot,
        /// for every possible count.
        /// </summary>
        private static string[] BuildMemoryKeys()
        {
            // Built once for all MaxCount slots, so no strings are concatenated on every read or
            // write.
            var keys = new string[MaxCount];
            for (var i = 0; i < MaxCount; i++)
            {
                keys[i] = AutostoreState.ZdoRefKeyPrefix + i;
            }
            return keys;
        }

        /// <summary>
        /// The highest reference-slot count this chest can show, derived from its
        /// own inventory: the width of its top row, capped at 8.
        /// </summary>
        internal static int MaxFor(Container container)
        {
            if (!container)
            {
                // With no usable inventory the cap falls back to MaxCount, not LegacyCount.
                return MaxCount;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return MaxCount;
            }

            int width = inventory.GetWidth();
            if (width <= 0)
            {
                return MaxCount;
            }

            // The width is already known to be above 0 here, so the clamp only caps it at 8. For
            // example, a 5-wide chest gives 5 and a 10-wide one gives 8.
            return Mathf.Clamp(width, 1, MaxCount);
        }

        /// <summary>
        /// How many reference slots this chest uses, clamped to 1..8. A chest with
        /// no stored count, or no ZDO to read it from, gets two.
        /// </summary>
        internal static int CountFor(Container container)
        {
            if (!container)
            {
                return LegacyCount;
            }

            ZNetView view = container.m_nview;
            if (!view || !view.IsValid())
            {
                return LegacyCount;
            }

            var zdo = view.GetZDO();
            if (zdo == null)
            {
                return LegacyCount;
            }

            // A stored value out of range, such as 0 or 12, is clamped to 1 or 8 rather than
            // rejected.
            return Mathf.Clamp(zdo.GetInt(AutostoreState.ZdoSlotsKey, LegacyCount), 1, MaxCount);
        }

        /// <summary>
        /// Whether a slot is one of the chest's reference slots.
        /// </summary>
        internal static bool IsReference(int count, int x, int y)
        {
            return y == Row && x >= 0 && x < count;
        }

        /// <summary>
        /// Whether a grid cell is inside the chest, on both axes.
        /// </summary>
        internal static bool IsWithinGrid(Inventory inventory, int x, int y)
        {
            return x >= 0 && y >= 0 && x < inventory.GetWidth() && y < inventory.GetHeight();
        }

        /// <summary>
        /// The names the chest last recorded for its reference slots, indexed by
        /// slot x; a slot with no record stays null. <paramref name="into"/> is
        /// cleared first.
        /// </summary>
        internal static void ReadMemory(Container container, string[] into)
        {
            int i;

            // Cleared before the early returns, so a caller never sees names left over from a
            // different chest.
            for (i = 0; i < into.Length; i++)
            {
                into[i] = null;
            }

            if (!container)
            {
                return;
            }

            ZNetView view = container.m_nview;
            if (!view || !view.IsValid())
            {
                return;
            }

            var zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // From the count, not a literal: memory belongs to the reference slots the
            // chest uses right now.
            int slots = Mathf.Min(CountFor(container), into.Length);

            for (i = 0; i < slots; i++)
            {
                string item = zdo.GetString(MemoryKeys[i], "");
                // An empty string stands for no record, so the slot stays null.
                if (item.Length > 0)
                {
                    into[i] = item;
                }
            }
        }

        /// <summary>
        /// Reads the chest's reference slots into its name filter, ordered by x,
        /// each distinct name once. A slot's current item wins over the name it
        /// remembers.
        /// </summary>
        internal static void ReadFilters(Container container, List<string> into)
        {
            into.Clear();

            if (!container)
            {
                return;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // ScratchMemory is shared static state, so this method is not reentrant and is meant
            // for the main thread only.
            ReadMemory(container, ScratchMemory);
            int slots = CountFor(container);

            for (int x = 0; x < slots; x++)
            {
                // The count can be larger than the grid width; AddFilter's grid check covers that
                // case, and a remembered name still applies.
                AddFilter(inventory, x, ScratchMemory[x], into);
            }
        }

        private static void AddFilter(Inventory chest, int x, string remembered, List<string> into)
        {
            // What the slot holds beats what it last held: changing the filter means
            // putting another item there, and removing one falls back to the
            // remembered name.
            string item = remembered;
            if (IsWithinGrid(chest, x, Row))
            {
                ItemDrop.ItemData data = chest.GetItemAt(x, Row);
                if (data != null && data.m_shared != null && !string.IsNullOrEmpty(data.m_shared.m_name))
                {
                    item = data.m_shared.m_name;
                }
            }

            if (string.IsNullOrEmpty(item))
            {
                return;
            }

            // Distinct, in x order: two stacks of one kind are one filter entry.
            if (into.Contains(item))
            {
                return;
            }

            into.Add(item);
        }

        /// <summary>
        /// Writes the item names in the reference slots into the chest's ZDO, when
        /// this client owns a chest that is set up. An emptied slot keeps the name it
        /// last held. With <paramref name="clearBeyond"/>, the records of slots past
        /// the current count are cleared.
        /// </summary>
        internal static void Remember(Container container, bool clearBeyond)
        {
            if (!container)
            {
                return;
            }

            // With the mod off nothing is recorded, so changes made while it is off leave the
            // memory as it was.
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
            {
                return;
            }

            ZNetView view = container.m_nview;
            if (!view || !view.IsValid())
            {
                return;
            }

            // Only the ZDO owner writes, so two clients never write the same keys at once.
            if (!view.IsOwner())
            {
                return;
            }

            var zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // Chests that are not set up keep no memory at all.
            if (!zdo.GetBool(AutostoreState.ZdoEnabledKey, false))
            {
                return;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            int slots = CountFor(container);

            // Slots past the count are only cleared when asked to.
            for (var x = 0; x < MaxCount; x++)
            {
                string key = MemoryKeys[x];

                if (x >= slots)
                {
                    if (!clearBeyond)
                    {
                        // Without clearBeyond the loop stops at the count, leaving the records
                        // past it untouched.
                        break;
                    }

                    // Written only when a record is present, so clearing an empty key does not
                    // send a ZDO change.
                    if (zdo.GetString(key, "").Length > 0)
                    {
                        zdo.Set(key, "");
                    }

                    continue;
                }

                if (!IsWithinGrid(inventory, x, Row))
                {
                    continue;
                }

                ItemDrop.ItemData data = inventory.GetItemAt(x, Row);

                // An empty slot keeps its recorded name, so a take down to nothing
                // still fills that slot with the same item later.
                if (data == null || data.m_shared == null)
                {
                    continue;
                }

                string remembered = data.m_shared.m_name;
                // Skips writing when the value is unchanged, which keeps ZDO revisions and network
                // traffic down on every container change.
                if (string.IsNullOrEmpty(remembered) || zdo.GetString(key, "") == remembered)
                {
                    continue;
                }

                zdo.Set(key, remembered);
            }
        }

        /// <summary>
        /// The slots a count names: "(0,0)" on its own for a single slot,
        /// "(0,0) to (N,0)" past it, where N is the count less one.
        /// </summary>
        internal static string Describe(int count)
        {
            return count > 1 ? string.Format("(0,0) to ({0},0)", count - 1) : "(0,0)";
        }

        private static readonly string[] MemoryKeys = BuildMemoryKeys();
        private static readonly string[] ScratchMemory = new string[MaxCount];
    }
}
