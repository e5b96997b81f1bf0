/*
 * Holds the result objects the service returns. They are plain property bags whose only logic is
 * the computed IsLandscape on PageOrientationInfo. Most report a Success flag and a Message.
 * RotatePagesResponse and ApplyOpenOptionsResult also carry the produced file as bytes. Members
 * marked required must be set in the object initializer, or the code does not compile.
 */
using System.Text.Json.Serialization;

namespace PdfRestService.Models
{
    /// <summary>
    /// Pairs the reservation flag with an optional policy URL, which stays null when none is
    /// supplied.
    /// </summary>
    public class TdmRepMetadata
    {
        public bool Reservation { get; set; }
        public string? PolicyUrl { get; set; }
    }
    public class TextExtractionResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string ExtractedText { get; set; } = string.Empty;
    }
    public class PdfAnalysisResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// These strings start as null despite their non-nullable type, because null! only
        /// suppresses the compiler warning. Whoever builds the response must assign each one, or a
        /// consumer can receive null.
        /// </summary>
        public string Title { get; set; } = null!;
        public string Author { get; set; } = null!;
        public string Subject { get; set; } = null!;
        public string Creator { get; set; } = null!;
        public string Keywords { get; set; } = null!;
        public string BaseURI { get; set; } = null!;
        public int PageCount { get; set; }
        public string PdfVersion { get; set; } = null!;
        public bool ImageOnly { get; set; }
        public bool Tagged { get; set; }
        public bool HasAnnotations { get; set; }
        public bool HasBookmarks { get; set; }
        public bool ContainsSignature { get; set; }
        public bool ContainsJavaScript { get; set; }
        public bool HasNamedDestinations { get; set; }
        public bool IsLinearized { get; set; }
        public bool IsOptimized { get; set; }
        public string Producer { get; set; } = null!;
        public string CreationDate { get; set; } = null!;
        public string ModifiedDate { get; set; } = null!;
        public string DocLanguage { get; set; } = null!;
        public bool UsesNonembeddedFonts { get; set; }
        public bool PdfuaClaim { get; set; }
        public bool PdfeClaim { get; set; }
        public bool PdfxClaim { get; set; }
        public bool RestrictPermissionsSet { get; set; }
        public bool ContainsXfaForms { get; set; }
        public bool ContainsAcroForms { get; set; }
        public bool ContainsTransparency { get; set; }
        public bool ContainsEmbeddedFiles { get; set; }
        public bool HasEmbeddedFonts { get; set; }
        public bool HasOpenPassword { get; set; }
        public bool IsPdfA { get; set; }
        public bool HasCustomMetadata { get; set; }
        public string Permissions { get; set; } = null!;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the null! fields above, Message and Id default to empty strings, so they are
        /// never null unless set that way.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        public string FileName { get; set; } = null!;
        /// <summary>
        /// FileSize is a long, so sizes beyond the int range (about 2 GB) fit.
        /// </summary>
        public long FileSize { get; set; }
    }
    public class PdfVersionResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Version and Message are required, so the compiler forces both into every initializer,
        /// even on failure.
        /// </summary>
        public required string Version { get; set; }
        public required string Message { get; set; }
    }

    public class RotatePagesResponse
    {
        public bool Success { get; set; }
        public required string Message { get; set; }
        /// <summary>
        /// FileContent holds the entire output file in memory, so response size grows with the
        /// document.
        /// </summary>
        public required byte[] FileContent { get; set; }
    }
    
    /// <summary>
    /// Represents the orientation and suggested rotation for a page
    /// </summary>
    public class PageOrientationInfo
    {
        public int Page { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Indicates if page is wider than it is tall
        /// </summary>
        public bool IsLandscape => Width > Height;
        /// <summary>
        /// A rotation of 0 means no rotation is suggested unless the analysis sets one.
        /// </summary>
        public int SuggestedRotation { get; set; } = 0;
        public bool IsScanned { get; set; } = false;
    }
    
    public class ApplyOpenOptionsResult
    {
        public bool Success { get; set; }
        public required string Message { get; set; }
        public required byte[] FileContent { get; set; }
    }
    public class PdfPermissionsResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// HasPermissionsSet reports whether any restriction exists. The Allow flags below each
        /// describe one specific right.
        /// </summary>
        public bool HasPermissionsSet { get; set; }
        public bool HasOpenPassword { get; set; }
        public bool AllowPrinting { get; set; }
        public bool AllowHighQualityPrinting { get; set; }
        public bool AllowModification { get; set; }
        public bool AllowCopy { get; set; }
        public bool AllowFormFilling { get; set; }
        public bool AllowAnnotations { get; set; }
        public bool AllowFormSubmit { get; set; }
        public bool AllowAccessibility { get; set; }
        public bool AllowDocumentAssembly { get; set; }

        public string Message { get; set; } = string.Empty;
    }
}
