/*
 * Checks a presentation or poster file on disk by its path alone, keeping no state between calls.
 * ValidateAsync accepts a file by its extension and a size cap. ExtractMetadataAsync reads the
 * name, size and UTC timestamps. CalculateChecksumAsync streams the file through a chosen hash and
 * returns the digest as lowercase hex.
 */
using System.Security.Cryptography;
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// File checks that posters and presentations share: they read only the file on disk, never the
/// item it belongs to.
/// </summary>
internal static class PresentationFileChecks
{
    public static Task<FileValidationResult> ValidateAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult(FileValidationResult.Failure("File path is required."));
        }

        // An absent file gives a failed result instead of an exception, the same as a blank path
        // does.
        if (!File.Exists(filePath))
        {
            return Task.FromResult(FileValidationResult.Failure("File does not exist."));
        }

        var fileInfo = new FileInfo(filePath);
        // Lowercasing lets ".PDF" match ".pdf". Extension keeps its leading dot, and a name with
        // no extension gives an empty string, which falls through to Unknown.
        var extension = fileInfo.Extension.ToLowerInvariant();

        // ".odp" is accepted but stored as Other, so only extensions outside this list are
        // rejected.
        FileFormat format = extension switch
        {
            ".pptx" => FileFormat.PowerPointPptx,
            ".ppt" => FileFormat.PowerPointPpt,
            ".pdf" => FileFormat.PDF,
            ".key" => FileFormat.Keynote,
            ".odp" => FileFormat.Other,
            _ => FileFormat.Unknown
        };

        if (format == FileFormat.Unknown)
        {
            return Task.FromResult(FileValidationResult.Failure($"Unsupported file format: {extension}"));
        }

        // Check file size (max 2GB)
        const long maxSize = 2L * 1024 * 1024 * 1024;
        // The cap is 2,147,483,648 bytes. The test is strictly greater, so a file of exactly that
        // size passes.
        if (fileInfo.Length > maxSize)
        {
            return Task.FromResult(FileValidationResult.Failure("File size exceeds maximum of 2GB."));
        }

        return Task.FromResult(FileValidationResult.Success(format, fileInfo.Length));
    }

    public static async Task<Dictionary<string, object>> ExtractMetadataAsync(string filePath)
    {
        var metadata = new Dictionary<string, object>();

        // A missing file yields an empty dictionary, while CalculateChecksumAsync throws for the
        // same case.
        if (!File.Exists(filePath))
        {
            return metadata;
        }

        var fileInfo = new FileInfo(filePath);
        metadata["FileName"] = fileInfo.Name;
        metadata["FileSize"] = fileInfo.Length;
        metadata["Extension"] = fileInfo.Extension;
        metadata["CreatedDate"] = fileInfo.CreationTimeUtc;
        metadata["ModifiedDate"] = fileInfo.LastWriteTimeUtc;

        await Task.CompletedTask;
        return metadata;
    }

    public static async Task<string> CalculateChecksumAsync(string filePath, string algorithm, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("File not found.", filePath);
        }

        HashAlgorithm hasher;
        // Names match case-insensitively, so "sha256" selects SHA256. Any other name throws
        // ArgumentException before the file is opened.
        switch (algorithm.ToUpperInvariant())
        {
            case "MD5": hasher = MD5.Create(); break;
            case "SHA1": hasher = SHA1.Create(); break;
            case "SHA256": hasher = SHA256.Create(); break;
            case "SHA512": hasher = SHA512.Create(); break;
            default: throw new ArgumentException($"Unsupported algorithm: {algorithm}");
        }

        using var stream = File.OpenRead(filePath);
        var hash = await hasher.ComputeHashAsync(stream, cancellationToken);
        var sb = new System.Text.StringBuilder();
        // Each byte becomes two lowercase hex digits, so a SHA256 digest is 64 characters long.
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
