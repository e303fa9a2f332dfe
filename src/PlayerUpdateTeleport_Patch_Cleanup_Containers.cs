/*
 * While the local player is teleporting, a Harmony prefix on Player.UpdateTeleport drops entries
 * from ContainersTracker.containerList whose container, transform or inventory is null.
 */
using System.Linq;
using HarmonyLib;

namespace SmartContainers
{
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    public static class PlayerUpdateTeleport_Patch_Cleanup_Containers
    {
        public static void Prefix(float dt)
        {
            if (!Mod.modEnabled.Value)
            {
                return;
            }
            if (Player.m_localPlayer != null && Player.m_localPlayer.m_teleporting)
            {
                // ToList takes a snapshot, so removing entries from containerList inside the loop
                // doesn't break the enumeration.
                foreach (var container in ContainersTracker.containerList.ToList())
                {
                    if (!(container != null && container.transform != null && container.GetInventory() != null))
                    {
                        ContainersTracker.containerList.Remove(container);
                    }
                }
            }
        }
    }
}
