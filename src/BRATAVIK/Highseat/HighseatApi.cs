using System;
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// Draws a tab's content. <c>content</c> is the area it may draw into.
    /// </summary>
    public delegate void HighseatTabDraw(Rect content);

    /// <summary>
    /// Another mod's tab in the Highseat window, registered through <see cref="HighseatTabs"/>.
    /// </summary>
    public sealed class HighseatTab
    {
        public string Id;
        public string Label;
        public HighseatTabDraw Draw;

        /// <summary>Called when the user selects this tab.</summary>
        public Action OnSelected;

        /// <summary>Called when another tab is selected instead.</summary>
        public Action OnDeselected;

        /// <summary>Tabs are listed in ascending order; by label within an order.</summary>
        public int Order = 100;
    }

    /// <summary>
    /// The tab registry behind <see cref="HighseatTab"/>.
    ///
    /// A mod that wants to live inside the Highseat window registers a tab here
    /// instead of getting a window of its own.
    /// </summary>
    public static class HighseatTabs
    {
        /// <summary>Bumped when a tab is added, replaced or removed, so a cache of the list knows to rebuild.</summary>
        public static int Revision { get; private set; }

        /// <summary>
        /// The registered tabs, in draw order. The returned list is the registry's own; do not modify it.
        /// </summary>
        public static IList<HighseatTab> All => _sorted;

        /// <summary>
        /// Registers a tab.
        ///
        /// Registering an Id that is already taken replaces the earlier tab rather than failing,
        /// and anything invalid is ignored with a warning on Highseat's log.
        /// </summary>
        public static bool Register(HighseatTab tab)
        {
            if (tab == null)
                return Reject("a null tab");
            if (string.IsNullOrEmpty(tab.Id))
                return Reject("a tab with no Id");
            if (string.IsNullOrEmpty(tab.Label))
                return Reject("tab '" + tab.Id + "' has no Label");
            if (tab.Draw == null)
                return Reject("tab '" + tab.Id + "' has no Draw delegate");

            // Ids match with ordinal equality, so ids differing only in case count as separate
            // tabs.
            for (int i = 0; i < _tabs.Count; i++)
            {
                if (_tabs[i].Id == tab.Id)
                {
                    // Replacing in place keeps the registry free of duplicate Ids; Resort then
                    // places the new tab by its own Order and Label.
                    _tabs[i] = tab;
                    Resort();
                    return true;
                }
            }

            _tabs.Add(tab);
            Resort();
            // Only a new tab is logged; a replacement returns from the loop above without a log
            // line.
            HighseatPlugin.Log?.LogInfo("Highseat: registered the '" + tab.Label + "' tab.");
            return true;
        }

        /// <summary>Removes a tab by its Id, and returns whether there was one to remove.</summary>
        public static bool Unregister(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            for (int i = 0; i < _tabs.Count; i++)
            {
                if (_tabs[i].Id == id)
                {
                    // The loop stops at the first match, which is enough because Register never
                    // lets an Id appear twice.
                    _tabs.RemoveAt(i);
                    Resort();
                    return true;
                }
            }
            return false;
        }

        internal static HighseatTab Find(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            // Reads the published array rather than _tabs, so it sees the same list as callers of
            // All.
            for (int i = 0; i < _sorted.Length; i++)
            {
                if (_sorted[i].Id == id)
                    return _sorted[i];
            }
            return null;
        }

        // Each change publishes a new array, so a reader keeps working on the one
        // it started from.
        private static readonly List<HighseatTab> _tabs = new List<HighseatTab>();
        private static HighseatTab[] _sorted = new HighseatTab[0];

        private static bool Reject(string what)
        {
            HighseatPlugin.Log?.LogWarning("Highseat: ignoring " + what + ".");
            return false;
        }

        private static void Resort()
        {
            // List.Sort is not stable, so two tabs with the same Order and Label may come out in
            // either order.
            _tabs.Sort((a, b) =>
            {
                int byOrder = a.Order.CompareTo(b.Order);
                // Ordinal comparison keeps label order the same under every culture; "Zeta" sorts
                // before "alpha".
                return byOrder != 0 ? byOrder : string.CompareOrdinal(a.Label, b.Label);
            });
            // A fresh array each time means a caller still holding the previous All keeps an
            // unchanged list.
            _sorted = _tabs.ToArray();
            // Bumped for every change, including a replacement that leaves the order unchanged.
            Revision++;
        }
    }
}
