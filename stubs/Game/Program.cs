/*
 * Stand-in for the game that the launcher installs, verifies and starts. It appends its own file
 * name to game.log in its working directory, stays up about 3 seconds and exits 0.
 */
using System;
using System.IO;
using System.Threading;

internal static class Game
{
    private static int Main()
    {
        File.AppendAllText("game.log", Path.GetFileName(typeof(Game).Assembly.Location) + Environment.NewLine);
        Thread.Sleep(3000);
        return 0;
    }
}
