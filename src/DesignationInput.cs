using System;
using UnityEngine;

namespace ValheimAutostore;

/// <summary>
/// Hotkey-side toggle: toggles the open chest on <see cref="Plugin.DesignateKey"/>, the same
/// thing the panel button does.
/// </summary>
internal static class DesignationInput
{
    /// <summary>
    /// Polled per frame. Acts only while a container is open and no text field has focus.
    /// </summary>
    internal static void Update()
    {
        // This runs every frame; an exception is caught and logged here so it does not escape the
        // frame update.
        try
        {
            if (!Plugin.Enabled.Value)
                return;

            // IsDown fires on the press frame only, so holding the key toggles once, not every
            // frame.
            if (!Plugin.DesignateKey.Value.IsDown())
                return;

            // Typing text: the key must not steal a letter from chat, the console or a text field.
            if (IsTypingText())
                return;

            InventoryGui gui = InventoryGui.m_instance;
            if (!gui || !gui.IsContainerOpen())
                return;

            Container container = gui.m_currentContainer;
            if (!container)
                return;

            Designate(container);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"DesignationInput threw: {ex}");
        }
    }

    /// <summary>
    /// The one way a chest is toggled, whether the player asked for it with the panel button or
    /// the hotkey: cycle, tell the player when it could not be done, and log it.
    /// </summary>
    internal static void Designate(Container container)
    {
        // Cycle refuses while the chest is unsynced or owned by someone else; nothing is
        // remembered or logged as toggled then.
        if (!AutostoreState.Cycle(container, out bool active, out int refs))
        {
            Plugin.Log.LogWarning(
                "Cannot toggle: chest not synced yet, or owned by another player.");

            Player player = Player.m_localPlayer;
            if (player)
                player.Message(MessageHud.MessageType.Center,
                    "Chest unavailable - try again in a moment", 0);
            return;
        }

        // Remember the chest as soon as the player chooses it, not on the next deposit.
        KnownContainers.Remember(container);

        Plugin.Log.LogInfo(active
            ? $"Autostore enabled with {refs} reference slot(s) - {container.m_name}"
            : $"Autostore disabled - {container.m_name}");
    }

    /// <summary>
    /// Whether a text field has focus - chat, the console, a text input dialog or the
    /// minimap's pin-name field - so this key must not steal a letter from it.
    /// </summary>
    internal static bool IsTypingText()
    {
        // Each check is one kind of text focus; any one of them is enough to ignore the key.
        if (Chat.m_instance && Chat.m_instance.HasFocus())
            return true;
        if (Console.IsVisible())
            return true;
        if (TextInput.IsVisible())
            return true;
        if (Minimap.InTextInput())
            return true;
        return false;
    }
}
