using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.ViewModels;

/// <summary>The open tool's view: its inputs, parameters and result.</summary>
public partial class OperationViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly UserSettings _settings;

    /// <summary>
    /// Dialogs and settings are optional so the view model can be built without a window; when
    /// omitted it falls back to the Windows dialog service and the process-wide current settings.
    /// </summary>
    public OperationViewModel(PdfOperationDescriptor descriptor, IDialogService? dialogs = null, UserSettings? settings = null)
    {
        _dialogs = dialogs ?? new WinDialogService();
        _settings = settings ?? SettingsService.Current;
        Descriptor = descriptor;
        // One parameter row per declared parameter.
        Parameters = new(descriptor.Parameters.Select(p => new ParameterValue(p)));
        // Must run after Parameters is built, since it looks up the "languages" row in that
        // collection.
        ApplyParameterDefaults();
        // Any add, remove or clear re-evaluates whether Run is allowed and refreshes the side
        // preview; the preview task is not awaited and swallows its own errors.
        Inputs.CollectionChanged += (_, _) =>
        {
            RunCommand.NotifyCanExecuteChanged();
            _ = UpdateInputPreviewAsync();
        };
    }

    /// <summary>Preload the OCR language parameter with the user's saved default.</summary>
    private void ApplyParameterDefaults()
    {
        if (!string.IsNullOrWhiteSpace(_settings.DefaultOcrLanguage))
        {
            var ocr = Parameters.FirstOrDefault(p => p.Spec.Key == "languages");
            if (ocr != null) ocr.Value = _settings.DefaultOcrLanguage;
        }
    }

    public PdfOperationDescriptor Descriptor { get; }
    public ObservableCollection<ParameterValue> Parameters { get; }

    /// <summary>Back to the dashboard — raised by <see cref="BackCommand"/>.</summary>
    public event Action? BackRequested;
    public ObservableCollection<string> Inputs { get; } = [];

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _resultText;

    /// <summary>Page 1 of the first chosen PDF or of the result, shown in the side panel.</summary>
    [ObservableProperty] private System.Windows.Media.ImageSource? _previewImage;
    /// <summary>Caption above the preview ("file.pdf — page 1" / "Result — page 1").</summary>
    [ObservableProperty] private string? _previewCaption;

    /// <summary>e.g. "Accepts .pdf · 1 file". Tells the user which formats to pick.</summary>
    public string AcceptedHint =>
        "Accepts " + string.Join(", ", Descriptor.AcceptedExtensions) + " · " +
        (Descriptor.SupportsBatch ? "one or more files (batch)"
         : Descriptor.AllowsMultiple ? $"{Descriptor.MinInputs}+ files" : "1 file");

    public bool HasParameters => Parameters.Count > 0;

    /// <summary>False for tools that take no input files: hides the file picker.</summary>
    public bool ShowInputs => Descriptor.MaxInputs > 0;

    /// <summary>Friendly how-to for this tool.</summary>
    public string? Help => OperationHelp.For(Descriptor.Id);
    public bool HasHelp => !string.IsNullOrWhiteSpace(Help);

    public void AddInputs(IEnumerable<string> paths)
    {
        // Batch tools accept any number of files, because each one is processed on its own;
        // otherwise MaxInputs caps the list and further paths are silently dropped.
        var max = Descriptor.SupportsBatch ? int.MaxValue : Descriptor.MaxInputs;
        foreach (var p in paths)
        {
            if (Inputs.Count >= max) break;
            // Extensions are compared in lower case, so "A.PDF" matches ".pdf" as long as
            // AcceptedExtensions holds lower-case entries.
            var ext = Path.GetExtension(p).ToLowerInvariant();
            if (!Descriptor.AcceptedExtensions.Contains(ext)) continue;
            // Duplicate paths are skipped by exact string match, so the same file under a
            // different case or form can still be added twice.
            if (!Inputs.Contains(p)) Inputs.Add(p);
        }
    }

    [RelayCommand]
    private void AddFiles()
    {
        bool multi = Descriptor.AllowsMultiple || Descriptor.SupportsBatch;
        AddInputs(_dialogs.OpenFiles(BuildFilter(), multi));
    }

    [RelayCommand] private void RemoveInput(string path) => Inputs.Remove(path);
    [RelayCommand] private void Clear() => Inputs.Clear();

    /// <summary>
    /// With MinInputs 0 a tool can run with an empty list; Run is also blocked while a run is in
    /// progress.
    /// </summary>
    private bool CanRun() => !IsBusy && Inputs.Count >= Descriptor.MinInputs;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        // Defense in depth: a handler/host that forgot the license check must not bypass it.
        if (Application.Current != null && !LicenseService.GetState().CanRun)
        {
            Status = "Your trial has ended. Activate a license to run tools (Activate in the header).";
            return;
        }
        // A parameter counts as missing when its value is null or its text form is blank, so a
        // zero or false still passes.
        var missing = Parameters.Where(p => p.Spec.Required && string.IsNullOrWhiteSpace(p.Value?.ToString()))
                                .Select(p => p.Spec.Label).ToList();
        if (missing.Count > 0) { Status = "Please fill in: " + string.Join(", ", missing); return; }

        IsBusy = true;
        ResultText = null;
        Status = "Working…";
        // IsBusy changed, but the toolkit does not re-query CanExecute by itself, so Run is
        // disabled explicitly here and re-enabled in finally.
        RunCommand.NotifyCanExecuteChanged();

        try
        {
            // ToDictionary throws if two parameters share a key; that lands in the catch below as
            // an error status.
            var values = Parameters.ToDictionary(p => p.Spec.Key, p => p.Value);

            // Batch: one output per input.
            if (Descriptor.SupportsBatch && Inputs.Count > 1) { await RunBatchAsync(values); return; }

            await RunSingleAsync(values);
        }
        catch (Exception ex)
        {
            Status = "Error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RunCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task RunSingleAsync(Dictionary<string, object?> values)
    {
        // Snapshot of the list so the engine call is not affected if the user edits Inputs while
        // it runs.
        var inputs = Inputs.ToList();
        // Run through the engine dispatcher.
        var result = await EngineDispatch.Run(() =>
            Descriptor.Execute(new OperationContext(inputs, PdfEngine.PdfService, values)));

        await HandleResultAsync(result);
    }

    private async Task RunBatchAsync(Dictionary<string, object?> values)
    {
        var dir = ResolveFolder("Choose a folder for the batch output");
        if (dir is null) { Status = "Cancelled."; return; }

        var files = Inputs.ToList();
        int ok = 0, fail = 0;
        // One failing file does not stop the batch: unsuccessful results and exceptions are only
        // counted.
        foreach (var (path, i) in files.Select((p, i) => (p, i)))
        {
            Status = $"Processing {i + 1}/{files.Count}: {Path.GetFileName(path)}…";
            try
            {
                var r = await EngineDispatch.Run(() =>
                    Descriptor.Execute(new OperationContext(new List<string> { path }, PdfEngine.PdfService, values)));
                if (!r.Success) { fail++; continue; }
                // Output precedence is bytes, then text, then multiple files; text is named after
                // the input, e.g. "scan.pdf" gives "scan.txt".
                if (r.Bytes is { Length: > 0 })
                    File.WriteAllBytes(UniquePath(dir, r.SuggestedFileName), r.Bytes);
                else if (r.TextData != null)
                    File.WriteAllText(UniquePath(dir, Path.GetFileNameWithoutExtension(path) + ".txt"), r.TextData);
                else if (r.Files is { Count: > 0 })
                    foreach (var (name, data) in r.Files)
                        File.WriteAllBytes(UniquePath(dir, name), data);
                ok++;
            }
            catch { fail++; }
        }
        Status = $"Batch complete: {ok} succeeded, {fail} failed → {dir}";
        // The folder is only revealed when at least one file was written.
        if (ok > 0) RevealInExplorer(dir);
    }

    private async Task HandleResultAsync(OperationResult result)
    {
        if (!result.Success)
        {
            Status = result.Message ?? "Operation failed.";
            return;
        }

        // On-screen text: show it, don't save.
        if (result.TextData != null)
        {
            ResultText = result.TextData;
            Status = result.Message ?? "Done.";
            return;
        }

        // Multi-file result: save all files to one folder.
        if (result.Files is { Count: > 0 })
        {
            var dir = ResolveFolder("Choose a folder to save the output files");
            if (dir is null) { Status = "Cancelled."; return; }
            string? last = null;
            foreach (var (name, data) in result.Files)
                File.WriteAllBytes(last = UniquePath(dir, name), data);
            Status = $"Saved {result.Files.Count} file(s) to {dir}.";
            RevealInExplorer(last ?? dir);
            return;
        }

        // Single binary result.
        if (result.Bytes is { Length: > 0 })
        {
            var ext = Path.GetExtension(result.SuggestedFileName);
            var target = ResolveSaveDestination(result.SuggestedFileName, ext);

            if (target is null) { Status = "Cancelled."; return; }

            File.WriteAllBytes(target, result.Bytes);
            Status = $"{result.Message ?? "Done."}  →  {target}";
            RevealInExplorer(target);

            // Show the result's first page so the user can see the tool actually produced a valid document.
            if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                await ShowResultPreviewAsync(result.Bytes);
            return;
        }

        Status = result.Message ?? "Done (no output).";
    }

    /// <summary>Settings-aware save target: default folder (collision-safe) or the save dialog.</summary>
    private string? ResolveSaveDestination(string suggestedName, string ext)
    {
        // With a default folder there is no prompt, and UniquePath avoids overwriting an existing
        // file of the same name.
        if (_settings.UsesDefaultFolder)
            return UniquePath(_settings.DefaultOutputFolder, suggestedName);
        var filter = string.IsNullOrEmpty(ext) ? "All files|*.*" : $"{ext} files|*{ext}|All files|*.*";
        return _dialogs.SaveFile(suggestedName, filter);
    }

    /// <summary>Settings-aware folder: default output folder or the folder dialog.</summary>
    private string? ResolveFolder(string title) =>
        _settings.UsesDefaultFolder ? _settings.DefaultOutputFolder : _dialogs.PickFolder(title);

    private void RevealInExplorer(string path)
    {
        OutputUtil.Reveal(path, _settings.OpenFolderAfterSave);
    }

    // ---- Side-panel page preview ----

    /// <summary>Show the first selected PDF's page 1 before running — proof of which file is in the picker.</summary>
    private async Task UpdateInputPreviewAsync()
    {
        if (Application.Current == null) return;  // no UI (headless/tests) — nothing to preview
        var first = Inputs.FirstOrDefault();
        if (first is null || !first.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            PreviewImage = null;
            PreviewCaption = null;
            return;
        }
        try
        {
            // Renders only page 1 at 110, the same values the result preview uses.
            var pages = await PdfRender.RenderAsync(first, 110, 1);
            // A render that finished after the list changed belongs to a file no longer first.
            if (pages.Count > 0 && Inputs.FirstOrDefault() == first)
            {
                PreviewImage = PdfRender.ToImage(pages[0]);
                // With several inputs the caption names the first file and counts the rest, e.g. 3
                // files gives "+2 more".
                PreviewCaption = Inputs.Count > 1
                    ? $"{Path.GetFileName(first)} — page 1 (+{Inputs.Count - 1} more)"
                    : "Input — page 1";
            }
        }
        catch { /* preview is cosmetic — never block the UI */ }
    }

    private async Task ShowResultPreviewAsync(byte[] pdf)
    {
        if (Application.Current == null) return;  // no UI (headless/tests) — nothing to preview
        try
        {
            var pages = await PdfRender.RenderBytesAsync(pdf, 110, 1);
            if (pages.Count > 0)
            {
                PreviewImage = PdfRender.ToImage(pages[0]);
                PreviewCaption = "Result — page 1";
            }
        }
        catch { /* ignore */ }
    }

    [RelayCommand] private void Back() => BackRequested?.Invoke();

    private string BuildFilter()
    {
        // ".pdf" and ".png" become "*.pdf;*.png" in the dialog filter.
        var exts = string.Join(";", Descriptor.AcceptedExtensions.Select(e => "*" + e));
        return $"Supported files|{exts}|All files|*.*";
    }

    private static string UniquePath(string dir, string name) => OutputUtil.UniquePath(dir, name);
}
