/*
 * Defines the sync package format: one entity carried as a string payload with its hash and Unix
 * timestamps, plus optional lists of related-entity references, metadata rows and file references,
 * and a free-form string dictionary. Construction fills defaults: a fresh GUID string for package
 * and file ids, the current UTC time for creation, and version 1.
 */
using System.Text.Json;

namespace EvmeVan.Core.Services;

/// <summary>
/// Canonical entity package format for sync — JSON-serializable mirror of entity + metadata
/// </summary>
public class SyncEntityPackage
{
    /// <summary>
    /// Each new instance gets its own GUID string; a deserializer or caller that assigns the
    /// property replaces it.
    /// </summary>
    public string PackageId { get; set; } = Guid.NewGuid().ToString();
    public string EntityId { get; set; } = null!;
    public string EntityType { get; set; } = null!;
    public string? SourceComputerName { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    /// <summary>
    /// Whole seconds since the Unix epoch, taken when the object is constructed rather than when it
    /// is sent.
    /// </summary>
    public long CreatedAtUnixUTC { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// These non-nullable strings start as null; callers must assign them before reading, since the
    /// compiler will not warn.
    /// </summary>
    public string EntityData { get; set; } = null!;
    public string EntityHash { get; set; } = null!;
    public List<RelatedEntityReference>? RelatedEntities { get; set; }
    public List<Data.Entities.EntityMetadata>? Metadata { get; set; }
    public List<SyncFileReference>? FileReferences { get; set; }
    public Dictionary<string, string>? SyncMetadata { get; set; }
    public int Version { get; set; } = 1;
}

/// <summary>
/// Reference to a related entity via a junction/link entity
/// </summary>
public class RelatedEntityReference
{
    public string EntityId { get; set; } = null!;
    public string EntityType { get; set; } = null!;
    public string RelationshipType { get; set; } = null!;
    public string? JunctionData { get; set; }
}

/// <summary>
/// File reference carried in a sync package
/// </summary>
public class SyncFileReference
{
    public string FileId { get; set; } = Guid.NewGuid().ToString();
    public string FileType { get; set; } = null!;
    public string? ServerFilePath { get; set; }
    public string? LocalFilePath { get; set; }
    public string FileName { get; set; } = null!;
    public long FileSize { get; set; }
    public string? FileHash { get; set; }
    public string? MimeType { get; set; }
    public bool IsEmbedded { get; set; }
    public string? EmbeddedContent { get; set; }
    public string? DownloadUrl { get; set; }
    public string? PropertyName { get; set; }
    public long? LastModifiedUnixUTC { get; set; }
}
