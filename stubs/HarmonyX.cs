// Stand-in for two HarmonyX calls that the plug-in makes and Lib.Harmony lacks, handed on to
// Lib.Harmony: PatchAll(Type) to its class processor, which applies every patch the type declares,
// and UnpatchSelf to UnpatchAll with this instance's own id, so other ids' patches stay.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
