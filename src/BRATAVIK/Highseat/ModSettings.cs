/*
 * Builds an index of every loaded BepInEx plugin's config entries, picks an editor kind for each
 * entry from its type and acceptable-value constraint, and offers reads and writes against those
 * entries. EnsureBuilt fills the cached list lazily, and Reset drops it so the next EnsureBuilt
 * rebuilds. Writes go through WriteSerialized, which applies the value with auto-save suspended
 * and records the owning file as dirty. Flush then saves the dirty files once changes have been
 * quiet for 0.6 seconds, or at once when forced, and afterwards pushes any staged Jotunn values.
 * Changes reach disk only through Flush, so a caller that writes must also call it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    // Reads every loaded mod's config into a searchable index, and writes one
    // back on demand.
    //
    // Nothing here hard-codes a particular mod. Groups and fields come from
    // BepInEx's list of loaded plugins, so mods added later appear here on
    // their own.
    internal static class ModSettings
    {
        /// <summary>
        /// Null means not built yet. A failed build stores an empty list, so Ready still turns true
        /// and the build is not retried until Reset.
        /// </summary>
        private static List<ModEntry> _mods;
        /// <summary>
        /// Set only when a build throws, and cleared only by Reset, so a later successful build
        /// does not clear it without a Reset in between.
        /// </summary>
        private static string _error;
        /// <summary>
        /// realtimeSinceStartup of the latest MarkDirty. Flush measures its quiet period from this
        /// value.
        /// </summary>
        private static float _lastChange;
        /// <summary>
        /// Raised by a write that staged a Jotunn-synchronised value. Flush lowers it and pushes.
        /// </summary>
        private static bool _jotunnPushPending;

        public static bool Ready => _mods != null;
        public static string Error => _error;
        public static List<ModEntry> Mods => _mods;

        /// <summary>
        /// Only the index and error are dropped. The dirty files and any pending push are kept, so
        /// saves still queued before a reset still happen on the next Flush.
        /// </summary>
        public static void Reset()
        {
            _mods = null;
            _error = null;
        }

        /// <summary>
        /// Returns true in every path: cached, freshly built, or after a failure that left an empty
        /// list. The caller checks Error to tell a failure apart.
        /// </summary>
        public static bool EnsureBuilt()
        {
            if (_mods != null)
            {
                return true;
            }

            try
            {
                var mods = new List<ModEntry>();

                // Going through BepInEx's own loader rather than another mod's
                // config manager keeps that mod an optional dependency.
                foreach (KeyValuePair<string, BepInEx.PluginInfo> loaded in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    BepInEx.PluginInfo info = loaded.Value;
                    // Plugins without an instance or metadata have nothing to show and are
                    // skipped.
                    if (info == null || info.Instance == null || info.Metadata == null)
                    {
                        continue;
                    }

                    BepInEx.Configuration.ConfigFile configFile;
                    // Reading Config is guarded per plugin, so one plugin that throws is skipped
                    // instead of aborting the whole index.
                    try
                    {
                        configFile = info.Instance.Config;
                    }
                    catch
                    {
                        continue;
                    }
                    if (configFile == null)
                    {
                        continue;
                    }

                    var mod = new ModEntry
                    {
                        Guid = info.Metadata.GUID,
                        Name = info.Metadata.Name,
                        Version = info.Metadata.Version == null ? string.Empty : info.Metadata.Version.ToString(),
                    };

                    ICollection<BepInEx.Configuration.ConfigEntryBase> values;
                    try
                    {
                        // ConfigFile implements IDictionary keyed by ConfigDefinition, so this
                        // cast yields every bound entry of the plugin.
                        values = ((IDictionary<BepInEx.Configuration.ConfigDefinition, BepInEx.Configuration.ConfigEntryBase>)configFile).Values;
                    }
                    catch (Exception ex)
                    {
                        HighseatPlugin.Log.LogDebug("Could not read config for " + mod.Name + ": " + ex.Message);
                        continue;
                    }

                    foreach (BepInEx.Configuration.ConfigEntryBase entry in values)
                    {
                        // Describe returns null for malformed or non-browsable entries, which are
                        // then left out.
                        ModSetting setting = Describe(entry);
                        if (setting != null)
                        {
                            mod.Settings.Add(setting);
                        }
                    }

                    // A plugin whose entries were all filtered out gets no group at all.
                    if (mod.Settings.Count == 0)
                    {
                        continue;
                    }

                    // Sorts by section and then key, ignoring case. For example, "General/B" and
                    // "general/a" compare equal on section, so key "a" comes first.
                    mod.Settings.Sort(delegate (ModSetting a, ModSetting b)
                    {
                        int bySection = StringComparer.OrdinalIgnoreCase.Compare(a.Section, b.Section);
                        return bySection != 0 ? bySection : StringComparer.OrdinalIgnoreCase.Compare(a.Key, b.Key);
                    });
                    // Runs after the sort. On a tie in score, the companion that comes first in
                    // sorted order wins.
                    LinkCustomCompanions(mod);
                    // Looks at the sorted settings' tags, so it must follow the loop that filled
                    // them.
                    mod.Owner = DetectOwner(info, mod);
                    // Lower-cased once here, so searches can match against it without case folding
                    // each frame.
                    mod.SearchKey = (mod.Name + " " + mod.Guid).ToLowerInvariant();
                    mods.Add(mod);
                }

                mods.Sort(delegate (ModEntry a, ModEntry b)
                {
                    return StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
                });

                // Published before the totals are counted. The count below only feeds the log
                // line.
                _mods = mods;
                int total = 0;
                foreach (ModEntry m in mods)
                {
                    total += m.Settings.Count;
                }

                HighseatPlugin.Log.LogInfo("Mod settings indexed: " + mods.Count + " mods, " + total + " settings.");
                return true;
            }
            catch (Exception ex)
            {
                // On any failure the message is kept and an empty list is stored, so the panel can
                // show the error instead of rebuilding every frame.
                _error = ex.Message;
                HighseatPlugin.Log.LogWarning("Could not index mod settings: " + ex.Message);
                _mods = new List<ModEntry>();
                return true;
            }
        }

        // ------------------------------------------------------------------
        // Describing a config entry

        private static ModSetting Describe(BepInEx.Configuration.ConfigEntryBase entry)
        {
            // Entries lacking a definition or setting type cannot be keyed or edited and are
            // dropped.
            if (entry == null || entry.Definition == null || entry.SettingType == null)
            {
                return null;
            }

            if (!IsBrowsable(entry))
            {
                return null;
            }

            var setting = new ModSetting
            {
                Entry = entry,
                Section = entry.Definition.Section ?? string.Empty,
                Key = entry.Definition.Key ?? string.Empty,
                Description = entry.Description == null ? string.Empty : entry.Description.Description,
            };

            Type type = entry.SettingType;
            // Null when the entry has no description. In that case only the type decides the
            // editor.
            BepInEx.Configuration.AcceptableValueBase acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;

            // The order of checks matters: bool, then enum, then an acceptable-value list, which
            // beats numeric. An int limited to a list of values therefore becomes a Choice, not a
            // Slider.
            if (type == typeof(bool))
            {
                setting.Kind = EditorKind.Toggle;
            }
            else if (type.IsEnum)
            {
                setting.Kind = EditorKind.Choice;
                // The choices are the enum's member names. Write parses them back
                // case-insensitively.
                setting.Choices = Enum.GetNames(type);
            }
            else
            {
                string[] choices;
                // Any non-enum type restricted to a value list is shown as a Choice of the values'
                // ToString texts.
                if (acceptable != null && TryReadList(acceptable, out choices))
                {
                    setting.Kind = EditorKind.Choice;
                    setting.Choices = choices;
                }
                else if (IsNumeric(type))
                {
                    // Recorded so the editor can round to whole numbers for integer types.
                    setting.IsIntegral = IsIntegral(type);
                    double min, max;
                    // A slider appears only for a readable range with max above min. Otherwise the
                    // setting falls back to an unbounded Number field.
                    if (acceptable != null && TryReadRange(acceptable, out min, out max))
                    {
                        setting.Kind = EditorKind.Slider;
                        setting.Min = min;
                        setting.Max = max;
                    }
                    else
                    {
                        setting.Kind = EditorKind.Number;
                        // The Number editor is given the full double range as its bounds.
                        setting.Min = double.MinValue;
                        setting.Max = double.MaxValue;
                    }
                }
                else
                {
                    // Any other type, such as string or a Unity struct, is edited as its
                    // serialized text.
                    setting.Kind = EditorKind.Text;
                }
            }

            // Section, key and description are joined and lower-cased, so a search term can match
            // any of them.
            setting.SearchKey = (setting.Section + " " + setting.Key + " " + setting.Description).ToLowerInvariant();
            // The config file's hash code in hex keeps names distinct when two mods share a
            // section and key. For example, hash 1A2B gives "hs_1A2B_General_Enabled".
            setting.ControlName = "hs_" + entry.ConfigFile.GetHashCode().ToString("X") + "_" + setting.Section + "_" + setting.Key;
            return setting;
        }

        /// <summary>
        /// Checked in this order: a ServerSync.ConfigSync type in the plugin's own assembly, then
        /// any entry tag whose IsAdminOnly is true. Local is returned when neither is found.
        /// </summary>
        private static ConfigOwner DetectOwner(BepInEx.PluginInfo info, ModEntry mod)
        {
            try
            {
                // Passing false makes GetType return null rather than throw when the type is
                // absent. Any other exception is swallowed and the tag scan still runs.
                if (info.Instance.GetType().Assembly.GetType("ServerSync.ConfigSync", false) != null)
                {
                    return ConfigOwner.ServerSync;
                }
            }
            catch
            {
            }

            foreach (ModSetting setting in mod.Settings)
            {
                object[] tags = setting.Entry.Description == null ? null : setting.Entry.Description.Tags;
                if (tags == null)
                {
                    continue;
                }

                foreach (object tag in tags)
                {
                    if (tag == null)
                    {
                        continue;
                    }

                    // Tags are probed by member name through reflection, so their types from other
                    // assemblies need no reference here.
                    object adminOnly = ReadMember(tag, "IsAdminOnly");
                    if (adminOnly is bool && (bool)adminOnly)
                    {
                        return ConfigOwner.JotunnAdmin;
                    }
                }
            }

            return ConfigOwner.Local;
        }

        /// <summary>
        /// An entry is hidden only when some tag has a boolean Browsable member set to false. Tags
        /// without that member, or with a non-bool value, leave it visible.
        /// </summary>
        private static bool IsBrowsable(BepInEx.Configuration.ConfigEntryBase entry)
        {
            object[] tags = entry.Description == null ? null : entry.Description.Tags;
            if (tags == null)
            {
                return true;
            }

            foreach (object tag in tags)
            {
                if (tag == null)
                {
                    continue;
                }
                object value = ReadMember(tag, "Browsable");
                if (value is bool && !(bool)value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for a public instance property first, then a public field. It returns null when
        /// neither exists or reading throws, so a caller cannot tell a missing member from a null
        /// value.
        /// </summary>
        private static object ReadMember(object target, string name)
        {
            try
            {
                Type type = target.GetType();
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.CanRead)
                {
                    return property.GetValue(target, null);
                }

                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                return field != null ? field.GetValue(target) : null;
            }
            catch
            {
                return null;
            }
        }

        // A choice entry that offers "Custom" is paired with the entry in its
        // own section whose key shares the most words with it.
        private static void LinkCustomCompanions(ModEntry mod)
        {
            // Only Choice settings whose choices include "Custom", in any case, are paired. All
            // others keep a null companion.
            foreach (ModSetting setting in mod.Settings)
            {
                if (setting.Kind != EditorKind.Choice || setting.Choices == null)
                {
                    continue;
                }

                bool advertisesCustom = false;
                foreach (string choice in setting.Choices)
                {
                    if (string.Equals(choice, "Custom", StringComparison.OrdinalIgnoreCase))
                    {
                        advertisesCustom = true;
                        break;
                    }
                }
                if (!advertisesCustom)
                {
                    continue;
                }

                // Key words are split on single spaces. Repeated spaces yield empty words, and the
                // Length check below stops those from scoring.
                string[] ownWords = setting.Key.Split(' ');
                ModSetting companion = null;
                // Starting at zero means a candidate must share at least one word. Because the
                // score must be strictly greater, the earlier candidate wins a tie.
                int bestScore = 0;
                foreach (ModSetting other in mod.Settings)
                {
                    if (other == setting)
                    {
                        continue;
                    }
                    if (!string.Equals(other.Section, setting.Section, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string stemOfOther = CompanionStem(other.Key);
                    if (stemOfOther == null)
                    {
                        continue;
                    }

                    // Each stem word counts at most once. For example, key "Armor Preset" against
                    // "Armor presets config" has stem "Armor presets" and scores 2, while "Custom
                    // Armor" scores 1, so the config entry is chosen.
                    int score = 0;
                    foreach (string word in stemOfOther.Split(' '))
                    {
                        foreach (string own in ownWords)
                        {
                            if (word.Length > 0 && SameWord(word, own))
                            {
                                score++;
                                break;
                            }
                        }
                    }

                    if (score > bestScore)
                    {
                        bestScore = score;
                        companion = other;
                    }
                }

                // Left null when no candidate in the same section scored.
                setting.CustomCompanion = companion;
            }
        }

        // The words a companion key names: "Custom <stem>", "<stem> config"
        // or "<stem> configuration".
        private static string CompanionStem(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            // Seven is the length of "Custom ", so "Custom Colors" yields "Colors". A key that is
            // only "Custom" has no trailing space and is not a companion.
            if (key.StartsWith("Custom ", StringComparison.OrdinalIgnoreCase))
            {
                return key.Substring(7);
            }

            // The suffixes cannot both match, because " configuration" does not end in " config".
            // For example, "Armor configuration" yields "Armor".
            foreach (string suffix in new[] { " config", " configuration" })
            {
                if (key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return key.Substring(0, key.Length - suffix.Length);
                }
            }

            return null;
        }

        // Two words match ignoring case and a trailing plural "s".
        private static bool SameWord(string a, string b)
        {
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Each word loses one trailing "s", so "Colors" and "color" both become "color" and
            // match. A lone "s" becomes empty, and the Length check refuses that.
            string singularA = a.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? a.Substring(0, a.Length - 1) : a;
            string singularB = b.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? b.Substring(0, b.Length - 1) : b;
            return singularA.Length > 0 && string.Equals(singularA, singularB, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryReadRange(BepInEx.Configuration.AcceptableValueBase acceptable, out double min, out double max)
        {
            // Zeroed first, so every false return leaves min and max at 0.
            min = 0;
            max = 0;
            try
            {
                // Double is exact for everything up to 2^53, which covers any
                // practical int or float range.
                Type type = acceptable.GetType();
                // Only a constructed AcceptableValueRange<T> itself is accepted. A subclass of it
                // has a different generic definition and gets no slider.
                if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(BepInEx.Configuration.AcceptableValueRange<>))
                {
                    return false;
                }
                object minValue = ReadMember(acceptable, "MinValue");
                object maxValue = ReadMember(acceptable, "MaxValue");
                if (minValue == null || maxValue == null)
                {
                    return false;
                }
                min = Convert.ToDouble(minValue, CultureInfo.InvariantCulture);
                max = Convert.ToDouble(maxValue, CultureInfo.InvariantCulture);
                // A degenerate or inverted range, such as 5 to 5, returns false, so the setting
                // gets a Number field instead.
                return max > min;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryReadList(BepInEx.Configuration.AcceptableValueBase acceptable, out string[] choices)
        {
            choices = null;
            try
            {
                Type type = acceptable.GetType();
                if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(BepInEx.Configuration.AcceptableValueList<>))
                {
                    return false;
                }
                // AcceptableValues is read reflectively as an Array, which works for any element
                // type T. An empty list gives no Choice.
                Array values = ReadMember(acceptable, "AcceptableValues") as Array;
                if (values == null || values.Length == 0)
                {
                    return false;
                }
                choices = new string[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    object value = values.GetValue(i);
                    // Null elements become empty strings, so the choice array has no nulls.
                    choices[i] = value == null ? string.Empty : value.ToString();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsNumeric(Type t)
        {
            return t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long)
                || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(uint)
                || t == typeof(ulong) || t == typeof(ushort) || t == typeof(decimal);
        }

        private static bool IsIntegral(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                || t == typeof(sbyte) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort);
        }

        // ------------------------------------------------------------------
        // Public writing API

        public static object Read(ModSetting s)
        {
            // Prefers the entry's serialized text converted back to its type. It falls back to
            // BoxedValue when the text is null or conversion throws.
            try
            {
                string serialized = s.Entry.GetSerializedValue();
                if (serialized != null)
                {
                    return BepInEx.Configuration.TomlTypeConverter.ConvertToValue(serialized, s.Entry.SettingType);
                }
            }
            catch
            {
                // Fall through to the live value rather than showing nothing.
            }

            // A value without a TomlTypeConverter cannot serialize, so read it
            // boxed instead.
            try
            {
                return s.Entry.BoxedValue;
            }
            catch
            {
                return null;
            }
        }

        // The active value, straight off the entry's BoxedValue. Unlike the
        // serialized text this is what another mod reads back, so it is what
        // overrides are measured against.
        public static object ReadActive(ModSetting s)
        {
            try
            {
                return s.Entry.BoxedValue;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares what Read returns with the live BoxedValue using Equals. A null on either side
        /// counts as not overridden.
        /// </summary>
        public static bool IsOverridden(ModSetting s)
        {
            try
            {
                object onDisk = Read(s);
                object active = ReadActive(s);
                return onDisk != null && active != null && !onDisk.Equals(active);
            }
            catch
            {
                return false;
            }
        }

        // The active value as the field would display it, for status lines.
        public static string ActiveText(ModSetting s)
        {
            object active = ReadActive(s);
            return active == null ? string.Empty : active.ToString();
        }

        public static string ReadSerialized(ModSetting s)
        {
            try
            {
                return s.Entry.GetSerializedValue() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Yields 0 for a null value or one Convert cannot turn into a double, so an unreadable
        /// number displays as 0.
        /// </summary>
        public static double ReadNumber(ModSetting s)
        {
            try
            {
                object value = Read(s);
                return value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// True only when the value is a boxed true. A null or non-bool value reads as false.
        /// </summary>
        public static bool ReadBool(ModSetting s)
        {
            object value = Read(s);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Coerces the value to SettingType before serializing. Enums come from a name, matched
        /// case-insensitively, or an underlying number. Other values pass through when null or
        /// already of the type; anything else goes through Convert.ChangeType, so double 3.7 for an
        /// int becomes 4. Any failure is logged and returns false.
        /// </summary>
        public static bool Write(ModSetting s, object value)
        {
            try
            {
                Type type = s.Entry.SettingType;
                object boxed = type.IsEnum
                    ? (value is string ? Enum.Parse(type, (string)value, true) : Enum.ToObject(type, value))
                    : (value == null || type.IsInstanceOfType(value)
                        ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));

                return WriteSerialized(s, BepInEx.Configuration.TomlTypeConverter.ConvertToString(boxed, type));
            }
            catch (Exception ex)
            {
                HighseatPlugin.Log.LogWarning("Could not set " + s.Section + "/" + s.Key + ": " + ex.Message);
                return false;
            }
        }

        // Writes a raw serialized value straight to the entry, with one save.
        public static bool WriteSerialized(ModSetting s, string text)
        {
            // A null setting or null text is refused before anything changes.
            if (s == null || text == null)
            {
                return false;
            }

            object value;
            try
            {
                // Parsing first means unreadable text returns false with the entry and file
                // untouched.
                value = BepInEx.Configuration.TomlTypeConverter.ConvertToValue(text, s.Entry.SettingType);
            }
            catch
            {
                return false;
            }

            // Apply first and save once: with SaveOnConfigSet on, every set
            // would write the whole file again.
            BepInEx.Configuration.ConfigFile configFile = s.Entry.ConfigFile;
            // Tracks whether SaveOnConfigSet was changed, so the finally block restores only what
            // it altered.
            bool suspended = false;
            bool saveOnConfigSet = false;
            try
            {
                if (configFile != null)
                {
                    saveOnConfigSet = configFile.SaveOnConfigSet;
                    configFile.SaveOnConfigSet = false;
                    suspended = true;
                }

                try
                {
                    // SetSerializedValue and the BoxedValue assignment are each guarded. A refusal
                    // is logged at debug level and stops neither the other step nor the true
                    // result.
                    s.Entry.SetSerializedValue(text);
                }
                catch (Exception ex)
                {
                    HighseatPlugin.Log.LogDebug("SetSerializedValue refused " + s.Section + "/" + s.Key + ": " + ex.Message);
                }

                try
                {
                    s.Entry.BoxedValue = value;
                }
                catch (Exception ex)
                {
                    HighseatPlugin.Log.LogDebug("BoxedValue refused " + s.Section + "/" + s.Key + ": " + ex.Message);
                }

                // Entries Jotunn synchronises are staged here and pushed to
                // the server on the next flush.
                if (JotunnSync.IsSyncable(s.Entry))
                {
                    // Staging happens only for entries JotunnSync accepts. The actual push waits
                    // for Flush.
                    JotunnSync.UpdateLocalValue(s.Entry, value);
                    _jotunnPushPending = true;
                }
            }
            finally
            {
                if (suspended)
                {
                    configFile.SaveOnConfigSet = saveOnConfigSet;
                }
            }

            // Runs after the flag is restored. Any parsed write, even one both setters refused,
            // marks the file and returns true.
            MarkDirty(configFile);
            return true;
        }

        // Restores the mod's shipped default, through the same one-save path.
        public static void ResetToDefault(ModSetting s)
        {
            // Goes through Write, so the default is serialized and saved like any edit. The
            // success result is discarded.
            Write(s, s.Entry.DefaultValue);
        }

        // Whether the setting currently holds the mod's default.
        public static bool IsDefault(ModSetting s)
        {
            try
            {
                object value = Read(s);
                object fallback = s.Entry.DefaultValue;
                // Equality is null-safe: two nulls count as default, and exactly one null does
                // not.
                return (value == null || fallback == null) ? value == fallback : value.Equals(fallback);
            }
            catch
            {
                // A read failure counts as default.
                return true;
            }
        }

        /// <summary>
        /// A set, so a file changed many times between flushes is saved once.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<BepInEx.Configuration.ConfigFile> _dirty = new System.Collections.Generic.HashSet<BepInEx.Configuration.ConfigFile>();

        private static void MarkDirty(BepInEx.Configuration.ConfigFile file)
        {
            if (file == null)
            {
                return;
            }
            _dirty.Add(file);
            _lastChange = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// True while any file waits to be saved or a Jotunn push is staged.
        /// </summary>
        public static bool HasUnsaved => _dirty.Count > 0 || _jotunnPushPending;

        public static void Flush(bool force)
        {
            if (_dirty.Count == 0 && !_jotunnPushPending)
            {
                return;
            }

            // Coalesce bursts: dragging a slider fires a change per frame, and
            // writing the file each time would make the panel stutter.
            if (!force && Time.realtimeSinceStartup - _lastChange < 0.6f)
            {
                return;
            }

            foreach (BepInEx.Configuration.ConfigFile file in _dirty)
            {
                try
                {
                    // A failing save is logged, and the file is still cleared from the dirty set
                    // below, so it is not retried.
                    file.Save();
                }
                catch (Exception ex)
                {
                    HighseatPlugin.Log.LogWarning("Could not save " + file.ConfigFilePath + ": " + ex.Message);
                }
            }
            _dirty.Clear();

            // Synchronised values are pushed only once the files are saved.
            if (_jotunnPushPending)
            {
                // The flag is lowered before the push is made.
                _jotunnPushPending = false;
                JotunnSync.PushToServer();
            }
        }
    }
}
