/*
 * Manages a portable game installation under one root folder: it imports game files from a
 * package, migrates an older installation, applies fullscreen and shortcut extras, relocates save
 * data, and launches the game. Changes to the resources folder are built in a fresh .import-<guid>
 * stage folder and then committed. A journal is written before any move, so RecoverLocked can roll
 * back an interrupted commit or finish cleaning up a completed one. Import, Migrate, ApplyExtras
 * and SetUserData each hold the exclusive lock file, check that no outrun process from this
 * resources folder is running, and run recovery before acting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Outrun.Setup {
sealed class PortableGame {
    /// <summary>
    /// Root is the absolute folder with any trailing separator trimmed. Resources is Root\resources
    /// and Assets is resources\assets; all three are fixed at construction.
    /// </summary>
    internal readonly string Root, Resources, Assets;
    /// <summary>
    /// Used instead of File.Move because File.Move fails when the target exists. SetLastError lets
    /// callers turn a false return into a Win32Exception.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)] static extern bool MoveFileEx(string a, string b, uint flags);
    readonly JavaScriptSerializer json = new JavaScriptSerializer();

    internal PortableGame(string root) {
        Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // The length is checked after trimming, so a drive root like "D:\" becomes "D:" (2
        // characters) and is rejected, while "D:\a" (4) passes.
        if (Root.Length < 4) throw new IOException("Extract into a portable folder below a drive root.");
        Resources = Path.Combine(Root, "resources"); Assets = Path.Combine(Resources, "assets");
        Paths.CheckParents(Resources);
    }
    string ManifestPath { get { return Path.Combine(Resources, "import-manifest.json"); } }
    string JournalPath { get { return Path.Combine(Resources, ".import-journal.json"); } }
    static bool Exists(string p) { return File.Exists(p) || Directory.Exists(p); }
    /// <summary>
    /// Creates the destination's parent folder first, then moves a directory or a file depending on
    /// what the source is.
    /// </summary>
    static void Move(string a, string b) { Directory.CreateDirectory(Path.GetDirectoryName(b)); if (Directory.Exists(a)) Directory.Move(a, b); else File.Move(a, b); }
    /// <summary>
    /// Deletes directories recursively. A path that exists as neither a file nor a directory is
    /// ignored.
    /// </summary>
    static void Remove(string p) { Paths.CheckParents(p); if (Directory.Exists(p)) Directory.Delete(p, true); else if (File.Exists(p)) File.Delete(p); }
    internal void WriteJson(string path, object value) {
        // The temp name is a unique sibling of the target, so the final rename stays inside one
        // folder.
        string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N"); Paths.CheckParents(path);
        try {
            // CreateNew refuses to reuse an existing file, and Flush(true) pushes the bytes to
            // disk before the rename.
            using (var f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] b = Encoding.UTF8.GetBytes(json.Serialize(value)); f.Write(b,0,b.Length); f.Flush(true); }
            // Flag 9 combines replace-existing and write-through, so an existing JSON file is
            // swapped for the complete new one in one rename. If the rename fails, the finally
            // block removes the temp file.
            if (!MoveFileEx(tmp, path, 9)) throw new Win32Exception(Marshal.GetLastWin32Error());
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// FileShare.None makes any second open of the lock file fail with IOException while the
    /// returned stream is alive. DeleteOnClose removes the file when the caller disposes it.
    /// </summary>
    internal FileStream Lock() { Directory.CreateDirectory(Resources); Paths.CheckParents(Resources); return new FileStream(Path.Combine(Resources, ".import.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
    internal bool Ready() {
        // A journal that is still present means a commit has not been resolved, so the
        // installation never counts as ready until recovery runs.
        try { if (File.Exists(JournalPath)) return false;
        var m = json.Deserialize<ImportManifest>(File.ReadAllText(ManifestPath));
        // Accepts only manifest schema 1 with the exact title, revision, executable digest and
        // asset patch level checked here, and with a non-empty file list that includes
        // default.xex.
        if (m == null || m.schema != 1 || m.titleId != "58410968" || m.revision != "0.0.1.5" || m.xexSha256 != "1E97C08AF72DD19F674A03DA1B7DC15C8825EC2283F985D71DCC92B97B6775F0" || m.assetPatchVersion != 0 || m.files == null || m.files.Count == 0 || !m.files.Any(f=>f.path=="default.xex")) return false;
        // Each listed file must exist under Assets with exactly the byte length recorded by
        // AddManifest.
        foreach (var f in m.files) { string p = Paths.Child(Assets,f.path); if (!File.Exists(p) || new FileInfo(p).Length != f.bytes) return false; }
        // Readiness also needs GameValidation.Check to pass and outrun.toml to exist. IO, argument
        // and invalid-operation exceptions below all mean not ready.
        GameValidation.Check(Assets); return File.Exists(Path.Combine(Resources,"outrun.toml"));
        } catch(IOException){return false;}catch(ArgumentException){return false;}catch(InvalidOperationException){return false;}
    }
    internal static void ValidatePackage(string path) {
        // BitConverter.ToString gives uppercase hex pairs joined by dashes; removing the dashes
        // yields the same form as the stored digest.
        using (var package = new StfsPackage(path, false)) using (var sha = System.Security.Cryptography.SHA256.Create())
        if (BitConverter.ToString(sha.ComputeHash(package.ReadFile("default.xex"))).Replace("-", "") != "1E97C08AF72DD19F674A03DA1B7DC15C8825EC2283F985D71DCC92B97B6775F0")
            throw new InvalidDataException("Unsupported OutRun executable revision. This runtime requires version 0.0.1.5.");
    }
    internal static List<string> FindPackages(string folder, bool nested, CancellationToken cancel) {
        // Breadth-first scan; each queue entry holds a folder and its depth, starting at depth 0.
        var found = new List<string>(); var q = new Queue<Tuple<string, int>>(); q.Enqueue(Tuple.Create(Path.GetFullPath(folder), 0));
        int scanned = 0, dirs = 0;
        while (q.Count > 0) {
            cancel.ThrowIfCancellationRequested(); var item = q.Dequeue(); Paths.CheckParents(item.Item1);
            foreach (string f in Directory.EnumerateFiles(item.Item1)) {
                // Every file in a visited folder counts toward the 2048 limit, not just packages.
                cancel.ThrowIfCancellationRequested(); if (++scanned > 2048) throw new IOException("Choose a smaller package folder.");
                try {
                    // Only files whose first four bytes are LIVE, PIRS or "CON " go on to full
                    // validation. Shorter files are skipped.
                    using (var s = File.OpenRead(f)) { var m = new byte[4]; if (s.Read(m,0,4)!=4) continue; string magic = Encoding.ASCII.GetString(m); if (magic!="LIVE" && magic!="PIRS" && magic!="CON ") continue; }
                    // Packages that fail to open, fail validation or are unreadable are skipped
                    // silently rather than ending the scan.
                    ValidatePackage(f); found.Add(f);
                } catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) { }
            }
            // Subfolders are queued only in nested mode and only from depths 0 to 3, so the
            // deepest folder scanned is at depth 4.
            if (!nested || item.Item2 >= 4) continue;
            foreach (string d in Directory.EnumerateDirectories(item.Item1)) {
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                // Skips reparse points and folders with these names, compared case-insensitively,
                // in addition to the 256-folder limit.
                if (new[]{"resources","Game","userdata","cache","logs"}.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)) continue;
                if (++dirs > 256) throw new IOException("Choose a smaller package folder."); q.Enqueue(Tuple.Create(d, item.Item2+1));
            }
        }
        return found.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }
    /// <summary>
    /// The name is ".import-" plus 32 hex digits, 40 characters in all, which is the form that
    /// RecoverLocked and Recover accept.
    /// </summary>
    string NewStage() { string s = Path.Combine(Resources, ".import-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(s); return s; }
    internal static void CopyTree(string source, string dest, CancellationToken cancel) {
        Paths.CheckParents(source); Paths.CheckParents(dest); Directory.CreateDirectory(dest);
        // Copies never overwrite: an existing destination file makes File.Copy throw. Subfolders
        // recurse with the same token.
        foreach (string f in Directory.EnumerateFiles(source)) { cancel.ThrowIfCancellationRequested(); Paths.CheckParents(f); File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), false); }
        foreach (string d in Directory.EnumerateDirectories(source)) { cancel.ThrowIfCancellationRequested(); CopyTree(d, Path.Combine(dest, Path.GetFileName(d)), cancel); }
    }
    void AddManifest(string stage, string data, Dictionary<string,string> replacements) {
        var m = new ImportManifest();
        // Records each file's path relative to the data folder, with forward slashes, plus its
        // length. For example, ...\assets\media\a.bin becomes "media/a.bin". These entries are
        // what Ready later checks.
        foreach (string f in Directory.GetFiles(data, "*", SearchOption.AllDirectories)) m.files.Add(new ImportedFile { path = f.Substring(data.Length+1).Replace('\\','/'), bytes = new FileInfo(f).Length });
        string path = Path.Combine(stage,"manifest.json"); WriteJson(path,m); replacements.Add("import-manifest.json", path);
    }
    void FreshConfig(string stage, Dictionary<string,string> replacements) {
        // Adds a config only when none is already staged and resources has none, by copying
        // defaults.toml into the stage.
        if (replacements.ContainsKey("outrun.toml") || File.Exists(Path.Combine(Resources,"outrun.toml"))) return;
        string path = Path.Combine(stage,"config.toml"); File.Copy(Path.Combine(Resources,"defaults.toml"),path); replacements.Add("outrun.toml",path);
    }
    void Commit(string stage, Dictionary<string,string> replacements, CancellationToken cancel) {
        var j = new ImportJournal { stage = Path.GetFileName(stage) }; int n=0;
        // Each replacement key is a name under resources. For example, staged
        // "...\.import-<guid>\assets" becomes source "assets", the first entry gets backup
        // "backup/0", and existed records whether the target is there now.
        foreach (var r in replacements) j.moves.Add(new ImportMove{ source=r.Value.Substring(stage.Length+1), target=r.Key, backup="backup/"+(n++), existed=Exists(Paths.Child(Resources,r.Key))});
        // The journal is on disk before the first move, so a crash mid-commit leaves enough
        // information to undo it.
        cancel.ThrowIfCancellationRequested(); WriteJson(JournalPath,j);
        // Each existing target is moved into its backup slot before the staged item takes its
        // place. Once all moves succeed, the journal is rewritten with committed set. On any
        // failure, recovery reverses the moves and the error is rethrown.
        try { n=0; foreach (var m in j.moves) { string t=Paths.Child(Resources,m.target), s=Paths.Child(stage,m.source), b=Paths.Child(stage,m.backup); if(m.existed)Move(t,b); Move(s,t);} j.committed=true; WriteJson(JournalPath,j);} catch { RecoverLocked(); throw; }
        // With committed set, recovery only deletes the stage, including the backups, and the
        // journal.
        RecoverLocked();
    }
    /// <summary>
    /// Whitelists every name that Import, Migrate, FreshConfig and ApplyExtras can place under
    /// resources, including the pre-LAN config backups that Migrate picks up.
    /// </summary>
    bool AllowedTarget(string name) { return new[]{"assets","userdata","cache","logs","outrun.toml","pc-settings.toml","multiplayer-settings.toml","import-manifest.json"}.Contains(name) || Regex.IsMatch(name, @"^outrun\.toml\.before-lan-[A-Za-z0-9-]+\.bak$"); }
    void RecoverLocked() {
        if (!File.Exists(JournalPath)) return;
        var j=json.Deserialize<ImportJournal>(File.ReadAllText(JournalPath)); Guid guid;
        // A stage name that is not the 40-character ".import-<guid>" form, or has no move list,
        // stops recovery before anything is touched.
        if (j==null || j.stage==null || j.stage.Length!=40 || !j.stage.StartsWith(".import-") || !Guid.TryParseExact(j.stage.Substring(8),"N",out guid) || j.moves==null) throw new IOException("Invalid import journal. Keep resources intact and report the error.");
        string st=Paths.Child(Resources,j.stage);
        // Every target, source and backup path passes through these checks before any file is
        // moved, so a throw here leaves the folders as they are.
        foreach (var m in j.moves) { if(!AllowedTarget(m.target))throw new IOException("Invalid journal target."); Paths.Child(Resources,m.target);Paths.Child(st,m.source);Paths.Child(st,m.backup); }
        // Moves are undone in reverse order. A present backup is restored over whatever now holds
        // the target. A target that did not exist before, whose staged source is gone, was moved
        // in by the commit and is removed. Entries that failed before their backup step are left
        // alone.
        if (!j.committed) foreach (var m in j.moves.AsEnumerable().Reverse()) { string t=Paths.Child(Resources,m.target), s=Paths.Child(st,m.source), b=Paths.Child(st,m.backup); if(Exists(b)) { if(Exists(t))Remove(t); Move(b,t);} else if(!m.existed && !Exists(s) && Exists(t)) Remove(t); }
        if (Directory.Exists(st)) Remove(st);
        // The journal is deleted last, so an interruption during cleanup is simply repeated next
        // time.
        File.Delete(JournalPath);
    }
    /// <summary>
    /// After resolving any journal, also deletes leftover stage folders from runs that stopped
    /// before writing a journal. Only names matching the 40-character guid form are removed.
    /// </summary>
    internal void Recover() { using (Lock()) { RecoverLocked(); foreach (string dir in Directory.GetDirectories(Resources,".import-*")) { string n=Path.GetFileName(dir); Guid g; if(n.Length==40 && Guid.TryParseExact(n.Substring(8),"N",out g)) Remove(dir);} } }
    internal void CheckNotRunning() {
        foreach (Process p in Process.GetProcessesByName("outrun")) using (p) {
            // Only an outrun process whose executable sits in this Resources folder blocks the
            // operation.
            try { if (string.Equals(Path.GetDirectoryName(p.MainModule.FileName), Resources, StringComparison.OrdinalIgnoreCase)) throw new IOException("Close this OutRun copy before changing game files."); }
            catch (Win32Exception) { throw new IOException("Close OutRun before importing or changing settings."); }
        }
    }

    internal void Import(string packagePath, Action<int,string> report, CancellationToken cancel) {
        using (Lock()) { CheckNotRunning();
            // Recovery runs first, so a half-finished earlier commit is rolled back before
            // readiness is judged.
            RecoverLocked(); if (Ready()) throw new IOException("Game files are already imported. Your working installation has been preserved.");
            // The package's executable hash is checked before anything is extracted.
            ValidatePackage(packagePath); cancel.ThrowIfCancellationRequested();
            string stage=NewStage(); try {
                var repl=new Dictionary<string,string>(); string outAssets=Path.Combine(stage,"assets");
                // Extraction progress is scaled into 0–90; for example, 50 is reported as 45.
                using (var p=new StfsPackage(packagePath,false)) p.Extract(outAssets,(x,s)=>report(x*90/100,"Importing game files"),cancel);
                // The manifest is built after extraction so it lists exactly the staged assets.
                // The config is added before the commit so the assets, config and manifest all
                // land in one journaled commit.
                GameValidation.Check(outAssets); repl.Add("assets",outAssets); FreshConfig(stage,repl); AddManifest(stage,outAssets,repl); report(95,"Finishing import…"); Commit(stage,repl,cancel); report(100,"Ready to play.");
            } finally { if(!File.Exists(JournalPath)&&Directory.Exists(stage))Remove(stage); }
        }
    }

    internal string LegacyResources(string folder) {
        // The first of folder\Game, folder\resources and folder itself that contains
        // assets\default.xex wins.
        foreach (string candidate in new[]{Path.Combine(folder,"Game"),Path.Combine(folder,"resources"),folder}) if (File.Exists(Path.Combine(candidate,"assets","default.xex"))) return Path.GetFullPath(candidate);
        return null;
    }
    internal List<string> NearbyLegacy() {
        var r = new List<string>();
        // Looks in Root, its parent and a sibling setup folder, skipping this Resources folder and
        // duplicates.
        foreach (string c in new[]{Root, Path.GetDirectoryName(Root), Path.Combine(Path.GetDirectoryName(Root),"OutRun Online Arcade Setup")}) {
            string candidate = LegacyResources(c); if (candidate != null && !string.Equals(candidate, Resources, StringComparison.OrdinalIgnoreCase) && !r.Contains(candidate)) r.Add(candidate);
        }
        return r;
    }

    internal void Migrate(string source, Action<int,string> report, CancellationToken cancel) {
        using (Lock()) { CheckNotRunning(); RecoverLocked(); if (Ready()) throw new IOException("This installation is already ready. Migration will not overwrite it.");
            // The source must resolve to a legacy resources folder other than this one, and its
            // assets must pass validation before copying starts.
            source=LegacyResources(source); if(source==null)throw new IOException("Drop the existing installation folder containing Game/assets."); Paths.CheckParents(source); if(string.Equals(source,Resources,StringComparison.OrdinalIgnoreCase))throw new IOException("Choose the old installation, not this resources folder."); GameValidation.Check(Path.Combine(source,"assets"));
            string stage=NewStage(); try {
            // Files are copied, not moved, so the old installation stays intact. The copy is
            // validated again in the stage.
            var repl=new Dictionary<string,string>(); string outAssets=Path.Combine(stage,"assets"); report(5,"Copying existing game files…"); CopyTree(Path.Combine(source,"assets"),outAssets,cancel); GameValidation.Check(outAssets); repl.Add("assets",outAssets);
            var extras=new List<string>{"userdata","cache","logs","outrun.toml","pc-settings.toml","multiplayer-settings.toml"}; extras.AddRange(Directory.GetFiles(source,"outrun.toml.before-lan-*.bak").Select(Path.GetFileName));
            // Each extra present in the source is refused if resources already has it, so the
            // commit never replaces user data here. Folders are copied recursively and files
            // singly.
            foreach (string e in extras) { string src=Path.Combine(source,e), dst=Path.Combine(Resources,e), outp=Path.Combine(stage,e); if(Exists(src)){if(Exists(dst))throw new IOException("Both locations contain "+e+". Choose a fresh portable folder to preserve both."); if(Directory.Exists(src))CopyTree(src,outp,cancel);else File.Copy(src,outp);repl.Add(e,outp);} }
            // When the source supplied outrun.toml, FreshConfig adds nothing.
            FreshConfig(stage,repl); AddManifest(stage,outAssets,repl); report(95,"Finishing migration…"); Commit(stage,repl,cancel); report(100,"Ready to play. Old installation preserved.");
            } finally{ if(!File.Exists(JournalPath)&&Directory.Exists(stage))Remove(stage);}
        }
    }

    internal void ApplyExtras(bool fullscreen, bool shortcut, string desktop=null) {
        // Does nothing when neither option is chosen.
        if(!fullscreen&&!shortcut)return;
        using (Lock()) {
            CheckNotRunning();RecoverLocked();if(!Ready())throw new IOException("Import the game before applying Extras.");
            string link=Path.Combine(desktop??Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"OutRun Online Arcade.lnk");
            // The shortcut check comes before any config change, so a refusal leaves the settings
            // untouched.
            if(shortcut && Exists(link))throw new IOException("An OutRun shortcut already exists. It was preserved. Uncheck Create desktop shortcut to play.");
            if(fullscreen){
                string runtimePath=Path.Combine(Resources,"outrun.toml"); string text=File.ReadAllText(runtimePath);
                // Matches a whole line beginning with optional blanks, the key fullscreen and "=".
                // [^\r\n]* stops before a CR, so "  fullscreen=false\r\n" becomes "fullscreen =
                // true\r\n".
                var regex=new Regex(@"(?m)^[ \t]*fullscreen[ \t]*=[^\r\n]*");
                if(regex.Matches(text).Count>1)throw new IOException("Duplicate fullscreen setting.");
                // With no fullscreen line, one is prepended at the top.
                text=regex.IsMatch(text)?regex.Replace(text,"fullscreen = true"):"fullscreen = true\n"+text;
                string stage=NewStage(); try{
                    // UTF8Encoding(false) writes the file without a byte-order mark.
                    var repl=new Dictionary<string,string>(); string sp=Path.Combine(stage,"config.toml"); File.WriteAllText(sp,text,new UTF8Encoding(false)); repl.Add("outrun.toml",sp);
                    // pc-settings.toml is changed only if it exists, and it must hold exactly one
                    // fullscreen line. It is staged so both files commit together.
                    string nativePath=Path.Combine(Resources,"pc-settings.toml"); if(File.Exists(nativePath)){string nativeText=File.ReadAllText(nativePath); if(regex.Matches(nativeText).Count!=1)throw new IOException("Invalid native fullscreen setting."); string np=Path.Combine(stage,"pc.toml"); File.WriteAllText(np,regex.Replace(nativeText,"fullscreen = true"),new UTF8Encoding(false)); repl.Add("pc-settings.toml",np);}
                    // Passed CancellationToken.None, so this commit cannot be cancelled once
                    // started.
                    Commit(stage,repl,CancellationToken.None);
                } finally{if(!File.Exists(JournalPath)&&Directory.Exists(stage))Remove(stage);}                
            }
            // The shortcut is created after the config commit and outside the journal.
            if(shortcut)CreateShortcut(link);
        }
    }

    // ---- Save data folder ------------------------------------------------
    internal string DefaultUserData { get { return Path.Combine(Resources,"userdata"); } }
    string UserDataLocationPath { get { return Path.Combine(Resources,"userdata-location.txt"); } }
    internal string UserData {
        get {
            // Trims whitespace and a leading byte-order mark. Only a non-empty rooted path is
            // used, normalized without a trailing separator.
            try { if (File.Exists(UserDataLocationPath)) { string v = File.ReadAllText(UserDataLocationPath,Encoding.UTF8).Trim().TrimStart('\uFEFF'); if (v.Length>0 && Path.IsPathRooted(v)) return Path.GetFullPath(v).TrimEnd(Path.DirectorySeparatorChar); } }
            catch (IOException) { } catch (ArgumentException) { } catch (NotSupportedException) { }
            // An unreadable or invalid location file falls back to the default folder.
            return DefaultUserData;
        }
    }
    internal bool IsDefaultUserData(string path) { return SamePath(path, DefaultUserData); }
    /// <summary>
    /// Compares full paths case-insensitively with trailing separators removed.
    /// </summary>
    static bool SamePath(string a, string b) { string x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar); return string.Equals(x, Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
    static bool Inside(string path, string folder) {
        // A trailing separator is added to both paths so that "C:\Games2" does not count as inside
        // "C:\Games". Any folder counts as inside itself.
        string p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return p.StartsWith(f, StringComparison.OrdinalIgnoreCase);
    }
    static bool HasFiles(string folder) { return Directory.Exists(folder) && Directory.EnumerateFiles(folder,"*",SearchOption.AllDirectories).Any(); }

    internal static string CheckUserDataFolder(string path, string resources, string defaultUserData) {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new IOException("Choose a full folder path for saves and user data.");
        path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // "D:\" becomes "D:" after trimming and equals its own trimmed root, so it is rejected.
        if (Path.GetPathRoot(path).TrimEnd(Path.DirectorySeparatorChar).Equals(path, StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose a folder, not the top of a drive.");
        // The conventional folder stays inside this installation; anywhere
        // else must be outside, so the move can never nest into its own
        // source or swallow the games.
        if (!SamePath(path, defaultUserData) && (Inside(path, resources) || Inside(resources, path))) throw new IOException("Choose a folder outside this game's resources folder, or use Default.");
        return path;
    }

    internal string SetUserData(string target) {
        using (Lock()) { CheckNotRunning(); RecoverLocked();
            target = CheckUserDataFolder(target, Resources, DefaultUserData);
            string old = UserData;
            // Returns null when the chosen folder is already the current one; nothing is written.
            if (SamePath(target, old)) return null;
            Directory.CreateDirectory(target);
            string message;
            // Saves already in the target take precedence, and nothing is copied over them.
            if (HasFiles(target)) message = "Using the saves already in " + target + ".";
            else if (HasFiles(old)) { if (Inside(target, old)) throw new IOException("Choose a folder outside the current save folder, or one that already holds saves."); CopyTree(old, target, CancellationToken.None); message = "Saves copied to " + target + ". The old folder was kept."; }
            else message = "Saves will be stored in " + target + ".";
            // Choosing the default removes the location file. Any other folder is written with a
            // trailing CRLF to a temp file and renamed over the location file with the same
            // replace flags as WriteJson.
            if (IsDefaultUserData(target)) { if (File.Exists(UserDataLocationPath)) File.Delete(UserDataLocationPath); }
            else { string tmp = UserDataLocationPath + ".tmp-" + Guid.NewGuid().ToString("N"); try { File.WriteAllText(tmp, target + "\r\n", new UTF8Encoding(false)); if(!MoveFileEx(tmp,UserDataLocationPath,9))throw new Win32Exception(Marshal.GetLastWin32Error()); } finally { if(File.Exists(tmp))File.Delete(tmp);} }
            return message;
        }
    }

    void CreateShortcut(string link) {
        Paths.CheckParents(link); Directory.CreateDirectory(Path.GetDirectoryName(link));
        // The shortcut is first saved under a temp name in the destination folder.
        string temp=Path.Combine(Path.GetDirectoryName(link),".outrun-"+Guid.NewGuid().ToString("N")+".lnk"); object shell=null,shortcut=null;
        // WScript.Shell is created by late-bound COM. The shortcut targets the launcher in Root,
        // with Root as its working folder and the launcher's first icon.
        try { Type t=Type.GetTypeFromProgID("WScript.Shell"); shell=Activator.CreateInstance(t); shortcut=t.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{temp}); string exe=Path.Combine(Root,"OutRun Online Arcade.exe");
            foreach (var item in new Dictionary<string,string>{{"TargetPath",exe},{"WorkingDirectory",Root},{"IconLocation",exe+",0"},{"Description","OutRun Online Arcade"}}) shortcut.GetType().InvokeMember(item.Key,System.Reflection.BindingFlags.SetProperty,null,shortcut,new object[]{item.Value});
            // File.Move does not overwrite, so a shortcut that appeared in the meantime makes this
            // throw. The finally block releases both COM objects and removes the temp file.
            shortcut.GetType().InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,shortcut,null); File.Move(temp,link);
        } finally { if(shortcut!=null)Marshal.FinalReleaseComObject(shortcut); if(shell!=null)Marshal.FinalReleaseComObject(shell); if(File.Exists(temp))File.Delete(temp);}        
    }
    internal ProcessStartInfo LaunchInfo() {
        // Launching needs a ready import and resources\outrun.exe.
        if(!Ready()) throw new IOException("Browse for your original game package first.");
        string exe=Path.Combine(Resources,"outrun.exe"); if(!File.Exists(exe)) throw new IOException("Extract the complete portable ZIP including resources.");
        // Starts the executable directly, without the shell, with Resources as its working folder.
        return new ProcessStartInfo(exe){WorkingDirectory=Resources,UseShellExecute=false};
    }
    /// <summary>
    /// Pending recovery runs under the lock before start, and the lock is released once
    /// Process.Start returns.
    /// </summary>
    internal void Launch() { using (Lock()) { RecoverLocked(); Process.Start(LaunchInfo()); } }
}
}
