using System;
using System.Collections;
using System.Collections.Generic;
using Splatform;

namespace HighSeat
{
    /// <summary>
    /// The world save's player history, indexed by identity and by exact
    /// display name with each name's positions on a chain in list order.
    /// A changed list is detected by identity and version and rebuilds the
    /// index.
    /// </summary>
    static class HistoryIndex
    {
        /// <summary>
        /// This holds the first position of each identity. A later duplicate is not indexed by
        /// identity but stays on its name chain.
        /// </summary>
        private static readonly Dictionary<PlatformUserID, int> ById =
            new Dictionary<PlatformUserID, int>(IdKeys.Comparer);
        private static readonly Dictionary<string, Chain> ByName =
            new Dictionary<string, Chain>(StringComparer.Ordinal);
        /// <summary>
        /// Next[i] is the following position with the same name as entry i, or -1. There is one
        /// slot per list entry.
        /// </summary>
        private static readonly List<int> Next = new List<int>();
        /// <summary>
        /// Chain is a struct, so Get returns a copy and changes take effect only through Set.
        /// </summary>
        private static readonly Chain None = new Chain { First = -1, Last = -1 };
        private static List<ZNet.CrossNetworkUserInfo> _list;
        private static int _version;
        // The null name's chain.
        private static Chain _nullName = None;

        private struct Chain
        {
            public int First;
            public int Last;
        }

        public static void Sync(List<ZNet.CrossNetworkUserInfo> list)
        {
            // The index is rebuilt for a different list object, or for a version other than the
            // last one recorded.
            if (!ReferenceEquals(list, _list)
                || ListVersion<ZNet.CrossNetworkUserInfo>.Of(list) != _version)
            {
                Rebuild(list);
            }
        }

        /// <returns>the identity's first list position, or -1</returns>
        public static int IndexOf(PlatformUserID id)
        {
            return ById.TryGetValue(id, out int position) ? position : -1;
        }

        /// <returns>the name's first chain position, or -1</returns>
        public static int FirstNamed(string name)
        {
            return Get(name).First;
        }

        /// <returns>the name's next chain position, or -1</returns>
        public static int NextNamed(int at)
        {
            // Precondition: at is a position in the synced list.
            return Next[at];
        }

        /// <summary>
        /// Records the entry just appended last. A position enters the
        /// identity map only when the identity is not there yet.
        /// </summary>
        public static void Appended()
        {
            // Precondition: Sync ran before the append and exactly one entry was added; otherwise
            // Next falls out of step with the list.
            int at = _list.Count - 1;
            ZNet.CrossNetworkUserInfo info = _list[at];
            Next.Add(-1);
            if (!ById.ContainsKey(info.m_id))
            {
                ById.Add(info.m_id, at);
            }
            Link(at, info.m_displayName);
            // Recording the version after the append keeps the next Sync from rebuilding.
            _version = ListVersion<ZNet.CrossNetworkUserInfo>.Of(_list);
        }

        /// <summary>
        /// Records an entry whose list slot already holds its new state;
        /// <paramref name="oldName"/> is the name it stood under.
        /// </summary>
        public static void Replaced(int at, string oldName)
        {
            string name = _list[at].m_displayName;
            // ById is left as it is, because the caller replaces an entry it found by the same
            // identity.
            if (!string.Equals(name, oldName))
            {
                // Unlink runs first so that Next[at] is cleared before the position joins the
                // chain of its new name.
                Unlink(at, oldName);
                Link(at, name);
            }
            _version = ListVersion<ZNet.CrossNetworkUserInfo>.Of(_list);
        }

        private static void Rebuild(List<ZNet.CrossNetworkUserInfo> list)
        {
            _list = list;
            ById.Clear();
            ByName.Clear();
            Next.Clear();
            _nullName = None;
            for (int i = 0; i < list.Count; ++i)
            {
                ZNet.CrossNetworkUserInfo info = list[i];
                Next.Add(-1);
                // Only the first occurrence of an identity is recorded, which matches IndexOf
                // returning the first position.
                if (!ById.ContainsKey(info.m_id))
                {
                    ById.Add(info.m_id, i);
                }
                // Positions arrive in increasing order here, so each Link takes the append branch.
                Link(i, info.m_displayName);
            }
            _version = ListVersion<ZNet.CrossNetworkUserInfo>.Of(list);
        }

        /// <summary>
        /// Appends to a chain when the position is past its end, inserts in
        /// order otherwise.
        /// </summary>
        private static void Link(int at, string name)
        {
            Chain chain = Get(name);
            if (chain.First < 0)
            {
                chain = new Chain { First = at, Last = at };
            }
            else if (at > chain.Last)
            {
                Next[chain.Last] = at;
                chain.Last = at;
            }
            else if (at < chain.First)
            {
                Next[at] = chain.First;
                chain.First = at;
            }
            else
            {
                // Ordered insertion keeps a moved position in list order within its new chain.
                int before = Before(chain.First, at);
                Next[at] = Next[before];
                Next[before] = at;
            }
            Set(name, chain);
        }

        /// <summary>
        /// Removes from a chain, found from its head since the chain carries
        /// no back links.
        /// </summary>
        private static void Unlink(int at, string name)
        {
            Chain chain = Get(name);
            if (chain.First == at)
            {
                chain.First = Next[at];
                // Emptying the chain also clears Last, and Set then removes the name.
                chain.Last = chain.First < 0 ? -1 : chain.Last;
            }
            else
            {
                int before = chain.First < 0 ? -1 : Before(chain.First, at);
                // A position missing from the chain means the index and the list disagree. The
                // throw lets the caller fall back to the game's method.
                if (before < 0 || Next[before] != at)
                {
                    throw new InvalidOperationException(
                        "player history place " + at + " is not under its old name");
                }
                Next[before] = Next[at];
                // Removing the tail moves Last back to the entry before it.
                chain.Last = chain.Last == at ? before : chain.Last;
            }
            // The reset leaves no stale link in the slot when it joins its new chain.
            Next[at] = -1;
            Set(name, chain);
        }

        /// <summary>
        /// The chain's last position before <paramref name="at"/>.
        /// </summary>
        private static int Before(int first, int at)
        {
            int p = first;
            // Precondition: first is below at. For the chain 2→5→9 and at 7, this returns 5.
            while (Next[p] >= 0 && Next[p] < at)
            {
                p = Next[p];
            }
            return p;
        }

        private static Chain Get(string name)
        {
            if (name == null)
            {
                return _nullName;
            }
            return ByName.TryGetValue(name, out Chain chain) ? chain : None;
        }

        private static void Set(string name, Chain chain)
        {
            if (name == null)
            {
                _nullName = chain;
                return;
            }
            // Empty chains are removed, so ByName holds only names that are in use.
            if (chain.First < 0)
            {
                ByName.Remove(name);
                return;
            }
            ByName[name] = chain;
        }
    }
}
