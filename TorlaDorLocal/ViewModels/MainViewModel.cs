/*
 * Shell view-model that swaps the displayed screen by setting Current and IsHome: the home screen,
 * a tool view, or the workflow hub and its builder and run screens. Tool categories are built once
 * from the operation catalog, and the recent-tools list is persisted through the user settings.
 * Each child view-model gets its back event wired here, so it can return to home or to the hub
 * without knowing about this class.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorlaDor.Local.Operations;
using System.Collections.ObjectModel;
using TorlaDor.Local.Services;

namespace TorlaDor.Local.ViewModels;

/// <summary>Shell view-model: hosts the welcome/home screen and the open tool view.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Caps the recent list, so opening a seventh distinct tool drops the oldest entry.
    /// </summary>
    private const int MaxRecent = 6;
    private readonly UserSettings _settings;

    /// <summary>Operations grouped by category, for the home screen.</summary>
    public IReadOnlyList<CategoryGroup> Categories { get; }

    /// <summary>Most recently used tools, shown as quick-access chips on the home screen.</summary>
    public ObservableCollection<PdfOperationDescriptor> RecentTools { get; } = new();

    /// <summary>
    /// Not a generated property, so ReloadRecent raises its change notification by hand.
    /// </summary>
    public bool HasRecent => RecentTools.Count > 0;

    [ObservableProperty] private object? _current;
    [ObservableProperty] private bool _isHome = true;

    [ObservableProperty] private LicenseState _license = LicenseService.GetState();

    public bool ShowLicenseBanner => License.Status != LicenseStatus.Licensed;

    public string LicenseMessage => License.Message;

    /// <summary>
    /// ShowLicenseBanner and LicenseMessage are computed from License, so their changes must be
    /// raised explicitly after License is replaced.
    /// </summary>
    public void RefreshLicense()
    {
        License = LicenseService.GetState();
        OnPropertyChanged(nameof(ShowLicenseBanner));
        OnPropertyChanged(nameof(LicenseMessage));
    }

    private WorkflowsViewModel? _hub;

    public MainViewModel() : this(SettingsService.Current)
    {
    }

    public MainViewModel(UserSettings settings)
    {
        _settings = settings;
        // Groups are sorted by the category's numeric enum value, and tools within each group by
        // display name.
        Categories = OperationCatalog.Available
            .GroupBy(o => o.Category)
            .OrderBy(g => (int)g.Key)
            .Select(g => new CategoryGroup(CategoryInfo.Title(g.Key), g.OrderBy(o => o.DisplayName).ToList()))
            .ToList();
        ReloadRecent();
    }

    private void ReloadRecent()
    {
        RecentTools.Clear();
        // Stored ids that no longer match a catalog entry are skipped for display but stay in the
        // settings.
        foreach (var id in _settings.RecentToolIds)
        {
            var found = OperationCatalog.Available.FirstOrDefault(o => o.Id == id);
            if (found is not null) RecentTools.Add(found);
        }
        OnPropertyChanged(nameof(HasRecent));
    }

    private void RecordRecent(string id)
    {
        // Removing first moves a repeat to the front instead of duplicating it: [a,b,c] after
        // opening b becomes [b,a,c].
        _settings.RecentToolIds.Remove(id);
        _settings.RecentToolIds.Insert(0, id);
        while (_settings.RecentToolIds.Count > MaxRecent)
            _settings.RecentToolIds.RemoveAt(_settings.RecentToolIds.Count - 1);
        SettingsService.Save(_settings);
        ReloadRecent();
    }

    [RelayCommand]
    private void Open(PdfOperationDescriptor? descriptor)
    {
        if (descriptor is null) return;
        // A descriptor's own factory takes priority; a view-model of any other type gets no back
        // handler.
        var vm = descriptor.CustomViewModel?.Invoke() ?? new OperationViewModel(descriptor);
        if (vm is OperationViewModel op)
        {
            op.BackRequested += GoHome;
            // Files dragged onto the launcher land in the new tool — so you can drop first, pick the tool second.
            if (App.PendingInputs.Count > 0) op.AddInputs(App.PendingInputs);
        }
        else if (vm is PageManagerViewModel pm)
        {
            pm.BackRequested += GoHome;
        }
        Current = vm;
        IsHome = false;
        RecordRecent(descriptor.Id);
    }

    private void GoHome()
    {
        Current = null;
        IsHome = true;
    }

    [RelayCommand]
    private void OpenWorkflows()
    {
        // A new hub is created each time, and _hub keeps it so builder and run screens can return
        // to it.
        _hub = new WorkflowsViewModel();
        _hub.BackRequested += GoHome;
        _hub.EditRequested += ShowWorkflowBuilder;
        _hub.RunRequested += ShowWorkflowRun;
        Current = _hub;
        IsHome = false;
    }

    private void ReturnToHub()
    {
        // Reloading lets a workflow saved in the builder appear in the hub.
        _hub?.Reload();
        Current = _hub;
    }

    private void ShowWorkflowBuilder(WorkflowDefinition? existing)
    {
        var builder = new WorkflowBuilderViewModel(existing);
        builder.BackRequested += ReturnToHub;
        builder.Saved += ReturnToHub;
        Current = builder;
    }

    private void ShowWorkflowRun(WorkflowDefinition def)
    {
        var run = new WorkflowRunViewModel(def);
        run.BackRequested += ReturnToHub;
        Current = run;
    }
}
