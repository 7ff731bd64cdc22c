using UnityEngine;

namespace ValheimAutostore
{
    /// <summary>
    /// Pure geometry, with no dependency on the game's live state so it can be
    /// read, and tested, on its own.
    /// </summary>
    internal static class Proximity
    {
        /// <summary>
        /// Inside a cylinder around the player rather than a sphere: <paramref name="radius"/>
        /// sizes it on the ground, the way a map scales, and
        /// <paramref name="vertical"/> caps how far up and down it reaches.
        /// </summary>
        internal static bool Within(Vector3 point, Vector3 target, float radius, float vertical)
        {
            // The height check comes first and is cheap; at exactly vertical apart the point still
            // counts, since the test is strictly greater than.
            if (Mathf.Abs(target.y - point.y) > vertical)
            {
                return false;
            }

            float dx = target.x - point.x;
            float dz = target.z - point.z;
            // Squared distances are compared so no square root is needed. For example, dx 1 and dz
            // 1 give 2, which is within radius 2 (4) but not radius 1.4 (1.96).
            return (dx * dx) + (dz * dz) <= radius * radius;
        }

        /// <summary>
        /// The distance measured on the ground, height set aside. This is what
        /// <see cref="Within"/> compares to the radius.
        /// </summary>
        internal static float Flat(Vector3 point, Vector3 target)
        {
            float dx = target.x - point.x;
            float dz = target.z - point.z;
            // Same ground plane as Within; it is used where a real distance in meters is needed,
            // such as for logging or a comparison with RearmDistance.
            return Mathf.Sqrt((dx * dx) + (dz * dz));
        }

        /// <summary>
        /// How far above the point the target sits, negative when it is below.
        /// </summary>
        internal static float Rise(Vector3 point, Vector3 target)
        {
            return target.y - point.y;
        }
    }
}
