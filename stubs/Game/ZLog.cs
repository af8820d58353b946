// Stand-in for the game's log (ZLog): its lines go to the output, its errors to the error output.

/// <summary>The game's log.</summary>
public static class ZLog
{
    public static void Log(object o) => System.Console.WriteLine(o);
    public static void LogError(object o) => System.Console.Error.WriteLine(o);
}
