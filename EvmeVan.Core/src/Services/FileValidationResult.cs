/*
 * Holds the outcome of checking an uploaded file; the Success and Failure factories set IsValid,
 * and Warnings can be added to either result.
 */
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

/// <summary>
/// Result of validating an uploaded file.
/// </summary>
public class FileValidationResult
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public FileFormat Format { get; set; }
    public long FileSizeBytes { get; set; }
    public string? MimeType { get; set; }

    public static FileValidationResult Success(FileFormat format, long fileSize) =>
        new() { IsValid = true, Format = format, FileSizeBytes = fileSize };

    /// <summary>
    /// Format and FileSizeBytes keep their defaults here, so read them only when IsValid is true;
    /// calling with no arguments gives an invalid result with an empty Errors list.
    /// </summary>
    public static FileValidationResult Failure(params string[] errors) =>
        new() { IsValid = false, Errors = errors.ToList() };
}
