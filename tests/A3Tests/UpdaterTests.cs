// The update engine as the launcher joins it: Updater over a folder or http source, and the
// client folder's layout.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using A3Update;
using Xunit;

namespace A3Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Progress sink that appends every report to Seen in arrival order and then runs Then, so
        /// a test can inspect the final report or act in the middle of an apply, for example
        /// cancelling when Index reaches 2.
        /// </summary>
        private sealed class Now : IProgress<Progress>
        {
            public readonly List<Progress> Seen = new List<Progress>();
            /// <summary>
            /// Defaults to an empty lambda so Report can call it without a null check.
            /// </summary>
            public Action<Progress> Then = p => { };
            public void Report(Progress p) { Seen.Add(p); Then(p); }
        }

        /// <summary>
        /// Release 1 file set, shared by every test as a static field, so tests copy it into a new
        /// Dictionary before changing or removing entries.
        /// </summary>
        private static readonly Dictionary<string, string> V1 = new Dictionary<string, string>
        {
            ["A3Client.exe"] = "game 1", ["data/a.txt"] = "a1", ["data/b.txt"] = "b1", ["setup.ini"] = "[Video]\n",
        };

        /// <summary>
        /// Builds an Updater over the temp folder's "client" directory, reading from its "site"
        /// directory with a null access key. The key defaults to Site.Keys.Public, so passing
        /// another key makes signature checks fail, as RefusesDamagedObjectsAndBadSignatures relies
        /// on.
        /// </summary>
        private static Updater Client(TempDir t, string key = null) =>
            new Updater(t["client"], Sources.For(t["site"], null), key ?? Site.Keys.Public);

        // What the launcher's Run does: check, plan and apply.
        private static bool Update(TempDir t, bool full = false, IProgress<Progress> progress = null, params string[] keep)
        {
            // Check runs as a task and Result blocks on it; Apply's bool is returned unchanged,
            // which is true when a launcher was replaced and false for a plain install.
            var up = Client(t);
            // A path listed here that already exists is kept as is, while a missing one is still
            // fetched, as KeptFilesAreLeftAloneOncePresent shows.
            up.KeepIfPresent.AddRange(keep);
            var m = up.Check(CancellationToken.None).Result;
            return up.Apply(m, up.Plan(m, full, null, CancellationToken.None), progress ?? new Now(), CancellationToken.None);
        }

        /// <summary>
        /// Substring(dir.Length + 1) removes the folder and its separator, so "client/data/a.txt"
        /// under dir "client" becomes "data/a.txt". Separators become forward slashes and the
        /// result is sorted ordinally, so exact array assertions do not depend on platform or
        /// enumeration order.
        /// </summary>
        private static string[] Tree(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        [Fact]
        public void InstallsThenUpdatesToExactlyTheNextRelease()
        {
            using (var t = new TempDir())
            {
                // Installing into an empty client writes the four release files plus the
                // bin/manifest.txt record of the finished release.
                Site.Publish(t, "1", V1);
                var progress = new Now();
                Assert.False(Update(t, progress: progress));
                Assert.Equal(new[] { "A3Client.exe", "bin/manifest.txt", "data/a.txt", "data/b.txt", "setup.ini" }, Tree(t["client"]));
                Assert.Equal("a1", t.Read("client/data/a.txt"));
                var last = progress.Seen.Last();
                // The final report is file 4 of 4, with the overall Done count equal to Total and
                // that file fully written.
                Assert.Equal((4, 4, last.Total), (last.Index, last.Count, last.Done));
                Assert.Equal(last.FileSize, last.FileDone);

                var up = Client(t);
                var m = up.Check(CancellationToken.None).Result;
                var steps = new List<(int, int)>();
                // An up-to-date client plans nothing, yet the step callback still reaches 4 of 4,
                // so it counts every manifest entry rather than only the planned ones.
                Assert.Empty(up.Plan(m, false, (i, n) => steps.Add((i, n)), CancellationToken.None));
                Assert.Equal((4, 4), steps.Last());

                // Release 2 changes a.txt and drops b.txt. Only a.txt is planned, b.txt is removed
                // on apply, and the client's record ends up identical to the site manifest.
                var v2 = new Dictionary<string, string>(V1) { ["data/a.txt"] = "a2" };
                v2.Remove("data/b.txt");
                Site.Publish(t, "2", v2);
                m = up.Check(CancellationToken.None).Result;
                Assert.Equal(new[] { "data/a.txt" }, up.Plan(m, false, null, CancellationToken.None).Select(f => f.Path));
                Update(t);
                Assert.Equal(new[] { "A3Client.exe", "bin/manifest.txt", "data/a.txt", "setup.ini" }, Tree(t["client"]));
                Assert.Equal("a2", t.Read("client/data/a.txt"));
                Assert.Equal(t.Read("site/client/manifest.txt"), t.Read("client/bin/manifest.txt"));
            }
        }

        [Fact]
        public void FullPlanHashesWhatQuickTrusts()
        {
            using (var t = new TempDir())
            {
                Site.Publish(t, "1", V1);
                Update(t);
                t.Write("client/data/a.txt", "XX");
                File.Delete(t["client/data/b.txt"]);
                var up = Client(t);
                var m = up.Check(CancellationToken.None).Result;
                // The quick plan (full false) trusts the record and catches only the deleted
                // b.txt, while the full plan hashes files and also catches the edited a.txt.
                Assert.Equal(new[] { "data/b.txt" }, up.Plan(m, false, null, CancellationToken.None).Select(f => f.Path));
                Assert.Equal(new[] { "data/a.txt", "data/b.txt" }, up.Plan(m, true, null, CancellationToken.None).Select(f => f.Path));
                // Without a record of the last finished release, quick fetches everything again.
                File.Delete(t["client/bin/manifest.txt"]);
                // Four is every V1 entry, fetched again once the record is gone.
                Assert.Equal(4, up.Plan(m, false, null, CancellationToken.None).Count);
                var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                // A full plan throws at once on an already-cancelled token.
                Assert.Throws<OperationCanceledException>(() => up.Plan(m, true, null, cancelled.Token));
            }
        }

        [Fact]
        public void KeptFilesAreLeftAloneOncePresent()
        {
            using (var t = new TempDir())
            {
                // The extra publish line marks data/b.txt to be kept. setup.ini is kept through
                // the KeepIfPresent argument instead, and both keep the user's content even under
                // a full plan.
                Site.Publish(t, "1", V1, "keep = data/b.txt");
                Update(t);
                t.Write("client/setup.ini", "[Video]\nMode=mine\n");
                t.Write("client/data/b.txt", "mine");
                var v2 = new Dictionary<string, string>(V1) { ["setup.ini"] = "[Video]\nMode=new\n" };
                v2.Remove("data/b.txt");
                Site.Publish(t, "2", v2, "keep = data/b.txt");
                Update(t, full: true, keep: "setup.ini");
                Assert.Equal("[Video]\nMode=mine\n", t.Read("client/setup.ini"));
                Assert.Equal("mine", t.Read("client/data/b.txt"));
                // Once the kept file is deleted, the new release's copy is installed.
                File.Delete(t["client/setup.ini"]);
                Update(t, keep: "setup.ini");
                Assert.Equal("[Video]\nMode=new\n", t.Read("client/setup.ini"));
            }
        }

        [Fact]
        public void RefusesDamagedObjectsAndBadSignatures()
        {
            using (var t = new TempDir())
            {
                var m = Site.Publish(t, "1", V1).Manifest;
                Update(t);
                var v2 = new Dictionary<string, string>(V1) { ["data/a.txt"] = "a2" };
                var changed = Site.Publish(t, "2", v2).Manifest.Files.Single(f => f.Path == "data/a.txt");
                // Replaces the changed object with a gzip stream of a single byte, so its content
                // no longer matches the manifest.
                using (var o = File.Create(Path.Combine(t["site"], changed.ObjectPath)))
                using (var gz = new GZipStream(o, CompressionMode.Compress)) gz.WriteByte(65);
                // Apply throws, and the client tree and a.txt stay exactly at release 1.
                Assert.Throws<InvalidDataException>(() => Update(t));
                Assert.Equal("a1", t.Read("client/data/a.txt"));
                Assert.Equal(new[] { "A3Client.exe", "bin/manifest.txt", "data/a.txt", "data/b.txt", "setup.ini" }, Tree(t["client"]));

                var other = Signing.NewKeys().Item1;
                // A freshly generated key did not sign the manifest, so Check fails; Wait wraps
                // the InvalidDataException in an AggregateException.
                Assert.IsType<InvalidDataException>(Assert.Throws<AggregateException>(() => Client(t, other).Check(CancellationToken.None).Wait()).InnerException);

                var logged = new List<string>();
                var up = new Updater(t["client"], Sources.For(t["site"], null), other) { Log = logged.Add };
                // With a wrong key, CheckNews yields no items both before any news is published
                // and after signed news appears. Only the bad signature produces a log entry, as
                // Assert.Single shows.
                Assert.Empty(up.CheckNews(CancellationToken.None).Result.Items);
                t.Write("news.txt", "news | today | Hello");
                Publisher.PublishNews(t["news.txt"], t["site"], Site.Keys.Private);
                Assert.Empty(up.CheckNews(CancellationToken.None).Result.Items);
                Assert.Single(logged);
                Assert.Equal("Hello", Client(t).CheckNews(CancellationToken.None).Result.Items.Single().Title);
                // A source folder that does not exist surfaces as FileNotFoundException.
                Assert.IsType<FileNotFoundException>(Assert.Throws<AggregateException>(() =>
                    new Updater(t["client"], Sources.For(t["nowhere"], null), Site.Keys.Public).Check(CancellationToken.None).Wait()).InnerException);
            }
        }

        [Fact]
        public void CancelKeepsFinishedFilesAndWritesNoRecord()
        {
            using (var t = new TempDir())
            {
                Site.Publish(t, "1", V1);
                var cts = new CancellationTokenSource();
                // Cancels once the report for the second file arrives.
                var progress = new Now { Then = p => { if (p.Index == 2) cts.Cancel(); } };
                var up = Client(t);
                var m = up.Check(CancellationToken.None).Result;
                Assert.Throws<OperationCanceledException>(() => up.Apply(m, up.Plan(m, false, null, CancellationToken.None), progress, cts.Token));
                // Only the first file finished, and no bin/manifest.txt was written, so a later
                // quick plan fetches everything again.
                Assert.Equal(new[] { "A3Client.exe" }, Tree(t["client"]));
            }
        }

        [Fact]
        public void ALauncherInTheReleaseReplacesTheRunningOne()
        {
            using (var t = new TempDir())
            {
                Site.Publish(t, "1", new Dictionary<string, string>(V1) { ["A3Launcher.exe"] = "new launcher" });
                t.Write("client/A3Launcher.exe", "running launcher");
                // The running launcher is renamed to .old and the release copy takes its place,
                // which makes Update return true. CleanOld then deletes only the .old file.
                Assert.True(Update(t));
                Assert.Equal("new launcher", t.Read("client/A3Launcher.exe"));
                Assert.Equal("running launcher", t.Read("client/A3Launcher.exe.old"));
                Updater.CleanOld(t["client"]);
                Assert.False(File.Exists(t["client/A3Launcher.exe.old"]));
                Assert.True(File.Exists(t["client/A3Launcher.exe"]));
            }
        }

        [Fact]
        public void ManifestIniLinesAreWrittenOnlyWhenTheyChange()
        {
            using (var t = new TempDir())
            {
                var m = new Manifest();
                m.IniSets.Add(("setup.ini", "A3Crazy", "Server", "eu"));
                // The file name is matched regardless of case, so both entries land in one
                // setup.ini. Server is replaced in place, and the missing Port key is appended
                // after a blank line with no trailing newline.
                m.IniSets.Add(("SETUP.ini", "A3Crazy", "Port", "1"));
                t.Write("client/setup.ini", "[A3Crazy]\r\nServer=us\r\n");
                var up = Client(t);
                up.ApplyIni(m);
                Assert.Equal("[A3Crazy]\r\nServer=eu\r\n\r\nPort=1", t.Read("client/setup.ini"));
                // Sets a fixed past write time; the second ApplyIni changes nothing, so an
                // unchanged time proves the file was not rewritten.
                File.SetLastWriteTimeUtc(t["client/setup.ini"], new DateTime(2020, 1, 1));
                up.ApplyIni(m);
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(t["client/setup.ini"]));
            }
        }

        [Fact]
        public void HttpSourceReadsSendsTheKeyAndMapsRefusals()
        {
            // s serves the manifest, refuses "locked" with 403, accepts "/key" and answers 404
            // otherwise; no always answers 401 and down always answers 500. The Url values end in
            // a slash, since "site" is appended directly.
            using (var s = new TinyServer(p => p == "/site/client/manifest.txt" ? (200, "text") : p == "/site/locked" ? (403, "") : p == "/key" ? (200, "") : (404, "")))
            using (var no = new TinyServer(p => (401, "")))
            using (var down = new TinyServer(p => (500, "")))
            {
                var src = Sources.For(s.Url + "site", "A3C-KEY");
                Assert.IsType<HttpSource>(src);
                using (var r = new StreamReader(src.Open(Layout.Manifest, CancellationToken.None).Result)) Assert.Equal("text", r.ReadToEnd());
                // Layout.Manifest resolves to client/manifest.txt under the base path, and the
                // request carries the access key.
                Assert.Equal(("/site/client/manifest.txt", "A3C-KEY"), (s.Seen[0].Path, s.Seen[0].Key));
                // Status 403 maps to AccessDeniedException, 404 to FileNotFoundException and 500
                // to HttpRequestException.
                Assert.IsType<AccessDeniedException>(Assert.Throws<AggregateException>(() => src.Open("locked", CancellationToken.None).Wait()).InnerException);
                Assert.IsType<FileNotFoundException>(Assert.Throws<AggregateException>(() => src.Open("gone", CancellationToken.None).Wait()).InnerException);
                Assert.IsType<HttpRequestException>(Assert.Throws<AggregateException>(() => Sources.For(down.Url, null).Open("x", CancellationToken.None).Wait()).InnerException);

                // CheckKey returns true on 200 and false on 401, and throws on 500.
                Assert.True(HttpSource.CheckKey(s.Url, "A3C-KEY", CancellationToken.None).Result);
                Assert.False(HttpSource.CheckKey(no.Url, "A3C-KEY", CancellationToken.None).Result);
                Assert.Throws<AggregateException>(() => HttpSource.CheckKey(down.Url, "A3C-KEY", CancellationToken.None).Wait());
            }
        }

        [Fact]
        public void ClientLayoutTidiesUserIniAndKnowsTheAddOn()
        {
            using (var t = new TempDir())
            {
                // Tidy on an empty folder creates the bin directory.
                ClientLayout.Tidy(t.Root);
                Assert.True(Directory.Exists(ClientLayout.BinDir(t.Root)));
                t.Write("bin/user.ini", "[Launcher]\r\nScreen=window\r\n[Module]\r\nevil=1\r\n[launcher]\r\nQuality=high\r\n");
                ClientLayout.Tidy(t.Root);
                // Every section except Launcher is dropped, and the name is compared regardless of
                // case, so both spellings stay. Replace normalises line endings so the assertion
                // holds on any platform.
                Assert.Equal("[Launcher]\r\nScreen=window\r\n[launcher]\r\nQuality=high\r\n", t.Read("bin/user.ini").Replace(Environment.NewLine, "\r\n"));
                // The third Tidy finds nothing to remove and leaves the write time untouched.
                File.SetLastWriteTimeUtc(ClientLayout.UserIni(t.Root), new DateTime(2020, 1, 1));
                ClientLayout.Tidy(t.Root);
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(ClientLayout.UserIni(t.Root)));

                // The check is false with no D3D8.dll or with arbitrary content, and true once the
                // file contains the marker bytes.
                Assert.False(ClientLayout.GameD3d8IsA3hd(t.Root));
                t.Write("D3D8.dll", "dxvk");
                Assert.False(ClientLayout.GameD3d8IsA3hd(t.Root));
                t.Write("D3D8.dll", "..A3CashList\0..");
                Assert.True(ClientLayout.GameD3d8IsA3hd(t.Root));
                Assert.False(ClientLayout.Wine);
            }
        }
    }
}
