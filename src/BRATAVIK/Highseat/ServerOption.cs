/*
 * Holds one server option tied to a GlobalKeys value, with bounds, step and help.
 */
using UnityEngine;

namespace BRATAVIK.Highseat
{
    internal sealed class ServerOption
    {
        public GlobalKeys Key;
        public string Group;
        public string Label;
        public OptionKind Kind;
        public int Min;
        public int Max;
        public int Step;
        public string Help;

        /// <summary>
        /// Percent options default to 100; all others default to 0.
        /// </summary>
        public int DefaultValue => Kind == OptionKind.Percent ? 100 : 0;
        public string KeyName => Key.ToString().ToLowerInvariant();
    }
}
