/*
 * Describes one media file held in a station slot; SlotName is the slot enum's ToString text.
 */
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.DTOs;

/// <summary>One station media slot.</summary>
public class StationMediaItemDto
{
    public StationMediaSlot Slot { get; set; }
    public string SlotName => Slot.ToString();
	public string Uri { get; set; }
	public string Sha256 { get; set; }
	public string FileName { get; set; }
	public string Source { get; set; }
}
