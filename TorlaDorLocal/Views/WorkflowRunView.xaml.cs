/*
 * Code-behind for the workflow run view. It accepts files dragged in from outside and hands their
 * paths to the WorkflowRunViewModel set as DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using TorlaDor.Local.Services;
using TorlaDor.Local.ViewModels;

namespace TorlaDor.Local.Views;

public partial class WorkflowRunView : UserControl
{
    public WorkflowRunView()
    {
        InitializeComponent();
    }

    private WorkflowRunViewModel? Vm => DataContext as WorkflowRunViewModel;

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // The drop effect is Copy only when the drag carries file-drop data. Other data is
        // refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (Vm == null)
        {
            return;
        }
        // The file-drop payload is a string array of paths, which AddInputs receives as a batch.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            Vm.AddInputs(files);
        }
    }
}
