// Part of the stand-in for the Datalogics PDF Library (see README.md): opening a document, with
// or without a password, and its security. PDFsharp holds every document decrypted; a file it
// cannot read is rebuilt through qpdf first, and qpdf writes the encryption when it is saved.

using System.Diagnostics.CodeAnalysis;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Datalogics.PDFL
{
    public partial class Document
    {
        /// <summary>The permission bits of a PDF security handler's /P entry that <see cref="DocumentPermissions"/> shares.</summary>
        private const int UserPermissionBits = (int)(DocumentPermissions.Print | DocumentPermissions.Edit | DocumentPermissions.Copy
            | DocumentPermissions.EditNotes | DocumentPermissions.FillAndSign | DocumentPermissions.Accessible
            | DocumentPermissions.DocumentAssembly | DocumentPermissions.HighQualityPrint);

        private DocumentPermissions _permissions;
        // Whether the file opened was encrypted: it then takes no update written in the clear.
        private bool _openedEncrypted;
        private bool _isLinearized;
        // A file opened with its user password stays encrypted as it was: qpdf copies the
        // encryption of the original file, unlocked by that password, onto every save.
        private byte[]? _keptEncryption;
        private string? _keptEncryptionPassword;
        // The encryption Secure asked for, as qpdf arguments; written on every save.
        private List<string>? _encryptArguments;

        /// <summary>
        /// The permissions the document grants to whoever opened it: every bit for an unencrypted
        /// document (nothing restricted) and when it was opened with its owner password, else
        /// Open and the permission bits of its security handler.
        /// </summary>
        public DocumentPermissions PermissionFlags => _permissions;

        /// <summary>Whether the file opened is linearized (and not changed by an update since).</summary>
        public bool IsLinearized => _isLinearized;

        /// <summary>The PDF version of the file's header, such as "1.7".</summary>
        public string VersionString => $"{_pdf.Version / 10}.{_pdf.Version % 10}";

        /// <summary>
        /// Encrypts the document when it is saved: <paramref name="userPassword"/> (may be empty)
        /// opens it, <paramref name="ownerPassword"/> grants every right, the others are
        /// <paramref name="permissions"/>. Both AES-256 types write revision 6, the one of PDF 2.0,
        /// whose readers always grant accessibility; PDF has no permission bit for form
        /// submission, so <see cref="Datalogics.PDFL.PermissionFlags.FormSubmit"/> is not written.
        /// </summary>
        public void Secure(PermissionFlags permissions, string ownerPassword, string userPassword, EncryptionType encryption, bool encryptMetadata)
        {
            string YesNo(PermissionFlags flag) => (permissions & flag) != 0 ? "y" : "n";
            var print = (permissions & Datalogics.PDFL.PermissionFlags.Print) == 0 ? "none"
                : (permissions & Datalogics.PDFL.PermissionFlags.HighPrint) != 0 ? "full" : "low";
            var arguments = new List<string>
            {
                "--encrypt", userPassword ?? string.Empty, ownerPassword ?? string.Empty,
                encryption == EncryptionType.StandardRC4_128 ? "128" : "256",
                "--print=" + print,
                "--modify-other=" + YesNo(Datalogics.PDFL.PermissionFlags.Edit),
                "--annotate=" + YesNo(Datalogics.PDFL.PermissionFlags.EditNotes),
                "--form=" + YesNo(Datalogics.PDFL.PermissionFlags.FillAndSign),
                "--assemble=" + YesNo(Datalogics.PDFL.PermissionFlags.DocAssembly),
                "--extract=" + YesNo(Datalogics.PDFL.PermissionFlags.Copy)
            };
            if (encryption == EncryptionType.StandardRC4_128)
            {
                arguments.AddRange(new[] { "--use-aes=n", "--accessibility=" + YesNo(Datalogics.PDFL.PermissionFlags.Accessible) });
                // RC4 is weak, and qpdf writes it only when told that it is asked for.
                arguments.Insert(0, "--allow-weak-crypto");
            }
            // qpdf refuses an empty owner password with 256-bit keys unless told that it is meant.
            else if (string.IsNullOrEmpty(ownerPassword))
                arguments.Add("--allow-insecure");
            if (!encryptMetadata)
                arguments.Add("--cleartext-metadata");
            arguments.Add("--");
            _encryptArguments = arguments;
            _keptEncryption = null;
            MarkChanged();
        }

        /// <summary>Removes the document's security: it is saved without encryption.</summary>
        public void Unsecure()
        {
            _encryptArguments = null;
            _keptEncryption = null;
            MarkChanged();
        }

        /// <summary>
        /// Opens <paramref name="bytes"/> for change. With the owner password (or none needed)
        /// PDFsharp opens the file itself; with the user password it opens only for reading, so
        /// qpdf decrypts the file first, and <paramref name="modify"/> asks that the permissions
        /// let it be changed. A file PDFsharp cannot read is rebuilt by qpdf and opened again.
        /// </summary>
        [MemberNotNull(nameof(_pdf))]
        private void Load(byte[] bytes, string? password, bool modify)
        {
            _isLinearized = IsLinearizedFile(bytes);
            PdfDocument? pdf;
            try
            {
                pdf = OpenAsOwner(bytes, password);
            }
            catch (LibraryException ex) when (ex.ErrorCode == LibraryException.CannotOpenFile)
            {
                // qpdf reconstructs a missing or damaged cross-reference table from the objects.
                var arguments = password == null ? new List<string>() : new List<string> { "--password=" + password };
                bytes = Qpdf.Run(bytes, arguments, LibraryException.CannotOpenFile);
                pdf = OpenAsOwner(bytes, password);
            }
            _baseBytes = bytes;

            if (pdf != null)
            {
                _pdf = pdf;
                _openedBytes = bytes;
                _password = password;
                _permissions = (DocumentPermissions)(-1);
                _openedEncrypted = pdf.SecurityHandler.Elements.ContainsKey("/Filter");
                return;
            }

            // Not the owner password: PDFsharp reads the file with the user password (or says
            // that the password is wrong) but will not change it.
            int granted;
            using (var reader = Open(bytes, password, PdfDocumentOpenMode.Import))
                granted = reader.SecurityHandler.Elements.GetInteger("/P") & UserPermissionBits;
            _permissions = DocumentPermissions.Open | (DocumentPermissions)granted;
            _openedEncrypted = true;
            if (modify && (_permissions & DocumentPermissions.Edit) == 0)
                throw new LibraryException("The password does not grant the right to change the document.", LibraryException.BadPassword);
            var plain = Qpdf.Run(bytes, new[] { "--password=" + password, "--decrypt" }, LibraryException.CannotOpenFile);
            _keptEncryption = bytes;
            _keptEncryptionPassword = password ?? string.Empty;
            _pdf = Open(plain, null, PdfDocumentOpenMode.Modify);
            _openedBytes = plain;
            _password = null;
        }

        /// <summary>The document PDFsharp opens for change, or null when the password is not the owner's.</summary>
        private static PdfDocument? OpenAsOwner(byte[] bytes, string? password) =>
            Open(bytes, password, PdfDocumentOpenMode.Modify, args => args.Abort = true);

        /// <summary>
        /// Whether <paramref name="bytes"/> start with a linearization dictionary (within the
        /// first 1024 bytes) whose file length /L is the file's: an update appended later leaves
        /// the file no longer linearized.
        /// </summary>
        private static bool IsLinearizedFile(byte[] bytes)
        {
            var head = System.Text.Encoding.Latin1.GetString(bytes, 0, Math.Min(1024, bytes.Length));
            var match = System.Text.RegularExpressions.Regex.Match(head, @"/Linearized\b[^>]*?/L\s+(\d+)");
            if (!match.Success)
                match = System.Text.RegularExpressions.Regex.Match(head, @"/L\s+(\d+)[^>]*?/Linearized\b");
            return match.Success && long.TryParse(match.Groups[1].Value, out var length) && length == bytes.Length;
        }
    }
}
