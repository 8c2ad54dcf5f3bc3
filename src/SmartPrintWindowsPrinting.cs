using System.Globalization;
using System.IO;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;
using PDFtoImage;
using SkiaSharp;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;

namespace CaltaVia;

/// <summary>
/// The Windows print queues behind smart print: what they can do, the profile built from one,
/// and the jobs sent to it with each page on its own A4 or A5 paper.
/// </summary>
internal sealed class SmartPrintWindowsPrinting
{
    private const int PrintDpi = 300;
    // PDF sizes are in points; 8 pt (under 3 mm) absorbs rounding in how generators write A4/A5.
    private const double PageSizeTolerance = 8;
    private static readonly EnumeratedPrintQueueTypes[] QueueTypes = { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections };
    // Queues that end in a file, a viewer or a fax never put paper in a tray. They are told by
    // their port and by Windows' own virtual drivers: office printers' drivers may carry "XPS",
    // "PDF" or "Fax" in their names.
    private static readonly string[] VirtualPorts = { "PORTPROMPT:", "FILE:", "NUL:", "SHRFAX:", "XPSPort:" };
    private static readonly string[] VirtualDrivers = { "Microsoft Print To PDF", "Microsoft XPS Document Writer", "OneNote", "Microsoft Shared Fax Driver" };

