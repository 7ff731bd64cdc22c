using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAutostore;

/// <summary>
/// Asks a chest's owner to open it to us before depositing, and completes the deposit once the
/// ownership has landed.
/// </summary>
internal static class OwnershipHandshake
{
    /// <summary>
    /// Extra seconds the refusal message stays suppressed after the handshake timeout, to cover an
    /// answer arriving late.
    /// </summary>
    private const float SwallowGrace = 0.5f;

    private enum State
    {
        /// <summary>Nothing in flight.</summary>
        Idle,

        /// <summary>Asked, no answer yet.</summary>
        Pending,
        /// <summary>The owner answered yes; waiting for the claim to land before depositing.</summary>
        AwaitingOwnership,
    }

    /// <summary>
    /// Only one handshake runs at a time; all fields below describe that single in-flight request.
    /// </summary>
    private static State _state = State.Idle;

    /// <summary>
    /// When each chest was last asked about, for the per-chest cooldown.
    /// </summary>
    private static readonly Dictionary<ChestKey, float> LastRequest = new Dictionary<ChestKey, float>();

    /// <summary>
    /// Chests whose answer is still outstanding, with the time until which the game's refusal
    /// message for them is suppressed.
    /// </summary>
    private static readonly Dictionary<ChestKey, float> Swallow = new Dictionary<ChestKey, float>();

    /// <summary>
    /// Reused by <see cref="Sweep"/> instead of allocating a list every sweep.
    /// </summary>
    private static readonly List<ChestKey> Expired = new List<ChestKey>();

    private static Container _container;
    private static ChestKey _id;
    private static float _sentAt;
    private static float _nextSweep;

    /// <summary>
    /// Whether a new request for this chest is allowed: nothing else in flight, and the cooldown
    /// since the last request for it has passed.
    /// </summary>
    internal static bool CanRequest(ChestKey id)
    {
        // One handshake at a time.
        if (_state != State.Idle)
            return false;

        if (!LastRequest.TryGetValue(id, out float previous))
            return true;

        // For example, a cooldown of 5 s with the last request at t=10 allows a new one from t=15.
        return Now - previous >= Mathf.Max(0f, Plugin.RequestCooldown.Value);
    }

    /// <summary>
    /// Whether the refused-open message for this chest should be dropped, because it answers a
    /// request of ours whose window has not run out yet.
    /// </summary>
    internal static bool ShouldSwallow(Container container)
    {
        if (!container)
            return false;

        if (!ContainerFinder.TryGetKey(container, out ChestKey id))
            return false;

        if (!Swallow.TryGetValue(id, out float until))
            return false;

        // The window has to end even if no answer ever arrives.
        if (Now >= until)
        {
            Swallow.Remove(id);
            return false;
        }

        return true;
    }

    /// <summary>Asks the owner, once per cooldown window. No-op while a handshake is already in flight.</summary>
    internal static void Request(Container container)
    {
        if (!container)
            return;

        if (!ContainerFinder.TryGetKey(container, out ChestKey id))
            return;

        if (!CanRequest(id))
            return;

        ZNetView nview = container.m_nview;
        if (!nview || !nview.IsValid())
            return;

        // Only a chest with an owner has someone to answer.
        if (!nview.HasOwner())
            return;

        // The cooldown starts when the request is sent, whatever the answer turns out to be.
        LastRequest[id] = Now;
        // Suppress the refusal message for as long as an answer may still come.
        Swallow[id] = Now + Mathf.Max(0.5f, Plugin.HandshakeTimeout.Value) + SwallowGrace;

        _container = container;
        _id = id;
        _sentAt = Now;
        // The state is set before the RPC is sent, so an answer that arrives immediately finds the
        // request in flight.
        _state = State.Pending;

        Trace($"ownership requested for {id}, current owner {nview.GetZDO().GetOwner()}");

        nview.InvokeRPC("RPC_RequestOpen", new object[] { Game.instance.GetPlayerProfile().GetPlayerID() });
    }

    /// <summary>
    /// The owner's answer. An answer with no handshake in flight, or for another chest, is stale
    /// and ignored.
    /// </summary>
    internal static void OnAnswer(Container container, bool granted)
    {
        if (!ContainerFinder.TryGetKey(container, out ChestKey id))
            return;

        // It arrived, so stop suppressing this chest's messages.
        Swallow.Remove(id);

        if (_state == State.Idle || !id.Equals(_id))
        {
            Trace($"stale answer for {id} (granted={granted}), ignored");
            return;
        }

        Trace(granted
            ? $"ownership granted for {id}, waiting for it to land"
            : $"ownership REFUSED for {id} (chest in use, or access denied)");

        // A refusal returns straight to Idle; only a granted request waits for ownership to
        // arrive.
        _state = granted ? State.AwaitingOwnership : State.Idle;
    }

