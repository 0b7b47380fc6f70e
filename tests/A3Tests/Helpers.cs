// Test helpers: a temporary folder, a published site built through Publisher, and a tiny HTTP
// server on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using A3Update;

namespace A3Tests
{
    internal sealed class TempDir : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "a3t-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Root); }

        public string this[string rel] => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));

        public string Write(string rel, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this[rel]));
            File.WriteAllText(this[rel], text);
            return this[rel];
        }

        public string Read(string rel) => File.ReadAllText(this[rel]);

        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }

    internal static class Site
    {
        // One key pair for the whole run: a 3072-bit key takes a while to make.
        public static readonly (string Public, string Private) Keys = Signing.NewKeys();

        // Publishes files (release path -> text) as one release of the site in t["site"], with
        // a spec that takes every source file plus the extra spec lines.
        public static Publisher.Result Publish(TempDir t, string version, IDictionary<string, string> files, params string[] spec)
        {
            foreach (var f in files) t.Write("src-" + version + "/" + f.Key, f.Value);
            string specFile = t.Write("spec-" + version + ".ini",
                string.Join("\n", new[] { "source = src-" + version, "include = **" }.Concat(spec)));
            return Publisher.Build(ReleaseSpec.Load(specFile), t["site"], Keys.Private, version, null, null);
        }
    }

    internal sealed class TinyServer : IDisposable
    {
        public readonly string Url;
        public readonly List<(string Path, string Key, byte[] Body)> Seen = new List<(string, string, byte[])>();
        private readonly HttpListener _http = new HttpListener();

        // answer: request path -> (status, body).
        public TinyServer(Func<string, (int, string)> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _http.Prefixes.Add(Url);
            _http.Start();
            Task.Run(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = _http.GetContext(); } catch { return; }
                    var body = new MemoryStream();
                    c.Request.InputStream.CopyTo(body);
                    lock (Seen) Seen.Add((c.Request.Url.AbsolutePath, c.Request.Headers["X-A3-Key"], body.ToArray()));
                    var (status, text) = answer(c.Request.Url.AbsolutePath);
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(text);
                    c.Response.StatusCode = status;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            });
        }

        public void Dispose() { _http.Close(); }
    }
}
