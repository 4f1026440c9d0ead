// Stand-in for the game (BylinnayaSecha.exe), compiled with mcs by update_server.py: it records the
// working folder and the arguments it was started with in launched-by.txt there, then exits.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        var lines = new string[args.Length + 1];
        lines[0] = Environment.CurrentDirectory;
        Array.Copy(args, 0, lines, 1, args.Length);
        File.WriteAllLines(Path.Combine(Environment.CurrentDirectory, "launched-by.txt"), lines);
    }
}
