/*
 * Exercise saved workflows and the workflow runner against the real engine. A stored definition is
 * found after a reload and is gone after a delete. The runner chains steps so that each one works
 * on the previous step's PDF. A failing step stops the chain with a message giving its step number
 * and display name. A step that yields no PDF is refused before anything runs when another step
 * follows it. The class joins the serial Datalogics collection so these runs do not overlap with
 * the other engine tests.
 */
using TorlaDor.Core.Tests.Services;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;
using UglyToad.PdfPig;

namespace TorlaDor.Core.Tests.Desktop;

/// <summary>Saved workflows and the runner that chains catalog operations, as the app joins them.</summary>
[Collection("DatalogicsSerialTests")]
public class WorkflowTests : DatalogicsTestBase
{
    /// <summary>
    /// Builds a step from key/value pairs. A duplicate key would make ToDictionary throw.
    /// </summary>
    private static WorkflowStep Step(string id, params (string Key, object? Value)[] parameters) =>
        new() { OperationId = id, Parameters = parameters.ToDictionary(p => p.Key, p => p.Value) };

    /// <summary>A PDF whose page n reads "Page n".</summary>
    private string NumberedPdf(int pages) =>
        WritePdf("input.pdf", Enumerable.Range(1, pages).Select(n => new[] { $"Page {n}" }).ToArray());

    [Fact]
    public void Store_SavedWorkflow_IsListedAfterReload_AndGoneAfterDelete()
    {
        // The random suffix keeps the name unique, so a leftover from another run cannot match and
        // Single finds exactly this workflow.
        var name = "Test workflow " + Guid.NewGuid().ToString("N");
        WorkflowStore.Save(new WorkflowDefinition { Name = name, Steps = { Step("rotate", ("angle", "180")), Step("compress") } });
        try
        {
            var loaded = Assert.Single(WorkflowStore.LoadAll(), w => w.Name == name);
            Assert.Equal(new[] { "rotate", "compress" }, loaded.Steps.Select(s => s.OperationId));
            Assert.Equal("180", loaded.Steps[0].Parameters["angle"]?.ToString());
        }
        finally
        {
            WorkflowStore.Delete(name);
        }
        Assert.DoesNotContain(WorkflowStore.LoadAll(), w => w.Name == name);
    }

    [Fact]
    public async Task Runner_RotateThenRemovePages_ResultShowsBothSteps()
    {
        var def = new WorkflowDefinition
        {
            Name = "rotate and trim",
            Steps = { Step("rotate", ("angle", "90"), ("pages", "")), Step("remove-pages", ("pages", "2")) },
        };

        // Page 2 is removed after the rotation, so pages 1 and 3 remain, both turned 90 degrees.
        // The empty pages value on the rotate step means every page.
        var result = await WorkflowRunner.RunAsync(def, NumberedPdf(3), PdfEngine.PdfService);

        Assert.True(result.Success, result.Message);
        // Page.Text rather than words: the word splitter reads rotated pages letter by letter.
        using var doc = PdfDocument.Open(result.Bytes!);
        Assert.Equal(new[] { "Page 1", "Page 3" }, doc.GetPages().Select(p => p.Text));
        Assert.All(doc.GetPages(), p => Assert.Equal(90, p.Rotation.Value));
    }

    [Fact]
    public async Task Runner_FailingStep_StopsTheChainAndNamesItsStep()
    {
        // Reorder with no order fails inside step 2; step 3 must never start.
        var def = new WorkflowDefinition
        {
            Name = "breaks midway",
            Steps = { Step("rotate", ("angle", "90")), Step("reorganize", ("order", "")), Step("remove-pages", ("pages", "1")) },
        };
        var progress = new List<string>();

        var result = await WorkflowRunner.RunAsync(def, NumberedPdf(2), PdfEngine.PdfService, progress.Add);

        Assert.False(result.Success);
        Assert.StartsWith("Step 2 (Reorder Pages) failed", result.Message);
        // Progress messages begin with "Step n/" for each step started, so the absence of a "Step
        // 3/" message shows the third step never began.
        Assert.DoesNotContain(progress, m => m.StartsWith("Step 3/"));
    }

    [Fact]
    public async Task Runner_TerminalOnlyStepBeforeTheLast_IsRefusedBeforeRunning()
    {
        var def = new WorkflowDefinition { Name = "text first", Steps = { Step("extract-text"), Step("rotate") } };
        var progress = new List<string>();

        var result = await WorkflowRunner.RunAsync(def, NumberedPdf(1), PdfEngine.PdfService, progress.Add);

        Assert.False(result.Success);
        Assert.StartsWith("Step 1 (Extract Text) does not produce a PDF", result.Message);
        // No progress message at all: the chain is checked as a whole before step 1 runs.
        Assert.Empty(progress);
    }
}
