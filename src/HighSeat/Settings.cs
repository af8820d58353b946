/*
 * Declares the plug-in's six settings as shared static entries and binds each one, with its
 * section, key, default and description, to the ConfigFile handed to Bind. Bind must run once
 * before any entry is read, because until then every field is null. A value saved earlier under
 * the same section and key replaces the default as the entry is bound. Binding the same section
 * and key again returns the entry already made.
 */
using BepInEx.Configuration;

namespace HighSeat
{
    /// <summary>
    /// The plug-in's settings. Each one defaults to the game's own behaviour: ten players, the
    /// game's own sending, loading and sleeping rules, the server's password, drops for every
    /// player on the server.
    /// </summary>
    static class Settings
    {
        /// <summary>
        /// Read through .Value. No acceptable range is given, so whatever integer the .cfg file
        /// holds is taken as it stands.
        /// </summary>
        public static ConfigEntry<int> MaxPlayers;
        public static ConfigEntry<bool> BigServerSync;
        public static ConfigEntry<bool> KeptPlaces;
        public static ConfigEntry<bool> NightSkipVote;
        public static ConfigEntry<bool> OpenServer;
        public static ConfigEntry<bool> DropsForPlayersNearby;

        public static void Bind(ConfigFile config)
        {
            MaxPlayers = config.Bind("Server", "Max players", 10,
                "How many players may be connected at once. The Steam lobby and the server list follow it.");
            OpenServer = config.Bind("Server", "Open server", false,
                "A dedicated server asks for no password; a public server may then have none.");
            BigServerSync = config.Bind("Network", "Big server sync", false,
                "Objects are sent to each player nearest first within a budget per player, records are written ahead on "
                + "send threads, and Steam sends skip the game's queue when it is empty.");
            KeptPlaces = config.Bind("World", "Kept places", false,
                "The busiest zones and recent death spots stay loaded.");
            NightSkipVote = config.Bind("World", "Night skip vote", false,
                "More than half of the players in bed, or having said !sleep, skip the night.");
            DropsForPlayersNearby = config.Bind("World", "Drops for players nearby", false,
                "A creature's one-per-player drop counts the players within 100 m of it, not everyone on the server.");
        }
    }
}
