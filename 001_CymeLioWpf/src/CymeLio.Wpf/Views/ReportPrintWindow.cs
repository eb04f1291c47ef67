/*
 * Shows a PDF report as a preview of A5 pages and prints it on request. The constructor builds a
 * FixedDocument whose page images render only when they load and drop their image when they
 * unload. Every render is tied to a lifetime token that is cancelled when the window closes. Print
 * checks the canPrint callback before the print dialog, after it, and through the callback given
 * to the source's Pages. It then sends an A5 portrait job to an XPS writer and waits for the
 * writer's completion event. The outcome, UTC start time and elapsed milliseconds go to the
 * optional activity callback, and the _printing flag blocks a second job and closing the window
 * until all of this is done.
 */
using System.Diagnostics;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Xps;
using CymeLio.Core.Rules;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Views;

// Previews a rendered PDF report on A5 pages and sends it to a printer.
public sealed partial class ReportPrintWindow : DialogWindow
{
    private readonly PdfReportSource _source;
    /// <summary>
    /// Each page render links its own token to this one, so cancelling it on Closed stops every
    /// pending render at once.
    /// </summary>
    private readonly CancellationTokenSource _previewLifetime = new();
    /// <summary>
    /// Checked before and after each page render and at each print step; a false result leaves
    /// pages blank or aborts printing with a PermissionException.
    /// </summary>
    private readonly Func<bool> _canPrint;
    /// <summary>
    /// Receives one of "spooled", "cancel", "rejected" or "failure", the UTC start time and the
    /// elapsed milliseconds; Print awaits it in its finally block.
    /// </summary>
    private readonly Func<string, DateTime, long, Task>? _printActivity;
    /// <summary>
    /// True from the start of Print until after the activity callback has run; it blocks re-entry
    /// into Print and cancels Closing.
    /// </summary>
    private bool _printing;

