// The release format and the publish tool's functions: Publisher, ReleaseSpec, Manifest, Signing,
// News, Ini and CrashReports.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using A3Update;
using Xunit;

namespace A3Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// Four source files; old.bak is there for specs that exclude *.bak, and extra changes
        /// data/a.txt between releases.
        /// </summary>
        private static Dictionary<string, string> Game(string extra = "one") => new Dictionary<string, string>
        {
            ["A3Client.exe"] = "game", ["data/a.txt"] = extra, ["setup.ini"] = "[Video]\nMode=window\n", ["old.bak"] = "x",
        };

        /// <summary>
        /// Each published object is a gzip stream stored at ObjectPath under the site folder.
        /// </summary>
        private static string Unpack(string site, ManifestFile f)
        {
            using (var gz = new GZipStream(File.OpenRead(Path.Combine(site, f.ObjectPath)), CompressionMode.Decompress))
            using (var r = new StreamReader(gz)) return r.ReadToEnd();
        }

        [Fact]
        public void BuildPublishesASignedReleaseThatVerifiesDeep()
        {
            using (var t = new TempDir())
            {
                // The spec drops the backup file, rewrites one setup.ini value in the published
                // copy and marks setup.ini as kept.
                var r = Site.Publish(t, "1.0", Game(), "exclude = *.bak", "setini = setup.ini Video Mode full screen", "keep = setup.ini");
                // Verify returns a list of faults, so an empty list means the site passed; true
                // asks for the deep check.
                Assert.Empty(Publisher.Verify(t["site"], Site.Keys.Public, true));
                var m = Manifest.Parse(t.Read("site/client/manifest.txt"));
                Assert.Equal(new[] { "A3Client.exe", "data/a.txt", "setup.ini" }, m.Files.Select(f => f.Path));
                Assert.Equal("1.0", m.Version);
                Assert.Equal(new[] { "setup.ini" }, m.Keep);
                // The setini rule changed the published setup.ini, not the source file.
                Assert.Contains("Mode=full screen", Unpack(t["site"], m.Files.Single(f => f.Path == "setup.ini")));
                // Each release's manifest is also stored under _versions by its version.
                Assert.Equal(t.Read("site/client/manifest.txt"), t.Read("site/_versions/1.0/manifest.txt"));
                Assert.Contains("\t1.0\t3 files\t3 new objects", t.Read("site/_releases.log"));
                Assert.Equal(3, r.NewObjects);

                // A second release with one file changed and one retired shares the rest.
                var files = Game("two");
                files.Remove("setup.ini");
                var r2 = Site.Publish(t, "2.0", files, "exclude = *.bak");
                Assert.Equal(1, r2.NewObjects);
                Assert.Equal(new[] { "setup.ini" }, r2.Manifest.Delete);
                // Publishing a version that already exists throws.
                Assert.Throws<InvalidOperationException>(() => Site.Publish(t, "2.0", files));
            }
        }

        [Fact]
        public void VerifyReportsEachKindOfDamage()
        {
            using (var t = new TempDir())
            {
                var m = Site.Publish(t, "1.0", Game()).Manifest;
                // One object is deleted; another is overwritten with a third file's object, so it
                // still unpacks but to the wrong hash.
                var a = Path.Combine(t["site"], m.Files[0].ObjectPath);
                var b = Path.Combine(t["site"], m.Files[1].ObjectPath);
                File.Delete(a);
                File.WriteAllBytes(b, File.ReadAllBytes(Path.Combine(t["site"], m.Files[2].ObjectPath)));
                // The shallow check only sees the missing object; the deep one unpacks and hashes,
                // and so also finds the swapped one.
                var shallow = Publisher.Verify(t["site"], Site.Keys.Public, false);
                Assert.Equal(new[] { "missing object for " + m.Files[0].Path }, shallow);
                var deep = Publisher.Verify(t["site"], Site.Keys.Public, true);
                Assert.Contains("object does not unpack to its hash: " + m.Files[1].Path, deep);
                // Any change to manifest.txt breaks its signature.
                File.AppendAllText(t["site/client/manifest.txt"], "keep x\n");
                Assert.Contains("manifest.sig does not match manifest.txt with this public key", Publisher.Verify(t["site"], Site.Keys.Public, false));
            }
        }

        [Fact]
        public void TiersNeedTheirBasesAndReplaceOnlyTheirFiles()
        {
            using (var t = new TempDir())
            {
                // The hash of "one", the text of data/a.txt in Game().
                string sha = Hash.Of(new MemoryStream(Encoding.UTF8.GetBytes("one")));
                t.Write("high/data/a.txt", "sharper");
                // A tier folder with no BASES.sha256 is refused, as is a BASES line whose hash is
                // not that of the release's file.
                Assert.Throws<InvalidDataException>(() => Site.Publish(t, "1.0", Game(), "tier = high high"));
                t.Write("high/BASES.sha256", new string('0', 64) + " data/a.txt\n");
                Assert.Contains("made from another copy", Assert.Throws<InvalidDataException>(() => Site.Publish(t, "1.1", Game(), "tier = high high")).Message);
                // BASES lines may mark the path with "*", use extra spaces and end with a "#"
                // comment.
                t.Write("high/BASES.sha256", sha + " *data/a.txt  # from 1.2\n");
                var m = Site.Publish(t, "1.2", Game(), "tier = high high").Manifest;
                Assert.Equal("high", Assert.Single(m.TierFiles).tier);
                Assert.Empty(Publisher.Verify(t["site"], Site.Keys.Public, true));
                // An extra tier file with no BASES line and no release file of that path makes the
                // next publish fail.
                t.Write("high/nope.txt", "x");
                Assert.Throws<InvalidDataException>(() => Site.Publish(t, "1.3", Game(), "tier = high high"));
            }
        }

        [Fact]
        public void RollbackPutsAnOlderManifestBack()
        {
            using (var t = new TempDir())
            {
                Site.Publish(t, "1.0", Game());
                Site.Publish(t, "2.0", Game("two"));
                // Rollback copies the older manifest and its signature back over the client ones,
                // so the site verifies again.
                Publisher.Rollback(t["site"], "1.0");
                Assert.Equal(t.Read("site/_versions/1.0/manifest.txt"), t.Read("site/client/manifest.txt"));
                Assert.Equal(t.Read("site/_versions/1.0/manifest.sig"), t.Read("site/client/manifest.sig"));
                Assert.Empty(Publisher.Verify(t["site"], Site.Keys.Public, true));
                // An unknown version throws FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => Publisher.Rollback(t["site"], "9.9"));
                var gone = Manifest.Parse(t.Read("site/_versions/2.0/manifest.txt")).Files.First(f => f.Path == "data/a.txt");
                File.Delete(Path.Combine(t["site"], gone.ObjectPath));
                // Rolling back to a release whose object is gone is refused rather than publishing
                // a broken site.
                Assert.Throws<InvalidOperationException>(() => Publisher.Rollback(t["site"], "2.0"));
            }
        }

        [Fact]
        public void NewsIsCheckedCopiedAndSigned()
        {
            using (var t = new TempDir())
            {
                // News lines are kind, date, title and an optional link split by bars. "#" lines
                // are skipped, the kind ignores case and the date is free text.
                t.Write("news.txt", "# ours\nnews | 2026-12-01 | Patch day | https://example.org/p\nEVENT | may-23 | Server move\n");
                var n = Publisher.PublishNews(t["news.txt"], t["site"], Site.Keys.Private);
                Assert.Equal(new[] { "Patch day" }, n.Of("news").Select(i => i.Title));
                Assert.Equal("may-23", n.Of("event").Single().Date);
                Assert.True(Signing.Verify(File.ReadAllBytes(t["site/client/news.txt"]), t.Read("site/client/news.sig"), Site.Keys.Public));

                // Refused: a link that is not https, an unknown kind, a missing title and an empty
                // title. Each refusal happens before anything is written.
                foreach (var bad in new[] { "news | d | t | http://plain.org", "blog | d | t", "news | d", "news | d | " })
                {
                    t.Write("bad.txt", bad);
                    Assert.Throws<InvalidDataException>(() => Publisher.PublishNews(t["bad.txt"], t["other"], Site.Keys.Private));
                }
                Assert.False(Directory.Exists(t["other"]));
            }
        }

        [Fact]
        public void KeysSignAndVerify()
        {
            byte[] data = Encoding.UTF8.GetBytes("manifest");
            string sig = Signing.Sign(data, Site.Keys.Private);
            // Spaces and a newline around the signature are ignored.
            Assert.True(Signing.Verify(data, " " + sig + "\n", Site.Keys.Public));
            // A private key also verifies, and PublicOf derives the same public key from it.
            Assert.True(Signing.Verify(data, sig, Site.Keys.Private));
            Assert.Equal(Site.Keys.Public, Signing.PublicOf(Site.Keys.Private));
            Assert.False(Signing.Verify(Encoding.UTF8.GetBytes("manifesT"), sig, Site.Keys.Public));
            // An unreadable signature or key makes Verify return false rather than throw.
            Assert.False(Signing.Verify(data, "not base64!", Site.Keys.Public));
            Assert.False(Signing.Verify(data, sig, "A3KEY public x"));
            // A public key relabelled as private cannot sign and throws.
            Assert.Throws<InvalidDataException>(() => Signing.Sign(data, Site.Keys.Public.Replace("public", "private")));
            Assert.DoesNotContain("\n", Site.Keys.Private);
            // A 384-byte modulus is a 3072-bit key.
            Assert.Equal(384, Signing.Read(Site.Keys.Public).Modulus.Length);
        }

        [Fact]
        public void ManifestTextRoundTripsAndNarrowsToATier()
        {
            // Builds an entry whose hash is one character repeated 64 times, so each file's source
            // can be told by that character.
            ManifestFile F(string path, char h) => new ManifestFile { Path = path, Sha256 = new string(h, 64), Size = 3, PackedSize = 2 };
            var m = new Manifest { Version = "7.59", News = "line one\nline two" };
            m.Files.Add(F("b.txt", 'b'));
            m.Files.Add(F("A.txt", 'a'));
            m.Delete.Add("gone.dll");
            m.Keep.Add("setup.ini");
            m.IniSets.Add(("setup.ini", "Video", "Mode", "full screen"));
            m.TierFiles.Add(("ultra", F("a.txt", 'c')));
            m.TierFiles.Add(("high", F("A.txt", 'd')));
            m.TierFiles.Add(("high", F("b.txt", 'e')));
            string text = m.ToText();
            // Parsing accepts CRLF, and writing back gives the same LF text.
            var back = Manifest.Parse(text.Replace("\n", "\r\n"));
            Assert.Equal(text, back.ToText());
            Assert.Equal("line one\nline two", back.News);
            Assert.Equal(("setup.ini", "Video", "Mode", "full screen"), back.IniSets.Single());

            // The standard tier is the base files; paths match regardless of case, so high's A.txt
            // replaces the base A.txt.
            Assert.Equal("aaaa", back.ForTier("standard").Files.Single(f => f.Path == "A.txt").Sha256.Substring(0, 4));
            Assert.Equal(new[] { 'd', 'e' }, back.ForTier("high").Files.Select(f => f.Sha256[0]));
            // Ultra takes high's replacements and then its own, so a.txt is 'c' and b.txt 'e'.
            // Files come out as A.txt then b.txt though b.txt was added first.
            Assert.Equal(new[] { 'c', 'e' }, back.ForTier("ultra").Files.Select(f => f.Sha256[0]));
            Assert.Equal(new[] { 'a', 'b' }, back.ForTier(null).Files.Select(f => f.Sha256[0]));

            // Refused: an unknown header, a delete path climbing out with "..", an absolute keep
            // path, a short hash, and a tier named standard.
            foreach (var bad in new[] { "A3MANIFEST 2\n", Manifest.Magic + "\ndelete ../x\n", Manifest.Magic + "\nkeep C:/x\n",
                                        Manifest.Magic + "\nfile abc 1 1 a\n", Manifest.Magic + "\ntier standard " + new string('a', 64) + " 1 1 a\n" })
                Assert.Throws<InvalidDataException>(() => Manifest.Parse(bad));
            // SafePath trims and turns backslashes into forward slashes.
            Assert.Equal("bin/a.dll", Manifest.SafePath(" bin\\a.dll "));
        }

        [Fact]
        public void ReleaseSpecRefusesWhatItCannotBuild()
        {
            using (var t = new TempDir())
            {
                t.Write("src/A3Client.exe", "game");
                t.Write("extra/x.dll", "x");
                // Each spec lacks a source, names a missing folder, uses an unknown key, leaves
                // out "=" or "<-", gives setini too few parts, or names a tier standard or a
                // missing folder.
                foreach (var bad in new[] { "include = **", "source = nowhere", "source = src\nversion = 2", "source = src\ninclude", "source = src\nadd = x.dll",
                                            "source = src\nsetini = a.ini Video Mode", "source = src\ntier = standard src", "source = src\ntier = high missing" })
                {
                    t.Write("bad.ini", bad);
                    Assert.Throws<InvalidDataException>(() => ReleaseSpec.Load(t["bad.ini"]));
                }
                // Keys ignore case, "#" lines are comments, and an add line copies a file into the
                // release under its own path.
                t.Write("good.ini", "# spec\nSOURCE = src\ninclude = **\nadd = bin/X.dll <- extra/x.dll\ngame = Other.exe");
                var spec = ReleaseSpec.Load(t["good.ini"]);
                Assert.Equal(t["src"], spec.Source);
                Assert.Equal(t["extra/x.dll"], spec.Add.Single().file);
                // Files throws while the game named in the spec is absent from the source.
                Assert.Throws<InvalidDataException>(() => spec.Files());
                spec.Game = "A3Client.exe";
                Assert.Equal(new[] { "A3Client.exe", "bin/X.dll" }, spec.Files().Keys);
                // Globs ignore case, "**" spans zero or more folders, and "*" does not cross a
                // slash.
                Assert.Matches(ReleaseSpec.Glob("bin/**/*.dll"), "BIN/a/b/c.dll");
                Assert.Matches(ReleaseSpec.Glob("bin/**/*.dll"), "bin/c.dll");
                Assert.DoesNotMatch(ReleaseSpec.Glob("*.dll"), "bin/c.dll");
            }
        }

        [Fact]
        public void GameLoaderRules()
        {
            byte[] B(string s) => Encoding.ASCII.GetBytes(s);
            byte[] a3hdExe = B("..a3hd.dll\0.."), d3d8Exe = B("..d3d8.dll\0.."), plain = B("game");
            byte[] pure = B("A3CashList\0 bin\\dxvk_d3d8.dll\0"), oldA3hd = B("A3CashList\0"), dxvk = B("dxvk");
            // A name inside a longer string such as "a3hd.dll.bak" does not count; the tests give
            // names ending in a zero byte.
            Assert.Null(Publisher.GameLoaderProblem(plain, null));
            Assert.Null(Publisher.GameLoaderProblem(B("a3hd.dll.bak"), null));
            Assert.Null(Publisher.GameLoaderProblem(a3hdExe, dxvk));
            Assert.Null(Publisher.GameLoaderProblem(a3hdExe, null, pure));
            // An a3hd-loading exe is refused when the pure build comes as the second argument, and
            // with an old or wrong third one.
            Assert.Contains("never under a DirectX name", Publisher.GameLoaderProblem(a3hdExe, pure));
            Assert.Contains("is not a3hd", Publisher.GameLoaderProblem(a3hdExe, null, dxvk));
            Assert.Contains("before 1.7.0", Publisher.GameLoaderProblem(a3hdExe, null, oldA3hd));
            // A d3d8-loading exe passes only with the pure build as the second argument.
            Assert.Null(Publisher.GameLoaderProblem(d3d8Exe, pure));
            Assert.Contains("no D3D8.dll", Publisher.GameLoaderProblem(d3d8Exe, null));
            Assert.Contains("not a3hd", Publisher.GameLoaderProblem(d3d8Exe, dxvk));
            Assert.Contains("before the pure exe", Publisher.GameLoaderProblem(d3d8Exe, oldA3hd));

            // Build runs the same rule on the release's own files and refuses before writing.
            using (var t = new TempDir())
            {
                var files = Game();
                // Build applies the same rule to the release's exe, and throws before the site
                // folder is created.
                files["A3Client.exe"] = "..d3d8.dll\0..";
                Assert.Throws<InvalidDataException>(() => Site.Publish(t, "1.0", files));
                Assert.False(Directory.Exists(t["site"]));
            }
        }

        [Fact]
        public void IniSetEditsInPlace()
        {
            // Latin-1 maps each byte to one character, so the é byte survives unchanged.
            byte[] Set(string text, params (string, string, string)[] sets) => Ini.Set(Encoding.GetEncoding(28591).GetBytes(text), sets);
            string S(byte[] b) => Encoding.GetEncoding(28591).GetString(b);
            // The key match ignores case and rewrites "K = 1" as "k=2". A new key goes at the end
            // of its section, just before the next header, with the file's CRLF line ends.
            Assert.Equal("[A]\r\nk=2\r\n\r\nnew=3\r\n[B]\r\nx=\u00e9",
                S(Set("[A]\r\nK = 1\r\n\r\n[B]\r\nx=\u00e9", ("a", "k", "2"), ("A", "new", "3"))));
            // A missing section is appended with the file's own LF line end.
            Assert.Equal("x\n[C]\nk=v", S(Set("x", ("C", "k", "v"))));
            // Sets run in order, so the last value for a key wins.
            Assert.Equal("[A]\nk=2\n", S(Set("[A]\nk=1\n", ("A", "k", "1"), ("A", "k", "2"))));
        }

        [Fact]
        public void CrashReportsAreCleanedAndCapped()
        {
            var latin1 = Encoding.GetEncoding(28591);
            string report = "# Version 7\r\n  # user: me\r\n# Computer: PC\r\n# Username x\r\nstack\r\n";
            // Lines naming the user or computer are dropped, even indented, while other "#" lines
            // stay.
            Assert.Equal("# Version 7\r\nstack\r\n", latin1.GetString(CrashReports.Clean(latin1.GetBytes(report))));
            byte[] big = CrashReports.Clean(latin1.GetBytes(new string('a', 70000)));
            // A 70000-byte report is cut to MaxBytes, and the cut is marked at the end.
            Assert.Equal(CrashReports.MaxBytes, big.Length);
            Assert.EndsWith("\r\n[cut to 64 KB]\r\n", latin1.GetString(big));
            // Label drops spaces and brackets.
            Assert.Equal("v1.2beta", CrashReports.Label("v1.2 (beta)"));
        }

        [Fact]
        public void CrashReportsArePostedAndRefusalsSeen()
        {
            // Two servers: one accepts with 201, the other refuses with 403.
            using (var ok = new TinyServer(p => (201, "")))
            using (var no = new TinyServer(p => (403, "")))
            using (var http = new HttpClient())
            {
                byte[] body = Encoding.ASCII.GetBytes("stack");
                Assert.True(CrashReports.Send(http, ok.Url, "A3C-KEY", body, "1.8.2", "7.59", CancellationToken.None).Result);
                var seen = ok.Seen.Single();
                // The report is posted to /crash with the key in the X-A3-Key header and the bytes
                // as the body.
                Assert.Equal(("/crash", "A3C-KEY", "stack"), (seen.Path, seen.Key, Encoding.ASCII.GetString(seen.Body)));
                Assert.False(CrashReports.Send(http, no.Url, "A3C-KEY", body, "1.8.2", "7.59", CancellationToken.None).Result);
            }
            using (var t = new TempDir())
            {
                // No BugReport folder gives an empty list.
                Assert.Empty(CrashReports.Pending(t.Root, 0));
                for (int i = 0; i < 5; i++)
                {
                    t.Write("BugReport/r" + i + ".txt", "crash");
                    File.SetLastWriteTimeUtc(t["BugReport/r" + i + ".txt"], new DateTime(2026, 1, 1 + i, 0, 0, 0, DateTimeKind.Utc));
                }
                t.Write("BugReport/empty.txt", "");
                // Newest first, at most three, and the empty report is skipped.
                Assert.Equal(new[] { "r4.txt", "r3.txt", "r2.txt" }, CrashReports.Pending(t.Root, 0).Select(f => f.Name));
                // Only reports written after the given ticks are pending; r3, stamped exactly at
                // the cutoff, is left out.
                Assert.Equal(new[] { "r4.txt" }, CrashReports.Pending(t.Root, new DateTime(2026, 1, 4, 0, 0, 0, DateTimeKind.Utc).Ticks).Select(f => f.Name));
            }
        }
    }
}
