/*
 * Stand-in for the game A3Client.exe, not the real game: it records how the launcher started it
 * (its arguments, its working folder and the __COMPAT_LAYER and WINEDLLOVERRIDES variables) in
 * started.txt in its working folder, and exits.
 */
using System;
using System.IO;

namespace A3Client
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.WriteAllLines("started.txt", new[]
            {
                "arguments: " + string.Join(" ", args),
                "folder: " + Environment.CurrentDirectory,
                "__COMPAT_LAYER=" + Environment.GetEnvironmentVariable("__COMPAT_LAYER"),
                "WINEDLLOVERRIDES=" + Environment.GetEnvironmentVariable("WINEDLLOVERRIDES"),
            });
        }
    }
}
