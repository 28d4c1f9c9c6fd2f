/*
 * Registers the plugin, binds its settings and applies every Harmony patch in the assembly. Awake
 * first publishes the instance and the log. It then binds three general switches and seven
 * per-activity filters through ConfigMigration, and patches last. The patch classes read
 * Plugin.Instance and these entries whenever the game calls them. ConfigMigration reads any raw
 * value already stored for a key, drops that definition and rebinds the key as a bool, so the
 * stored value carries over. ConfigurationManagerAttributes only carries a sort order for the
 * configuration manager.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace InfiniteStaminaMod
{
    [BepInPlugin(ModGuid, "Infinite Stamina", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "InfiniteStaminaMod";

        /// <summary>
        /// Set in Awake. IsLocalPlayer checks it for null before any patch reads settings.
        /// </summary>
        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        public ConfigEntry<bool> ModEnabled { get; private set; }
        public ConfigEntry<bool> OnlySelectedActivities { get; private set; }
        public ConfigEntry<bool> DebugLogging { get; private set; }
        public ConfigEntry<bool> NoRunningStaminaDrain { get; private set; }
        public ConfigEntry<bool> NoSwimmingStaminaDrain { get; private set; }
        public ConfigEntry<bool> NoEncumberedStaminaDrain { get; private set; }
        public ConfigEntry<bool> NoBuildingStaminaDrain { get; private set; }
        public ConfigEntry<bool> NoHoeStaminaDrain { get; private set; }
        public ConfigEntry<bool> NoCultivatorStaminaDrain { get; private set; }
        public ConfigEntry<bool> NoPickaxeStaminaDrain { get; private set; }

        /// <summary>Until then the stamina bar stays shown while stamina is not free.</summary>
        public DateTime ShowStaminaUntil { get; set; }

        private void Awake()
        {
            // Must be set before PatchAll. IsLocalPlayer treats a null Instance as "not the local
            // player", and the patches read this instance's entries.
            Instance = this;
            Log = Logger;

            // No older key names are known, so no legacy value is passed. Higher orders are listed
            // first within a section.
            ModEnabled = ConfigMigration.BindBoolean(Config, "ModEnabled", null, Describe("Makes the local player's stamina free.", 3));
            OnlySelectedActivities = ConfigMigration.BindBoolean(Config, "OnlySelectedActivities", null, Describe("Frees only the activities chosen under Stamina Filters.", 2), defaultValue: false);
            DebugLogging = ConfigMigration.BindBoolean(Config, "DebugLogging", null, Describe("Logs tool swings' stamina use.", 1), defaultValue: false);
            // Activity filters go to the "Stamina Filters" section. A value still stored under
            // "General" is carried over when that section has none.
            NoRunningStaminaDrain = ConfigMigration.BindActivityBoolean(Config, "NoRunningStaminaDrain", null, Describe("Running is free.", 7));
            NoSwimmingStaminaDrain = ConfigMigration.BindActivityBoolean(Config, "NoSwimmingStaminaDrain", null, Describe("Swimming is free.", 6));
            NoEncumberedStaminaDrain = ConfigMigration.BindActivityBoolean(Config, "NoEncumberedStaminaDrain", null, Describe("Carrying too much does not drain stamina.", 5));
            NoBuildingStaminaDrain = ConfigMigration.BindActivityBoolean(Config, "NoBuildingStaminaDrain", null, Describe("Building and repairing are free.", 4));
            NoHoeStaminaDrain = ConfigMigration.BindActivityBoolean(Config, "NoHoeStaminaDrain", null, Describe("Shaping terrain is free.", 3));
            NoCultivatorStaminaDrain = ConfigMigration.BindActivityBoolean(Config, "NoCultivatorStaminaDrain", null, Describe("Cultivating is free.", 2));
            NoPickaxeStaminaDrain = ConfigMigration.BindActivityBoolean(Config, "NoPickaxeStaminaDrain", null, Describe("Pickaxe swings are free.", 1));

            // Any change to any setting moves the deadline to five seconds past the current UTC
            // time, so each later change restarts the five seconds.
            Config.SettingChanged += (_, _) => ShowStaminaUntil = DateTime.UtcNow.AddSeconds(5);
            // Patching comes last because the UpdateStats transpiler reads DebugLogging while
            // patching, and every patch reads the entries bound above.
            new Harmony(ModGuid).PatchAll();
        }

        private static ConfigDescription Describe(string description, int order)
        {
            // No acceptable-value list is given; the attributes object only carries the sort
            // order.
            return new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order });
        }
    }

    internal static class ConfigMigration
    {
        /// <summary>
        /// Binds the key as a string with an empty default to get its stored text whatever its
        /// type. It then removes the definition so the key can be bound again as a bool. An absent
        /// key yields the empty string.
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
            // Example: with no entry under "Stamina Filters" but "NoHoeStaminaDrain = true" under
            // "General", oldValue is "true", which BindBoolean parses and applies. An empty
            // General value falls back to legacyValue.
            return BindBoolean(config, key, string.IsNullOrEmpty(oldValue) ? legacyValue : oldValue, description, "Stamina Filters", false);
        }

        internal static ConfigEntry<bool> BindBoolean(ConfigFile config, string key, string legacyValue, ConfigDescription description, string section = "General", bool defaultValue = true)
        {
            // A value already stored in the target section wins over legacyValue.
            string oldValue = ReadAndRemove(config, key, section);
            ConfigEntry<bool> entry = config.Bind(section, key, defaultValue, description);

            if (!string.IsNullOrEmpty(oldValue))
            {
                // Applied as serialized text, so it is parsed the same way as a value read from
                // the file.
                entry.SetSerializedValue(oldValue);
            }
            else if (bool.TryParse(legacyValue, out bool parsedValue))
            {
                // legacyValue is used only when it parses as a bool. Null or any other text leaves
                // defaultValue in place.
                entry.Value = parsedValue;
            }

            return entry;
        }
    }

    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable, so leaving it unset gives no order.
        /// </summary>
        public int? Order;
    }
}
