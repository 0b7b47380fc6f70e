/*
 * Where Updater reads a published tree from: a folder, or an http(s) site. Both hand out a
 * site-relative file (Layout.Manifest, ManifestFile.ObjectPath) as a stream, and both report a
 * missing file as FileNotFoundException. HttpSource sends the access key in the X-A3-Key header
 * and also asks the server whether a key is accepted.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace A3Update
{
    // What Updater reads from a published tree.
    public interface ISource
    {
        Task<Stream> Open(string path, CancellationToken ct);
    }

    public static class Sources
    {
        // An http(s) URL is a site, anything else an absolute folder.
        public static ISource For(string src, string key)
        {
            return src.Contains("://") ? (ISource)new HttpSource(src, key) : new FolderSource(src);
        }
    }

    public sealed class FolderSource : ISource
    {
        private readonly string _root;

        public FolderSource(string root) { _root = root; }

        public Task<Stream> Open(string path, CancellationToken ct)
        {
            string full = Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));
            // A missing folder would be DirectoryNotFoundException: both sources say FileNotFound.
            if (!File.Exists(full)) throw new FileNotFoundException("not in the release folder: " + path, full);
            return Task.FromResult<Stream>(File.OpenRead(full));
        }
    }

    public sealed class HttpSource : ISource
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _site, _key;

        // key is null when the launcher has no server to ask for one.
        public HttpSource(string site, string key)
        {
            _site = site.TrimEnd('/') + "/";
            _key = key;
        }

        public async Task<Stream> Open(string path, CancellationToken ct)
        {
            HttpResponseMessage resp = await Get(_site + path, _key, ct).ConfigureAwait(false);
            if (Refused(resp))
            {
                resp.Dispose();
                throw new AccessDeniedException("the update server refused the access key for " + path);
            }
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                resp.Dispose();
                throw new FileNotFoundException("not on the update server: " + path, path);
            }
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        // The licence check: true when the server accepts the key, false when it refuses it.
        public static async Task<bool> CheckKey(string server, string key, CancellationToken ct)
        {
            using (HttpResponseMessage resp = await Get(server.TrimEnd('/') + "/key", key, ct).ConfigureAwait(false))
            {
                if (Refused(resp)) return false;
                resp.EnsureSuccessStatusCode();
                return true;
            }
        }

        private static bool Refused(HttpResponseMessage resp) =>
            resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden;

        private static Task<HttpResponseMessage> Get(string url, string key, CancellationToken ct)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (key != null) req.Headers.TryAddWithoutValidation("X-A3-Key", key);
            return Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }
    }
}
