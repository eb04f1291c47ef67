/*
 * Implements the presentation layer's user dialogs with WPF windows. Confirmations go through
 * DesktopMessages and, when an audit callback was supplied, report each answer to it; selections
 * open a modal SelectionWindow owned by the active window. Each method does its work synchronously
 * and returns an already-completed task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;
using CymeLio.Core;
using CymeLio.Presentation;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.Services;

/// <summary>
/// The optional callback receives a decision kind and the user's answer; only the three
/// confirmation methods call it, so alerts and selections go unreported.
/// </summary>
public sealed class WindowsDialogs(System.Action<string, bool>? auditDecision = null) : IUserDialogs
{
    public Task AlertAsync(string title, string message)
    { DesktopMessages.Alert(title, message); return Task.CompletedTask; }

    public Task<bool> ConfirmAsync(string title, string message, string accept = "Xác nhận")
    {
        var confirmed = DesktopMessages.Confirm(title, message, accept);
        auditDecision?.Invoke("confirmation", confirmed);
        return Task.FromResult(confirmed);
    }

    public Task<bool> ConfirmCancelAttendanceAsync(string message)
    {
        // Destructive tone with both button labels given, where ConfirmAsync passes only an accept
        // label.
        var confirmed = DesktopMessages.Confirm("Xác nhận hủy chấm công?", message, "Hủy chấm công",
            "Tiếp tục chấm công", DialogTone.Destructive);
        auditDecision?.Invoke("confirmation", confirmed);
        return Task.FromResult(confirmed);
    }

    public Task<bool> ConfirmRemoveAttendanceProductAsync(string message)
    {
        var confirmed = DesktopMessages.Confirm("Hủy chấm công sản phẩm này?", message, "Bỏ sản phẩm",
            "Giữ sản phẩm", DialogTone.Destructive);
        auditDecision?.Invoke("confirmation", confirmed);
        return Task.FromResult(confirmed);
    }

    public Task<long[]?> SelectManyAsync(string title, IReadOnlyList<SelectionOption> options, int maximum = int.MaxValue)
    {
        var window = new SelectionWindow(title, options, maximum) { Owner = DesktopDialogLayout.ActiveWindow };
        // ShowDialog returns a nullable bool; only true yields the selected ids, while false or
        // null yields null.
        return Task.FromResult(window.ShowDialog() == true ? window.SelectedIds : null);
    }

    public Task<long[]?> SelectAttendanceProductsAsync(string title, IReadOnlyList<SelectionOption> options)
    {
        var window = new SelectionWindow(title, options, layout: SelectionLayout.AttendanceProducts)
        { Owner = DesktopDialogLayout.ActiveWindow };
        return Task.FromResult(window.ShowDialog() == true ? window.SelectedIds : null);
    }

    public Task<long[]?> SelectDepartmentsAsync(IReadOnlyList<SelectionOption> options)
    {
        var window = new SelectionWindow("Chọn bộ phận", options, layout: SelectionLayout.Departments)
        { Owner = DesktopDialogLayout.ActiveWindow };
        return Task.FromResult(window.ShowDialog() == true ? window.SelectedIds : null);
    }
}
