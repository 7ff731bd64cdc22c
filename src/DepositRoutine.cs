using System;
using UnityEngine;

namespace ValheimAutostore;

/// <summary>
/// The actual put: move a stack out of the player's inventory into the container, in its own
/// reference slots first, then anywhere.
/// </summary>
internal static class DepositRoutine
{
    /// <summary>
    /// One scratch array, reused for every chest and every item.
    /// </summary>
    private static readonly string[] Memory = new string[ReferenceSlots.MaxCount];

    /// <summary>
    /// Moves up to <paramref name="amount"/> of <paramref name="item"/> into the container, and
    /// reports how much moved.
    ///
    /// Returns 0 rather than throwing, so one full chest never aborts a deposit into the next one.
    /// </summary>
    internal static int TryDeposit(Container container, Inventory source,
                                   ItemDrop.ItemData item, int amount)
    {
        // Returning 0 instead of throwing keeps a deposit loop over several chests going when one
        // call gets bad arguments.
        if (!container || source == null || item == null)
            return Refuse("null argument");

        ZNetView nview = container.m_nview;
        if (!nview || !nview.IsValid())
            return Refuse("missing or invalid ZNetView");

        // Only the owner's writes to the chest's ZDO persist; a deposit from a non-owner would
        // take items without the chest keeping them.
        if (!RequireOwnership(nview))
            return Refuse("not the owner of this chest");

        // We do not touch a chest somebody has open.
        if (container.IsInUse())
            return Refuse("chest is open");

        // A private chest or a ward is something we must never deposit into on anybody's behalf.
        if (!HasAccess(container))
            return Refuse("access denied (private chest or ward)");

        Inventory chest = container.GetInventory();
        if (chest == null)
            return Refuse("chest inventory unreachable");

        // The reference-slot count and the remembered goods are read once per call and passed to
        // every slot search below, so all steps use the same view of the chest.
        int refCount = ReferenceSlots.CountFor(container);

        // This is the one shared static array, so its contents are only valid until the next
        // ReadMemory; nothing may keep a reference to it across chests.
        ReferenceSlots.ReadMemory(container, Memory);

        // This pre-check spares the revision read and the move loop when the chest is already
        // full; the loop still searches again before each step.
        if (!FindTargetSlot(chest, item, refCount, Memory, out _, out _))
            return Refuse("no free slot (chest full)");

        // A chest that saves moves its ZDO data revision, so an unchanged revision after a
        // successful move means the items left the player without the chest storing them.
        uint written = nview.GetZDO().DataRevision;

        // The revision is read before the move, so any save the move causes shows up as a changed
        // value below.
        int moved = DepositIntoInventory(chest, source, item, amount, refCount, Memory);

        // The check only fires when items left the player; a move of 0 never changes either
        // inventory, so an unchanged revision is expected then.
        if (moved > 0 && nview.GetZDO().DataRevision == written)
        {
            Plugin.Log.LogError(
                $"ANOMALY - {moved} item(s) taken from the player without the chest saving: " +
                $"they are destroyed. Chest {nview.GetZDO().m_uid}. " +
                "Please report this, it is a serious bug in the mod.");
        }

        return moved;
    }

    /// <summary>
    /// Whether we are allowed to write to this chest at all.
    /// </summary>
    private static bool RequireOwnership(ZNetView nview)
    {
        // The chest is writable only for the peer that currently owns its ZDO.
        return nview.IsOwner();
    }

    /// <summary>
    /// Reloads a chest, reporting failure rather than throwing.
    ///
    /// On failure the loading flag is cleared and the revision invalidated, so the next Load
    /// reads the chest again.
    /// </summary>
    internal static bool SafeLoad(Container container)
    {
        if (!container) return false;

        try
        {
            // Load can throw partway through and leave the chest marked as loading with a stale
            // revision.
            container.Load();
            return true;
        }
        catch (Exception ex)
        {
            // Clearing the flag keeps the chest from staying stuck in a loading state.
            container.m_loading = false;
            // uint.MaxValue is a revision the chest has not seen, so the next Load compares
            // unequal and reads the data again instead of keeping the cache.
            container.m_lastRevision = uint.MaxValue;
            Plugin.Log.LogError(
                $"Could not reload chest, deposit aborted and cache invalidated: {ex}");
            return false;
        }
    }

    /// <summary>Single place for "did not run": returns 0 so callers can just return it.</summary>
    private static int Refuse(string reason)
    {
        // The reason is taken but not logged; only the 0 result reaches the caller.
        return 0;
    }

