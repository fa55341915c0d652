// Stand-in for the game's logging API (Verse.Log), written for this project: prints to the console.
using System;

namespace Verse
{
    public static class Log
    {
        public static void Message(string text)
        {
            Console.Out.WriteLine(text);
        }

        public static void Warning(string text)
        {
            Console.Out.WriteLine("[Warning] " + text);
        }

        public static void Error(string text)
        {
            Console.Error.WriteLine("[Error] " + text);
        }
    }
}
