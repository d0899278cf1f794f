// Stand-in for the game runtime (resources/outrun.exe), a host program that is not part of this
// project: it prints what it was started with, its folder and the fullscreen line of outrun.toml,
// and exits. Its product version comes from the build property RuntimeVersion.
using System;
using System.IO;
using System.Linq;

static class Program {
    static int Main(string[] args) {
        string folder = AppDomain.CurrentDomain.BaseDirectory, config = Path.Combine(folder, "outrun.toml");
        Console.WriteLine("outrun stand-in started in " + folder + (args.Length > 0 ? " with " + string.Join(" ", args) : ""));
        Console.WriteLine(File.Exists(config) ? File.ReadLines(config).FirstOrDefault(l => l.Trim().StartsWith("fullscreen")) ?? "no fullscreen line" : "no outrun.toml");
        return 0;
    }
}
