/*
 * Runs a form that starts an ssh local port forward from a random loopback port, polls the
 * forwarded health endpoint, and only then loads the admin page in WebView2, keeping navigation on
 * that loopback origin. Connect is the single entry point, guarded by busy and closing, and it
 * first removes any earlier tunnel and session folder through StopTunnel. A three-second timer
 * watches the ssh process and hides the browser when it exits. Closing the form stops the timer,
 * the tunnel and the browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// Native Windows administration shell: authenticates to the VPS through the
/// restricted SSH tunnel, then embeds ONLY the loopback VPS admin origin.
internal class AdminWindow : Form {
  Label status = new Label();
  Button retry = new Button(), copy = new Button();
  Panel toolbar = new Panel();
  WebView2 web = new WebView2();
  /// <summary>
  /// tunnel and runtime belong together: StopTunnel clears both, and Connect sets both again on
  /// each attempt. origin is the loopback URL of the current forward, and Local compares against
  /// it.
  /// </summary>
  Process tunnel; string runtime; string origin; bool busy; bool closing;
  Timer connectionTimer = new Timer() { Interval = 3000 };
  public AdminWindow() {
    Text = "示例运营后台"; Width = 1280; Height = 850;
    MinimumSize = new Size(900, 620);
    StartPosition = FormStartPosition.CenterScreen;
    Font = new Font("Microsoft YaHei UI", 10);
    BackColor = Color.FromArgb(220, 235, 252);
    try { Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico")); } catch { }

    toolbar.Dock = DockStyle.Top; toolbar.Height = 56;
    toolbar.BackColor = Color.FromArgb(23, 70, 121);
    status.ForeColor = Color.White; status.Location = new Point(20, 17);
    status.Size = new Size(680, 28);
    status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    retry.Text = "重新连接"; retry.Size = new Size(100, 32);
    retry.Location = new Point(930, 12);
    retry.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    copy.Text = "复制设备公钥"; copy.Size = new Size(135, 32);
    copy.Location = new Point(1038, 12);
    copy.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    retry.Click += async (s, e) => await Connect();
    copy.Click += (s, e) => { try { Clipboard.SetText(Program.PrepareKey()); status.Text = "设备公钥已复制，请交给账号管理员授权此电脑。"; } catch (Exception ex) { status.Text = ex.Message; } };
    // Give the button flow known bounds before handing the remaining width
    // to the status label.
    FlowLayoutPanel actions = new FlowLayoutPanel() {
      Dock = DockStyle.Right, Width = 260, Padding = new Padding(0, 9, 0, 0), WrapContents = false
    };
    // Anchors from the layout above are reset so the flow panel places the buttons, and their
    // earlier Location values no longer apply.
    retry.Anchor = AnchorStyles.None; copy.Anchor = AnchorStyles.None;
    retry.BackColor = Color.White; copy.BackColor = Color.White;
    actions.Controls.Add(retry); actions.Controls.Add(copy);
    status.Dock = DockStyle.Fill; status.AutoEllipsis = true;
    status.TextAlign = ContentAlignment.MiddleLeft; status.Padding = new Padding(15, 0, 5, 0);
    toolbar.Controls.Add(status); toolbar.Controls.Add(actions);
    web.Dock = DockStyle.Fill;
    Controls.Add(web); Controls.Add(toolbar);
    Shown += async (s, e) => await Connect();
    // Skipped while busy so the watchdog never tears down a tunnel that Connect is still setting
    // up.
    connectionTimer.Tick += (s, e) => { if (!busy && tunnel != null && tunnel.HasExited) { status.Text = "安全通道已断开，请点击重新连接。"; web.Visible = false; StopTunnel(); } };
    connectionTimer.Start();
    FormClosed += (s, e) => { closing = true; connectionTimer.Stop(); connectionTimer.Dispose(); StopTunnel(); web.Dispose(); };
  }

  void StopTunnel() {
    // Errors are swallowed so cleanup always reaches Dispose and the nulling, which makes repeated
    // calls harmless; deleting runtime removes the decrypted key copy.
    if (tunnel != null) { try { if (!tunnel.HasExited) tunnel.Kill(); tunnel.WaitForExit(3000); } catch { } tunnel.Dispose(); tunnel = null; }
    if (runtime != null) { try { Directory.Delete(runtime, true); } catch { } runtime = null; }
  }
  async Task Connect() {
    // The busy flag and the disabled button stop a click or the Shown event from starting a
    // parallel attempt.
    if (busy || closing) return; busy = true; retry.Enabled = false;
    try {
      status.Text = "正在连接云端运营后台…";
      web.Visible = false;
      StopTunnel();
      Program.PrepareKey();
      // Decrypt the long-lived key into a per-session private location.
      runtime = Path.Combine(Program.Data, "session-" + Guid.NewGuid().ToString("N"));
      Program.SecureDir(runtime);
      string key = Path.Combine(runtime, "device-key");
      byte[] protectedKey = File.ReadAllBytes(Path.Combine(Program.Data, "device-key.dpapi"));
      // CurrentUser scope with no entropy means only the same Windows user can recover the
      // plaintext, which ssh then reads through -i.
      File.WriteAllBytes(key, ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser));
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      // Port 0 lets the OS pick a free loopback port, and the listener is released at once so ssh
      // can bind that port for -L.
      probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
      origin = "http://127.0.0.1:" + port;
      // ExitOnForwardFailure makes ssh quit if the forward cannot bind, which the poll loop sees
      // as HasExited, and BatchMode prevents interactive prompts.
      string args = "-N -T -i " + Program.Quote(key) +
        " -o IdentitiesOnly=yes -o StrictHostKeyChecking=yes -o BatchMode=yes" +
        " -o ConnectTimeout=15 -o ExitOnForwardFailure=yes -o ServerAliveInterval=30 -o ServerAliveCountMax=3" +
        " -o UserKnownHostsFile=" + Program.Quote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "known_hosts")) +
        " -L 127.0.0.1:" + port + ":127.0.0.1:18080" +
        " " + (Environment.GetEnvironmentVariable("OPS_TUNNEL_SERVER") ?? "ops-tunnel@203.0.113.10");
      tunnel = new Process();
      tunnel.StartInfo = new ProcessStartInfo(Program.Ssh("ssh"), args) {
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardError = true, RedirectStandardOutput = true
      };
      // Only stderr is logged, each line with a UTC timestamp; stdout is read but discarded so its
      // buffer keeps draining.
      tunnel.ErrorDataReceived += (s, e) => { if (!String.IsNullOrEmpty(e.Data)) { try { File.AppendAllText(Path.Combine(Program.Data, "connection.log"), DateTime.UtcNow.ToString("s") + " " + e.Data + Environment.NewLine); } catch { } } };
      tunnel.Start(); tunnel.BeginErrorReadLine(); tunnel.BeginOutputReadLine();
      // Require the VPS health endpoint to answer before the login page loads.
      bool healthy = false;
      // 25 attempts 700 ms apart, each with a 1000 ms timeout, wait about 17.5 to 42.5 seconds in
      // all, and a dead ssh process ends the loop early.
      for (int attempt = 0; attempt < 25 && !closing; attempt++) {
        await Task.Delay(700);
        if (tunnel == null || tunnel.HasExited) break;
        // Only WebException is retried; any other failure goes to the outer catch, which stops the
        // tunnel.
        try {
          string body = await Task.Run(() => {
            WebRequest wr = WebRequest.Create(origin + "/api/health");
            wr.Proxy = null; wr.Timeout = 1000;
            using (WebResponse resp = wr.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
              return sr.ReadToEnd();
            }
          });
          // Both patterns must match, so ok true with schema_version 16 passes, while
          // schema_version 160 fails because 16 must be followed by a non-digit or the end.
          if (Regex.IsMatch(body, "\"ok\"\\s*:\\s*true") && Regex.IsMatch(body, "\"schema_version\"\\s*:\\s*16(?:\\D|$)")) { healthy = true; break; }
        } catch (WebException) { }
      }
      // After the form closes during polling, the method returns without touching the disposed
      // browser, and finally still clears busy.
      if (closing) return;
      if (!healthy) throw new Exception("安全通道未连接。首次使用请复制设备公钥交给账号管理员授权；已授权的电脑请检查网络后重试。");
      // The environment, settings and handlers are created once, on the first healthy connection,
      // and reused on later reconnects.
      if (web.CoreWebView2 == null) {
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null,
          Path.Combine(Program.Data, "Browser"));
        await web.EnsureCoreWebView2Async(env);
        web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
        web.CoreWebView2.Settings.IsWebMessageEnabled = false;
        web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
        web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
        web.CoreWebView2.NavigationStarting += (s, e) => {
          // Any URL whose scheme, host or port differs from the current origin is cancelled and
          // passed to OpenExternal.
          if (!Local(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); }
        };
        web.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
        web.CoreWebView2.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
        web.CoreWebView2.ProcessFailed += (s, e) => { status.Text = "页面进程已退出，请点击重新连接。"; };
      }
      web.Visible = true;
      web.CoreWebView2.Navigate(origin + "/admin");
      status.Text = "安全通道已连接 · 请使用运营后台账号登录";
    } catch (Exception ex) {
      StopTunnel();
      // Any failure whose message mentions WebView2 is shown as an install hint.
      status.Text = ex.Message.Contains("WebView2") ? "请安装 Microsoft Edge WebView2 运行时后重试。" : ex.Message;
    } finally { busy = false; if (!closing) retry.Enabled = true; }
  }
  /// <summary>
  /// Reads origin when called, so after a reconnect on a new port, URLs on the old port count as
  /// external; path and query are ignored.
  /// </summary>
  bool Local(string url) {
    Uri u, expected;
    return Uri.TryCreate(url, UriKind.Absolute, out u) && Uri.TryCreate(origin, UriKind.Absolute, out expected) &&
      u.Scheme == expected.Scheme && u.Host == expected.Host && u.Port == expected.Port;
  }
  void OpenExternal(string url) {
    Uri u;
    // Only http and https go to the default browser through the shell, and other schemes are
    // dropped without notice.
    if (Uri.TryCreate(url, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http")) {
      try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
  }
}
