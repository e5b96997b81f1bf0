// Part of the stand-in for the Datalogics PDF Library (see README.md): runs Debian's qpdf, which
// does the work PDFsharp cannot: rebuilding a damaged file, object streams, recompression,
// linearization and writing the encryption of a saved document.

using System.Diagnostics;

namespace Datalogics.PDFL
{
    /// <summary>Hands a PDF to the qpdf command-line program and returns what it writes.</summary>
    internal static class Qpdf
    {
        /// <summary>The program run; "qpdf" is looked up on the PATH.</summary>
        private const string Program = "qpdf";

        /// <summary>
        /// Runs qpdf on <paramref name="input"/> with <paramref name="arguments"/> (given before
        /// the file names) and returns the file it writes. qpdf's exit code 3 means it succeeded
        /// with warnings, as when it rebuilds a damaged cross-reference table; any other failure
        /// is reported as a <see cref="LibraryException"/> with <paramref name="errorCode"/>. With
        /// <paramref name="encryptionSource"/>, the output is encrypted as that file is (its
        /// password goes in the arguments as --encryption-file-password).
        /// </summary>
        internal static byte[] Run(byte[] input, IEnumerable<string> arguments, int errorCode, byte[]? encryptionSource = null)
        {
            var folder = Directory.CreateTempSubdirectory("pdfl-qpdf-").FullName;
            try
            {
                var inputPath = System.IO.Path.Combine(folder, "in.pdf");
                var outputPath = System.IO.Path.Combine(folder, "out.pdf");
                File.WriteAllBytes(inputPath, input);
                var start = new ProcessStartInfo(Program)
                {
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                var lines = arguments.ToList();
                if (encryptionSource != null)
                {
                    var sourcePath = System.IO.Path.Combine(folder, "encrypted.pdf");
                    File.WriteAllBytes(sourcePath, encryptionSource);
                    lines.Add("--copy-encryption=" + sourcePath);
                }
                lines.Add(inputPath);
                lines.Add(outputPath);
                // qpdf reads an argument that begins with @ (a password may) as a file of further
                // arguments. Handed over in such a file, one a line, each argument is taken as it
                // stands, and no password shows in the process list.
                if (lines.Any(line => line.Contains('\n') || line.Contains('\r')))
                    throw new LibraryException("qpdf cannot be given a password that holds a line break.", errorCode);
                var argumentsPath = System.IO.Path.Combine(folder, "arguments");
                File.WriteAllText(argumentsPath, string.Join('\n', lines) + "\n");
                start.ArgumentList.Add("@" + argumentsPath);

                string messages;
                int exitCode;
                try
                {
                    using var process = Process.Start(start)!;
                    var output = process.StandardOutput.ReadToEndAsync();
                    messages = process.StandardError.ReadToEnd();
                    output.Wait();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    throw new LibraryException($"qpdf cannot be started (is it installed?): {ex.Message}", errorCode, ex);
                }
                if ((exitCode != 0 && exitCode != 3) || !File.Exists(outputPath))
                    throw new LibraryException($"qpdf failed: {messages.Trim()}", errorCode);
                return File.ReadAllBytes(outputPath);
            }
            finally
            {
                try { Directory.Delete(folder, true); }
                catch (IOException) { } // left in the temp folder, which the OS cleans
            }
        }
    }
}
