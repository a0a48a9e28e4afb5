// Runs the built UpdateInstaller.exe as the README's start command does (mono, MONO_IOMAP=all, stubs/ on PATH)
// and plays the player's part: wait for status ready, then write commit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

public class UpdateInstallerTests {
    const string Exe = "铭谦Music.exe";
    /// <summary>
    /// The test binary sits four directory levels below the repository root, so this climbs from
    /// AppContext.BaseDirectory to the root that every other path here is built from.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// Player and PluginInstaller are the stub programs' bytes, read once and reused. They serve
    /// both as installed files and as packaged files.
    /// </summary>
    static readonly byte[] Player = File.ReadAllBytes(Path.Combine(Root, "stubs/Player/bin/Debug/net48/Player.exe"));
    static readonly byte[] PluginInstaller = File.ReadAllBytes(Path.Combine(Root, "stubs/MQPluginInstaller/bin/Debug/net48/MQPluginInstaller.exe"));

    /// <summary>
    /// Gives a lowercase hex SHA-256, the form the plan and manifest hashes are compared in here.
    /// </summary>
    static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);
    static void Write(string file, byte[] data) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, data); }
    static void Put(ZipArchive zip, string name, byte[] data) { using (Stream s = zip.CreateEntry(name).Open()) s.Write(data); }
    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, for a file written after the installer
    /// exits. If the file never appears, File.ReadAllText throws and fails the test.
    /// </summary>
    static string WaitFor(string file) { for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100); return File.ReadAllText(file); }

    /// <summary>
    /// Each argument goes into ArgumentList rather than one command string, so paths containing
    /// spaces reach the installer intact.
    /// </summary>
    static Process Start(params string[] args) {
        ProcessStartInfo info = new ProcessStartInfo("mono") { UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/UpdateInstaller.exe"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["MONO_IOMAP"] = "all";
        // Prepending the stubs folder makes commands it contains win over same-named ones
        // elsewhere on PATH.
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        return Process.Start(info);
    }

    /// <summary>A good install folder, package and plan; each test changes a part before Run.</summary>
    public class Setup {
        /// <summary>
        /// Each Setup gets its own temporary folder, so tests never share an install or work
        /// folder.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName, App;
        public string Work;
        /// <summary>
        /// Files is the package content. Run builds both the manifest and the zip entries from it,
        /// so changing it keeps them consistent with each other.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new() { [Exe] = Player, ["resources/app.asar"] = Bytes("new") };
        public readonly Dictionary<string, object> Manifest = new() { ["product"] = "solverex-music", ["version"] = "2.0.0" };
        public readonly Dictionary<string, object> Plan;
        /// <summary>
        /// EditZip runs after the manifest and entries are written, letting a test make the zip
        /// disagree with the manifest.
        /// </summary>
        public Action<ZipArchive> EditZip = zip => { };

        /// <summary>
        /// The installed tree holds the old resource plus engine, lyric and uninstaller files that
        /// the package never carries, so tests can check they survive or are restored.
        /// </summary>
        public Setup() {
            App = Path.Combine(Folder, "app"); Work = Path.Combine(Folder, "update");
            Write(Path.Combine(App, Exe), Player);
            Write(Path.Combine(App, "resources/app.asar"), Bytes("old"));
            Write(Path.Combine(App, "resources/separation-engine/.bundle-complete"), Bytes("engine"));
            Write(Path.Combine(App, "resources/lyric-ai/model"), Bytes("lyrics"));
            Write(Path.Combine(App, "unins000.exe"), Bytes("uninstaller"));
            using Process ended = Process.Start("true"); ended.WaitForExit();
            // The pid is taken from a process that has already been waited for, so it names a
            // process that has ended. The engine hash matches the installed .bundle-complete
            // content.
            Plan = new() { ["pid"] = ended.Id, ["target"] = App, ["executable"] = Exe, ["engine"] = Hash(Bytes("engine")), ["version"] = "2.0.0", ["handshakeToken"] = "token" };
        }

        /// <summary>
        /// Returns null on IOException, for example before status.json exists, so the polling loop
        /// in Run keeps waiting.
        /// </summary>
        public string Status(string key) { try { return JsonDocument.Parse(File.ReadAllText(Path.Combine(Work, "status.json"))).RootElement.GetProperty(key).GetString(); } catch (IOException) { return null; } }

        /// <summary>
        /// Plays the player's side: writes the package and plan, starts the installer, waits for
        /// phase ready, then writes commit and returns the exit code.
        /// </summary>
        public int Run() {
            string package = Path.Combine(Work, "package.zip"), plan = Path.Combine(Work, "plan.json");
            Directory.CreateDirectory(Work);
            // Every entry carries path, byte length and hash. For example, "new" is listed with
            // size 3 and the hash of those three bytes.
            Manifest["files"] = Files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Hash(f.Value) });
            // ZipArchiveMode.Update creates package.zip when it does not exist.
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Update)) {
                Put(zip, "update-package.json", JsonSerializer.SerializeToUtf8Bytes(Manifest));
                foreach (var file in Files) Put(zip, file.Key, file.Value);
                EditZip(zip);
            }
            // TryAdd keeps an archive or sha256 a fault already set, and otherwise fills in the
            // real package and its hash.
            Plan.TryAdd("archive", package); Plan.TryAdd("sha256", Hash(File.ReadAllBytes(package)));
            File.WriteAllText(plan, JsonSerializer.Serialize(Plan));
            using Process installer = Start(plan);
            // Stops polling when the installer exits or reports ready. Commit is written either
            // way, so a refusing installer that has already exited is not waited on forever.
            while (!installer.WaitForExit(100) && Status("phase") != "ready") { }
            File.WriteAllText(Path.Combine(Work, "commit"), "");
            installer.WaitForExit();
            return installer.ExitCode;
        }

        public string Read(string file) => File.ReadAllText(Path.Combine(App, file));
        /// <summary>
        /// Lists every file under App with its hash in sorted order. Paths under Work are dropped,
        /// because when Work is placed inside App the installer's own files would otherwise change
        /// the snapshot.
        /// </summary>
        public string Snapshot() => String.Join("\n", Directory.GetFiles(App, "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(Work)).Order().Select(f => f + " " + Hash(File.ReadAllBytes(f))));
    }

    [Fact]
    public void WrongArgumentCountExitsWithTwo() {
        // Both no arguments and two arguments must give exit code 2.
        foreach (string[] args in new[] { new string[0], new[] { "a.json", "b.json" } }) using (Process installer = Start(args)) { installer.WaitForExit(); Assert.Equal(2, installer.ExitCode); }
    }

    [Fact]
    public void UpdateWithHandshakeCarriesAddOnsOver() {
        Setup s = new Setup();
        string data = Path.Combine(s.Folder, "data dir");
        // The log assertion below shows "--other" is not passed on, while the user-data-dir
        // argument is.
        s.Plan["restartArgs"] = new[] { "--user-data-dir=" + data, "--other" };
        s.Files["resources/plugin-setup/MQPluginInstaller.exe"] = Bytes("not run for a custom data folder");
        Assert.Equal(0, s.Run());
        Assert.Equal("complete", s.Status("phase"));
        foreach (var file in s.Files) Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(s.App, file.Key)));
        Assert.Equal("engine", s.Read("resources/separation-engine/.bundle-complete"));
        Assert.Equal("lyrics", s.Read("resources/lyric-ai/model"));
        Assert.Equal("uninstaller", s.Read("unins000.exe"));
        // The replaced tree must survive as exactly one app.previous-* folder beside app, still
        // holding the old resource.
        Assert.Equal("old", File.ReadAllText(Path.Combine(Directory.GetDirectories(s.Folder, "app.previous-*").Single(), "resources/app.asar")));
        // The stub player logs its arguments tab-separated, ending with a newline.
        string[] arguments = s.Read("player.log").TrimEnd('\n').Split('\t');
        Assert.Equal(new[] { "--user-data-dir=" + data, "--mq-update-plan=" + Path.Combine(s.Work, "plan.json") }, arguments);
        Assert.False(File.Exists(Path.Combine(s.Work, "plugin-installation-error.txt")));
    }

    [Fact]
    public void UpdateRunsThePluginInstaller() {
        Setup s = new Setup();
        s.Files["resources/plugin-setup/MQPluginInstaller.exe"] = PluginInstaller;
        Assert.Equal(0, s.Run());
        Assert.Equal("complete", s.Status("phase"));
        // WaitFor is needed because this log may be written after the installer has exited.
        Assert.Equal("--resources=" + Path.Combine(s.App, "resources") + "\n", WaitFor(Path.Combine(s.App, "resources/plugin-setup/plugin-setup.log")));
    }

    [Fact]
    public void PluginInstallerFailureStillCompletes() {
        Setup s = new Setup();
        s.Files["resources/plugin-setup/MQPluginInstaller.exe"] = Bytes("not a program");
        Assert.Equal(0, s.Run());
        Assert.Equal("complete", s.Status("phase"));
        Assert.True(File.Exists(Path.Combine(s.Work, "plugin-installation-error.txt")));
    }

    [Fact]
    public void UpdateWithoutTokenCompletesWhenThePlayerKeepsRunning() {
        Setup s = new Setup();
        // Without a handshake token, success rests on the relaunched player staying alive.
        // "--test-hidden" is the only argument it receives.
        s.Plan.Remove("handshakeToken"); s.Plan["restartArgs"] = new[] { "--test-hidden" };
        Assert.Equal(0, s.Run());
        Assert.Equal("complete", s.Status("phase"));
        Assert.Equal("--test-hidden\n", s.Read("player.log"));
    }

    [Fact]
    public void LaunchWithoutTokenThatClosesAtOnceIsRolledBack() {
        Setup s = new Setup();
        s.Plan.Remove("handshakeToken");
        // The plugin installer stand-in closes as soon as it has logged, as a crashing player would.
        s.Files[Exe] = PluginInstaller;
        Assert.Equal(1, s.Run());
        Assert.Equal("新版启动未完成，已恢复上一个版本", s.Status("error"));
        AssertRolledBack(s);
    }

    [Fact]
    public void LaunchThatFailsIsRolledBack() {
        Setup s = new Setup();
        s.Files[Exe] = Bytes("not a program");
        Assert.Equal(1, s.Run());
        Assert.Equal("error", s.Status("phase"));
        AssertRolledBack(s);
    }

    /// <summary>
    /// A rollback puts back the original executable and old resource and keeps the untouched
    /// add-ons. A log of only "\n" means the player was started again with no arguments.
    /// </summary>
    static void AssertRolledBack(Setup s) {
        Assert.Equal(Player, File.ReadAllBytes(Path.Combine(s.App, Exe)));
        Assert.Equal("old", s.Read("resources/app.asar"));
        Assert.Equal("engine", s.Read("resources/separation-engine/.bundle-complete"));
        Assert.Equal("lyrics", s.Read("resources/lyric-ai/model"));
        Assert.Equal("\n", WaitFor(Path.Combine(s.App, "player.log")));
    }

    /// <summary>
    /// Each action breaks one item of an otherwise good setup, paired with text the error must
    /// contain.
    /// </summary>
    public static TheoryData<Action<Setup>, string> PlanFaults => new() {
        { s => s.Plan["sha256"] = Hash(Bytes("other")), "更新文件校验失败，未修改当前软件" },
        { s => s.Plan["engine"] = Hash(Bytes("other")), "此版本需要完整安装包，当前分离引擎不匹配" },
        { s => s.Plan["executable"] = "unins000.exe", "无效安装目录" },
        { s => s.Plan["archive"] = Path.Combine(s.Folder, "package.zip"), "无效安装目录" },
        { s => s.Work = Path.Combine(s.App, "update"), "更新临时目录不能位于安装目录内" },
        { s => { Directory.Move(s.App, s.App + "-real"); Directory.CreateSymbolicLink(s.App, s.App + "-real"); }, "安装目录不能是符号链接" },
        { s => s.Plan["version"] = "3.0.0", "更新版本不一致" },
    };

    /// <summary>
    /// "longer" differs in size from the listed 3 bytes, so the manifest check fails first. "NEW"
    /// has the same 3 bytes but a different hash, so only the content check catches it.
    /// </summary>
    public static TheoryData<Action<Setup>, string> PackageFaults => new() {
        { s => s.EditZip = zip => Put(zip, "extra.txt", Bytes("x")), "更新包文件清单不匹配" },
        { s => s.EditZip = zip => { zip.GetEntry("resources/app.asar").Delete(); Put(zip, "resources/app.asar", Bytes("longer")); }, "更新包文件清单不匹配" },
        { s => s.EditZip = zip => { zip.GetEntry("resources/app.asar").Delete(); Put(zip, "resources/app.asar", Bytes("NEW")); }, "更新包内容校验失败" },
        { s => s.Files["resources/../app.asar"] = Bytes("x"), "更新包包含保留路径" },
        { s => s.Files["resources\\x"] = Bytes("x"), "更新包包含无效路径" },
        { s => s.Files["resources/separation-engine/.bundle-complete"] = Bytes("x"), "普通更新不能覆盖分离引擎" },
        { s => { s.Files["link"] = Bytes("/etc/passwd"); s.EditZip = zip => zip.GetEntry("link").ExternalAttributes = unchecked((int)0xA1FF0000); }, "更新包文件清单不匹配" },
        { s => s.Manifest["product"] = "other", "更新版本不一致" },
        { s => s.EditZip = zip => zip.GetEntry("update-package.json").Delete(), "更新清单缺失" },
        { s => s.Files.Remove(Exe), "更新包不完整" },
        { s => s.Files.Remove("resources/app.asar"), "更新包不完整" },
        { s => s.Files["unins000.exe"] = Bytes("packaged"), "unins000.exe" },
    };

    [Theory]
    [MemberData(nameof(PlanFaults))]
    [MemberData(nameof(PackageFaults))]
    public void RefusedPlanOrPackageLeavesTheInstallUntouched(Action<Setup> fault, string message) {
        Setup s = new Setup();
        fault(s);
        // The snapshot is taken after the fault, so changes the fault itself makes, such as
        // turning App into a symbolic link, are part of the baseline.
        string before = s.Snapshot();
        Assert.Equal(1, s.Run());
        Assert.Equal("error", s.Status("phase"));
        Assert.Contains(message, s.Status("error"));
        // The install tree must be byte-for-byte unchanged after a refused run.
        Assert.Equal(before, s.Snapshot());
    }
}
