using System.IO;
using CymeLio.Application.Reporting;
using CymeLio.Presentation;
using Microsoft.Win32;

namespace CymeLio.Wpf.Services;

/// <summary>Ghi bảng ra tệp Excel do người dùng chọn; trả đường dẫn hoặc null khi hủy.</summary>
public sealed class WindowsTableExportService : ITableExportService
{
    public async Task<string?> SaveAsync(TableExportDocument document)
    {
        var dialog = new SaveFileDialog { Title = document.Title, FileName = document.FileName + ".xlsx", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dialog.ShowDialog(DesktopDialogLayout.ActiveWindow) != true) return null;
        await Task.Run(() =>
        {
            using var stream = File.Create(dialog.FileName);
            ExcelWorkbook.Write(stream, document);
        });
        return dialog.FileName;
    }
}
