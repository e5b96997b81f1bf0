using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Http;
using TorlaDor.Local.Services;
using TorlaDor.Local.ViewModels;
using PdfRestService.Services;

namespace TorlaDor.Local.Operations;

/// <summary>
/// Workflow step pickers sort by the numeric value of this enum, so reordering members changes the
/// order operations are listed in.
/// </summary>
public enum OperationCategory
{
    Convert,
    Organize,
    Optimize,
    Extract,
    Analyze
}

/// <summary>
/// Only Bool, Enum, FilePath, Signature and MultilineText get dedicated editors; every other type,
/// including Int, Double, Password, Color and PageRange, is rendered with the plain text template.
/// </summary>
public enum ParameterType
{
    Text,
    MultilineText,
    Int,
    Double,
    Bool,
    Enum,
    Password,
    Color,
    PageRange,
    FilePath,
    /// <summary>A signature-visual picker: an image file, or data drawn on the canvas.</summary>
    Signature
}

/// <summary>Describes one user-facing input of an operation (drives the parameter UI).</summary>
public sealed class ParameterSpec
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public ParameterType Type { get; init; }
    /// <summary>
    /// Default, Min, Max and EnumValues are declarative only; the context accessors do not clamp or
    /// validate against them, so range checks must happen in the editor or the executor.
    /// </summary>
    public object? Default { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public string[]? EnumValues { get; init; }
    public bool Required { get; init; }
    public string? Hint { get; init; }
    /// <summary>File dialog filter for <see cref="ParameterType.FilePath"/> params,
    /// e.g. "Certificates|*.pfx;*.p12|All files|*.*". Null = a general file picker.</summary>
    public string? FileFilter { get; init; }
}

/// <summary>What an operation produced.</summary>
public sealed class OperationResult
{
    /// <summary>Returns a failed operation with a message.</summary>
    public static OperationResult Fail(string message) => new() { Success = false, Message = message };

    /// <summary>Returns a successful file result.</summary>
    public static OperationResult File(byte[] bytes, string fileName, string? message = null)
        => new() { Success = true, Bytes = bytes, SuggestedFileName = fileName, Message = message };

    /// <summary>Returns a successful text result.</summary>
    public static OperationResult Text(string text, string? message = null)
        => new() { Success = true, TextData = text, Message = message };

    /// <summary>Returns a successful multi-file result.</summary>
    public static OperationResult Multiple(IReadOnlyList<(string FileName, byte[] Bytes)> files,
        string? message = null)
        => new() { Success = true, Files = files, Message = message };

    /// <summary>Creates a file result from a service response with binary content.</summary>
    public static OperationResult FromResponse(PdfRestService.Models.PdfOperationResponse r, string suggestedName)
    {
        // A successful response with no bytes, or with zero bytes, is treated as a failure, so an
        // operation that writes straight to disk must use FromResponseFlexible instead.
        return r.Success && r.FileContent is { Length: > 0 }
            ? File(r.FileContent, suggestedName, r.Message)
            : Fail(string.IsNullOrWhiteSpace(r.Message) ? "Operation failed." : r.Message);
    }

    /// <summary>
    /// Like <see cref="FromResponse"/>, but falls back to reading the written output file when
    /// the service returned no in-memory bytes — for results that are written straight to disk
    /// rather than returned as a stream. <paramref name="r"/>.FilePath must point at a file this
    /// call may read.
    /// </summary>
    public static OperationResult FromResponseFlexible(PdfRestService.Models.PdfOperationResponse r, string suggestedName)
    {
        // The steps are ordered by preference: an explicit failure first, then in-memory bytes,
        // then the file on disk. A stale file at FilePath is never read once the service reports
        // failure.
        if (!r.Success)
            return Fail(string.IsNullOrWhiteSpace(r.Message) ? "Operation failed." : r.Message);
        if (r.FileContent is { Length: > 0 })
            return File(r.FileContent, suggestedName, r.Message);
        // A path that is set but missing on disk falls through to the "No output produced."
        // failure rather than throwing.
        if (!string.IsNullOrWhiteSpace(r.FilePath) && System.IO.File.Exists(r.FilePath))
            return File(System.IO.File.ReadAllBytes(r.FilePath), suggestedName, r.Message);
        return Fail(string.IsNullOrWhiteSpace(r.Message) ? "No output produced." : r.Message);
    }

