// Part of the stand-in for the Datalogics PDF Library (see README.md): the enumerations the
// engine passes to and reads from the library, with only the members its callers name.

namespace Datalogics.PDFL
{
    /// <summary>Options for starting the library; the engine only passes a cast value.</summary>
    [Flags]
    public enum LibraryFlags
    {
    }

    /// <summary>How a document is written by <see cref="Document.Save(SaveFlags, System.IO.Stream)"/>.</summary>
    [Flags]
    public enum SaveFlags
    {
        /// <summary>Appends the changes to the original bytes.</summary>
        Incremental = 0x0,
        /// <summary>Writes the whole file anew.</summary>
        Full = 0x1,
        /// <summary>Replaces LZW filters with Flate.</summary>
        ReplaceLZW = 0x2,
        /// <summary>Removes ASCII filters.</summary>
        RemoveASCIIFilters = 0x4,
        /// <summary>Writes object streams and cross-reference streams.</summary>
        Compressed = 0x8,
        /// <summary>Drops objects nothing refers to.</summary>
        CollectGarbage = 0x20,
        /// <summary>Writes a linearized (fast web view) file.</summary>
        Linearized = 0x40,
        /// <summary>Compresses uncompressed streams with Flate.</summary>
        AddFlate = 0x80,
        /// <summary>Merges identical fonts.</summary>
        OptimizeFonts = 0x400,
        /// <summary>Merges identical XObjects.</summary>
        OptimizeXObjects = 0x800,
        /// <summary>Optimizes content streams.</summary>
        OptimizeContentStreams = 0x1000,
        /// <summary>Optimizes marked JBIG2 dictionaries.</summary>
        OptimizeMarkedJBIG2Dicts = 0x2000
    }

    /// <summary>What <see cref="Document.InsertPages"/> copies besides the pages.</summary>
    [Flags]
    public enum PageInsertFlags
    {
        /// <summary>Pages only.</summary>
        None = 0,
        /// <summary>Bookmarks that point at the copied pages.</summary>
        Bookmarks = 0x1,
        /// <summary>Everything that can be copied with the pages.</summary>
        All = 0xFF
    }

    /// <summary>A page's rotation; each value is the angle in degrees.</summary>
    public enum PageRotation
    {
        /// <summary>Upright.</summary>
        Rotate0 = 0,
        /// <summary>A quarter turn clockwise.</summary>
        Rotate90 = 90,
        /// <summary>Upside down.</summary>
        Rotate180 = 180,
        /// <summary>Three quarter turns clockwise.</summary>
        Rotate270 = 270
    }

    /// <summary>The permission asked for when a protected document is opened with a password.</summary>
    public enum PermissionRequestOperation
    {
        /// <summary>Permission to change the document.</summary>
        Modify = 1
    }

    /// <summary>Permissions granted when a document is secured (<see cref="Document.Secure"/>).</summary>
    [Flags]
    public enum PermissionFlags
    {
        /// <summary>Printing.</summary>
        Print = 0x4,
        /// <summary>Changing the document.</summary>
        Edit = 0x8,
        /// <summary>Copying text and graphics.</summary>
        Copy = 0x10,
        /// <summary>Adding and changing annotations.</summary>
        EditNotes = 0x20,
        /// <summary>Filling in forms and signing.</summary>
        FillAndSign = 0x100,
        /// <summary>Extracting content for accessibility.</summary>
        Accessible = 0x200,
        /// <summary>Inserting, deleting and rotating pages.</summary>
        DocAssembly = 0x400,
        /// <summary>Printing at full quality.</summary>
        HighPrint = 0x800,
        /// <summary>Submitting form data.</summary>
        FormSubmit = 0x4000
    }

    /// <summary>The permissions a document grants to whoever opened it.</summary>
    [Flags]
    public enum DocumentPermissions
    {
        /// <summary>Opening the document.</summary>
        Open = 0x1,
        /// <summary>Opened with owner rights.</summary>
        Owner = 0x2,
        /// <summary>Printing.</summary>
        Print = 0x4,
        /// <summary>Changing the document.</summary>
        Edit = 0x8,
        /// <summary>Copying text and graphics.</summary>
        Copy = 0x10,
        /// <summary>Adding and changing annotations.</summary>
        EditNotes = 0x20,
        /// <summary>Saving under another name.</summary>
        SaveAs = 0x40,
        /// <summary>Filling in forms and signing.</summary>
        FillAndSign = 0x100,
        /// <summary>Extracting content for accessibility.</summary>
        Accessible = 0x200,
        /// <summary>Inserting, deleting and rotating pages.</summary>
        DocumentAssembly = 0x400,
        /// <summary>Printing at full quality.</summary>
        HighQualityPrint = 0x800,
        /// <summary>Changing the security settings.</summary>
        ChangeSecurity = 0x1000,
        /// <summary>Spawning pages from form templates.</summary>
        FormTemplateSpawning = 0x2000,
        /// <summary>Submitting form data.</summary>
        SubmitFormData = 0x4000
    }

