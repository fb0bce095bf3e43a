/*
 * Decides at startup whether to install or update a Java-based launcher, then starts it. Main
 * fetches a version string from the server and compares it with the one stored under the local
 * TORMENIX folder. It then either starts the launcher directly or shows a small progress window.
 * Once shown, that window downloads a zip, unpacks it into the local folder and the user's
 * .minecraft folder, records the new version, starts the launcher and closes. Root and
 * LatestVersion are shared statics set before the window opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Windows.Forms;

class Bootstrap : Form {
    /// <summary>
    /// Base URL for version.txt and the zip; the environment variable takes precedence when it is
    /// set.
    /// </summary>
    static readonly string SERVER = Environment.GetEnvironmentVariable("BOOTSTRAP_SERVER") ?? "https://launcher-downloads.example";
    /// <summary>
    /// Written as the installed version only when the server version is unknown.
    /// </summary>
    const string VERSION = "24";
    static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORMENIX");
    /// <summary>
    /// Set by Main before the form exists and read when the download finishes.
    /// </summary>
    static string LatestVersion = null;
    ProgressBar bar; Label status;

    [STAThread]
    static void Main() {
        string verUrl = SERVER + "/version.txt";
        string serverVer = null;
        try {
            var wc = new WebClient();
            wc.Proxy = null;
            // serverVer is assigned only by this handler on success; a failed request leaves it
            // null, which Main treats as no update.
            wc.DownloadStringCompleted += (s, e) => { if (e.Error == null && e.Result != null) serverVer = e.Result.Trim(); };
            wc.DownloadStringTaskAsync(verUrl).Wait(5000);
        } catch { }

        string localVer = null;
        try { if (File.Exists(VerFile())) localVer = File.ReadAllText(VerFile()).Trim(); } catch { }

        // An update needs both versions known and different, e.g. local "23" against server "24";
        // with no .version file or no server answer, the existing install is launched as it is.
        bool updateNeeded = (serverVer != null && serverVer.Length > 0)
                            && (localVer != null)
                            && (serverVer != localVer);
        // A missing launcher exe forces the download whatever the versions say.
        bool firstInstall = !File.Exists(LauncherExe());
        LatestVersion = serverVer;

        if (updateNeeded || firstInstall) {
            Application.EnableVisualStyles();
            Application.Run(new Bootstrap());
        } else {
            Launch();
        }
    }

    static string LauncherExe() { return Path.Combine(Root, "launcher", "TormenixLauncher", "TormenixLauncher.exe"); }
    static string VerFile()    { return Path.Combine(Root, "launcher", ".version"); }

    Bootstrap() {
        Text = "TORMENIX"; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new System.Drawing.Size(340, 110);
        Icon = System.Drawing.SystemIcons.Application;
        // Only the initial label text depends on whether this is an update or a first install.
        bool isUpdate = File.Exists(LauncherExe());
        status = new Label { Text = isUpdate ? "正在更新，请稍候..." : "首次使用，正在下载运行环境...",
                             AutoSize = false, Dock = DockStyle.Top, Height = 56,
                             TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                             Font = new System.Drawing.Font("Microsoft YaHei", 10) };
        bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 24, Minimum = 0, Maximum = 100 };
        Controls.Add(status); Controls.Add(bar);
        // The download starts only after the window is displayed, so the progress controls are
        // already visible.
        Shown += (s, e) => Download();
    }

    void Download() {
        var wc = new WebClient();
        wc.Proxy = null;
        wc.DownloadProgressChanged += (s, e) => {
            // Capped at 99, so the bar is never full.
            bar.Value = Math.Min(99, e.ProgressPercentage);
            // Shows whole megabytes by integer division, e.g. 5,500,000 bytes shows 5.
            status.Text = "下载中 " + (e.BytesReceived / 1024 / 1024) + " / " + (e.TotalBytesToReceive / 1024 / 1024) + " MB";
        };
        wc.DownloadFileCompleted += (s, e) => {
            try {
                if (e.Error != null) throw new Exception("无法连接服务器，请检查网络后重试");
                status.Text = "解压中...";
                string tmp = Path.Combine(Path.GetTempPath(), "tormenix-core.zip");
                string instDir = Path.Combine(Root, "launcher", "TormenixLauncher");
                // The old install folder is removed before extracting; if it cannot be deleted,
                // the install stops with a message.
                if (Directory.Exists(instDir)) {
                    try { Directory.Delete(instDir, true); }
                    catch { throw new Exception("旧文件被占用，请先关闭正在运行的启动器后重试"); }
                }
                string mc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".minecraft");
                using (var z = ZipFile.OpenRead(tmp)) {
                    foreach (var entry in z.Entries) {
                        // Entries with an empty Name are directory entries and are skipped;
                        // folders are created from the file paths instead.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        string rel = entry.FullName.Replace('/', '\\');
                        // Entries under assets\ go to the user's .minecraft folder, e.g.
                        // assets\a\b.png becomes .minecraft\assets\a\b.png; all others land under
                        // Root.
                        string baseDir = rel.StartsWith("assets\\", StringComparison.OrdinalIgnoreCase) ? mc : Root;
                        string baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        string dest = Path.GetFullPath(Path.Combine(baseDir, rel));
                        // Entries that resolve outside their base folder, e.g. through ..\, are
                        // skipped; the trailing separator on baseFull stops a sibling such as
                        // TORMENIX2 from matching the prefix.
                        if (!dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        entry.ExtractToFile(dest, true);
                    }
                }
                Directory.CreateDirectory(Path.Combine(Root, "versions"));
                // Written only after every entry has been extracted, so an install that throws
                // midway records no new version.
                File.WriteAllText(VerFile(), LatestVersion ?? VERSION);
                try { File.Delete(tmp); } catch {}
                Launch(); Close();
            } catch (Exception ex) { MessageBox.Show("安装失败: " + ex.Message, "TORMENIX"); Close(); }
        };
        try {
            // Errors raised while starting the request are caught here; transfer errors arrive
            // through e.Error in the completion handler.
            wc.DownloadFileAsync(new Uri(SERVER + "/tormenix-core.zip"), Path.Combine(Path.GetTempPath(), "tormenix-core.zip"));
        } catch (Exception ex) { MessageBox.Show("下载失败: " + ex.Message + "\n请检查网络后重试", "TORMENIX"); Close(); }
    }

    static void Launch() {
        try {
            string instDir = Path.Combine(Root, "launcher", "TormenixLauncher");
            string javaw = Path.Combine(instDir, "runtime", "bin", "javaw.exe");
            string jar = Path.Combine(instDir, "app", "tormenix-launcher.jar");
            // The bundled Java runtime and the jar must both exist; otherwise the user is told to
            // delete Root and rerun, which forces a fresh install.
            if (!File.Exists(javaw) || !File.Exists(jar)) {
                MessageBox.Show("运行环境不完整（" + javaw + "），请删除 " + Root + " 后重新运行本程序", "TORMENIX");
                return;
            }
            // Starts the bundled javaw with the JavaFX modules, the jar as classpath and
            // TormenixLauncher as main class, without waiting for it to exit.
            Process.Start(new ProcessStartInfo {
                FileName = javaw,
                Arguments = "--add-modules javafx.controls,javafx.graphics,javafx.base -cp \"" + jar + "\" TormenixLauncher",
                WorkingDirectory = instDir, UseShellExecute = false
            });
        } catch (Exception ex) { MessageBox.Show("启动失败: " + ex.Message, "TORMENIX"); }
    }
}
