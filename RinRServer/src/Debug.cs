/*
 * Prefixes each diagnostic line with "Debug: " and writes it to the console.
 */
using System;

namespace RinRServer
{
    public static class Debug
    {
        public static void Write(string s)
        {
            Console.WriteLine("Debug: " + s);
        }
    }
}
