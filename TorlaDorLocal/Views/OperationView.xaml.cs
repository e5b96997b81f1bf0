/*
 * Code-behind for an operation panel. Dropped files go to the bound OperationViewModel.
 * Per-parameter buttons fill a ParameterValue with a path chosen in a file dialog or produced by
 * the SignaturePad dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TorlaDor.Local.ViewModels;

namespace TorlaDor.Local.Views;

public partial class OperationView : UserControl
{
    public OperationView()
    {
        InitializeComponent();
    }

    private OperationViewModel? Vm => DataContext as OperationViewModel;

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Drags that carry files show a copy effect; any other payload is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (Vm is null) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            Vm.AddInputs(paths);
    }

    private void OnBrowseFile(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the ParameterValue row it belongs to; any other
        // sender is ignored.
        if (sender is not FrameworkElement fe || fe.DataContext is not ParameterValue pv) return;

        var dialog = new OpenFileDialog
        {
            Filter = pv.Spec.FileFilter ?? "All files|*.*",
        };
        if (dialog.ShowDialog() == true)
            pv.Value = dialog.FileName;
    }

    private void OnDrawSignature(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ParameterValue pv) return;

        var pad = new SignaturePad { Owner = Window.GetWindow(this) };
        // The value is only set when the pad is confirmed and actually produced a path.
        if (pad.ShowDialog() == true && pad.ResultPath != null)
            pv.Value = pad.ResultPath;
    }
}
