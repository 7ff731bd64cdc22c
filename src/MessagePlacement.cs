using System;
using UnityEngine;

namespace ValheimAutostore;

/// <summary>
/// Offsets the top-left message text by <see cref="Plugin.MessageOffsetY"/> pixels,
/// relative to its own resting position.
/// </summary>
internal static class MessagePlacement
{
    /// <summary>The RectTransform under <c>MessageHud.m_messageText</c>, captured once.</summary>
    private static RectTransform _target;

    /// <summary>The block's own resting position, captured on its first frame.</summary>
    private static Vector2 _origin;

    /// <summary>The offset last applied, or NaN before the first application.</summary>
    private static float _applied;

    /// <summary>
    /// Keeps the block offset, setting the position only when the offset has changed.
    /// </summary>
    internal static void Update()
    {
        // This runs every frame; exceptions are logged here instead of escaping.
        try
        {
            float offset = Plugin.MessageOffsetY == null ? 0f : Plugin.MessageOffsetY.Value;

            if (!Capture())
                return;

            // Nothing to do while the offset is already where it should be.
            if (Mathf.Approximately(offset, _applied))
                return;

            // The offset is applied from the captured resting position, never on top of the last
            // result, so it does not add up over frames; a positive offset moves the block down.
            _target.anchoredPosition = new Vector2(_origin.x, _origin.y - offset);
            _applied = offset;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"MessagePlacement threw: {ex}");
        }
    }

    /// <summary>Resolves the message block once, on the first frame it exists.</summary>
    private static bool Capture()
    {
        // Once captured, the target is not looked up again; if it is destroyed, the Unity null
        // check is false and the capture runs again.
        if (_target)
            return true;

        MessageHud hud = MessageHud.instance;
        if (!hud || !hud.m_messageText)
            return false;

        _target = hud.m_messageText.rectTransform;
        if (!_target)
            return false;

        // The resting position is read before any offset is applied, so it is the block's own
        // position.
        _origin = _target.anchoredPosition;
        _applied = float.NaN;
        return true;
    }
}
