/*
 * Turns a release spec file into a ReleaseSpec, then resolves it into the release's file list and
 * the bytes each file ships with. Load parses the spec line by line and resolves paths against the
 * spec's folder. Files walks Source and keeps what the include and exclude globs (built by Glob)
 * allow. It then lays the add entries over that and demands the game exe. Bytes reads one file and
 * runs its setini entries through Ini.Set. Release paths use forward slashes and compare
 * case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace A3Update;

/// <summary>What goes into a release, read from a spec file of 'key = value' lines ('#' starts a comment, a relative path is taken from the spec's folder):
///
///   source  = folder                          # where the release's files are
///   include = glob                            # a file under source is in the release if an include matches it
///   exclude = glob                            # and no exclude does
///   game    = release path                    # the game exe, which must be in the release
///   keep    = release path
///   add     = release path &lt;- file            # a file from elsewhere
///   setini  = file section key value         # an INI entry set in the bytes the client gets
///   tier    = high|ultra folder               # a texture tier
/// </summary>
public sealed class ReleaseSpec
{
    /// <summary>
    /// Source stays empty until a source line is read, and Load refuses an empty or missing folder
    /// at the end. Game is A3Client.exe when the spec has no game line.
    /// </summary>
    public string Source = "", Game = "A3Client.exe";
    public List<string> Include = new(), Exclude = new(), Keep = new();
    public List<(string release, string file)> Add = new();
    public List<(string file, string section, string key, string value)> SetIni = new();
    /// <summary>The texture tiers: "tier = high folder" -- the folder holds tier files with a BASES.sha256 beside them, which names the release files each tier file was made from.</summary>
    public List<(string tier, string dir)> Tiers = new();

    /// <summary>
    /// Reads the spec in one pass. A later source or game line overwrites an earlier one, while
    /// list keys accumulate. Any malformed line throws InvalidDataException naming the raw line.
    /// </summary>
    public static ReleaseSpec Load(string path)
    {
        var s = new ReleaseSpec();
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Accepts either slash style, then anchors a relative path at the spec's folder, e.g.
        // files\x in a spec under specs becomes the absolute specs/files/x.
        string Abs(string p)
        {
            p = p.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(dir, p));
        }
        foreach (var raw in File.ReadAllLines(path))
        {
            // Everything after the first '#' is dropped, so no value can contain '#'.
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var cut = line.IndexOf('=');
            if (cut < 0) throw new InvalidDataException("release spec: no '=' in: " + raw);
            // Keys are case-insensitive. Only the first '=' splits, so a value may itself contain
            // '='.
            var k = line.Substring(0, cut).Trim().ToLowerInvariant();
            var v = line.Substring(cut + 1).Trim();
            switch (k)
            {
                case "source": s.Source = Abs(v); break;
                case "game": s.Game = Manifest.SafePath(v); break;
                // Globs get forward slashes to match the release paths that Files builds.
                case "include": s.Include.Add(v.Replace('\\', '/')); break;
                case "exclude": s.Exclude.Add(v.Replace('\\', '/')); break;
                case "keep": s.Keep.Add(Manifest.SafePath(v)); break;
                case "add":
                    // Splits on the first '<-' only, e.g. 'bin/x.dll <- ../extra/x.dll' gives
                    // release path bin/x.dll and the extra file made absolute.
                    var mm = v.Split(new[] { "<-" }, 2, StringSplitOptions.None);
                    if (mm.Length != 2) throw new InvalidDataException("release spec: add = <release path> <- <file>: " + raw);
                    s.Add.Add((Manifest.SafePath(mm[0].Trim()), Abs(mm[1].Trim())));
                    break;
                case "setini":
                    // At most four parts, so the value keeps its inner spaces: 'game.ini Video
                    // Mode full screen' sets Mode in [Video] to 'full screen'.
                    var mp = v.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                    if (mp.Length != 4) throw new InvalidDataException("release spec: setini = <file> <section> <key> <value>: " + raw);
                    s.SetIni.Add((Manifest.SafePath(mp[0]), mp[1], mp[2], mp[3]));
                    break;
                case "tier":
                    var mt = v.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // The tier name must sit in Manifest.Tiers at an index above 0. The list's
                    // first entry is refused here, and so is an unknown name, which gives -1.
                    if (mt.Length != 2 || Array.IndexOf(Manifest.Tiers, mt[0].ToLowerInvariant()) <= 0) throw new InvalidDataException("release spec: tier = high|ultra <folder>: " + raw);
                    if (!Directory.Exists(Abs(mt[1].Trim()))) throw new InvalidDataException("release spec: tier folder not found: " + raw);
                    s.Tiers.Add((mt[0].ToLowerInvariant(), Abs(mt[1].Trim())));
                    break;
                default: throw new InvalidDataException("release spec: unknown key " + k);
            }
        }
        // Checked after all lines, so the source line may come anywhere in the spec.
        if (s.Source.Length == 0 || !Directory.Exists(s.Source)) throw new InvalidDataException("release spec: source folder not found: " + s.Source);
        return s;
    }

    /// <summary>A glob: '*' is a file name part, '**' is any number of folders. Case-insensitive (the client folder is).</summary>
    public static System.Text.RegularExpressions.Regex Glob(string g)
    {
        var sb = new StringBuilder("^");
        for (int i = 0; i < g.Length; i++)
        {
            var c = g[i];
            if (c == '*' && i + 1 < g.Length && g[i + 1] == '*') { sb.Append(i + 2 < g.Length && g[i + 2] == '/' ? "(?:.*/)?" : ".*"); i += i + 2 < g.Length && g[i + 2] == '/' ? 2 : 1; }
            else if (c == '*') sb.Append("[^/]*");
            else if (c == '?') sb.Append("[^/]");
            else sb.Append(System.Text.RegularExpressions.Regex.Escape(c.ToString()));
        }
        // Anchored at both ends, so a glob must match the whole release path.
        return new System.Text.RegularExpressions.Regex(sb.Append('$').ToString(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>The release's files: release path -> source path. An added file replaces a source file of the same release path.</summary>
    public SortedDictionary<string, string> Files()
    {
        // With no include lines no source file is taken, and only add entries reach the map.
        var inc = Include.Select(Glob).ToList();
        var exc = Exclude.Select(Glob).ToList();
        var map = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var full in Directory.EnumerateFiles(Source, "*", SearchOption.AllDirectories))
        {
            // The path under Source with forward slashes, e.g. Source\bin\a.dll gives bin/a.dll.
            var rel = full.Substring(Source.Length).TrimStart('\\', '/').Replace('\\', '/');
            if (inc.Any(r => r.IsMatch(rel)) && !exc.Any(r => r.IsMatch(rel))) map[rel] = full;
        }
        foreach (var (r, f) in Add)
        {
            if (!File.Exists(f)) throw new FileNotFoundException("release spec: add: file not found", f);
            // Applied after the scan, so an added file overwrites a scanned one of the same
            // release path. Through the case-insensitive keys, BIN/a.dll and bin/a.dll are one
            // entry.
            map[r] = f;
        }
        if (!map.ContainsKey(Game)) throw new InvalidDataException("release spec: the game exe " + Game + " is not in the release");
        return map;
    }

    /// <summary>The bytes the client gets: the file as it is, with the spec's setini entries for it applied.</summary>
    public byte[] Bytes(string rel, string from)
    {
        var b = File.ReadAllBytes(from);
        // Entries apply when their file equals this release path, ignoring case. With none, the
        // file's bytes come back untouched.
        var sets = SetIni.Where(x => string.Equals(x.file, rel, StringComparison.OrdinalIgnoreCase)).ToList();
        return sets.Count == 0 ? b : Ini.Set(b, sets.Select(x => (x.section, x.key, x.value)));
    }
}

