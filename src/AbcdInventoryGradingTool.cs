using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public static class AbcdInventoryGradingTool
{
    /// <summary>
    /// Port used when ABCD_PORT is unset or blank.
    /// </summary>
    const int DefaultPort = 5327;
    const string ToolTitle = "ABCD库存周转定级工具";

    [STAThread]
    public static void Main()
    {
        // Resolved outside the try so the catch block can still log failures to the same
        // directory.
        string dataDir = ResolveDataDir();
        try
        {
            Directory.CreateDirectory(dataDir);
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string nodePath = Path.Combine(appDir, "runtime", "node.exe");
            string serverPath = Path.Combine(appDir, "server.mjs");
            ValidateBundle(appDir, nodePath, serverPath);
            string expectedBuild = ReadBuildId(appDir);
            int port = ResolvePort();
            // An empty string means nothing answered, the request failed or the status was not
            // 200. Kept so the wait step can tell a new server from the one answering now.
            string previousStatus = TryGetStatusBody(port, 700);
            bool replaceExisting = false;
            LogLauncher(dataDir, "launch.requested", "port=" + port + " build=" + expectedBuild);
            // Only a status body whose runtimeId starts with the tool prefix counts as this tool;
            // any other answer falls through to the port check.
            if (IsAbcdStatus(previousStatus))
            {
                if (IsExpectedBuild(previousStatus, expectedBuild))
                {
                    LogLauncher(dataDir, "launch.open_existing", "port=" + port + " build=" + expectedBuild);
                    OpenBrowser(port, expectedBuild);
                    return;
                }
                // Defaults to No, so pressing Enter keeps the old service and opens nothing.
                DialogResult choice = MessageBox.Show(
                    "检测到另一个版本的 ABCD 库存周转定级工具正在运行。" + Environment.NewLine + Environment.NewLine +
                    "是否停止旧版本并启动当前版本？" + Environment.NewLine + Environment.NewLine +
                    "选择“否”将保留旧服务，并且不会打开页面。",
                    ToolTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (choice != DialogResult.Yes)
                {
                    LogLauncher(dataDir, "launch.replace_cancelled", "port=" + port + " build=" + expectedBuild);
                    return;
                }
                // Passed on to the server as --replace-existing; the launcher itself ends no
                // process.
                replaceExisting = true;
                LogLauncher(dataDir, "launch.replace_confirmed", "port=" + port + " build=" + expectedBuild);
            }
            else if (IsPortListening(port))
            {
                // Reached when the port gave no recognisable status but netstat shows a listener,
                // or netstat could not be read; the launch is refused rather than disturbing the
                // other program.
                LogLauncher(dataDir, "launch.blocked_unknown_port", "port=" + port);
                throw new Exception("端口 " + port + " 已被其他程序占用。" + Environment.NewLine + Environment.NewLine + "为避免误停其他服务，本工具没有结束任何进程。请联系电脑管理员释放端口后重试。");
            }

            // Starting does not wait for readiness; the polling step below decides success.
            StartServer(nodePath, serverPath, appDir, dataDir, port, replaceExisting);
            WaitForExpectedServer(port, expectedBuild, previousStatus);
            LogLauncher(dataDir, "launch.started", "port=" + port + " build=" + expectedBuild);
            OpenBrowser(port, expectedBuild);
        }
        catch (Exception exception)
        {
            // The message is flattened to one line for the log, while the dialog shows it in full.
            LogLauncher(dataDir, "launch.failed", Compact(exception.Message));
            MessageBox.Show(exception.Message, ToolTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// A non-blank ABCD_LAUNCHER_DATA_HOME wins and is made absolute; otherwise a fixed folder
    /// under the user's local application data is used.
    /// </summary>
    static string ResolveDataDir()
    {
        string overrideValue = Environment.GetEnvironmentVariable("ABCD_LAUNCHER_DATA_HOME") ?? "";
        if (!String.IsNullOrWhiteSpace(overrideValue)) return Path.GetFullPath(overrideValue);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "RalleVex", "ABCDInventoryGrading");
    }

    /// <summary>
    /// Blank means the default; "8080" returns 8080, while "80", "70000" or "abc" throw, which Main
    /// shows as an error dialog.
    /// </summary>
    static int ResolvePort()
    {
        string raw = Environment.GetEnvironmentVariable("ABCD_PORT") ?? "";
        if (String.IsNullOrWhiteSpace(raw)) return DefaultPort;
        int value;
        if (!Int32.TryParse(raw, out value) || value < 1024 || value > 65535)
        {
            throw new Exception("ABCD_PORT 必须是 1024 到 65535 之间的端口号。");
        }
        return value;
    }

    /// <summary>
    /// Each entry may be a file or a folder; the first one missing throws with its path, so a
    /// half-extracted bundle fails before anything starts.
    /// </summary>
    static void ValidateBundle(string appDir, string nodePath, string serverPath)
    {
        string[] required = new[] {
            nodePath, serverPath,
            Path.Combine(appDir, "build-info.json"),
            Path.Combine(appDir, "public", "index.html"),
            Path.Combine(appDir, "src", "store.mjs"),
            Path.Combine(appDir, "src", "excel.mjs"),
            Path.Combine(appDir, "src", "export.mjs"),
            Path.Combine(appDir, "src", "rules.mjs"),
            Path.Combine(appDir, "node_modules", "better-sqlite3"),
            Path.Combine(appDir, "node_modules", "exceljs")
        };
        foreach (string path in required)
        {
            if (File.Exists(path) || Directory.Exists(path)) continue;
            throw new Exception("工具包不完整或尚未完整解压。" + Environment.NewLine + Environment.NewLine + "缺少：" + path + Environment.NewLine + Environment.NewLine + "请重新完整解压 ZIP，再双击启动程序。");
        }
    }

    /// <summary>
    /// The build id ties launcher and server together: it is compared with the status endpoint's
    /// buildId and sent in the browser URL.
    /// </summary>
    static string ReadBuildId(string appDir)
    {
        string body = File.ReadAllText(Path.Combine(appDir, "build-info.json"), Encoding.UTF8);
        string buildId = JsonString(body, "buildId");
        if (String.IsNullOrWhiteSpace(buildId)) throw new Exception("工具包缺少有效版本号，请重新下载。 ");
        return buildId;
    }

    /// <summary>
    /// Lightweight lookup instead of a JSON parser: finds the first quoted key, ignoring case, and
    /// returns the text between the next pair of double quotes after the colon. For {"buildId":
    /// "b17"} and key buildId it returns b17. An empty body or a missing key returns "".
    /// </summary>
    static string JsonString(string body, string key)
    {
        if (String.IsNullOrEmpty(body)) return "";
        string marker = "\"" + key + "\"";
        int keyIndex = body.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (keyIndex < 0) return "";
        int colon = body.IndexOf(':', keyIndex + marker.Length);
        int open = body.IndexOf('"', colon + 1);
        int close = body.IndexOf('"', open + 1);
        if (colon < 0 || open < 0 || close < 0) return "";
        return body.Substring(open + 1, close - open - 1);
    }

    /// <summary>
    /// Every exception, including a refused connection or timeout, becomes "", so callers treat no
    /// answer and not-this-tool alike. timeoutMs bounds both connecting and reading.
    /// </summary>
    static string TryGetStatusBody(int port, int timeoutMs)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/status");
            request.Method = "GET";
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                if (response.StatusCode != HttpStatusCode.OK) return "";
                return reader.ReadToEnd();
            }
        }
        catch { return ""; }
    }

    static bool IsAbcdStatus(string body)
    {
        string runtimeId = JsonString(body, "runtimeId");
        return runtimeId.StartsWith("abcd-inventory-", StringComparison.OrdinalIgnoreCase);
    }

    static bool IsExpectedBuild(string body, string buildId)
    {
        return IsAbcdStatus(body) && String.Equals(JsonString(body, "buildId"), buildId, StringComparison.OrdinalIgnoreCase);
    }

    static bool IsPortListening(int port)
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo { FileName = "netstat.exe", Arguments = "-ano -p tcp", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                if (process == null) return true;
                string output = process.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting, so a full redirect buffer cannot stall
                // the child.
                process.WaitForExit(4000);
                string marker = ":" + port;
                foreach (string raw in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = raw.Trim();
                    if (line.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && parts[1].EndsWith(marker, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
        }
        catch { return true; }
        return false;
    }

    /// <summary>
    /// The process handle is not kept, so the server runs on independently of the launcher.
    /// </summary>
    static void StartServer(string nodePath, string serverPath, string appDir, string dataDir, int port, bool replaceExisting)
    {
        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = nodePath;
        info.Arguments = "\"" + serverPath + "\"" + (replaceExisting ? " --replace-existing" : "");
        info.WorkingDirectory = appDir;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WindowStyle = ProcessWindowStyle.Hidden;
        info.EnvironmentVariables["PORT"] = port.ToString();
        info.EnvironmentVariables["HOST"] = "127.0.0.1";
        info.EnvironmentVariables["ABCD_INVENTORY_HOME"] = dataDir;
        info.EnvironmentVariables["ABCD_OPERATION_LOG"] = Path.Combine(dataDir, "operation-log.jsonl");
        info.EnvironmentVariables["NODE_PATH"] = Path.Combine(appDir, "node_modules");
        string path = info.EnvironmentVariables["PATH"] ?? "";
        // The bundled runtime folder goes first so its executables are found before any installed
        // ones.
        info.EnvironmentVariables["PATH"] = Path.Combine(appDir, "runtime") + ";" + path;
        Process process = Process.Start(info);
        if (process == null) throw new Exception("本地服务未能启动，请检查安全软件是否拦截 runtime\\node.exe。");
    }

    /// <summary>
    /// Polls up to 80 times with 250 ms sleeps, about 20 seconds plus request time. Success needs
    /// the expected build and, when an old server had answered, a different runtimeId, so the old
    /// instance still answering is not taken for the new one.
    /// </summary>
    static void WaitForExpectedServer(int port, string buildId, string previousStatus)
    {
        string previousRuntime = JsonString(previousStatus, "runtimeId");
        for (int i = 0; i < 80; i++)
        {
            string body = TryGetStatusBody(port, 700);
            string runtimeId = JsonString(body, "runtimeId");
            if (IsExpectedBuild(body, buildId) && (String.IsNullOrEmpty(previousRuntime) || runtimeId != previousRuntime)) return;
            Thread.Sleep(250);
        }
        throw new Exception("本地服务在 20 秒内未启动成功。" + Environment.NewLine + Environment.NewLine + "请检查 Windows 安全软件是否拦截 runtime\\node.exe，或端口是否刚被其他程序占用。");
    }

    static void OpenBrowser(int port, string buildId)
    {
        if (String.Equals(Environment.GetEnvironmentVariable("ABCD_NO_BROWSER"), "1", StringComparison.Ordinal)) return;
        string url = "http://127.0.0.1:" + port + "/?build=" + Uri.EscapeDataString(buildId) + "&t=" + DateTime.UtcNow.Ticks;
        ProcessStartInfo info = new ProcessStartInfo(url);
        // Shell execution hands the URL to the default browser.
        info.UseShellExecute = true;
        Process.Start(info);
    }

    /// <summary>
    /// Each line is a UTC round-trip timestamp, the action and the compacted detail, separated by
    /// tabs; errors are swallowed so logging never stops a launch.
    /// </summary>
    static void LogLauncher(string dataDir, string action, string detail)
    {
        try
        {
            Directory.CreateDirectory(dataDir);
            string line = DateTime.UtcNow.ToString("o") + "\t" + action + "\t" + Compact(detail) + Environment.NewLine;
            File.AppendAllText(Path.Combine(dataDir, "launcher.log"), line, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Replaces CR, LF and tab with spaces so a value stays within one tab-separated log line, then
    /// cuts it to 600 characters.
    /// </summary>
    static string Compact(string value)
    {
        string text = (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        return text.Length > 600 ? text.Substring(0, 600) : text;
    }
}
