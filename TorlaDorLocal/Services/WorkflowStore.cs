using System.IO;
using System.Text.Json;
using TorlaDor.Local.Operations;
using PdfRestService.Services;

namespace TorlaDor.Local.Services;

/// <summary>
/// Saved user workflows — one JSON each under Configs\Workflows in the app's data root. Canonical format
/// reference (fields NEVER removed or renamed once shipped):
///
/// {
///   "name": "Compress then watermark",
///   "steps": [
///     { "operationId": "wf.compress",  "parameters": { "dpi": 120, "quality": 55 } },
///     { "operationId": "wf.watermark", "parameters": { "text": "CONFIDENTIAL", "copyType": "Uncontrolled", "rotation": 45, "opacity": 25 } }
///   ]
/// }
///
/// "operationId" MUST match a <see cref="PdfOperationDescriptor.Id"/> exposed by
/// <see cref="WorkflowOps"/> — display names and menu order are cosmetic and may change; these ids may not.
/// </summary>
public static class WorkflowStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Folder holding one .json file per saved workflow.</summary>
    public static string WorkflowsFolder { get; } = Path.Combine(PdfEngine.DataRoot, "Configs", "Workflows");

    /// <summary>Every saved workflow, ordered by name. Unreadable files are skipped, not fatal.</summary>
    public static List<WorkflowDefinition> LoadAll()
    {
        var list = new List<WorkflowDefinition>();
        if (!Directory.Exists(WorkflowsFolder)) return list;
        foreach (var file in Directory.EnumerateFiles(WorkflowsFolder, "*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<WorkflowDefinition>(File.ReadAllText(file), JsonOptions) is { } def
                    && !string.IsNullOrWhiteSpace(def.Name))
                    list.Add(def);
            }
            catch { /* corrupt preset → skipped */ }
        }
        return list.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Saves under a filesystem-safe version of <see cref="WorkflowDefinition.Name"/>; an existing file of the same name is overwritten.</summary>
    public static void Save(WorkflowDefinition def)
    {
        Directory.CreateDirectory(WorkflowsFolder);
        File.WriteAllText(PathFor(def.Name), JsonSerializer.Serialize(def, JsonOptions));
    }

    public static void Delete(string name)
    {
        var path = PathFor(name);
        if (File.Exists(path)) File.Delete(path);
    }

    public static bool Exists(string name) => File.Exists(PathFor(name));

    private static string PathFor(string name)
    {
        string safe = string.Concat(name.Trim().Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safe)) safe = "workflow";
        return Path.Combine(WorkflowsFolder, safe + ".json");
    }
}
