using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ValheimAutostore;

/// <summary>
/// Which chests this install has seen enrolled, and which world each belongs to.
///
/// <b>The list is keyed by world as well as by id</b>: the file is per installation, and the
/// same install runs several worlds.
/// </summary>
internal static class KnownContainers
{
    /// <summary>
    /// This file name is what FormerGuid copies the former list into.
    /// </summary>
    private const string FileName = "dornetec.autostore.known.v2.txt";

    /// <summary>
    /// Loaded at most once per process, even when the file does not exist.
    /// </summary>
    private static bool _loaded;

    /// <summary>Throttle for retrying a load that failed: a locked or briefly absent file must not
    /// lose the record for the rest of the session, but must not be re-read every frame either.</summary>
    private static float _nextLoadAttempt;

    /// <summary>
    /// World id maps to the set of chest ids enrolled in that world.
    /// </summary>
    private static readonly Dictionary<long, HashSet<long>> ByWorld =
        new Dictionary<long, HashSet<long>>();

    internal static string FilePath
    {
        get { return Path.Combine(Paths.ConfigPath, FileName); }
    }

    private static float Now
    {
        get { return Time.unscaledTime; }
    }

    /// <summary>
    /// The world this session is in, or 0 when it is not known yet.
    /// </summary>
    internal static long CurrentWorldId()
    {
        ZNet net = ZNet.instance;
        if (!net)
            return 0;

        // ZNet can exist before a world is set, for example during connection, so the world id
        // would not be meaningful yet.
        if (ZNet.m_world == null)
            return 0;

        return net.GetWorldUID();
    }

    /// <summary>True when this install has seen <paramref name="container"/>'s chest <i>in the
    /// world we are currently in</i>.</summary>
    internal static bool IsKnown(Container container)
    {
        long uid = AutostoreState.GetUid(container);
        if (uid == 0)
            return false;

        long world = CurrentWorldId();
        // 0 means "not known" here, so every caller must treat a 0 world as no answer.
        if (world == 0)
            return false;      // no world id yet: cannot claim the state, cannot disown it

        EnsureLoaded();

        return ByWorld.TryGetValue(world, out HashSet<long> ids) && ids.Contains(uid);
    }

    /// <summary>
    /// Records a chest so <see cref="IsKnown"/> can answer for it later: a chest that already has
    /// an id is noted, an enabled one without an id is stamped, or queued until it can be.
    /// </summary>
    internal static void Remember(Container container)
    {
        if (!Plugin.Enabled.Value)
            return;

        if (!container)
            return;

        long existing = AutostoreState.GetUid(container);
        if (existing != 0)
        {
            Note(existing);
            return;
        }

        if (!AutostoreState.IsEnabled(container))
            return;

        // TryStamp can fail before this peer holds ownership; the chest is then queued and retried
        // by Pump.
        if (AutostoreState.TryStamp(container, out long stamped))
        {
            Note(stamped);
            return;
        }

        // No identity and no handle to stamp it with yet: held until the ownership lands.
        Enqueue(container);
    }