    /// <summary>The encryption a document is secured with.</summary>
    public enum EncryptionType
    {
        /// <summary>128-bit RC4.</summary>
        StandardRC4_128 = 1,
        /// <summary>256-bit AES.</summary>
        StandardAES256 = 2,
        /// <summary>256-bit AES as written by Acrobat X and later.</summary>
        StandardAES256_AcroX = 3
    }

    /// <summary>Flags of an annotation (PDF annotation flag bits).</summary>
    [Flags]
    public enum AnnotationFlags
    {
        /// <summary>Not shown and not printed.</summary>
        Hidden = 0x2,
        /// <summary>Printed with the page.</summary>
        Print = 0x4,
        /// <summary>Not shown on screen.</summary>
        NoView = 0x20
    }

    /// <summary>What is drawn when a page is rendered.</summary>
    [Flags]
    public enum DrawFlags
    {
        /// <summary>Draws into the image without erasing it first.</summary>
        DoLazyErase = 0x1,
        /// <summary>Draws annotations with their appearances.</summary>
        UseAnnotFaces = 0x2,
        /// <summary>Draws annotations.</summary>
        Annotations = 0x4
    }

    /// <summary>File format of a saved image.</summary>
    public enum ImageType
    {
        /// <summary>Windows bitmap.</summary>
        BMP,
        /// <summary>JPEG.</summary>
        JPEG,
        /// <summary>PNG.</summary>
        PNG,
        /// <summary>TIFF.</summary>
        TIFF
    }

    /// <summary>Compression of a saved image.</summary>
    public enum CompressionCode
    {
        /// <summary>JPEG (DCT).</summary>
        DCT,
        /// <summary>Flate.</summary>
        FLATE,
        /// <summary>Run-length.</summary>
        RLE,
        /// <summary>TIFF LZW.</summary>
        TIFF_LZW,
        /// <summary>Zlib.</summary>
        ZLIB
    }

    /// <summary>Options for creating a font.</summary>
    [Flags]
    public enum FontCreateFlags
    {
        /// <summary>The font is to be embedded.</summary>
        Embedded = 0x1
    }

    /// <summary>How a path is painted.</summary>
    [Flags]
    public enum PathPaintOpFlags
    {
        /// <summary>Filled.</summary>
        Fill = 0x2
    }

    /// <summary>Horizontal alignment of a watermark or its text.</summary>
    public enum HorizontalAlignment
    {
        /// <summary>Centred.</summary>
        Center = 1
    }

    /// <summary>Vertical alignment of a watermark.</summary>
    public enum VerticalAlignment
    {
        /// <summary>Centred.</summary>
        Center = 1
    }

    /// <summary>Version of the word finder's algorithm.</summary>
    public enum WordFinderVersion
    {
        /// <summary>The original algorithm.</summary>
        Original = 0
    }

    /// <summary>
    /// OCR language. The engine parses its language names into this enum by name, so it holds
    /// every name the engine's OCR language table accepts.
    /// </summary>
    public enum Language
    {
        English, French, German, Spanish, Italian, Portuguese, Dutch, ChineseSimplified,
        ChineseTraditional, Japanese, Korean, Arabic, Hebrew, Turkish, Polish, Albanian,
        Basque, Bosnian, Breton, Catalan, Corsican, Croatian, Czech, Danish, Estonian,
        Faroese, Finnish, Frisian, Galician, Hungarian, Icelandic, Irish, Latvian,
        Lithuanian, Luxembourgish, Maltese, Norwegian, Occitan, Romanian, ScottishGaelic,
        SerbianLatin, Slovak, Slovenian, Swedish, Welsh, Cebuano, Filipino, Indonesian,
        Javanese, Malay, Sundanese, Urdu, Afrikaans, Azerbaijani, Pashto, Persian, Sindhi,
        Swahili, Uyghur, Uzbek, Yoruba, Esperanto, Haitian, Latin, Maori, Quechua, Tatar,
        Tonga, Yiddish
    }

