// Stand-in for the release server (the releases API that the launcher's updater asks, and its
// downloads), which cannot be reached from here. Given a portable folder (the launcher's build
// output), it makes the release ZIP that the updater expects and serves, on 127.0.0.1, the JSON
// answer for the latest release and the ZIP itself.
// Usage: mono release-server.exe <portable folder> [port]; then start the launcher with
// OUTRUN_UPDATE_API set to the address it prints.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static class Program {
    static int Main(string[] args) {
        if (args.Length < 1 || !Directory.Exists(args[0])) { Console.Error.WriteLine("usage: release-server.exe <portable folder> [port]"); return 2; }
        string folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
        int port = args.Length > 1 ? int.Parse(args[1]) : 8765;
        // The version is the one the updater reads from the runtime in the release.
        string version = FileVersionInfo.GetVersionInfo(Path.Combine(folder, "resources", "outrun.exe")).ProductVersion.Trim();
        string name = "Outrun-Online-Arcade-XBLA-PC-Recomp-v" + version + ".zip";
        byte[] zip;
        using (var memory = new MemoryStream()) {
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    archive.CreateEntryFromFile(file, "OutRun Online Arcade/" + file.Substring(folder.Length + 1).Replace('\\', '/'));
            zip = memory.ToArray();
        }
        string digest;
        using (var sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
        string prefix = "http://127.0.0.1:" + port + "/";
        byte[] latest = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
            { "tag_name", "v" + version },
            { "assets", new[] { new Dictionary<string, object> { { "name", name }, { "browser_download_url", prefix + "download/" + name }, { "size", zip.Length }, { "digest", "sha256:" + digest } } } }
        }));
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("Serving v" + version + " (" + name + ", " + zip.Length + " bytes, sha256 " + digest + ")");
        Console.WriteLine("OUTRUN_UPDATE_API=" + prefix + "releases/latest");
        while (true) {
            HttpListenerContext context = listener.GetContext();
            string path = context.Request.Url.AbsolutePath;
            byte[] body = path == "/releases/latest" ? latest : path == "/download/" + name ? zip : null;
            Console.WriteLine(context.Request.HttpMethod + " " + path + (body == null ? " 404" : " 200"));
            context.Response.StatusCode = body == null ? 404 : 200;
            context.Response.ContentType = path.EndsWith(".zip") ? "application/zip" : "application/json";
            if (body != null) { context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
            context.Response.Close();
        }
    }
}
