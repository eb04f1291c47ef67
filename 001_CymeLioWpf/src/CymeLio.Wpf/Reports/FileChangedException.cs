namespace CymeLio.Wpf.Reports;

/// <summary>The destination of a payroll file was written by someone else while it was being published.</summary>
public sealed class FileChangedException()
    : IOException("Tệp đích đã thay đổi trong lúc lưu. Đã giữ nguyên tệp đang có; hãy phục hồi trước khi in tiếp.");
