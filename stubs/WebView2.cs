// Stand-in for the Microsoft.Web.WebView2 package and its runtime, compiled into Valafuse in place of
// the package when not building on Windows (UseWebView2StandIn in Valafuse.csproj). The runtime is a
// renderer these Linux machines lack, so this hands rendering on to Debian's Chromium: the control
// shows a headless Chromium screenshot of its current URL at its own size, taken again every few
// seconds. It holds only the members that ValafuseLauncher and AppHostForm call.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2Environment {
    internal readonly string BrowserExecutable;
    internal readonly string UserDataFolder;

    private CoreWebView2Environment(string browserExecutable, string userDataFolder) {
      BrowserExecutable = browserExecutable;
      UserDataFolder = userDataFolder;
    }

    /// <summary>
    /// Answers the version that `chromium --version` prints. Throws when no Chromium is found.
    /// </summary>
    public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) {
      var process = Process.Start(new ProcessStartInfo {
        FileName = FindBrowser(browserExecutableFolder),
        Arguments = "--version",
        UseShellExecute = false,
        RedirectStandardOutput = true
      });
      string output = process.StandardOutput.ReadToEnd();
      process.WaitForExit(10000);
      Match version = Regex.Match(output, @"\d+(\.\d+)+");
      if (!version.Success)
        throw new Exception("Chromium printed no version: " + output);
      return version.Value;
    }

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
      return Task.Run(() => new CoreWebView2Environment(FindBrowser(browserExecutableFolder), userDataFolder));
    }

    /// <summary>
    /// Looks in the given folder, else in WEBVIEW2_BROWSER_EXECUTABLE_FOLDER when it is set, else on
    /// PATH.
    /// </summary>
    private static string FindBrowser(string folder) {
      folder = folder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
      string[] folders = folder != null ? new[] { folder } : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
      foreach (string candidate in folders) {
        string path = Path.Combine(candidate, "chromium");
        if (File.Exists(path))
          return path;
      }
      throw new FileNotFoundException("No Chromium found to stand in for the WebView2 runtime.");
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    private CoreWebView2Environment environment;
    private Uri source;
    private Thread captureThread;
    private Process browser;

    public Uri Source {
      get { return source; }
      set {
        source = value;
        if (captureThread != null)
          return;
        captureThread = new Thread(CaptureLoop) { IsBackground = true };
        captureThread.Start();
      }
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
      this.environment = environment ?? await CoreWebView2Environment.CreateAsync();
    }

    /// <summary>
    /// Screenshots the current URL, shows it, and waits a few seconds before the next one, until the
    /// control is disposed.
    /// </summary>
    private void CaptureLoop() {
      string shot = Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N") + ".png");
      while (!IsDisposed) {
        try {
          TakeScreenshot(source.ToString(), shot);
          Image image = Image.FromStream(new MemoryStream(File.ReadAllBytes(shot)));
          BeginInvoke((Action)delegate {
            Image old = BackgroundImage;
            BackgroundImage = image;
            if (old != null)
              old.Dispose();
          });
        } catch {
        }
        Thread.Sleep(3000);
      }
      File.Delete(shot);
    }

    private void TakeScreenshot(string url, string shot) {
      File.Delete(shot);
      string arguments = "--headless --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --hide-scrollbars"
        + (Environment.UserName == "root" ? " --no-sandbox" : "")
        + (environment.UserDataFolder != null ? " --user-data-dir=\"" + environment.UserDataFolder + "\"" : "")
        + " --window-size=" + Math.Max(Width, 1) + "," + Math.Max(Height, 1)
        + " --virtual-time-budget=2000 --screenshot=\"" + shot + "\" \"" + url + "\"";
      browser = Process.Start(new ProcessStartInfo { FileName = environment.BrowserExecutable, Arguments = arguments, UseShellExecute = false });
      if (!browser.WaitForExit(20000))
        browser.Kill();
    }

    protected override void Dispose(bool disposing) {
      try {
        if (disposing && browser != null && !browser.HasExited)
          browser.Kill();
      } catch {
      }
      base.Dispose(disposing);
    }
  }
}
