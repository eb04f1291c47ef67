/*
 * Keeps the profile tabs in step with validation. On each DataContext change, the weak
 * InvalidField listener moves from the old model to the new one and the view returns to the
 * personal tab. When the model names an invalid field, the tab holding that field is selected. The
 * view also exposes how far the form content overflows its viewport.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using CymeLio.Presentation.Modules;

namespace CymeLio.Wpf.Views;

public partial class WorkerEditorView
{
    public WorkerEditorView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is WorkerEditViewModel oldModel)
            {
                // Detaching stops an old model's later InvalidField changes from switching tabs on
                // this view.
                PropertyChangedEventManager.RemoveHandler(oldModel, OnInvalidField, nameof(WorkerEditViewModel.InvalidField));
            }
            ProfileTabs.SelectedItem = PersonalTab;
            if (e.NewValue is WorkerEditViewModel model)
            {
                PropertyChangedEventManager.AddHandler(model, OnInvalidField, nameof(WorkerEditViewModel.InvalidField));
            }
        };
    }

    private void OnInvalidField(object? sender, PropertyChangedEventArgs e)
    {
        // A null InvalidField leaves the current tab unchanged.
        if (sender is not WorkerEditViewModel { InvalidField: { } field })
        {
            return;
        }

        // Matching uses bare member names from nameof, so "PartId" selects the assignment tab, and
        // any unlisted name falls back to the personal tab.
        ProfileTabs.SelectedItem = field switch
        {
            nameof(WorkerEditViewModel.Draft.IdentityCardNumber) or nameof(WorkerEditViewModel.Draft.IdentityCardIssuePlace) => DocumentsTab,
            nameof(WorkerEditViewModel.SocialInsuranceAmount) or nameof(WorkerEditViewModel.TradeUnionAmount) => ContributionsTab,
            nameof(WorkerEditViewModel.MainDepartmentId) or nameof(WorkerEditViewModel.AssignmentFactory) or nameof(WorkerEditViewModel.SupportDepartmentId) or nameof(WorkerEditViewModel.Draft.PartId) or nameof(WorkerEditViewModel.Draft.SubPartId) => AssignmentTab,
            _ => PersonalTab
        };
    }

    public double ContentHeightDelta => ((FrameworkElement)WorkerForm.Content).DesiredSize.Height + WorkerForm.Padding.Top + WorkerForm.Padding.Bottom - WorkerForm.ViewportHeight;
}