    /// <summary>
    /// Allowed to open this chest as the local player: not a private chest that is not ours, and
    /// not inside somebody else's ward.
    /// </summary>
    private static bool HasAccess(Container container)
    {
        Player player = Player.m_localPlayer;
        // With no local player there is no id to check access against, so access is denied.
        if (!player) return false;

        try
        {
            // A throwing access check counts as a refusal, not an abort of the whole deposit.
            return container.CheckAccess(player.GetPlayerID());
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"CheckAccess failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Moves up to <paramref name="amount"/> of <paramref name="item"/> into
    /// <paramref name="target"/>, reference slots first, returning how much actually moved.
    /// </summary>
    internal static int DepositIntoInventory(Inventory target, Inventory source,
                                             ItemDrop.ItemData item, int amount,
                                             int refCount, string[] memory)
    {
        if (target == null || source == null || item == null)
            return 0;

        // Never asks for more than the stack holds; for example, amount 50 with a stack of 30
        // gives want = 30.
        int want = Math.Min(amount, item.m_stack);
        if (want <= 0)
            return 0;

        int moved = 0;

        // One move can fill a partial stack and leave the rest, so the loop keeps placing the
        // remainder into the next slot the search finds.
        while (want > 0)
        {
            // Destination first, for each step.
            if (!FindTargetSlot(target, item, refCount, memory, out int x, out int y))
                break;

            int before = item.m_stack;
            // MoveItemToThis reports nothing, so the amount moved is measured from the drop in the
            // source stack.
            target.MoveItemToThis(source, item, want, x, y);

            // For example, before = 30 and 20 left after the move gives step = 10.
            int step = before - item.m_stack;
            // A step of 0 means the target slot took nothing; without this break the loop would
            // search the same slot forever.
            if (step <= 0)
                break;

            moved += step;
            want -= step;

            // The whole stack is gone from the source.
            if (item.m_stack <= 0)
                break;
        }

        return moved;
    }

    /// <summary>
    /// Can <paramref name="item"/> go into <paramref name="chest"/> at all, reference slots
    /// included? Same resolution as the deposit itself.
    /// </summary>
    internal static bool HasRoomFor(Inventory chest, ItemDrop.ItemData item,
                                    int refCount, string[] memory)
    {
        if (chest == null || item == null) return false;
        return FindTargetSlot(chest, item, refCount, memory, out _, out _);
    }

    /// <summary>
    /// Where an item may land, returning (x, y), or (-1, -1) when there is no room.
    ///
    /// Order:
    ///  1. a slot holding the same good with room left on its stack;
    ///  2. an empty slot that is either not a reference slot, or a reference slot whose column
    ///     remembers this good.
    /// </summary>
    private static bool FindTargetSlot(Inventory inventory, ItemDrop.ItemData item,
                                       int refCount, string[] memory, out int x, out int y)
    {
        // Partial stacks are tried before empty slots so that the same good fills up before new
        // slots are used.
        int width = inventory.GetWidth();
        int height = inventory.GetHeight();

        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                ItemDrop.ItemData occupant = inventory.GetItemAt(col, row);
                // A partial stack of the same good counts even in a reference slot: that slot
                // already holds this good.
                if (occupant != null && CanStackOnto(occupant, item))
                {
                    x = col;
                    y = row;
                    return true;
                }
            }
        }

        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                // A reference slot stays empty unless its column remembers this good, so one good
                // cannot take another good's reserved slot.
                if (ReferenceSlots.IsReference(refCount, col, row) && !Remembers(memory, col, item))
                    continue;

                if (inventory.GetItemAt(col, row) == null)
                {
                    x = col;
                    y = row;
                    return true;
                }
            }
        }

        x = -1;
        y = -1;
        return false;
    }

    /// <summary>Whether the reference column <paramref name="col"/> remembers this good.</summary>
    private static bool Remembers(string[] memory, int col, ItemDrop.ItemData item)
    {
        // Columns beyond the eight memory entries, or a null memory, remember nothing.
        if (memory == null || col < 0 || col >= memory.Length)
            return false;

        if (item.m_shared == null)
            return false;

        string remembered = memory[col];
        // An empty entry means the column remembers nothing, so it matches no item.
        return !string.IsNullOrEmpty(remembered) && remembered == item.m_shared.m_name;
    }

    /// <summary>Same good, same world level, same quality where quality matters, and room left.</summary>
    private static bool CanStackOnto(ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot.m_shared == null || item.m_shared == null)
            return false;

        if (slot.m_shared.m_name != item.m_shared.m_name)
            return false;

        if (slot.m_worldLevel != item.m_worldLevel)
            return false;

        // Quality is compared only for goods that have more than one quality level; for the rest
        // it is ignored.
        if (slot.m_shared.m_maxQuality > 1 && slot.m_quality != item.m_quality)
            return false;

        // A stack already at its maximum size is skipped, so the search goes on to another slot.
        return slot.m_stack < slot.m_shared.m_maxStackSize;
    }
}
