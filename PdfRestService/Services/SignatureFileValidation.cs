/*
 * Pairs one signature validation result with the checked file's name, its SHA-256 value as text,
 * and its byte size.
 */
using System.Security.Cryptography;
using PdfRestService.Models;

namespace PdfRestService.Services
{
    public class SignatureFileValidation
    {
        public required string FileName { get; init; }
        public required string Sha256 { get; init; }
        public long SizeBytes { get; init; }
        public required SignatureValidationResult Result { get; init; }
    }
}
