/*
 * Pairs one operation descriptor with one ParameterValue per declared parameter, optionally
 * prefilled from saved values. ToStep turns them back into a WorkflowStep whose parameters are
 * keyed by spec key.
 */
using System.Linq;
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using TorlaDor.Local.Operations;

namespace TorlaDor.Local.ViewModels;

/// <summary>One configurable step of a workflow, bound to its operation descriptor.</summary>
public partial class WorkflowStepViewModel : ObservableObject
{
    public PdfOperationDescriptor Descriptor { get; }
    public ObservableCollection<ParameterValue> Parameters { get; }

    public string DisplayName => Descriptor.DisplayName;

    public WorkflowStepViewModel(PdfOperationDescriptor descriptor, IReadOnlyDictionary<string, object?>? values = null)
    {
        Descriptor = descriptor;
        Parameters = new ObservableCollection<ParameterValue>(descriptor.Parameters.Select(p => new ParameterValue(p)));
        // A key missing from values keeps its spec default; keys with no matching spec are
        // ignored.
        if (values is not null)
            foreach (var pv in Parameters)
                if (values.TryGetValue(pv.Spec.Key, out var v)) pv.Value = Normalize(v);
    }

    public bool HasParameters => Parameters.Count > 0;

    public WorkflowStep ToStep() => new()
    {
        OperationId = Descriptor.Id,
        Parameters = Parameters.ToDictionary(p => p.Spec.Key, p => p.Value),
    };

    /// <summary>
    /// Values read from JSON arrive as JsonElement: true and false become bool, JSON null becomes
    /// null, and every other kind becomes its text, so the number 5 becomes "5".
    /// </summary>
    private static object? Normalize(object? v) => v is JsonElement je
        ? (je.ValueKind switch { JsonValueKind.True => (object)true, JsonValueKind.False => false, JsonValueKind.Null => null, _ => je.ToString() })
        : v;
}