    /// <summary>Polled every frame; completes the deposit once a granted ownership has landed.</summary>
    internal static void Pump()
    {
        try
        {
            Sweep();

            if (_state != State.AwaitingOwnership)
                return;

            if (!_container)
            {
                Reset();
                return;
            }

            ZNetView nview = _container.m_nview;
            if (!nview || !nview.IsValid())
            {
                Reset();
                return;
            }

            // Ownership may reach this peer some frames after the grant, so the pump waits for it
            // here instead of giving up.
            if (!nview.IsOwner())
                return;                 // not yet - the watchdog catches the long wait

            Container container = _container;

            Trace($"ownership landed after {Now - _sentAt:0.###} s, completing deposit");

            // The state is reset before the deposit, so any request made by CompleteDeposit finds
            // Idle and is not rejected as in flight.
            Reset();
            AutostoreLoop.CompleteDeposit(container);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"OwnershipHandshake.Pump threw: {ex}");
            Reset();
        }
    }

    /// <summary>
    /// Gives up on a handshake that has been in flight longer than the timeout.
    /// </summary>
    internal static void Watchdog()
    {
        if (_state == State.Idle)
            return;

        // The same at-least-0.5 s rule as Request uses; the suppression window outlasts it by
        // SwallowGrace, so it stays for an answer that arrives late.
        if (Now - _sentAt <= Mathf.Max(0.5f, Plugin.HandshakeTimeout.Value))
            return;

        // Reopening asks again; the chest is not lost, only not handled just now.
        Trace($"timed out in state {_state} after {Now - _sentAt:0.###} s - chest skipped for now");
        Reset(keepSwallow: true);
    }

    private static void Trace(string message)
    {
        if (Plugin.DebugLogging == null || !Plugin.DebugLogging.Value)
            return;

        Plugin.Log.LogInfo($"[handshake] {message}");
    }

    /// <summary>Clears the in-flight state. Never touches <see cref="LastRequest"/>: the cooldown
    /// is a memory of attempts made, not a record of requests in flight. With
    /// <paramref name="keepSwallow"/>, the chest's suppression window runs on to its end.</summary>
    internal static void Reset(bool keepSwallow = false)
    {
        // The default key is not valid, so an idle reset leaves the suppression register as it is.
        if (_id.IsValid && !keepSwallow)
            Swallow.Remove(_id);

        _state = State.Idle;
        _container = null;
        _id = default;
    }

    /// <summary>Drops both registers, e.g. on a world change.</summary>
    internal static void ClearRegisters()
    {
        LastRequest.Clear();
        Swallow.Clear();
    }

    /// <summary>
    /// Gives up on the in-flight handshake for <paramref name="container"/>, if it is the one
    /// being asked about, because the player is interacting with it themselves.
    /// </summary>
    internal static void AbandonFor(Container container)
    {
        if (!container)
            return;

        if (!ContainerFinder.TryGetKey(container, out ChestKey id))
            return;

        Swallow.Remove(id);

        if (_state != State.Idle && id.Equals(_id))
        {
            Trace($"player interacted with {id}, handshake abandoned");
            Reset();
        }
    }

    private static float Now
    {
        get { return Time.unscaledTime; }
    }

    /// <summary>
    /// Every 30 seconds, drops cooldown entries that have expired and suppression windows that
    /// have ended, so the registers do not grow over a long session.
    /// </summary>
    private static void Sweep()
    {
        if (Now < _nextSweep)
            return;

        _nextSweep = Now + 30f;

        // Cooldown entries older than the cooldown would allow a new request anyway, so dropping
        // them changes nothing.
        float window = Mathf.Max(0f, Plugin.RequestCooldown.Value);

        Expired.Clear();
        foreach (var pair in LastRequest)
            if (Now - pair.Value >= window)
                Expired.Add(pair.Key);

        foreach (ChestKey key in Expired)
            LastRequest.Remove(key);

        Expired.Clear();
        foreach (var pair in Swallow)
            if (Now >= pair.Value)
                Expired.Add(pair.Key);

        foreach (ChestKey key in Expired)
            Swallow.Remove(key);
    }
}
