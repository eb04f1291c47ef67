// ShellViewModel.2.cs, compiled in for the entry steps of an attendance draft, imports the WPF controls' namespace;
// the controls themselves stay out of this WPF-free project.
namespace CymeLio.Wpf.Controls { }
