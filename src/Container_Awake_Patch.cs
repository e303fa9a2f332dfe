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
            // Only player-built chests are tracked, meaning a valid network view with a nonzero
            // creator; treasure chests are skipped.
            if (!__instance.name.StartsWith("Treasure") && __instance.GetInventory() != null && __instance.m_nview.IsValid() && __instance.m_nview.GetZDO().GetLong("creator".GetStableHashCode(), 0L) != 0L)
                ContainersTracker.containerList.Add(__instance);
        }
    }
}
