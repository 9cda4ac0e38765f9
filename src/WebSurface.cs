using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LanmeTo.Revit;

/// <summary>
/// A WebView2 showing a site page, bridged to the host.
/// </summary>
internal sealed class WebSurface : ContentControl
{
    private readonly WebView2 _web = new();
    private readonly Bridge _bridge;
    private readonly string _sink;
    private readonly string _path;
    private readonly string _base = Settings.BaseUrl;
    private bool _started;
    /// <summary>
    /// One creation task shared by every surface in the process. Later callers await the same task
    /// instead of creating a second environment.
    /// </summary>
    private static Task<CoreWebView2Environment>? _env;

    public WebSurface(Bridge bridge, string sink, string path)
    {
        _bridge = bridge;
        _sink = sink;
        _path = path;
        Content = _web;
        // Loaded fires again each time the control re-enters the visual tree, such as on
        // re-docking; StartAsync guards against a second start.
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>
    /// Creates one WebView2 environment for the whole process. Both surfaces must use the same one:
    /// two environments cannot share the same user-data folder.
    /// </summary>
    private static Task<CoreWebView2Environment> SharedEnvironment()
    {
        if (_env is not null) return _env;
        // Unpackaged add-in: the SDK content package ships bare DLLs, so loader-folder discovery
        // does not find them by default. Must run before the first WebView2 activation.
        try
        {
            var dir = Path.GetDirectoryName(typeof(WebSurface).Assembly.Location) ?? "";
            // Picks the native folder that matches the process bitness.
            var rid = Environment.Is64BitProcess ? "win-x64" : "win-x86";
            CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(dir, "runtimes", rid, "native"));
        }
        catch (InvalidOperationException) { /* already activated */ }
        catch (Exception e) when (e is not InvalidOperationException)
        {
            Log.Write("SetLoaderDllFolderPath", e);
        }
        // The task is cached rather than its result, so a caller that arrives while creation is
        // still pending gets the same environment.
        _env = CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(Settings.DataFolder, "WebView2"));
        return _env;
    }

    private async Task StartAsync()
    {
        if (_started) return;
        // Set before the first await, so a Loaded that fires during startup returns at once.
        _started = true;
        try
        {
            var env = await SharedEnvironment();
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            // DevTools are on only when the variable is exactly "1".
            core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("LANMETO_DEVTOOLS") == "1";
            core.Settings.IsStatusBarEnabled = false;

            // Handlers are attached before Source is set, so the very first navigation is already
            // filtered and logged.
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.NavigationCompleted += OnNavigationCompleted;
            core.WebMessageReceived += (_, e) =>
            {
                string? json = null;
                try { json = e.TryGetWebMessageAsString(); }
                catch { /* a non-string message is ignored */ }
                if (json is not null) _bridge.Handle(_sink, json);
            };

            // Post is registered for this sink before the page loads, so the page's first message
            // already has a reply path.
            _bridge.Attach(_sink, Post);
            // For example, base + "/revit". IsOwn expects "/" after the base, so a path must start
            // with "/".
            _web.Source = new Uri(_base + _path);
        }
        catch (Exception e)
        {
            Log.Write("WebSurface.StartAsync " + _sink, e);
            // Replaces the browser with a Turkish and English notice plus the error text. The
            // panel stays open but inert.
            Content = new TextBlock
            {
                Margin = new System.Windows.Thickness(12),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Text = "Panel açılamadı. Microsoft Edge WebView2 çalışma zamanı gerekli.\n"
                       + "The panel could not open. The Microsoft Edge WebView2 runtime is required.\n\n"
                       + e.Message
            };
        }
    }

    public void Close()
    {
        // Detached first, so the bridge stops posting to a view that is being disposed.
        _bridge.Detach(_sink);
        try { _web.Dispose(); }
        catch (Exception) { }
    }

    private void Post(string json)
    {
        // Post may be called from any thread, and WebView2 must be used on its UI thread. A
        // message posted before the core exists is dropped.
        Dispatcher.BeginInvoke(() =>
        {
            try { _web.CoreWebView2?.PostWebMessageAsJson(json); }
            catch (Exception e) { Log.Write("WebSurface.Post", e); }
        });
    }

    /// <summary>The site shows a "coming soon" curtain before go-live.</summary>
    private static bool IsCurtain(CoreWebView2 core) =>
        (core.DocumentTitle ?? "").IndexOf("çok yakında", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Logs the real HTTP status once per page, together with whether the page is the
    /// "coming soon" curtain.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var core = _web.CoreWebView2;
        if (core is null) return;
        try
        {
            int status;
            try { status = e.HttpStatusCode; } catch (Exception) { status = -1; }   // only valid when a response arrived
            Log.Info("Nav " + PathOf(core.Source)
                     + " ok=" + (e.IsSuccess ? "true" : "false")
                     + " status=" + status
                     + " curtain=" + (IsCurtain(core) ? "true" : "false")
                     + (e.IsSuccess ? "" : " error=" + e.WebErrorStatus));
        }
        catch (Exception ex) { Log.Write("WebSurface.Nav", ex); }
    }

    /// <summary>
    /// Logs only the path, never the query. Gives "?" when the source is not an absolute URI.
    /// </summary>
    private static string PathOf(string? uri) => Uri.TryCreate(uri ?? "", UriKind.Absolute, out var u) ? u.AbsolutePath : "?";

    /// <summary>
    /// The "/" after the base stops a longer host name that merely begins with the same text from
    /// counting as the site. The comparison ignores case.
    /// </summary>
    private bool IsOwn(string uri) =>
        uri.StartsWith(_base + "/", StringComparison.OrdinalIgnoreCase)
        || string.Equals(uri, _base, StringComparison.OrdinalIgnoreCase);

    // The panel stays on the site; anything outside it opens in the system browser.

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (IsOwn(e.Uri)) return;
        // Outside links are cancelled here. OpenExternal silently drops schemes other than http,
        // https and mailto.
        e.Cancel = true;
        OpenExternal(e.Uri);
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled stops WebView2 from opening its own popup. Every new-window request leaves the
        // panel, even one for the site's own pages.
        e.Handled = true;
        OpenExternal(e.Uri);
    }

    private static void OpenExternal(string uri)
    {
        // Only real web links leave the panel.
        if (!(uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
              || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
              || uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)))
            return;
        // On .NET, UseShellExecute defaults to false. It must be true for a URL to open in the
        // default handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("OpenExternal", e); }
    }
}
