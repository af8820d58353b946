using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using BRATAVIK.Shared;

namespace BRATAVIK.Highseat
{
    /// One setting.
    internal sealed class ModSetting
    {
        public ConfigEntryBase Entry;
        public string Section;
        public string Key;
        public string Description;
        public EditorKind Kind;
        public string SearchKey;
        public string[] Choices;
        public double Min, Max;
        public bool IsIntegral;
        public string ControlName;
        /// <summary>
        /// Stays null unless this setting is paired with another one.
        /// </summary>
        public ModSetting CustomCompanion;
    }

    /// One mod: one search unit, one collapsible section.
    internal sealed class ModEntry
    {
        public string Guid;
        public string Name;
        public string Version;
        public ConfigOwner Owner;
        public List<ModSetting> Settings = new List<ModSetting>();
        public string SearchKey;

        // Any owner other than the default one counts as server owned.
        public bool ServerOwned { get { return Owner != default(ConfigOwner); } }
    }
}
