using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

/// <summary>
/// Editable photo/image assignments for the per-room / per-session station
/// surfaces. Three behaviours matter beyond plain CRUD:
///
/// - <see cref="AllowedExtensions"/> is the accepted-type allow-list — raster
///   photos plus animated GIF, SVG artwork, video and slide decks, so a station
///   loop can carry any of those. The server renders these straight from blob,
///   so a whitelist is a belt-and-braces gate against arbitrary blob uploads.
/// - <see cref="ResolveAsync"/> walks the inheritance chain (session → room →
///   event) so a slide renders the most-specific image available and falls back
///   to a broader one rather than showing nothing.
/// - <see cref="SetAsync"/> / <see cref="ClearAsync"/> make break loops
///   image-optional: a missing or cleared slot is a normal state, never an error.
/// </summary>
public interface IStationMediaService
{
    /// <summary>
    /// Extensions a station image may use. Photos are the primary case, but
    /// video (mp4), animated GIF, SVG artwork and slide decks (pdf, pptx) are
    /// allowed too, so the station loop can be built from more than still
    /// photos — a booth running video interviews, looping promo clips or
    /// showing rendered slides rather than a stack of pictures.
    /// Kept as the single place the allow-list lives so controller and service
    /// cannot disagree.
    /// </summary>
    static readonly IReadOnlySet<string> AllowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".gif", ".svg",
        ".mp4", ".pdf", ".pptx"
    };

    /// <summary>
    /// Resolves the images to render for an event + optional room / session.
    /// The most-specific non-empty set wins: when the session has its own
    /// images they replace the room's; otherwise the room's; otherwise the
    /// event's; otherwise an empty list (the page then renders no image).
    /// </summary>
    Task<IReadOnlyList<StationMediaItemDto>> ResolveAsync(
        string eventCode,
        string? roomId = null,
        string? sessionId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists every image assigned directly to one parent entity, across all
    /// slots, regardless of slot. Used by the admin editor to load an entity's
    /// current assignments. Only reads rows that are actually assigned
    /// (<c>ImageUrl</c> present), so unassigned scaffold rows are excluded.
    /// </summary>
    Task<IReadOnlyList<StationMediaItemDto>> GetForEntityAsync(
        string parentEntityId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates, stores and (re)assigns an image to a slot, returning its
    /// stored form. Replaces any prior image in that slot for the same parent.
    /// Throws on a disallowed extension or an unknown parent entity.
    /// </summary>
    Task<StationMediaItemDto> SetAsync(
        string eventCode,
        string parentEntityId,
        EntityType parentEntityType,
        StationMediaSlot slot,
        string fileName,
        Stream content,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears the image for a slot. Clearing an empty slot is a no-op success —
    /// image assignment is always optional, so callers never have to branch on
    /// whether something was set before. Returns whether an image was cleared.
    /// </summary>
    Task<bool> ClearAsync(
        string parentEntityId,
        StationMediaSlot slot,
        CancellationToken cancellationToken = default);
}
