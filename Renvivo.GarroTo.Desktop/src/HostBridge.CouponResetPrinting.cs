/*
 * Connects the hosted web page to desktop services: it redeems a coupon against a company found in
 * the books, verifies a PIN reset file, and handles printing, previewing, saving and sharing bills
 * as PDFs. Most public methods answer with a JSON string carrying an ok flag and an error text, so
 * the page reads a result instead of catching an exception. All printing paths get their settings
 * from SheetSettings, which asks PrinterPaper for a plan. When that plan carries page CSS, a style
 * element is injected before rendering and removed afterwards. Dialogs and WebView calls go
 * through the window's Dispatcher, and PrinterSetup is loaded from the app data folder on every
 * call, so a saved change applies at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Printing;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace Renvivo.GarroTo.Desktop;

public partial class HostBridge
{
    // Redeems a coupon over the network and replies with the same shape the
    // licence import uses, so the page handles both alike. The licence is made out
    // to the shop, so the company has to be one of those in the books.
    internal async Task<LicenceImportResult> RedeemCouponAsync(string coupon, string phone, string companyName)
    {
        var companies = CompanyNamesFromBooks();

        // Matched against the name on the licence. Only an empty name with one
        // company in the books means that company.
        string matched = companies.FirstOrDefault(n => RegistrationService.NamesMatch(n, companyName))
            ?? (string.IsNullOrWhiteSpace(companyName) && companies.Count == 1 ? companies[0] : null);
        // Worked cases: a blank name with two companies gives null and "Choose one…"; with no
        // companies the message asks the user to create one first. A typed name matching no
        // company also lands here.
        if (matched == null)
        {
            return new LicenceImportResult(false,
                companies.Count == 0
                    ? "Create your company first - the licence is made out to its name."
                    : "Choose one of the companies in these books.", "");
        }

        // A client is made for this one call and disposed when the method returns, which is after
        // the awaited redeem has finished. The 60-second timeout bounds each request it sends.
        using var http = new HttpClient
        {
            BaseAddress = new Uri(MainWindow.LicenceApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(60),
        };
        // An assembly without a version number sends an empty string.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";

        // The name from the books, not the typed one, is what goes on the licence, so its spelling
        // follows the books. Null coupon or phone text is sent as empty.
        var result = await CouponActivation.RedeemAsync(
            http, coupon ?? "", phone ?? "", matched, GetMachineCode(), version, _appDataDir);

        // A failed redeem with a reason is recorded, so a report that redeeming
        // does nothing has something to look at.
        if (!result.Ok && result.Error.Length > 0)
            LogStorageFailure("coupon", new Exception(result.Error));

        // Success or failure, the activation result goes back to the page unchanged.
        return result;
    }

    public string ImportPinResetFile()
    {
        // Invoke blocks the caller until the user closes the dialog on the UI thread.
        string selected = _window.Dispatcher.Invoke(() =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open the reset file sent by RENVIVO",
                Filter = "GarroTo reset file (*.reset)|*.reset|All files (*.*)|*.*",
                CheckFileExists = true,
            };
            return dialog.ShowDialog(_window) == true ? dialog.FileName : null;
        });

        // A cancelled dialog gives ok false with an empty error, so the page can tell a quiet
        // cancel from a refused file.
        return selected != null ? VerifyPinResetFile(selected) : ResetFailure("");
    }

    public string VerifyPinResetFile(string path)
    {
        try
        {
            // A missing, locked or unreadable path throws here and ends in the catch below with
            // its message.
            var bytes = File.ReadAllBytes(path);

            // The most likely mistake is handing in the licence by mistake. Word
            // it as one rather than as damage, and say where it does go.
            if (bytes.Length >= 4 && bytes[0] == 'A' && bytes[1] == 'K'
                && bytes[2] == 'L' && char.IsDigit((char)bytes[3]))
                return ResetFailure("That is your licence file, not a reset file. A licence "
                    + "goes in under Help > Registration. Ask us for a reset file — it is a "
                    + "different, smaller file ending .reset.");

            // The whole file is decoded as UTF-8 text and checked against the trusted keys, this
            // machine's code and today's date from the registration. The payload is read only
            // after Ok.
            var result = ResetToken.Verify(
                ResetToken.FromFileText(System.Text.Encoding.UTF8.GetString(bytes)),
                _licenceService.TrustedPublicKeys, GetMachineCode(), _registration.Today,
                out var payload);

            if (result != ResetTokenResult.Valid)
            {
                // The enum name of the refusal is logged, while the user sees the friendlier text
                // from ExplainReset.
                LogSecurityEvent($"PIN reset file refused — {result}");
                return ResetFailure(ExplainReset(result));
            }

            // The log keeps the issue date, recipient ("-" when none), expiry and nonce, so a
            // later question about an accepted reset can be traced.
            LogSecurityEvent($"PIN reset file accepted — issued {payload!.IssuedOn:yyyy-MM-dd} to "
                + $"\"{payload.IssuedTo ?? "-"}\", expires {payload.ExpiresOn:yyyy-MM-dd}, "
                + $"ref {payload.Nonce}");

            // The fields are the same four that ResetFailure writes, so the page reads success and
            // failure the same way.
            return JsonSerializer.Serialize(new
            {
                ok = true,
                error = "",
                issuedTo = payload.IssuedTo,
                expiresOn = payload.ExpiresOn.ToString("yyyy-MM-dd"),
            }, LicenceJsonOptions);
        }
        catch (Exception e)
        {
            return ResetFailure("That file could not be read. " + e.Message);
        }
    }

    /// <summary>
    /// Typed nulls let both absent fields serialize as JSON null rather than being left out.
    /// </summary>
    private string ResetFailure(string error) => JsonSerializer.Serialize(new
    {
        ok = false,
        error,
        issuedTo = (string?)null,
        expiresOn = (string?)null,
    }, LicenceJsonOptions);

    /// <summary>
    /// Any result not listed, including values added later, falls to the generic last message.
    /// </summary>
    private static string ExplainReset(ResetTokenResult r) => r switch
    {
        ResetTokenResult.WrongMachine =>
            "This reset file was made for a different computer. Read us the registration "
            + "code shown on this screen and we will send one for this machine.",
        ResetTokenResult.Expired =>
            "This reset file has expired. Please ask us for a fresh one — it only takes a moment.",
        ResetTokenResult.WrongPurpose =>
            "That is not a reset file. A licence file (.lic) goes in under Registration, not here.",
        ResetTokenResult.UnknownKeyId =>
            "This reset file was made for a newer version of GarroTo. Please update, then try again.",
        ResetTokenResult.BadSignature =>
            "This reset file is not genuine, or it was altered on the way. Please ask us for a fresh one.",
        _ => "That file is not an GarroTo reset file.",
    };

    public void ShowPrintDialog()
    {
        // WebView2 prints whatever page it is showing. The UI must be invoked
        // on the WebView's own thread.
        _window.Dispatcher.Invoke(() =>
        {
            // Failures are shown to the user rather than thrown back to the page caller.
            try
            {
                _window.Web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            }
            catch (Exception e)
            {
                ShowError("Could not open the print dialog.", e);
            }
        });
    }

    /// <summary>A readable name for a page size given in inches.</summary>
    public static string PaperLabel(double wInches, double hInches)
    {
        // Inches become whole millimetres. For example, 8.268 × 11.693 in gives 210.0 and 297.0,
        // which round to 210 × 297 and produce "A4 — 210 × 297 mm".
        int w = (int)Math.Round(wInches * 25.4);
        int h = (int)Math.Round(hInches * 25.4);
        string size = $"{w} × {h} mm";
        if (w == 210 && h == 297) return "A4 — " + size;
        if (w == 297 && h == 210) return "A4 landscape — " + size;
        if (w == 148 && h == 210) return "A5 — " + size;
        if (w == 210 && h == 148) return "A5 landscape — " + size;
        // Any width up to 120 mm not matched above is labelled a roll, whatever its height. An 80
        // mm width (3.15 in) gives "Roll — 80 × h mm".
        if (w <= 120) return "Roll — " + size;
        return size;
    }

    /// <summary>
    /// No printer is passed, so the page is never fitted to one, and the page CSS is thrown away.
    /// </summary>
    internal CoreWebView2PrintSettings A4Settings(string paperJson = null, string printer = null) =>
        SheetSettings(paperJson, printer, out _);

    /// <summary>
    /// Print settings for the given paper, fitted to the printer when one is named.
    /// Without a paper the page is A4 with 0.4 inch margins.
    /// </summary>
    internal CoreWebView2PrintSettings SheetSettings(string paperJson, string printer, out string pageCss)
    {
        pageCss = null;
        // A fresh settings object is made on each call, so changing it never affects an earlier
        // print.
        var settings = _window.Web.CoreWebView2.Environment.CreatePrintSettings();
        var paper = PaperSpec.Parse(paperJson);
        if (paper != null)
        {
            // Printer limits are read only when a printer is named. Otherwise Plan works from the
            // paper alone.
            var plan = PrinterPaper.Plan(paper.WMm, paper.HMm, paper.MarginMm,
                string.IsNullOrWhiteSpace(printer) ? null : PrinterPaper.Read(printer));
            // Plan sizes are in millimetres and WebView2 wants inches. For example, 80 mm / 25.4
            // gives 3.1496 in.
            settings.PageWidth = plan.PageWMm / 25.4;
            settings.PageHeight = plan.PageHMm / 25.4;
            if (plan.Landscape)
                settings.Orientation = CoreWebView2PrintOrientation.Landscape;
            pageCss = plan.PageCss;
            // The margin comes from the paper spec, not the plan, and is used on all four sides.
            double margin = paper.MarginMm / 25.4;
            settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = margin;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            return settings;
        }

        // 8.268 × 11.693 in is 210 × 297 mm, and 0.4 in is about 10 mm.
        settings.PageWidth = 8.268;
        settings.PageHeight = 11.693;
        settings.MarginTop = 0.4;
        settings.MarginBottom = 0.4;
        settings.MarginLeft = 0.4;
        settings.MarginRight = 0.4;
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        return settings;
    }

    /// <summary>
    /// Renders the current page to a PDF and opens it in the preview window. If
    /// PDF generation fails we fall back to the native print dialog.
    /// </summary>
    public void ShowPrintPreview(string suggestedName, string paperJson = "")
    {
        // InvokeAsync lets the caller return at once. The awaits inside resume on the UI thread
        // that owns the WebView.
        _window.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var env = _window.WebEnvironment;
                // Early returns here still run the finally below, so afterprint is raised.
                if (env == null)
                {
                    ShowPrintDialog();
                    return;
                }

                // A new GUID in each name keeps overlapping previews from writing the same file.
                // The file is handed to the preview window and not deleted here.
                string temp = Path.Combine(Path.GetTempPath(), $"garroto-preview-{Guid.NewGuid():N}.pdf");
                // The on-screen copy is rendered without a printer, so no page CSS is applied to
                // it.
                var settings = A4Settings(paperJson);
                if (!await _window.Web.CoreWebView2.PrintToPdfAsync(temp, settings))
                {
                    ShowPrintDialog();
                    return;
                }

                string name = string.IsNullOrWhiteSpace(suggestedName) ? "GarroTo.pdf" : suggestedName;
                var setup = PrinterSetup.Load(_appDataDir);
                var paper = PaperSpec.Parse(paperJson);
                // The printer is chosen by width, kind and height, the same way PrinterForPaper
                // does it. Zero sizes and a null kind are passed when there is no paper.
                string previewPrinter = setup.PrinterFor(paper?.WMm ?? 0, paper?.Kind, paper?.HMm ?? 0);
                // A printer that writes to a file is dropped, so the preview offers no direct
                // target that would open a file prompt.
                if (WritesToAFile(previewPrinter ?? ""))
                    previewPrinter = "";

                // A copy laid out for the printer itself, when its page rules differ.
                string printCopy = "";
                double copyW = 0;
                double copyH = 0;
                if (!string.IsNullOrWhiteSpace(previewPrinter))
                {
                    // pageCss is non-null only when the plan for this printer brings its own page
                    // rules. Only then is a second PDF made.
                    var printSettings = SheetSettings(paperJson, previewPrinter, out var pageCss);
                    if (pageCss != null)
                    {
                        var core = _window.Web.CoreWebView2;
                        string copy = Path.Combine(Path.GetTempPath(), $"garroto-print-{Guid.NewGuid():N}.pdf");
                        // The rules are injected before rendering. The finally removes them even
                        // if rendering throws, so the page on screen never keeps printer-only
                        // layout.
                        await core.ExecuteScriptAsync(AddPageCssScript(pageCss));
                        try
                        {
                            if (await core.PrintToPdfAsync(copy, printSettings))
                            {
                                printCopy = copy;
                                // The copy's path and size are recorded only on success. Otherwise
                                // the preview gets "" and zero sizes and uses the screen copy.
                                copyW = printSettings.PageWidth;
                                copyH = printSettings.PageHeight;
                            }
                        }
                        finally
                        {
                            await core.ExecuteScriptAsync(RemovePageCssScript);
                        }
                    }
                }

                // The label and size shown come from the screen copy's settings, not from the
                // printer copy.
                new PrintPreviewWindow(env, temp, name, PaperLabel(settings.PageWidth, settings.PageHeight),
                    previewPrinter ?? "", settings.PageWidth, settings.PageHeight, printCopy, copyW, copyH)
                {
                    Owner = _window,
                }.Show();
            }
            catch (Exception e)
            {
                // Any failure is logged and the user still gets the system print dialog.
                LogStorageFailure("print preview", e);
                ShowPrintDialog();
            }
            finally
            {
                // The finally raises afterprint on every path: success, fallback to the dialog, or
                // an exception.
                await SignalPrintFinished();
            }
        });
    }

    private async Task SignalPrintFinished()
    {
        // afterprint is what the page's own code listens for to reset itself, and
        // which every path to a printed page raises.
        try
        {
            // A WebView that is gone or not yet initialised means no page to signal, so nothing is
            // done.
            var core = _window.Web?.CoreWebView2;
            if (core == null) return;
            await core.ExecuteScriptAsync("window.dispatchEvent(new Event('afterprint'))");
        }
        catch (Exception e) { LogStorageFailure("print finished signal", e); }
    }

    /// <summary>
    /// Saves the current page as a PDF where the user chooses, without printing.
    /// </summary>
    public async Task<string> SavePdf(string suggestedName, string paperJson = "")
    {
        string saved;
        try
        {
            // Invoke with an async lambda returns the lambda's Task, which is then awaited. The
            // dialog and the render both run on the UI thread.
            saved = await _window.Dispatcher.Invoke(async () =>
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Save this as a PDF",
                    FileName = string.IsNullOrWhiteSpace(suggestedName) ? "GarroTo.pdf" : suggestedName,
                    Filter = "PDF document (*.pdf)|*.pdf",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                };
                // A cancelled dialog gives "", which becomes ok false with an empty error.
                if (dialog.ShowDialog(_window) != true) return "";

                bool ok = await _window.Web.CoreWebView2.PrintToPdfAsync(dialog.FileName, A4Settings(paperJson));
                // A failed render is an error the user sees, not a cancel.
                if (!ok) throw new IOException("The page could not be saved as a PDF.");
                await EmbedBillData(dialog.FileName);
                return dialog.FileName;
            });
        }
        catch (Exception e)
        {
            LogStorageFailure("save pdf", e);
            return JsonSerializer.Serialize(new { ok = false, path = "", error = e.Message }, LicenceJsonOptions);
        }

        if (saved.Length == 0)
            return JsonSerializer.Serialize(new { ok = false, path = "", error = "" }, LicenceJsonOptions);
        return JsonSerializer.Serialize(new { ok = true, path = saved, error = "" }, LicenceJsonOptions);
    }

    /// <summary>
    /// Carries the bill's own data inside the saved PDF, so scanning it with this
    /// program opens the same bill.
    /// </summary>
    private async Task EmbedBillData(string pdfPath)
    {
        try
        {
            var core = _window.Web?.CoreWebView2;
            if (core == null) return;

            // The script returns '' when the page defines no garrotoBillData, so such a PDF gets
            // nothing embedded.
            var raw = await core.ExecuteScriptAsync(
                "typeof garrotoBillData === 'function' ? garrotoBillData() : ''");
            // ExecuteScriptAsync returns the value JSON-encoded, so deserializing as a string
            // unwraps the quotes. A non-string result throws here and is logged below.
            var text = JsonSerializer.Deserialize<string>(raw) ?? "";
            if (text.Length > 0)
                Renvivo.GarroTo.Desktop.BillScan.PdfSelfData.Embed(pdfPath, text);
        }
        catch (Exception e) { LogStorageFailure("bill data in pdf", e); }
    }

    /// <summary>
    /// Makes the bill a web page in the owner's RENVIVO account and returns the
    /// address.
    /// </summary>
    public async Task<string> ShareBillPdf(string suggestedName, string paperJson = "", string shopName = "", string amount = "")
    {
        // The temporary PDF exists only for the upload. The finally deletes it on every path.
        string temp = Path.Combine(Path.GetTempPath(), $"garroto-share-{Guid.NewGuid():N}.pdf");
        try
        {
            bool made = await _window.Dispatcher.Invoke(async () =>
            {
                bool ok = await _window.Web.CoreWebView2.PrintToPdfAsync(temp, A4Settings(paperJson));
                if (ok)
                    await EmbedBillData(temp);
                return ok;
            });
            if (!made)
                return JsonSerializer.Serialize(new { ok = false, url = "", error = "Could not prepare the bill." }, LicenceJsonOptions);

            // LicenceId is null when no licence is current.
            var shared = await BillShare.UploadAndLink(temp, suggestedName, _licenceService.Current?.LicenceId,
                GetMachineCode(), shopName, amount);
            return JsonSerializer.Serialize(new { shared.Ok, shared.Url, shared.Error }, LicenceJsonOptions);
        }
        catch (Exception e)
        {
            LogStorageFailure("share bill pdf", e);
            return JsonSerializer.Serialize(new { ok = false, url = "", error = "Could not send the bill." }, LicenceJsonOptions);
        }
        finally
        {
            // A failed delete is ignored, so it cannot replace the result already returned.
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch { }
        }
    }

    public async Task<string> ListPrinters()
    {
        try
        {
            // Enumerating print queues can be slow, so it runs on a pool thread. The tuple is
            // taken apart into the list and the default name.
            var (rows, deflt) = await Task.Run(InstalledPrinters);
            return JsonSerializer.Serialize(new
            {
                ok = true, printers = rows, defaultPrinter = deflt, error = "",
            }, LicenceJsonOptions);
        }
        catch (Exception e)
        {
            LogStorageFailure("list printers", e);
            // On failure the page still gets an empty list and an empty default, not missing
            // fields.
            return JsonSerializer.Serialize(new
            {
                ok = false, printers = new List<PrinterRow>(), defaultPrinter = "", error = e.Message,
            }, LicenceJsonOptions);
        }
    }

    /// <summary>A printer's printable area, for the page's fit calculations.</summary>
    public async Task<string> PrinterLimits(string printer = "")
    {
        try
        {
            // An empty or null name falls back first to the saved label target, then to the
            // default usable printer.
            string name = (printer ?? "").Trim();
            if (name.Length == 0)
            {
                var setup = PrinterSetup.Load(_appDataDir);
                name = setup.LabelTarget;
                if (string.IsNullOrWhiteSpace(name))
                    name = DefaultUsablePrinter();
            }

            // Reading the printer's paper limits runs off the caller's thread.
            var limits = await Task.Run(() => PrinterPaper.Read(name));
            return JsonSerializer.Serialize(new
            {
                ok = true,
                printer = limits.Printer,
                minWMm = limits.MinWMm,
                minHMm = limits.MinHMm,
                maxWMm = limits.MaxWMm,
                maxHMm = limits.MaxHMm,
                printableWMm = limits.PrintableWMm,
                originXMm = limits.OriginXMm,
                known = limits.Known,
                continuousRoll = limits.IsContinuousRoll,
                error = "",
            }, LicenceJsonOptions);
        }
        catch (Exception e)
        {
            LogStorageFailure("printer limits", e);
            return JsonSerializer.Serialize(new
            {
                ok = false, printer = "", known = false, continuousRoll = false, error = e.Message,
            }, LicenceJsonOptions);
        }
    }

    /// <summary>Every printer the system knows about, with the facts that decide whether a
    /// job can go to it unattended, and the name of the default printer. A printer whose
    /// state cannot be read is listed as online and not paused.</summary>
    private static (List<PrinterRow> Rows, string Default) InstalledPrinters()
    {
        var rows = new List<PrinterRow>();
        string deflt = "";
        try
        {
            // If the default queue cannot be read, deflt stays "" and no row is marked default.
            using var defaultQueue = LocalPrintServer.GetDefaultPrintQueue();
            deflt = defaultQueue?.FullName ?? "";
        }
        catch { }

        // Local queues and connections to shared printers are both listed.
        using var server = new LocalPrintServer();
        foreach (PrintQueue queue in server.GetPrintQueues(new[]
                 {
                     EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections,
                 }))
        {
            try
            {
                string name = queue.FullName;
                if (string.IsNullOrWhiteSpace(name)) continue;

                bool offline = false;
                try { offline = queue.IsOffline; } catch { }
                bool paused = false;
                try { paused = queue.IsPaused; } catch { }

                // IsDefault compares full names ignoring case.
                rows.Add(new PrinterRow
                {
                    Name = name,
                    IsDefault = string.Equals(name, deflt, StringComparison.OrdinalIgnoreCase),
                    Offline = offline,
                    Paused = paused,
                    WritesToFile = WritesToAFile(name),
                });
            }
            catch { }
            finally
            {
                // Each queue is disposed as soon as it is read, whether it was added or not.
                try { queue.Dispose(); } catch { }
            }
        }

        // Sorted by name, ignoring case, so the page shows a stable order and
        // DefaultUsablePrinter's "first" is alphabetical.
        rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return (rows, deflt);
    }

    public string GetPrintSetup()
    {
        // Only the saved fields are echoed, with no error field.
        var s = PrinterSetup.Load(_appDataDir);
        return JsonSerializer.Serialize(new
        {
            ok = true, mode = s.Mode, printer = s.Printer, rollPrinter = s.RollPrinter,
            labelPrinter = s.LabelPrinter, halfPrinter = s.HalfPrinter, direct = s.Direct,
        }, LicenceJsonOptions);
    }

    public string SavePrintSetup(string json)
    {
        try
        {
            // The reply echoes the parsed values, so the page shows what was actually stored, not
            // what it sent.
            var s = PrinterSetup.FromJson(json);
            s.Save(_appDataDir);
            return JsonSerializer.Serialize(new
            {
                ok = true, mode = s.Mode, printer = s.Printer, rollPrinter = s.RollPrinter,
                labelPrinter = s.LabelPrinter, halfPrinter = s.HalfPrinter, direct = s.Direct, error = "",
            }, LicenceJsonOptions);
        }
        catch (Exception e)
        {
            LogStorageFailure("save printer setup", e);
            return Fail(e.Message);
        }
    }

    /// <summary>
    /// The printer used when the main counter has not been chosen: the default
    /// printer if it could actually take a job, else the first one that could.
    /// </summary>
    private static string DefaultUsablePrinter()
    {
        try
        {
            // File-writing and offline printers are dropped, but paused ones still count as
            // usable.
            var usable = InstalledPrinters().Rows
                .FindAll(p => !p.WritesToFile && !p.Offline);
            string d = usable.Find(p => p.IsDefault)?.Name;
            // Example: the default is offline and "Brother" and "Epson" are usable, so "Brother"
            // is returned as first by name. With none usable, "" is returned.
            return d ?? (usable.Count > 0 ? usable[0].Name : "");
        }
        catch { return ""; }
    }

    /// <summary>
    /// A case-insensitive substring match: a name containing any FileBoundPrinters entry anywhere
    /// counts as writing to a file.
    /// </summary>
    internal static bool WritesToAFile(string printer) =>
        Array.Exists(FileBoundPrinters, n => printer.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);

    private static string PrintRefusal(CoreWebView2PrintStatus status, string printer)
    {
        // Only an unavailable printer gets the "switched on" advice. Other statuses are explained
        // by whether the printer writes to a file.
        if (status == CoreWebView2PrintStatus.PrinterUnavailable)
            return $"'{printer}' is not available. Check it is switched on, or choose another "
                 + "in Settings, Printer setup.";
        return WritesToAFile(printer)
            ? $"'{printer}' writes to a file and asks for a file name, so nothing can be sent to "
            + "it without a window. Use Save PDF, or choose a real printer in Settings, Printer setup."
            : "The printer refused the document.";
    }

    /// <summary>The printer a given paper sends to, by the same rules a printed bill uses.</summary>
    private string PrinterForPaper(string paperJson)
    {
        // The paper is parsed from "" when none is given, so a null paper gives zero sizes and a
        // null kind.
        var setup = PrinterSetup.Load(_appDataDir);
        var paper = PaperSpec.Parse(paperJson ?? "");
        string chosen = setup.PrinterFor(paper?.WMm ?? 0, paper?.Kind, paper?.HMm ?? 0);

        // With no printer chosen, fall back to the first printer that could
        // really take a job.
        return !string.IsNullOrWhiteSpace(chosen) ? chosen : DefaultUsablePrinter();
    }

    /// <summary>The printers this PC has, and which one a given phone would print to.</summary>
    internal async Task<string> PhonePrintersJson()
    {
        try
        {
            // The sheet printer is the saved choice or, failing that, the default usable one.
            // sheetChosen tells Summary which of the two it got.
            var setup = PrinterSetup.Load(_appDataDir);
            var found = await Task.Run(InstalledPrinters);
            bool sheetChosen = !string.IsNullOrWhiteSpace(setup.Printer);
            // DefaultUsablePrinter enumerates the printers again on its own, separately from
            // found.
            string sheet = sheetChosen ? setup.Printer : await Task.Run(DefaultUsablePrinter);
            // A roll printer is reported only when one is saved; otherwise the field is null.
            var roll = setup.RollPrinter;
            return JsonSerializer.Serialize(new
            {
                ok = true,
                machine = Environment.MachineName,
                printer = Summary(sheet, sheetChosen, found),
                roll = string.IsNullOrWhiteSpace(roll) ? null : Summary(roll, true, found),
                error = "",
            }, LicenceJsonOptions);
        }
        catch (Exception e)
        {
            LogStorageFailure("phone printers", e);
            return JsonSerializer.Serialize(new { ok = false, error = e.Message }, LicenceJsonOptions);
        }
    }

    /// <summary>
    /// Sends the page to whatever printer the main counter should use, and says so.
    /// </summary>
    internal async Task<(bool ok, string printer, string reason)> PrintOnAsync(CoreWebView2 core, string paperJson)
    {
        // The same choice as a printed bill: setup by paper, then the default usable printer.
        string printer = PrinterForPaper(paperJson);
        if (string.IsNullOrWhiteSpace(printer))
            return (false, "", "The main counter has no printer. Choose one in Settings, Printer setup.");
        // A file-writing printer would open a file prompt, so it is refused before any job starts,
        // with OtherError picking the file message.
        if (WritesToAFile(printer))
            return (false, printer, PrintRefusal(CoreWebView2PrintStatus.OtherError, printer));

        // The outer await only waits for the page rules to be injected and the print to start. The
        // inner task completes when the print ends.
        var printing = await StartSheetPrint(core, paperJson, printer);
        // After PrintWaitMs without an answer the user is told, but the print task is not
        // cancelled and its later status is ignored.
        if (await Task.WhenAny(printing, Task.Delay(PrintWaitMs)) != printing)
            return (false, printer, $"'{printer}' did not answer. Check it is switched on and connected.");

        var status = await printing;
        return status == CoreWebView2PrintStatus.Succeeded ? (true, printer, "")
            : (false, printer, PrintRefusal(status, printer));
    }

    /// <summary>The fragment printing injects for the shared bill markup's sizing rules.
    /// The stylesheet's text is written into the script as a JSON string literal.</summary>
    internal static string AddPageCssScript(string css)
    {
        // Serializing the CSS gives a quoted, escaped JavaScript string literal, so quotes,
        // backslashes or newlines in it cannot break the script.
        string lit = JsonSerializer.Serialize(css);
        // The fixed id lets repeated calls reuse one style element instead of adding more.
        // appendChild moves it last, so its rules come after the page's own.
        return "(function(){var e=document.getElementById('" + HostPageStyleId + "')"
             + "||document.createElement('style');e.id='" + HostPageStyleId + "';"
             + $"e.textContent={lit};(document.body||document.documentElement).appendChild(e);}})();";
    }

    // Puts a sheet's own page rules in place and starts the print. The rules stay
    // through the print and are taken out again on the WebView thread once it ends.
    private async Task<Task<CoreWebView2PrintStatus>> StartSheetPrint(CoreWebView2 core, string paperJson, string printer)
    {
        // SheetSettings fits the page to this printer, and the name and Custom media size make the
        // job use that size on that printer.
        var settings = SheetSettings(paperJson, printer, out var pageCss);
        settings.PrinterName = printer;
        settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
        // Without page rules there is nothing to remove, so the print task is returned directly.
        if (pageCss == null) return core.PrintAsync(settings);
        await core.ExecuteScriptAsync(AddPageCssScript(pageCss));
        var task = core.PrintAsync(settings);
        // The removal runs whatever the print's outcome, faulted or cancelled included. It is sent
        // back to the UI thread because the WebView must be called there, and it is not awaited.
        _ = task.ContinueWith(_ => _window.Dispatcher.InvokeAsync(
            () => core.ExecuteScriptAsync(RemovePageCssScript)), TaskScheduler.Default);
        return task;
    }
}
