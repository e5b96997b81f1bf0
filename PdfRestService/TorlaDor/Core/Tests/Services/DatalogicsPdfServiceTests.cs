/*
 * Checks that each DatalogicsPdfService operation returns an unsuccessful response, rather than
 * throwing, when the request has no file. Every test builds the service through CreateService with
 * a mocked logger, calls one method, and asserts on Success and a fragment of Message. The xUnit
 * Collection attribute places the class in the "DatalogicsSerialTests" collection, so its tests do
 * not run in parallel with other tests in that collection.
 */
using Moq;
using PdfRestService.Models;
using PdfRestService.Services;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using Datalogics.PDFL;

namespace TorlaDor.Core.Tests.Services;

[Collection("DatalogicsSerialTests")]
public class DatalogicsPdfServiceTests : DatalogicsTestBase
{
    private readonly Mock<IConfiguration> _mockConfig;
    /// <summary>
    /// The logger mock only satisfies the constructor; no test verifies calls on it.
    /// </summary>
    private readonly Mock<ILogger<DatalogicsPdfService>> _mockLogger;

    public DatalogicsPdfServiceTests()
    {
        _mockConfig = new Mock<IConfiguration>();
        _mockLogger = new Mock<ILogger<DatalogicsPdfService>>();
    }

    [Fact]
    public async Task ConvertToPdfAsync_WithNullFile_ReturnsUnsuccessfulResponse()
    {
        // Arrange
        var service = CreateService(_mockLogger.Object);
        // OutputFileName is set but File is left null, so only the missing-file path runs.
        var request = new ConvertToPdfRequest { OutputFileName = "out.pdf" };

        // Act
        var response = await service.ConvertToPdfAsync(request);

        // Assert
        Assert.False(response.Success);
        Assert.Contains("No file provided", response.Message);
    }

    [Fact]
    public async Task ConvertToPowerPointAsync_WithNullFile_ReturnsUnsuccessfulResponse()
    {
        // Arrange
        var service = CreateService(_mockLogger.Object);
        // The name ends in ".pdf", but the method returns before the name is read.
        var request = new ConvertToPdfRequest { OutputFileName = "out.pdf" };

        // Act
        var response = await service.ConvertToPowerPointAsync(request);

        // Assert
        Assert.False(response.Success);
        Assert.Contains("No file provided", response.Message);
    }

    [Fact]
    public async Task OcrPdfAsync_WithNullFile_ReturnsUnsuccessfulResponse()
    {
        // Arrange
        var service = CreateService(_mockLogger.Object);
        // With no File, OcrPdfAsync throws and its general handler replies "Unexpected error:
        // Uploaded file is missing.", so this test asserts "missing" rather than "No file
        // provided".
        var request = new OcrPdfRequest
        {
            Languages = new List<string> { "Eng" }
        };

        // Act
        var response = await service.OcrPdfAsync(request);

        // Assert
        Assert.False(response.Success);
        Assert.Contains("missing", response.Message);
    }

    [Fact]
    public async Task ConvertToImagesAsync_WithNullFile_ReturnsUnsuccessfulResponse()
    {
        // Arrange
        var service = CreateService(_mockLogger.Object);
        // File = null! silences the nullable warning. The method acquires a library license before
        // its file check, so this test also goes through DatalogicsLibraryManager.
        var request = new ConvertPDFToImageRequest
        {
            File = null!,
            Quality = ImageQuality.Medium,
            Format = "jpg",
            OutputFileName = "converted.zip"
        };

        // Act
        var response = await service.ConvertToImagesAsync(request);

        // Assert
        Assert.False(response.Success);
        Assert.Contains("No file provided", response.Message);
    }

    [Fact]
    public async Task RedactPdfAsync_WithNullFile_ReturnsUnsuccessfulResponse()
    {
        // Arrange
        var service = CreateService(_mockLogger.Object);
        // OtherPatterns is never read here, because the method returns before building the pattern
        // list.
        var request = new RedactPdfRequest { OutputFileName = "out.pdf" };

        // Act
        var response = await service.RedactPdfAsync(request);

        // Assert
        Assert.False(response.Success);
        Assert.Contains("No file provided", response.Message);
    }

    [Fact]
    public async Task FlattenTransparenciesAsync_WithNullFile_ReturnsUnsuccessfulResponse()
    {
        // Arrange
        var service = CreateService(_mockLogger.Object);
        var request = new ConvertToPdfRequest { OutputFileName = "out.pdf" };

        // Act
        var response = await service.FlattenTransparenciesAsync(request);

        // Assert
        Assert.False(response.Success);
        Assert.Contains("No file provided", response.Message);
    }

    [Fact]
    public async Task FlattenAnnotationsAsync_WithNullFile_ReturnsUnsuccessfulResponse()
    {
        // Arrange
        var service = CreateService(_mockLogger.Object);
        var request = new ConvertToPdfRequest { OutputFileName = "out.pdf" };

        // Act
        var response = await service.FlattenAnnotationsAsync(request);

        // Assert
        Assert.False(response.Success);
        Assert.Contains("No file provided", response.Message);
    }

    [Fact]
    public async Task LinearizePdfAsync_WithNullFile_ReturnsUnsuccessfulResponse()
    {
        // Arrange
        var service = CreateService(_mockLogger.Object);
        var request = new LinearizePdfRequest { OutputFileName = "out.pdf" };

        // Act
        var response = await service.LinearizePdfAsync(request);

        // Assert
        Assert.False(response.Success);
        Assert.Contains("No file provided", response.Message);
    }

    [Fact]
    public async Task ConvertToPdfXAsync_WithNullFile_ReturnsUnsuccessfulResponse()
    {
        // Arrange
        var service = CreateService(_mockLogger.Object);
        // X4 is never mapped, because the method returns before the compliance switch.
        var request = new ConvertToPdfXRequest { OutputFileName = "out.pdf", PdfXCompliance = PdfXType.X4 };

        // Act
        var response = await service.ConvertToPdfXAsync(request);

        // Assert
        Assert.False(response.Success);
        Assert.Contains("No file provided", response.Message);
    }
} 
