using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimAutostore.Patches
{
    /// <summary>
    /// Records the chest's reference slots whenever the chest reports a change
    /// to what it holds.
    /// </summary>
    [HarmonyPatch(typeof(Container), "OnContainerChanged")]
    internal static class ContainerChangedPatch
    {
        /// <summary>
        /// Every patch body is wrapped in try/catch, so an exception here is logged instead of
        /// breaking the game's own handling.
        /// </summary>
        private static void Postfix(Container __instance)
        {
            try
            {
                if (!__instance)
                {
                    return;
                }

                // Changes made while the chest loads its contents are not the
                // player's, and must not overwrite the record.
                if (__instance.m_loading)
                {
                    return;
                }

                // false: a change that happens mid-session must not clear the records past the
                // count; only closing the window does that.
                ReferenceSlots.Remember(__instance, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"ContainerChangedPatch threw: {e}");
            }
        }
    }

    /// <summary>
    /// Called when the local player interacts with a container.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    internal static class ContainerInteractPatch
    {
        /// <summary>
        /// Abandons a handshake of our own for this chest before the game
        /// handles the interaction.
        /// </summary>
        private static void Prefix(Container __instance, bool hold)
        {
            try
            {
                // A held interaction is ignored, and only a plain press abandons the handshake.
                if (hold)
                {
                    return;
                }

                // The player's own open then goes through the game's normal request, rather than
                // racing a pending request of ours for the same chest.
                OwnershipHandshake.AbandonFor(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"ContainerInteractPatch.Prefix threw: {e}");
            }
        }

        private static void Postfix(Container __instance, bool hold, bool alt)
        {
            try
            {
                // Placed after the Prefix's work, so the handshake is abandoned even when the mod
                // is off.
                if (!Plugin.Enabled.Value)
                {
                    return;
                }

                // DebugLogging is a live setting, probed before any diagnostic
                // work so this Postfix costs nothing more when it is off.
                if (Plugin.DebugLogging == null || !Plugin.DebugLogging.Value)
                {
                    return;
                }

                if (hold)
                {
                    return;
                }

                LogReferenceSlots(__instance, alt);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"ContainerInteractPatch threw: {e}");
            }
        }

        // A reused buffer; ReadMemory clears it at the start of each call.
        private static readonly string[] Memory = new string[ReferenceSlots.MaxCount];

        /// <summary>
        /// Logs every reference slot of the chest, with what it holds or remembers.
        /// </summary>
        private static void LogReferenceSlots(Container container, bool alt)
        {
            if (!container)
            {
                return;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            Plugin.Log.LogInfo(
                $"Chest \"{container.m_name}\" - grid {inventory.GetWidth()}x{inventory.GetHeight()}, " +
                $"{inventory.NrOfItems()} item(s), alt={alt}");

            int slots = ReferenceSlots.CountFor(container);
            ReferenceSlots.ReadMemory(container, Memory);

            for (int x = 0; x < slots; x++)
            {
                Describe(inventory, x, ReferenceSlots.Row, Memory[x]);
            }

            LogLayout(inventory);
        }

        private static void Describe(Inventory inventory, int x, int y, string remembered)
        {
            // The count can be larger than the grid, so slots beyond the width are reported
            // instead of being read.
            if (x >= inventory.GetWidth() || y >= inventory.GetHeight())
            {
                Plugin.Log.LogWarning($"  slot ({x},{y}): outside the grid - this chest is too small.");
                return;
            }

            ItemDrop.ItemData item = inventory.GetItemAt(x, y);
            if (item == null)
            {
                Plugin.Log.LogInfo(string.IsNullOrEmpty(remembered)
                    ? $"  slot ({x},{y}): empty, no filter."
                    : $"  slot ({x},{y}): empty, remembers {remembered}.");
                return;
            }

            Plugin.Log.LogInfo(
                $"  slot ({x},{y}): {item.m_shared.m_name} x{item.m_stack}/{item.m_shared.m_maxStackSize} " +
                $"- quality {item.m_quality}, variant {item.m_variant}");
        }

        /// <summary>
        /// Every occupied cell, not just the reference slots.
        /// </summary>
        private static void LogLayout(Inventory inventory)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null || items.Count == 0)
            {
                Plugin.Log.LogInfo("  layout: chest is empty.");
                return;
            }

            var line = new StringBuilder("  layout:");
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_shared == null)
                {
                    continue;
                }

                line.Append($" ({item.m_gridPos.x},{item.m_gridPos.y})={item.m_shared.m_name}x{item.m_stack}");
            }

            Plugin.Log.LogInfo(line.ToString());
        }
    }

    /// <summary>
    /// The owner's answer to an open request: an answer to our own ownership
    /// request is handled by the handshake instead of the game.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    internal static class ContainerOpenPatch
    {
        /// <remarks>
        /// Runs ahead of the game's handler so that, when this is our own answer,
        /// the game's own handling of it is skipped.
        /// </remarks>
        private static bool Prefix(Container __instance, bool granted, out bool __state)
        {
            // __state has to be assigned on every path; false means the game handled the answer.
            __state = false;

            try
            {
                if (!OwnershipHandshake.ShouldSwallow(__instance))
                {
                    return true;
                }

                __state = true;
                OwnershipHandshake.OnAnswer(__instance, granted);
                // false skips the game's RPC_OpenResponse, so no chest window opens for an answer
                // to our own request.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"ContainerOpenPatch.Prefix threw: {e}");
                __state = false;
                // If the handshake code throws, the answer is handed back to the game so the
                // player's own open request is not lost.
                return true;
            }
        }

        /// <remarks>
        /// Only a granted answer the game handled itself is registered; an answer
        /// the prefix above took over is left alone.
        /// </remarks>
        private static void Postfix(Container __instance, bool granted, bool __state)
        {
            try
            {
                if (__state)
                {
                    return;
                }

                if (!granted)
                {
                    return;
                }

                // Only a granted answer the game handled itself reaches this point, which means
                // the player opened the chest; the chest is known from then on and counted as
                // served.
                KnownContainers.Remember(__instance);

                AutostoreLoop.MarkServed(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"ContainerOpenPatch threw: {e}");
            }
        }
    }

    /// <summary>
    /// Records the reference slots when a chest window closes, clearing the
    /// records of slots past the chest's current count.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    internal static class InventoryGuiCloseContainerPatch
    {
        /// <remarks>
        /// Prefix rather than Postfix: the current container is still set while
        /// this runs.
        /// </remarks>
        private static void Prefix(InventoryGui __instance)
        {
            try
            {
                if (!__instance)
                {
                    return;
                }

                Container container = __instance.m_currentContainer;
                if (!container)
                {
                    return;
                }

                // true: closing the window is the point where records past a count that was
                // lowered get dropped.
                ReferenceSlots.Remember(container, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"InventoryGuiCloseContainerPatch threw: {e}");
            }
        }
    }

    /// <summary>
    /// Keeps the AStr button's label on the chest's current count while the
    /// window is open.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class InventoryGuiUpdateContainerPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                if (!__instance)
                {
                    return;
                }

                // Runs every frame the window is open, so the label follows count changes made by
                // other players.
                AutostoreButton.Refresh(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"InventoryGuiUpdateContainerPatch threw: {e}");
            }
        }
    }
}
