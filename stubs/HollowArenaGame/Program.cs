// Stand-in for HollowArenaGame.exe, the game that the engine builds: it only shows how the launcher
// started it, so the start job can be run and checked without the game.
using System;

namespace HollowArena;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine("HollowArenaGame stand-in: args [" + string.Join(" ", args) + "] in " + Environment.CurrentDirectory);
        return 0;
    }
}
