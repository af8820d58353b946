/*
 * Decides for each optional part of the player list code whether its patch runs, and turns parts
 * off when they fail. Active starts a fresh session when it sees a new ZNet instance, then reruns
 * the checks every ten seconds. A part is on only on a server and only when ListChecks finds
 * nothing against it. Fail turns a part off for the rest of the session and logs it once. Begin
 * resets the helpers' shared state, so nothing carries over between sessions.
 */
using System;

namespace HighSeat
{
    internal static class ListGate
    {
        /// <summary>
        /// The values index On, Failed, Said and Names, and Check walks them by number, so the
        /// order and the array sizes must match.
        /// </summary>
        public enum Part { Rows, HostNames, Names, History, Send }

        private const float CheckSeconds = 10f;
        private static readonly string[] Names = { "player list built without garbage",
            "players' host names kept", "unique player names from an index",
            "player history updated from an index", "player history sent in part" };
        private static readonly bool[] On = new bool[5];
        private static readonly bool[] Failed = new bool[5];
        /// <summary>
        /// The last verdict logged for each part, so a repeated verdict is not logged again.
        /// </summary>
        private static readonly string[] Said = new string[5];
        private static ZNet _session;
        /// <summary>
        /// A session whose setup or checks threw; Check keeps every part off for it.
        /// </summary>
        private static ZNet _broken;
        private static float _nextCheck;

        /// <summary>Whether the part's patch is to run this pass. The parts are checked again every
        /// few seconds and start afresh with each new network session.</summary>
        public static bool Active(Part part, ZNet net)
        {
            if (net != _session)
            {
                // Begin zeroes _nextCheck, so the check below runs on this same call.
                Begin(net);
            }
            if (UnityEngine.Time.unscaledTime >= _nextCheck)
            {
                Check(net);
            }
            return On[(int)part];
        }

        public static void Fail(Part part, Exception e)
        {
            int i = (int)part;
            On[i] = false;
            if (Failed[i])
            {
                return;
            }
            Failed[i] = true;
            Log(Names[i] + " failed, so the game's own code runs for the rest of this session: " + e);
        }

        private static void Begin(ZNet net)
        {
            _session = net;
            _nextCheck = 0f;
            Array.Clear(On, 0, On.Length);
            Array.Clear(Failed, 0, Failed.Length);
            Array.Clear(Said, 0, Said.Length);
            try
            {
                SeenPlayers.Reset();
                LocalIds.Reset();
                HistorySend.Reset();
            }
            catch (Exception e)
            {
                _broken = net;
                Log("the player list parts could not start, so the game's own code runs for this session: " + e);
            }
        }

        private static void Check(ZNet net)
        {
            _nextCheck = UnityEngine.Time.unscaledTime + CheckSeconds;
            // When the session is not a server or is broken, every part is off and the game's own
            // code runs.
            if (net != _broken && net.IsServer())
            {
                try
                {
                    for (int i = 0; i < On.Length; i++)
                    {
                        Decide(i, ListChecks.Verdict((Part)i));
                    }
                    return;
                }
                catch (Exception e)
                {
                    _broken = net;
                    Array.Clear(On, 0, On.Length);
                    Log("the player list checks failed, so the game's own code runs for the rest of this session: " + e);
                    return;
                }
            }
            Array.Clear(On, 0, On.Length);
        }

        private static void Decide(int i, string against)
        {
            // A failed part stays off even when the checks would allow it.
            if (Failed[i])
            {
                On[i] = false;
                return;
            }
            string verdict = against ?? "on";
            if (verdict != Said[i])
            {
                Said[i] = verdict;
                if (against == null)
                {
                    HighSeat.Log.LogInfo(Names[i] + ": on");
                }
                else
                {
                    HighSeat.Log.LogInfo(Names[i] + ": left to the game, " + against);
                }
            }
            On[i] = against == null;
        }

        /// <summary>
        /// Errors from logging are swallowed, so a logging fault cannot break the code that reports
        /// it.
        /// </summary>
        private static void Log(string text)
        {
            try
            {
                HighSeat.Log.LogError(text);
            }
            catch (Exception)
            {
                // Logging is best effort.
            }
        }
    }
}
