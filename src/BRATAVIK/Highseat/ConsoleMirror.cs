using System.Collections.Generic;

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// The lines the game's terminal printed, and the panel's own echoes, kept for the log pane
    /// and the footer. Bounded, so a chatty session cannot grow it without end.
    /// </summary>
    internal static class ConsoleMirror
    {
        private const int MaxLines = 500;

        private static readonly List<string> _lines = new List<string>();
        private static string[] _snapshot = new string[0];
        private static int _snapshotRevision = -1;

        /// <summary>Bumped by every Add and Clear, so a reader knows to scroll or redraw.</summary>
        internal static int Revision { get; private set; }

        /// <summary>The newest line, or empty when there is none.</summary>
        internal static string Last
        {
            get { return _lines.Count == 0 ? string.Empty : _lines[_lines.Count - 1]; }
        }

        /// <summary>The lines as they stand now, oldest first; the copy is rebuilt only after a change.</summary>
        internal static IList<string> Snapshot
        {
            get
            {
                if (_snapshotRevision != Revision)
                {
                    _snapshot = _lines.ToArray();
                    _snapshotRevision = Revision;
                }
                return _snapshot;
            }
        }

        internal static void Add(string line)
        {
            _lines.Add(line ?? string.Empty);
            // The oldest line goes first once the bound is reached.
            if (_lines.Count > MaxLines)
            {
                _lines.RemoveAt(0);
            }
            Revision++;
        }

        internal static void Clear()
        {
            _lines.Clear();
            Revision++;
        }
    }
}
