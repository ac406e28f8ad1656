namespace EvmeVan.Core.Services;

/// <summary>
/// A generated barcode pair for an event.
/// </summary>
public record EventBarcodes(string EventCode, string InternalBarcode, string ExternalBarcode);
