/*
 * Code-behind for the page manager control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorlaDor.Local.Views;

public partial class PageManagerView : UserControl
{
    public PageManagerView()
    {
        InitializeComponent();
    }
}