    /// <summary>
    /// Finishes what <see cref="Remember"/> could not do at the moment it was called.
    ///
    /// Each pass re-reads the chest, so one switched off or enrolled since it was queued is
    /// settled without stamping.
    /// </summary>
    internal static void Pump()
    {
        if (Pending.Count == 0)
            return;

        // A player who turns the mod off must not be stamped afterwards by a queue that was
        // filled while it was on.
        if (!Plugin.Enabled.Value)
        {
            Pending.Clear();
            return;
        }

        try
        {
            // The window is at least 0.5 s, so a zero or negative setting cannot drop queued
            // chests at once.
            float window = Mathf.Max(0.5f, Plugin.HandshakeTimeout.Value);

            // Keys are collected during the loop and removed after it, because the dictionary
            // cannot change while it is enumerated.
            Settled.Clear();

            foreach (var pair in Pending)
            {
                Container container = pair.Value.Container;
                if (!container)
                {
                    Settled.Add(pair.Key);     // destroyed or unloaded since
                    continue;
                }

                long uid = AutostoreState.GetUid(container);
                if (uid != 0)                  // someone enrolled it since: just note it
                {
                    Note(uid);
                    Settled.Add(pair.Key);
                    continue;
                }

                if (!AutostoreState.IsEnabled(container))
                {
                    Settled.Add(pair.Key);     // switched off since: nothing to protect
                    continue;
                }

                if (AutostoreState.TryStamp(container, out uid))
                {
                    Note(uid);
                    Settled.Add(pair.Key);
                    continue;
                }

                // The chest is dropped only after the timeout; until then it stays queued and is
                // tried again on the next frame.
                if (Now - pair.Value.Since > window)
                {
                    Plugin.Log.LogWarning(
                        "Chest opened but ownership never landed - it stays unenrolled, " +
                        "open it again.");
                    Settled.Add(pair.Key);
                }
            }

            foreach (ChestKey key in Settled)
                Pending.Remove(key);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"KnownContainers.Pump threw: {ex}");
            // The queue is cleared after an exception so a bad entry cannot make Pump throw every
            // frame.
            Pending.Clear();
        }
    }

    internal static void ClearPending()
    {
        Pending.Clear();
    }

    private static void Enqueue(Container container)
    {
        // A chest with no key cannot be queued, and is then not retried.
        if (!ContainerFinder.TryGetKey(container, out ChestKey key))
            return;

        // A second Remember call does not reset the wait time.
        if (Pending.ContainsKey(key))
            return;

        Pending[key] = new Waiting
        {
            Container = container,
            Since = Now,
        };

        Trace($"{key} has no identity yet, waiting for ownership to land");
    }

    /// <summary>
    /// Adds a chest to the current world's list and appends it to the file, idempotently.
    ///
    /// An append rather than a rewrite; a duplicate line is harmless, since the loader keys on
    /// the pair, not the line.
    /// </summary>
    private static void Note(long uid)
    {
        if (uid == 0)
            return;

        long world = CurrentWorldId();
        if (world == 0)
            return;            // recorded on a later open, once a world is loaded

        EnsureLoaded();

        if (!ByWorld.TryGetValue(world, out HashSet<long> ids))
        {
            ids = new HashSet<long>();
            ByWorld[world] = ids;
        }

        // HashSet.Add returns false for a chest already known, so the file gets one line per new
        // pair in this session.
        if (!ids.Add(uid))
            return;

        Plugin.Log.LogInfo($"Chest enrolled: world {world}, chest {uid}");
        Append(world, uid);
    }

    /// <summary>
    /// Trace output, shown only when <see cref="Plugin.DebugLogging"/> is on.
    /// </summary>
    private static void Trace(string message)
    {
        if (Plugin.DebugLogging == null || !Plugin.DebugLogging.Value)
            return;

        Plugin.Log.LogInfo($"[enrollment] {message}");
    }

    /// <summary>
    /// Reads the file once it has been read successfully or found absent; a failed read is
    /// retried after 30 seconds.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_loaded)
            return;

        if (Now < _nextLoadAttempt)
            return;

        // The next attempt is scheduled before the read, so a failed read is retried after 30 s,
        // not on every call.
        _nextLoadAttempt = Now + 30f;

        try
        {
            if (!File.Exists(FilePath))
            {
                // A missing file counts as loaded and empty; the first Append creates it.
                _loaded = true;
                return;
            }

            foreach (string line in File.ReadAllLines(FilePath))
            {
                if (TryParse(line, out long world, out long uid))
                {
                    if (!ByWorld.TryGetValue(world, out HashSet<long> ids))
                    {
                        ids = new HashSet<long>();
                        ByWorld[world] = ids;
                    }
                    ids.Add(uid);
                }
            }

            // _loaded is set only after every line was read, so a failed read leaves it false and
            // the read is retried.
            _loaded = true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(
                $"Known-chest list unreadable ({ex.Message}) - chests will be relearned " +
                "on opening, and the list will be read again in 30 s.");
        }
    }

    /// <summary>
    /// <c>worldId chestId</c> per line, both integers. Anything else is skipped rather than
    /// thrown on, so a torn line costs one enrollment, not all of them.
    /// </summary>
    private static bool TryParse(string line, out long worldId, out long uid)
    {
        worldId = 0;
        uid = 0;

        if (string.IsNullOrEmpty(line))
            return false;

        // The format is exactly two fields separated by a single space; a tab or double space
        // makes the line invalid.
        string[] parts = line.Split(' ');
        if (parts.Length != 2)
            return false;

        if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out worldId))
            return false;

        if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uid))
            return false;

        // A chest id of 0 means "no identity" elsewhere, so such a line is skipped.
        return uid != 0;
    }

    private static void Append(long worldId, long uid)
    {
        try
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0} {1}",
                worldId, uid);
            // Append creates the file if missing; it writes only the new line, so old lines are
            // never changed.
            File.AppendAllText(FilePath, line + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Could not persist known chest ({ex.Message}).");
        }
    }

    private struct Waiting
    {
        internal Container Container;
        internal float Since;
    }

    /// <summary>
    /// Chests waiting to be stamped, keyed by <see cref="ChestKey"/>. A second open of the same
    /// chest while it waits adds nothing.
    /// </summary>
    private static readonly Dictionary<ChestKey, Waiting> Pending =
        new Dictionary<ChestKey, Waiting>();

    /// <summary>
    /// Reused by <see cref="Pump"/> rather than allocated per frame, so <see cref="Pending"/> is
    /// not changed under its own enumerator.
    /// </summary>
    private static readonly List<ChestKey> Settled = new List<ChestKey>();
}
