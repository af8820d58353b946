/*
 * Check runs once, on first use: Find looks up each game method by reflection, Missing reports any
 * that weren't found, and otherwise CheckedGame's verdict is cached. Each public method returns
 * its cached reason when there is one. Otherwise Patched asks Harmony for the current patches on
 * the same methods and names the first foreign one, so a mod that patches later still turns the
 * path off.
 */
namespace HighSeat;

// Decides whether each send patch may run: once, whether the game methods it stands in for are
// present and checked, and on each call, whether another mod patches them. Null means it may run.
internal static class SendChecks
{
    private const string Unchecked = "its game code was not checked";
    /// <summary>
    /// Matched against the patch method's type full name, with nested types joined by '+', then a
    /// dot and the method name.
    /// </summary>
    private static readonly string[] AllowedPrefixes = { "Jotunn.Managers.SynchronizationManager+Patches.Socket_Send_Prefix" };
    /// <summary>
    /// Patches declared by these types count as this mod's own.
    /// </summary>
    private static readonly System.Type[] Mine = { typeof(SteamDirect), typeof(RouteBroadcast), typeof(NestedWrite) };

    private static System.Reflection.MethodBase _send, _queue, _getArray, _write, _route,
                                                _invoke, _serialize, _sendPackage;
    private static bool _checked;
    private static string _direct = Unchecked, _nested = Unchecked, _broadcast = Unchecked;

    /// <summary>
    /// True when a dedicated ZNet existed at the first check, and never looked at again after that.
    /// </summary>
    public static bool GameServerApi { get; private set; }

    public static string Direct()
    {
        Check();
        return _direct ?? Patched(_send, _queue, _getArray);
    }

    public static string Nested()
    {
        Check();
        return _nested ?? Patched(_write, _getArray);
    }

    public static string Broadcast()
    {
        Check();
        // The broadcast path checks seven game methods, more than either other path.
        return _broadcast ?? Patched(_route, _invoke, _serialize, _sendPackage, _write, _getArray, _send);
    }

    private static void Check()
    {
        if (_checked) return;
        // Set before the lookups, so if Find or the verdict throws, the three reasons stay
        // Unchecked for good and all three paths stay off.
        _checked = true;

        Find();
        GameServerApi = ZNet.instance != null && ZNet.instance.IsDedicated();
        string verdict = CheckedGame.Verdict();
        // A missing method outweighs the verdict, and a null verdict leaves only the per-call
        // patch check.
        _direct = Missing(_send, _queue, _getArray) ?? verdict;
        _nested = Missing(_write, _getArray) ?? verdict;
        _broadcast = Missing(_route, _invoke, _serialize, _sendPackage, _write, _getArray, _send) ?? verdict;
    }

    private static void Find()
    {
        System.Type zpkg = typeof(ZPackage), zrpc = typeof(ZRpc);
        _send = HarmonyLib.AccessTools.Method(typeof(ZSteamSocket), nameof(ZSteamSocket.Send), new[] { zpkg });
        _queue = HarmonyLib.AccessTools.Method(typeof(ZSteamSocket),
            nameof(ZSteamSocket.SendQueuedPackages), System.Type.EmptyTypes);
        _getArray = HarmonyLib.AccessTools.Method(zpkg, nameof(ZPackage.GetArray), System.Type.EmptyTypes);
        _write = HarmonyLib.AccessTools.Method(zpkg, nameof(ZPackage.Write), new[] { zpkg });
        _route = HarmonyLib.AccessTools.Method(typeof(ZRoutedRpc),
            nameof(ZRoutedRpc.RouteRPC), new[] { typeof(ZRoutedRpc.RoutedRPCData) });
        _invoke = HarmonyLib.AccessTools.Method(zrpc, nameof(ZRpc.Invoke), new[] { typeof(string), typeof(object[]) });
        // Serialize takes its package by reference, hence the by-ref type.
        _serialize = HarmonyLib.AccessTools.Method(zrpc,
            nameof(ZRpc.Serialize), new[] { typeof(object[]), zpkg.MakeByRefType() });
        _sendPackage = HarmonyLib.AccessTools.Method(zrpc, nameof(ZRpc.SendPackage), new[] { zpkg });
    }

    private static string Missing(params System.Reflection.MethodBase[] methods)
    {
        return System.Array.IndexOf(methods, null) < 0 ? null : "a game method it stands in for is missing";
    }

    private static string Patched(params System.Reflection.MethodBase[] methods)
    {
        foreach (System.Reflection.MethodBase method in methods)
        {
            // An unpatched method has no patch info, and that null counts as no other mod.
            string other = Other(HarmonyLib.Harmony.GetPatchInfo(method));
            // For example, a foreign prefix on the Steam Send gives its Harmony id and type name,
            // followed by "also patches ZSteamSocket.Send".
            if (other != null) return other + " also patches " + Name(method);
        }
        return null;
    }

    private static string Other(HarmonyLib.Patches info)
    {
        if (info == null) return null;
        // Only prefixes can be on the allow list; any other mod's postfix, transpiler, finalizer
        // or inner patch counts.
        return Other(info.Prefixes, prefixes: true) ?? Other(info.Postfixes)
               ?? Other(info.Transpilers) ?? Other(info.Finalizers) ?? Other(info.InnerPrefixes) ?? Other(info.InnerPostfixes);
    }

    // Names the first patch that is neither this mod's own nor one of the allowed prefixes.
    private static string Other(System.Collections.Generic.IEnumerable<HarmonyLib.Patch> patches, bool prefixes = false)
    {
        foreach (HarmonyLib.Patch patch in patches)
        {
            // A patch whose method or type is null matches neither Mine nor the allow list, so it
            // counts as foreign.
            System.Type type = patch.PatchMethod?.DeclaringType;
            bool allowed = prefixes && System.Array.IndexOf(AllowedPrefixes,
                type?.FullName + "." + patch.PatchMethod?.Name) >= 0;
            if (System.Array.IndexOf(Mine, type) < 0 && !allowed) return patch.owner + " (" + type?.FullName + ")";
        }
        return null;
    }

    private static string Name(System.Reflection.MethodBase method) => method.DeclaringType?.Name + "." + method.Name;
}
