/*
 * Defines the release format shared by the launcher and its update site: site-relative paths, the
 * text manifest with optional per-tier replacement files, SHA-256 hashing, RSA key text and
 * signatures, and the news list. A manifest is written with ToText and read back with Parse, which
 * sends every path through SafePath. ForTier then narrows a parsed manifest to what one quality
 * tier downloads, and each ManifestFile finds its object through Layout.Object. Hash produces the
 * same lowercase hex that Parse normalises to, and Signing signs or verifies raw bytes using keys
 * stored as single text lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace A3Update
{
    // The release is a tree on the site:
    //
    //   client/manifest.txt            what one update is          (text, sectioned)
    //   client/manifest.sig            RSA/SHA-256 of the manifest bytes
    //   client/news.txt, client/news.sig
    //   client/TorsaVio-Launcher.zip    the launcher's zip
    //   o-{h1}/{sha256}.gz             every content file, identified by its SHA-256
    //
    //   _versions                      published manifests, history
    //   _releases.log                  who published what, when
    //
    // Content objects are addressed by hash, so a file shared by two releases
    // uploads and verifies once.
    public static class Layout
    {
        public const string Manifest = "client/manifest.txt";
        public const string ManifestSig = "client/manifest.sig";
        public const string News = "client/news.txt";
        public const string NewsSig = "client/news.sig";
        public const string Versions = "_versions";
        public const string Log = "_releases.log";
        public const string LauncherZip = "client/TorsaVio-Launcher.zip";

        // Objects are spread over folders by the first hex digit of the hash.
        public static string Object(string sha256) => string.Format("o-{0}/{1}.gz", sha256[0], sha256);
    }

    // MANIFEST — what one update is: the files to download (by hash), INI
    // lines to edit, names to delete, and names to leave alone (`keep`).
    public sealed class ManifestFile
    {
        public string Path;
        public string Sha256;
        public long Size;
        public long PackedSize;
        /// <summary>
        /// Derived from Sha256 on every read, so a hash starting "3f" maps to "o-3/3f….gz". Sha256
        /// must be non-empty before this is read.
        /// </summary>
        public string ObjectPath { get { return Layout.Object(Sha256); } }
    }

    public sealed class Manifest
    {
        /// <summary>
        /// Parse requires this exact text as the first line, and ToText writes it first.
        /// </summary>
        public const string Magic = "A3MANIFEST 1";

        // Tier tags a "tier" line may name, in the order we offer them.
        public static readonly string[] Tiers = { "standard", "high", "ultra" };

        // The tier this machine should get, from what its video adapter
        // reports and how much RAM it has.  Conservative on purpose:
        // integrated adapters and cards with less than 2 GB stay at
        // standard; an Ultra answer needs both generous video memory and
        // enough system RAM to feed it.
        public static string RecommendTier(string card, bool integrated,
                                           ulong videoMemory, ulong systemMemory = 0)
        {
            // 2UL << 30 is 2 GiB and GENEROUS is 6 GiB. An 8 GiB discrete card with 4 GiB of RAM
            // passes both standard checks but fails the RAM half of the ultra test, so it gets
            // "high". With systemMemory 0, which is treated as unknown, the same card gets
            // "ultra".
            const ulong GENEROUS = 6UL << 30;
            if (string.IsNullOrEmpty(card) || integrated || videoMemory < (2UL << 30))
                return "standard";
            if (systemMemory > 0 && systemMemory < (3UL << 30))
                return "standard";
            return videoMemory >= GENEROUS && (systemMemory == 0 || systemMemory >= GENEROUS)
                ? "ultra" : "high";
        }

        public string Version = "";          // "ms.ns", e.g. "7.59"
        public string Game = "A3Client.exe";
        public string News = "";             // one-line summary for the modal
        public List<ManifestFile> Files = new List<ManifestFile>();
        public List<string> Delete = new List<string>();
        public List<string> Keep = new List<string>();       // relative to Game's folder
        /// <summary>
        /// Each tuple holds the four fields of an "ini" line in order: a SafePath-checked file, two
        /// single-word values, and then the rest of the line with any spaces.
        /// </summary>
        public List<(string, string, string, string)> IniSets = new List<(string, string, string, string)>();

        // Replacement files, optional.  A "tier" line is shaped like a "file"
        // line with the tier tag in front; only paths that are also in
        // `files` are replaced.
        public List<(string tier, ManifestFile file)> TierFiles = new List<(string tier, ManifestFile file)>();

        // The `files` an update to that tier downloads: the tier's
        // replacement for every path it names, the release's file for
        // everything else.  Ultra falls back to high; standard is the
        // release's files unchanged.
        public Manifest ForTier(string tier)
        {
            // Any tag other than "ultra" or "high", including null or an unknown string, leaves
            // accept empty. Every release file is then kept as is.
            string[] accept = tier == "ultra"  ? new[] { "ultra", "high" }
                            : tier == "high"   ? new[] { "high" }
                            : new string[0];
            // The new manifest reuses the same Delete, Keep, IniSets and TierFiles list objects,
            // so a change through either manifest shows in both. Only Files is a new list.
            Manifest m = new Manifest
            {
                Version = Version, Game = Game, News = News,
                Delete = Delete, Keep = Keep,
                IniSets = IniSets, TierFiles = TierFiles,
            };
            foreach (ManifestFile release in Files)
            {
                ManifestFile replaced = null;
                foreach (string t in accept)
                {
                    // Paths match case-insensitively and the first matching entry in TierFiles
                    // wins. For "ultra", an "ultra" entry is looked for before a "high" one. Tier
                    // entries whose path is not among Files are never used.
                    replaced = TierFiles.Where(x => x.tier == t
                                   && string.Equals(x.file.Path, release.Path, StringComparison.OrdinalIgnoreCase))
                                        .Select(x => x.file).FirstOrDefault();
                    if (replaced != null) break;
                }
                m.Files.Add(replaced ?? release);
            }
            return m;
        }

        // ---- text format ----------------------------------------------------

        public string ToText()
        {
            // Lines end with '\n' only. Files and TierFiles are sorted, while Delete, Keep and
            // IniSets keep their list order, so the same manifest content always produces the same
            // text.
            StringBuilder b = new StringBuilder();
            b.Append(Magic).Append('\n');
            b.Append("version ").Append(Version).Append('\n');
            b.Append("game ").Append(Game).Append('\n');
            // Carriage returns are dropped and each newline becomes the two characters backslash
            // and n, which keeps the news on one line. Parse turns them back into newlines.
            if (News.Length > 0) b.Append("news ").Append(News.Replace("\r", "").Replace("\n", "\\n")).Append('\n');
            foreach (string d in Delete) b.Append("delete ").Append(d).Append('\n');
            foreach (string k in Keep) b.Append("keep ").Append(k).Append('\n');
            foreach (var s in IniSets) b.Append("ini ").Append(s.Item1).Append(' ').Append(s.Item2)
                                        .Append(' ').Append(s.Item3).Append(' ').Append(s.Item4).Append('\n');
            foreach (ManifestFile f in Files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
                b.Append("file ").Append(f.Sha256).Append(' ')
                 .Append(f.Size.ToString(CultureInfo.InvariantCulture)).Append(' ')
                 .Append(f.PackedSize.ToString(CultureInfo.InvariantCulture)).Append(' ')
                 .Append(f.Path).Append('\n');
            foreach (var t in TierFiles.OrderBy(x => x.tier, StringComparer.Ordinal)
                                       .ThenBy(x => x.file.Path, StringComparer.OrdinalIgnoreCase))
                b.Append("tier ").Append(t.tier).Append(' ')
                 .Append(t.file.Sha256).Append(' ')
                 .Append(t.file.Size.ToString(CultureInfo.InvariantCulture)).Append(' ')
                 .Append(t.file.PackedSize.ToString(CultureInfo.InvariantCulture)).Append(' ')
                 .Append(t.file.Path).Append('\n');
            return b.ToString();
        }

        public static Manifest Parse(string text)
        {
            // Removing every '\r' lets CRLF text parse like LF text. The first line must then
            // equal Magic exactly.
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || lines[0] != Magic)
                throw new InvalidDataException("not a release manifest");
            Manifest m = new Manifest();
            foreach (string line in lines.Skip(1))
            {
                if (line.Length == 0) continue;
                int sp = line.IndexOf(' ');
                // The key is the text before the first space and rest is everything after it, so
                // values keep their inner spaces. A line with no space has an empty rest.
                string key = sp < 0 ? line : line.Substring(0, sp);
                string rest = sp < 0 ? "" : line.Substring(sp + 1);
                switch (key)
                {
                    // Repeated version, game or news lines overwrite each other, so the last one
                    // wins.
                    case "version": m.Version = rest; break;
                    case "game": m.Game = rest; break;
                    case "news": m.News = rest.Replace("\\n", "\n"); break;
                    case "delete": m.Delete.Add(SafePath(rest)); break;
                    case "keep": m.Keep.Add(SafePath(rest)); break;
                    case "ini":
                        // The line is split into at most four parts, the last taking the rest of
                        // the line. An ini line with fewer than four parts is dropped silently,
                        // not rejected.
                        string[] s = rest.Split(new[] { ' ' }, 4);
                        if (s.Length == 4) m.IniSets.Add((SafePath(s[0]), s[1], s[2], s[3]));
                        break;
                    case "file":
                        string[] parts = rest.Split(new[] { ' ' }, 4);
                        // The hash must be 64 characters, the length of SHA-256 hex, and it is
                        // lowercased to match Hash.Hex output and object names. The path is the
                        // remainder and may contain spaces. Non-numeric sizes make long.Parse
                        // throw.
                        if (parts.Length != 4 || parts[0].Length != 64) throw new InvalidDataException("bad file line: " + line);
                        m.Files.Add(new ManifestFile { Sha256 = parts[0].ToLowerInvariant(),
                            Size = long.Parse(parts[1], CultureInfo.InvariantCulture),
                            PackedSize = long.Parse(parts[2], CultureInfo.InvariantCulture),
                            Path = SafePath(parts[3]) });
                        break;
                    case "tier":
                        string[] tp = rest.Split(new[] { ' ' }, 5);
                        // IndexOf returns 0 for "standard" and -1 for an unknown or differently
                        // cased tag, so both are rejected. Only "high" and "ultra" pass.
                        if (tp.Length != 5 || tp[1].Length != 64 || Array.IndexOf(Tiers, tp[0]) <= 0)
                            throw new InvalidDataException("bad tier line: " + line);
                        m.TierFiles.Add((tp[0], new ManifestFile
                            { Sha256 = tp[1].ToLowerInvariant(),
                              Size = long.Parse(tp[2], CultureInfo.InvariantCulture),
                              PackedSize = long.Parse(tp[3], CultureInfo.InvariantCulture),
                              Path = SafePath(tp[4]) }));
                        break;
                        // unknown keys ignored (newer launcher, old client)
                }
            }
            return m;
        }

        // Paths in a manifest are data, not a right to write anywhere.
        public static string SafePath(string p)
        {
            p = p.Replace('\\', '/').Trim();
            if (p.Length == 0 || p.StartsWith("/") || p.Contains(":") || p.Split('/').Any(s => s == ".." || s == "." || s.Length == 0))
                throw new InvalidDataException("unsafe path in manifest: " + p);
            return p;
        }
    }

    // ---- hashes -------------------------------------------------------------

    public static class Hash
    {
        public static string Of(Stream s)
        {
            // Hashes from the stream's current position to its end. The result is 64 lowercase hex
            // characters.
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(s));
        }
        public static string OfFile(string path)
        {
            using (FileStream f = File.OpenRead(path)) return Of(f);
        }
        public static string Hex(byte[] b)
        {
            StringBuilder s = new StringBuilder(b.Length * 2);
            // "x2" gives two lowercase digits per byte, so byte 10 becomes "0a".
            foreach (byte x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }
    }

    // ---- the site's publishing key ------------------------------------------

    // The key pair signs the update manifest: files travel by hash, under the
    // manifest.  RSA PKCS#1 v1.5 with SHA-256; a key is one line of text.
    public static class Signing
    {
        /// <summary>
        /// Both lists start with Modulus and Exponent, so the first two fields of either key kind
        /// form the public key.
        /// </summary>
        private static readonly string[] Pub = { "Modulus", "Exponent" };
        private static readonly string[] Priv = { "Modulus", "Exponent", "D", "P", "Q", "DP", "DQ", "InverseQ" };

        public static (string, string) NewKeys()
        {
            using (RSA rsa = new RSACryptoServiceProvider(3072))
            {
                RSAParameters p = rsa.ExportParameters(true);
                // The returned tuple is (public key text, private key text), both written from the
                // same exported parameters.
                return (Write(p, false), Write(p, true));
            }
        }

        private static string Write(RSAParameters k, bool priv)
        {
            // The text is "A3KEY", the kind, and the base64 of each field joined by dots, as in
            // "A3KEY public <modulus>.<exponent>". Base64 never contains '.' or spaces, so Read
            // can split on both.
            return "A3KEY " + (priv ? "private " : "public ")
                 + string.Join(".", (priv ? Priv : Pub).Select(n => Convert.ToBase64String(Field(k, n))));
        }

        private static byte[] Field(RSAParameters k, string n)
        {
            switch (n)
            {
                case "Modulus": return k.Modulus;
                case "Exponent": return k.Exponent;
                case "D": return k.D;
                case "P": return k.P;
                case "Q": return k.Q;
                case "DP": return k.DP;
                case "DQ": return k.DQ;
                // Any name not matched above returns InverseQ. Only names from Pub and Priv reach
                // this switch.
                default: return k.InverseQ;
            }
        }

        internal static RSAParameters Read(string text)
        {
            string[] parts = text.Trim().Split(' ');
            if (parts.Length != 3 || parts[0] != "A3KEY") throw new InvalidDataException("not an A3 key");
            // The kind word decides which fields are used. A private key needs all eight parts,
            // while a public key uses only the first two.
            var v = parts[2].Split('.').Select(Convert.FromBase64String).ToArray();
            var p = new RSAParameters { Modulus = v[0], Exponent = v[1] };
            if (parts[1] == "private")
            {
                if (v.Length != 8) throw new InvalidDataException("bad private key");
                p.D = v[2]; p.P = v[3]; p.Q = v[4]; p.DP = v[5]; p.DQ = v[6]; p.InverseQ = v[7];
            }
            return p;
        }

        public static string Sign(byte[] data, string privateKey)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(Read(privateKey));
                // Returns the base64 text of a PKCS#1 v1.5 SHA-256 signature over the given bytes.
                // A malformed key throws here; it does not return a value.
                return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        public static bool Verify(byte[] data, string signature, string publicKey)
        {
            try
            {
                RSAParameters p = Read(publicKey);
                // Clearing the private fields means even a private key text verifies only as its
                // public half.
                p.InverseQ = p.D = p.P = p.Q = p.DP = p.DQ = null;
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(p);
                    // Whitespace around the signature is ignored. Any failure, such as bad base64
                    // or a malformed key, gives false and not an exception.
                    return rsa.VerifyData(data, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }

        public static string PublicOf(string privateKey)
        {
            // Read keeps every field, but Write with false emits only Modulus and Exponent. A
            // private key line therefore becomes the matching public one.
            return Write(Read(privateKey), false);
        }
    }

    // ---- news.txt -----------------------------------------------------------
    //
    // One line per item.  Empty lines and # comments are skipped.
    //
    //   kind | date | title | link
    //
    //   kind   news | event   ("event" is anything that needs the player's attention)
    //   date   anything you like: 2026-07-02, may-23 2026, "23 of May"
    //   title  required
    //   link   optional, https:// only
    public sealed class News
    {
        public sealed class Item
        {
            public string Kind = "news";
            public string Date = "";
            public string Title = "";
            public string Link = "";
        }

        public List<Item> Items = new List<Item>();

        public static News Parse(string text)
        {
            News n = new News();
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Fields are split on every '|' and trimmed, so a title cannot contain '|', and
                // fields after the fourth are ignored. For example, "EVENT | may-23 | Server move"
                // gives kind "event", date "may-23", title "Server move" and an empty link.
                string[] f = line.Split('|').Select(x => x.Trim()).ToArray();
                if (f.Length < 3)
                    throw new InvalidDataException("news: a line needs kind | date | title: " + raw);
                // Kind is lowercased before the check, so stored kinds are always "news" or
                // "event".
                string kind = f[0].ToLowerInvariant();
                if (kind != "news" && kind != "event")
                    throw new InvalidDataException("news: kind is news or event: " + raw);
                string link = f.Length > 3 ? f[3] : "";
                // An empty link is allowed, and the prefix test ignores case.
                if (link.Length > 0 && !link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("news: links must start with https:// : " + raw);
                if (f[2].Length == 0)
                    throw new InvalidDataException("news: no title: " + raw);
                n.Items.Add(new Item { Kind = kind, Date = f[1], Title = f[2], Link = link });
            }
            return n;
        }

        /// <summary>
        /// Matches the stored lowercase kind exactly and case-sensitively, so callers pass "news"
        /// or "event". Items come back lazily and in file order.
        /// </summary>
        public IEnumerable<Item> Of(string kind) { return Items.Where(i => i.Kind == kind); }
    }
}