    /// <summary>Gets a value indicating whether the operation succeeded.</summary>
    public bool Success { get; init; }
    /// <summary>Gets the result or progress message.</summary>
    public string? Message { get; init; }
    /// <summary>Gets the primary output bytes.</summary>
    public byte[]? Bytes { get; init; }
    /// <summary>Gets the suggested file name for saving the primary output.</summary>
    public string SuggestedFileName { get; init; } = "output.pdf";
    /// <summary>Gets additional output files.</summary>
    public IReadOnlyList<(string FileName, byte[] Bytes)>? Files { get; init; }
    /// <summary>Gets text output.</summary>
    public string? TextData { get; init; }
}

/// <summary>Execution context handed to an operation: inputs and typed parameter access.</summary>
public sealed class OperationContext
{
    /// <summary>
    /// Values arrive as untyped objects, often strings from the editor, so every accessor goes
    /// through ToString and parses with the invariant culture. A parse failure yields the fallback
    /// rather than an exception.
    /// </summary>
    private readonly IReadOnlyDictionary<string, object?> _params;

    /// <summary>Creates an operation context.</summary>
    public OperationContext(IReadOnlyList<string> inputPaths, IPdfService pdf,
        IReadOnlyDictionary<string, object?> parameters)
    {
        InputPaths = inputPaths;
        Pdf = pdf;
        _params = parameters;
    }

    /// <summary>Gets the full set of selected input paths (one or more).</summary>
    public IReadOnlyList<string> InputPaths { get; }
    /// <summary>Gets the PDF service.</summary>
    public IPdfService Pdf { get; }

    /// <summary>Gets the first input path (single-file operations).</summary>
    public string FirstPath => InputPaths[0];

    /// <summary>Gets the first input as an <see cref="IFormFile"/> (single-file operations).</summary>
    public IFormFile AsFormFile() => LocalFile.ToFormFile(InputPaths[0]);
    /// <summary>Gets an input path by index as an <see cref="IFormFile"/> (multi-file operations).</summary>
    public IFormFile AsFormFile(int index) => LocalFile.ToFormFile(InputPaths[index]);

    /// <summary>All inputs as form files, for multi-file operations (merge).</summary>
    public List<IFormFile> AsFormFiles() => InputPaths.Select(p => LocalFile.ToFormFile(p)).ToList();
    /// <summary>Opens an input by index for reading.</summary>
    public Stream OpenRead(int index) => File.OpenRead(InputPaths[index]);

    /// <summary>First input's filename with a new extension/suffix, used for UI-only outputs.</summary>
    public string InputBaseName(string suffix, string ext)
        => Path.GetFileNameWithoutExtension(InputPaths[0]) + suffix + ext;

    /// <summary>Returns a string parameter value.</summary>
    public string Str(string key, string fallback = "")
    {
        // A present key with a null value also gets the fallback; an empty string does not,
        // because it is returned as it is.
        return _params.TryGetValue(key, out var v) && v != null ? v.ToString()! : fallback;
    }

    /// <summary>Returns a string parameter or <c>null</c> when empty.</summary>
    public string? StrOrNull(string key)
    {
        var s = Str(key);
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>Returns an integer parameter value.</summary>
    public int Int(string key, int fallback = 0)
        => _params.TryGetValue(key, out var v) && v != null
           && int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var i)
            ? i
            : fallback;

    /// <summary>Returns a double parameter value.</summary>
    public double Dbl(string key, double fallback = 0)
        => _params.TryGetValue(key, out var v) && v != null
           && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
            ? d
            : fallback;

    /// <summary>Returns a boolean parameter value.</summary>
    public bool Bool(string key, bool fallback = false)
        => _params.TryGetValue(key, out var v) && v != null
           && bool.TryParse(v.ToString(), out var b)
            ? b
            : fallback;

    /// <summary>Returns an enum parameter value.</summary>
    public TEnum EnumVal<TEnum>(string key, TEnum fallback) where TEnum : struct, Enum
        => _params.TryGetValue(key, out var v) && v != null
           && Enum.TryParse<TEnum>(v.ToString(), true, out var e)
            ? e
            : fallback;

