using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Result of a single barcode scan — the matched person, if any, and whether they belong to the event.
/// </summary>
public record BarcodeScanResult(PersonDto? Person, bool IsEventMember);
