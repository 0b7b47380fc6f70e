/*
 * Collects the game's recent bug-report text files, scrubs them and posts each one to the
 * launcher's server as a separate HTTP request. Pending yields the files, Clean takes a report's
 * raw bytes and returns the scrubbed and size-capped bytes, and Send posts those bytes with the
 * key and version headers. Label sanitises the version strings before they become headers. The
 * only shared state is constants and the latin1 encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace A3Update
{
    // CrashReports — the bug reports the game leaves in BugReport/*.txt.
    //
    // Pending() finds reports the launcher hasn't sent; Send() delivers one,
    // cleaned by Clean(): lines that could identify the player (user name,
    // computer name) are dropped.
    public static class CrashReports
    {
        // How many we attach to one start.  A crash loop doesn't get to flood
        // the server.
        public const int MaxPerStart = 3;

        // Reports the launcher hasn't sent yet, newest first.  A 0-byte file is
        // skipped — looking again later picks it up.
        public static List<FileInfo> Pending(string gameDir, long handledUtcTicks)
        {
            DirectoryInfo dir = new DirectoryInfo(Path.Combine(gameDir, "BugReport"));
            if (!dir.Exists)
                return new List<FileInfo>();
            // handledUtcTicks is compared with each file's last-write time in UTC ticks, so only
            // files changed after that mark count, and 0 selects every non-empty report. Sorting
            // before Take keeps the newest ones: five pending reports yield only the latest three.
            return dir.GetFiles("*.txt")
                      .Where(f => f.LastWriteTimeUtc.Ticks > handledUtcTicks && f.Length > 0)
                      .OrderByDescending(f => f.LastWriteTimeUtc)
                      .Take(MaxPerStart)
                      .ToList();
        }

        // Bytes are latin1 throughout: every byte maps to one char and back,
        // so nothing is lost.
        private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding(28591);

        // Drop the identifying lines; clip to MaxBytes keeping the start.
        public static byte[] Clean(byte[] raw)
        {
            // Splitting on '\n' leaves any '\r' at each line end, so CRLF reports rejoin with
            // their own endings. IsPrivate still matches because it only tests the start of a
            // line.
            IEnumerable<string> keep = Latin1.GetString(raw).Split('\n').Where(l => !IsPrivate(l));
            string text = string.Join("\n", keep);
            byte[] b = Latin1.GetBytes(text);
            if (b.Length <= MaxBytes)
                return b;
            // Over the limit, the result is exactly MaxBytes long: the first MaxBytes minus the
            // note's length bytes of the cleaned text, then the note. With MaxBytes 65536 the note
            // reads "[cut to 64 KB]".
            byte[] note = Latin1.GetBytes("\r\n[cut to " + (MaxBytes / 1024) + " KB]\r\n");
            byte[] cut = new byte[MaxBytes];
            Array.Copy(b, cut, MaxBytes - note.Length);
            Array.Copy(note, 0, cut, MaxBytes - note.Length, note.Length);
            return cut;
        }

        public const int MaxBytes = 64 * 1024;

        private static bool IsPrivate(string line)
        {
            // Leading whitespace is ignored and the match is case-insensitive, so "  # user: x" is
            // dropped. Nothing after the prefix is inspected, so a line starting "# Username" is
            // dropped as well.
            string t = line.TrimStart();
            // "# User ..." / "# Computer ..." header lines name the player.
            return t.StartsWith("# User", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("# Computer", StringComparison.OrdinalIgnoreCase);
        }

        // Posts the cleaned report; true when the server stored it.
        public static async Task<bool> Send(HttpClient http, string server, string key,
                                            byte[] cleaned, string launcherVersion,
                                            string clientVersion, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, server.TrimEnd('/') + "/crash"))
            {
                // TryAddWithoutValidation adds the headers without the library's format checks.
                // The version values pass through Label first, so only letters, digits, '.', '-'
                // and '_' reach those headers.
                req.Headers.TryAddWithoutValidation("X-A3-Key", key);
                req.Headers.TryAddWithoutValidation("X-A3-Launcher", Label(launcherVersion));
                req.Headers.TryAddWithoutValidation("X-A3-Client", Label(clientVersion));
                req.Content = new ByteArrayContent(cleaned);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                // Any non-2xx status gives false. Network failures and cancellation through ct
                // surface as exceptions, not as false.
                using (HttpResponseMessage resp = await http.SendAsync(req, ct).ConfigureAwait(false))
                    return resp.IsSuccessStatusCode;
            }
        }

        // Keeps only ASCII letters and digits, '.', '-' and '_', at most 40 of them.
        public static string Label(string v)
        {
            // Null becomes an empty string. For example, "v1.2 (beta)" gives "v1.2beta".
            return new string((v ?? "").Where(c => (char.IsLetterOrDigit(c) && c < 128) || c == '.' || c == '-' || c == '_')
                                        .Take(40).ToArray());
        }
    }
}
