using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SmartContainers {
    /// <summary>
    /// The player-built chests in the world, kept up to date by the Container patches.
    /// </summary>
    public static class ContainersTracker
    {
        public static readonly List<Container> containerList = new List<Container>();

        /// <summary>
        /// Tracks the chests already in the world; Container_Awake_Patch adds later ones.
        /// </summary>
        public static void Init()
        {
            containerList.AddRange(Object.FindObjectsOfType<Container>().Filter(IsPlayerBuilt));
        }

        /// <summary>
        /// Only player-built chests are tracked, meaning a valid network view with a nonzero
        /// creator; treasure chests are skipped.
        /// </summary>
        public static bool IsPlayerBuilt(Container c)
        {
            return !c.name.StartsWith("Treasure") && c.GetInventory() != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetLong("creator".GetStableHashCode(), 0L) != 0L;
        }

        /// <summary>
        /// Tracked chests that still exist and stand closer than range to the position.
        /// </summary>
        public static List<Container> FindNearby(Vector3 position, float range)
        {
            return containerList
                .Filter(c => c != null && c.GetInventory() != null && Vector3.Distance(c.transform.position, position) < range)
                .ToList();
        }
    }
}
