/*
 * Runs one workflow definition over a list of PDF paths through WorkflowRunner on
 * PdfEngine.PdfService, sent through EngineDispatch so the UI stays responsive. A single input
 * goes through RunOneAsync, which shows text or saves a file set or one output file, asking for a
 * location unless a default folder is set. Several inputs go through RunManyAsync, which writes
 * every output into one folder and counts successes and failures. IsBusy and the Inputs count
 * decide whether RunCommand can execute, so each change to them is followed by
 * NotifyCanExecuteChanged.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.ViewModels;

/// <summary>
/// Backs the run view for one workflow: a list of input PDFs and the outcome of the run.
/// Each input is run through the workflow independently.
/// </summary>
public partial class WorkflowRunViewModel : ObservableObject
{
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _resultText;

    private readonly IDialogService _dialogs;
    private readonly UserSettings _settings;

    public WorkflowRunViewModel(WorkflowDefinition definition, IDialogService? dialogs = null, UserSettings? settings = null)
    {
        Definition = definition;
        _dialogs = dialogs ?? new WinDialogService();
        _settings = settings ?? SettingsService.Current;
        // Adding or removing an input can change CanRun, so the command is asked to re-evaluate it
        // on every change.
        Inputs.CollectionChanged += (_, _) => RunCommand.NotifyCanExecuteChanged();
    }

    public WorkflowDefinition Definition { get; }
    public string Name => Definition.Name;
    public string StepsSummary =>
        string.Join("  →  ", Definition.Steps.Select(s => WorkflowOps.Find(s.OperationId)?.DisplayName ?? s.OperationId));

    public ObservableCollection<string> Inputs { get; } = new();

    /// <summary>Adds PDF inputs, skipping ones already in the list.</summary>
    public void AddInputs(IEnumerable<string> paths)
    {
        // The extension check ignores case, so "A.PDF" is accepted. Duplicates are found by exact
        // string, so one file written two different ways is added twice.
        foreach (var p in paths)
            if (Path.GetExtension(p).ToLowerInvariant() == ".pdf" && !Inputs.Contains(p))
                Inputs.Add(p);
    }

    [RelayCommand]
    private void AddFiles()
    {
        AddInputs(_dialogs.OpenFiles("PDF files|*.pdf|All files|*.*", multiselect: true));
    }

    [RelayCommand]
    private void RemoveInput(string path)
    {
        if (path is not null) Inputs.Remove(path);
    }

    [RelayCommand]
    private void Clear() => Inputs.Clear();

    private bool CanRun() => !IsBusy && Inputs.Count >= 1;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        // Trial/license gate (workflows are a Pro capability).
        if (System.Windows.Application.Current is not null && !LicenseService.GetState().CanRun)
        {
            Status = "Your trial has ended. Activate a license to run workflows (Activate in the header).";
            return;
        }

        // The command is disabled before the first await. The finally block enables it again even
        // when the run throws.
        IsBusy = true;
        ResultText = null;
        Status = "Working…";
        RunCommand.NotifyCanExecuteChanged();
        try
        {
            // CanRun guarantees at least one input. More than one goes to the batch path, and
            // exactly one takes the interactive path.
            if (Inputs.Count > 1) { await RunManyAsync(); return; }
            await RunOneAsync(Inputs[0]);
        }
        catch (Exception ex) { Status = "Error: " + ex.Message; }
        finally { IsBusy = false; RunCommand.NotifyCanExecuteChanged(); }
    }

    private async Task RunOneAsync(string input)
    {
        // Progress messages from the runner are written to Status as they arrive.
        var result = await EngineDispatch.Run(() =>
            WorkflowRunner.RunAsync(Definition, input, PdfEngine.PdfService, m => Status = m));
        if (!result.Success) { Status = result.Message ?? "Workflow failed."; return; }

        // Result kinds are checked in order: text, then a file set, then single bytes. The first
        // one present decides the output.
        if (result.TextData is not null)
        {
            ResultText = result.TextData;
            Status = "Done.";
            return;
        }

        // Multi-file result (e.g. a reverse fan-in that merges several named
        // spreadsheets): save each file as-is into one folder, no "-workflow" suffix.
        if (result.Files is { Count: > 0 })
        {
            var dir = ResolveFolder("Choose a folder to save the output files");
            if (dir is null) { Status = "Cancelled."; return; }
            // Keeps the last written path so the reveal can point at a file, falling back to the
            // folder when nothing was written.
            string? last = null;
            foreach (var (fileName, fileBytes) in result.Files)
            {
                var dest = OutputUtil.UniquePath(dir, fileName);
                File.WriteAllBytes(dest, fileBytes);
                last = dest;
            }
            Status = $"Saved {result.Files.Count} file(s) to {dir}.";
            OutputUtil.Reveal(last ?? dir, _settings.OpenFolderAfterSave);
            return;
        }

        if (result.Bytes is { Length: > 0 })
        {
            var suggested = OutputName(input, result.SuggestedFileName);
            var dest = ResolveSaveDestination(suggested);
            if (dest is null) { Status = "Cancelled."; return; }
            File.WriteAllBytes(dest, result.Bytes);
            Status = "Done.  →  " + dest;
            OutputUtil.Reveal(dest, _settings.OpenFolderAfterSave);
        }
        else
        {
            Status = "Done (no output).";
        }
    }

    private async Task RunManyAsync()
    {
        var dir = ResolveFolder("Choose a folder for the workflow output");
        if (dir is null) { Status = "Cancelled."; return; }

        // Takes a snapshot so changes to Inputs during the awaits do not affect the loop.
        var files = Inputs.ToList();
        int ok = 0, fail = 0;
        for (var f = 0; f < files.Count; f++)
        {
            var path = files[f];
            Status = $"Processing {f + 1}/{files.Count}: {Path.GetFileName(path)}…";
            try
            {
                var r = await EngineDispatch.Run(() => WorkflowRunner.RunAsync(Definition, path, PdfEngine.PdfService, null));
                // A failed result or an exception counts against that input only. The batch
                // continues with the next file.
                if (!r.Success) { fail++; continue; }
                // Here bytes are checked before text and the file set. Text is saved as the
                // input's base name plus ".txt". A success with no output still counts as ok.
                if (r.Bytes is { Length: > 0 })
                    File.WriteAllBytes(OutputUtil.UniquePath(dir, OutputName(path, r.SuggestedFileName)), r.Bytes);
                else if (r.TextData is not null)
                    File.WriteAllText(OutputUtil.UniquePath(dir, Path.GetFileNameWithoutExtension(path) + ".txt"), r.TextData);
                else if (r.Files is { Count: > 0 })
                    foreach (var (fileName, fileBytes) in r.Files)
                        File.WriteAllBytes(OutputUtil.UniquePath(dir, fileName), fileBytes);
                ok++;
            }
            catch { fail++; }
        }
        Status = $"Workflow complete: {ok} succeeded, {fail} failed → {dir}";
        // The folder is revealed only when at least one input succeeded.
        if (ok > 0) OutputUtil.Reveal(dir, _settings.OpenFolderAfterSave);
    }

    /// <summary>
    /// Input "C:\in\report.pdf" with suggested name "out.xlsx" gives "report-workflow.xlsx". Only
    /// the extension of the suggestion is kept.
    /// </summary>
    private static string OutputName(string inputPath, string suggested) =>
        Path.GetFileNameWithoutExtension(inputPath) + "-workflow" + Path.GetExtension(suggested);

    private string? ResolveSaveDestination(string suggestedName)
    {
        // With a default folder configured, no dialog is shown and the name goes through
        // OutputUtil.UniquePath in that folder.
        if (_settings.UsesDefaultFolder)
            return OutputUtil.UniquePath(_settings.DefaultOutputFolder, suggestedName);
        var dotted = Path.GetExtension(suggestedName);
        // The suggested extension ".pdf" gives the filter ".pdf files|*.pdf|All files|*.*". No
        // extension gives "All files" only.
        var filter = string.IsNullOrEmpty(dotted) ? "All files|*.*" : dotted + " files|*" + dotted + "|All files|*.*";
        return _dialogs.SaveFile(suggestedName, filter);
    }

    /// <summary>
    /// Follows the same default-folder rule as ResolveSaveDestination. A null result means the user
    /// cancelled the folder picker.
    /// </summary>
    private string? ResolveFolder(string title) =>
        _settings.UsesDefaultFolder ? _settings.DefaultOutputFolder : _dialogs.PickFolder(title);

    [RelayCommand]
    private void Back() => BackRequested?.Invoke();

    public event Action? BackRequested;
}