    /// <summary>Returns an optional integer parameter.</summary>
    public int? OptInt(string key)
    {
        // Unlike Int, a missing or unparseable value gives null, which lets callers tell "not set"
        // apart from 0.
        return int.TryParse(Str(key), NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : null;
    }

    /// <summary>Parses a page list like "1,3,5-7" into 1-based page numbers.</summary>
    public List<int> Pages(string key)
    {
        var result = new List<int>();
        // Spaces count as separators, so "1 - 3" splits into "1", "-", "3" and gives pages 1 and 3
        // only. Reversed ranges are normalised, so "7-5" gives 5, 6 and 7. Duplicates and
        // out-of-range numbers are kept as they are.
        foreach (var part in Str(key).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var dash = part.Split('-');
            // A negative number such as "-2" splits into two parts and neither parses, so it is
            // dropped. A huge span such as "1-2000000000" is expanded in full.
            if (dash.Length == 2 && int.TryParse(dash[0], out var a) && int.TryParse(dash[1], out var b))
                for (var p = Math.Min(a, b); p <= Math.Max(a, b); p++) result.Add(p);
            else if (int.TryParse(part, out var single)) result.Add(single);
        }
        return result;
    }

    /// <summary>Parses groups separated by ';' (each group a comma/range list) into page
    /// ranges for services that take several output files, e.g. "1-3;4-6;7" → [[1-3],[4-6],[7]].</summary>
    public List<List<PdfRestService.Models.PageRange>> PageGroups(string key)
    {
        var groups = new List<List<PdfRestService.Models.PageRange>>();
        // Groups with no parsable part are skipped, so "1-3;;x;7" gives two groups, not four. This
        // changes how many output files a split produces.
        foreach (var group in Str(key).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var ranges = new List<PdfRestService.Models.PageRange>();
            foreach (var part in group.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var dash = part.Split('-');
                // The parts are trimmed here, unlike in Pages, which does not split on spaces in
                // this method, so "1 - 3" is read as the range 1 to 3.
                if (dash.Length == 2 && int.TryParse(dash[0].Trim(), out var a) && int.TryParse(dash[1].Trim(), out var b))
                    ranges.Add(new PdfRestService.Models.PageRange { StartPage = Math.Min(a, b), EndPage = Math.Max(a, b) });
                else if (int.TryParse(part.Trim(), out var single))
                    ranges.Add(new PdfRestService.Models.PageRange { StartPage = single, EndPage = single });
            }
            if (ranges.Count > 0) groups.Add(ranges);
        }
        return groups;
    }

    /// <summary>Parses a newline-separated list parameter.</summary>
    public List<string> Lines(string key) =>
        Str(key).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    /// <summary>Parses a comma-separated list parameter.</summary>
    public List<string> CsvList(string key, string fallback) =>
        Str(key, fallback).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>Returns a file path parameter as an <see cref="IFormFile"/>, or null if empty.</summary>
    public IFormFile? FormFileParam(string key)
    {
        var path = StrOrNull(key);
        return path != null && File.Exists(path) ? LocalFile.ToFormFile(path) : null;
    }

    /// <summary>
    /// Returns a file path parameter as a PNG/JPEG data:URI (base64) suitable for the REST
    /// service's image-*parameter* slots — those accept only a URI or a stream, never a binary
    /// file (whereas its file-*input* slots accept a file). Null if empty or missing.
    /// </summary>
    public string? ImageDataUri(string key)
    {
        var path = StrOrNull(key);
        if (path == null || !File.Exists(path)) return null;
        var bytes = File.ReadAllBytes(path);
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // Any extension other than jpg or jpeg is labelled image/png, so a GIF or BMP file would
        // be sent under the wrong MIME type without being converted.
        var mime = ext is "jpg" or "jpeg" ? "image/jpeg" : "image/png";
        return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>Returns a colour parameter from a '#RRGGBB' value.</summary>
    public PdfRestService.Models.ColorModel Color(string key, string fallbackHex = "#000000")
    {
        // Only the 6-digit form is accepted. Shorthand such as "#FFF", or an alpha form like
        // "#AARRGGBB", falls back to black rather than to fallbackHex. Example: "#FF8000" gives
        // R=1, G≈0.502, B=0.
        var hex = Str(key, fallbackHex).TrimStart('#');
        if (hex.Length == 6
            && int.TryParse(hex.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)
            && int.TryParse(hex.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)
            && int.TryParse(hex.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            return new PdfRestService.Models.ColorModel { R = r / 255d, G = g / 255d, B = b / 255d };
        }
        return new PdfRestService.Models.ColorModel { R = 0, G = 0, B = 0 };
    }
}
