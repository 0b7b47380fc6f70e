/*
 * Turns a ReleaseSpec into a published tree under an output folder and keeps that tree afterwards.
 * Build checks the loader layout with GameLoaderProblem. It stores every release and tier file as
 * a gzip object at ManifestFile.ObjectPath, then signs the manifest, first under
 * _versions/<version>, then as client/manifest.txt and manifest.sig. Rollback copies a stored
 * version's pair back into client/, Verify rechecks the current pair and its objects, and
 * PublishNews signs news.txt on its own. Objects are shared by all versions and nothing here
 * deletes them, which Rollback and the deletion list rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace A3Update;

/// <summary>Everything the publish tool does, as functions.</summary>
public static class Publisher
{
    /// <summary>The file in a tier's folder that names the release file each tier file was made from.</summary>
    public const string TierBases = "BASES.sha256";

    /// <summary>One tier's BASES.sha256: release path -> sha256 of the release file the tier file was made from ("sha256 path" per line, '#' starts a comment).</summary>
    private static Dictionary<string, string> ReadTierBases(string tier, string dir)
    {
        // A tier folder without this file stops the whole build.
        var path = Path.Combine(dir, TierBases);
        if (!File.Exists(path)) throw new InvalidDataException("release spec: tier " + tier + ": no " + TierBases + " in its folder (what each tier file was made from)");
        var bases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            // Each line must be exactly 64 hex digits, then a path, as sha256sum writes them. A
            // leading '*', sha256sum's binary mark, is stripped from the path.
            if (parts.Length != 2 || parts[0].Length != 64 || !parts[0].All(Uri.IsHexDigit))
                throw new InvalidDataException("release spec: tier " + tier + ": " + TierBases + ": not \"<sha256> <path>\": " + raw);
            var rel = Manifest.SafePath(parts[1].Trim().TrimStart('*'));
            // Paths compare ignoring case, so one file listed twice in different case is refused.
            if (bases.ContainsKey(rel)) throw new InvalidDataException("release spec: tier " + tier + ": " + TierBases + ": " + rel + " twice");
            bases[rel] = parts[0];
        }
        return bases;
    }

    /// <summary>What is wrong with a release's game loader, or null: a game exe that names a3hd.dll wants the add-on as bin\a3hd.dll (built to load bin\dxvk_d3d8.dll) and never as D3D8.dll; one that names d3d8.dll needs the release's D3D8.dll to be such an a3hd build.</summary>
    public static string? GameLoaderProblem(byte[] exe, byte[]? d3d8, byte[]? binA3hd = null)
    {
        // Each probe ends in NUL, so the name must end there: 'a3hd.dll.bak' does not match. The
        // byte search is case-sensitive.
        var a3hd = Has(exe, "a3hd.dll\0");
        var loadsD3d8 = Has(exe, "d3d8.dll\0");
        // An exe naming a3hd.dll never reaches the d3d8.dll checks below. A release without
        // bin\a3hd.dll passes here; only one present but wrong is refused.
        if (a3hd)
        {
            if (d3d8 is not null && Has(d3d8, "A3CashList\0"))
                return "the release's D3D8.dll is a3hd: our add-on ships only as bin\\a3hd.dll, never under a DirectX name (owner 2026-12-12)";
            if (binA3hd is null) return null;
            if (!Has(binA3hd, "A3CashList\0")) return "the release's bin\\a3hd.dll is not a3hd";
            if (!Has(binA3hd, "bin\\dxvk_d3d8.dll\0")) return "the release's bin\\a3hd.dll is from before 1.7.0 (it looks for DXVK as the D3D8.dll beside the game, which this layout does not have)";
            return null;
        }
        // An exe naming neither DLL has no loader rule.
        if (!loadsD3d8) return null;
        // Checked in order: D3D8.dll must exist, carry the A3CashList marker and reference
        // bin\dxvk_d3d8.dll. The first failure is the one reported.
        if (d3d8 is null) return "the game exe loads d3d8.dll, but the release has no D3D8.dll beside it (a3hd would never run)";
        if (!Has(d3d8, "A3CashList\0")) return "the game exe loads d3d8.dll and the release's D3D8.dll is not a3hd (DXVK's? the game would run without a3hd)";
        if (!Has(d3d8, "bin\\dxvk_d3d8.dll\0")) return "the release's D3D8.dll is an a3hd from before the pure exe (it would load itself as its own Direct3D): build it from a3hd with fix/clean-game-file";
        return null;
    }

    /// <summary>
    /// Tries every start offset and compares the ASCII bytes one by one.
    /// </summary>
    internal static bool Has(byte[] b, string ascii)
    {
        var n = Encoding.ASCII.GetBytes(ascii);
        for (int i = 0; i + n.Length <= b.Length; i++)
        {
            int j = 0;
            for (; j < n.Length && b[i + j] == n[j]; j++) { }
            if (j == n.Length) return true;
        }
        return false;
    }

    /// <summary>
    /// Filled by Build: Files and Bytes count release files, NewObjects and NewPacked only objects
    /// this run wrote, TierFiles the tier files.
    /// </summary>
    public sealed class Result { public Manifest Manifest = null!; public int Files, NewObjects, TierFiles; public long Bytes, NewPacked; }

    /// <summary>Build a release: store every file as a gzip object named by its hash (existing objects are reused), write the manifest and its signature.</summary>
    public static Result Build(ReleaseSpec spec, string outDir, string privateKey, string? version, string? news, Action<string>? log)
    {
        var files = spec.Files();
        // Runs on the bytes the client gets, with setini applied, before anything is written, so a
        // refused release leaves the output folder untouched. Lookups ignore case through Files'
        // comparer.
        var d3d8 = files.TryGetValue("D3D8.dll", out var d3d8From) ? spec.Bytes("D3D8.dll", d3d8From) : null;
        var binA3hd = files.TryGetValue("bin/a3hd.dll", out var binA3hdFrom) ? spec.Bytes("bin/a3hd.dll", binA3hdFrom) : null;
        var loader = GameLoaderProblem(spec.Bytes(spec.Game, files[spec.Game]), d3d8, binA3hd);
        if (loader is not null) throw new InvalidDataException("release: " + loader);
        Directory.CreateDirectory(Path.Combine(outDir, "client"));
        Manifest? prior = null;
        var priorPath = Path.Combine(outDir, "client", "manifest.txt");
        // The current manifest gives the fallback News and the paths to retire.
        if (File.Exists(priorPath)) prior = Manifest.Parse(File.ReadAllText(priorPath, Encoding.UTF8));
        if (string.IsNullOrEmpty(version)) version = NextVersion(outDir);
        // A published version folder is never overwritten.
        if (Directory.Exists(Path.Combine(outDir, Layout.Versions, version))) throw new InvalidOperationException("release " + version + " exists already");
        // News falls back to the previous manifest's, then to empty.
        var m = new Manifest { Version = version, Game = spec.Game, News = news ?? prior?.News ?? "" };
        m.IniSets.AddRange(spec.SetIni);
        m.Keep.AddRange(spec.Keep);

        var result = new Result { Manifest = m };
        // Objects are named by content, so a file any earlier release stored is reused and not
        // counted as new. PackedSize is read in both cases. Writing .tmp and then moving means an
        // interrupted write leaves only the .tmp, never a partial object at dest.
        ManifestFile Store(string rel, byte[] data)
        {
            var mf = new ManifestFile { Path = rel, Sha256 = Hash.Of(new MemoryStream(data)), Size = data.Length };
            var dest = Path.Combine(outDir, mf.ObjectPath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(dest))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                var tmp = dest + ".tmp";
                using (var o = File.Create(tmp))
                using (var gz = new GZipStream(o, CompressionLevel.Optimal))
                    gz.Write(data, 0, data.Length);
                File.Move(tmp, dest);
                result.NewObjects++;
                result.NewPacked += new FileInfo(dest).Length;
            }
            mf.PackedSize = new FileInfo(dest).Length;
            return mf;
        }
        // Bytes applies setini, so the stored object and its hash are those of the edited file.
        foreach (var f in spec.Files())
        {
            var mf = Store(f.Key, spec.Bytes(f.Key, f.Value));
            m.Files.Add(mf);
            result.Files++;
            result.Bytes += mf.Size;
        }
        // Built from the release files only, before tiers are added, so tier files never count as
        // present or deleted.
        var now = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var byPath = m.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var (tier, tdir) in spec.Tiers)
        {
            var bases = ReadTierBases(tier, tdir);
            foreach (var f in Directory.EnumerateFiles(tdir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // A tier file's path under its folder must be a release path. BASES.sha256 at the
                // folder root is skipped.
                var rel0 = f.Substring(tdir.Length).TrimStart('\\', '/').Replace('\\', '/');
                if (string.Equals(rel0, TierBases, StringComparison.OrdinalIgnoreCase)) continue;
                var rel = Manifest.SafePath(rel0);
                if (!now.Contains(rel)) throw new InvalidDataException("release spec: tier " + tier + ": " + rel + " is not a file of this release");
                var basem = byPath[rel];
                rel = basem.Path; // the release list's own spelling
                if (!bases.TryGetValue(rel, out var baseHash)) throw new InvalidDataException("release spec: tier " + tier + ": " + rel + " has no line in " + TierBases + " (the release file it was made from)");
                // a tier file must have been made from this release's copy of its file
                if (!string.Equals(baseHash, basem.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("release spec: tier " + tier + ": " + rel + " was made from another copy (" + baseHash.Substring(0, 12) + ") than this release's (" + basem.Sha256.Substring(0, 12) + "): make the tier again from this release");
                // Stored under the release file's path but hashed over the tier bytes. It goes
                // into TierFiles, not Files.
                m.TierFiles.Add((tier, Store(rel, File.ReadAllBytes(f))));
                result.TierFiles++;
            }
        }
        // deletions: whatever the previous manifest had or deleted that this one does not have
        if (prior is not null)
        {
            // Example: the previous release had a.dll and b.dll and deleted c.dll, and this one
            // has a.dll and c.dll, so Delete gets only b.dll. A path stays in Delete from release
            // to release until it ships again.
            m.Delete.AddRange(prior.Files.Select(f => f.Path).Where(p => !now.Contains(p))
                .Concat(prior.Delete.Where(p => !now.Contains(p))).Distinct(StringComparer.OrdinalIgnoreCase));
        }
        var bytes = Encoding.UTF8.GetBytes(m.ToText());
        // Checked against the key's own public half before any file is written, so a bad key
        // publishes nothing.
        var sig = Signing.Sign(bytes, privateKey);
        if (!Signing.Verify(bytes, sig, Signing.PublicOf(privateKey))) throw new InvalidOperationException("signature check failed");

        var verDir = Path.Combine(outDir, Layout.Versions, version);
        Directory.CreateDirectory(verDir);
        // The version copy is written first; Rollback later restores from it.
        File.WriteAllBytes(Path.Combine(verDir, "manifest.txt"), bytes);
        File.WriteAllText(Path.Combine(verDir, "manifest.sig"), sig);
        // the current pair last: both halves are written beside the old ones first, then moved in
        File.WriteAllText(priorPath + ".sig.tmp", sig);
        File.WriteAllBytes(priorPath + ".tmp", bytes);
        Replace(priorPath + ".tmp", priorPath);
        Replace(priorPath + ".sig.tmp", Path.Combine(outDir, "client", "manifest.sig"));

        // Sizes are bytes / 1048576, e.g. 5242880 new packed bytes log as 5.0 MB.
        File.AppendAllText(Path.Combine(outDir, Layout.Log), $"{DateTime.Now:yyyy-MM-dd HH:mm}\t{version}\t{result.Files} files\t{result.NewObjects} new objects ({result.NewPacked / 1048576.0:0.0} MB to upload)\n");
        log?.Invoke($"release {version}: {result.Files} files ({result.Bytes / 1048576.0:0.0} MB), {result.NewObjects} new objects ({result.NewPacked / 1048576.0:0.0} MB packed), {m.Delete.Count} files retired" + (result.TierFiles > 0 ? $", {result.TierFiles} texture-tier files ({string.Join(", ", m.TierFiles.GroupBy(x => x.tier).Select(g => g.Key + " " + g.Count()))})" : ""));
        return result;
    }

    /// <summary>Put an old release's manifest back as the current one (the previous release's objects are still here, nothing is deleted).</summary>
    public static void Rollback(string outDir, string version)
    {
        // A version counts as existing when its manifest.txt is there.
        var vd = Path.Combine(outDir, Layout.Versions, version);
        if (!File.Exists(Path.Combine(vd, "manifest.txt"))) throw new FileNotFoundException("no such release: " + version);
        var m = Manifest.Parse(File.ReadAllText(Path.Combine(vd, "manifest.txt"), Encoding.UTF8));
        // refuse before touching anything: the manifest must not name a file its objects are gone for
        var missing = m.Files.Concat(m.TierFiles.Select(x => x.file)).Where(f => !File.Exists(Path.Combine(outDir, f.ObjectPath))).ToList();
        if (missing.Count > 0) throw new InvalidOperationException($"release {version} is missing {missing.Count} objects (e.g. {missing[0].Path})");
        // Only the current pair is replaced and no version folder is made. The next Build's prior
        // is therefore this rolled-back manifest.
        File.Copy(Path.Combine(vd, "manifest.txt"), Path.Combine(outDir, "client", "manifest.txt"), true);
        File.Copy(Path.Combine(vd, "manifest.sig"), Path.Combine(outDir, "client", "manifest.sig"), true);
        File.AppendAllText(Path.Combine(outDir, Layout.Log), $"{DateTime.Now:yyyy-MM-dd HH:mm}\t{version}\trolled back to\n");
    }

    /// <summary>Check a public tree: the signature, that every object the manifest names is there and, when deep, that it unpacks to its sha256. Returns the problems (empty = consistent).</summary>
    public static List<string> Verify(string outDir, string publicKey, bool deep)
    {
        var problems = new List<string>();
        var mtxt = Path.Combine(outDir, "client", "manifest.txt");
        var msig = Path.Combine(outDir, "client", "manifest.sig");
        // The signature covers the exact file bytes and is checked before parsing. A mismatch is
        // reported, and the object checks still run.
        var bytes = File.ReadAllBytes(mtxt);
        if (!Signing.Verify(bytes, File.ReadAllText(msig), publicKey)) problems.Add("manifest.sig does not match manifest.txt with this public key");
        var m = Manifest.Parse(Encoding.UTF8.GetString(bytes));
        foreach (var f in m.Files.Concat(m.TierFiles.Select(x => x.file)))
        {
            var obj = Path.Combine(outDir, f.ObjectPath);
            if (!File.Exists(obj)) problems.Add("missing object for " + f.Path);
            else if (deep)
            {
                // Deep mode streams each object through gzip and compares the hash with the
                // manifest's. Without deep, only existence is checked.
                using var gz = new GZipStream(File.OpenRead(obj), CompressionMode.Decompress);
                if (Hash.Of(gz) != f.Sha256) problems.Add("object does not unpack to its hash: " + f.Path);
            }
        }
        return problems;
    }

    public static string NextVersion(string outDir)
    {
        // Versions are the local date as yyyy.MM.dd plus a counter. With day.1 and day.3 present
        // the next is day.4, and folders whose suffix isn't a number are ignored.
        var day = DateTime.Now.ToString("yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture);
        var vdir = Path.Combine(outDir, Layout.Versions);
        int n = 1;
        if (Directory.Exists(vdir))
            foreach (var x in Directory.GetDirectories(vdir).Select(Path.GetFileName).Where(x => x!.StartsWith(day + ".")))
                if (int.TryParse(x!.Substring(day.Length + 1), out var k) && k >= n) n = k + 1;
        return day + "." + n;
    }

    /// <summary>The launcher's news.txt: copied to client/ and signed on its own -- the manifest does not cover it.</summary>
    public static News PublishNews(string newsFile, string outDir, string privateKey)
    {
        // Parsed before anything is written. The exact file bytes are copied and signed, so
        // news.sig covers them byte for byte.
        var bytes = File.ReadAllBytes(newsFile);
        var n = News.Parse(Encoding.UTF8.GetString(bytes));
        Directory.CreateDirectory(Path.Combine(outDir, "client"));
        File.WriteAllBytes(Path.Combine(outDir, Layout.News), bytes);
        File.WriteAllText(Path.Combine(outDir, Layout.NewsSig), Signing.Sign(bytes, privateKey));
        return n;
    }

    /// <summary>Move a file written beside dest into its place: the old one is deleted first, since the move does not replace.</summary>
    private static void Replace(string tmp, string dest)
    {
        // When dest is absent the move happens directly.
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(tmp, dest);
    }
}
