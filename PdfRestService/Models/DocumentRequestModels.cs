using System.ComponentModel.DataAnnotations;

namespace PdfRestService.Models;

/// <summary>
/// Request model for encrypting a PDF. Every permission starts denied; each Allow option that is
/// set grants it.
/// </summary>
public class ProtectPdfRequest
{
    /// <summary>
    /// The PDF to protect.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// The owner password, which guards the permissions.
    /// </summary>
    [Required]
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// The password asked for on opening. Null or empty opens without a prompt.
    /// </summary>
    public string? UserPassword { get; set; }

    /// <summary>
    /// The encryption to apply. Defaults to AES-256.
    /// </summary>
    public PdfEncryptionLevel EncryptionLevel { get; set; } = PdfEncryptionLevel.AES256;

    public bool AllowPrinting { get; set; }
    public bool AllowHighQualityPrinting { get; set; }
    public bool AllowModification { get; set; }
    public bool AllowCopy { get; set; }
    public bool AllowFormFilling { get; set; }
    public bool AllowAnnotations { get; set; }
    public bool AllowFormSubmit { get; set; }
    public bool AllowAccessibility { get; set; }
    public bool AllowDocumentAssembly { get; set; }

    /// <summary>
    /// The name of the output file (e.g., "protected.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for removing a PDF's encryption. Password is tried first, then OpenPassword
/// when one is given.
/// </summary>
public class UnlockPdfRequest
{
    /// <summary>
    /// The PDF to unlock.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// The owner password.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// The open (user) password, if any.
    /// </summary>
    public string? OpenPassword { get; set; }

    /// <summary>
    /// The name of the output file (e.g., "unlocked.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for removing hidden data from a PDF. Each kind of data is removed unless its
/// option is turned off.
/// </summary>
public class SanitizePdfRequest
{
    /// <summary>
    /// The PDF to sanitize.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// Clears the document information entries and the XMP metadata.
    /// </summary>
    public bool RemoveMetadata { get; set; } = true;

    /// <summary>
    /// Removes document-level JavaScript, catalog actions and script open actions.
    /// </summary>
    public bool RemoveJavaScript { get; set; } = true;

    /// <summary>
    /// Removes attachments.
    /// </summary>
    public bool RemoveEmbeddedFiles { get; set; } = true;

    /// <summary>
    /// Removes optional-content layers.
    /// </summary>
    public bool RemoveHiddenLayers { get; set; } = true;

    /// <summary>
    /// The name of the output file (e.g., "clean.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for changing a PDF's document information. Null or blank entries are left as
/// they are.
/// </summary>
public class UpdatePdfMetadataRequest
{
    /// <summary>
    /// The PDF to update.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }

    /// <summary>
    /// The name of the output file (e.g., "metadata.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for taking the attachments out of a PDF as a ZIP.
/// </summary>
public class ExtractEmbeddedFilesRequest
{
    /// <summary>
    /// The PDF whose attachments are extracted.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// The name of the ZIP (e.g., "attachments.zip").
    /// </summary>
    public string? OutputFileName { get; set; }
}
