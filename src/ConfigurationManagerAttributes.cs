using System;
using BepInEx.Configuration;

namespace SmartContainers {
    /// <summary>
    /// Tags a config entry for the settings-window plugin, which finds this class by name among the
    /// entry's tags and draws the entry with CustomDrawer.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
