/*
 * Holds one manifest entry as deserialized by FileCacheService.SyncManifestAsync; the JSON keys
 * are camelCase, and FileName supplies only the extension used for the cache path.
 */
using System;
using System.Text.Json.Serialization;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// DTO for file sync manifest items from server.
/// </summary>
public class FileSyncManifestItemDto
{
    [JsonPropertyName("presentationId")]
    public Guid PresentationId { get; set; }

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;

    [JsonPropertyName("sha256Hash")]
    public string Sha256Hash { get; set; } = string.Empty;

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }
}
