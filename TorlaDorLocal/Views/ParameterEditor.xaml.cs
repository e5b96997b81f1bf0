/*
 * Code-behind for an editor of operation parameters. The ItemsSource dependency property forwards
 * whatever sequence is bound to it into the inner Items control. The browse and signature handlers
 * find the row's ParameterValue through the clicked element's DataContext. They write a chosen
 * file path, or the PNG path returned by SignaturePad, into that parameter's Value.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TorlaDor.Local.ViewModels;

namespace TorlaDor.Local.Views;

public partial class ParameterEditor : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ParameterEditor),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ParameterEditor()
    {
        InitializeComponent();
    }

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ParameterEditor editor)
        {
            // A null value, or one that is not an IEnumerable, clears the inner list.
            editor.Items.ItemsSource = e.NewValue as IEnumerable;
        }
    }

    private void OnBrowseFile(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is ParameterValue parameter)
        {
            // A parameter whose Spec gives no FileFilter falls back to showing all files.
            var dialog = new OpenFileDialog { Filter = parameter.Spec.FileFilter ?? "All files|*.*" };
            if (dialog.ShowDialog() == true)
            {
                parameter.Value = dialog.FileName;
            }
        }
    }

    private void OnDrawSignature(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is ParameterValue parameter)
        {
            // Owner is the window that hosts this editor. If SignaturePad is closed without
            // strokes or cancelled, it returns false or a null ResultPath, and Value is left as it
            // was.
            var pad = new SignaturePad { Owner = Window.GetWindow(this) };
            if (pad.ShowDialog() == true && pad.ResultPath != null)
            {
                parameter.Value = pad.ResultPath;
            }
        }
    }
}
