/*
 * The publish tool: one command for each task, each a call into ReleaseSpec, Publisher or Signing.
 * A refused input prints its message and exits 1; no arguments or an unknown command print the
 * usage.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using A3Update;

namespace A3Publish;

public static class Program
{
    private const string Usage =
        "A3Publish keys <public-key-file> <private-key-file>\n" +
        "A3Publish build <spec> <site> <private-key-file> [version] [news]\n" +
        "A3Publish rollback <site> <version>\n" +
        "A3Publish verify <site> <public-key-file> [deep]\n" +
        "A3Publish news <news.txt> <site> <private-key-file>";

    public static int Main(string[] args)
    {
        try
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "keys" when args.Length == 3:
                    var (pub, priv) = Signing.NewKeys();
                    File.WriteAllText(args[1], pub + "\n");
                    File.WriteAllText(args[2], priv + "\n");
                    Console.WriteLine("public key in " + args[1] + ", private key in " + args[2]);
                    return 0;
                case "build" when args.Length >= 4 && args.Length <= 6:
                    Publisher.Build(ReleaseSpec.Load(args[1]), args[2], Key(args[3]),
                        args.Length > 4 ? args[4] : null, args.Length > 5 ? args[5] : null, Console.WriteLine);
                    return 0;
                case "rollback" when args.Length == 3:
                    Publisher.Rollback(args[1], args[2]);
                    Console.WriteLine("release " + args[2] + " is the current one again");
                    return 0;
                case "verify" when args.Length == 3 || (args.Length == 4 && args[3] == "deep"):
                    var problems = Publisher.Verify(args[1], Key(args[2]), args.Length == 4);
                    foreach (var p in problems) Console.WriteLine(p);
                    if (problems.Count == 0) Console.WriteLine("the tree is consistent");
                    return problems.Count == 0 ? 0 : 1;
                case "news" when args.Length == 4:
                    Console.WriteLine(Publisher.PublishNews(args[1], args[2], Key(args[3])).Items.Count + " news items published");
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is InvalidOperationException
                                  || e is UnauthorizedAccessException || e is FormatException || e is CryptographicException)
        {
            Console.Error.WriteLine("A3Publish: " + e.Message);
            return 1;
        }
    }

    /// <summary>A key file holds its key as one line.</summary>
    private static string Key(string file) => File.ReadAllText(file).Trim();
}
