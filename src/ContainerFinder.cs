/*
 * Keeps a list of every Container as it wakes or is destroyed, using Harmony postfixes, and
 * answers range queries over that list. ChestKey identifies a chest by the user and id of its ZDO,
 * so it can serve as a dictionary key that survives the object being reloaded.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAutostore
{
    [HarmonyPatch(typeof(Container))]
    internal static class ContainerTrackingPatch
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void Awake(Container __instance)
        {
            ContainerFinder.Register(__instance);
        }

        [HarmonyPatch("OnDestroyed")]
        [HarmonyPostfix]
        private static void OnDestroyed(Container __instance)
        {
            ContainerFinder.Forget(__instance);
        }
    }

    /// <summary>
    /// A value copy of a ZDOID's two parts, with equality and hashing over both, for use as a key
    /// in a Dictionary.
    /// </summary>
    internal struct ChestKey : System.IEquatable<ChestKey>
    {
        internal readonly long User;
        internal readonly uint Id;

        internal ChestKey(long user, uint id)
        {
            User = user;
            Id = id;
        }

        internal static ChestKey From(ZDOID id)
        {
            return new ChestKey(id.UserID, id.ID);
        }

        /// <summary>
        /// The default key, with both parts 0, is the only invalid one.
        /// </summary>
        internal bool IsValid { get { return User != 0 || Id != 0; } }

        public bool Equals(ChestKey other)
        {
            return User == other.User && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return obj is ChestKey key && Equals(key);
        }

        public override int GetHashCode()
        {
            return User.GetHashCode() ^ Id.GetHashCode();
        }

        public override string ToString()
        {
            return User + ":" + Id;
        }
    }

    internal static class ContainerFinder
    {
        /// <summary>
        /// May still hold destroyed objects. FindInRange removes them as it finds them.
        /// </summary>
        private static readonly List<Container> Loaded = new List<Container>();

        internal static int TrackedCount { get { return Loaded.Count; } }

        /// <summary>
        /// No duplicate check is made. Objects that read as false under Unity's bool test are not
        /// added.
        /// </summary>
        internal static void Register(Container container)
        {
            if (!container)
            {
                return;
            }
            Loaded.Add(container);
        }

        internal static void Forget(Container container)
        {
            if (container == null)
            {
                return;
            }
            Loaded.Remove(container);
        }

        internal static bool TryGetKey(Container container, out ChestKey key)
        {
            key = default(ChestKey);
            ZDOID id;
            if (!TryGetId(container, out id))
            {
                return false;
            }
            key = ChestKey.From(id);
            return true;
        }

        /// <summary>
        /// Reads the ZDO's uid through the container's view. The output is ZDOID.None whenever this
        /// returns false.
        /// </summary>
        internal static bool TryGetId(Container container, out ZDOID id)
        {
            id = ZDOID.None;
            if (!container)
            {
                return false;
            }
            ZNetView view = container.m_nview;
            if (!view || !view.IsValid())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }
            id = zdo.m_uid;
            return true;
        }

        /// <summary>
        /// Clears results before filling them. The loop runs backwards so RemoveAt on a destroyed
        /// entry doesn't skip the next one. Views that are invalid or have no owner are left out
        /// but kept in the list.
        /// </summary>
        internal static void FindInRange(Vector3 point, float radius, float vertical,
            List<Container> results)
        {
            results.Clear();

            for (int i = Loaded.Count - 1; i >= 0; i--)
            {
                Container container = Loaded[i];
                if (!container || container.transform == null)
                {
                    Loaded.RemoveAt(i);

                    continue;
                }
                ZNetView view = container.m_nview;
                if (!view || !view.IsValid() || !view.HasOwner())
                {
                    continue;
                }
                if (!Proximity.Within(point, container.transform.position, radius, vertical))
                {
                    continue;
                }
                results.Add(container);
            }
        }
    }
}
