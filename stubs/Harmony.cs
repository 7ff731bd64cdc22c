// Stand-in for the two HarmonyX calls that Lib.Harmony, the served Harmony, lacks: each hands on
// to Lib.Harmony, which does the patching.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXCalls
    {
        extension(Harmony)
        {
            /// <summary>
            /// Patches every HarmonyPatch class of <paramref name="assembly"/> under the id given.
            /// </summary>
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                var harmony = new Harmony(harmonyInstanceId);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }

        extension(Harmony harmony)
        {
            /// <summary>
            /// Removes the patches made under this instance's id.
            /// </summary>
            public void UnpatchSelf()
            {
                harmony.UnpatchAll(harmony.Id);
            }
        }
    }
}
