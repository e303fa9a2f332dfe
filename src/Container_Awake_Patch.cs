/*
 * A Harmony postfix on Container.Awake adds every container that ContainersTracker.IsPlayerBuilt
 * accepts to ContainersTracker.containerList, unless the mod is disabled.
 */
using HarmonyLib;

namespace SmartContainers {
[HarmonyPatch(typeof(Container), "Awake")]
    internal static class Container_Awake_Patch
    {
        private static void Postfix(Container __instance)
        {
            if (!Mod.modEnabled.Value)
            {
                return;
            }
            if (ContainersTracker.IsPlayerBuilt(__instance))
                ContainersTracker.containerList.Add(__instance);
        }
    }
}
