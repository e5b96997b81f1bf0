using System.IO;
using TorlaDor.Local.Operations;
using PdfRestService.Services;

namespace TorlaDor.Local.Services;

/// <summary>
/// Runs a <see cref="WorkflowDefinition"/> — an ordered, linear chain of existing ops: step N's PDF
/// output becomes step N+1's only input (ordered pipeline only, no branching/loops,
/// no scripting).
///
/// Every step reuses the exact same <see cref="PdfOperationDescriptor.Execute"/> delegate and
/// <see cref="OperationResult"/> contract the manual menu-launched flows use via
/// <c>OperationViewModel.RunSingleAsync</c>/<c>HandleResultAsync</c> — so "each step failed" is a
/// <see cref="OperationResult.Success"/> == false return from that delegate, surfaced immediately with
/// the step number and operation name; the chain stops there (never silently skips a failed step and
/// continues on the original input) and every intermediate temp file is deleted, success or failure.
/// </summary>
public static class WorkflowRunner
{
    private static string TempRoot => Path.Combine(PdfEngine.DataRoot, "Temp", "Workflows");

    /// <param name="def">The workflow to run. An empty step list returns a failed result, never a silently-"successful" no-op.</param>
    /// <param name="inputPath">The original source file — step 1's first input.</param>
    /// <param name="pdf">The PDF engine handle (defaults to <see cref="PdfEngine.PdfService"/>) — passed onward to each step's <see cref="OperationContext"/>.</param>
    /// <param name="onProgress">Optional per-step status text ("Step 2/3: Watermark…") — never a template; the last step's own result is returned untouched so its own restyle/commit path (<c>OperationViewModel.HandleResultAsync</c>) behaves exactly as a manual run's would.</param>
    public static async Task<OperationResult> RunAsync(
        WorkflowDefinition def,
        string inputPath,
        IPdfService pdf = null!,
        Action<string>? onProgress = null)
    {
        if (def.Steps.Count == 0)
            return OperationResult.Fail("This workflow has no steps.");
        pdf ??= PdfEngine.PdfService;

        Directory.CreateDirectory(TempRoot);
        var intermediates = new List<string>();
        string current = inputPath;
        try
        {
            for (int i = 0; i < def.Steps.Count; i++)
            {
                var step = def.Steps[i];
                var desc = WorkflowOps.Find(step.OperationId);
                if (desc is null)
                    return OperationResult.Fail($"Step {i + 1}: unknown operation '{step.OperationId}'.");

                bool isLast = i == def.Steps.Count - 1;
                if (!isLast && WorkflowOps.IsTerminalOnly(step.OperationId))
                    return OperationResult.Fail($"Step {i + 1} ({desc.DisplayName}) does not produce a PDF, so it can only be the last step.");

                onProgress?.Invoke($"Step {i + 1}/{def.Steps.Count}: {desc.DisplayName}…");

                // Only the FIRST step's OperationContext.Inputs ever mattered for the manual
                // (single-file) flow this delegate was written for; every later step's Inputs is
                // simply the single intermediate temp file the previous step wrote.
                var ctx = new OperationContext(new List<string> { current }, pdf, step.Parameters);
                var result = await desc.Execute(ctx);

                if (!result.Success)
                    return OperationResult.Fail($"Step {i + 1} ({desc.DisplayName}) failed: {result.Message}");

                if (isLast)
                    return result;

                // An always-write step that produced no new document (Watermark's own
                // "every page already carries a watermark — cancelled." path) leaves Bytes null —
                // nothing to feed forward, and silently reusing the ORIGINAL input for the next
                // step would re-run that step against content it was never supposed to see.
                if (result.Bytes is not { Length: > 0 })
                    return OperationResult.Fail($"Step {i + 1} ({desc.DisplayName}) produced no PDF to pass to the next step.");

                string temp = Path.Combine(TempRoot, $"{Guid.NewGuid():N}.pdf");
                await File.WriteAllBytesAsync(temp, result.Bytes);
                intermediates.Add(temp);
                current = temp;
            }

            return OperationResult.Fail("This workflow has no steps.");   // unreachable: def.Steps.Count > 0 always hits isLast above
        }
        finally
        {
            foreach (var p in intermediates)
                try { File.Delete(p); } catch { /* best effort */ }
        }
    }
}
