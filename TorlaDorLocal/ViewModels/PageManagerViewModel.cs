/*
 * Loads a PDF chosen through a dialog, renders each page to a thumbnail and keeps one PageItem per
 * page in Pages. The user then edits that list in memory: moving an item changes the order,
 * rotation moves in steps of 90 degrees, and delete only toggles a flag. Nothing is written until
 * Apply. Apply turns the kept items, in their current order, into PageInfo entries and sends them
 * with the source file to the reorganize call. It then writes the returned bytes to the path
 * picked in a save dialog. IsBusy, FilePath and the delete flags decide through CanApply whether
 * Apply is enabled.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;
using PdfRestService.Models;
using WpfApplication = System.Windows.Application;

namespace TorlaDor.Local.ViewModels;

/// <summary>Thumbnail-grid page manager: reorder, rotate per page, delete, apply via core.</summary>
public partial class PageManagerViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;

    public PageManagerViewModel(IDialogService? dialogs = null)
    {
        // Falls back to WinDialogService when no IDialogService is passed, so callers can inject
        // another one.
        _dialogs = dialogs ?? new WinDialogService();
    }

    public event Action? BackRequested;

    public string Help => OperationHelp.For("page-manager");
    public bool HasHelp => !string.IsNullOrWhiteSpace(Help);

    [ObservableProperty]
    private string? _filePath;

    [ObservableProperty] private string _status = "Load a PDF to reorder, rotate or delete its pages.";
    [ObservableProperty] private bool _isBusy;

    public ObservableCollection<PageItem> Pages { get; } = new();

    /// <summary>The kept pages, in their new order, as page info with their rotations.</summary>
    internal List<PageInfo> BuildPagesInfo() =>
        Pages.Where(p => !p.IsDeleted).Select(p => new PageInfo { PageIndex = p.Index, RotationAngle = p.Rotation }).ToList();

    [RelayCommand]
    private void Back() => BackRequested?.Invoke();

    [RelayCommand]
    private async Task LoadAsync()
    {
        var f = _dialogs.OpenFiles("PDF files (*.pdf)|*.pdf", multiselect: false);
        if (f.Length == 0) return;
        // Pages is cleared before rendering, so a failed load leaves an empty grid and CanApply
        // stays false.
        IsBusy = true; Status = "Rendering pages…"; Pages.Clear();
        try
        {
            FilePath = f[0];
            var imgs = await PdfRender.RenderAsync(FilePath, 70);
            // The index given to each PageItem is its zero-based position in the source file; it
            // stays with the item through moves, so PageInfo.PageIndex always names the original
            // page.
            for (int i = 0; i < imgs.Count; i++) Pages.Add(new PageItem(i, PdfRender.ToImage(imgs[i])));
            Status = $"{Pages.Count} page(s). Reorder with ◀ ▶, rotate with ⟲ ⟳, remove with ✕, then Apply.";
        }
        catch (Exception ex) { Status = "Error: " + ex.Message; }
        finally { IsBusy = false; ApplyCommand.NotifyCanExecuteChanged(); }
    }

    [RelayCommand]
    private void RotateRight(PageItem p) { if (p != null) p.Rotation = (p.Rotation + 90) % 360; }
    [RelayCommand]
    private void RotateLeft(PageItem p) { if (p != null) p.Rotation = (p.Rotation + 270) % 360; }
    [RelayCommand]
    private void ToggleDelete(PageItem p) { if (p != null) p.IsDeleted = !p.IsDeleted; }

    [RelayCommand]
    private void MoveLeft(PageItem p)
    {
        if (p == null) return;
        int i = Pages.IndexOf(p);
        // The i > 0 test stops the first item from moving and also covers IndexOf returning -1 for
        // an item not in the list.
        if (i > 0) Pages.Move(i, i - 1);
    }

    [RelayCommand]
    private void MoveRight(PageItem p)
    {
        if (p == null) return;
        int i = Pages.IndexOf(p);
        if (i >= 0 && i < Pages.Count - 1) Pages.Move(i, i + 1);
    }

    /// <summary>
    /// This is only re-evaluated where NotifyCanExecuteChanged is called, which is after load and
    /// around apply.
    /// </summary>
    private bool CanApply() => !IsBusy && FilePath is not null && Pages.Any(p => !p.IsDeleted);

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // The license check runs only when a WPF Application exists; without one it is skipped.
        if (WpfApplication.Current is not null && !LicenseService.GetState().CanRun)
        {
            Status = "Your trial has ended. Activate a license to save changes (Activate in the header).";
            return;
        }
        var kept = Pages.Where(p => !p.IsDeleted).ToList();
        // This is checked again because toggling deletions does not refresh CanApply, so Apply can
        // still be enabled with every page marked.
        if (kept.Count == 0) { Status = "All pages are marked for deletion."; return; }

        // Suggests the source name with a suffix, e.g. report.pdf becomes report-edited.pdf; a
        // null result means no destination was chosen.
        string dest = _dialogs.SaveFile(Path.GetFileNameWithoutExtension(FilePath) + "-edited.pdf", "PDF files (*.pdf)|*.pdf");
        if (dest is null) return;

        IsBusy = true; Status = "Applying…"; ApplyCommand.NotifyCanExecuteChanged();
        try
        {
            var pagesInfo = BuildPagesInfo();
            string path = FilePath!;
            // Only the file name of dest goes to the engine; the full path is written below from
            // the returned bytes.
            var res = await EngineDispatch.Run(() => PdfEngine.PdfService.ReorganizePdfAsync(new ReorganizePdfRequest
            {
                File = LocalFile.ToFormFile(path),
                PagesInfo = pagesInfo,
                OutputFileName = Path.GetFileName(dest),
            }));
            if (!res.Success) { Status = "Failed: " + res.Message; return; }

            // Uses the in-memory content if it is non-empty, otherwise reads res.FilePath if it
            // exists, otherwise falls back to an empty array.
            byte[] outBytes = res.FileContent is { Length: > 0 } ? res.FileContent
                : !string.IsNullOrEmpty(res.FilePath) && File.Exists(res.FilePath) ? File.ReadAllBytes(res.FilePath) : Array.Empty<byte>();
            if (outBytes.Length == 0) { Status = "No output produced."; return; }
            File.WriteAllBytes(dest, outBytes);
            Status = $"Saved {kept.Count} page(s) → {dest}";
        }
        catch (Exception ex) { Status = "Error: " + ex.Message; }
        finally { IsBusy = false; ApplyCommand.NotifyCanExecuteChanged(); }
    }
}
