/*
 * Reads and writes a container's autostore settings stored in its ZDO: an enabled flag, a slot
 * count and a per-chest uid. Reads are open to any peer with a valid view. A new uid or a change
 * of state is written only when this peer owns the view. Cycle is the single step that moves a
 * chest through off, one slot, and up to its maximum.
 */
using System;
using UnityEngine;

namespace ValheimAutostore
{
    internal static class AutostoreState
    {
        internal const string ZdoEnabledKey = "autostore_enabled";

        internal const string ZdoRefKeyPrefix = "autostore_ref_";

        internal const string ZdoSlotsKey = "autostore_slots";

        internal const string ZdoUidKey = "autostore_uid";

        /// <summary>
        /// Returns false for a missing container, an invalid view or a missing ZDO, the same as a
        /// chest that is switched off.
        /// </summary>
        internal static bool IsEnabled(Container container)
        {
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
            return zdo.GetBool(ZdoEnabledKey, false);
        }

        /// <summary>
        /// 0 means no uid, whether because none was stamped or because the ZDO can't be reached.
        /// </summary>
        internal static long GetUid(Container container)
        {
            if (!container)
            {
                return 0;
            }
            ZNetView view = container.m_nview;
            if (!view || !view.IsValid())
            {
                return 0;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return 0;
            }
            return zdo.GetLong(ZdoUidKey, 0L);
        }

        /// <summary>
        /// An existing uid is returned to any peer. A new one is minted only by the owner, so a
        /// non-owner reading an unstamped chest gets false and 0.
        /// </summary>
        internal static bool TryStamp(Container container, out long uid)
        {
            uid = 0;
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
            uid = zdo.GetLong(ZdoUidKey, 0L);
            if (uid != 0)
            {
                return true;
            }
            if (!view.IsOwner())
            {
                return false;
            }
            uid = MintUid();
            zdo.Set(ZdoUidKey, uid);
            return true;
        }

        /// <summary>
        /// Takes the first 8 bytes of a random Guid as a long and retries on 0, because 0 is the
        /// "no uid" value.
        /// </summary>
        private static long MintUid()
        {
            long uid;
            do
            {
                uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            }
            while (uid == 0);
            return uid;
        }

        /// <summary>
        /// Steps the state each time it is called: off goes to on with 1 slot, on below the maximum
        /// adds a slot, and on at the maximum turns off. With a maximum of 3 the sequence is off,
        /// 1, 2, 3, off. Switching off does not rewrite the slot count, and count then reports the
        /// old value. A non-owner gets false and nothing changes.
        /// </summary>
        internal static bool Cycle(Container container, out bool enabled, out int count)
        {
            enabled = false;
            count = 0;
            if (!container)
            {
                return false;
            }
            ZNetView view = container.m_nview;
            if (!view || !view.IsValid())
            {
                return false;
            }
            if (!view.IsOwner())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            // The result is ignored. The chest gets a uid if it lacks one, which succeeds here
            // because ownership and the ZDO were already checked.
            TryStamp(container, out _);

            int max = ReferenceSlots.MaxFor(container);
            count = ReferenceSlots.CountFor(container);

            if (!IsEnabled(container))
            {
                enabled = true;
                count = 1;
            }
            else if (count >= max)
            {
                enabled = false;
            }
            else
            {
                enabled = true;
                count++;
            }

            zdo.Set(ZdoEnabledKey, enabled);
            if (enabled)
            {
                zdo.Set(ZdoSlotsKey, count);

                ReferenceSlots.Remember(container, clearBeyond: false);
            }
            return true;
        }
    }
}
