using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HighSeat
{
    /// <summary>
    /// ZNet.RPC_PeerInfo compares GetNrOfPlayers with a hard-coded 10 and
    /// rejects a connection once the server is full. This patch replaces that
    /// literal with the Max players setting.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    static class PlayerCap
    {
        private static bool _told;

        /// <summary>
        /// The literal's replacement value.
        /// </summary>
        public static int Limit()
        {
            // The value is read on every call, so a changed setting applies to the next connection
            // without repatching.
            return Settings.MaxPlayers.Value;
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code =
                new List<CodeInstruction>(instructions);
            try
            {
                int literal = FindLimit(code);
                if (literal >= 0)
                {
                    // The labels and exception blocks move to the call, so jumps that targeted the
                    // constant still land on the value being loaded.
                    code[literal] = CodeInstruction.Call(typeof(PlayerCap), nameof(PlayerCap.Limit))
                        .MoveLabelsFrom(code[literal])
                        .MoveBlocksFrom(code[literal]);
                    TellOnce();
                    return code;
                }
            }
            catch (System.Exception e)
            {
                // An error is logged and the instruction list is still returned, so loading
                // carries on.
                HighSeat.Log.LogWarning("player cap check not patched: "
                    + e.Message);
                return code;
            }
            HighSeat.Log.LogWarning("the game's player cap check was not found "
                + "(a game update, or another mod changed it): Max players is "
                + "not applied and the game's own limit stays");
            return code;
        }

        private static void TellOnce()
        {
            if (!_told)
            {
                _told = true;
                HighSeat.Log.LogInfo("player cap: Max players ("
                    + Limit() + "), not the game's 10");
            }
        }

        /// <summary>
        /// GetNrOfPlayers() compared with the game's player limit. The
        /// constant's index, or -1 to leave the method alone: missing, or
        /// present twice with nothing to say which is the limit check.
        /// </summary>
        private static int FindLimit(List<CodeInstruction> code)
        {
            MethodInfo nrOfPlayers = AccessTools.Method(typeof(ZNet),
                nameof(ZNet.GetNrOfPlayers));
            int found = -1;
            // The pattern is the GetNrOfPlayers call, a load of 10 and then a branch, which is the
            // game's full-server comparison.
            for (int i = 0; nrOfPlayers != null && i + 2 < code.Count; ++i)
            {
                if (code[i].Calls(nrOfPlayers)
                    && code[i + 1].LoadsConstant(10L)
                    && code[i + 2].Branches(out System.Reflection.Emit.Label? _))
                {
                    // A second match makes the choice ambiguous, so nothing is replaced.
                    if (found >= 0)
                    {
                        return -1;
                    }
                    // This is the constant's index, not the call's, because the constant is what
                    // gets replaced.
                    found = i + 1;
                }
            }
            return found;
        }
    }
}
