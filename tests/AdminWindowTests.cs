using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// Each test shows AdminWindow as Program makes it, with a fresh data folder, against the stand-in
/// VPS that stubs/vps starts. All run on one UI thread: Mono's WinForms posts to the first one.
public class AdminWindowTests {
  const string Vps = "/tmp/ops-vps";
  static BlockingCollection<Action> work = new BlockingCollection<Action>();
  static AdminWindowTests() {
    Environment.SetEnvironmentVariable("OPS_TUNNEL_SERVER", "ssh://" + Environment.UserName + "@127.0.0.1:2222");
    File.Copy(Path.Combine(Vps, "known_hosts"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "known_hosts"), true);
    Thread ui = new Thread(() => {
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      foreach (Action a in work.GetConsumingEnumerable()) a();
    }) { IsBackground = true };
    ui.SetApartmentState(ApartmentState.STA); ui.Start();
  }
  AdminWindow w;
  T Field<T>(string name) { return (T)typeof(AdminWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w); }
  string Status { get { return Field<Label>("status").Text; } }
  WebView2 Web { get { return Field<WebView2>("web"); } }
  string[] Sessions() { return Directory.GetDirectories(Program.Data, "session-*"); }
  bool Wait(Func<bool> done, int ms = 30000) {
    Stopwatch clock = Stopwatch.StartNew();
    while (!done() && clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
    return done();
  }
  void Connected() {
    Assert.True(Wait(() => Status == "安全通道已连接 · 请使用运营后台账号登录"));
    Assert.True(Web.Visible);
    Assert.True(Wait(() => Web.Text.Contains("<h1>运营后台登录</h1>")));
  }
  static void Ui(bool authorised, Action<AdminWindowTests> test) {
    Exception error = null; ManualResetEvent done = new ManualResetEvent(false);
    work.Add(() => {
      AdminWindowTests t = new AdminWindowTests();
      try {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "opsadmin-test-" + Guid.NewGuid().ToString("N")));
        if (authorised) File.AppendAllText(Path.Combine(Vps, "authorized_keys"), Program.PrepareKey() + "\n");
        t.w = new AdminWindow(); t.w.Show();
        test(t);
      } catch (Exception ex) { error = ex; } finally { if (t.w != null && !t.w.IsDisposed) t.w.Close(); done.Set(); }
    });
    done.WaitOne();
    if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
  }

  [Fact]
  public void StartConnectsAndRefusesAnUnknownDevice() {
    Ui(false, t => {
      Assert.Equal("示例运营后台", t.w.Text);
      Assert.True(t.Wait(() => t.Status == "正在连接云端运营后台…"));
      Assert.True(t.Wait(() => t.Status.StartsWith("安全通道未连接。")));
      Assert.Empty(t.Sessions()); Assert.Null(t.Field<Process>("tunnel"));
      Assert.True(t.Field<Button>("retry").Enabled); Assert.False(t.Web.Visible);
      Assert.Matches(@"(?m)^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d .*Permission denied", File.ReadAllText(Path.Combine(Program.Data, "connection.log")));
    });
  }

  [Fact]
  public void CopyKeyPutsTheSameProtectedKeysPublicLineOnTheClipboard() {
    Ui(false, t => {
      t.Field<Button>("copy").PerformClick();
      Assert.Equal("设备公钥已复制，请交给账号管理员授权此电脑。", t.Status);
      string line = Clipboard.GetText();
      Assert.StartsWith("ssh-ed25519 ", line);
      Clipboard.Clear(); t.Field<Button>("copy").PerformClick();
      Assert.Equal(line, Clipboard.GetText());
      string key = Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Program.Data, "device-key.dpapi")), null, DataProtectionScope.CurrentUser));
      Assert.StartsWith("-----BEGIN OPENSSH PRIVATE KEY-----", key);
      string body = String.Concat(Array.FindAll(key.Split('\n'), l => !l.StartsWith("-----")));
      Assert.Contains(BitConverter.ToString(Convert.FromBase64String(line.Split(' ')[1])), BitConverter.ToString(Convert.FromBase64String(body)));
    });
  }

  [Fact]
  public void ConnectShowsTheAdminPageThroughTheTunnel() { Ui(true, t => t.Connected()); }

  [Fact]
  public void BrowserStaysOnTheLoopbackOrigin() {
    Ui(true, t => {
      t.Connected();
      string origin = t.Field<string>("origin");
      foreach (string other in new[] { "http://127.0.0.1:18080", origin.Replace("127.0.0.1", "localhost"), origin.Replace("http:", "https:"), "file:///etc" })
        t.Web.CoreWebView2.Navigate(other + "/api/health");
      t.Wait(() => false, 1500);
      Assert.Contains("<h1>运营后台登录</h1>", t.Web.Text);
      t.Web.CoreWebView2.Navigate(origin + "/api/health");
      Assert.True(t.Wait(() => t.Web.Text == "{\"ok\": true, \"schema_version\": 16}"));
    });
  }

  [Fact]
  public void WatchdogNoticesTheTunnelEndingAndRetryConnectsAgain() {
    Ui(true, t => {
      t.Connected();
      t.Field<Process>("tunnel").Kill();
      Assert.True(t.Wait(() => t.Status == "安全通道已断开，请点击重新连接。", 7000));
      Assert.False(t.Web.Visible); Assert.Empty(t.Sessions()); Assert.Null(t.Field<Process>("tunnel"));
      t.Field<Button>("retry").PerformClick();
      t.Connected();
    });
  }

  [Fact]
  public void CloseEndsSshAndRemovesTheSessionFolder() {
    Ui(true, t => {
      t.Connected();
      Process ssh = Process.GetProcessById(t.Field<Process>("tunnel").Id);
      Assert.NotEmpty(t.Sessions());
      t.w.Close();
      Assert.True(ssh.HasExited); Assert.Empty(t.Sessions()); Assert.True(t.Web.IsDisposed);
    });
  }
}
