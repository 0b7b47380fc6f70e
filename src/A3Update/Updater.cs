/*
 * Brings a client folder to a published release. Check reads the signed manifest and CheckNews the
 * signed news from a source; Plan finds the files the folder lacks, Apply fetches them as gzip
 * objects by hash, checks each before it replaces a file, deletes retired files and records the
 * release it finished in bin/manifest.txt, which the next quick Plan trusts. ApplyIni sets the
 * manifest's ini lines before the game starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace A3Update
{
    // Where Apply is: file Index of Count, sizes in packed bytes.
    public sealed class Progress
    {
        public int Index, Count;
        public string File;
        public long FileDone, FileSize, Done, Total;
    }

    public sealed class Updater
    {
        private readonly string _dir, _publicKey;
        private readonly ISource _src;
        public Action<string> Log = s => { };
        // Release paths that are left alone once present: files the game changes after install.
        public List<string> KeepIfPresent = new List<string>();

        public Updater(string dir, ISource source, string publicKey)
        {
            _dir = dir;
            _src = source;
            _publicKey = publicKey;
        }

        // The manifest of the last release this folder finished.
        private string RecordFile => Path.Combine(ClientLayout.BinDir(_dir), "manifest.txt");

        private string Local(string rel) => Path.Combine(_dir, rel.Replace('/', Path.DirectorySeparatorChar));

        private async Task<byte[]> Read(string path, CancellationToken ct)
        {
            using (Stream s = await _src.Open(path, ct).ConfigureAwait(false))
            using (var m = new MemoryStream())
            {
                await s.CopyToAsync(m, 81920, ct).ConfigureAwait(false);
                return m.ToArray();
            }
        }

        public async Task<Manifest> Check(CancellationToken ct)
        {
            byte[] text = await Read(Layout.Manifest, ct).ConfigureAwait(false);
            byte[] sig = await Read(Layout.ManifestSig, ct).ConfigureAwait(false);
            if (!Signing.Verify(text, Encoding.ASCII.GetString(sig), _publicKey))
                throw new InvalidDataException("The update's manifest is not signed with this launcher's key - nothing was downloaded.");
            return Manifest.Parse(Encoding.UTF8.GetString(text));
        }

        // No news file is no news; news whose signature fails is not shown.
        public async Task<News> CheckNews(CancellationToken ct)
        {
            byte[] text;
            try { text = await Read(Layout.News, ct).ConfigureAwait(false); }
            catch (FileNotFoundException) { return new News(); }
            string sig;
            try { sig = Encoding.ASCII.GetString(await Read(Layout.NewsSig, ct).ConfigureAwait(false)); }
            catch (FileNotFoundException) { sig = ""; }
            if (!Signing.Verify(text, sig, _publicKey))
            {
                Log("news: the signature does not match, not shown");
                return new News();
            }
            return News.Parse(Encoding.UTF8.GetString(text));
        }

        // The files to download. Full hashes every present file; quick trusts the record of the
        // last finished release and the file's size.
        public List<ManifestFile> Plan(Manifest m, bool full, Action<int, int> progress, CancellationToken ct)
        {
            Dictionary<string, string> finished = Recorded();
            var need = new List<ManifestFile>();
            for (int i = 0; i < m.Files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ManifestFile f = m.Files[i];
                var local = new FileInfo(Local(f.Path));
                if (!local.Exists) need.Add(f);
                else if (!Kept(m, f.Path)
                         && (full ? Hash.OfFile(local.FullName) != f.Sha256
                                  : local.Length != f.Size || !(finished.TryGetValue(f.Path, out string h) && h == f.Sha256)))
                    need.Add(f);
                progress?.Invoke(i + 1, m.Files.Count);
            }
            return need;
        }

        private bool Kept(Manifest m, string rel) =>
            KeepIfPresent.Concat(m.Keep).Any(k => string.Equals(k, rel, StringComparison.OrdinalIgnoreCase));

        // Release path -> sha256 in the record; no record, or a damaged one, names nothing.
        private Dictionary<string, string> Recorded()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try { foreach (ManifestFile f in Manifest.Parse(File.ReadAllText(RecordFile, Encoding.UTF8)).Files) d[f.Path] = f.Sha256; }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is FormatException) { }
            return d;
        }

        // Downloads what Plan found, then retires the manifest's deleted files and writes the
        // record. True when A3Launcher.exe itself was replaced (the old one is A3Launcher.exe.old).
        public bool Apply(Manifest m, List<ManifestFile> need, IProgress<Progress> progress, CancellationToken ct)
        {
            long total = need.Sum(f => f.PackedSize), done = 0;
            bool self = false;
            byte[] buf = new byte[81920];
            for (int i = 0; i < need.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ManifestFile f = need[i];
                long fileDone = 0;
                void Report() => progress?.Report(new Progress { Index = i + 1, Count = need.Count, File = f.Path,
                    FileDone = fileDone, FileSize = f.PackedSize, Done = done, Total = total });
                Report();
                string target = Local(f.Path), packed = target + ".gz.part", part = target + ".part";
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                try
                {
                    using (Stream src = _src.Open(f.ObjectPath, ct).GetAwaiter().GetResult())
                    using (FileStream o = File.Create(packed))
                    {
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            o.Write(buf, 0, n);
                            fileDone += n;
                            done += n;
                            ct.ThrowIfCancellationRequested();
                            Report();
                        }
                    }
                    using (var gz = new GZipStream(File.OpenRead(packed), CompressionMode.Decompress))
                    using (FileStream o = File.Create(part))
                        gz.CopyTo(o);
                    if (Hash.OfFile(part) != f.Sha256)
                        throw new InvalidDataException("The download of " + f.Path + " is damaged (its SHA-256 does not match).");
                    if (File.Exists(target))
                    {
                        if (string.Equals(f.Path, "A3Launcher.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            // A running exe can be renamed but not overwritten; CleanOld deletes it later.
                            if (File.Exists(target + ".old")) File.Delete(target + ".old");
                            File.Move(target, target + ".old");
                            self = true;
                        }
                        else
                        {
                            File.SetAttributes(target, FileAttributes.Normal);
                            File.Delete(target);
                        }
                    }
                    File.Move(part, target);
                }
                finally
                {
                    File.Delete(packed);
                    File.Delete(part);
                }
            }
            foreach (string d in m.Delete)
            {
                if (Kept(m, d) || !File.Exists(Local(d))) continue;
                File.Delete(Local(d));
                Log("deleted " + d);
            }
            Directory.CreateDirectory(ClientLayout.BinDir(_dir));
            File.WriteAllText(RecordFile, m.ToText(), new UTF8Encoding(false));
            return self;
        }

        // The manifest's "ini" lines, each file written only when its bytes change.
        public void ApplyIni(Manifest m)
        {
            foreach (var g in m.IniSets.GroupBy(s => s.Item1, StringComparer.OrdinalIgnoreCase))
            {
                string file = Local(g.Key);
                byte[] old = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                byte[] now = Ini.Set(old, g.Select(s => (s.Item2, s.Item3, s.Item4)));
                if (!now.SequenceEqual(old)) File.WriteAllBytes(file, now);
            }
        }

        // The *.old files a self-update left behind; what cannot be deleted yet stays.
        public static void CleanOld(string dir)
        {
            try
            {
                foreach (string f in Directory.GetFiles(dir, "*.old"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }
    }
}
