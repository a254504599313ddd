// The host's part (a stand-in that plays the phone), not the app: the exe's entry.
using System;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The screen goes to standard output; whatever the app itself writes to the console goes
            // to standard error, so it never mixes into a printed screen.
            var screen = Console.Out;
            Console.SetOut(Console.Error);
            return Host.Run(args, Console.In, screen);
        }
    }
}
