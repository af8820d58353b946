using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    internal enum OptionKind { Toggle, Percent, Level }

    /// <summary>
    /// The "Server Options" tab's data: the world's global keys for difficulty,
    /// survival, death penalties, building and world rules. Every control edits a
    /// pending value; nothing is applied until Apply, which writes the keys through
    /// ZoneSystem.
    /// </summary>
    internal static class ServerOptions
    {
        // Group names. Exposed as constants so the UI that consumes All can order and
        // label its groups without hardcoding the same strings in two places.
        public const string GroupCombat = "Combat and Difficulty";
        public const string GroupSurvival = "Survival";
        public const string GroupProgress = "Progression";
        public const string GroupDeath = "On Death";
        public const string GroupBuilding = "Building and Crafting";
        public const string GroupWorld = "World Rules";

        public static ServerOption[] All => _all;

        private static ServerOption Pct(string group, GlobalKeys key, string label, string help)
        {
            // Percent options run 0 to 1000 in steps of 5, so 100 is the usual setting and 1000 is
            // ten times that.
            return new ServerOption { Key = key, Group = group, Label = label, Kind = OptionKind.Percent, Min = 0, Max = 1000, Step = 5, Help = help };
        }

        private static ServerOption Flag(string group, GlobalKeys key, string label, string help)
        {
            // Toggles take no range; Set turns any value into 0 or 1.
            return new ServerOption { Key = key, Group = group, Label = label, Kind = OptionKind.Toggle, Help = help };
        }

        private static ServerOption[] Build()
        {
            return new[]
            {
                new ServerOption { Key = GlobalKeys.WorldLevel, Group = GroupCombat, Label = "World Level", Kind = OptionKind.Level, Min = 0, Max = 10, Step = 1, Help = "Global difficulty tier. The game clamps this to 0-10." },

                Pct(GroupCombat, GlobalKeys.PlayerDamage, "Player Damage", "Damage players deal."),
                Pct(GroupCombat, GlobalKeys.EnemyDamage, "Enemy Damage", "Damage creatures deal."),
                Pct(GroupCombat, GlobalKeys.EnemySpeedSize, "Enemy Speed and Size", "How fast and how large creatures are."),
                Pct(GroupCombat, GlobalKeys.EnemyLevelUpRate, "Enemy Star Rate", "How often creatures spawn with stars."),
                Pct(GroupCombat, GlobalKeys.EventRate, "Raid Frequency", "How often raids trigger."),

                Pct(GroupSurvival, GlobalKeys.StaminaRate, "Stamina Use", "Stamina cost of actions."),
                Pct(GroupSurvival, GlobalKeys.StaminaRegenRate, "Stamina Regen", "How fast stamina comes back."),
                Pct(GroupSurvival, GlobalKeys.MoveStaminaRate, "Move Stamina", "Stamina cost of running, jumping and swimming."),
                Pct(GroupSurvival, GlobalKeys.EitrRegen, "Eitr Regen", "Eitr regeneration."),
                Pct(GroupSurvival, GlobalKeys.Adrenaline, "Adrenaline", "Adrenaline build-up."),
                Pct(GroupSurvival, GlobalKeys.FoodDuration, "Food Duration", "How long food lasts before it runs out."),
                Pct(GroupSurvival, GlobalKeys.BurdenLimit, "Carry Weight", "Base carry capacity."),
                Pct(GroupSurvival, GlobalKeys.Durability, "Durability", "How long gear lasts before it needs repair."),

                Pct(GroupProgress, GlobalKeys.ResourceRate, "Resource Drops", "Quantity dropped by creatures and harvesting."),
                Pct(GroupProgress, GlobalKeys.SkillGainRate, "Skill Gain", "How fast skills level up."),
                Pct(GroupProgress, GlobalKeys.SkillReductionRate, "Skill Loss On Death", "How much skill is lost when you die."),

                Flag(GroupDeath, GlobalKeys.KeepOnDeath, "Keep Inventory", "Keep everything on death."),
                Flag(GroupDeath, GlobalKeys.DeathKeepEquip, "Keep Equipment", "Keep what was equipped, drop the rest."),
                Flag(GroupDeath, GlobalKeys.DeathDeleteItems, "Delete Everything", "Items are destroyed rather than left in a tombstone."),
                Flag(GroupDeath, GlobalKeys.DeathDeleteUnequipped, "Delete Unequipped", "Destroy anything that was not equipped."),
                Flag(GroupDeath, GlobalKeys.DeathSkillsReset, "Reset Skills", "Wipe all skill levels on death."),

                Flag(GroupBuilding, GlobalKeys.NoBuildCost, "Free Building", "Pieces cost no resources."),
                Flag(GroupBuilding, GlobalKeys.NoCraftCost, "Free Crafting", "Crafting costs no resources."),
                Flag(GroupBuilding, GlobalKeys.NoWorkbench, "No Workbench Needed", "Build without a crafting station in range."),
                Flag(GroupBuilding, GlobalKeys.AllPiecesUnlocked, "All Pieces Unlocked", "Every build piece is available from the start."),
                Flag(GroupBuilding, GlobalKeys.AllRecipesUnlocked, "All Recipes Unlocked", "Every crafting recipe is available from the start."),
                Flag(GroupBuilding, GlobalKeys.DungeonBuild, "Build In Dungeons", "Allows building inside interiors."),
                Flag(GroupBuilding, GlobalKeys.BuildSupport, "No Structural Collapse", "Unsupported structures stop falling down."),

                Flag(GroupWorld, GlobalKeys.PassiveMobs, "Passive Creatures", "Creatures will not attack unless provoked."),
                Flag(GroupWorld, GlobalKeys.NoMap, "No Map", "Disables the map and minimap for everyone."),
                Flag(GroupWorld, GlobalKeys.NoPortals, "No Portals", "Portals cannot be used."),
                Flag(GroupWorld, GlobalKeys.NoBossPortals, "No Portals During Bosses", "Blocks teleporting while a boss is active or you are in its dungeon."),
                Flag(GroupWorld, GlobalKeys.TeleportAll, "Portal Anything", "Ore and other restricted items can go through portals."),
                Flag(GroupWorld, GlobalKeys.PlayerEvents, "Raids Follow Player Progress", "Raid triggers use each player's progress instead of the world's."),
                Flag(GroupWorld, GlobalKeys.WorldLevelLockedTools, "Lock Tools To World Level", "Gear below the world level cannot damage tiered objects."),
                Flag(GroupWorld, GlobalKeys.TrueRandomDrops, "True Random Drops", "Turns off the game's smoothing of low-chance drops."),
                Flag(GroupWorld, GlobalKeys.Fire, "Fire Effects Everywhere", "Fire converts drops and spawns cinders outside the Ashlands."),
                Flag(GroupWorld, GlobalKeys.NoSnowDamage, "No Snow Damage", "Heavy snow stops damaging buildings."),
                Flag(GroupWorld, GlobalKeys.SnowDamageTest, "Snow Damages Everything", "Even snow-immune pieces take heavy snow damage."),
            };
        }

        /// <summary>
        /// True once the world is loaded. ZoneSystem only exists while a world is up,
        /// and it is where both reading and applying happen.
        /// </summary>
        public static bool Available => ZoneSystem.instance != null;

        /// <summary>
        /// The value the world actually holds for an option, or its default when the
        /// key is absent or cannot be read as a number.
        /// </summary>
        public static int Live(ServerOption option)
        {
            ZoneSystem z = ZoneSystem.instance;
            if (z == null)
                return option.DefaultValue;
            try
            {
                // A toggle counts as on when the key is present at all, whatever value it holds.
                if (option.Kind == OptionKind.Toggle)
                    return z.GetGlobalKey(option.Key) ? 1 : 0;

                // A key that is present but not a number falls back to the default, the same as an
                // absent key.
                if (z.GetGlobalKey(option.Key, out string text)
                    && int.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out int value))
                    return value;
            }
            catch (Exception e)
            {
                // Read errors are logged only at debug level because Live runs on every redraw by
                // way of Current.
                HighseatPlugin.Log.LogDebug("Could not read " + option.KeyName + ": " + e.Message);
            }
            return option.DefaultValue;
        }

        /// <summary>
        /// What a slider or toggle should currently show: the pending edit if there is
        /// one, otherwise the live value. Controls draw from this so that what you see
        /// is what Apply will send, even before anything has been confirmed.
        /// </summary>
        public static int Current(ServerOption option)
        {
            if (_pending.TryGetValue(option.Key, out int pending))
                return pending;
            return Live(option);
        }

        /// <summary>
        /// Records an edit without sending anything. The value is clamped for percent
        /// and level options, and normalised to 0/1 for toggles; setting a value back
        /// to what the world already has quietly drops the edit rather than leaving it
        /// pending forever.
        /// </summary>
        public static void Set(ServerOption option, int value)
        {
            // Clamping happens before the comparison with Live, so 1200 on a percent option is
            // stored as 1000; if the world already holds 1000, the edit is dropped.
            int clamped = option.Kind == OptionKind.Toggle
                ? (value != 0 ? 1 : 0)
                : Math.Max(option.Min, Math.Min(option.Max, value));

            // Without a world, Live returns the default, so setting an option to its default
            // offline leaves no pending edit.
            if (clamped == Live(option))
            {
                _pending.Remove(option.Key);
                return;
            }
            // Pending edits are keyed by GlobalKeys, so a second edit to the same option
            // overwrites the first.
            _pending[option.Key] = clamped;
        }

        public static bool IsEdited(ServerOption option)
        {
            return _pending.ContainsKey(option.Key);
        }

        public static int EditCount => _pending.Count;

        public static void Revert()
        {
            _pending.Clear();
        }

        /// <summary>
        /// Drops any edit whose value now matches the live key, so a pending value
        /// never resubmits what the world already has.
        /// </summary>
        public static void Prune()
        {
            if (_pending.Count == 0)
                return;
            // The list is created only if something has settled, so the common call allocates
            // nothing. Removal waits until after the loop because the dictionary cannot change
            // while it is being read.
            List<GlobalKeys> settled = null;
            foreach (ServerOption option in _all)
            {
                // Only keys present in _all are checked; a pending key outside that table would
                // never be pruned.
                if (_pending.TryGetValue(option.Key, out int value) && value == Live(option))
                {
                    if (settled == null)
                        settled = new List<GlobalKeys>();
                    settled.Add(option.Key);
                }
            }
            if (settled == null)
                return;
            foreach (GlobalKeys key in settled)
                _pending.Remove(key);
        }

        /// <summary>
        /// Sends every pending edit through ZoneSystem. A value at an option's default
        /// is removed rather than set. Returns how many edits were applied.
        /// </summary>
        public static int Apply()
        {
            ZoneSystem z = ZoneSystem.instance;
            // With no world loaded, pending edits are kept rather than dropped, so they can still
            // be applied later.
            if (z == null || _pending.Count == 0)
                return 0;

            int applied = 0;
            // Iterating _all rather than _pending sends keys in the table's fixed order.
            foreach (ServerOption option in _all)
            {
                if (!_pending.TryGetValue(option.Key, out int value))
                    continue;
                try
                {
                    // Removing a key at its default, rather than writing the default value, leaves
                    // the world as though it had never been set. For a toggle, turning it off (0)
                    // clears the key.
                    if (value == option.DefaultValue)
                    {
                        z.RemoveGlobalKey(option.KeyName);
                        HighseatPlugin.Log.LogInfo("server option cleared: " + option.KeyName);
                    }
                    else if (option.Kind == OptionKind.Toggle)
                    {
                        z.SetGlobalKey(option.KeyName);
                        HighseatPlugin.Log.LogInfo("server option set: " + option.KeyName);
                    }
                    else
                    {
                        // Number keys are sent as "name value" in invariant culture, so 150 is
                        // always written as "150", never with group or decimal separators.
                        string command = option.KeyName + " "
                            + value.ToString(CultureInfo.InvariantCulture);
                        z.SetGlobalKey(command);
                        HighseatPlugin.Log.LogInfo("server option set: " + command);
                    }
                    // Pending edits are not cleared here; Prune drops them once the live keys
                    // match.
                    applied++;
                }
                catch (Exception e)
                {
                    // One failing key is logged and skipped, and the remaining edits are still
                    // applied.
                    HighseatPlugin.Log.LogWarning("Could not apply " + option.KeyName + ": " + e.Message);
                }
            }
            return applied;
        }

        /// <summary>
        /// Built once during static initialisation. _all must stay declared after the Group
        /// constants it uses, though const values are fixed at compile time either way.
        /// </summary>
        private static readonly ServerOption[] _all = Build();
        private static readonly Dictionary<GlobalKeys, int> _pending = new Dictionary<GlobalKeys, int>();
    }
}
