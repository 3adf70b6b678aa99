// Stand-in for the two members that only BepInEx's fork of Harmony adds to Lib.Harmony's Harmony class;
// both hand on to the real Lib.Harmony 2.4.3.
using System;

namespace HarmonyLib
{
    public static class HarmonyFork
    {
        // Applies the patches one class declares (on the class or on its methods).
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        // Removes this instance's patches only; the bare UnpatchAll() would remove every plugin's.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
