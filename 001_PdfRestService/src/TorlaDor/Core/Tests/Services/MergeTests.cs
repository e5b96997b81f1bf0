using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PdfRestService.Models;
using PdfRestService.Services;

namespace TorlaDor.Core.Tests.Services;

[Collection("DatalogicsSerialTests")]
public class MergeTests : DatalogicsTestBase
{
    [Fact]
    public async Task MergePdfsAsync_PutsThePagesOfEveryInputInOrder()
    {
        // The service graph of the desktop app's PdfEngine, on this test's folders.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient();
        services.Configure<AppSettings>(ConfigureDirectories);
        services.AddSingleton<IPdfService, DatalogicsPdfService>();
        using var provider = services.BuildServiceProvider();
        var pdf = provider.GetRequiredService<IPdfService>();

        var first = WritePdf("first.pdf", new[] { "alpha one" }, new[] { "bravo two" });
        var second = WritePdf("second.pdf", new[] { "charlie three" });
        using var s1 = File.OpenRead(first);
        using var s2 = File.OpenRead(second);
        var files = new List<IFormFile>
        {
            new FormFile(s1, 0, s1.Length, "files", "first.pdf"),
            new FormFile(s2, 0, s2.Length, "files", "second.pdf")
        };

        var response = await pdf.MergePdfsAsync(new MergePdfsRequest { Files = files, OutputFileName = "merged.pdf" });

        Assert.True(response.Success, response.Message);
        Assert.Equal(new[] { "alpha one", "bravo two", "charlie three" }, ReadPageTexts(response.FileContent!));
    }
}
