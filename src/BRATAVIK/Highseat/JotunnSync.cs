using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using BRATAVIK.Shared;

using UnityEngine;



namespace BRATAVIK.Highseat
{
    /// <summary>
    /// Jotunn bridge, entirely through reflection: SynchronizationManager.Instance,
    /// its localValues dictionary (keyed by the ConfigEntryBase) and
    /// SynchronizeChangedConfig.
    /// When Jotunn is absent, or its internals moved, every member is a no op and Available is false.
    /// </summary>
    internal static class JotunnSync
    {
        private static bool _probed;
        private static object _instance;                       // SynchronizationManager.Instance
        private static IDictionary _localValues;               // SynchronizationManager.localValues
        private static MethodInfo _synchronizeChanged;

        // True once the sync manager, its values and the push method are all resolved.
        internal static bool Available
        {
            // Resolved only once; if Jotunn loads after the first call this stays false for the
            // rest of the session.
            get { Probe(); return _instance != null && _localValues != null && _synchronizeChanged != null; }
        }

        private static void Probe()
        {
            if (_probed) { return; }
            _probed = true;
            try
            {
                // The false argument makes a missing assembly return null instead of throwing.
                Type t = Type.GetType("Jotunn.Managers.SynchronizationManager, Jotunn", false);
                if (t == null) { return; }

                PropertyInfo ip = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _instance = ip == null ? null : ip.GetValue(null, null);
                // Without an instance, the fields and methods below are never looked up, so
                // Available stays false.
                if (_instance == null) { return; }

                FieldInfo f = t.GetField("localValues", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _localValues = f == null ? null : f.GetValue(_instance) as IDictionary;

                // Looked up with no parameters so only the parameterless overload matches and
                // Invoke can pass null arguments.
                _synchronizeChanged = t.GetMethod("SynchronizeChangedConfig",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);

                if (_localValues == null || _synchronizeChanged == null)
                {
                    HighseatPlugin.Log.LogWarning("Jotunn is present but its config sync internals moved. "
                        + "Admin-only mod settings will not push to the server from the panel.");
                }
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Jotunn probe failed: " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // Which settings sync.
        // ------------------------------------------------------------------

        // True when a ConfigurationManagerAttributes tag of the entry has IsAdminOnly set.
        internal static bool IsSyncable(ConfigEntryBase entry)
        {
            if (entry == null || entry.Description == null || entry.Description.Tags == null) { return false; }
            try
            {
                foreach (object tag in entry.Description.Tags)
                {
                    // Matched by type name, not by type.
                    if (tag == null || tag.GetType().Name != "ConfigurationManagerAttributes") { continue; }
                    Type type = tag.GetType();
                    FieldInfo f = type.GetField("IsAdminOnly");
                    if (f != null)
                    {
                        object v = f.GetValue(tag);
                        // A field wins over a property of the same name; a tag whose value is not
                        // a bool moves on to the next tag.
                        if (v is bool) { return (bool)v; }
                    }
                    PropertyInfo p = type.GetProperty("IsAdminOnly");
                    if (p != null)
                    {
                        object v = p.GetValue(tag, null);
                        if (v is bool) { return (bool)v; }
                    }
                }
            }
            catch { }
            return false;
        }

        // ------------------------------------------------------------------
        // Keeping Jotunn's local view current.
        // ------------------------------------------------------------------

        // Mirror an applied value into Jotunn's local view for this config entry.
        internal static void UpdateLocalValue(ConfigEntryBase entry, object value)
        {
            if (!Available || entry == null) { return; }
            // The entry itself is the key, so the value replaces any earlier value for the same
            // entry.
            try { _localValues[entry] = value; }
            catch (Exception e) { HighseatPlugin.Log.LogDebug("Jotunn localValues update refused: " + e.Message); }
        }

        // ------------------------------------------------------------------
        // Sending.
        // ------------------------------------------------------------------

        // Tell Jotunn the local config changed.
        internal static void PushToServer()
        {
            if (!Available) { return; }
            try
            {
                // Invoke wraps errors thrown by the target, so the warning below prefers the inner
                // message.
                _synchronizeChanged.Invoke(_instance, null);
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Jotunn config push failed: " + (e.InnerException == null ? e.Message : e.InnerException.Message));
            }
        }
    }
}
