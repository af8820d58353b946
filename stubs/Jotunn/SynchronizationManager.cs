// Stand-in for another mod's config-sync manager (assembly Jotunn), which the panel reaches only by
// reflection: its instance, its local values of synchronised config entries, and the push that
// sends the changed ones to the server as a routed call (section, key and value as the .cfg holds
// it), where a run reads them.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        /// <summary>Local values of synchronised entries changed since the last push.</summary>
        internal readonly Dictionary<ConfigEntryBase, object> localValues = new Dictionary<ConfigEntryBase, object>();

        internal void SynchronizeChangedConfig()
        {
            if (localValues.Count == 0 || ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(localValues.Count);
            foreach (KeyValuePair<ConfigEntryBase, object> changed in localValues)
            {
                pkg.Write(changed.Key.Definition.Section);
                pkg.Write(changed.Key.Definition.Key);
                pkg.Write(TomlTypeConverter.ConvertToString(changed.Value, changed.Key.SettingType));
            }
            localValues.Clear();
            ZRoutedRpc.instance.InvokeRoutedRPC("ConfigSync", pkg);
        }
    }
}
