using BepInEx;
using HarmonyLib;

namespace HighSeat
{
    /// <summary>
    /// The server plug-in: binds its settings, has its log ready, then applies every patch of
    /// this assembly, once.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class HighSeatPlugin : BaseUnityPlugin
    {
        public const string Guid = "highseat.server";
        public const string Name = "HighSeat";
        public const string Version = "1.0.0";

        private static Harmony _harmony;

        private void Awake()
        {
            // The log comes first: a patch's Prepare or transpiler may write to it.
            HighSeat.Log.Source = Logger;
            Settings.Bind(Config);
            if (_harmony == null)
            {
                _harmony = new Harmony(Guid);
                _harmony.PatchAll(typeof(HighSeatPlugin).Assembly);
            }
            HighSeat.Log.LogInfo(Name + " " + Version + " loaded.");
        }
    }
}
