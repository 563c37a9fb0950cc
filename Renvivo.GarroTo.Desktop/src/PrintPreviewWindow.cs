/*
 * The preview of a bill rendered to PDF: the PDF shown in a WebView2 on the main window's browser
 * environment, with a line naming the paper and the printer, and a Print button. When HostBridge made
 * a second copy laid out for the printer, Print sends that copy at its own page size; otherwise it
 * sends the copy on screen. With no printer chosen, Print opens the system print dialog instead.
 * Both PDFs are temporary and deleted when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Renvivo.GarroTo.Desktop;

public sealed class PrintPreviewWindow : Window
{
    private readonly CoreWebView2Environment _env;
    private readonly string _pdf, _printer, _printCopy;
    private readonly double _pageWIn, _pageHIn, _copyWIn, _copyHIn;   // page sizes in inches, as WebView2 takes them
    private readonly WebView2 _view = new();
    private readonly Button _print = new() { Content = "Print", Padding = new Thickness(18, 4, 18, 4), IsEnabled = false };
    private readonly TextBlock _status = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    public PrintPreviewWindow(CoreWebView2Environment env, string pdfPath, string name, string paperLabel, string printer,
        double pageWIn, double pageHIn, string printCopy, double copyWIn, double copyHIn)
    {
        _env = env;
        _pdf = pdfPath;
        _printer = printer ?? "";
        _printCopy = printCopy ?? "";
        (_pageWIn, _pageHIn, _copyWIn, _copyHIn) = (pageWIn, pageHIn, copyWIn, copyHIn);

        Title = name;
        Width = 900;
        Height = 1000;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var paper = new TextBlock
        {
            Text = paperLabel + (_printer.Length > 0 ? "  ·  prints on " + _printer : "  ·  choose the printer when printing"),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
        bar.Children.Add(_print);
        bar.Children.Add(paper);
        bar.Children.Add(_status);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_view);
        Content = root;

        _print.Click += async (_, _) => await PrintAsync();
        Loaded += async (_, _) => await ShowPdfAsync();
        Closed += (_, _) => CleanUp();
    }

    private async Task ShowPdfAsync()
    {
        try
        {
            await _view.EnsureCoreWebView2Async(_env);
            await NavigateAsync(_pdf);
            _print.IsEnabled = true;
        }
        catch (Exception e) { _status.Text = "Could not show the PDF: " + e.Message; }
    }

    // Shows a PDF and returns once it has loaded.
    private Task NavigateAsync(string path)
    {
        var core = _view.CoreWebView2;
        var done = new TaskCompletionSource<bool>();
        void Finished(object? s, CoreWebView2NavigationCompletedEventArgs a)
        {
            core.NavigationCompleted -= Finished;
            done.TrySetResult(a.IsSuccess);
        }
        core.NavigationCompleted += Finished;
        core.Navigate(new Uri(path).AbsoluteUri);
        return done.Task;
    }

    private async Task PrintAsync()
    {
        var core = _view.CoreWebView2;
        if (core == null) return;
        if (_printer.Length == 0)
        {
            core.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            return;
        }

        _print.IsEnabled = false;
        _status.Text = "Printing…";
        bool copy = _printCopy.Length > 0 && File.Exists(_printCopy);
        try
        {
            // The printer's own copy is loaded only for the print, then the screen copy comes back.
            if (copy) await NavigateAsync(_printCopy);
            var settings = _env.CreatePrintSettings();
            settings.PrinterName = _printer;
            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
            settings.PageWidth = copy ? _copyWIn : _pageWIn;
            settings.PageHeight = copy ? _copyHIn : _pageHIn;
            // The PDF already carries its margins.
            settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            var status = await core.PrintAsync(settings);
            _status.Text = status switch
            {
                CoreWebView2PrintStatus.Succeeded => $"Sent to {_printer}.",
                CoreWebView2PrintStatus.PrinterUnavailable => $"'{_printer}' is not available. Check it is switched on.",
                _ => "The printer refused the document.",
            };
        }
        catch (Exception e) { _status.Text = "Could not print: " + e.Message; }
        finally
        {
            try { if (copy) await NavigateAsync(_pdf); } catch { }
            _print.IsEnabled = true;
        }
    }

    private void CleanUp()
    {
        try { _view.Dispose(); } catch { }
        foreach (var f in new[] { _pdf, _printCopy })
            try { if (f.Length > 0 && File.Exists(f)) File.Delete(f); } catch { }
    }
}
