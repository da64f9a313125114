using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The embedded app window: a WebView2 that fills a form titled Valafuse. Closing it leaves the
/// launcher running in the tray.
/// </summary>
internal sealed class AppHostForm : Form {
  private readonly WebView2 webView;
  private string pendingUrl;
  private bool webViewReady;

  internal AppHostForm(string url, int width, int height, int x, int y, Icon icon) {
    pendingUrl = url;
    Text = "Valafuse";
    Icon = icon;
    StartPosition = FormStartPosition.Manual;
    Bounds = new Rectangle(x, y, width, height);
    webView = new WebView2 { Dock = DockStyle.Fill };
    Controls.Add(webView);
    InitializeWebView();
  }

  /// <summary>
  /// Setup runs asynchronously. The URL loaded when it ends is the last one given to Navigate.
  /// </summary>
  private async void InitializeWebView() {
    try {
      var environment = await CoreWebView2Environment.CreateAsync(null, ValafuseLauncher.WebView2DataDir);
      await webView.EnsureCoreWebView2Async(environment);
      webViewReady = true;
      webView.Source = new Uri(pendingUrl);
    } catch (Exception ex) {
      ValafuseLauncher.WriteAppLog("app-host", "WebView2 setup failed: " + ex.Message);
      ValafuseLauncher.ShowWebView2ErrorDialog("The app window could not start WebView2.\n\n" + ValafuseLauncher.FormatExceptionDetails(ex), pendingUrl);
      Close();
    }
  }

  internal void Navigate(string url) {
    pendingUrl = url;
    if (webViewReady)
      webView.Source = new Uri(url);
  }

  internal void ShowAppWindow() {
    Show();
    if (WindowState == FormWindowState.Minimized)
      WindowState = FormWindowState.Normal;
    BringToFront();
    Activate();
  }

  protected override void OnFormClosed(FormClosedEventArgs e) {
    base.OnFormClosed(e);
    ValafuseLauncher.ClearAppHostReference(this);
    ValafuseLauncher.ShowTrayBalloon("Valafuse", "Valafuse keeps running in the tray.");
  }
}