    /// <summary>What a colour conversion action does.</summary>
    public enum ColorConvertActionType
    {
        /// <summary>Converts the matched colours.</summary>
        Convert = 1
    }

    /// <summary>Colour spaces a colour conversion action matches.</summary>
    [Flags]
    public enum ColorConvertCSpaceType
    {
        /// <summary>Device spaces.</summary>
        AnyDevSpaces = 0x1,
        /// <summary>Gray spaces.</summary>
        AnyGraySpaces = 0x2,
        /// <summary>RGB spaces.</summary>
        AnyRGBSpaces = 0x4,
        /// <summary>CMYK spaces.</summary>
        AnyCMYKSpaces = 0x8
    }

    /// <summary>Object attributes a colour conversion action matches.</summary>
    [Flags]
    public enum ColorConvertObjAttrs
    {
        /// <summary>Objects in device spaces.</summary>
        AnyDevSpaces = 0x1,
        /// <summary>Objects in gray spaces.</summary>
        AnyGraySpaces = 0x2,
        /// <summary>Objects in RGB spaces.</summary>
        AnyRGBSpaces = 0x4,
        /// <summary>Objects in CMYK spaces.</summary>
        AnyCMYKSpaces = 0x8
    }

    /// <summary>Colour profile a colour conversion converts to.</summary>
    public enum ColorProfile
    {
        /// <summary>sRGB IEC 61966-2.1.</summary>
        SRGB_IEC61966_21,
        /// <summary>Adobe RGB (1998).</summary>
        AdobeRGB1998,
        /// <summary>Acrobat 9 CMYK.</summary>
        Acrobat9CMYK,
        /// <summary>Gray with 15% dot gain.</summary>
        DotGain15,
        /// <summary>Gray with gamma 2.2.</summary>
        GammaR22
    }

    /// <summary>Rendering intent of a colour conversion.</summary>
    public enum RenderIntent
    {
        /// <summary>No particular intent.</summary>
        None,
        /// <summary>Perceptual.</summary>
        Perceptual
    }

    /// <summary>PDF/A conformance a document is converted to.</summary>
    public enum PDFAConvertType
    {
        /// <summary>PDF/A-1a, RGB.</summary>
        PDFA1ARGB,
        /// <summary>PDF/A-1a, CMYK.</summary>
        PDFA1ACMYK,
        /// <summary>PDF/A-1b, RGB.</summary>
        PDFA1BRGB,
        /// <summary>PDF/A-1b, CMYK.</summary>
        PDFA1BCMYK,
        /// <summary>PDF/A-2a, RGB.</summary>
        PDFA2ARGB,
        /// <summary>PDF/A-2a, CMYK.</summary>
        PDFA2ACMYK,
        /// <summary>PDF/A-2b, RGB.</summary>
        PDFA2BRGB,
        /// <summary>PDF/A-2b, CMYK.</summary>
        PDFA2BCMYK,
        /// <summary>PDF/A-2u, RGB.</summary>
        PDFA2URGB,
        /// <summary>PDF/A-2u, CMYK.</summary>
        PDFA2UCMYK,
        /// <summary>PDF/A-3a, RGB.</summary>
        PDFA3ARGB,
        /// <summary>PDF/A-3a, CMYK.</summary>
        PDFA3ACMYK,
        /// <summary>PDF/A-3b, RGB.</summary>
        PDFA3BRGB,
        /// <summary>PDF/A-3b, CMYK.</summary>
        PDFA3BCMYK,
        /// <summary>PDF/A-3u, RGB.</summary>
        PDFA3URGB,
        /// <summary>PDF/A-3u, CMYK.</summary>
        PDFA3UCMYK,
        /// <summary>PDF/A-4, RGB.</summary>
        PDF4RGB,
        /// <summary>PDF/A-4, CMYK.</summary>
        PDF4CMYK,
        /// <summary>PDF/A-4e, RGB.</summary>
        PDF4ERGB,
        /// <summary>PDF/A-4e, CMYK.</summary>
        PDF4ECMYK,
        /// <summary>PDF/A-4f, RGB.</summary>
        PDF4FRGB,
        /// <summary>PDF/A-4f, CMYK.</summary>
        PDF4FCMYK
    }

    /// <summary>PDF/X conformance a document is converted to.</summary>
    public enum PDFXConvertType
    {
        /// <summary>PDF/X-1a.</summary>
        X1a,
        /// <summary>PDF/X-3.</summary>
        X3,
        /// <summary>PDF/X-4.</summary>
        X4,
        /// <summary>PDF/X-6.</summary>
        X6
    }
}
