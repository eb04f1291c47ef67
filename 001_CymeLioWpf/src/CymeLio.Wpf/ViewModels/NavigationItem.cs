/*
 * Chooses one of two section titles for a menu entry, depending on whether MenuCatalog treats its
 * id as attendance.
 */
using CymeLio.Core.Navigation;

namespace CymeLio.Wpf.ViewModels;

public sealed record NavigationItem(MenuId Id, string Title)
{ public string Section => MenuCatalog.IsAttendance(Id) ? "Chấm công" : "Quản lý"; }
