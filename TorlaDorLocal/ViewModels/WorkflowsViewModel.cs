/*
 * Shows the workflows from WorkflowStore as WorkflowListItem rows and turns user actions into
 * events for a host to handle. EditRequested carries null for a new workflow or an existing
 * definition; RunRequested and BackRequested are the other events. Delete is the only action that
 * changes storage itself, and it reloads the list afterwards.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.ViewModels;

/// <summary>The Workflows hub: list saved workflows, create/edit/run/delete them.</summary>
public partial class WorkflowsViewModel : ObservableObject
{
    public ObservableCollection<WorkflowListItem> Workflows { get; } = new();

    public bool IsEmpty => Workflows.Count == 0;

    public event Action? BackRequested;
    public event Action<WorkflowDefinition?>? EditRequested;   // null = new
    public event Action<WorkflowDefinition>? RunRequested;

    public WorkflowsViewModel() => Reload();

    public void Reload()
    {
        Workflows.Clear();
        foreach (var w in WorkflowStore.LoadAll())
            Workflows.Add(new WorkflowListItem(w));
        // IsEmpty is computed from Workflows, so its change must be raised by hand after the list
        // is rebuilt.
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private void New() => EditRequested?.Invoke(null);

    [RelayCommand]
    private void Edit(WorkflowListItem? item) { if (item != null) EditRequested?.Invoke(item.Def); }

    [RelayCommand]
    private void Run(WorkflowListItem? item) { if (item != null) RunRequested?.Invoke(item.Def); }

    [RelayCommand]
    private void Delete(WorkflowListItem? item)
    {
        if (item is null) return;
        // Deletion is by workflow name, so any stored workflows sharing that name are affected
        // alike.
        WorkflowStore.Delete(item.Def.Name);
        Reload();
    }

    [RelayCommand]
    private void Back() => BackRequested?.Invoke();
}

/// <summary>Row view-model for the workflow list.</summary>
public sealed record WorkflowListItem(WorkflowDefinition Def)
{
    public string Name => Def.Name;
    /// <summary>
    /// Joins the step names with arrows, e.g. two steps give "A  →  B". An operation id that
    /// WorkflowOps cannot find shows as the raw id.
    /// </summary>
    public string Summary => string.Join("  →  ", Def.Steps.Select(s => WorkflowOps.Find(s.OperationId)?.DisplayName ?? s.OperationId));
}
