/*
 * A Harmony prefix on Container.OnDestroyed removes the container from
 * ContainersTracker.containerList before the original method runs, unless the mod is disabled.
 */
using HarmonyLib;

namespace SmartContainers {
    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class Container_OnDestroyed_Patch
    {
        private static void Prefix(
          Container __instance)
        {
            if (!Mod.modEnabled.Value)
            {
                return;
            }
            ContainersTracker.containerList.Remove(__instance);
        }
    }
}