/// <summary>An INI file, edited in place as Latin-1 text: 'Name=Value' in section [Section]
/// (the value is written as is). A missing section is added at the end, a missing key at the end of its section.</summary>
public static class Ini
{
    /// <summary>
    /// Sets are applied in order to one line list, so a later set of the same key wins. Latin-1
    /// maps each byte to one char and back, so lines not edited return byte for byte.
    /// </summary>
    public static byte[] Set(byte[] data, IEnumerable<(string section, string key, string value)> sets)
    {
        var cp = Encoding.GetEncoding(28591);
        var text = cp.GetString(data);
        // Any CRLF in the input makes every line end in CRLF on output, otherwise LF.
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        foreach (var (sec, k, v) in sets)
        {
            // Header lines match ignoring case and surrounding spaces. The first matching header
            // is the one edited.
            int at = lines.FindIndex(l => string.Equals(l.Trim(), "[" + sec + "]", StringComparison.OrdinalIgnoreCase));
            // A new section goes after every existing line, including the empty last line a
            // trailing newline leaves.
            if (at < 0) { lines.Add("[" + sec + "]"); lines.Add(k + "=" + v); continue; }
            // The section runs to the next line starting with '[' (after spaces) or to the end of
            // the file.
            int end = lines.FindIndex(at + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0) end = lines.Count;
            int hit = -1;
            for (int i = at + 1; i < end; i++)
            {
                var l = lines[i];
                int e = l.IndexOf('=');
                // e > 0 skips lines with no '=' or starting with one. The name matches ignoring
                // case and spaces, and the first match is replaced.
                if (e > 0 && string.Equals(l.Substring(0, e).Trim(), k, StringComparison.OrdinalIgnoreCase)) { hit = i; break; }
            }
            // A new key goes just before the next header, so blank lines at the section's end come
            // before it.
            if (hit >= 0) lines[hit] = k + "=" + v; else lines.Insert(end, k + "=" + v);
        }
        return cp.GetBytes(string.Join(nl, lines));
    }
}

public sealed class AccessDeniedException : Exception
{
    /// <summary>
    /// Adds nothing to Exception but its message.
    /// </summary>
    public AccessDeniedException(string m) : base(m) { }
}
