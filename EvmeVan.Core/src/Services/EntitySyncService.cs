/*
 * Holds two result shapes: a validation outcome with an error list, and the outcome of one file
 * transfer.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvmeVan.Core.Services;

/// <summary>
/// Validation result
/// </summary>
public class ValidationResult
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new();
    
    public static ValidationResult Success() => new() { IsValid = true };
    /// <summary>
    /// This overload copies the array into a new list, while the next one stores the caller's list
    /// itself, so later edits to that list appear in Errors; calling with no errors still gives
    /// IsValid false.
    /// </summary>
    public static ValidationResult Failure(params string[] errors) => new() { IsValid = false, Errors = errors.ToList() };
    public static ValidationResult Failure(List<string> errors) => new() { IsValid = false, Errors = errors };
}

/// <summary>
/// File sync result
/// </summary>
public class FileSyncResult
{
    public string FileId { get; set; } = null!;
    public string FilePath { get; set; } = null!;
    public bool Success { get; set; }
    public string? Error { get; set; }
    public long BytesTransferred { get; set; }
    public long DurationMs { get; set; }
    public bool Verified { get; set; }
}
