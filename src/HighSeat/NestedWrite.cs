namespace HighSeat;

// Writes a nested package's length and bytes straight from its stream's buffer, instead of
// copying them into an array first.
[HarmonyLib.HarmonyPatch(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(ZPackage) })]
internal static class NestedWrite
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static bool Prefix(ZPackage __instance, ZPackage pkg, bool __runOriginal)
    {
        // A package written into itself goes the game's way.
        if (!__runOriginal || pkg == null || ReferenceEquals(pkg, __instance) || !NetGate.Nested) return true;
        if (!Bytes(pkg, out System.ArraySegment<byte> bytes)) return true;
        // The layout is a 4-byte length, then that many bytes.
        __instance.m_writer.Write(bytes.Count);
        __instance.m_writer.Write(bytes.Array, bytes.Offset, bytes.Count);
        return false;
    }

    // Flush first, so everything written is in the stream.
    private static bool Bytes(ZPackage pkg, out System.ArraySegment<byte> bytes)
    {
        try
        {
            pkg.m_writer.Flush();
            pkg.m_stream.Flush();
            // TryGetBuffer covers the stream from its start to its length, whatever its position
            // is.
            return pkg.m_stream.TryGetBuffer(out bytes);
        }
        catch (System.Exception e)
        {
            bytes = default;
            NetGate.Fail(NetGate.Feature.Nested, e);
            return false;
        }
    }
}
