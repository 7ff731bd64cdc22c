/*
 * Watches for the toggle shortcut each frame and flips the Enabled setting, confirming each change
 * on screen and in the log. Before it looks at the key, each call also runs a reminder that tells
 * a newly arrived player, a few seconds in, that the mod is off. The reminder's two fields reset
 * whenever there is no local player, so it can fire again once a new player appears.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimAutostore
{
    /// <summary>
    /// Switches the whole mod on and off from any screen, including while
    /// walking around - the designation key only fires with a chest open.
    /// </summary>
    internal static class ToggleInput
    {
        /// <summary>
        /// The time the current local player was first seen. -1 means no player has been seen since
        /// the last reset.
        /// </summary>
        private static float _playerSince = -1f;
        private static bool _reminded;

        private const float ReminderDelay = 4f;

        internal static void Update()
        {
            try
            {
                Player player = Player.m_localPlayer;

                Remind(player);

                if (!IsPressed(Plugin.ToggleKey.Value))
                {
                    return;
                }

                if (DesignationInput.IsTypingText())
                {
                    return;
                }

                if (Minimap.IsOpen())
                {
                    return;
                }

                if (!player)
                {
                    return;
                }

                bool enabling = !Plugin.Enabled.Value;
                // Writing .Value changes the bound config entry, which is how the off state lasts
                // across restarts.
                Plugin.Enabled.Value = enabling;

                string message = enabling ? "AutoStore on" : "AutoStore off";
                player.Message(MessageHud.MessageType.Center, message);
                Plugin.Log.LogInfo($"{message} ({Plugin.ToggleKey.Value})");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"ToggleInput threw: {e}");
            }
        }

        /// <summary>
        /// Tells the player, once each time a player appears, that the mod is
        /// switched off and how to turn it back on. Once on, nothing is said.
        /// </summary>
        private static void Remind(Player player)
        {
            if (!player)
            {
                _playerSince = -1f;
                _reminded = false;
                return;
            }

            if (_playerSince < 0f)
            {
                _playerSince = Time.time;
            }

            // For example, a player first seen at Time.time 10 is reminded on the first frame at
            // or after 14.
            if (_reminded || Time.time - _playerSince < ReminderDelay)
            {
                return;
            }

            // This is set before the Enabled test, so a player who starts with the mod on gets no
            // reminder later in that session, even after turning the mod off.
            _reminded = true;

            if (Plugin.Enabled.Value)
            {
                return;
            }

            string message = $"AutoStore is off. Press {Plugin.ToggleKey.Value} to turn it on.";
            player.Message(MessageHud.MessageType.Center, message);
            Plugin.Log.LogInfo(message);
        }

        private static bool IsPressed(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
            {
                return false;
            }

            // The main key must go down in this frame while each modifier is held. Holding the
            // main key down does not fire again.
            if (!ZInput.GetKeyDown(shortcut.MainKey, false))
            {
                return false;
            }

            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!ZInput.GetKey(modifier, false))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
