/*
 * Code-behind for the workflows view. It only loads the view's markup.
 */
using System.Windows;
using System.Windows.Controls;
using TorlaDor.Local.Services;
using TorlaDor.Local.ViewModels;

namespace TorlaDor.Local.Views;

public partial class WorkflowsView : UserControl
{
    public WorkflowsView()
    {
        InitializeComponent();
    }
}
