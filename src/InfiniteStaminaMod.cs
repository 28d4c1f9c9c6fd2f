using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace InfiniteStaminaMod
{
    internal static class ConfigMigration
    {
        /// <summary>
        /// The key is bound as a string so a stored value reads back verbatim. The binding is then
        /// dropped so the key can be bound again with another type. An absent key returns the empty
        /// default.
        /// </summary>
        internal static string ReadAndRemove(ConfigFile config, string key, string section = "General")
        {
            ConfigEntry<string> entry = config.Bind(section, key, string.Empty);
            string value = entry.Value;
            config.Remove(entry.Definition);
            return value;
        }

        internal static ConfigEntry<bool> BindActivityBoolean(ConfigFile config, string key, string legacyValue, ConfigDescription description)
        {
            string oldValue = ReadAndRemove(config, key, "General");
            // A value still stored under General wins over legacyValue. Either one is applied to
            // the new "Stamina Filters" entry, which defaults to false.
            return BindBoolean(config, key, string.IsNullOrEmpty(oldValue) ? legacyValue : oldValue, description, "Stamina Filters", false);
        }

        internal static ConfigEntry<bool> BindBoolean(ConfigFile config, string key, string legacyValue, ConfigDescription description, string section = "General", bool defaultValue = true)
        {
            string oldValue = ReadAndRemove(config, key, section);
            ConfigEntry<bool> entry = config.Bind(section, key, defaultValue, description);

            // Precedence is the stored text for this key, then a parseable legacyValue, then
            // defaultValue.
            if (!string.IsNullOrEmpty(oldValue))
            {
                entry.SetSerializedValue(oldValue);
            }
            else if (bool.TryParse(legacyValue, out bool parsedValue))
            {
                entry.Value = parsedValue;
            }

            return entry;
        }
    }

    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
