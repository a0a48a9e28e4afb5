/*
 * Installs an update from a zip archive described by a JSON plan file, which is the only argument,
 * and then hands control to the new version. Main checks the plan, the archive hash and the engine
 * marker, then extracts each zip entry into a sibling staging folder and checks it against the
 * package manifest. It reports "ready" in status.json and waits for a commit file, then for the
 * player to exit. It then swaps the install folder for the staged one, carrying the existing
 * separation engine and lyric runtime across, relaunches, and waits for a startup handshake.
 * Static flags record each completed move, so Rollback reverses only the steps that actually
 * happened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal class UpdateInstaller {
    /// <summary>
    /// Paths shared by every method and set once in Main; stage and backup are siblings of target
    /// with a per-run GUID suffix, so each swap is a rename of folders under the same parent.
    /// </summary>
    private static string work, stage, backup, target, engine, archive, exe;
    /// <summary>
    /// Each flag is set right after its step succeeds; Rollback and Main's catch block read them to
    /// decide which moves to reverse and whether the old version may be relaunched.
    /// </summary>
    private static bool movedOld, movedEngine, movedLyricRuntime, installed, committed, parentExited;
    /// <summary>
    /// The 8 MiB length limit matches the manifest size cap checked in Main.
    /// </summary>
    private static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
    private static Dictionary<string, object> plan;
    private static Process launched;
    private static Process parent;
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    /// <summary>
    /// Returns the process whose id is plan["pid"] only if its full image path equals target\exe,
    /// ignoring case. It returns null if that process has exited or does not exist, since
    /// GetProcessById throws ArgumentException then. A live process at any other path throws, which
    /// aborts the install before anything is moved.
    /// </summary>
    private static Process OpenParent() {
        Process p = null;
        try {
            p = Process.GetProcessById(Convert.ToInt32(plan["pid"]));
            if (p.HasExited) { p.Dispose(); return null; }
            StringBuilder name = new StringBuilder(32768);
            int size = name.Capacity;
            if (!QueryFullProcessImageName(p.Handle, 0, name, ref size)) {
                int error = Marshal.GetLastWin32Error();
                // A failed query on a process that has since exited counts as the process being
                // gone, not as an error.
                if (p.HasExited) { p.Dispose(); return null; }
                throw new Win32Exception(error);
            }
            if (!String.Equals(name.ToString(), Path.Combine(target, exe), StringComparison.OrdinalIgnoreCase)) throw new Exception("播放器进程身份不一致");
            return p;
        } catch (ArgumentException) {
            if (p != null) p.Dispose();
            return null;
        } catch {
            if (p != null) p.Dispose();
            throw;
        }
    }
    private static Dictionary<string, object> Read(string file) { return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); }
    /// <summary>
    /// Missing keys throw KeyNotFoundException; numbers become their text form.
    /// </summary>
    private static string Str(Dictionary<string, object> obj, string key) { return Convert.ToString(obj[key]); }
    /// <summary>
    /// Produces lowercase hex without dashes, so the plan and manifest hashes compare equal only
    /// when written in that form.
    /// </summary>
    private static string Sha(string file) { using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Writing to a .tmp file and then renaming it means a reader never sees a half-written
    /// status.json.
    /// </summary>
    private static void State(string phase, string error = "") {
        File.WriteAllText(Path.Combine(work, "status.json.tmp"), json.Serialize(new { phase = phase, error = error }));
        string file = Path.Combine(work, "status.json");
        if (File.Exists(file)) File.Delete(file);
        File.Move(file + ".tmp", file);
    }
    /// <summary>
    /// Appending the directory separator keeps C:\app2 from counting as below C:\app. A root is never below
    /// itself, which is why equality is checked separately.
    /// </summary>
    private static bool Below(string root, string file) { return Path.GetFullPath(file).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Walks from the folder up to its root and throws if any existing ancestor is a symbolic link
    /// or junction, so moves cannot pass through a link.
    /// </summary>
    private static void NoLinks(string folder) { for (DirectoryInfo d = new DirectoryInfo(folder); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new Exception("安装目录不能是符号链接"); }
    /// <summary>
    /// Maps a relative forward-slash name into stage. Names longer than 200 characters are
    /// rejected, as are names with backslashes, colons or a leading slash, and any segment that is
    /// empty, "." or "..", ends in a dot or space, holds invalid characters, or is a device name
    /// such as NUL or com1.txt. Names under resources/separation-engine/ are refused because that
    /// folder is carried over from the installed copy, not shipped in the package.
    /// </summary>
    private static string EntryPath(string name) {
        if (String.IsNullOrWhiteSpace(name) || name.Contains("\\") || name.Contains(":") || name.StartsWith("/") || name.Length > 200) throw new Exception("更新包包含无效路径");
        foreach (string part in name.Split('/')) if (part == "." || part == ".." || part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase)) throw new Exception("更新包包含保留路径");
        if (name.StartsWith("resources/separation-engine/", StringComparison.OrdinalIgnoreCase)) throw new Exception("普通更新不能覆盖分离引擎");
        string result = Path.GetFullPath(Path.Combine(stage, name.Replace('/', '\\')));
        if (!Below(stage, result)) throw new Exception("更新路径超出安装目录");
        return result;
    }
    /// <summary>
    /// Retries every 250 ms for up to 20 seconds on IOException, which covers files still locked by
    /// a process that is exiting; other exceptions propagate at once.
    /// </summary>
    private static void Move(string from, string to) { DateTime expires = DateTime.UtcNow.AddSeconds(20); while (true) try { Directory.Move(from, to); return; } catch (IOException) { if (DateTime.UtcNow >= expires) throw; Thread.Sleep(250); } }
    /// <summary>
    /// Quotes one argument by the Windows command-line rules: backslashes before a quote are
    /// doubled plus one, trailing backslashes are doubled before the closing quote, and others stay
    /// literal. Example: a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string value) { StringBuilder b = new StringBuilder("\""); int slashes = 0; foreach (char c in value) if (c == '\\') slashes++; else { if (c == '"') b.Append('\\', slashes * 2 + 1); else b.Append('\\', slashes); b.Append(c); slashes = 0; } b.Append('\\', slashes * 2); return b.Append('"').ToString(); }
    private static string Arguments(bool updated) {
        List<string> arguments = new List<string>();
        // Only --user-data-dir=… and --test-hidden are forwarded from restartArgs; every other
        // argument is dropped.
        if (plan.ContainsKey("restartArgs")) foreach (object value in (ArrayList)plan["restartArgs"]) {
            string text = Convert.ToString(value);
            if (text.StartsWith("--user-data-dir=", StringComparison.Ordinal) || text == "--test-hidden") arguments.Add(Quote(text));
        }
        // Passes the plan path only when a handshake token exists, so the new process can read the
        // token and write launched.json for ConfirmStartup.
        if (updated && plan.ContainsKey("handshakeToken")) arguments.Add(Quote("--mq-update-plan=" + Path.Combine(work, "plan.json")));
        return String.Join(" ", arguments.ToArray());
    }
    private static Process Launch(bool updated) { return Process.Start(new ProcessStartInfo { FileName = Path.Combine(target, exe), Arguments = Arguments(updated), WorkingDirectory = target, UseShellExecute = true }); }
    private static void InstallPlugins() {
        // Skips plugin installation whenever either forwarded flag is present; otherwise starts
        // the installer, if it exists, without waiting for it.
        if (plan.ContainsKey("restartArgs")) foreach (object value in (ArrayList)plan["restartArgs"]) if (Convert.ToString(value) == "--test-hidden" || Convert.ToString(value).StartsWith("--user-data-dir=", StringComparison.Ordinal)) return;
        string runtime=Path.Combine(target,"resources"),installer=Path.Combine(runtime,"plugin-setup","MQPluginInstaller.exe");
        if(!File.Exists(installer))return;
        Process.Start(new ProcessStartInfo { FileName=installer,Arguments=Quote("--resources="+runtime),WorkingDirectory=runtime,UseShellExecute=false,CreateNoWindow=true });
    }
    /// <summary>
    /// Polls every 200 ms for up to 20 seconds until no process with the same name has target\exe
    /// as its main module. Processes whose module cannot be read are treated as non-matching.
    /// </summary>
    private static void WaitForProcesses() {
        DateTime expires = DateTime.UtcNow.AddSeconds(20);
        while (true) {
            bool found = false;
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))) using (p) try { if (String.Equals(p.MainModule.FileName, Path.Combine(target, exe), StringComparison.OrdinalIgnoreCase) && !p.HasExited) found = true; } catch (InvalidOperationException) { } catch (Win32Exception) { }
            if (!found) return;
            if (DateTime.UtcNow >= expires) throw new Exception("播放器后台进程尚未退出，已保留原版本，请稍后重试");
            Thread.Sleep(200);
        }
    }
    private static void ConfirmStartup() {
        if (launched == null) throw new Exception("新版未能启动，已恢复上一个版本");
        // Without a token, a launch fails if the process exits within 5 seconds.
        if (!plan.ContainsKey("handshakeToken")) {
            if (launched.WaitForExit(5000)) throw new Exception("新版启动未完成，已恢复上一个版本");
            return;
        }
        // With a token, the new process has 60 seconds to write launched.json carrying the same
        // token, the plan's version and its own pid. A missing file or malformed JSON is retried,
        // and an early exit of the process fails at once.
        DateTime expires = DateTime.UtcNow.AddSeconds(60); string file = Path.Combine(work, "launched.json");
        while (true) {
            if (launched.HasExited) throw new Exception("新版启动未完成，已恢复上一个版本");
            try {
                Dictionary<string, object> acknowledgement = Read(file);
                if (Str(acknowledgement, "token") == Str(plan, "handshakeToken") && Str(acknowledgement, "version") == Str(plan, "version") && Convert.ToInt32(acknowledgement["pid"]) == launched.Id) return;
            } catch (IOException) { } catch (ArgumentException) { }
            if (DateTime.UtcNow >= expires) throw new Exception("新版界面启动超时，已恢复上一个版本");
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Kills the new process and its children with taskkill /T /F, so none of them keep files in
    /// target open during Rollback; each wait is capped at 10 seconds.
    /// </summary>
    private static void StopFailedLaunch() {
        if (launched == null || launched.HasExited) return;
        ProcessStartInfo info = new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe"), Arguments = "/PID " + launched.Id + " /T /F", CreateNoWindow = true, UseShellExecute = false };
        using (Process taskkill = Process.Start(info)) taskkill.WaitForExit(10000);
        launched.WaitForExit(10000);
    }
    /// <summary>
    /// Undoes Main's moves in reverse order: the installed folder goes back to stage, then the
    /// lyric runtime and the engine go back into backup, then backup goes back to target. Each step
    /// is gated by its flag and by the folder existing, and the last runs only when target is gone.
    /// </summary>
    private static void Rollback() { if (installed && Directory.Exists(target)) Move(target, stage); if (movedLyricRuntime && Directory.Exists(Path.Combine(stage, "resources", "lyric-ai"))) Move(Path.Combine(stage, "resources", "lyric-ai"), Path.Combine(backup, "resources", "lyric-ai")); if (movedEngine && Directory.Exists(Path.Combine(stage, "resources", "separation-engine"))) Move(Path.Combine(stage, "resources", "separation-engine"), Path.Combine(backup, "resources", "separation-engine")); if (movedOld && Directory.Exists(backup) && !Directory.Exists(target)) Move(backup, target); }
    [STAThread]
    private static int Main(string[] args) {
        try {
            // Exit codes: 2 for a wrong argument count, 1 for any failure, 0 for success.
            if (args.Length != 1) return 2;
            // work is the folder holding the plan; status.json, commit and launched.json are all
            // exchanged there.
            work = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            plan = Read(args[0]);
            Directory.SetCurrentDirectory(work);
            target = Path.GetFullPath(Str(plan, "target")).TrimEnd('\\'); archive = Path.GetFullPath(Str(plan, "archive")); exe = Str(plan, "executable");
            // The executable must be one fixed name present in target, target must have a parent,
            // and the archive must lie inside work.
            if (exe != "铭谦Music.exe" || Path.GetDirectoryName(target) == null || !File.Exists(Path.Combine(target, exe)) || !Below(work, archive)) throw new Exception("无效安装目录");
            NoLinks(target); NoLinks(work);
            // work inside target would be moved away together with target during the swap.
            if (Below(target, work) || String.Equals(target, work, StringComparison.OrdinalIgnoreCase)) throw new Exception("更新临时目录不能位于安装目录内");
            string id = Guid.NewGuid().ToString("N"); stage = target + ".updating-" + id; backup = target + ".previous-" + id; engine = Path.Combine(target, "resources", "separation-engine");
            // The engine is carried over rather than replaced, so the plan must name the hash of
            // the installed engine's marker file.
            if (Sha(Path.Combine(engine, ".bundle-complete")) != Str(plan, "engine")) throw new Exception("此版本需要完整安装包，当前分离引擎不匹配");
            if (Sha(archive) != Str(plan, "sha256")) throw new Exception("更新文件校验失败，未修改当前软件");
            Directory.CreateDirectory(stage);
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                // Caps the entry count at 6000 before any extraction.
                if (zip.Entries.Count > 6000) throw new Exception("更新包文件过多");
                var manifestEntry = zip.GetEntry("update-package.json"); if (manifestEntry == null || manifestEntry.Length > 8 * 1024 * 1024) throw new Exception("更新清单缺失");
                Dictionary<string, object> manifest; using (StreamReader reader = new StreamReader(manifestEntry.Open())) manifest = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                if (Str(manifest, "version") != Str(plan, "version") || Str(manifest, "product") != "solverex-music") throw new Exception("更新版本不一致");
                // Keys ignore case because Windows paths do; a duplicate manifest path makes Add
                // throw.
                Dictionary<string, Dictionary<string, object>> files = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
                foreach (object value in (ArrayList)manifest["files"]) {
                    Dictionary<string, object> item = (Dictionary<string, object>)value; string path = Str(item, "path"); EntryPath(path); files.Add(path, item);
                }
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long uncompressed = 0;
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    // The manifest entry is counted in seen but not extracted, which is why the
                    // final count expects files.Count + 1.
                    if (entry.FullName == "update-package.json") { if (!seen.Add(entry.FullName)) throw new Exception("重复清单"); continue; }
                    string result = EntryPath(entry.FullName);
                    // Every entry must be listed exactly once with a matching size. It must not be
                    // a Unix symlink, whose file type 0xA000 sits in the upper 16 bits of
                    // ExternalAttributes.
                    if (!seen.Add(entry.FullName) || !files.TryGetValue(entry.FullName, out Dictionary<string, object> fileRecord) || Convert.ToInt64(fileRecord["size"]) != entry.Length || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new Exception("更新包文件清单不匹配");
                    // The running uncompressed total is capped at 2^31 bytes (2 GiB).
                    uncompressed += entry.Length; if (uncompressed > 2147483648L) throw new Exception("更新包展开后过大");
                    Directory.CreateDirectory(Path.GetDirectoryName(result));
                    // CreateNew throws if the file exists, so two entries mapping to the same path
                    // fail here.
                    using (Stream input = entry.Open()) using (FileStream output = new FileStream(result, FileMode.CreateNew)) input.CopyTo(output);
                    if (Sha(result) != Str(fileRecord, "sha256")) throw new Exception("更新包内容校验失败");
                }
                // Requires every manifest file to have been extracted, plus the executable and
                // resources\app.asar.
                if (seen.Count != files.Count + 1 || !File.Exists(Path.Combine(stage, exe)) || !File.Exists(Path.Combine(stage, "resources", "app.asar"))) throw new Exception("更新包不完整");
            }
            // Copies uninstaller files such as unins000.exe into stage so they stay in place after
            // the swap; existing files are not overwritten.
            foreach (string uninstaller in Directory.GetFiles(target, "unins*", SearchOption.TopDirectoryOnly)) if (Regex.IsMatch(Path.GetFileName(uninstaller), "^unins\\d+\\.(exe|dat|msg)$", RegexOptions.IgnoreCase)) File.Copy(uninstaller, Path.Combine(stage, Path.GetFileName(uninstaller)), false);
            // Up to this point target is untouched; "ready" tells the caller that staging passed.
            parent = OpenParent(); State("ready");
            DateTime decisionExpires = DateTime.UtcNow.AddMinutes(5);
            // Without a commit file within five minutes the install is abandoned.
            while (!File.Exists(Path.Combine(work, "commit"))) { if (DateTime.UtcNow > decisionExpires) throw new Exception("更新安装已取消，保留当前软件"); Thread.Sleep(200); }
            committed = true;
            // A null parent means the player was already gone when OpenParent ran.
            if (parent != null && !parent.WaitForExit(90000)) throw new Exception("播放器尚未退出，未替换文件");
            parentExited = true;
            WaitForProcesses(); State("installing");
            // Order matters: the old install moves aside first, then the engine and optional lyric
            // runtime move into stage, and only then does stage become target.
            Move(target, backup); movedOld = true;
            Directory.CreateDirectory(Path.Combine(stage, "resources"));
            Move(Path.Combine(backup, "resources", "separation-engine"), Path.Combine(stage, "resources", "separation-engine")); movedEngine = true;
            // The lyric runtime is carried over only when the package did not ship its own copy.
            if (Directory.Exists(Path.Combine(backup, "resources", "lyric-ai")) && !Directory.Exists(Path.Combine(stage, "resources", "lyric-ai"))) { NoLinks(Path.Combine(backup, "resources", "lyric-ai")); Move(Path.Combine(backup, "resources", "lyric-ai"), Path.Combine(stage, "resources", "lyric-ai")); movedLyricRuntime = true; }
            Move(stage, target); installed = true;
            launched = Launch(true);
            ConfirmStartup();
            State("complete");
            // A plugin installer failure is recorded in a text file and does not change the exit
            // code.
            try { InstallPlugins(); } catch (Exception exception) { File.WriteAllText(Path.Combine(work, "plugin-installation-error.txt"), exception.Message); }
            return 0;
        } catch (Exception exception) {
            // The old version is relaunched only after a commit and a confirmed player exit, so no
            // second copy starts beside a still-running player.
            try { StopFailedLaunch(); Rollback(); if (work != null) State("error", exception.Message); if (committed && parentExited && File.Exists(Path.Combine(target, exe))) Launch(false); }
            catch (Exception recovery) { try { State("error", exception.Message + "；恢复失败：" + recovery.Message); } catch { } }
            return 1;
        } finally { if (parent != null) parent.Dispose(); }
    }
}