    public ReportPrintWindow(
        PdfReportSource source,
        string title,
        Func<bool> canPrint,
        Func<string, DateTime, long, Task>? printActivity = null)
    {
        InitializeComponent();
        _source = source;
        _canPrint = canPrint;
        _printActivity = printActivity;
        Title = title;
        SourceInitialized += (_, _) => DesktopDialogLayout.Prepare(this, 940, 760);
        // The document is built here, but no page is rendered until its image is loaded by the
        // viewer.
        Preview.Document = CreatePreview(_previewLifetime.Token);
        // Fit the preview once the viewer has been arranged.
        ContentRendered += (_, _) => Dispatcher.InvokeAsync(Preview.FitToHeight, System.Windows.Threading.DispatcherPriority.Render);
        // Print marks the event handled and returns early when a job is already running, so either
        // route starts at most one job.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Print, Print));
        // DocumentViewer also handles Print; route it to this window's handler first.
        CommandManager.AddPreviewExecutedHandler(this, (_, e) =>
        {
            if (Equals(e.Command, ApplicationCommands.Print))
            {
                Print(this, e);
            }
        });
        InputBindings.Add(new KeyBinding(ApplicationCommands.Close, Key.Escape, ModifierKeys.None));
        CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Close,
            (_, _) => Close()));
        // Keeps the window open while a job runs, so Print's finally block still has a live window
        // to reset.
        Closing += (_, e) => e.Cancel = _printing;
        Closed += (_, _) =>
        {
            // Stop pending page renders before releasing the preview.
            _previewLifetime.Cancel();
            Preview.Document = null;
            // Dispose comes last, after Cancel has already reached every linked page request.
            _previewLifetime.Dispose();
        };
    }

    /// <summary>
    /// Builds one A5 FixedPage per source page, each holding an empty Image and a hidden status
    /// TextBlock; rendering happens later in the Loaded handler.
    /// </summary>
    private FixedDocument CreatePreview(CancellationToken lifetime)
    {
        var pageSize = PdfReportSource.A5Size;
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = pageSize;

        for (var page = 0; page < _source.PageCount; page++)
        {
            // A copy is needed because the for variable is shared by all iterations, so without it
            // every handler would see PageCount.
            var pageNumber = page;
            var image = new Image { Width = pageSize.Width, Height = pageSize.Height };
            var message = new TextBlock
            {
                Margin = new Thickness(24),
                Foreground = Brushes.DimGray,
                Visibility = Visibility.Collapsed
            };
            // Holds the token source of the render currently running for this page, so Unloaded
            // can cancel it.
            CancellationTokenSource? drawing = null;
            image.Loaded += async (_, _) =>
            {
                // Skips rendering when the window is closing or print access was revoked, which
                // leaves the page blank.
                if (lifetime.IsCancellationRequested || !_canPrint())
                {
                    return;
                }

                // Cancelled by either a window close (through the link) or an Unloaded event
                // (through drawing).
                using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
                try
                {
                    drawing = request;
                    // The loading text appears only when no image is shown yet.
                    if (image.Source is null)
                    {
                        message.Text = "Đang tải trang PDF…";
                        message.Visibility = Visibility.Visible;
                    }

                    // The preview renders at 144, while printing asks the source for pages at 300.
                    var rendered = await _source.RenderPageAsync(pageNumber, 144, request.Token);
                    // A result that arrives after cancellation or after access was revoked is
                    // discarded.
                    if (!request.IsCancellationRequested && _canPrint())
                    {
                        message.Visibility = Visibility.Collapsed;
                        image.Source = rendered;
                    }
                }
                catch (OperationCanceledException) when (request.IsCancellationRequested)
                {
                    // The window closed or the page was unloaded.
                }
                catch (Exception exception) when (
                    exception is IOException or InvalidOperationException or COMException)
                {
                    // An error text is shown only if the render was not cancelled and no earlier
                    // image is on the page; an existing image is kept.
                    if (!request.IsCancellationRequested && image.Source is null)
                    {
                        message.Text = "Không đọc được trang PDF.";
                        message.Visibility = Visibility.Visible;
                    }
                }
                finally
                {
                    // Only release this request's hook. A newer load may already own the field.
                    if (ReferenceEquals(drawing, request))
                    {
                        drawing = null;
                    }
                }
            };
            image.Unloaded += (_, _) =>
            {
                // Cancel an in-flight render and release the decoded page.
                drawing?.Cancel();
                image.Source = null;
            };
            var fixedPage = new FixedPage { Width = pageSize.Width, Height = pageSize.Height, Background = Brushes.White };
            fixedPage.Children.Add(image);
            fixedPage.Children.Add(message);
            document.Pages.Add(new PageContent { Child = fixedPage });
        }

        return document;
    }

    /// <summary>
    /// Runs as an async void command handler; the catch blocks below turn the expected failures
    /// into an outcome and a message.
    /// </summary>
    private async void Print(object sender, ExecutedRoutedEventArgs e)
    {
        // Set first so the viewer's own print does not run, even when this call returns early on
        // re-entry.
        e.Handled = true;
        if (_printing)
        {
            return;
        }

        // Wall-clock UTC is kept for the report, while elapsed time comes from the Stopwatch
        // timestamp.
        var startedUtc = DateTime.UtcNow;
        var startedTicks = Stopwatch.GetTimestamp();
        // Stays "failure" on any path that does not overwrite it, such as the printer-error catch.
        var outcome = "failure";
        _printing = true;
        PrintButton.IsEnabled = false;
        try
        {
            // Access may have changed since the window opened.
            RequirePrintAccess();
            var dialog = new PrintDialog
            {
                PrintTicket = new PrintTicket
                {
                    PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA5),
                    PageOrientation = PageOrientation.Portrait
                }
            };
            // Show the native print dialog over this window.
            var chosen = DesktopDialogLayout.ShowNativeDialog(this, dialog.ShowDialog);
            // A null result counts as a cancel; the return still runs the finally block, which
            // reports the outcome.
            if (!chosen.GetValueOrDefault())
            {
                outcome = "cancel";
                return;
            }

            // Checked again because the user may have spent any length of time in the dialog.
            RequirePrintAccess();

            // Keep A5 portrait whatever the dialog returned.
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA5);
            dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            // Access is checked again before pages are rendered for the printer.
            var paginator = _source.Pages(300, RequirePrintAccess).DocumentPaginator;
            PrintStatus.Text = "Đang gửi bản PDF tới máy in…";
            var writer = PrintQueue.CreateXpsDocumentWriter(dialog.PrintQueue);
            // RunContinuationsAsynchronously keeps the code after the await from running inline
            // inside the writer's event handler.
            var completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            writer.WritingCompleted += (_, result) =>
            {
                if (result.Error is not null)
                {
                    completion.TrySetException(result.Error);
                }
                else if (result.Cancelled)
                {
                    // Awaiting a cancelled task throws an OperationCanceledException, which the
                    // catch below reports as "cancel".
                    completion.TrySetCanceled();
                }
                else
                {
                    completion.TrySetResult();
                }
            };
            // WriteAsync returns before the job finishes; the result arrives through
            // WritingCompleted and the completion task.
            writer.WriteAsync(paginator, dialog.PrintTicket);
            await completion.Task;
            outcome = "spooled";
            PrintStatus.Text = "Đã gửi tới hàng đợi máy in.";
        }
        catch (PermissionException exception)
        {
            // Comes from a failed RequirePrintAccess check; the window stays open and the user
            // sees the exception message.
            outcome = "rejected";
            PrintStatus.Text = "";
            DesktopMessages.Alert(
                "Không thể in",
                exception.Message,
                DialogTone.Information);
        }
        catch (OperationCanceledException)
        {
            outcome = "cancel";
            // The writer reports cancellation if the job is stopped before it finishes.
            PrintStatus.Text = "Đã hủy lệnh in. PDF đã được lưu.";
        }
        catch (Exception exception) when (
            exception is System.Printing.PrintSystemException
                or IOException or InvalidOperationException or COMException)
        {
            // Expose no printer internals.
            PrintStatus.Text = "";
            DesktopMessages.Alert(
                "Không gửi được lệnh in",
                "PDF đã được lưu. Kiểm tra máy in rồi thử gửi lại.",
                DialogTone.Information);
        }
        finally
        {
            // The dialog cannot close during progress.
            try
            {
                if (_printActivity is not null)
                {
                    // Awaited while _printing is still true, so the window cannot close until the
                    // report is sent.
                    await _printActivity(
                        outcome,
                        startedUtc,
                        (long)Stopwatch.GetElapsedTime(startedTicks).TotalMilliseconds);
                }
            }
            finally
            {
                // The inner finally resets the flag and the button even if the activity callback
                // throws.
                _printing = false;
                PrintButton.IsEnabled = true;
            }
        }
    }

    // Re-check print access; the session or permissions may have changed.
    private void RequirePrintAccess()
    {
        // Print catches this exception and reports the outcome as "rejected".
        if (!_canPrint())
        {
            throw new PermissionException(
                "Quyền hoặc phiên in đã thay đổi. Kết nối lại để xác minh.");
        }
    }
}
