/*
 * The program's one window. It makes the licence service (and loads the licence), the trial, the
 * book store and the registration check, hosts the page in WebView2 and hands the page HostBridge
 * as its API. A build newer than the licence's support cover keeps the books read-only.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace Renvivo.GarroTo.Desktop;

public sealed class MainWindow : Window, LicenceImport.IHost
{
    /// <summary>The vendor's licence server; RENVIVO_LICENCE_URL points it elsewhere.</summary>
    public static string LicenceApiBaseUrl =>
        Environment.GetEnvironmentVariable("RENVIVO_LICENCE_URL") is { Length: > 0 } url ? url : "https://bookvendor.example/";

    /// <summary>The page's folder beside the program, served to WebView2 under this host name.</summary>
    private const string PageHost = "app.garroto";

    public WebView2 Web { get; } = new();
    public CoreWebView2Environment WebEnvironment { get; private set; } = null!;
    private HostBridge? _bridge;
    private LocalStore? _store;

    public MainWindow(bool background)
    {
        Title = "GarroTo";
        Content = Web;
        if (background)
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
        }
        Loaded += async (_, _) => await StartAsync();
        Closed += (_, _) => _store?.Dispose();
    }

    private async Task StartAsync()
    {
        string appDataDir = AppPaths.Root;
        var secondDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarroTo");
        var licences = new LicenceService(appDataDir, HostBridge.LicenceApi());
        await licences.LoadAsync();
        _store = new LocalStore(appDataDir);
        _bridge = new HostBridge(this, appDataDir, licences, new TrialService(AppPaths.ConfigDir, secondDir),
            _store, new RegistrationService(AppPaths.ConfigDir, secondDir));
        if (EntitlementGate.Evaluate(BuildInfo.BuildDate, licences.Current).Verdict == EntitlementVerdict.BuildTooNew)
            _bridge.CloseWriteGate();

        WebEnvironment = await CoreWebView2Environment.CreateAsync(WebView2Runtime.BrowserFolder(),
            Path.Combine(AppPaths.CacheDir, "webview2"));
        await Web.EnsureCoreWebView2Async(WebEnvironment);
        Web.CoreWebView2.AddHostObjectToScript("host", _bridge);
        Web.CoreWebView2.SetVirtualHostNameToFolderMapping(PageHost,
            Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Allow);
        Web.CoreWebView2.Navigate($"https://{PageHost}/index.html");
    }

    public string GetMachineCode() => _bridge?.GetMachineCode() ?? "";

    public List<string> CompanyNamesForLicence() => _bridge?.CompanyNamesForLicence() ?? new List<string>();
}
