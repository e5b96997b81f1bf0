/*
 * Holds one page's fixed index and thumbnail, with observable rotation and deleted flags that
 * bindings can change and watch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace TorlaDor.Local.ViewModels;

public partial class PageItem : ObservableObject
{
    /// <summary>
    /// Zero-based, so index 0 displays as page 1.
    /// </summary>
    public int Index { get; }
    public ImageSource? Thumbnail { get; }

    [ObservableProperty] private int _rotation;
    [ObservableProperty] private bool _isDeleted;

    /// <summary>1-based page number for display.</summary>
    public int DisplayNumber => Index + 1;

    public PageItem(int index, ImageSource? thumb)
    {
        Index = index;
        Thumbnail = thumb;
    }
}
