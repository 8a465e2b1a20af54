// Stand-in for the one member of the loader's Harmony fork that Lib.Harmony lacks:
// PatchAll(Type), which patches just the given class.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchClass
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
