// Stand-in for the loader's own Harmony build: its PatchAll(Type), which the NuGet Harmony lacks.
using System;

namespace HarmonyLib
{
    /// <summary>
    /// Harmony has no instance PatchAll taking a Type, so the plugins' `PatchAll(typeof(X))`
    /// binds to this extension and patches that one class.
    /// </summary>
    public static class HarmonyPatchAllExtension
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
