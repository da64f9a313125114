/*
 * Runs a tray-resident launcher that starts a local Node server for the app's pages, opens them in
 * an embedded WebView2 window and tears everything down on exit. Main first claims a global mutex,
 * or hands off to a running copy through a request file. It then sweeps leftover server processes
 * and ports, starts server.js on a free port in 8765–8795 and waits until the server answers. Once
 * the window, tray icon and overlay exist, Main polls two JSON request files every 25 ms beside
 * the WinForms message pump until ExitApp sets the exiting flag. Shared static state (activePort,
 * serverProcess, appHost, the mutex) is released once by CleanupApp, guarded by exitLock and
 * cleanedUp, while Handle routes HttpListener requests to local API proxies or to files in the
 * install folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

internal static class ValafuseLauncher {
  [DllImport("user32.dll")]
  private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

  [DllImport("user32.dll", CharSet = CharSet.Unicode)]
  private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

  [DllImport("user32.dll")]
  private static extern bool IsWindowVisible(IntPtr hWnd);

  [DllImport("user32.dll")]
  private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

  [DllImport("user32.dll")]
  private static extern bool SetForegroundWindow(IntPtr hWnd);

  [DllImport("user32.dll")]
  private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

  [DllImport("user32.dll")]
  private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

  [DllImport("shcore.dll")]
  private static extern int SetProcessDpiAwareness(int awareness);

  private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

  /// <summary>
  /// Tries the per-monitor v2 context first (-4 is the Win32
  /// DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 handle). It falls back to the shcore per-monitor
  /// setting (2) only when that call returns false or throws, for example when the entry point is
  /// absent on an older Windows. Main calls this before creating any form because DPI awareness
  /// must be set before the first window exists.
  /// </summary>
  private static void EnableProcessDpiAwareness() {
    try {
      if (SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorV2)) {
        return;
      }
    } catch {
    }
    try {
      SetProcessDpiAwareness(ProcessPerMonitorDpiAware);
    } catch {
    }
  }

  /// <summary>
  /// Created owned in AcquireSingleInstanceOrActivate and released only at the very end of
  /// CleanupApp, so a new launcher cannot take the lock until cleanup has finished.
  /// </summary>
  private static Mutex singleInstanceMutex;
  private static HttpListener listener;
  private static NotifyIcon tray;
  private static Process serverProcess;
  private static OverlayForm overlay;
  /// <summary>
  /// Ends Main's polling loop; ExitApp sets it once, under exitLock.
  /// </summary>
  private static bool exiting;
  /// <summary>
  /// Lets CleanupApp run only once, although ApplicationExit, ProcessExit, ExitApp and the crash
  /// handler all call it; Main also sets it early in a duplicate process so cleanup never runs
  /// there.
  /// </summary>
  private static bool cleanedUp;
  /// <summary>
  /// Both request paths stay null until InitIpcBridge runs, and the Check methods return early
  /// while they are empty.
  /// </summary>
  private static string openExternalRequestFile;
  private static string activateRequestFile;
  private static AppHostForm appHost;
  /// <summary>
  /// Set by TryOpenExternalBrowserApp through TrackLaunchedBrowser and killed at shutdown by
  /// KillTrackedBrowserProcesses.
  /// </summary>
  private static Process trackedBrowserProcess;
  /// <summary>
  /// MinValue makes the first IsValafuseBrowserProcessAlive call scan instead of returning the
  /// cached result.
  /// </summary>
  private static DateTime lastBrowserProcessScan = DateTime.MinValue;
  private static bool lastBrowserProcessAlive;
  [STAThread]
  private static void Main() {
    // Both hooks call CleanupApp; cleanedUp keeps the second call from repeating the work.
    Application.ApplicationExit += delegate(object s, EventArgs e) { CleanupApp(); };
    AppDomain.CurrentDomain.ProcessExit += delegate(object s, EventArgs e) { CleanupApp(); };
    try {
      if (!AcquireSingleInstanceOrActivate()) {
        // A duplicate must not run CleanupApp on exit, because its sweeps would kill the running
        // instance's node server, delete its port file and close its browser windows.
        cleanedUp = true;
        return;
      }
      WriteLog("app", "Starting Valafuse");
      EnableProcessDpiAwareness();
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      InitIpcBridge();
      // Runs before the server starts; the swapped executable is what the next launch runs.
      ApplyPendingLauncherUpdate();
      // Clears leftover node servers and held ports from an earlier run before StartServer picks a
      // port.
      CleanupStaleResourcesOnStartup();
      StartServer();
      // focusExisting is false here, so a window is always requested without first checking for an
      // existing Valafuse window.
      OpenAppWindowForPort(activePort, false);
      CreateTrayIcon();
      StartOverlay();
      // Manual message pump: DoEvents handles UI messages, and the two request files are checked
      // about 40 times a second because of the 25 ms sleep. The loop ends only when exiting is
      // set, and ExitApp ends the process right after setting it.
      while (!exiting) {
        Application.DoEvents();
        CheckActivateRequests();
        CheckOpenExternalRequests();
        Thread.Sleep(25);
      }
    } catch (Exception ex) {
      WriteLog("app-crash", ex.ToString());
      CleanupApp();
      string msg = ex.Message ?? "Unknown error";
      // A case-insensitive keyword test chooses the server-focused advice. For example, "No free
      // local port found between 8765 and 8795." contains "port" and gets it, while a message with
      // none of the keywords gets the reinstall advice.
      string hint = msg.IndexOf("Node.js", StringComparison.OrdinalIgnoreCase) >= 0
        || msg.IndexOf("server.js", StringComparison.OrdinalIgnoreCase) >= 0
        || msg.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0
        || msg.IndexOf("port", StringComparison.OrdinalIgnoreCase) >= 0
        ? "Valafuse could not start the local app server.\n\n" + msg + "\n\nClose old Valafuse windows in Task Manager and try again."
        : "Valafuse could not start.\n\n" + msg + "\n\nDownload the latest installer from launcher-downloads.example and try again.";
      MessageBox.Show(hint, "Valafuse", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }

  /// <summary>
  /// Only one launcher may own the app. A second copy activates the running instance and exits.
  /// </summary>
  private static bool AcquireSingleInstanceOrActivate() {
    bool createdNew;
    // initiallyOwned is true, so when createdNew comes back true this thread holds the mutex until
    // CleanupApp releases it.
    singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
    if (createdNew)
      return true;

    WriteLog("app", "Second instance — checking live instance");
    if (TryActivateExistingInstance())
      return false;

    // Gives a starting instance about 3 seconds (12 × 250 ms) to show a window or appear as a
    // process before the lock is treated as stale.
    for (int attempt = 0; attempt < 12; attempt++) {
      Thread.Sleep(250);
      if (TryActivateExistingInstance())
        return false;
    }

    // A live Valafuse process, or a port file written within the last 45 seconds, counts as a
    // start still in progress, so this copy backs off instead of killing it.
    if (IsAnotherInstanceStarting()) {
      WriteLog("app", "Another Valafuse instance is still starting — exiting duplicate");
      return false;
    }

    WriteLog("app", "Stale mutex or orphan launcher — taking over");
    // Takeover path: every other Valafuse process tree is killed and leftovers are swept. After
    // 800 ms the old handle is disposed and the mutex is recreated, and createdNew then tells
    // whether this process now owns it.
    KillAllValafuseProcessesExceptSelf();
    CleanupStaleResourcesOnStartup();
    Thread.Sleep(800);
    try {
      singleInstanceMutex.Dispose();
    } catch {
    }

    singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
    if (createdNew)
      return true;

    if (TryActivateExistingInstance())
      return false;

    // Returning false makes Main exit without opening a window and without running cleanup.
    WriteLog("app", "Could not acquire single-instance lock after cleanup");
    return false;
  }

  /// <summary>
  /// Returns true when the request was handed to an existing instance, either by raising its
  /// window, by finding its window already visible, or by writing the activate file. False means no
  /// live instance was found.
  /// </summary>
  private static bool TryActivateExistingInstance() {
    if (BringExistingValafuseWindow())
      return true;
    if (IsValafuseAppWindowPresent())
      return true;
    // A running launcher without a window is asked to reopen it through the activate request file,
    // which its main loop polls. A window opened here would close when this process exits.
    if (IsValafuseProcessRunning()) {
      WriteLog("app", "Process running without visible window — reopening");
      try {
        InitIpcBridge();
        // The "{}" content is never read; CheckActivateRequests only checks that the file exists.
        File.WriteAllText(activateRequestFile, "{}");
      } catch {
      }
      return true;
    }
    return false;
  }

  /// <summary>
  /// Matches by process name alone, so every other process named Valafuse is killed together with
  /// its child tree.
  /// </summary>
  private static void KillAllValafuseProcessesExceptSelf() {
    int myPid = Process.GetCurrentProcess().Id;
    foreach (Process proc in Process.GetProcessesByName("Valafuse")) {
      try {
        if (proc.Id == myPid || proc.HasExited)
          continue;
        ForceKillProcessTree(proc.Id);
      } catch {
      }
    }
  }

  /// <summary>
  /// Runs at startup and during takeover. The port file is deleted only when no other Valafuse
  /// process is running, because a live instance may still rely on it.
  /// </summary>
  private static void CleanupStaleResourcesOnStartup() {
    KillOrphanNodeServers();
    FreeBlockedValafusePorts();
    try {
      string portFile = Path.Combine(Root, "Valafuse.port");
      if (File.Exists(portFile) && !IsValafuseProcessRunning())
        File.Delete(portFile);
    } catch {
    }
  }

  /// <summary>
  /// Both request files live under LocalApplicationData\Valafuse, so every launcher copy run by the
  /// same user resolves the same paths whatever its install folder.
  /// </summary>
  private static void InitIpcBridge() {
    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valafuse");
    Directory.CreateDirectory(dir);
    openExternalRequestFile = Path.Combine(dir, "open-external.json");
    activateRequestFile = Path.Combine(dir, "activate-app.json");
  }

  /// <summary>
  /// Swaps in a downloaded launcher. The running exe cannot be deleted, so it is moved aside to
  /// Valafuse.exe.old first. If that fails, the pending file stays for the next start.
  /// </summary>
  private static void ApplyPendingLauncherUpdate() {
    try {
      string pending = Path.Combine(Root, "Valafuse.exe.pending");
      string target = Path.Combine(Root, "Valafuse.exe");
      if (!File.Exists(pending))
        return;
      if (File.Exists(target)) {
        try {
          // File.Move throws when the destination exists, so any earlier .old copy is removed
          // first.
          if (File.Exists(target + ".old"))
            File.Delete(target + ".old");
          File.Move(target, target + ".old");
        } catch {
          // If the running exe cannot be moved aside, the pending file is left untouched and tried
          // again at the next start.
          return;
        }
      }
      File.Move(pending, target);
      WriteLog("app", "Applied pending Valafuse.exe update");
    } catch (Exception ex) {
      WriteLog("app", "Pending update skipped: " + ex.Message);
    }
  }

  /// <summary>
  /// Polled from Main's loop; the file's presence is the entire message.
  /// </summary>
  private static void CheckActivateRequests() {
    if (String.IsNullOrEmpty(activateRequestFile) || !File.Exists(activateRequestFile))
      return;
    try {
      try {
        // Deleted before the window opens so that the next 25 ms poll does not act on the same
        // request again.
        File.Delete(activateRequestFile);
      } catch {
      }
      WriteLog("app", "Activate request received — showing app window");
      OpenAppWindow();
    } catch (Exception ex) {
      WriteLog("app", "Activate request failed: " + ex.Message);
    }
  }

  private static void CheckOpenExternalRequests() {
    if (String.IsNullOrEmpty(openExternalRequestFile) || !File.Exists(openExternalRequestFile))
      return;
    try {
      string text = File.ReadAllText(openExternalRequestFile);
      try {
        File.Delete(openExternalRequestFile);
      } catch {
      }
      var envelope = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
      string target = Convert.ToString(envelope != null && envelope.ContainsKey("url") ? envelope["url"] : "").Trim();
      if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
        WriteLog("open-external", "ignored invalid url: " + target);
        return;
      }
      try {
        Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
        WriteLog("open-external", "opened " + target);
      } catch (Exception ex) {
        WriteLog("open-external-fail", target + " :: " + ex.Message);
      }
    } catch (Exception ex) {
      WriteLog("open-external", "poll error: " + ex.Message);
    }
  }

  /// <summary>
  /// Starts at the bottom of the range and is replaced by FindFreePort's result in StartServer; the
  /// overlay reads it through a lambda, so it sees the chosen port.
  /// </summary>
  private static int activePort = PortRangeStart;
  /// <summary>
  /// The install folder: home of server.js, the node helper, one log copy and the port file, and
  /// the boundary that ServeFile enforces.
  /// </summary>
  private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
  private static readonly object exitLock = new object();
  internal static readonly string WebView2DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valafuse", "WebView2");
  private const string WebView2BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
  /// <summary>
  /// Used as the subkey name under EdgeUpdate\Clients when IsWebView2RuntimeInRegistry looks for an
  /// installed runtime.
  /// </summary>
  private const string WebView2RuntimeClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
  /// <summary>
  /// The Global\ prefix puts the mutex in the machine-wide kernel namespace, so launchers in
  /// different sessions also see each other.
  /// </summary>
  private const string SingleInstanceMutexName = "Global\\ValafuseDesktop";
  /// <summary>
  /// The range 8765–8795 holds 31 ports. ReadActivePort rejects values outside it, and
  /// IsDedicatedValafuseBrowserCommandLine relies on every port in it starting with "87".
  /// </summary>
  private const int PortRangeStart = 8765;
  private const int PortRangeEnd = 8795;
  private const int ProcessPerMonitorDpiAware = 2;
  private static readonly IntPtr DpiAwarenessContextPerMonitorV2 = new IntPtr(-4);


  /// <summary>
  /// Order matters: pick the port, start node with the script path and port as arguments, wait for
  /// readiness, and only then write the port file. Readers of Valafuse.port therefore never see the
  /// port of a server that is not yet answering. Any failure throws to Main's crash handler.
  /// </summary>
  private static void StartServer() {
    string nodeExe = FindNodeExe();
    if (nodeExe == null) throw new Exception("Node.js was not found. Valafuse needs Node to read League data.");
    string script = Path.Combine(Root, "server.js");
    if (!File.Exists(script)) throw new Exception("server.js is missing from the Valafuse folder.");

    activePort = FindFreePort();
    serverProcess = new Process();
    serverProcess.StartInfo = new ProcessStartInfo {
      FileName = nodeExe,
      Arguments = QuoteArgument(script) + " " + activePort,
      WorkingDirectory = Root,
      UseShellExecute = false,
      CreateNoWindow = true,
      WindowStyle = ProcessWindowStyle.Hidden
    };
    // Passes the launcher's own process id to the server through the environment.
    serverProcess.StartInfo.EnvironmentVariables["VALAFUSE_PARENT_PID"] = Process.GetCurrentProcess().Id.ToString();
    serverProcess.Start();
    WaitForServerReady(activePort);
    WriteActivePort();
    WriteLog("app", "Node server started on " + activePort);
  }

  private static void WaitForServerReady(int port) {
    var deadline = DateTime.UtcNow.AddSeconds(12);
    while (DateTime.UtcNow < deadline) {
      // A server that crashes ends the wait at once instead of letting it run the full 12 seconds.
      if (serverProcess != null && serverProcess.HasExited)
        throw new Exception("Local app server exited during startup.");
      try {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/valafuse.html");
        req.Timeout = 700;
        using (var resp = (HttpWebResponse)req.GetResponse()) {
          if ((int)resp.StatusCode >= 200 && (int)resp.StatusCode < 500)
            return;
        }
      } catch {
        Thread.Sleep(150);
      }
    }
    throw new Exception("Local app server did not become ready on port " + port + ".");
  }

  private static int FindFreePort() {
    FreeBlockedValafusePorts();
    for (int port = PortRangeStart; port <= PortRangeEnd; port++) {
      if (IsPortInUse(port)) {
        if (TryKillValafusePortOwner(port)) {
          Thread.Sleep(120);
          if (!IsPortInUse(port))
            return port;
        }
        continue;
      }
      TcpListener l = null;
      try {
        l = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
        l.Start();
        return port;
      } catch {
      } finally {
        if (l != null)
          l.Stop();
      }
    }
    // Reached only when none of the 31 ports could be bound or reclaimed.
    throw new Exception("No free local port found between " + PortRangeStart + " and " + PortRangeEnd + ".");
  }

  /// <summary>
  /// Any bind failure counts as in use, not only an address-in-use error.
  /// </summary>
  private static bool IsPortInUse(int port) {
    TcpListener l = null;
    try {
      l = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
      l.Start();
      return false;
    } catch {
      return true;
    } finally {
      if (l != null)
        l.Stop();
    }
  }

  /// <summary>
  /// Frees ports held by leftover Valafuse servers or launchers; TryKillValafusePortOwner leaves
  /// ports owned by other programs alone.
  /// </summary>
  private static void FreeBlockedValafusePorts() {
    for (int port = PortRangeStart; port <= PortRangeEnd; port++) {
      if (!IsPortInUse(port))
        continue;
      TryKillValafusePortOwner(port);
    }
  }

  /// <summary>
  /// Returns true when at least one listener was killed, which tells FindFreePort to retest the
  /// port.
  /// </summary>
  private static bool TryKillValafusePortOwner(int port) {
    bool killedAny = false;
    foreach (int pid in GetListeningProcessIds(port)) {
      if (!IsValafuseRelatedProcess(pid))
        continue;
      ForceKillProcessTree(pid);
      killedAny = true;
    }
    return killedAny;
  }

  private static IEnumerable<int> GetListeningProcessIds(int port) {
    var pids = new List<int>();
    try {
      var p = new Process();
      p.StartInfo = new ProcessStartInfo {
        FileName = "netstat.exe",
        Arguments = "-ano -p tcp",
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true
      };
      p.Start();
      string output = p.StandardOutput.ReadToEnd();
      // The output is read to the end first, and the 3-second wait only limits the wait for exit
      // afterwards.
      p.WaitForExit(3000);
      string suffix = ":" + port;
      foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
        if (line.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) < 0)
          continue;
        if (line.IndexOf(suffix, StringComparison.Ordinal) < 0)
          continue;
        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
          continue;
        int pid;
        if (int.TryParse(parts[parts.Length - 1], out pid) && pid > 0)
          pids.Add(pid);
      }
    } catch {
    }
    return pids;
  }

  /// <summary>
  /// A process counts as Valafuse-related when it is named Valafuse, or when it is node and its
  /// command line names server.js together with the install folder or the word Valafuse. Any lookup
  /// failure, such as a PID that has already exited, returns false, so nothing is killed.
  /// </summary>
  private static bool IsValafuseRelatedProcess(int pid) {
    if (pid <= 0)
      return false;
    try {
      var proc = Process.GetProcessById(pid);
      string name = proc.ProcessName ?? "";
      if (name.Equals("Valafuse", StringComparison.OrdinalIgnoreCase))
        return true;
      if (name.Equals("node", StringComparison.OrdinalIgnoreCase)) {
        string cmd = GetProcessCommandLine(pid);
        return cmd.IndexOf("server.js", StringComparison.OrdinalIgnoreCase) >= 0
          && (cmd.IndexOf(Root, StringComparison.OrdinalIgnoreCase) >= 0
            || cmd.IndexOf("Valafuse", StringComparison.OrdinalIgnoreCase) >= 0);
      }
    } catch {
    }
    return false;
  }

  /// <summary>
  /// Asks PowerShell for the CIM Win32_Process CommandLine of one PID. The result can end with a
  /// newline and is empty when the query fails or the process is gone. Each call starts a
  /// PowerShell process.
  /// </summary>
  private static string GetProcessCommandLine(int pid) {
    try {
      var p = new Process();
      p.StartInfo = new ProcessStartInfo {
        FileName = "powershell.exe",
        Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"(Get-CimInstance Win32_Process -Filter \\\"ProcessId=" + pid + "\\\").CommandLine\"",
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true
      };
      p.Start();
      string text = p.StandardOutput.ReadToEnd();
      p.WaitForExit(2000);
      return text ?? "";
    } catch {
      return "";
    }
  }

  /// <summary>
  /// A single PowerShell pipeline stops every node.exe whose command line matches server.js and
  /// also contains Valafuse or the install path. It runs at startup and again in CleanupApp, after
  /// the tracked server has been killed directly.
  /// </summary>
  private static void KillOrphanNodeServers() {
    try {
      string escapedRoot = Root.Replace("\\", "\\\\").Replace("'", "''");
      string script = "Get-CimInstance Win32_Process -Filter \"Name='node.exe'\" | Where-Object { $_.CommandLine -match 'server\\.js' -and ($_.CommandLine -match 'Valafuse' -or $_.CommandLine -like '*" + escapedRoot + "*') } | ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }";
      RunPowerShell(script);
    } catch {
    }
  }

  /// <summary>
  /// /T also ends child processes and /F forces termination. The call waits up to 4 seconds and
  /// ignores any failure, such as a PID that has already exited.
  /// </summary>
  private static void ForceKillProcessTree(int pid) {
    if (pid <= 0)
      return;
    try {
      var p = new Process();
      p.StartInfo = new ProcessStartInfo {
        FileName = "taskkill.exe",
        Arguments = "/PID " + pid + " /T /F",
        UseShellExecute = false,
        CreateNoWindow = true
      };
      p.Start();
      p.WaitForExit(4000);
    } catch {
    }
  }

  /// <summary>
  /// Backslash-escapes the script's double quotes so the whole script stays a single -Command
  /// argument. It waits up to 8 seconds and ignores failures.
  /// </summary>
  private static void RunPowerShell(string script) {
    try {
      var p = new Process();
      p.StartInfo = new ProcessStartInfo {
        FileName = "powershell.exe",
        Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"",
        UseShellExecute = false,
        CreateNoWindow = true
      };
      p.Start();
      p.WaitForExit(8000);
    } catch {
    }
  }

  /// <summary>
  /// Stores the process only while it is still running, replacing any earlier one.
  /// </summary>
  private static void TrackLaunchedBrowser(Process browserProcess) {
    if (browserProcess == null)
      return;
    try {
      if (browserProcess.HasExited)
        return;
      trackedBrowserProcess = browserProcess;
    } catch {
    }
  }

  /// <summary>
  /// Routes by path: three API paths are proxied, "/" maps to valafuse.html, and every other path
  /// is served as a file from Root. Any exception becomes a 500 JSON error.
  /// </summary>
  private static void Handle(HttpListenerContext context) {
    try {
      string path = context.Request.Url.AbsolutePath;
      if (path == "/api/live") { ProxyLive(context.Response); }
      else if (path == "/api/champ-select") { ProxyChampSelect(context.Response); }
      else if (path == "/api/lcu-gameflow") { ProxyLcu(context.Response, "/lol-gameflow/v1/session", "gameflow"); }
      else ServeFile(context.Response, path == "/" ? "/valafuse.html" : path);
    } catch {
      SendJson(context.Response, 500, "{\"ok\":false,\"error\":\"Valafuse server error\"}");
    }
  }

  /// <summary>
  /// The path is unescaped, converted to Windows separators and resolved with GetFullPath, which
  /// folds ".." segments. For example, "/%2E%2E/x.txt" becomes "..\x.txt", resolves to the parent
  /// of Root and gets a 404, just like a missing file.
  /// </summary>
  private static void ServeFile(HttpListenerResponse response, string requestPath) {
    string relative = Uri.UnescapeDataString(requestPath.TrimStart('/')).Replace('/', Path.DirectorySeparatorChar);
    string full = Path.GetFullPath(Path.Combine(Root, relative));
    if (!full.StartsWith(Root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) {
      SendText(response, 404, "not found", "text/plain"); return;
    }
    byte[] bytes = File.ReadAllBytes(full);
    response.StatusCode = 200;
    response.ContentType = ContentType(Path.GetExtension(full));
    // no-store together with a fresh ReadAllBytes on each request means edits to files in Root
    // show up on the next load.
    response.Headers["Cache-Control"] = "no-store";
    response.OutputStream.Write(bytes, 0, bytes.Length);
    response.Close();
  }

  /// <summary>
  /// Reads the loopback HTTPS service on port 2999 and splices its body into the envelope unparsed,
  /// so the envelope is valid JSON only when that body is. Failures return 503 with the message
  /// escaped by JsonEscape.
  /// </summary>
  private static void ProxyLive(HttpListenerResponse response) {
    try {
      string data = Request("https://127.0.0.1:2999/liveclientdata/allgamedata", null);
      SendJson(response, 200, "{\"ok\":true,\"source\":\"live-client\",\"data\":" + data + "}");
    } catch (Exception ex) {
      WriteLog("live", ex.Message);
      SendJson(response, 503, "{\"ok\":false,\"source\":\"live-client\",\"error\":\"" + JsonEscape(ex.Message) + "\"}");
    }
  }

  private static void ProxyChampSelect(HttpListenerResponse response) {
    ProxyLcu(response, "/lol-champ-select/v1/session", "champ-select");
  }

  /// <summary>
  /// The lockfile is read on every request, so a client restart with a new port and password is
  /// picked up. The password goes into Basic authentication under the fixed user name in the code.
  /// A missing lockfile throws and becomes the 503 reply carrying its message.
  /// </summary>
  private static void ProxyLcu(HttpListenerResponse response, string endpoint, string area) {
    try {
      LockData lockData = ReadLockfile();
      if (lockData == null) throw new Exception("League Client lockfile not found. Open League Client, not only the game.");
      string auth = Convert.ToBase64String(Encoding.ASCII.GetBytes("riot:" + lockData.Password));
      string data = Request(lockData.Protocol + "://127.0.0.1:" + lockData.Port + endpoint, "Basic " + auth);
      SendJson(response, 200, "{\"ok\":true,\"source\":\"league-client\",\"data\":" + data + "}");
    } catch (Exception ex) {
      WriteLog(area, ex.Message);
      SendJson(response, 503, "{\"ok\":false,\"source\":\"league-client\",\"error\":\"" + JsonEscape(ex.Message) + "\"}");
    }
  }

  /// <summary>
  /// Tries a direct HttpWebRequest with a 1.6-second timeout first. Any failure, from a refused
  /// connection to a TLS or HTTP error, is logged and retried once through the Node helper. The
  /// protocol and callback settings are process-wide ServicePointManager state, so they also apply
  /// to this process's other HttpWebRequests, such as the WaitForServerReady probes.
  /// </summary>
  private static string Request(string url, string authorization) {
    try {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
      ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
        var webRequest = sender as HttpWebRequest;
        return errors == SslPolicyErrors.None || (webRequest != null && webRequest.RequestUri.IsLoopback);
      };
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.Timeout = 1600;
      if (!String.IsNullOrEmpty(authorization)) request.Headers["Authorization"] = authorization;
      using (var response = (HttpWebResponse)request.GetResponse()) using (var stream = response.GetResponseStream()) using (var reader = new StreamReader(stream)) {
        return reader.ReadToEnd();
      }
    } catch (Exception ex) {
      WriteLog("https-fallback", ex.Message);
      return RequestWithNode(url, authorization);
    }
  }

  /// <summary>
  /// The URL and auth header reach the helper through environment variables, not arguments. stdout
  /// is read fully before stderr, then the exit is awaited for up to 4.2 s, and on timeout the
  /// process is killed. A nonzero exit code (the helper uses 2 for a non-2xx status, 3 for its own
  /// 3-second timeout, 4 for request errors) becomes an exception carrying the stderr text.
  /// </summary>
  private static string RequestWithNode(string url, string authorization) {
    string nodeExe = FindNodeExe();
    if (nodeExe == null) throw new Exception("Node fallback is missing. Original HTTPS request failed.");
    string helper = EnsureNodeHelper();
    var psi = new ProcessStartInfo {
      FileName = nodeExe,
      Arguments = QuoteArgument(helper),
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    psi.EnvironmentVariables["VALAFUSE_URL"] = url;
    psi.EnvironmentVariables["VALAFUSE_AUTH"] = authorization ?? "";
    var proc = new Process();
    proc.StartInfo = psi;
    proc.Start();
    string output = proc.StandardOutput.ReadToEnd();
    string error = proc.StandardError.ReadToEnd();
    if (!proc.WaitForExit(4200)) {
      try { proc.Kill(); } catch {}
      throw new Exception("Node fallback timed out");
    }
    if (proc.ExitCode != 0) throw new Exception(error.Length > 0 ? error : "Node fallback failed");
    return output;
  }

  /// <summary>
  /// Writes the script next to the exe only when no file of that name exists yet, so an existing
  /// ValafuseNodeRequest.js is used as is even if the embedded text differs.
  /// </summary>
  private static string EnsureNodeHelper() {
    string helper = Path.Combine(Root, "ValafuseNodeRequest.js");
    if (File.Exists(helper)) return helper;
    string script = @"
const https = require('https');
const u = new URL(process.env.VALAFUSE_URL);
const headers = {};
if (process.env.VALAFUSE_AUTH) headers.Authorization = process.env.VALAFUSE_AUTH;
const req = https.request({
  hostname: u.hostname,
  port: u.port,
  path: u.pathname + u.search,
  method: 'GET',
  rejectUnauthorized: false,
  headers,
  timeout: 3000
}, res => {
  let data = '';
  res.on('data', d => data += d);
  res.on('end', () => {
    if (res.statusCode >= 200 && res.statusCode < 300) process.stdout.write(data);
    else {
      process.stderr.write('HTTP ' + res.statusCode + ': ' + data);
      process.exit(2);
    }
  });
});
req.on('timeout', () => {
  process.stderr.write('timeout');
  req.destroy();
  process.exit(3);
});
req.on('error', e => {
  process.stderr.write(e.message);
  process.exit(4);
});
req.end();
";
    File.WriteAllText(helper, script);
    return helper;
  }

  /// <summary>
  /// Search order: node.exe in Root, a fixed runtime path under the user profile, the two Program
  /// Files nodejs folders, a recursive search of a runtimes folder under LocalApplicationData
  /// (first hit wins), the first line of "where node", and finally a download. Returns null only
  /// when the download also fails.
  /// </summary>
  private static string FindNodeExe() {
    string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    string[] candidates = new[] {
      Path.Combine(Root, "node.exe"),
      Path.Combine(profile, ".cache\\codex-runtimes\\codex-primary-runtime\\dependencies\\node\\bin\\node.exe"),
      @"C:\Program Files\nodejs\node.exe",
      @"C:\Program Files (x86)\nodejs\node.exe"
    };
    foreach (string candidate in candidates) if (File.Exists(candidate)) return candidate;

    try {
      string codexRuntimesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI\\Codex\\runtimes");
      if (Directory.Exists(codexRuntimesDir)) {
        foreach (string nodeExe in Directory.GetFiles(codexRuntimesDir, "node.exe", SearchOption.AllDirectories)) return nodeExe;
      }
    } catch {}

    try {
      var p = new Process();
      p.StartInfo = new ProcessStartInfo {
        FileName = "cmd.exe",
        Arguments = "/c where node",
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true
      };
      p.Start();
      string first = p.StandardOutput.ReadLine();
      p.WaitForExit(1000);
      if (!String.IsNullOrEmpty(first) && File.Exists(first)) return first;
    } catch {}

    return EnsureDownloadedNode();
  }

  /// <summary>
  /// Uses LocalApplicationData\Valafuse\Runtime as a cache: an already extracted node.exe is
  /// returned at once. A cached zip is reused only when it is at least 10,000,000 bytes; a smaller
  /// one counts as a partial download and is fetched again. Only the first archive entry ending in
  /// "/node.exe" is extracted. Errors are logged and give null, which StartServer reports as Node
  /// not found.
  /// </summary>
  private static string EnsureDownloadedNode() {
    try {
      string runtimeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valafuse", "Runtime");
      string nodeDir = Path.Combine(runtimeDir, "node-v24.14.0-win-x64");
      string nodeExe = Path.Combine(nodeDir, "node.exe");
      if (File.Exists(nodeExe)) return nodeExe;
      Directory.CreateDirectory(runtimeDir);
      Directory.CreateDirectory(nodeDir);
      string zip = Path.Combine(runtimeDir, "node-v24.14.0-win-x64.zip");
      if (!File.Exists(zip) || new FileInfo(zip).Length < 10000000) {
        WriteLog("runtime", "Downloading Node runtime");
        using (var client = new WebClient()) client.DownloadFile("https://nodejs.org/dist/v24.14.0/node-v24.14.0-win-x64.zip", zip);
      }
      using (ZipArchive archive = ZipFile.OpenRead(zip)) {
        foreach (ZipArchiveEntry entry in archive.Entries) {
          if (!entry.FullName.EndsWith("/node.exe", StringComparison.OrdinalIgnoreCase)) continue;
          entry.ExtractToFile(nodeExe, true);
          break;
        }
      }
      return File.Exists(nodeExe) ? nodeExe : null;
    } catch (Exception ex) {
      WriteLog("runtime", ex.Message);
      return null;
    }
  }

  /// <summary>
  /// Doubles backslashes, escapes quotes and wraps the result in quotes; for example,
  /// C:\App\server.js becomes "C:\\App\\server.js".
  /// </summary>
  private static string QuoteArgument(string value) {
    return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
  }

  /// <summary>
  /// The first candidate that splits on ':' into at least five fields wins, and its third, fourth
  /// and fifth fields become port, password and protocol. Files with fewer fields are skipped, and
  /// null means no candidate matched.
  /// </summary>
  private static LockData ReadLockfile() {
    string[] candidates = new[] {
      @"C:\Riot Games\League of Legends\lockfile",
      @"C:\Program Files\Riot Games\League of Legends\lockfile",
      @"C:\Program Files (x86)\Riot Games\League of Legends\lockfile",
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Riot Games\\League of Legends\\lockfile")
    };
    foreach (string file in candidates) {
      if (!File.Exists(file)) continue;
      string[] parts = ReadSharedText(file).Trim().Split(':');
      if (parts.Length >= 5) return new LockData { Port = parts[2], Password = parts[3], Protocol = parts[4] };
    }
    return null;
  }

  /// <summary>
  /// The sharing flags allow opening the file while its owner keeps it open for writing or
  /// deletion.
  /// </summary>
  private static string ReadSharedText(string file) {
    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var reader = new StreamReader(stream)) {
      return reader.ReadToEnd();
    }
  }

  private sealed class LockData {
    public string Port;
    public string Password;
    public string Protocol;
  }

  /// <summary>
  /// Escapes only backslash and double quote. CR and LF become spaces so a message stays on one
  /// JSON line, and null becomes an empty string.
  /// </summary>
  private static string JsonEscape(string value) {
    return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
  }

  /// <summary>
  /// Appends the same timestamped line to Valafuse-live.log in Root and in
  /// LocalApplicationData\Valafuse. Each write fails silently on its own, so logging never throws.
  /// </summary>
  private static void WriteLog(string area, string message) {
    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + area + "] " + message + Environment.NewLine;
    try { File.AppendAllText(Path.Combine(Root, "Valafuse-live.log"), line); } catch { }
    try {
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valafuse");
      Directory.CreateDirectory(dir);
      File.AppendAllText(Path.Combine(dir, "Valafuse-live.log"), line);
    } catch { }
  }

  private static void OpenAppWindow() {
    OpenAppWindowForPort(activePort, true);
  }

  /// <summary>
  /// With focusExisting, the call stops as soon as a Valafuse window can be raised or is already
  /// visible. The size is clamped to the primary working area: 1920×1040 gives 1540×940 at offset
  /// (190, 50). On 1366×728, width is min(max(1120, 1270), 1322) = 1270 and height is min(max(720,
  /// 642), 684) = 684, at offset (48, 22). The fresh tick value makes every URL unique.
  /// </summary>
  private static void OpenAppWindowForPort(int port, bool focusExisting) {
    if (focusExisting) {
      if (BringExistingValafuseWindow()) return;
      if (IsValafuseAppWindowPresent()) return;
    }
    string url = "http://127.0.0.1:" + port + "/valafuse.html?app=1&view=league&fresh=" + DateTime.Now.Ticks;
    var work = Screen.PrimaryScreen.WorkingArea;
    int width = Math.Min(1540, work.Width - 44);
    width = Math.Min(Math.Max(1120, work.Width - 96), width);
    int height = Math.Min(940, work.Height - 44);
    height = Math.Min(Math.Max(720, work.Height - 86), height);
    int x = work.Left + Math.Max(18, (work.Width - width) / 2);
    int y = work.Top + Math.Max(18, (work.Height - height) / 2);
    if (TryOpenAppWindowHost(url, width, height, x, y)) return;
    WriteLog("app", "App window could not be opened");
    ShowWebView2ErrorDialog("Valafuse could not open the app window.", url);
  }

  /// <summary>
  /// A missing runtime triggers one silent install attempt and a second probe. False means no
  /// runtime was found or the host threw, and the caller then shows the error dialog.
  /// </summary>
  private static bool TryOpenAppWindowHost(string url, int width, int height, int x, int y) {
    string runtimeVersion = GetWebView2RuntimeVersion();
    if (String.IsNullOrWhiteSpace(runtimeVersion)) {
      WriteLog("webview2", "Runtime not detected — attempting silent install");
      TryInstallWebView2Runtime(true);
      runtimeVersion = GetWebView2RuntimeVersion();
    } else {
      WriteLog("webview2", "Runtime detected: " + runtimeVersion);
    }
    if (String.IsNullOrWhiteSpace(runtimeVersion)) {
      WriteLog("webview2", "Runtime unavailable after install attempt");
      return false;
    }
    if (TryOpenEmbeddedAppHost(url, width, height, x, y)) {
      WriteLog("app", "Opened embedded app host");
      return true;
    }
    WriteLog("webview2", "Embedded host failed synchronously");
    return false;
  }

  /// <summary>
  /// Prefers the loader's version string. If that is empty or throws, a registry hit returns the
  /// literal "registry", which callers only test for being non-empty.
  /// </summary>
  private static string GetWebView2RuntimeVersion() {
    try {
      string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
      if (!String.IsNullOrWhiteSpace(version))
        return version.Trim();
    } catch (Exception ex) {
      WriteLog("webview2", "Version probe failed: " + ex.Message);
    }
    return IsWebView2RuntimeInRegistry() ? "registry" : null;
  }

  /// <summary>
  /// Clears the field only when the given form is the current host, so an old form that is closing
  /// cannot drop a newer host.
  /// </summary>
  internal static void ClearAppHostReference(AppHostForm form) {
    if (appHost == form)
      appHost = null;
  }

  internal static void WriteAppLog(string area, string message) {
    WriteLog(area, message);
  }

  /// <summary>
  /// Caps the text at 1800 characters plus "...", so a 2500-character trace comes back as 1803
  /// characters.
  /// </summary>
  internal static string FormatExceptionDetails(Exception error) {
    if (error == null)
      return "Unknown error";
    string text = error.ToString();
    if (text.Length > 1800)
      text = text.Substring(0, 1800) + "...";
    return text;
  }

  /// <summary>
  /// Looks for a "pv" value under the client key in the WOW6432Node and native HKLM views, then
  /// under HKCU. A key that cannot be read counts as absent.
  /// </summary>
  private static bool IsWebView2RuntimeInRegistry() {
    string[] registryPaths = new[] {
      @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + WebView2RuntimeClientGuid,
      @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2RuntimeClientGuid
    };
    foreach (string path in registryPaths) {
      try {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path)) {
          if (key != null && key.GetValue("pv") != null)
            return true;
        }
      } catch {}
    }
    try {
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\" + WebView2RuntimeClientGuid)) {
        if (key != null && key.GetValue("pv") != null)
          return true;
      }
    } catch {}
    return false;
  }

  /// <summary>
  /// Keeps the bootstrapper in the runtime folder and reuses it when it is at least 1,000,000
  /// bytes. Silent mode runs hidden, waits up to 180 s (killing the installer on timeout), pauses
  /// 1.2 s and reports success only if the runtime is now detected. Interactive mode starts the
  /// installer through the shell and returns true at once without waiting.
  /// </summary>
  private static bool TryInstallWebView2Runtime(bool silent) {
    try {
      string runtimeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valafuse", "Runtime");
      Directory.CreateDirectory(runtimeDir);
      string bootstrapper = Path.Combine(runtimeDir, "MicrosoftEdgeWebview2Setup.exe");
      if (!File.Exists(bootstrapper) || new FileInfo(bootstrapper).Length < 1000000) {
        WriteLog("webview2", "Downloading WebView2 bootstrapper");
        using (var client = new WebClient()) client.DownloadFile(WebView2BootstrapperUrl, bootstrapper);
      }
      var process = new Process();
      process.StartInfo = new ProcessStartInfo {
        FileName = bootstrapper,
        Arguments = silent ? "/silent /install" : "",
        UseShellExecute = !silent,
        CreateNoWindow = silent,
        WindowStyle = silent ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
      };
      process.Start();
      if (silent) {
        if (!process.WaitForExit(180000)) {
          try { process.Kill(); } catch {}
          WriteLog("webview2", "Silent install timed out");
          return false;
        }
        WriteLog("webview2", "Silent install exit code " + process.ExitCode);
        Thread.Sleep(1200);
        return !String.IsNullOrWhiteSpace(GetWebView2RuntimeVersion());
      }
      return true;
    } catch (Exception ex) {
      WriteLog("webview2", "Install failed: " + ex.Message);
      return false;
    }
  }

  /// <summary>
  /// Checks fixed paths in order: msedge under Program Files (x86) then Program Files, then chrome
  /// under Program Files then Program Files (x86). Returns null when none exist.
  /// </summary>
  private static string FindEdgeOrChromeExe() {
    string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    string[] candidates = new[] {
      Path.Combine(programFilesX86, "Microsoft\\Edge\\Application\\msedge.exe"),
      Path.Combine(programFiles, "Microsoft\\Edge\\Application\\msedge.exe"),
      Path.Combine(programFiles, "Google\\Chrome\\Application\\chrome.exe"),
      Path.Combine(programFilesX86, "Google\\Chrome\\Application\\chrome.exe")
    };
    foreach (string candidate in candidates)
      if (File.Exists(candidate)) return candidate;
    return null;
  }

  /// <summary>
  /// Starts the browser in app mode at the given size and position, with its own user-data folder
  /// under LocalApplicationData\Valafuse\AppBrowser, and records the process for shutdown. Double
  /// quotes in the URL become %22 so the quoted --app value stays intact.
  /// </summary>
  private static bool TryOpenExternalBrowserApp(string url, int width, int height, int x, int y) {
    try {
      string browserExe = FindEdgeOrChromeExe();
      if (browserExe == null) {
        WriteLog("app-browser", "No Edge or Chrome executable found");
        return false;
      }
      string profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valafuse", "AppBrowser");
      Directory.CreateDirectory(profileRoot);
      // The --ValafuseDesktop switch marks the process so that the shutdown sweep can recognise
      // and kill it later.
      string options = "--app=\"" + url.Replace("\"", "%22") + "\" --window-size=" + width + "," + height + " --window-position=" + x + "," + y + " --user-data-dir=\"" + profileRoot + "\" --no-first-run --disable-session-crashed-bubble --disable-features=TranslateUI --ValafuseDesktop";
      var process = new Process();
      process.StartInfo = new ProcessStartInfo {
        FileName = browserExe,
        Arguments = options,
        UseShellExecute = false
      };
      process.Start();
      TrackLaunchedBrowser(process);
      return true;
    } catch (Exception ex) {
      WriteLog("app-browser", ex.Message);
      return false;
    }
  }

  /// <summary>
  /// A modal dialog; the using block disposes it once ShowDialog returns.
  /// </summary>
  internal static void ShowWebView2ErrorDialog(string summary, string appUrl) {
    using (var form = new Form()) {
      form.Text = "Valafuse";
      form.FormBorderStyle = FormBorderStyle.FixedDialog;
      form.StartPosition = FormStartPosition.CenterScreen;
      form.MaximizeBox = false;
      form.MinimizeBox = false;
      form.ClientSize = new Size(460, 210);
      form.Icon = LoadAppIcon();
      var message = new Label {
        AutoSize = false,
        Location = new Point(16, 16),
        Size = new Size(428, 110),
        Text = summary + "\n\nValafuse needs Microsoft Edge WebView2 for the built-in app window.\nYou can install it now, or open Valafuse in Edge/Chrome instead.\nThe tray icon keeps the app running either way."
      };
      form.Controls.Add(message);
      var installButton = new Button {
        Text = "Install WebView2",
        Location = new Point(16, 140),
        Size = new Size(130, 32)
      };
      installButton.Click += delegate(object s, EventArgs e) {
        // When the interactive installer cannot be started, the bootstrapper download page is
        // opened through the shell instead.
        if (!TryInstallWebView2Runtime(false)) {
          try {
            Process.Start(new ProcessStartInfo { FileName = WebView2BootstrapperUrl, UseShellExecute = true });
          } catch (Exception ex) {
            WriteLog("webview2", "Could not open install link: " + ex.Message);
          }
        }
      };
      form.Controls.Add(installButton);
      var browserButton = new Button {
        Text = "Open in Browser",
        Location = new Point(156, 140),
        Size = new Size(130, 32)
      };
      browserButton.Click += delegate {
        if (!String.IsNullOrEmpty(appUrl)) {
          // Repeats the clamping from OpenAppWindowForPort, so the browser window gets the same
          // size and position as the embedded host.
          var work = Screen.PrimaryScreen.WorkingArea;
          int width = Math.Min(1540, work.Width - 44);
          width = Math.Min(Math.Max(1120, work.Width - 96), width);
          int height = Math.Min(940, work.Height - 44);
          height = Math.Min(Math.Max(720, work.Height - 86), height);
          int x = work.Left + Math.Max(18, (work.Width - width) / 2);
          int y = work.Top + Math.Max(18, (work.Height - height) / 2);
          TryOpenExternalBrowserApp(appUrl, width, height, x, y);
        }
        form.Close();
      };
      form.Controls.Add(browserButton);
      var closeButton = new Button {
        Text = "Close",
        DialogResult = DialogResult.OK,
        Location = new Point(314, 140),
        Size = new Size(130, 32)
      };
      form.Controls.Add(closeButton);
      form.AcceptButton = closeButton;
      form.ShowDialog();
    }
  }

  /// <summary>
  /// Reuses a live host by navigating it to the new URL; otherwise it builds a new one. If either
  /// path throws, the host is closed, disposed and cleared so that the next call starts with a new
  /// form.
  /// </summary>
  private static bool TryOpenEmbeddedAppHost(string url, int width, int height, int x, int y) {
    try {
      if (appHost == null || appHost.IsDisposed) {
        appHost = new AppHostForm(url, width, height, x, y, LoadAppIcon());
        appHost.ShowAppWindow();
      } else {
        appHost.Navigate(url);
        appHost.ShowAppWindow();
      }
      return true;
    } catch (Exception ex) {
      WriteLog("app-host", "Embedded host error: " + ex);
      try {
        if (appHost != null && !appHost.IsDisposed) {
          appHost.Close();
          appHost.Dispose();
        }
      } catch {
      }
      appHost = null;
      return false;
    }
  }

  /// <summary>
  /// Called only after the server answers. IsAnotherInstanceStarting uses the file's write time,
  /// and CleanupApp deletes it.
  /// </summary>
  private static void WriteActivePort() {
    try {
      File.WriteAllText(Path.Combine(Root, "Valafuse.port"), Convert.ToString(activePort));
    } catch {
    }
  }

  /// <summary>
  /// Unreadable files and values outside 8765–8795 fall back to 8765; for example, a file holding
  /// "9000" yields 8765.
  /// </summary>
  private static int ReadActivePort() {
    try {
      string portFile = Path.Combine(Root, "Valafuse.port");
      int port;
      if (File.Exists(portFile) && int.TryParse(File.ReadAllText(portFile).Trim(), out port) && port >= PortRangeStart && port <= PortRangeEnd)
        return port;
    } catch {
    }
    return PortRangeStart;
  }

  /// <summary>
  /// Waits up to 16 × 250 ms = 4 s for another instance's port file. It stops early when the file
  /// appears or no other Valafuse process is running, then opens or raises the window for that
  /// port.
  /// </summary>
  private static void OpenExistingAppFromPortFile() {
    try {
      int port = ReadActivePort();
      for (int i = 0; i < 16; i++) {
        string portFile = Path.Combine(Root, "Valafuse.port");
        if (File.Exists(portFile)) {
          port = ReadActivePort();
          break;
        }
        if (!IsValafuseProcessRunning()) {
          break;
        }
        Thread.Sleep(250);
      }
      OpenAppWindowForPort(port, true);
    } catch {
    }
  }

  /// <summary>
  /// True when any other process named Valafuse has not exited; processes that throw on inspection
  /// are skipped.
  /// </summary>
  private static bool IsValafuseProcessRunning() {
    int myPid = Process.GetCurrentProcess().Id;
    foreach (var proc in Process.GetProcessesByName("Valafuse")) {
      try {
        if (proc.Id != myPid && !proc.HasExited)
          return true;
      } catch {
      }
    }
    return false;
  }

  /// <summary>
  /// Either another live Valafuse process, or a port file written less than 45 seconds ago, counts
  /// as a start in progress.
  /// </summary>
  private static bool IsAnotherInstanceStarting() {
    if (IsValafuseProcessRunning())
      return true;
    try {
      string portFile = Path.Combine(Root, "Valafuse.port");
      if (!File.Exists(portFile))
        return false;
      return (DateTime.UtcNow - File.GetLastWriteTimeUtc(portFile)).TotalSeconds < 45;
    } catch {
      return false;
    }
  }

  private static bool IsDedicatedValafuseBrowserCommandLine(string commandLine) {
    if (String.IsNullOrEmpty(commandLine))
      return false;
    if (commandLine.IndexOf("ValafuseDesktop", StringComparison.OrdinalIgnoreCase) >= 0)
      return true;
    if (commandLine.IndexOf("valafuse.html", StringComparison.OrdinalIgnoreCase) >= 0
      && commandLine.IndexOf("127.0.0.1:87", StringComparison.OrdinalIgnoreCase) >= 0)
      return true;
    if (commandLine.IndexOf("AppBrowser", StringComparison.OrdinalIgnoreCase) >= 0
      && commandLine.IndexOf("valafuse.html", StringComparison.OrdinalIgnoreCase) >= 0)
      return true;
    return false;
  }

  private static bool IsValafuseBrowserCommandLine(string commandLine) {
    return IsDedicatedValafuseBrowserCommandLine(commandLine);
  }

  /// <summary>
  /// Returns at the first msedge or chrome process whose command line matches. Every check starts a
  /// PowerShell query, so the scan takes longer as the number of browser processes grows.
  /// </summary>
  private static bool ScanValafuseBrowserProcesses() {
    foreach (string processName in new[] { "msedge", "chrome" }) {
      Process[] procs = null;
      try {
        procs = Process.GetProcessesByName(processName);
      } catch {
        continue;
      }
      if (procs == null)
        continue;
      foreach (Process proc in procs) {
        try {
          if (proc.HasExited)
            continue;
          if (IsValafuseBrowserCommandLine(GetProcessCommandLine(proc.Id)))
            return true;
        } catch {
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Reuses the last scan result for 900 ms, so repeated calls inside that window do not start new
  /// PowerShell queries.
  /// </summary>
  private static bool IsValafuseBrowserProcessAlive() {
    DateTime now = DateTime.UtcNow;
    if ((now - lastBrowserProcessScan).TotalMilliseconds < 900)
      return lastBrowserProcessAlive;
    lastBrowserProcessScan = now;
    lastBrowserProcessAlive = ScanValafuseBrowserProcesses();
    return lastBrowserProcessAlive;
  }

  /// <summary>
  /// A window counts only if it is visible, its title contains Valafuse but not the excluded word,
  /// and its owning process name contains Valafuse. A browser window titled Valafuse therefore does
  /// not count.
  /// </summary>
  private static bool IsValafuseAppWindow(IntPtr hWnd) {
    if (!IsWindowVisible(hWnd))
      return false;
    StringBuilder sb = new StringBuilder(256);
    GetWindowText(hWnd, sb, sb.Capacity);
    string title = sb.ToString();
    if (title.IndexOf("Codex", StringComparison.OrdinalIgnoreCase) >= 0)
      return false;
    if (title.IndexOf("Valafuse", StringComparison.OrdinalIgnoreCase) < 0)
      return false;
    uint pid;
    GetWindowThreadProcessId(hWnd, out pid);
    try {
      var proc = Process.GetProcessById((int)pid);
      string name = proc.ProcessName ?? "";
      if (name.IndexOf("Valafuse", StringComparison.OrdinalIgnoreCase) >= 0)
        return true;
    } catch {
    }
    return false;
  }

  /// <summary>
  /// Checks this process's own host first, then all top-level windows.
  /// </summary>
  private static bool IsValafuseAppWindowPresent() {
    try {
      if (appHost != null && !appHost.IsDisposed && appHost.Visible)
        return true;
    } catch {
    }
    if (HasVisibleValafuseAppWindow())
      return true;
    return false;
  }

  /// <summary>
  /// Raises this process's own host when it exists; otherwise it enumerates top-level windows and
  /// stops at the first qualifying one. 9 is SW_RESTORE, which restores a minimised window before
  /// it is brought to the foreground.
  /// </summary>
  private static bool BringExistingValafuseWindow() {
    try {
      if (appHost != null && !appHost.IsDisposed) {
        appHost.ShowAppWindow();
        return true;
      }
    } catch {
    }

    IntPtr found = IntPtr.Zero;
    // Returning false stops EnumWindows after the first match.
    EnumWindows((hWnd, lParam) => {
      if (!IsValafuseAppWindow(hWnd))
        return true;
      found = hWnd;
      return false;
    }, IntPtr.Zero);

    if (found == IntPtr.Zero)
      return false;

    ShowWindow(found, 9);
    SetForegroundWindow(found);
    return true;
  }

  private static bool HasVisibleValafuseAppWindow() {
    bool found = false;
    EnumWindows((hWnd, lParam) => {
      if (!IsValafuseAppWindow(hWnd))
        return true;
      found = true;
      return false;
    }, IntPtr.Zero);
    return found;
  }

  /// <summary>
  /// Tries the icon files in Root in order, skipping any that fail to load. It then falls back to
  /// the exe's associated icon and finally the system default, so it never returns null.
  /// </summary>
  private static Icon LoadAppIcon() {
    string[] candidates = new[] {
      "Valafuse.ico",
      "favicon.ico"
    };
    foreach (string candidate in candidates) {
      string path = Path.Combine(Root, candidate);
      if (!File.Exists(path)) continue;
      try {
        return new Icon(path);
      } catch { }
    }
    try {
      return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
    } catch {
      return SystemIcons.Application;
    }
  }

  /// <summary>
  /// Both the Open menu item and a double-click go through OpenAppWindow, which raises an existing
  /// window before creating a new one.
  /// </summary>
  private static void CreateTrayIcon() {
    var menu = new ContextMenuStrip();
    menu.Items.Add("Open Valafuse", null, delegate(object s, EventArgs e) { OpenAppWindow(); });
    menu.Items.Add("Exit", null, delegate(object s, EventArgs e) { ExitApp(); });
    tray = new NotifyIcon();
    tray.Text = "Valafuse";
    tray.Icon = LoadAppIcon();
    tray.ContextMenuStrip = menu;
    tray.Visible = true;
    tray.DoubleClick += delegate(object s, EventArgs e) { OpenAppWindow(); };
  }

  /// <summary>
  /// Does nothing before the tray exists or after CleanupApp has disposed it; 8000 ms is the
  /// requested balloon timeout.
  /// </summary>
  internal static void ShowTrayBalloon(string title, string text, ToolTipIcon icon = ToolTipIcon.Info) {
    if (tray == null)
      return;
    try {
      tray.BalloonTipTitle = title;
      tray.BalloonTipText = text;
      tray.BalloonTipIcon = icon;
      tray.ShowBalloonTip(8000);
    } catch {
    }
  }

  private static void StartOverlay() {
    // The lambda lets the overlay read activePort whenever it needs the port. A failure here is
    // logged and the launcher runs without an overlay.
    try { overlay = new OverlayForm(() => activePort); overlay.Show(); }
    catch (Exception ex) { WriteLog("overlay", ex.Message); }
  }

  /// <summary>
  /// The lock lets only the first caller continue. Environment.Exit raises ProcessExit, whose
  /// CleanupApp call returns at once because cleanedUp is already set.
  /// </summary>
  private static void ExitApp() {
    lock (exitLock) {
      if (exiting)
        return;
      exiting = true;
    }
    CleanupApp();
    Environment.Exit(0);
  }

  /// <summary>
  /// Order: the UI pieces (tray, overlay, listener) go first, then the port file so nobody reads a
  /// dead port, then the host window, the node server tree, sweeps for orphaned node servers and
  /// Valafuse browsers, and the mutex last, so a new launcher can claim it only after everything
  /// else is gone. Each step swallows its own errors so one failure does not skip the rest.
  /// </summary>
  private static void CleanupApp() {
    lock (exitLock) {
      if (cleanedUp)
        return;
      cleanedUp = true;
    }
    try {
      if (tray != null) {
        tray.Visible = false;
        tray.Dispose();
        tray = null;
      }
    } catch {
    }
    try {
      if (overlay != null && !overlay.IsDisposed) {
        overlay.Close();
        overlay.Dispose();
        overlay = null;
      }
    } catch {
    }
    try {
      if (listener != null && listener.IsListening) listener.Stop();
    } catch {
    }
    try {
      string portFile = Path.Combine(Root, "Valafuse.port");
      if (File.Exists(portFile)) File.Delete(portFile);
    } catch {
    }
    try {
      if (appHost != null && !appHost.IsDisposed) {
        appHost.Close();
        appHost.Dispose();
        appHost = null;
      }
    } catch {
    }
    try {
      if (serverProcess != null && !serverProcess.HasExited) {
        ForceKillProcessTree(serverProcess.Id);
        serverProcess.WaitForExit(2000);
      }
      serverProcess = null;
    } catch {
    }
    KillOrphanNodeServers();
    KillTrackedBrowserProcesses();
    KillDedicatedValafuseBrowserProcesses("shutdown-cleanup");
    try {
      if (singleInstanceMutex != null) {
        // ReleaseMutex throws when this thread does not own the mutex; the surrounding catch
        // absorbs that case.
        singleInstanceMutex.ReleaseMutex();
        singleInstanceMutex.Dispose();
        singleInstanceMutex = null;
      }
    } catch {
    }
  }

  /// <summary>
  /// Kills the tracked browser's tree if it is still running, and clears the field in every case.
  /// </summary>
  private static void KillTrackedBrowserProcesses() {
    try {
      if (trackedBrowserProcess != null && !trackedBrowserProcess.HasExited)
        ForceKillProcessTree(trackedBrowserProcess.Id);
    } catch {
    }
    trackedBrowserProcess = null;
  }

  /// <summary>
  /// Runs only when the reason contains "shutdown"; CleanupApp passes "shutdown-cleanup". Every
  /// msedge or chrome process matching the dedicated pattern is killed with its tree, and the
  /// killed PIDs are logged.
  /// </summary>
  private static void KillDedicatedValafuseBrowserProcesses(string reason) {
    if (reason.IndexOf("shutdown", StringComparison.OrdinalIgnoreCase) < 0)
      return;
    int myPid = Process.GetCurrentProcess().Id;
    var killed = new List<int>();
    foreach (string processName in new[] { "msedge", "chrome" }) {
      Process[] procs = null;
      try {
        procs = Process.GetProcessesByName(processName);
      } catch {
        continue;
      }
      if (procs == null)
        continue;
      foreach (Process proc in procs) {
        try {
          if (proc.HasExited || proc.Id == myPid)
            continue;
          if (!IsDedicatedValafuseBrowserCommandLine(GetProcessCommandLine(proc.Id)))
            continue;
          ForceKillProcessTree(proc.Id);
          killed.Add(proc.Id);
        } catch {
        }
      }
    }
    if (killed.Count > 0) {
      WriteLog("app-browser", reason + " killed dedicated browser pid(s): " + String.Join(", ", killed));
    }
  }

  /// <summary>
  /// Any extension not listed, or no extension at all, is served as text/plain.
  /// </summary>
  private static string ContentType(string extension) {
    switch (extension.ToLowerInvariant()) {
      case ".html": return "text/html";
      case ".css": return "text/css";
      case ".js": return "text/javascript";
      case ".json": return "application/json";
      case ".ico": return "image/x-icon";
      case ".png": return "image/png";
      case ".zip": return "application/zip";
      default: return "text/plain";
    }
  }

  private static void SendJson(HttpListenerResponse response, int status, string json) {
    SendText(response, status, json, "application/json");
  }

  /// <summary>
  /// Encodes the text as UTF-8, marks the reply no-store and closes it, so nothing can be written
  /// to the response afterwards.
  /// </summary>
  private static void SendText(HttpListenerResponse response, int status, string text, string contentType) {
    byte[] bytes = Encoding.UTF8.GetBytes(text);
    response.StatusCode = status;
    response.ContentType = contentType;
    response.Headers["Cache-Control"] = "no-store";
    response.OutputStream.Write(bytes, 0, bytes.Length);
    response.Close();
  }
}