    internal IReadOnlyList<SmartPrintPrinterSnapshot> ListPrinters()
    {
        using var server = new LocalPrintServer();
        string defaultQueue = DefaultQueueName();
        return server.GetPrintQueues(QueueTypes)
            .Select(queue => Snapshot(queue, defaultQueue))
            .OrderByDescending(printer => printer.IsDefault)
            .ThenBy(printer => printer.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    internal SmartPrintPrinterSnapshot InspectPrinter(string queueName)
        => FindPrinter(queueName) ?? throw new SmartPrintValidationException("printer_not_found", "找不到这台打印机，请刷新打印机列表后重新选择。");

    internal SmartPrintProfile CreateProfile(SmartPrintPrinterSnapshot snapshot)
    {
        if (snapshot.State != "ready")
            throw new SmartPrintValidationException(snapshot.State, snapshot.Reason);
        return new SmartPrintProfile
        {
            QueueName = snapshot.QueueName,
            DisplayName = snapshot.DisplayName,
            DriverName = snapshot.DriverName,
            PortName = snapshot.PortName,
            Fingerprint = snapshot.Fingerprint,
            SupportsA4 = snapshot.SupportsA4,
            SupportsA5 = snapshot.SupportsA5,
            SupportsAutoSelect = snapshot.SupportsAutoSelect,
            PerPageMediaSizeValidated = snapshot.PerPageMediaSizeValidated,
            State = "calibration_required",
        };
    }

    /// <summary>
    /// Marks the profile stale when its queue has gone or its setup changed. A stale profile stays
    /// stale with its first reason: only selecting the printer again clears it.
    /// </summary>
    internal SmartPrintProfile RevalidateProfile(SmartPrintProfile profile, SmartPrintPrinterSnapshot? snapshot)
    {
        if (profile.State == "stale")
            return profile;
        snapshot ??= FindPrinter(profile.QueueName);
        // An unreadable driver hashes its capabilities as absent; a passing spooler error is no
        // change of setup, and the print's own ticket validation still stops the job.
        string reason = snapshot is null ? "printer_not_found"
            : snapshot.State != "capabilities_unavailable" &&
              !string.Equals(snapshot.Fingerprint, profile.Fingerprint, StringComparison.Ordinal) ? "printer_fingerprint_changed"
            : "";
        if (reason.Length > 0)
        {
            profile.State = "stale";
            profile.StaleReason = reason;
            profile.VerifiedAt = null;
        }
        return profile;
    }

    /// <summary>
    /// Prints the verified PDF page by page on A4 or A5. Every page is checked before anything
    /// is sent; onSubmissionBoundary gets the page count right before Windows takes the job.
    /// </summary>
    internal Task<SmartPrintJobSubmission> PrintPdfAsync(
        SmartPrintProfile profile,
        string attemptId,
        string pdfPath,
        SmartPrintDocumentRequest document,
        Action<int> onSubmissionBoundary,
        CancellationToken cancellationToken)
        => RunStaAsync(() =>
        {
            byte[] pdf = File.ReadAllBytes(pdfPath);
            var sizes = Conversion.GetPageSizes(pdf);
            if (sizes.Count == 0)
                throw new SmartPrintValidationException("invalid_pdf", "PDF 没有可打印的页面，尚未向打印机提交作业。");
            var paperIsA5 = sizes.Select((size, index) => ClassifyPage(size.Width, size.Height)
                ?? throw new SmartPrintValidationException(
                    "unsupported_page_size",
                    $"第 {index + 1} 页（{size.Width:0} × {size.Height:0} pt）既不是 A4 也不是 A5，系统已停止打印，尚未向打印机提交作业。"))
                .ToList();
            var pages = new List<(bool IsA5, UIElement Content)>();
            for (int index = 0; index < paperIsA5.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                pages.Add((paperIsA5[index], RenderPdfPage(pdf, index, paperIsA5[index])));
            }
            int a5Pages = paperIsA5.Count(isA5 => isA5);
            return Submit(
                profile.QueueName,
                $"{AppBranding.Name} {document.DocumentId} {attemptId}",
                pages,
                () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    onSubmissionBoundary(pages.Count);
                },
                $"已向 {profile.DisplayName} 提交 {pages.Count} 页（A4 {pages.Count - a5Pages} 页，A5 {a5Pages} 页）。");
        });

    /// <summary>
    /// The A4-A5-A4 calibration sheets, labelled, through the same submission as a PDF. Runs on
    /// the calling thread, which must be STA (the helper process's startup thread).
    /// </summary>
    internal SmartPrintJobSubmission PrintCalibrationPages(string queueName, string calibrationId, Action onSubmissionBoundary)
    {
        var pages = new[] { false, true, false }
            .Select((isA5, index) => (isA5, CreateCalibrationContent(index + 1, isA5, queueName, calibrationId)))
            .ToList();
        return Submit(
            queueName,
            $"{AppBranding.Name} {calibrationId}",
            pages,
            onSubmissionBoundary,
            "A4-A5-A4 测试页已提交。请核对三页的纸型和边框后确认结果。");
    }

    /// <summary>True for A5, false for A4, null for any other size, in either orientation.</summary>
    private static bool? ClassifyPage(double width, double height)
    {
        double shortSide = Math.Min(width, height), longSide = Math.Max(width, height);
        bool Near(double actual, double expected) => Math.Abs(actual - expected) <= PageSizeTolerance;
        return Near(shortSide, 595.28) && Near(longSide, 841.89) ? false
            : Near(shortSide, 419.53) && Near(longSide, 595.28) ? true
            : null;
    }

    private static Size PaperSize(bool isA5) => isA5 ? new Size(559.37, 793.70) : new Size(793.70, 1122.52);

    private static UIElement RenderPdfPage(byte[] pdf, int index, bool isA5)
    {
        using SKBitmap bitmap = Conversion.ToImage(pdf, index, options: new PDFtoImage.RenderOptions(Dpi: PrintDpi, WithAnnotations: true, WithFormFill: true));
        using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        // A PNG-backed frame keeps only the encoded page in memory until the job is written.
        BitmapFrame frame = BitmapFrame.Create(new MemoryStream(png.ToArray()), BitmapCreateOptions.None, BitmapCacheOption.Default);
        Size paper = PaperSize(isA5);
        // Landscape pages are turned onto portrait paper here (judged from the rendered image, so
        // a page rotation in the PDF is already applied), so every sheet goes through the driver
        // the way the calibration sheets did.
        bool landscape = bitmap.Width > bitmap.Height;
        return new Image
        {
            Source = frame,
            Width = landscape ? paper.Height : paper.Width,
            Height = landscape ? paper.Width : paper.Height,
            Stretch = Stretch.Fill,
            LayoutTransform = landscape ? new RotateTransform(90) : Transform.Identity,
        };
    }

    private static UIElement CreateCalibrationContent(int number, bool isA5, string queueName, string calibrationId)
    {
        var lines = new StackPanel { Margin = new Thickness(24) };
        void Add(string text, double size, FontWeight weight) => lines.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });
        Add($"智能打印测试页 {number} / 3", 28, FontWeights.Bold);
        Add(isA5 ? "本页应为 A5 纸（148 × 210 mm）" : "本页应为 A4 纸（210 × 297 mm）", 20, FontWeights.SemiBold);
        Add("测试编号：" + calibrationId, 14, FontWeights.Normal);
        Add("打印机：" + queueName, 14, FontWeights.Normal);
        Add("请核对三页依次为 A4、A5、A4，且四周边框完整，再回到客户端确认结果。", 14, FontWeights.Normal);
        Size paper = PaperSize(isA5);
        // The frame sits 10 mm inside the sheet, clear of the printers' unprintable edge.
        return new Grid
        {
            Width = paper.Width,
            Height = paper.Height,
            Children = { new Border { Margin = new Thickness(38), BorderBrush = Brushes.Black, BorderThickness = new Thickness(2), Child = lines } },
        };
    }

    private static SmartPrintJobSubmission Submit(
        string queueName,
        string jobName,
        IReadOnlyList<(bool IsA5, UIElement Content)> pages,
        Action onSubmissionBoundary,
        string submittedMessage)
    {
        using var server = new LocalPrintServer();
        PrintQueue queue = FindQueue(server, queueName)
            ?? throw new SmartPrintValidationException("printer_not_found", "找不到已配置的打印机，尚未向打印机提交作业。");
        var tickets = pages.Select(page => ValidatedTicket(queue, page.IsA5)
            ?? throw new SmartPrintValidationException(
                "media_size_rejected",
                $"打印机驱动不接受 {(page.IsA5 ? "A5" : "A4")} 纸型，尚未向打印机提交作业。"))
            .ToList();

        var document = new FixedDocument();
        foreach (var (isA5, content) in pages)
        {
            Size paper = PaperSize(isA5);
            var page = new FixedPage { Width = paper.Width, Height = paper.Height, Background = Brushes.White };
            page.Children.Add(content);
            page.Measure(paper);
            page.Arrange(new Rect(paper));
            document.Pages.Add(new PageContent { Child = page });
        }

        queue.CurrentJobSettings.Description = jobName;
        XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(queue);
        // Pages are written in order, so the n-th page-level request belongs to the n-th page.
        int nextPage = 0;
        writer.WritingPrintTicketRequired += (_, e) =>
        {
            if (e.CurrentPrintTicketLevel == PrintTicketLevel.FixedPagePrintTicket && nextPage < tickets.Count)
                e.CurrentPrintTicket = tickets[nextPage++];
        };
        onSubmissionBoundary();
        writer.Write(document);
        return ConfirmJob(queue, jobName, submittedMessage);
    }

    private static SmartPrintJobSubmission ConfirmJob(PrintQueue queue, string jobName, string submittedMessage)
    {
        try
        {
            queue.Refresh();
            int? jobId = queue.GetPrintJobInfoCollection()
                .Where(job => job.Name == jobName)
                .Max(job => (int?)job.JobIdentifier);
            if (jobId is int id)
                return new SmartPrintJobSubmission("submitted", id.ToString(CultureInfo.InvariantCulture), submittedMessage);
        }
        catch (PrintSystemException)
        {
        }
        // A job that already printed and left the queue looks the same as one that never arrived.
        return new SmartPrintJobSubmission(
            "uncertain_partial",
            "",
            "作业已交给 Windows，但打印队列没有确认作业编号。系统不会自动重试，请核对队列和出纸。");
    }

    /// <summary>
    /// The queue's own ticket with the page's paper size merged in, or null when the driver drops
    /// that size: then the page would come out on whatever paper the driver picks.
    /// </summary>
    private static PrintTicket? ValidatedTicket(PrintQueue queue, bool isA5)
    {
        PageMediaSizeName name = isA5 ? PageMediaSizeName.ISOA5 : PageMediaSizeName.ISOA4;
        Size paper = PaperSize(isA5);
        var request = new PrintTicket
        {
            PageMediaSize = new PageMediaSize(name, paper.Width, paper.Height),
            PageOrientation = PageOrientation.Portrait,
            InputBin = InputBin.AutoSelect,
        };
        PrintTicket validated = queue.MergeAndValidatePrintTicket(queue.UserPrintTicket ?? queue.DefaultPrintTicket ?? new PrintTicket(), request).ValidatedPrintTicket;
        return validated.PageMediaSize?.PageMediaSizeName == name ? validated : null;
    }

    private static SmartPrintPrinterSnapshot? FindPrinter(string queueName)
    {
        try
        {
            using var server = new LocalPrintServer();
            PrintQueue? queue = FindQueue(server, queueName);
            return queue is null ? null : Snapshot(queue, DefaultQueueName());
        }
        catch (PrintSystemException)
        {
            // A stopped spooler or an unreachable print server: nothing has been sent yet.
            throw new SmartPrintValidationException("printer_offline", "打印机脱机或不可用，请检查电源和连接。");
        }
    }

    private static PrintQueue? FindQueue(LocalPrintServer server, string queueName)
        => string.IsNullOrWhiteSpace(queueName)
            ? null
            : server.GetPrintQueues(QueueTypes).FirstOrDefault(queue => string.Equals(queue.FullName, queueName, StringComparison.OrdinalIgnoreCase));

    private static string DefaultQueueName()
    {
        try { return LocalPrintServer.GetDefaultPrintQueue()?.FullName ?? ""; }
        catch (PrintSystemException) { return ""; }
    }

    private static SmartPrintPrinterSnapshot Snapshot(PrintQueue queue, string defaultQueue)
    {
        string queueName = queue.FullName;
        string driver = queue.QueueDriver?.Name ?? "";
        string port = queue.QueuePort?.Name ?? "";
        bool isVirtual = VirtualPorts.Any(marker => port.Contains(marker, StringComparison.OrdinalIgnoreCase)) ||
                         VirtualDrivers.Any(marker => driver.Contains(marker, StringComparison.OrdinalIgnoreCase));
        bool offline = queue.IsOffline || queue.IsNotAvailable;
        bool paused = queue.IsPaused;
        bool readable = true, a4 = false, a5 = false, autoSelect = false, perPage = false;
        try
        {
            PrintCapabilities capabilities = queue.GetPrintCapabilities();
            a4 = capabilities.PageMediaSizeCapability.Any(size => size.PageMediaSizeName == PageMediaSizeName.ISOA4);
            a5 = capabilities.PageMediaSizeCapability.Any(size => size.PageMediaSizeName == PageMediaSizeName.ISOA5);
            autoSelect = capabilities.InputBinCapability.Contains(InputBin.AutoSelect);
            perPage = ValidatedTicket(queue, false) is not null && ValidatedTicket(queue, true) is not null;
        }
        catch (PrintSystemException)
        {
            readable = false;
        }

        (string state, string reason) =
            isVirtual ? ("virtual_printer", "这是虚拟打印机（PDF、XPS、OneNote 或传真），不会真正出纸。")
            : offline ? ("printer_offline", "打印机脱机或不可用，请检查电源和连接。")
            : paused ? ("printer_paused", "打印队列已暂停，请在 Windows 中恢复打印。")
            : !readable ? ("capabilities_unavailable", "无法读取打印机驱动的纸张能力，请检查驱动后重试。")
            : !a4 ? ("a4_unsupported", "打印机驱动没有提供 A4 纸型。")
            : !a5 ? ("a5_unsupported", "打印机驱动没有提供 A5 纸型。")
            : !autoSelect ? ("auto_select_unsupported", "打印机驱动不支持自动选择纸盒，无法按页切换 A4/A5。")
            : !perPage ? ("media_size_not_validated", "打印机驱动不接受逐页指定 A4/A5 纸型。")
            : ("ready", "");
        // Online/paused state is left out: it changes daily and says nothing about the setup
        // that the calibration sheet proved.
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", queueName, driver, port, a4, a5, autoSelect, perPage)))).ToLowerInvariant();
        return new SmartPrintPrinterSnapshot(
            queueName,
            queue.Name,
            driver,
            port,
            fingerprint,
            string.Equals(queueName, defaultQueue, StringComparison.OrdinalIgnoreCase),
            isVirtual,
            offline,
            paused,
            a4,
            a5,
            autoSelect,
            perPage,
            state,
            reason);
    }

    private static Task<T> RunStaAsync<T>(Func<T> work)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(work()); }
            catch (Exception error) { completion.SetException(error); }
            // The WPF objects made here tie a dispatcher to this thread; shut it so it is freed.
            finally { Dispatcher.CurrentDispatcher.InvokeShutdown(); }
        })
        { IsBackground = true, Name = "Smart print" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
