/*
 * Tone and layout enums the dialog service passes to message and selection windows.
 */
using System.Windows;
using CymeLio.Wpf.Controls;

namespace CymeLio.Wpf.Views;

public enum DialogTone { Information, Warning, Error, Destructive }
public enum SelectionLayout { List, Departments, AttendanceProducts }
