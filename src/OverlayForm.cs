using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// A small always-on-top strip at the top right of the screen with the live game summary. Its title
/// must not contain Valafuse, or the launcher would take it for the app window.
/// </summary>
internal sealed class OverlayForm : Form {
  private const string NoLiveGame = "No live game";
  private readonly Func<int> portProvider;
  private readonly Label summary;
  private readonly System.Threading.Timer pollTimer;
  // The champion of the live game last seen, or null while none is seen. Only the poll touches it.
  private string liveChampion;

  internal OverlayForm(Func<int> portProvider) {
    this.portProvider = portProvider;
    Text = "Live game overlay";
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    TopMost = true;
    StartPosition = FormStartPosition.Manual;
    BackColor = Color.FromArgb(16, 20, 28);
    var work = Screen.PrimaryScreen.WorkingArea;
    Bounds = new Rectangle(work.Right - 320, work.Top, 320, 28);
    summary = new Label {
      Dock = DockStyle.Fill,
      ForeColor = Color.White,
      TextAlign = ContentAlignment.MiddleCenter,
      Text = NoLiveGame
    };
    Controls.Add(summary);
    pollTimer = new System.Threading.Timer(delegate { Poll(); }, null, 2000, Timeout.Infinite);
  }

  protected override bool ShowWithoutActivation {
    get { return true; }
  }

  /// <summary>
  /// Runs on a timer thread about every 2 seconds. The next poll is scheduled only after this one
  /// ends, so polls never overlap.
  /// </summary>
  private void Poll() {
    string champion = null;
    string line = NoLiveGame;
    try {
      var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + portProvider() + "/api/live");
      request.Timeout = 3000;
      string text;
      using (var response = (HttpWebResponse)request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) {
        text = reader.ReadToEnd();
      }
      var envelope = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
      if (envelope != null && true.Equals(envelope["ok"])) {
        var data = (Dictionary<string, object>)envelope["data"];
        var active = (Dictionary<string, object>)data["activePlayer"];
        var game = (Dictionary<string, object>)data["gameData"];
        foreach (Dictionary<string, object> player in (object[])data["allPlayers"]) {
          if (SameField(player, active, "riotId") || SameField(player, active, "summonerName")) {
            champion = Convert.ToString(player["championName"]);
            break;
          }
        }
        if (champion != null) {
          int seconds = (int)Convert.ToDouble(game["gameTime"]);
          line = champion + "  Lv " + active["level"] + "  " + (int)Convert.ToDouble(active["currentGold"]) + " g  " + seconds / 60 + ":" + (seconds % 60).ToString("00");
        }
      }
    } catch {
      champion = null;
      line = NoLiveGame;
    }
    if (champion != liveChampion) {
      ValafuseLauncher.WriteAppLog("overlay", champion != null ? "Live game seen: " + line : "Live game ended");
      liveChampion = champion;
    }
    try {
      if (IsHandleCreated && !IsDisposed)
        BeginInvoke((Action)delegate { summary.Text = line; });
      pollTimer.Change(2000, Timeout.Infinite);
    } catch {
    }
  }

  private static bool SameField(Dictionary<string, object> player, Dictionary<string, object> active, string key) {
    return player.ContainsKey(key) && active.ContainsKey(key) && player[key] != null && Equals(player[key], active[key]);
  }

  protected override void Dispose(bool disposing) {
    if (disposing)
      pollTimer.Dispose();
    base.Dispose(disposing);
  }
}
