using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace CaltaVia;

public partial class MainWindow : Window
{
    private const int WmNcLeftButtonDown = 0x00A1;
    private Uri? _pendingActivationUri;
    private bool _browserInitializing;

    public MainWindow(string[] args)
    {
        InitializeComponent();
        // The grips sit over the page; they only take the mouse while the window can be resized.
        StateChanged += (_, _) => NativeResizeGrips.IsHitTestVisible = WindowState == WindowState.Normal;
        NativeResizeGrips.IsHitTestVisible = WindowState == WindowState.Normal;
        HandleActivationArguments(args);
        Loaded += async (_, _) => await InitializeBrowserAsync();
    }

    /// <summary>
    /// An https address on a trusted portal host opens in the embedded browser; anything else on
    /// the command line is ignored, so a launcher cannot point the bridge at a foreign page.
    /// </summary>
    internal void HandleActivationArguments(string[] arguments)
    {
        var target = arguments
            .Select(argument => Uri.TryCreate(argument?.Trim(), UriKind.Absolute, out var uri) ? uri : null)
            .FirstOrDefault(uri => uri is not null && uri.Scheme == Uri.UriSchemeHttps && TrustedHosts.Contains(uri.Host));
        if (target is null)
        {
            return;
        }

        if (Browser.CoreWebView2 is null)
        {
            // The browser is still starting; it opens this address instead of the home page.
            _pendingActivationUri = target;
            return;
        }

        Browser.CoreWebView2.Navigate(target.AbsoluteUri);
    }

    internal void RequestActivation()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Show();
        Activate();
        // Toggling Topmost brings the window forward even when another process holds the focus.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    internal void TryRecoverBrowser()
    {
        try
        {
            if (Browser.CoreWebView2 is null)
            {
                _ = InitializeBrowserAsync();
            }
            else
            {
                Browser.CoreWebView2.Reload();
            }
        }
        catch
        {
            // A browser that cannot even reload leaves the recovery panel as the way out.
            RecoveryPanel.Visibility = Visibility.Visible;
        }
    }

    private async Task InitializeBrowserAsync()
    {
        if (_browserInitializing || Browser.CoreWebView2 is not null)
        {
            return;
        }

        _browserInitializing = true;
        RecoveryPanel.Visibility = Visibility.Collapsed;
        StartupMask.Visibility = Visibility.Visible;
        StartupStageText.Text = "正在启动浏览器组件…";
        try
        {
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CaltaVia",
                "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await Browser.EnsureCoreWebView2Async(environment);
            var core = Browser.CoreWebView2!;
            core.WebMessageReceived += Core_WebMessageReceived;
            core.NavigationStarting += (_, _) => OnScanDocumentsNavigationStarting();
            core.NavigationCompleted += Core_NavigationCompleted;
            core.WebResourceResponseReceived += Core_ScanDocumentsWebResourceResponseReceived;
            StartupStageText.Text = "正在连接安和办公系统…";
            core.Navigate((_pendingActivationUri ?? HomeUri).AbsoluteUri);
            _pendingActivationUri = null;
        }
        catch (Exception)
        {
            StartupStageText.Text = "浏览器组件没有启动";
            RecoveryPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            _browserInitializing = false;
        }
    }

    private void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            StartupMask.Visibility = Visibility.Collapsed;
            RecoveryPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // A superseded navigation or a link that became a download is not a failed page.
        if (e.WebErrorStatus is CoreWebView2WebErrorStatus.OperationCanceled
            or CoreWebView2WebErrorStatus.ConnectionAborted)
        {
            return;
        }

        // The mask keeps the window controls reachable while the portal cannot be shown.
        StartupStageText.Text = "安和办公系统暂时无法访问";
        RecoveryTitle.Text = "页面没有载入";
        RecoveryMessage.Text = "请检查网络连接后点击“重新初始化”。";
        RecoveryPanel.Visibility = Visibility.Visible;
    }

    private void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source))
            {
                return;
            }

            // Deserialising into a JsonElement gives it its own document, so handlers may keep it
            // past this call.
            var root = JsonSerializer.Deserialize<JsonElement>(e.WebMessageAsJson);
            if (root.ValueKind == JsonValueKind.String)
            {
                // A page may post the JSON text instead of the object.
                root = JsonSerializer.Deserialize<JsonElement>(root.GetString() ?? "");
            }

            if (root.ValueKind == JsonValueKind.Object && !TryHandleSmartPrintMessage(root, source))
            {
                TryHandleScanDocumentsMessage(root, source);
            }
        }
        catch (JsonException)
        {
            // A message that is not JSON belongs to no bridge.
        }
    }

    private void RetryButton_Click(object sender, RoutedEventArgs e) => TryRecoverBrowser();

    private void FallbackMinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void FallbackMaximizeButton_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void FallbackCloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void FallbackWindowChrome_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Hands the press to Windows as a press on the matching frame edge, so the system runs its
    /// own resize loop; the grip's alignment says which edge or corner it is.
    /// </summary>
    private void NativeResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement grip)
        {
            return;
        }

        // Win32 hit-test codes: HTLEFT 10, HTRIGHT 11, HTTOP 12, HTTOPLEFT 13, HTTOPRIGHT 14,
        // HTBOTTOM 15, HTBOTTOMLEFT 16, HTBOTTOMRIGHT 17.
        var hitTest = (grip.HorizontalAlignment, grip.VerticalAlignment) switch
        {
            (HorizontalAlignment.Left, VerticalAlignment.Top) => 13,
            (HorizontalAlignment.Right, VerticalAlignment.Top) => 14,
            (HorizontalAlignment.Left, VerticalAlignment.Bottom) => 16,
            (HorizontalAlignment.Right, VerticalAlignment.Bottom) => 17,
            (HorizontalAlignment.Left, _) => 10,
            (HorizontalAlignment.Right, _) => 11,
            (_, VerticalAlignment.Top) => 12,
            (_, VerticalAlignment.Bottom) => 15,
            _ => 0,
        };
        if (hitTest == 0 || WindowState != WindowState.Normal)
        {
            return;
        }

        e.Handled = true;
        ReleaseCapture();
        SendMessage(new WindowInteropHelper(this).Handle, WmNcLeftButtonDown, (IntPtr)hitTest, IntPtr.Zero);
    }

    private static string GetVersion()
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Cookies are copied by hand from the browser into each request, so the handler keeps none of
    /// its own; the system proxy and the signed-in Windows user serve office networks.
    /// </summary>
    private static HttpClient CreateCompatibleHttpClient(TimeSpan timeout)
    {
        var handler = new HttpClientHandler
        {
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
        };
        return new HttpClient(handler) { Timeout = timeout };
    }

    private static HttpClient CreateContractHttpClient() => CreateCompatibleHttpClient(TimeSpan.FromMinutes(2));

    // The download sets its own five-minute limit; the client's must not cut it shorter.
    private static HttpClient CreateExpensePrintHttpClient() => CreateCompatibleHttpClient(TimeSpan.FromMinutes(6));

    // Uploads are bounded by the session's cancellation, not by a clock: a large video may take long.
    private static HttpClient CreateScanDocumentsHttpClient() => CreateCompatibleHttpClient(System.Threading.Timeout.InfiniteTimeSpan);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
