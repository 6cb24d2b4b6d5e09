/*
 * Shows the launcher UI as a local web page inside WebView2 and relays messages between the page
 * and AuthWebBridge. Pages are served from the face folder next to the executable under a virtual
 * host name. Incoming web messages are checked for a string cmd and handed to the bridge, and the
 * bridge sends its replies back through PostToPage. Window actions and session invalidation raised
 * elsewhere become window state changes or page events, and the session and polling hooks are
 * released when the window closes.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace RaptorLauncher;

/// <summary>承载 face 页面的 WebView2 窗口：页面命令交给 AuthWebBridge，桥接结果再推回页面。</summary>
public partial class MainWindow : Window
{
    private const string FaceHost = "face.raptor";
    private readonly AppHost _host;
    private readonly AuthWebBridge _bridge;

    public MainWindow()
    {
        InitializeComponent();
        // App.Host must already be set when this window is constructed.
        _host = App.Host!;
        _bridge = new AuthWebBridge(_host, PostToPage);
        _bridge.WindowActionRequested += OnWindowAction;
        _host.Auth.SessionInvalidated += OnSessionInvalidated;
        // WebView2 setup waits for Loaded, and any failure is logged inside InitializeWebViewAsync
        // instead of being thrown.
        Loaded += async (_, _) => await InitializeWebViewAsync();
        Closed += (_, _) =>
        {
            _host.Auth.SessionInvalidated -= OnSessionInvalidated;
            _bridge.StopWxPoll();
        };
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            await WebView.EnsureCoreWebView2Async();
            WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(FaceHost,
                Path.Combine(AppContext.BaseDirectory, "face"), CoreWebView2HostResourceAccessKind.Allow);
            WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            // After every navigation, reloads included, the page is told whether the game is
            // running.
            WebView.CoreWebView2.NavigationCompleted += (_, _) => _bridge.Emit("gameRunning", ("running", _host.IsGameRunning()));
            WebView.CoreWebView2.Navigate($"https://{FaceHost}/index.html");
        }
        catch (Exception ex)
        {
            _host.Logger.Error("WebView2 初始化失败", ex);
        }
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var cmd = "";
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            // Cloning detaches the element from the JsonDocument, so the bridge can keep using it
            // after the document is disposed.
            var root = doc.RootElement.Clone();
            // Messages that are not objects with a string cmd are ignored without logging.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("cmd", out var c) || c.ValueKind != JsonValueKind.String)
                return;
            cmd = c.GetString() ?? "";
            await _bridge.HandleAsync(cmd, root);
        }
        catch (Exception ex)
        {
            _host.Logger.Error("处理页面命令失败: " + cmd, ex);
        }
    }

    private void PostToPage(IDictionary<string, object?> message)
    {
        var json = JsonSerializer.Serialize(message);
        // Serialization runs on the caller's thread, and the post is marshalled to the UI thread,
        // so PostToPage can be called from any thread. A message is dropped if CoreWebView2 does
        // not exist yet.
        Dispatcher.InvokeAsync(() => WebView.CoreWebView2?.PostWebMessageAsJson(json));
    }

    private void OnWindowAction(string action)
    {
        switch (action)
        {
            case "minimize":
                WindowState = WindowState.Minimized;
                break;
            case "maximize":
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                break;
            case "close":
                Close();
                break;
        }
    }

    // 会话失效时页面回到登录面板。
    private void OnSessionInvalidated() =>
        _bridge.Emit("openLoginPanel", ("reason", "sessionInvalidated"));
}
