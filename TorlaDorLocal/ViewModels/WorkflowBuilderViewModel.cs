/*
 * Lets the user assemble a named, ordered list of operation steps and store it as a workflow. The
 * constructor rebuilds step view models from an existing definition. The commands edit and reorder
 * the Steps collection. Save checks the name, the step count and the step order, writes a
 * WorkflowDefinition through WorkflowStore, and then raises Saved. Back only raises BackRequested
 * and leaves the navigation to whoever listens.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.ViewModels;

/// <summary>
/// Backs the workflow builder: a name, an ordered list of steps (each an operation
/// from <see cref="WorkflowOps.Selectable"/> plus the editable parameters its
/// <see cref="PdfOperationDescriptor"/> declares), and reordering / save / cancel.
/// </summary>
public partial class WorkflowBuilderViewModel : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private PdfOperationDescriptor? _selectedOp;

    /// <summary>
    /// Holds the name the workflow was loaded under, or null for a new one. Save uses it to delete
    /// the old stored entry after a rename.
    /// </summary>
    private readonly string? _originalName;

    public WorkflowBuilderViewModel(WorkflowDefinition? existing = null)
    {
        if (existing is not null)
        {
            Name = existing.Name;
            _originalName = existing.Name;
            foreach (var s in existing.Steps)
            {
                // A step whose operation id is not found is dropped silently, so saving a loaded
                // workflow again removes it for good.
                var d = WorkflowOps.Find(s.OperationId);
                if (d is not null)
                    Steps.Add(new WorkflowStepViewModel(d, s.Parameters));
            }
        }
        // Preselects the first operation so AddStep works without a choice first. It stays null if
        // no operation is selectable.
        SelectedOp = AvailableOps.FirstOrDefault();
    }

    public ObservableCollection<WorkflowStepViewModel> Steps { get; } = new();
    public IReadOnlyList<PdfOperationDescriptor> AvailableOps => WorkflowOps.Selectable;

    [RelayCommand]
    private void AddStep()
    {
        if (SelectedOp is null) return;
        Steps.Add(new WorkflowStepViewModel(SelectedOp, null));
        Status = "";
    }

    [RelayCommand]
    private void RemoveStep(WorkflowStepViewModel step)
    {
        if (step is not null) Steps.Remove(step);
    }

    [RelayCommand]
    private void MoveUp(WorkflowStepViewModel step)
    {
        if (step is null) return;
        var i = Steps.IndexOf(step);
        // The i > 0 test covers both the top step and a step that is not in the list, where
        // IndexOf returns -1.
        if (i > 0) Steps.Move(i, i - 1);
    }

    [RelayCommand]
    private void MoveDown(WorkflowStepViewModel step)
    {
        if (step is null) return;
        var i = Steps.IndexOf(step);
        // With 3 steps, index 1 moves to 2, while index 2 (the last) and -1 (not found) leave the
        // list unchanged.
        if (i >= 0 && i < Steps.Count - 1) Steps.Move(i, i + 1);
    }

    [RelayCommand]
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(Name)) { Status = "Give the workflow a name."; return; }
        if (Steps.Count == 0) { Status = "Add at least one step."; return; }

        // A step that emits a non-PDF artifact (e.g. spreadsheet) ends the pipeline —
        // nothing after it can operate on a PDF. Refuse to save such an order.
        for (var i = 0; i < Steps.Count - 1; i++)
        {
            // The loop stops before the last index, so a terminal-only step is accepted only in
            // last place. For example, [Split, ToSpreadsheet, Compress] is refused at i = 1.
            if (WorkflowOps.IsTerminalOnly(Steps[i].Descriptor.Id))
            {
                Status = $"“{Steps[i].DisplayName}” doesn't produce a PDF, so it must be the last step.";
                return;
            }
        }

        var def = new WorkflowDefinition
        {
            Name = Name.Trim(),
            Steps = Steps.Select(s => s.ToStep()).ToList(),
        };
        try
        {
            WorkflowStore.Save(def);
            // The old entry is deleted only after the new one was stored. A change that affects
            // only letter case does not count as a rename, so nothing is deleted.
            if (!string.IsNullOrEmpty(_originalName)
                && !string.Equals(_originalName, def.Name, StringComparison.OrdinalIgnoreCase))
                WorkflowStore.Delete(_originalName!);
        }
        catch (Exception ex)
        {
            Status = "Could not save: " + ex.Message;
            return;
        }
        // Raised only when validation and storing both succeeded. Every failure path returns
        // earlier with a Status message.
        Saved?.Invoke();
    }

    [RelayCommand]
    private void Back() => BackRequested?.Invoke();

    public event Action? BackRequested;
    public event Action? Saved;
}
