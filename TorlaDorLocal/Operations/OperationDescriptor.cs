namespace TorlaDor.Local.Operations;

/// <summary>
/// Everything the GUI needs to render and run one operation generically:
/// metadata, declarative parameters, and an async executor.
/// </summary>
public sealed class PdfOperationDescriptor
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public string Description { get; init; } = "";
    public required OperationCategory Category { get; init; }
    public string[] AcceptedExtensions { get; init; } = [".pdf"];

    /// <summary>How many inputs this operation accepts. Default is exactly 1 (single-file);
    /// e.g. Merge sets <c>MinInputs = 2, MaxInputs = int.MaxValue</c>.</summary>
    public int MinInputs { get; init; } = 1;
    /// <summary>
    /// Multi-input operations must raise both MinInputs and MaxInputs, because leaving MaxInputs at
    /// 1 keeps the UI single-file.
    /// </summary>
    public int MaxInputs { get; init; } = 1;
    /// <summary>
    /// SupportsBatch is narrower: an operation with MaxInputs &gt; 1 is never batchable, even when
    /// MinInputs is 1.
    /// </summary>
    public bool AllowsMultiple => MaxInputs > 1;

    /// <summary>True when this operation can simply be run again on each file in a list
    /// (a single-file operation). Multi-input operations (merge, compare) and those that open
    /// their own file picker (Page Manager) can't be batched this way.</summary>
    public bool SupportsBatch => MinInputs == 1 && MaxInputs == 1;
    /// <summary>
    /// Parameter keys must match the keys the Execute delegate reads through OperationContext; a
    /// mismatch silently uses the accessor's fallback.
    /// </summary>
    public IReadOnlyList<ParameterSpec> Parameters { get; init; } = [];
    public bool RequiresFormsModule { get; init; }
    public required Func<OperationContext, Task<OperationResult>> Execute { get; init; }

    /// <summary>
    /// Optional custom view model for an operation whose inputs/outputs don't fit the generic
    /// parameter editor (text in → file out, or file in → text out). When set, the center panel
    /// is rendered from this view model instead of <see cref="Views.ParameterEditor"/>.
    /// </summary>
    public Func<object>? CustomViewModel { get; init; }
}

/// <summary>One step of a workflow: an operation id plus its parameter values.</summary>
public sealed class WorkflowStep
{
    public string OperationId { get; set; } = "";
    /// <summary>
    /// Values are untyped so that they round-trip through JSON. After loading, they are JsonElement
    /// or string rather than the original types, which is why the context accessors parse through
    /// ToString.
    /// </summary>
    public Dictionary<string, object?> Parameters { get; set; } = new();
}

/// <summary>A saved workflow: a named, ordered chain of operations.</summary>
public sealed class WorkflowDefinition
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Order matters: each step receives the previous step's output, so any TerminalOnly step must
    /// be last.
    /// </summary>
    public List<WorkflowStep> Steps { get; set; } = new();
}

/// <summary>Looks up operation descriptors and classifies them for chaining/export.</summary>
public static class WorkflowOps
{
    /// <summary>Operations whose output is not a PDF — they must be the final step
    /// of a workflow, because their file output can't be chained into a next step.</summary>
    private static readonly HashSet<string> TerminalOnlyIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "pdf-to-word", "pdf-to-excel", "pdf-to-powerpoint", "pdf-to-html", "pdf-to-images",
        "extract-text", "extract-images", "extract-attachments",
        "export-form-data", "export-xfa-data",
        "analyze", "split"
    };

    /// <summary>True for operations that dump or re-export the document as data (text, image,
    /// attachment, package format) — running one ends the pipeline's PDF output.</summary>
    public static bool IsTerminalOnly(string operationId) => TerminalOnlyIds.Contains(operationId);

    /// <summary>Finds an available operation by ID.</summary>
    public static PdfOperationDescriptor? Find(string operationId)
        => OperationCatalog.All.FirstOrDefault(d => d.Id == operationId);

    /// <summary>Operations selectable as single, simple steps (excludes custom-view ops).</summary>
    public static IReadOnlyList<PdfOperationDescriptor> Selectable { get; } =
        OperationCatalog.Available
            .Where(d => d.CustomViewModel == null
                     && d.MinInputs == 1 && d.MaxInputs == 1
                     && d.AcceptedExtensions.Contains(".pdf"))
            .OrderBy(d => (int)d.Category).ThenBy(d => d.DisplayName)
            .ToList();
}
