/*
 * The launcher's own settings, launcher.ini beside the exe (the file MoveTo copies with it):
 *
 *   [Launcher]
 *   Title     = the game's name
 *   Source    = where releases come from: an http(s) URL, or a folder (relative to the launcher)
 *   Server    = the server that checks access keys and takes crash reports (optional)
 *   PublicKey = A3KEY public ...        the key the release is signed with
 *   Link1..9  = label | https://...     header links, left
 *   LinkRight = label | https://...     header link, right
 *
 * Problem is null when the launcher can update, else a short sentence saying why not.
 */
using System.Collections.Generic;
using System.IO;
using A3Update;

namespace A3Launcher
{
    sealed class Config
    {
        public string Title = "A3", Source = "", Server = "", PublicKey = "";
        public List<(string, string)> Links = new List<(string, string)>();
        public (string, string) LinkRight = ("", null);
        public string Problem;

        public static Config Load(string dir)
        {
            var c = new Config();
            string ini = Path.Combine(dir, "launcher.ini");
            if (!File.Exists(ini)) { c.Problem = "there is no launcher.ini beside the launcher."; return c; }
            string Get(string key) => IniFile.Get(ini, "Launcher", key, "");
            if (Get("Title") is string title && title.Length > 0) c.Title = title;
            c.Source = Get("Source");
            c.Server = Get("Server");
            c.PublicKey = Get("PublicKey");
            for (int n = 1; n <= 9; n++)
            {
                var link = Link(Get("Link" + n));
                if (link.Item2 != null) c.Links.Add(link);
            }
            c.LinkRight = Link(Get("LinkRight"));
            if (c.Source.Length == 0) c.Problem = "launcher.ini names no Source to update from.";
            else if (!IsPublicKey(c.PublicKey)) c.Problem = "launcher.ini has no valid PublicKey.";
            return c;
        }

        // "label | https://..." -> (label, url); the url is null when there is none.
        private static (string, string) Link(string value)
        {
            int bar = value.IndexOf('|');
            string url = bar < 0 ? "" : value.Substring(bar + 1).Trim();
            return (bar < 0 ? value : value.Substring(0, bar).Trim(), url.Length > 0 ? url : null);
        }

        // A public key line reads back as itself; a private key or anything else does not.
        private static bool IsPublicKey(string key)
        {
            try { return Signing.PublicOf(key) == key; }
            catch { return false; }
        }
    }
}
