/*
 * Stand-in for the WebView2 SDK where the Edge WebView2 runtime cannot run (Mono here): only the
 * members that AdminWindow calls. Navigate raises NavigationStarting and, unless a handler cancels
 * it, fetches the URL over HTTP and shows the response as plain text; no rendering, no scripts.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public class CoreWebView2Environment {
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      return Task.FromResult(new CoreWebView2Environment());
    }
  }
  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled, AreHostObjectsAllowed, IsWebMessageEnabled, IsPasswordAutosaveEnabled, IsGeneralAutofillEnabled;
  }
  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool Handled; }
  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State; }
  public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
  public class CoreWebView2 {
    Control view;
    internal CoreWebView2(Control view) { this.view = view; }
    public CoreWebView2Settings Settings = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public async void Navigate(string uri) {
      CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs() { Uri = uri };
      if (NavigationStarting != null) NavigationStarting(this, e);
      if (e.Cancel) return;
      try { view.Text = await new WebClient() { Proxy = null }.DownloadStringTaskAsync(uri); } catch (WebException ex) { view.Text = ex.Message; }
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : TextBox {
    public WebView2() { Multiline = true; ReadOnly = true; ScrollBars = ScrollBars.Vertical; }
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
      return Task.FromResult(0);
    }
  }
}
